using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    /// <summary>
    /// This mod's map pins, set up once per Minimap and kept from its Update postfix: four more
    /// kinds in the large map's pin list (ExtraMapPins), a pin with its tag on every portal
    /// (PortalPins) and a sailboat with its name on every boat seen since logging in (BoatPins).
    /// Portal and boat pins are not saved, and the game's right click removes saved pins only, so
    /// players cannot remove them.
    /// </summary>
    internal static class MapPins
    {
        // This mod's kinds, numbered well past the game's own: oil well, water drop, pickaxe and
        // cave, which players place, then the sailboat, which only boats get.
        private const int First = 100, Kinds = 4, Boat = First + Kinds;
        private static readonly string[] Names = { "oilwell", "water", "pickaxe", "cave", "sailboat" };
        private static readonly Sprite[] Pictures = new Sprite[Names.Length];

        // The game keeps everything this close to the player loaded, so an object that vanishes
        // within it was destroyed; one farther away was only unloaded and keeps its pin.
        private const float Reach = 100f;

        private class Mark { public Component Obj; public Minimap.PinData Pin; }
        // Keyed by the object's ZDO, which outlives the object when it unloads and loads again.
        private static readonly Dictionary<ZDO, Mark> Portals = new Dictionary<ZDO, Mark>();
        private static readonly Dictionary<ZDO, Mark> Boats = new Dictionary<ZDO, Mark>();
        private static readonly List<ZDO> Gone = new List<ZDO>();
        private static readonly Dictionary<Image, Sprite> MarkerHome = new Dictionary<Image, Sprite>();
        private static TeleportWorld[] _seen = new TeleportWorld[0];
        private static FieldInfo[] _markers;
        private static Minimap _for;
        private static bool _portals;
        private static float _lookAt;

        /// <summary>Whether players may place this pin type by hand: this mod's four kinds while ExtraMapPins is on.</summary>
        internal static bool IsPlaceable(int pinType)
        {
            return VeldeVelPlugin.ExtraMapPins.Value && pinType >= First && pinType < First + Kinds;
        }

        internal static void Tick(Minimap mm)
        {
            if (mm == null) return;
            if (mm != _for) Setup(mm);
            Player me = Player.m_localPlayer;
            if (_portals)
            {
                // Portals are looked for once a second; they do not move.
                if (Time.unscaledTime >= _lookAt) { _lookAt = Time.unscaledTime + 1f; _seen = UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None); }
                Follow(mm, Portals, _seen, Minimap.PinType.Icon4, me);
            }
            bool boats = VeldeVelPlugin.BoatPins.Value;
            if (boats) Follow(mm, Boats, ShipBars.All, (Minimap.PinType)Boat, me);
            else if (Boats.Count > 0) { foreach (Mark m in Boats.Values) mm.RemovePin(m.Pin); Boats.Clear(); }
            // The game's marker for the boat you steer shows the same sailboat, and its own picture with BoatPins off.
            foreach (FieldInfo f in _markers)
            {
                Component c = f == null ? null : f.GetValue(mm) as Component;
                Image img = c != null ? c.GetComponent<Image>() : null;
                if (img == null) continue;
                if (!MarkerHome.ContainsKey(img)) MarkerHome[img] = img.sprite;
                Sprite want = boats ? Pictures[Boat - First] : MarkerHome[img];
                if (img.sprite != want) img.sprite = want;
            }
        }

        /// <summary>
        /// A pin per live object, on it and named after it (a portal's tag, a boat's name). A pin
        /// stays where its object was last seen, until the object vanishes near the player.
        /// </summary>
        private static void Follow<T>(Minimap mm, Dictionary<ZDO, Mark> marks, IEnumerable<T> live, Minimap.PinType type, Player me) where T : Component
        {
            foreach (T c in live)
            {
                ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
                if (nv == null || !nv.IsValid()) continue;
                string name = c is Ship s ? BoatNames.Name(s) : (c as TeleportWorld).GetText();
                // A renamed one gets a new pin: the game writes a pin's name only when it makes the pin.
                if (marks.TryGetValue(nv.GetZDO(), out Mark m) && m.Pin.m_name != name) { mm.RemovePin(m.Pin); m = null; }
                if (m == null) marks[nv.GetZDO()] = m = new Mark { Pin = mm.AddPin(c.transform.position, type, name, false, false) };
                m.Obj = c;
                m.Pin.m_pos = c.transform.position;
            }
            if (me == null) return;
            Gone.Clear();
            foreach (var kv in marks)
                if (kv.Value.Obj == null && Vector3.Distance(kv.Value.Pin.m_pos, me.transform.position) < Reach) Gone.Add(kv.Key);
            foreach (ZDO z in Gone) { mm.RemovePin(marks[z].Pin); marks.Remove(z); }
        }

        private static void Setup(Minimap mm)
        {
            _for = mm;
            Portals.Clear(); Boats.Clear(); MarkerHome.Clear();
            _markers = new[] { AccessTools.Field(typeof(Minimap), "m_smallShipMarker"), AccessTools.Field(typeof(Minimap), "m_largeShipMarker") };
            // The pictures go in even with ExtraMapPins off, so pins already placed keep theirs.
            for (int i = 0; i < Names.Length; i++)
            {
                if (Pictures[i] == null) Pictures[i] = Blank(Names[i]);
                mm.m_icons.Add(new Minimap.SpriteData { m_name = (Minimap.PinType)(First + i), m_icon = Pictures[i] });
            }
            // The game shows or hides a kind by its place in this array, so it is made long enough for these.
            FieldInfo vis = AccessTools.Field(typeof(Minimap), "m_visibleIconTypes");
            if (vis != null && vis.GetValue(mm) is bool[] was && was.Length <= Boat)
            {
                bool[] now = new bool[Boat + 1];
                for (int i = 0; i < now.Length; i++) now[i] = i >= was.Length || was[i];
                vis.SetValue(mm, now);
            }
            // Portal pins, and the portal button out of the pin list, only when The Greatest Portal isn't showing its own.
            _portals = VeldeVelPlugin.PortalPins.Value;
            if (_portals && VeldeVelPlugin.OtherModOverlap.Value && Loaded("The Greatest Portal"))
            {
                _portals = false;
                VeldeVelPlugin.Log.LogInfo("The Greatest Portal found: it shows the portal pins, this mod's stay off (2. Behavior > OtherModOverlap).");
            }
            Button portal = mm.m_selectedIcon4 != null ? mm.m_selectedIcon4.GetComponentInParent<Button>(true) : null;
            if (_portals && portal != null) portal.gameObject.SetActive(false);
            if (VeldeVelPlugin.ExtraMapPins.Value) for (int i = 0; i < Kinds; i++) AddButton(mm, First + i);
        }

        /// <summary>A copy of the pin list's Icon3 button for one of this mod's kinds, with its picture, selecting that kind.</summary>
        private static void AddButton(Minimap mm, int kind)
        {
            Button src = mm.m_selectedIcon3 != null ? mm.m_selectedIcon3.GetComponentInParent<Button>(true) : null;
            if (src == null) return;
            GameObject go = UnityEngine.Object.Instantiate(src.gameObject, src.transform.parent);
            go.name = "RH_Pin_" + Names[kind - First];
            Sprite old = null;
            foreach (Minimap.SpriteData d in mm.m_icons) if (d.m_name == Minimap.PinType.Icon3) old = d.m_icon;
            Image sel = null;
            foreach (Image img in go.GetComponentsInChildren<Image>(true))
            {
                if (sel == null && img.name == mm.m_selectedIcon3.name) { sel = img; sel.enabled = false; }
                else if (old != null && img.sprite == old) img.sprite = Pictures[kind - First];
            }
            // The game lights the selected kind's frame from this table when a kind is picked.
            IDictionary frames = AccessTools.Field(typeof(Minimap), "m_selectedIcons")?.GetValue(mm) as IDictionary;
            if (frames != null && sel != null) frames[(Minimap.PinType)kind] = sel;
            MethodInfo select = AccessTools.Method(typeof(Minimap), "SelectIcon");
            Button b = go.GetComponent<Button>();
            // A new event drops the copied call that picks Icon3.
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener(() => select?.Invoke(mm, new object[] { (Minimap.PinType)kind }));
        }

        /// <summary>Whether a plugin of this title is loaded (spaces and case aside).</summary>
        internal static bool Loaded(string title)
        {
            string want = title.Replace(" ", "");
            foreach (var info in Chainloader.PluginInfos.Values)
                if (info?.Metadata?.Name != null && string.Equals(info.Metadata.Name.Replace(" ", ""), want, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // A blank placeholder picture, as these pictures are not at hand.
        private static Sprite Blank(string name)
        {
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            tex.SetPixels32(new Color32[32 * 32]);
            tex.Apply();
            Sprite s = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
            s.name = name;
            return s;
        }
    }
}
