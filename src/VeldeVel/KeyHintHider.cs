using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VeldeVel
{
    // Hides the game's key hints by clearing KeyHints.m_keyHintsEnabled while HideKeyHints is on.
    // Turning the setting off runs the game's own ApplySettings once, so the game's state comes back.
    // Does nothing without a KeyHints.
    internal static class KeyHintHider
    {
        static AccessTools.FieldRef<KeyHints, bool> EnabledRef;
        static MethodInfo ApplySettings;
        static bool _init;
        static bool _wasHiding;

        static void Init()
        {
            // Set first, so a failed lookup is not retried on every call.
            _init = true;
            try
            {
                EnabledRef = AccessTools.FieldRefAccess<KeyHints, bool>("m_keyHintsEnabled");
                ApplySettings = AccessTools.Method(typeof(KeyHints), "ApplySettings");
            }
            catch (System.Exception e)
            {
                VeldeVelPlugin.Log.LogWarning("KeyHints.m_keyHintsEnabled not found; HideKeyHints is off. " + e.Message);
                EnabledRef = null;
            }
        }

        public static void Apply()
        {
            if (!_init) Init();
            bool hide = VeldeVelPlugin.HideKeyHints.Value;
            KeyHints k = KeyHints.instance;
            if (k == null || EnabledRef == null) return;
            if (hide)
            {
                // A ref into the instance's field, so the write lands on the KeyHints object
                // itself. It is cleared on every call while hiding, so a later true is undone on
                // the next call.
                ref bool en = ref EnabledRef(k);
                if (en) en = false;
            }
            else if (_wasHiding)
            {
                ApplySettings?.Invoke(k, null); // restore the game's own result once on un-toggle
            }
            _wasHiding = hide;
        }

        public static void Restore()
        {
            KeyHints k = KeyHints.instance;
            // Only undoes a hide. Clearing _wasHiding keeps Apply from restoring again.
            if (k == null || !_wasHiding) return;
            ApplySettings?.Invoke(k, null);
            _wasHiding = false;
        }
    }
}
