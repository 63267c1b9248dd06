// Stand-in of the mod TXC SharedMap: a plugin with its two marker keys and its public marker colour, its
// Protocol (which pin kinds are shared) and its client, which keeps the public pins the server sends
// (ApplyPinOp) in _public with their owner, leaves them out of this client's save (BeginExcludePublic) and tints
// their icons in its colour each frame (TintPublicPins). Only the names VeldeVel's SharedMapCompat uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace TXC.SharedMap
{
    [BepInPlugin("txc.sharedmap", "SharedMap", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static ConfigEntry<KeyCode> PrivateMarkerKey, PublishMarkerKey;
        public static ConfigEntry<Color> PublicMarkerColor;

        private void Awake()
        {
            PrivateMarkerKey = Config.Bind("Keys", "PrivateMarkerKey", KeyCode.LeftShift, "Held while placing a marker: it stays private.");
            PublishMarkerKey = Config.Bind("Keys", "PublishMarkerKey", KeyCode.LeftAlt, "Held while placing a marker: it is shared.");
            PublicMarkerColor = Config.Bind("Markers", "PublicMarkerColor", new Color(0.4f, 0.8f, 1f, 1f), "Colour of public markers.");
            gameObject.AddComponent<SharedMapClient>();
        }
    }

    public static class Protocol
    {
        /// <summary>The game's own placeable kinds are shared.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsSharedType(Minimap.PinType type) => type <= Minimap.PinType.Icon3 || type == Minimap.PinType.Icon4;
    }

    public class PinRecord { public string OwnerName; }
    public class PublicPin { public PinRecord Data; public Minimap.PinData Pin; }
    /// <summary>A pin operation from the server: a public pin of a kind, by its owner.</summary>
    public class PinOp { public int Type; public Vector3 Pos; public string Name = ""; public string OwnerName; }

    public class SharedMapClient : MonoBehaviour
    {
        public static SharedMapClient Instance;
        private readonly Dictionary<Vector3, PublicPin> _public = new Dictionary<Vector3, PublicPin>();

        private void Awake() { Instance = this; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyPinOp(PinOp op)
        {
            if (Minimap.instance == null || !Protocol.IsSharedType((Minimap.PinType)op.Type) || _public.ContainsKey(op.Pos)) return;
            var pin = Minimap.instance.AddPin(op.Pos, (Minimap.PinType)op.Type, op.Name, false, false);
            _public[op.Pos] = new PublicPin { Data = new PinRecord { OwnerName = op.OwnerName }, Pin = pin };
        }

        /// <summary>Public pins are kept by the server: before this client saves, they are left out of its save.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<Minimap.PinData> BeginExcludePublic()
        {
            var list = new List<Minimap.PinData>();
            foreach (var p in _public.Values) { p.Pin.m_save = false; list.Add(p.Pin); }
            return list;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TintPublicPins()
        {
            foreach (var p in _public.Values)
                if (p.Pin.m_iconElement != null) p.Pin.m_iconElement.color = Plugin.PublicMarkerColor.Value;
        }

        private void LateUpdate() { TintPublicPins(); }
    }
}
