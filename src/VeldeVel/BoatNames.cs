#pragma warning disable CS0618
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    // Boats can be named from the title of their container window. The name is kept on
    // the boat's own ZDO, and is sent to the owner over an RPC when this client does not
    // own the boat.
    internal static class BoatNames
    {
        internal const string Key = "RH_BoatName";
        private const string Rpc = "RH_BoatName";
        internal const int MaxLength = 24;

        private static MethodInfo _steered;
        private static Container _shown;        // what the window is showing
        private static Ship _ship;
        private static Button _btn;
        private static FieldInfo _fCont, _fTitle, _fInvName;
        private static bool _looked;
        private static float _nameAt;

        // The title's graphic has its raycast switched on while the title is clickable,
        // and put back to what it was afterwards.
        private static Graphic _titleGraphic;
        private static bool _titleRay;
        private static PropertyInfo _textProp;
        private static bool _naming;
        private static bool _namingVal;

        internal static void Hook(Ship s)
        {
            ZNetView nv = s != null ? s.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid()) return;
            nv.Register<string>(Rpc, delegate (long sender, string name)
            {
                // Only the owner writes the name, and it is cleaned again because it arrived over
                // the network. The call goes to everybody, so every other client that receives it
                // ignores it.
                if (nv.IsValid() && nv.IsOwner()) nv.GetZDO().Set(Key, Clean(name));
            });
        }

        internal static string Name(Ship s)
        {
            ZNetView nv = s != null ? s.GetComponent<ZNetView>() : null;
            return nv == null || !nv.IsValid() ? "" : nv.GetZDO().GetString(Key, "");
        }

        internal static void Set(Ship s, string name)
        {
            ZNetView nv = s != null ? s.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid()) return;
            name = Clean(name);
            // Ownership is only taken when nobody is steering the boat; otherwise the
            // owner is asked to save the name.
            if (!nv.IsOwner() && !Steered(s)) nv.ClaimOwnership();
            if (nv.IsOwner()) nv.GetZDO().Set(Key, name);
            else nv.InvokeRPC(ZNetView.Everybody, Rpc, name);
            VeldeVelPlugin.Log.LogInfo("Boat rename: wanted \"" + name + "\", owner here " +
                nv.IsOwner() + ", steered " + Steered(s) + ", saved now \"" + nv.GetZDO().GetString(Key, "") + "\".");
        }

        private static bool Steered(Ship s)
        {
            if (_steered == null) _steered = AccessTools.Method(typeof(Ship), "HaveControllingPlayer");
            // If the method cannot be found or it throws, the boat counts as not steered, and Set
            // will try to take ownership.
            try { return _steered != null && (bool)_steered.Invoke(s, null); }
            catch { return false; }
        }

        private static string Clean(string s)
        {
            // Angle brackets are removed so a name cannot carry rich-text tags. The result is then
            // trimmed and cut to MaxLength. For example, " <b>Longship</b> " becomes
            // "bLongship/b".
            s = (s ?? "").Replace("<", "").Replace(">", "").Trim();
            return s.Length > MaxLength ? s.Substring(0, MaxLength) : s;
        }

        // Two jobs. The boat's name goes on the window, and the title becomes something
        // that can be clicked to rename the boat.
        //
        // The name is put on the Inventory's m_name; the original is kept so it can be
        // put back when the switch is turned off.
        private static readonly Dictionary<Inventory, string> Named = new Dictionary<Inventory, string>();
        internal static void Tick(InventoryGui gui)
        {
            if (gui == null) return;
            bool allowed = VeldeVelPlugin.BoatRenaming.Value;
            if (!allowed)
            {
                // The switch going off puts the window's names back.
                if (Named.Count > 0 && _fInvName != null)
                {
                    foreach (var kv in Named) if (kv.Key != null) _fInvName.SetValue(kv.Key, kv.Value);
                    Named.Clear();
                }
                // With renaming off, the method only carries on while the button is still enabled,
                // so that the code below can turn it off.
                if (_btn == null || !_btn.enabled) return;
            }

            if (!_looked)
            {
                _looked = true;
                _fCont = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
                _fTitle = AccessTools.Field(typeof(InventoryGui), "m_containerName");
                _fInvName = AccessTools.Field(typeof(Inventory), "m_name");
            }
            // The window's own record of what is open, looked at every frame.
            Container cont = _fCont == null ? null : _fCont.GetValue(gui) as Container;
            if (cont != _shown)
            {
                // A different container clears the timer, so its name is applied on this frame.
                _shown = cont;
                _ship = cont != null ? cont.GetComponentInParent<Ship>() : null;
                _nameAt = 0f;
            }
            bool on = allowed && _ship != null && cont != null && InventoryGui.IsVisible();
            if (!on && (_btn == null || !_btn.enabled)) return;

            Component ct = _fTitle == null ? null : _fTitle.GetValue(gui) as Component;
            if (ct == null) return;
            // The button is set up again whenever the title object changes.
            if (_btn == null || _btn.gameObject != ct.gameObject)
            {
                // Only set up while a boat's container is shown.
                if (!on) return;
                _btn = ct.GetComponent<Button>() ?? ct.gameObject.AddComponent<Button>();
                _btn.transition = Selectable.Transition.None;
                // A Button already on the title may have been set up earlier, so its listeners are
                // cleared first. Without this, Ask would be added a second time.
                _btn.onClick.RemoveAllListeners();
                _btn.onClick.AddListener(Ask);
                _titleGraphic = ct as Graphic;
                // The title's own raycast setting is kept, so it can be put back when the button
                // is switched off.
                _titleRay = _titleGraphic != null && _titleGraphic.raycastTarget;
            }
            if (_btn.enabled != on)
            {
                _btn.enabled = on;
                if (_titleGraphic != null) _titleGraphic.raycastTarget = on || _titleRay;
            }
            else if (on && _titleGraphic != null && !_titleGraphic.raycastTarget) _titleGraphic.raycastTarget = true;
            if (!on || Time.unscaledTime < _nameAt) return;
            // The name is checked at most four times a second.
            _nameAt = Time.unscaledTime + 0.25f;

            string name = Name(_ship);
            Inventory inv = cont.GetInventory();
            if (_fInvName != null && inv != null)
            {
                // An unnamed boat shows the container's own name.
                string want = string.IsNullOrEmpty(name) ? cont.m_name : name;
                // A name of exactly "Inventory" is padded with a trailing space.
                if (want == "Inventory") want = "Inventory ";
                string got = _fInvName.GetValue(inv) as string;
                if (!string.Equals(got, want))
                {
                    // Clearing the map keeps it from growing without end. The originals that were
                    // in it are no longer put back.
                    if (Named.Count > 64) Named.Clear();
                    // Only the first name seen is kept as the original, so later renames do not
                    // overwrite it.
                    if (!Named.ContainsKey(inv)) Named[inv] = cont.m_name;
                    _fInvName.SetValue(inv, want);
                }
                return;
            }

            // Fallback for a game whose Inventory has no name field: the title's text is set.
            if (string.IsNullOrEmpty(name)) return;
            _nameAt = 0f;                       // it may be redrawn, and should be put back quickly
            if (Text(ct) != name) GameText.SetText(ct, name);
        }

        // The text on a component, read through its "text" property.
        private static string Text(Component c)
        {
            // The cached property is looked up again when it does not belong to this component's
            // type.
            if (_textProp == null || _textProp.DeclaringType == null || !_textProp.DeclaringType.IsInstanceOfType(c))
                _textProp = AccessTools.Property(c.GetType(), "text");
            return _textProp == null ? "" : _textProp.GetValue(c, null) as string ?? "";
        }

        private static float _askedAt = -1f;
        private class Receiver : TextReceiver
        {
            private readonly Ship _s;
            public Receiver(Ship s) { _s = s; }
            public string GetText() { return Name(_s); }
            public void SetText(string text)
            {
                VeldeVelPlugin.Log.LogInfo("Boat rename: text box gave \"" + text + "\" (boat " +
                    (_s != null ? "still here" : "gone") + ").");
                if (_s != null) Set(_s, text);
            }
        }

        internal static bool Naming
        {
            get
            {
                if (!_naming) return false;
                // Worked out at most once per frame.
                int f = Time.frameCount;
                if (f == _namingFrame) return _namingVal;
                _namingFrame = f;
                // Naming ends once the text box is gone and the click is over half a second old.
                if (!TextInput.IsVisible() && Time.unscaledTime - _askedAt > 0.5f) _naming = false;
                _namingVal = _naming;
                return _namingVal;
            }
        }
        private static int _namingFrame = -1;

        private static void Ask()
        {
            // Clicks within 0.4 s of the last one are ignored, so a single click cannot open the
            // box twice.
            if (Time.unscaledTime - _askedAt < 0.4f) return;
            _askedAt = Time.unscaledTime;
            VeldeVelPlugin.Log.LogInfo("Boat rename: title clicked (boat " +
                (_ship != null ? _ship.name : "none") + ", name now \"" + Name(_ship) + "\", text box " +
                (TextInput.instance != null) + ").");
            if (_ship == null || TextInput.instance == null) return;
            // The receiver holds the boat that was shown at click time. The name goes to that boat
            // even if the window has moved on since then.
            TextInput.instance.RequestText(new Receiver(_ship), "Name your boat", MaxLength);
            _naming = true;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class BoatNames_Gui
    {
        private static void Postfix(InventoryGui __instance)
        {
            // Errors are logged, so they do not break the inventory window's Update.
            try { BoatNames.Tick(__instance); }
            catch (Exception e) { Quiet.Warn("Boat names: " + e.Message); }
        }
    }
}
