/*
 * Harmony prefixes hand the Minimap instance to MapDraw.Hold before each UpdateMap and let
 * MapDraw.Blocks veto map clicks.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace VeldeVel {
    [HarmonyPatch(typeof(Minimap), "UpdateMap")]
    internal static class Minimap_UpdateMap_Draw {
        private static void Prefix(Minimap __instance) { MapDraw.Hold(__instance); }
    }

    [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
    internal static class Minimap_LeftClick_Draw {
        /// <summary>
        /// Returning false makes Harmony skip the original handler, so a true result from Blocks
        /// swallows the click; the argument false marks a single click.
        /// </summary>
        private static bool Prefix() { return !MapDraw.Blocks(false); }
    }

    [HarmonyPatch(typeof(Minimap), "OnMapDblClick")]
    internal static class Minimap_DblClick_Draw {
        private static bool Prefix() { return !MapDraw.Blocks(true); }
    }
}
