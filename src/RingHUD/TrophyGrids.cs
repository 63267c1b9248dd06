/*
 * Sizes a RawImage's texture to its rect's height, showing only as much of the texture's width as
 * fits, and routes the inventory's trophy and achievement list refreshes into Grids, logging
 * failures as warnings so the game's own update still completes.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    internal class TextureScale : MonoBehaviour
    {
        private RawImage _ri; private Vector2 _last;
        private void LateUpdate()
        {
            if (_ri == null) _ri = GetComponent<RawImage>();
            if (_ri == null || _ri.texture == null) return;
            Rect r = ((RectTransform)transform).rect;
            // The UV rect is recomputed only when the rect size moves by at least 0.1 px.
            if ((r.size - _last).sqrMagnitude < 0.01f) return;
            _last = r.size;
            float h = Mathf.Max(1f, r.height);
            // With a 64x32 texture in a 20x16 rect, uw is 20*(32/16)/64 = 0.625.
            float uw = r.width * ((float)_ri.texture.height / h) / _ri.texture.width;
            _ri.uvRect = new Rect(0, 0, Mathf.Clamp(uw, 0.001f, 1f), 1f);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateTrophyList")]
    internal static class TrophyList_Patch
    {
        private static void Postfix(InventoryGui __instance) { try { Grids.Trophies(__instance); } catch (Exception e) { VeldeVelPlugin.Log.LogWarning("Trophy grid: " + e.Message); } }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateAchievementsList")]
    internal static class AchievementList_Patch
    {
        private static void Postfix(InventoryGui __instance) { try { Grids.Achievements(__instance); } catch (Exception e) { VeldeVelPlugin.Log.LogWarning("Achievement grid: " + e.Message); } }
    }
}
