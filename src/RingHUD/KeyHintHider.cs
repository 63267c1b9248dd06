using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RingHUD
{
    /// <summary>
    /// The key hints can be hidden by the game's own flag: KeyHints keeps a field that says whether
    /// they are shown.
    ///
    /// The flag is cleared through a field reference every frame while hiding is wanted, because the
    /// game may set it again. When hiding stops, the game's own ApplySettings is called, which puts
    /// the hints back the way the game's setting says.
    /// </summary>
    internal static class KeyHintHider
    {
        static HarmonyLib.AccessTools.FieldRef<KeyHints, bool> EnabledRef;
        static MethodInfo ApplySettings;
        static bool _init;
        static bool _wasHiding;

        static void Init()
        {
            _init = true;
            try
            {
                EnabledRef = AccessTools.FieldRefAccess<KeyHints, bool>("m_keyHintsEnabled");
                ApplySettings = AccessTools.Method(typeof(KeyHints), "ApplySettings");
            }
            catch (Exception e)
            {
                RingHUDPlugin.Log.LogWarning("KeyHints.m_keyHintsEnabled not found; HideKeyHints is off. " + e.Message);
                EnabledRef = null;
            }
        }

        /// <summary>Hides the key hints when the HideKeyHints setting asks for it.</summary>
        public static void Apply()
        {
            if (!_init) Init();
            bool hide = RingHUDPlugin.HideKeyHints.Value;
            var hints = KeyHints.instance;
            if (hints == null || EnabledRef == null) return;

            if (hide)
            {
                ref bool f = ref EnabledRef(hints);
                if (f) f = false;
            }
            else if (_wasHiding && ApplySettings != null)
            {
                ApplySettings.Invoke(hints, null);
            }
            _wasHiding = hide;
        }

        /// <summary>Puts the hints back the way the game's setting has them.</summary>
        public static void Restore()
        {
            var hints = KeyHints.instance;
            if (hints == null || !_wasHiding) return;
            if (ApplySettings != null) ApplySettings.Invoke(hints, null);
            _wasHiding = false;
        }
    }
}
