/*
 * Builds a Stats panel for the character sheet and rewrites item tooltips. Layout creates the
 * panel's root once per parent and places a title with side lines. About once a second it calls
 * Read, which fills Secs from the player profile's stat dictionary, found by reflection, and bumps
 * a version that InfoGrid.Draw receives. Value turns each stat name into a PlayerStatType key, and
 * any missing piece gives zero. A Harmony postfix on ItemData.GetTooltip removes a colored
 * headline that repeats the item's name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    // The character sheet's Stats page: combat, crafting and building,
    // gathering and travel from the player profile's lifetime stats. Zeros are
    // shown, not hidden, so every row is present even in a fresh world.
    internal static class StatsPage
    {
        private static readonly InfoGrid Grid = new InfoGrid();
        private static readonly List<InfoGrid.Section> Secs = new List<InfoGrid.Section>();
        /// <summary>
        /// Caches parsed enum keys by stat name, including null for names that failed to parse, so
        /// Enum.Parse runs once per name.
        /// </summary>
        private static readonly Dictionary<string, object> Keys = new Dictionary<string, object>();
        /// <summary>
        /// One-element array reused on every Layout call to pass the title to GameText.Place.
        /// </summary>
        private static readonly Component[] TitleArr = new Component[1];

        // Each category: its title, then pairs of row label and PlayerStatType
        // name (":km" shows the value as kilometres).
        private static readonly string[][] Layout_ =
        {
            new[] { "Combat",
                "Kills", "EnemyKills", "Boss kills", "BossKills", "Deaths", "Deaths",
                "Hits dealt", "EnemyHits", "Hits taken", "HitsTakenEnemies",
                "Arrows shot", "ArrowsShot" },
            new[] { "Crafting and building",
                "Crafts", "CraftsOrUpgrades", "Builds", "Builds",
                "Food cooked", "CraftFood", "Pieces removed", "BuildPiecesRemoved" },
            new[] { "Gathering",
                "Trees chopped", "Tree", "Ores mined", "Mines",
                "Fish caught", "FishCaught", "Crops harvested", "HarvestCrop",
                "Items picked up", "ItemsPickedUp", "Creatures tamed", "CreatureTamed" },
            new[] { "Travel",
                "Distance", "DistanceTraveled:km", "Sailed", "DistanceSail:km",
                "Portals used", "PortalsUsed", "Jumps", "Jumps",
                "Days survived", "ConsecutiveDaysSurvivedMax",
                "Times slept", "Sleep" },
        };

        internal static void Hide()
        {
            // The root is only deactivated, so the next Layout call shows it again without
            // rebuilding.
            if (_root != null) Tx.Active(_root.gameObject, false);
        }

        internal static bool MenuOpen;

        private static RectTransform _root;
        private static Component _title;
        private static Image _lineL, _lineR;
        /// <summary>
        /// The title's measured preferred width and the component it was measured on.
        /// </summary>
        private static Component _titleWFor;
        private static float _titleW;

        /// <summary>
        /// Reflection handles resolved on first use and then reused.
        /// </summary>
        private static FieldInfo _fStats;
        private static FieldInfo _fDict;
        private static Type _keyType;

        internal static void Layout(RectTransform parent, Rect r)
        {
            // Rebuilds when there is no root yet or the parent changed; the old root is destroyed
            // with its children.
            if (_root == null || _root.parent != parent)
            {
                if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);

                var rg = new GameObject("RH_StatsPage", typeof(RectTransform));
                rg.transform.SetParent(parent, false);
                _root = (RectTransform)rg.transform;
                // The root is anchored at the parent's pivot point with zero size.
                _root.anchorMin = _root.anchorMax = parent.pivot;
                _root.pivot = new Vector2(0.5f, 0.5f);
                _root.sizeDelta = Vector2.zero;

                var inv = InventoryGui.instance;
                // If the inventory GUI exists, the title is created from its player-name text
                // component; otherwise it falls back to GameText.Create.
                var nameRef = inv != null
                    ? HarmonyLib.AccessTools.Field(typeof(InventoryGui), "m_playerName")?.GetValue(inv) as Component
                    : null;
                _title = nameRef != null
                    ? GameText.CreateFrom(nameRef, _root, "Stats", 26f, InfoGrid.Gold)
                    : GameText.Create(_root, "Stats", 26f, InfoGrid.Gold, true);
                // Cleared so TitleLines creates new lines under the new root.
                _lineR = null; _lineL = null;   // rebuilt on the new root
            }
            Tx.Active(_root.gameObject, true);
            Tx.Last(_root);
            Tx.Anchored(_root, Vector2.zero);

            // The grid spans the rect with a side margin; the title sits above it.
            float x0 = r.xMin + 22f, x1 = r.xMax - 22f;
            // Example: with r.yMax = 300, topY is 294, the title centre is at 280 and the grid
            // starts at 254.
            float topY = r.yMax - 6f;
            float cy = topY - 14f;
            if (_title != null)
            {
                TitleArr[0] = _title;
                GameText.Place(TitleArr, new Vector2(r.center.x, cy), "Stats", x1 - x0, 26f, InfoGrid.Gold);
                // Measured again when the title object changed or the cached width is not
                // positive.
                if (!ReferenceEquals(_titleWFor, _title) || _titleW <= 0f)
                {
                    _titleWFor = _title;
                    _titleW = CharSheet.PrefW(_title);
                }
                try
                {
                    CharSheet.TitleLines(_root, r, cy, _titleW, ref _lineL, ref _lineR);
                }
                catch { /* the sub-title is there without the decoration */ }
            }

            // Reads on the first call and then at most once per second; unscaledTime keeps
            // counting while the game's time scale is zero.
            if (Secs.Count == 0 || Time.unscaledTime >= _readAt)
            {
                _readAt = Time.unscaledTime + 1f;
                Read();
                _secsVersion++;
            }
            // The mask keeps the version non-negative if the increment wraps past int.MaxValue.
            Grid.Draw(_root, x0, x1, topY - 40f, Secs, _secsVersion & 0x3fffffff);
        }

        private static float _readAt;
        private static int _secsVersion;

        private static void Read()
        {
            // If anything below throws, dict stays null and every row shows zero.
            Secs.Clear();
            IDictionary dict = null;
            try
            {
                var prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                if (_fStats == null) _fStats = HarmonyLib.AccessTools.Field(typeof(PlayerProfile), "m_playerStats");
                var arr = prof != null ? _fStats?.GetValue(prof) : null;
                // m_playerStats may be a single object or a one-element array — unwrap both shapes.
                if (arr is Array a) arr = a.Length > 0 ? a.GetValue(0) : null;
                // The dictionary field is looked up on the runtime type of the first stats object
                // found and kept after that.
                if (arr != null && _fDict == null) _fDict = HarmonyLib.AccessTools.Field(arr.GetType(), "m_stats");
                dict = arr != null ? _fDict?.GetValue(arr) as IDictionary : null;
                if (_keyType == null) _keyType = TypeCache.ByName("PlayerStatType");
            }
            catch { /* no profile yet — the page still shows the zeroed layout */ }

            foreach (var cat in Layout_)
            {
                var sec = new InfoGrid.Section { Title = cat[0] };
                // Walks label and stat pairs; Combat has 13 entries, so i runs 1, 3 … 11 and gives
                // 6 rows. A trailing label without a stat is skipped.
                for (int i = 1; i + 1 < cat.Length; i += 2)
                {
                    string stat = cat[i + 1];
                    bool km = stat.EndsWith(":km");
                    if (km) stat = stat.Substring(0, stat.Length - 3);
                    float v = Value(dict, stat);
                    // Kilometre rows divide metres by 1000, so 12345 becomes "12.3 km"; other rows
                    // round and use group separators, so 1234.6 becomes "1,235" in an English
                    // culture.
                    string text = km
                        ? (v / 1000f).ToString("0.0") + " km"
                        : Mathf.RoundToInt(v).ToString("N0");
                    sec.Rows.Add(new InfoGrid.Row(cat[i], text, InfoGrid.Plain, null));
                }
                Secs.Add(sec);
            }
        }

        private static float Value(IDictionary d, string stat)
        {
            // Without a dictionary or the enum type, every stat reads as zero.
            if (d == null || _keyType == null) return 0f;
            if (!Keys.TryGetValue(stat, out var key))
            {
                // A name that is not a member of the enum is cached as null, so it returns zero
                // without being parsed again.
                try { key = Enum.Parse(_keyType, stat); }
                catch { key = null; }
                Keys[stat] = key;
            }
            if (key == null || !d.Contains(key)) return 0f;
            // The boxed value is converted to float; a value that cannot be converted gives zero.
            try { return Convert.ToSingle(d[key]); }
            catch { return 0f; }
        }
    }

    /// <summary>
    /// Patches the GetTooltip overload with this exact parameter list; the postfix rewrites its
    /// returned string.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    internal static class TipDedupe
    {
        // Drops a colored headline that repeats the item's name (raw or
        // localized), together with the line after it unless that line carries
        // a color tag of its own.
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            // Nothing is done when the shared data is missing or the tooltip is empty.
            if (item?.m_shared == null || string.IsNullOrEmpty(__result)) return;
            try
            {
                string raw = item.m_shared.m_name;
                string local = HoverTips.Localize(raw);
                __result = Heading.Replace(__result, m =>
                {
                    string h = m.Groups[1].Value.Trim();
                    // A headline matches if it equals the raw name, the localized name, or
                    // localizes to the same text; the match, including its leading blank lines,
                    // becomes one newline.
                    return h == raw || h == local || HoverTips.Localize(h) == local
                        ? "\n"
                        : m.Value;
                });
            }
            catch { /* unchanged */ }
        }

        /// <summary>
        /// Matches at the start or after a newline: any extra newlines, a color-tagged line of
        /// text, then optionally the next line if it has no color tag.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Heading =
            new System.Text.RegularExpressions.Regex(
                @"(?<=^|\n)\n*<color=[^>]+>([^<\n]+)</color>\n(?:(?![^\n]*<color=)[^\n]*\n?)?",
                System.Text.RegularExpressions.RegexOptions.Compiled);
    }
}
