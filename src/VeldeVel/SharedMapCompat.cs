using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    /// <summary>
    /// SharedMap (ValheimTXC) + this mod: every public map marker's icon takes
    /// the map color of the player who placed it.
    ///
    /// SharedMap's own TintPublicPins is replaced while SharedMapColours is on.
    /// Each public marker is tinted with its owner's color (MapMarker.ColourOf).
    /// Your own markers take your own color. Markers without a known owner keep
    /// SharedMap's public marker color.
    ///
    /// SharedMap's IsSharedType also says yes for the pin kinds this mod adds.
    ///
    /// If SharedMap is not installed this never runs.
    /// </summary>
    internal static class SharedMapCompat
    {
        static FieldInfo _public, _data, _pin, _ownerName;
        static PropertyInfo _tint;
        static object _tintEntry;
        static bool _tintFailed;

        /// <summary>
        /// TintPins and TintCols are parallel: the color at index i belongs to the pin at index i.
        /// </summary>
        static readonly List<Minimap.PinData> TintPins = new List<Minimap.PinData>();
        static readonly List<Color> TintCols = new List<Color>();
        static int _tintCount = -1;

        internal static bool UsesKey(KeyCode k)
        {
            return PrivateKeyIs(k) || PublishKeyIs(k);
        }

        internal static bool PrivateKeyIs(KeyCode k)
        {
            // KeyCode.None never counts as a SharedMap key, even if one of its hotkeys is unset.
            return k != KeyCode.None && _privateKey != null && _privateKey.Value == k;
        }

        internal static bool PublishKeyIs(KeyCode k)
        {
            return k != KeyCode.None && _publishKey != null && _publishKey.Value == k;
        }

        static ConfigEntry<KeyCode> _privateKey, _publishKey;

        internal static void Hook(Harmony harmony)
        {
            Type client = TypeCache.ByName("TXC.SharedMap.SharedMapClient");
            Type ownType = TypeCache.ByName("TXC.SharedMap.Plugin");

            // Without both SharedMap types nothing is patched, and every later hook stays inert.
            if (client == null || ownType == null) return;

            try
            {
                // SharedMap's two map-marker hotkeys, so this mod can tell when a key is theirs.
                _privateKey = AccessTools.Field(ownType, "PrivateMarkerKey")?.GetValue(null) as ConfigEntry<KeyCode>;
                _publishKey = AccessTools.Field(ownType, "PublishMarkerKey")?.GetValue(null) as ConfigEntry<KeyCode>;
            }
            catch { }

            MethodInfo tint = AccessTools.Method(client, "TintPublicPins");
            _public = AccessTools.Field(client, "_public");
            FieldInfo entry = AccessTools.Field(ownType, "PublicMarkerColor");
            _tintEntry = entry == null ? null : entry.GetValue(null);
            _tint = _tintEntry == null ? null : AccessTools.Property(_tintEntry.GetType(), "Value");

            if (tint == null || _public == null)
            {
                VeldeVelPlugin.Log.LogWarning("SharedMap found, but its markers could not be read: they keep their own color.");
                return;
            }

            harmony.Patch(tint, prefix: new HarmonyMethod(typeof(SharedMapCompat), nameof(TintPrefix)));

            // IsSharedType decides which pin kinds SharedMap shares. Saying yes
            // for the kinds this mod adds puts them on the shared map too;
            // everything else stays as SharedMap said.
            MethodInfo isShared = AccessTools.Method(TypeCache.ByName("TXC.SharedMap.Protocol"), "IsSharedType");
            if (isShared != null)
            {
                harmony.Patch(isShared, postfix: new HarmonyMethod(typeof(SharedMapCompat), nameof(SharedPostfix)));
                _kindsPatched = true;

                try
                {
                    // Until the server says it keeps this mod's kinds, public
                    // pins of those kinds are kept in the client's own save.
                    MethodInfo exclude = AccessTools.Method(client, "BeginExcludePublic");
                    if (exclude != null)
                        harmony.Patch(exclude, postfix: new HarmonyMethod(typeof(SharedMapCompat), nameof(KeepOwnKinds)));

                    MethodInfo applyOp = AccessTools.Method(client, "ApplyPinOp");
                    if (applyOp != null)
                        harmony.Patch(applyOp, prefix: new HarmonyMethod(typeof(SharedMapCompat), nameof(SawPinOp)));
                }
                catch (Exception e)
                {
                    VeldeVelPlugin.Log.LogWarning("SharedMap pin kinds: " + e.Message);
                }
            }

            VeldeVelPlugin.Log.LogInfo("SharedMap: public markers take their owner's map color.");
        }

        static void SharedPostfix(Minimap.PinType type, ref bool __result)
        {
            // This only turns false into true; a kind SharedMap already shares is never withdrawn.
            if (!__result && MapPins.IsPlaceable((int)type)) __result = true;
        }

        /// <summary>
        /// Does the server keep this mod's pin kinds too? True on the server
        /// itself, once the server answered the ask, or once a pin of such a
        /// kind arrived from it. Until then this client keeps those kinds in
        /// its own save.
        /// </summary>
        internal static bool ServerKeepsKinds
        {
            // The server keeps its own pins, so it never needs to ask.
            get { return (ZNet.instance != null && ZNet.instance.IsServer()) || _answered || _seenFromServer; }
        }

        const string AskRpc = "VeldeVel_PinKindsAsk";
        const string AnswerRpc = "VeldeVel_PinKindsAnswer";

        // Set when IsSharedType is patched to open the new kinds; only then does
        // the server answer, and only then does a client ask.
        static bool _kindsPatched;
        static bool _answered, _seenFromServer, _saidKept;
        static int _asked;
        static float _askAt;
        static MethodInfo _serverPeer;
        static FieldInfo _opType;

        internal static void NewSession()
        {
            _answered = false;
            _seenFromServer = false;
            _asked = 0;
            _askAt = 0f;
            if (ZRoutedRpc.instance == null) return;
            // Registered on each new ZNet, because the routed RPC instance is created again per
            // session.
            ZRoutedRpc.instance.Register(AskRpc, new Action<long>(OnAsk));
            ZRoutedRpc.instance.Register(AnswerRpc, new Action<long>(OnAnswer));
        }

        static void OnAsk(long sender)
        {
            try
            {
                // Only a server that patched IsSharedType answers, so a client's silence means its
                // kinds may not be kept.
                if (!_kindsPatched || ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerRpc);
            }
            catch (Exception e) { Quiet.Warn("SharedMap pin kinds (answer): " + e.Message); }
        }

        static void OnAnswer(long sender)
        {
            try
            {
                if (_serverPeer == null) _serverPeer = AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");
                if (_serverPeer != null && ZRoutedRpc.instance != null)
                {
                    object peer = _serverPeer.Invoke(ZRoutedRpc.instance, null);
                    // Only an answer from the server's own peer counts. If GetServerPeerID cannot
                    // be found, an answer from any sender is taken.
                    if (peer is long && (long)peer != sender) return;
                }
                _answered = true;
            }
            catch { }
        }

        /// <summary>
        /// On a client, asks the server whether it keeps this mod's pin kinds:
        /// at most four times, twenty seconds apart, until it answers.
        /// </summary>
        internal static void ServerTick()
        {
            if (!_kindsPatched || _answered || _asked >= 4) return;
            ZNet net = ZNet.instance;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Unscaled time keeps the timer running through pauses and time-scale changes. _askAt
            // is 0 after NewSession, so the first ask goes out on the first tick.
            if (net == null || rpc == null || net.IsServer() || Time.unscaledTime < _askAt) return;
            _asked++;
            // With four asks 20 s apart, asking ends about 60 s after the first if no answer
            // comes.
            _askAt = Time.unscaledTime + 20f;
            try { rpc.InvokeRoutedRPC(AskRpc); }
            catch (Exception e) { Quiet.Warn("SharedMap pin kinds (ask): " + e.Message); }
        }

        static void KeepOwnKinds(object __result)
        {
            try
            {
                // Once the server keeps the kinds, SharedMap's exclusion list is left exactly as
                // it built it.
                if (ServerKeepsKinds) return;
                IList list = __result as IList;
                if (list == null) return;
                bool touched = false;
                for (int i = 0; i < list.Count; i++)
                {
                    Minimap.PinData d = list[i] as Minimap.PinData;
                    if (d == null || !MapPins.IsPlaceable((int)d.m_type)) continue;
                    // m_save makes the pin go into this client's own save, even though SharedMap
                    // excluded it as public.
                    d.m_save = true;
                    touched = true;
                }
                // _saidKept is not reset by NewSession, so this message is logged once per game
                // run, not once per session.
                if (touched && !_saidKept)
                {
                    _saidKept = true;
                    VeldeVelPlugin.Log.LogInfo("SharedMap: the server has not said it keeps this mod's pin kinds (oil well, water, pickaxe, cave). Public pins of those kinds are kept in your own save too, so they are not lost if the server drops them.");
                }
            }
            catch { }
        }

        static void SawPinOp(object op)
        {
            if (_seenFromServer || op == null) return;
            try
            {
                if (_opType == null) _opType = AccessTools.Field(op.GetType(), "Type");
                object t = _opType == null ? null : _opType.GetValue(op);
                // A pin operation whose Type is one of this mod's kinds shows the server carries
                // those kinds. The flag stays set until the next session.
                if (t is int && MapPins.IsPlaceable((int)t)) _seenFromServer = true;
            }
            catch { }
        }

        static bool TintPrefix(object __instance)
        {
            if (_tintFailed || !VeldeVelPlugin.SharedMapColours.Value) return true;

            try
            {
                Tint(__instance);
                // Returning false skips SharedMap's TintPublicPins, so its tint does not overwrite
                // this one.
                return false;
            }
            catch (Exception e)
            {
                // One failure turns tinting off for the rest of the game run; SharedMap's own
                // TintPublicPins then runs every time.
                _tintFailed = true;
                VeldeVelPlugin.Log.LogWarning("SharedMap colors: " + e.Message + " (its markers keep SharedMap's own color)");
                return true;
            }
        }

        // Refresh the owner list and its resolved colours at most once a second,
        // or at once when the number of markers or the client changes.
        static float _tintAt;
        static object _tintFor;
        static readonly HashSet<Minimap.PinData> WasTinted = new HashSet<Minimap.PinData>();

        /// <summary>
        /// Reads SharedMap's table of public markers and puts each marker's
        /// resolved color on its icon, keeping the icon's own alpha.
        /// </summary>
        static void Tint(object client)
        {
            IDictionary pins = _public.GetValue(client) as IDictionary;
            if (pins == null) return;

            // _tintCount starts at -1, so the first call always resolves. A changed marker count
            // or a different client object resolves at once, without waiting for the one-second
            // timer.
            if (Time.unscaledTime >= _tintAt || pins.Count != _tintCount || _tintFor != client)
            {
                _tintAt = Time.unscaledTime + 1f;
                _tintCount = pins.Count;
                _tintFor = client;
                Resolve(pins);
            }

            for (int i = 0; i < TintPins.Count; i++)
            {
                Image img = TintPins[i].m_iconElement;
                if (img == null) continue;
                Color want = TintCols[i];
                Color cur = img.color;
                // The icon keeps its current alpha, and the color is written only when it differs,
                // so an unchanged icon is not assigned every call.
                want.a = cur.a;
                if (cur != want) img.color = want;
            }
        }

        static void Resolve(IDictionary pins)
        {
            WasTinted.Clear();
            // The previous pins are copied before ResolveInner clears TintPins; whatever is left
            // after removing the new pins is what dropped out.
            for (int i = 0; i < TintPins.Count; i++) WasTinted.Add(TintPins[i]);
            ResolveInner(pins);
            // A marker that is no longer in the list goes back to white.
            for (int i = 0; i < TintPins.Count; i++) WasTinted.Remove(TintPins[i]);
            foreach (Minimap.PinData pd in WasTinted)
            {
                Image img = pd == null ? null : pd.m_iconElement;
                if (img == null) continue;
                Color white = Color.white;
                white.a = img.color.a;
                if (img.color != white) img.color = white;
            }
            WasTinted.Clear();
        }

        static void ResolveInner(IDictionary pins)
        {
            TintPins.Clear();
            TintCols.Clear();

            // If PublicMarkerColor cannot be read as a Color, a fixed pale orange stands in as the
            // color for markers without a known owner.
            Color defCol = _tint != null && _tintEntry != null && _tint.GetValue(_tintEntry, null) is Color ? (Color)_tint.GetValue(_tintEntry, null) : new Color(1f, 0.85f, 0.5f);
            Player me = Player.m_localPlayer;
            string own = me != null ? me.GetPlayerName() : null;
            if (own != null) own = own.Trim();
            Color mine = MapMarker.Swatch(MapMarker.MyColor);

            foreach (object pin in pins.Values)
            {
                if (pin == null) continue;
                // The Data and Pin fields are looked up from the first entry's type and reused for
                // every later entry and session.
                if (_data == null) { Type t = pin.GetType(); _data = AccessTools.Field(t, "Data"); _pin = AccessTools.Field(t, "Pin"); }
                Minimap.PinData pd = _pin == null ? null : _pin.GetValue(pin) as Minimap.PinData;
                if (pd == null) continue;
                object owner = _data == null ? null : _data.GetValue(pin);
                if (owner != null && _ownerName == null) _ownerName = AccessTools.Field(owner.GetType(), "OwnerName");
                string name = owner == null ? null : _ownerName == null ? null : _ownerName.GetValue(owner) as string;

                Color col = defCol;
                // Icon4 markers are always white, whatever their owner.
                if (pd.m_type == Minimap.PinType.Icon4) col = Color.white;
                else if (!string.IsNullOrEmpty(name))
                {
                    // Names are matched trimmed and ignoring case, so " Bob" and "bob" both count
                    // as the local player.
                    if (own != null && string.Equals(name.Trim(), own, StringComparison.OrdinalIgnoreCase)) col = mine;
                    else { Color c; if (MapMarker.ColourOf(name, false, out c)) col = c; }
                }
                TintPins.Add(pd);
                TintCols.Add(col);
            }
        }
    }

    /// <summary>
    /// ZNet.Awake runs at the start of every session: it resets the
    /// per-session state and registers the two RPCs.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class SharedMap_NewSession
    {
        static void Postfix()
        {
            try { SharedMapCompat.NewSession(); }
            catch (Exception e) { Quiet.Warn("SharedMap pin kinds (session): " + e.Message); }
        }
    }
}
