using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VeldeVel;

/// <summary>Remembers at death where the placed items sat and which were worn, stores that on the gravestone,
/// and puts them back when the player empties their own grave.</summary>
internal static class DeathRestore
{
  private const string Key = "RH_DeathLayout";
  /// <summary>At death: the formatted layout from <see cref="Remember"/>, written onto the new stone in
  /// <see cref="Mark"/> until two seconds after CreateTombStone returns.</summary>
  private static string? _pending;
  private static float _pendingUntil;

  /// <summary>More than a name: two pieces of the same gear are told apart by quality, variant, crafter and
  /// world level too.</summary>
  private static string Sig(ItemDrop.ItemData it)
  {
    // With quality 3, variant 0, crafter 42 and world level 1 this gives "<name>|3|0|42|1".
    // Remember and Restore both build it here, so a saved line matches the same item.
    return it.m_shared.m_name + "|" + it.m_quality + "|" + it.m_variant + "|" + it.m_crafterID + "|" + it.m_worldLevel;
  }

  /// <summary>At death (Prefix of CreateTombStone): the placed items in the local player's inventory as a
  /// tab-separated line each.</summary>
  internal static void Remember(Player p)
  {
    // Cleared first so an earlier death's layout is never written. With no deadline yet, Mark
    // accepts it until Forget sets one.
    _pending = null; _pendingUntil = float.MaxValue;
    // Only the local player's own death is recorded.
    if (p == null || p != Player.m_localPlayer || !VeldeVelPlugin.RestoreOnRecovery.Value) return;
    var b = new System.Text.StringBuilder();
    foreach (var it in p.GetInventory().GetAllItems())
      if (it?.m_shared != null && Equipment.Pos(it, out var x, out var y))
        b.Append(x).Append('\t').Append(y).Append('\t').Append(it.m_equipped ? 1 : 0).Append('\t').Append(Sig(it).Replace("\n", " ")).Append('\n');
    // With no placed items nothing is pending, so the stone gets no key.
    if (b.Length > 0) _pending = b.ToString();
  }

  /// <summary>After the stone is set up (Postfix of TombStone.Setup): the remembered layout goes into its ZDO.</summary>
  internal static void Mark(TombStone stone)
  {
    var d = _pending;
    // Past the two-second window the stored layout is stale and not written.
    if (d == null || stone == null || Time.unscaledTime > _pendingUntil) return;
    var view = stone.GetComponent<ZNetView>();
    if (view != null && view.IsValid()) view.GetZDO().Set(Key, d);
  }

  /// <summary>After CreateTombStone: the remembered layout stays usable for two more seconds.</summary>
  internal static void Forget() { _pendingUntil = Time.unscaledTime + 2f; }

  /// <summary>Taking a grave's contents back: if the grave belongs to this profile, the layout it recorded
  /// (or one kept in the player's custom data) goes back on.</summary>
  internal static void Recovered(Container grave, Player p)
  {
    if (grave == null || p == null || !VeldeVelPlugin.RestoreOnRecovery.Value) return;
    var view = grave.GetComponent<ZNetView>();
    if (view == null || !view.IsValid()) return;
    var z = view.GetZDO();
    var uid = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
    // Only a grave whose owner equals this profile's player ID is restored. Other graves are left
    // as they are.
    if (uid == null || z.GetLong(ZDOVars.s_owner) != uid.GetPlayerID()) return;
    var data = z.GetString(Key);
    // The custom-data copy is removed once read, so it is applied only once.
    if (string.IsNullOrEmpty(data) && p.m_customData.TryGetValue(Key, out var blob)) { data = blob; p.m_customData.Remove(Key); }
    if (!string.IsNullOrEmpty(data)) Restore(p, data);
    else VeldeVelPlugin.Log.LogInfo("Body recovered: this gravestone carries no saved layout (made without this mod, or with RestoreOnRecovery off); nothing put back or worn.");
  }

  /// <summary>Each recorded line's item (one already in its recorded cell first, so two identical ones keep their
  /// distinct places) is moved into its recorded cell, any item already there changing over; then the recorded
  /// ones that were worn are worn again.</summary>
  private static void Restore(Player p, string data)
  {
    var inv = p.GetInventory();
    var taken = new HashSet<ItemDrop.ItemData>();
    var wear = new List<ItemDrop.ItemData>();
    var fixes = 0;
    // The trailing newline leaves an empty last entry, which the field-count check drops.
    var lines = data.Split('\n');
    foreach (var line in lines)
    {
      // At most four fields, so a tab inside the signature stays in the fourth.
      var f = line.Split(new[] { '\t' }, 4);
      if (f.Length < 4 || !int.TryParse(f[0], out var tx) || !int.TryParse(f[1], out var ty)) continue;
      var worn = f[2] == "1";
      ItemDrop.ItemData? it = null;
      // Among unclaimed items with the same signature, one already in the recorded cell wins.
      // Otherwise the last match found is used.
      foreach (var cand in inv.GetAllItems())
      {
        // Claimed items are skipped so one item never answers two lines.
        if (cand?.m_shared == null || taken.Contains(cand) || Sig(cand) != f[3]) continue;
        it = cand;
        if (Equipment.Pos(cand, out var hx, out var hy) && hx == tx && hy == ty) break;
      }
      if (it == null) continue;
      taken.Add(it);
      // An item with no position is not moved but can still be worn again.
      if (Equipment.Pos(it, out var cx, out var cy) && (cx != tx || cy != ty))
      {
        var occupant = inv.GetItemAt(tx, ty);
        // The item in the way takes the mover's old cell, so no two items share one.
        if (occupant != null && !ReferenceEquals(occupant, it)) Equipment.SetPos(occupant, cx, cy);
        Equipment.SetPos(it, tx, ty); fixes++;
      }
      if (worn) wear.Add(it);
    }
    // One change notice goes out after all moves rather than one per move.
    Equipment.CallChanged(inv);
    var rewore = 0;
    foreach (var it in wear)
      if (!it.m_equipped && inv.ContainsItem(it)) { p.EquipItem(it, false); rewore++; }
    VeldeVelPlugin.Log.LogInfo($"Body recovered: {fixes} item(s) put back in place, {rewore} worn again.");
  }
}

/// <summary>At death: the placed gear's layout, and onto the grave once it exists.</summary>
[HarmonyPatch(typeof(Player), "CreateTombStone")]
internal static class DeathRestore_Die
{
  /// <summary>
  /// A failure while recording is only logged, so the grave is still created.
  /// </summary>
  private static void Prefix(Player __instance) { try { DeathRestore.Remember(__instance); } catch (Exception e) { Quiet.Warn("Death layout: " + e.Message); } }
  /// <summary>
  /// Opens the two-second window in which TombStone.Setup may still write the layout.
  /// </summary>
  private static void Postfix() { DeathRestore.Forget(); }
}
/// <summary>Once a gravestone is set up, the remembered layout is written into it.</summary>
[HarmonyPatch(typeof(TombStone), "Setup")]
internal static class DeathRestore_Stone
{
  private static void Postfix(TombStone __instance) { try { DeathRestore.Mark(__instance); } catch (Exception e) { Quiet.Warn("Death layout: " + e.Message); } }
}
/// <summary>The "Take all" button on an open grave: the same recovery as the response below.</summary>
[HarmonyPatch(typeof(InventoryGui), "OnTakeAll")]
internal static class DeathRestore_TakeAllButton
{
  private static readonly System.Reflection.FieldInfo Cont = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
  /// <summary>
  /// The open container is read before OnTakeAll runs and handed to Postfix in __state. A failed
  /// read leaves it null.
  /// </summary>
  private static void Prefix(InventoryGui __instance, out Container? __state) { __state = null; try { __state = Cont?.GetValue(__instance) as Container; } catch { } }
  private static void Postfix(Container? __state)
  {
    try
    {
      var p = Player.m_localPlayer;
      // Only containers carrying a TombStone count as graves.
      if (__state == null || p == null || p.IsTeleporting() || __state.GetComponent<TombStone>() == null) return;
      DeathRestore.Recovered(__state, p);
    }
    catch (Exception e) { Quiet.Warn("Body recovery: " + e.Message); }
  }
}
/// <summary>The response to a gravestone "take all": when granted, the grave's layout is restored.</summary>
[HarmonyPatch(typeof(Container), "RPC_TakeAllResponse")]
internal static class DeathRestore_Recover
{
  private static void Postfix(Container __instance, bool granted)
  {
    try
    {
      var p = Player.m_localPlayer;
      if (!granted || p == null || __instance.GetComponent<TombStone>() == null) return;
      DeathRestore.Recovered(__instance, p);
    }
    catch (Exception e) { Quiet.Warn("Body recovery: " + e.Message); }
  }
}

/// <summary>Optional attributes BepInEx.ConfigurationManager reads, settable without linking the DLL.</summary>
internal sealed class ConfigurationManagerAttributes
{
  public bool? Browsable;
}
