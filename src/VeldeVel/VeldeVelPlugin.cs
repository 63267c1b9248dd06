/*
 * Sets up the plugin: it binds every user setting into one BepInEx config file, moves values still
 * left at earlier defaults over to the current ones, hides chosen settings from the in-game
 * settings menu, and then tries every type in the assembly as a Harmony patch class. Awake keeps a
 * fixed order. The old settings file is copied in before anything is bound. Every Bind comes
 * before the Migrate calls that read its entry. The revision is written only after the last
 * Migrate, and the menu pass runs only once binding is over. Start then adds the compatibility
 * hooks for other mods, each under its own Harmony id. The internal static ConfigEntry fields hold
 * the live settings for the rest of the assembly, and KeyLabel and Held turn a configured KeyCode
 * into hint text or held state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VeldeVel
{
    /// <summary>
    /// BepInEx finds the plugin through this attribute, which takes its id, name and version from
    /// the constants below. As a BaseUnityPlugin it lives on a Unity object, so Awake and Start are
    /// Unity messages. The base class supplies Logger and Config before Awake runs.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class VeldeVelPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx names this plugin's settings file after the GUID (onslaught.veldevel.cfg),
        /// so changing it starts an empty file. It is also the main Harmony id and the prefix of
        /// the ids made in Start.
        /// </summary>
        public const string GUID = "onslaught.veldevel";
        public const string NAME = "VeldeVel";
        /// <summary>
        /// VERSION goes into the BepInPlugin attribute and into the "loaded" log line at the very
        /// end of Awake, so that line is only written when Awake ran through to its end.
        /// </summary>
        public const string VERSION = "1.1.0";

        /// <summary>
        /// Set from the base class's Logger as the first step of Awake and null before that.
        /// Start's warnings go through Log?. and would be dropped if it were still null.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Every ConfigEntry field from here down is null until Awake binds it. After that it holds
        /// the live entry, whose Value follows the file, edits made in the settings menu, and any
        /// Migrate call. A read of one of these before Awake has run would be a null reference.
        /// </summary>
        internal static ConfigEntry<float> Radius;
        internal static ConfigEntry<float> Thickness;
        internal static ConfigEntry<float> Gap;
        internal static ConfigEntry<float> ArcDegrees;
        /// <summary>
        /// A constant rather than a setting, so it never appears in the config file and can only be
        /// changed by editing it here.
        /// </summary>
        internal const float CenterAngle = 270f;
        internal static ConfigEntry<float> OffsetX;
        internal static ConfigEntry<float> OffsetY;
        internal static ConfigEntry<bool> Symmetric;
        internal static ConfigEntry<bool> GrowWithMax;
        internal static ConfigEntry<float> GrowReference;
        internal static ConfigEntry<float> MaxArcDegrees;
        internal static ConfigEntry<bool> HideVanillaBars;
        internal static ConfigEntry<string> VanillaFieldsToHide;
        internal static ConfigEntry<bool> ShowEitr;
        internal static ConfigEntry<bool> FadeStaminaWhenFull;
        internal static ConfigEntry<bool> FadeHealthWhenFull;
        internal static ConfigEntry<float> FadeDelay;
        internal static ConfigEntry<float> IdleAlpha;
        internal static ConfigEntry<float> LowHealthPulse;
        internal static ConfigEntry<bool> ShowTicks;
        internal static ConfigEntry<float> TickInterval;
        internal static ConfigEntry<float> TickWidth;
        internal static ConfigEntry<bool> TicksOnEitr;
        internal static ConfigEntry<NumberStyle> Numbers;
        internal static ConfigEntry<int> NumberSize;
        internal static ConfigEntry<NumberFont> Font;
        internal static ConfigEntry<float> LowHealthText;
        internal static ConfigEntry<Color> LowHealthTextColor;
        internal static ConfigEntry<Color> NumberColor;
        internal static ConfigEntry<Color> HealthColor;
        internal static ConfigEntry<float> HealthStep;
        internal static ConfigEntry<Color> StaminaColor;
        internal static ConfigEntry<Color> EitrColor;
        internal static ConfigEntry<Color> TrackColor;
        internal static ConfigEntry<Color> TrailColor;
        internal static ConfigEntry<float> DamageTrailHold;
        internal static ConfigEntry<float> DamageTrailDrain;
        internal static ConfigEntry<float> EmptySlotShade;
        internal static ConfigEntry<Color> RowHoverColor;
        internal static ConfigEntry<Color> HealthTrailColor;
        internal static ConfigEntry<Color> EmptySlotBorder;
        internal static ConfigEntry<Color> SilhouetteColor;
        internal static ConfigEntry<bool> ArmourSilhouettes;
        internal static ConfigEntry<bool> TooltipValuesRight;
        internal static ConfigEntry<bool> HoverTipsGameBox;
        internal static ConfigEntry<SlotEdge> SlotBorderStyle;
        internal static ConfigEntry<Color> TickColor;
        internal static ConfigEntry<HealthDisplay> HealthMode;
        internal static ConfigEntry<float> HealthBarMargin;
        internal static ConfigEntry<float> BottomMargin;
        internal static ConfigEntry<bool> MoveFood;
        internal static ConfigEntry<string> FoodField;
        internal static ConfigEntry<int> FoodSlotLevel;
        internal static ConfigEntry<int> FoodSlots;
        internal static ConfigEntry<float> FoodSpacing;
        internal static ConfigEntry<float> FoodRaise;
        internal static ConfigEntry<bool> RoundFood;
        internal static ConfigEntry<float> FoodIconScale;
        internal static ConfigEntry<bool> FoodTimerRing;
        internal static ConfigEntry<Color> FoodRingColor;
        internal static ConfigEntry<Color> FoodRingLowColor;
        internal static ConfigEntry<Color> FoodRingHighColor;
        internal static ConfigEntry<float> FoodSlotScale;
        internal static ConfigEntry<bool> RoundMinimap;
        internal static ConfigEntry<bool> MoveStatus;
        internal static ConfigEntry<bool> MoveCornerIcons;
        internal static ConfigEntry<string> CornerIcons;
        internal static ConfigEntry<float> CornerIconsX;
        internal static ConfigEntry<float> CornerIconsY;
        internal static ConfigEntry<float> CornerIconsGap;
        internal static ConfigEntry<string> StatusRootField;
        internal static ConfigEntry<float> StatusSpacing;
        internal static ConfigEntry<float> StatusTop;
        internal static ConfigEntry<float> StatusMargin;
        internal static ConfigEntry<bool> FoodTimerFont;
        internal static ConfigEntry<string> FoodTimerField;
        internal static ConfigEntry<float> FoodTimerSize;
        internal static ConfigEntry<float> FoodTimerX;
        internal static ConfigEntry<float> FoodTimerY;
        internal static ConfigEntry<float> StaminaThickness;
        internal static ConfigEntry<float> HotbarUnselectedScale;
        internal static ConfigEntry<Color> SelectedColor;
        internal static ConfigEntry<Color> SelectedStrokeColor;
        internal static ConfigEntry<bool> InventoryHideFilledBacks;
        internal static ConfigEntry<bool> InventoryHideEmptyBacks;
        internal static ConfigEntry<bool> InventoryGameWood;
        internal static ConfigEntry<bool> EquipmentSlots;
        internal static ConfigEntry<bool> ItemRadialOn;
        internal static ConfigEntry<bool> PowerByHotbar;
        internal static ConfigEntry<bool> TooltipsOnScreen;
        internal static ConfigEntry<bool> MapMarkerOn;
        internal static ConfigEntry<bool> MapDrawOn;
        internal static ConfigEntry<bool> CompendiumInPanel;
        internal static ConfigEntry<bool> MapFrameOn;
        internal static ConfigEntry<bool> TooltipStatIcons;
        internal static ConfigEntry<bool> PotionBeltOn;
        internal static ConfigEntry<float> MapFrameWidth;
        internal static ConfigEntry<float> MapDrawSeconds;
        internal static ConfigEntry<int> MapIcon;
        internal static ConfigEntry<int> MapColor;
        internal static ConfigEntry<float> MapMarkerScale;
        internal static ConfigEntry<float> MapMarkerMiniScale;
        internal static ConfigEntry<Color> PowerBoxColor;
        internal static ConfigEntry<Color> PowerReadyColor;
        internal static ConfigEntry<KeyCode> FoodKey;
        internal static ConfigEntry<float> FoodRadialHold;
        internal static ConfigEntry<float> FoodRadialSize;
        internal static ConfigEntry<float> HealthBarLengthScale;
        internal static ConfigEntry<float> PowerUsedFade;
        internal static ConfigEntry<float> ItemRadialHold;
        internal static ConfigEntry<float> ItemRadialSize;
        internal static ConfigEntry<float> ItemRadialText;
        internal static ConfigEntry<float> InventoryStatSize;
        internal static ConfigEntry<float> WeightWarnBelow;
        internal static ConfigEntry<float> StatDiscSize;
        internal static ConfigEntry<bool> TooltipColumns;
        internal static ConfigEntry<bool> IconGrids;
        internal static ConfigEntry<bool> CharacterViewer;
        internal static ConfigEntry<float> ViewerHeight;
        internal static ConfigEntry<float> ViewerWidth;
        internal static ConfigEntry<bool> ArmourPanelAbove;
        internal static ConfigEntry<bool> CraftingTab;
        internal static ConfigEntry<bool> PvpByName;
        internal static ConfigEntry<bool> PvpOnSheet;
        internal static ConfigEntry<float> AdrenalineY;
        internal static ConfigEntry<KeyCode> BeltKey1;
        internal static ConfigEntry<KeyCode> BeltKey2;
        internal static ConfigEntry<KeyCode> BeltKey3;
        internal static ConfigEntry<KeyCode> SitKey;
        internal static ConfigEntry<KeyCode> AutoPickupKey;
        internal static ConfigEntry<KeyCode> SwitchKey;
        internal static ConfigEntry<KeyCode> MapDrawKey;
        internal static ConfigEntry<Color> CircleKeyColor;
        internal static ConfigEntry<float> ModeWheelHold;
        internal static ConfigEntry<Color> AdrenalineColor;
        internal static ConfigEntry<bool> AdrenalineRing;
        internal static ConfigEntry<bool> StaggerRing;
        internal static ConfigEntry<bool> PartyPanelOn;
        internal static ConfigEntry<bool> PartyFaces;
        internal static ConfigEntry<bool> QuiverColumnOn;
        internal static ConfigEntry<bool> OneGravestone;
        internal static ConfigEntry<bool> OtherModOverlap;
        internal static ConfigEntry<bool> SheetRecords;
        internal static ConfigEntry<bool> PartyFirst;
        internal static ConfigEntry<bool> RepairInList;
        internal static ConfigEntry<bool> WeightUnderHealth;
        internal static ConfigEntry<bool> CraftSearch;
        internal static ConfigEntry<bool> AutoRepair;
        internal static ConfigEntry<bool> BatchCrafting;
        internal static ConfigEntry<bool> CraftGroups;
        internal static ConfigEntry<bool> StatsPageOn;
        internal static ConfigEntry<bool> FoodBeltOn;
        internal static ConfigEntry<bool> CraftingTidy;
        internal static ConfigEntry<bool> UpgradePreview;
        internal static ConfigEntry<bool> ItemCompare;
        internal static ConfigEntry<bool> SharedMapColours;
        internal static ConfigEntry<bool> ExtraMapPins;
        internal static ConfigEntry<bool> BoatPins;
        internal static ConfigEntry<bool> PortalPins;
        internal static ConfigEntry<bool> BoatRenaming;
        internal static ConfigEntry<bool> RestoreOnRecovery;
        internal static ConfigEntry<bool> CharacterSheet;
        internal static ConfigEntry<float> TabScale;
        internal static ConfigEntry<bool> BlockSlotSwap;
        internal static ConfigEntry<bool> SheetOnLeft;
        internal static ConfigEntry<bool> CentreBackpack;
        internal static ConfigEntry<bool> ChestPanel;
        internal static ConfigEntry<string> MenuTitle;
        internal static ConfigEntry<float> WoodShade;
        internal static ConfigEntry<float> SkillNameSize;
        internal static ConfigEntry<int> GridColumns;
        internal static ConfigEntry<float> GridNameSize;
        internal static ConfigEntry<bool> InventoryAmountGameFont;
        internal static ConfigEntry<float> TooltipColumnGap;
        internal static ConfigEntry<float> BackpackTooltipShrink;
        internal static ConfigEntry<float> TooltipTitleLarger;
        internal static ConfigEntry<ShipBarMode> ShipBarsMode;
        internal static ConfigEntry<bool> EnemyBarsStyled;
        internal static ConfigEntry<bool> RepairNeedsStationLevel;
        internal static ConfigEntry<float> EnemyBarDistance;
        internal static ConfigEntry<bool> EnemyBarsThroughWalls;
        internal static ConfigEntry<bool> BuildInfoCorner;
        internal static ConfigEntry<bool> HideBuildMenuSlots;
        internal static ConfigEntry<bool> PieceBarStyled;
        internal static ConfigEntry<bool> UnlockCorner;
        internal static ConfigEntry<bool> SkillUpPopups;
        internal static ConfigEntry<EaqsOwner> EaqsMode;
        internal static ConfigEntry<CornerStyle> TooltipCorners;
        internal static ConfigEntry<float> BackpackTooltipOpacity;
        internal static ConfigEntry<float> MapScale;
        internal static ConfigEntry<bool> SkillsInCraftPanel;
        internal static ConfigEntry<float> SkillRowScale;
        internal static ConfigEntry<float> SkillBarScale;
        internal static ConfigEntry<float> SkillLevelSize;
        internal static ConfigEntry<Color> SkillLevelColor;
        internal static ConfigEntry<float> SkillLevelGap;
        internal static ConfigEntry<float> SkillBarTextSize;
        internal static ConfigEntry<bool> SkillBarAmounts;
        internal static ConfigEntry<float> SkillScrollWidth;
        internal static ConfigEntry<float> SkillListMargin;
        internal static ConfigEntry<float> TabLabelSize;
        internal static ConfigEntry<float> EquipSlotSize;
        internal static ConfigEntry<float> BackpackVignette;
        internal static ConfigEntry<bool> BackpackTooltipPlate;
        internal static ConfigEntry<float> CraftRowScale;
        internal static ConfigEntry<float> InventoryDurabilityHeight;
        internal static ConfigEntry<bool> InventorySquareSlots;
        internal static ConfigEntry<float> InventoryAmountSize;
        internal static ConfigEntry<bool> DurabilityColors;
        internal static ConfigEntry<bool> QualityStars;
        internal static ConfigEntry<float> QualityStarSize;
        internal static ConfigEntry<float> FoodTimerShadow;
        internal static ConfigEntry<bool> HideKeyHints;
        internal static ConfigEntry<string> BetterUIBars;
        internal static ConfigEntry<bool> HotbarBottomCenter;
        internal static ConfigEntry<bool> HotbarWood;
        internal static ConfigEntry<bool> NightWood;
        internal static ConfigEntry<bool> BiomeFont;
        internal static ConfigEntry<Color> MapRimColor;
        internal static ConfigEntry<bool> WindMarker;
        internal static ConfigEntry<float> WindSize;
        internal static ConfigEntry<float> WindRaise;
        internal static ConfigEntry<bool> HideSlotBackground;
        internal static ConfigEntry<float> HotbarGap;
        internal static ConfigEntry<float> HotbarSelectedScale;
        internal static ConfigEntry<float> HotbarCornerRadius;
        internal static ConfigEntry<bool> DurabilityAtBottom;
        internal static ConfigEntry<float> DurabilityLength;
        internal static ConfigEntry<float> DurabilityHeight;
        internal static ConfigEntry<float> DurabilityLowRed;
        internal static ConfigEntry<bool> SlotBevel;
        internal static ConfigEntry<bool> HotbarNumberFont;
        internal static ConfigEntry<float> HotbarNumberSize;
        internal static ConfigEntry<float> HotbarNumberX;
        internal static ConfigEntry<float> HotbarNumberY;
        internal static ConfigEntry<float> BiomeSize;
        internal static ConfigEntry<float> BiomeRaise;
        internal static ConfigEntry<bool> BiomeAtBottom;
        internal static ConfigEntry<bool> WindOnRim;
        internal static ConfigEntry<bool> EvenSegments;
        internal static ConfigEntry<bool> HideCornerIcons;
        internal static ConfigEntry<float> FoodRingGlow;
        internal static ConfigEntry<float> FoodRingSize;
        internal static ConfigEntry<float> VialTubeGrow;
        internal static ConfigEntry<bool> StatusChipsOn;
        internal static ConfigEntry<float> StatusChipsY;
        internal static ConfigEntry<float> StatusChipSize;
        internal static ConfigEntry<Color> StatusRingColor;
        internal static ConfigEntry<bool> ActionChip;
        internal static ConfigEntry<bool> InventorySplit;
        internal static ConfigEntry<float> InventoryRowGap;
        internal static ConfigEntry<bool> InventoryOnePanel;
        internal static ConfigEntry<bool> InventoryBins;
        internal static ConfigEntry<bool> InstantMenu;
        internal static ConfigEntry<float> InventoryStatsGap;
        internal static ConfigEntry<bool> InventoryNumberFont;
        internal static ConfigEntry<float> InventoryNumberSize;
        internal static ConfigEntry<bool> InventoryLogTree;
        internal static ConfigEntry<bool> HoverTips;
        internal static ConfigEntry<float> HoverTipSize;
        internal static ConfigEntry<bool> MapClickOpens;
        internal static ConfigEntry<bool> HotbarClickUses;
        internal static ConfigEntry<float> HotbarScale;
        internal static ConfigEntry<bool> MoveMinimap;
        internal static ConfigEntry<string> MinimapField;
        internal static ConfigEntry<float> MinimapMargin;
        internal static ConfigEntry<bool> DebugTiming;
        internal static ConfigEntry<bool> FpsTest;
        internal static ConfigEntry<bool> LogHudTree;
        internal static ConfigEntry<KeyCode> SkinReloadKey;
        internal static ConfigEntry<bool> WriteTemplates;
        internal static ConfigEntry<float> SkinFrameBorder;
        internal static ConfigEntry<bool> BuiltInArt;
        internal static ConfigEntry<KeyCode> FpsTestKey;
        internal static ConfigEntry<FrameStyle> Style;
        internal static ConfigEntry<float> FrameWidth;
        internal static ConfigEntry<bool> Shine;
        internal static ConfigEntry<bool> Grit;
        internal static ConfigEntry<float> ShineInterval;
        const int SettingsRevision = 1;

        // Whether a configured key is held; a left Alt, Ctrl or Shift also takes its right-hand twin
        internal static bool Held(KeyCode k)
            => k != KeyCode.None && (Bisect.KeyHeld(k) || (k == KeyCode.LeftAlt && Bisect.KeyHeld(KeyCode.RightAlt))
                || (k == KeyCode.LeftControl && Bisect.KeyHeld(KeyCode.RightControl))
                || (k == KeyCode.LeftShift && Bisect.KeyHeld(KeyCode.RightShift)));
        // The letter or digit of a key, for HUD key hints
        static KeyCode _labelKey;
        /// <summary>
        /// Together with _labelKey this is a one-entry cache of the last label built. The null test
        /// in KeyLabel matters because _labelKey starts as default(KeyCode), which is KeyCode.None.
        /// Without that test, a first call for None would return this still-null text instead of
        /// the empty string MakeKeyLabel gives.
        /// </summary>
        static string _labelText;
        /// <summary>
        /// Returns the cached text when asked for the same key as the previous call, so a hint
        /// drawn for one key every frame builds its string only once. A request for another key
        /// replaces the cache, so callers that alternate between two keys rebuild the label on
        /// every switch.
        /// </summary>
        internal static string KeyLabel(KeyCode k)
        {
            if (_labelText != null && k == _labelKey) return _labelText;
            _labelKey = k;
            _labelText = MakeKeyLabel(k);
            return _labelText;
        }
        /// <summary>
        /// Builds the short label. The three modifier pairs collapse to one word each, the Alpha
        /// and Keypad prefixes are stripped or rewritten, mouse buttons are renumbered, and any
        /// other key keeps its enum name. Examples: Alpha3 gives "3", Keypad7 gives "Num 7",
        /// KeypadEnter gives "Num Enter", F11 gives "F11". LeftAlt and RightAlt both give "Alt",
        /// which matches Held accepting either Alt key for a LeftAlt setting.
        /// </summary>
        static string MakeKeyLabel(KeyCode k)
        {
            // An unbound key yields an empty string rather than the enum text "None".
            if (k == KeyCode.None) return "";
            if (k == KeyCode.LeftAlt || k == KeyCode.RightAlt) return "Alt";
            if (k == KeyCode.LeftControl || k == KeyCode.RightControl) return "Ctrl";
            if (k == KeyCode.LeftShift || k == KeyCode.RightShift) return "Shift";
            // Every test below works on the enum's name text, so the prefix checks depend on
            // Unity's KeyCode naming: Alpha0 to Alpha9 for the digit row, Keypad names for the
            // number pad, Mouse0 upward for mouse buttons.
            var name = k.ToString();
            if (name.StartsWith("Alpha")) return name.Substring(5);
            if (name.StartsWith("Keypad")) return "Num " + name.Substring(6);
            if (name.StartsWith("Mouse"))
            {
                // Unity numbers mouse buttons from zero, so the digits after "Mouse" are parsed
                // and raised by one: Mouse0 becomes "Mouse 1", Mouse2 becomes "Mouse 3". If the
                // rest of the name does not parse as a number, it is used as it stands after the
                // prefix.
                int b; return "Mouse " + (int.TryParse(name.Substring(5), out b) ? (b + 1).ToString() : name.Substring(5));
            }
            return name;
        }

        // Piece defaults changed between the user's earlier picks and now. A settings file written
        // while the old default was in force still holds the old value, and BepInEx keeps that value
        // whatever the new default says. This replaces such a value with the new default once, when
        // the file predates the change: a value nobody changed in the file has only ever been the
        // default, so nothing the user chose is overwritten. Later changes in the game write the
        // file, so from then on the value means what it says.
        static bool _migrating;
        /// <summary>
        /// Float version. The value is replaced only when it is approximately the old default and
        /// the current default really differs from it. Example: FoodTimerSize now defaults to 15. A
        /// file still holding 18 is set to 15, while a file holding 17 stays at 17.
        /// Mathf.Approximately is a very tight test, so only a file value that reads back as the
        /// same float as the old default counts; 0.7131797 must be written exactly to match.
        /// </summary>
        static void Migrate(ConfigEntry<float> e, float oldDefault)
        {
            // _migrating is true only during Awake's pass on a file whose SettingsRevision is
            // below 1. Every overload returns here while it is false, so on an already-migrated
            // file each Migrate call in Awake does nothing.
            if (!_migrating) return;
            // DefaultValue is stored as object on the entry, hence the cast back to float before
            // comparing.
            var def = (float)e.DefaultValue;
            // The second test makes a call harmless when the current default equals the old one:
            // with def equal to oldDefault nothing is rewritten, so a value the user set to that
            // default is never touched.
            if (Mathf.Approximately(e.Value, oldDefault) && !Mathf.Approximately(def, oldDefault))
                e.Value = def;
        }
        /// <summary>
        /// Enum version, used for fonts, the health display, the slot edge and key codes. Values
        /// compare with Equals, so only the exact old member matches. Example: FoodKey's default is
        /// None. A file still holding Z is set to None, while a file holding any other key is left
        /// alone.
        /// </summary>
        static void Migrate<T>(ConfigEntry<T> e, T oldDefault) where T : struct, Enum
        {
            if (!_migrating) return;
            var def = (T)e.DefaultValue;
            if (e.Value.Equals(oldDefault) && !def.Equals(oldDefault)) e.Value = def;
        }
        // The mod was called ringHUD and carried its settings under onslaught.ringhud. Its settings
        // file is copied over once, only when the new one does not exist yet, so the user keeps every
        // setting; the old file itself is left for them to remove.
        void CarryOverOldSettings()
        {
            // Any failure in the copy or the reload is caught and logged as a warning, so Awake
            // always goes on to bind the settings.
            try
            {
                // ConfigFilePath is where BepInEx keeps this plugin's file, and the old file is
                // looked for in the same folder. GetDirectoryName can return null for a root path;
                // the "." fallback keeps Path.Combine from being handed null.
                var here = Config.ConfigFilePath;
                var old = Path.Combine(Path.GetDirectoryName(here) ?? ".", "onslaught.ringhud.cfg");
                // Copies only when the new file is missing and the old one exists. After the first
                // launch the new file exists, so this returns at once on every later start, even
                // if the old file is still there.
                if (File.Exists(here) || !File.Exists(old)) return;
                // Copy without overwrite is enough here: the test above has already made sure the
                // target file does not exist.
                File.Copy(old, here);
                // Reload makes the ConfigFile read the copied text. Awake calls this method before
                // its first Bind, so each Bind that follows finds the carried-over value instead
                // of writing its default.
                Config.Reload();
                Log.LogInfo("VeldeVel: settings carried over from the old settings file.");
            }
            catch (Exception e)
            {
                Log.LogWarning("VeldeVel: could not carry over the old settings: " + e.Message);
            }
        }

        // Settings nobody needs to see still show in the config manager as whatever type they store
        // (a text box, or an object box for a colour), which reads as debug fields. Settings the
        // developer uses to test features (reload key, FPS test, file writers) keep their place but
        // are marked browsable false; every other setting is reachable in game, and the config file
        // itself keeps all of them and still takes effect on a restart.
        void HideFromSettingsMenu()
        {
            // Description has no setter, so its auto-property backing field is found by name and
            // written through reflection. If no field of that name exists, the lookup returns null
            // and the whole pass is skipped, leaving every setting visible in the menu.
            var backing = AccessTools.Field(typeof(ConfigEntryBase), "<Description>k__BackingField");
            if (backing == null) return;
            // hidden counts every entry whose description was replaced. internalCount counts those
            // among them whose text starts with "Internal:", and the closing log line leaves those
            // out of the config-file-only figure.
            int hidden = 0, internalCount = 0;
            // Enumerating the ConfigFile yields each bound entry with its ConfigDefinition key,
            // that is, section plus key name. Only settings bound before this runs are seen, so
            // Awake must call it after its last Bind.
            foreach (var pair in Config)
            {
                var entry = pair.Value;
                var description = entry?.Description;
                // Entries with no description text are left as they are, visible in the menu.
                if (description?.Description == null) continue;
                // Ordinal comparison, so the prefix must be exactly "Internal:" with that capital
                // letter. In this file SettingsRevision and TooltipCornersInsetApplied carry it.
                var isInternal = description.Description.StartsWith("Internal:", StringComparison.Ordinal);
                // The lookup string joins section and key with a bar, in the form "Z.
                // Debug|FpsTest". A name listed in HiddenSettings must therefore match both parts
                // exactly as they are bound, including the section's leading number.
                if (!isInternal && !HiddenSettings.Keys.Contains(pair.Key.Section + "|" + pair.Key.Key)) continue;
                if (isInternal) internalCount++;
                // The new description keeps the text and any acceptable-value range, so clamping
                // and the comments written into the file stay the same. Only the tags change: they
                // are replaced by a ConfigurationManagerAttributes with Browsable false, which is
                // the flag the Configuration Manager reads to leave an entry out of its list.
                var d = new ConfigDescription(description.Description, description.AcceptableValues,
                    new ConfigurationManagerAttributes() { Browsable = false });
                // A failed write is swallowed and not counted, so that entry simply stays visible
                // and the totals in the log line stay true.
                try { backing.SetValue(entry, d); hidden++; } catch { }
            }
            // Worked example: with 300 entries bound and 40 replaced, 2 of them internal, the line
            // reads 260 changeable in game and 38 in the file only. Internal entries are hidden
            // but are not reported as user settings.
            Log.LogInfo("VeldeVel: " + (Config.Count - hidden) + " settings can be changed in game (Configuration Manager); "
                + (hidden - internalCount) + " more are in the config file only.");
        }

        /// <summary>
        /// Bool version: a flag still at its old default flips to the new one. RepairInList,
        /// PvpOnSheet, PvpByName, CompendiumInPanel and HotbarWood all go from true to false this
        /// way on a file that predates the revision.
        /// </summary>
        static void Migrate(ConfigEntry<bool> e, bool oldDefault)
        {
            if (!_migrating) return;
            var def = (bool)e.DefaultValue;
            if (e.Value == oldDefault && def != oldDefault) e.Value = def;
        }
        // Colours are moved when the file holds the value it had at the time this edit was made on a
        // default that came later. The comparison is a little loose, because the file rounds a changed
        // value to three decimals.
        static void Migrate(ConfigEntry<Color> e, Color oldDefault)
        {
            // Each channel must lie within 0.006 of the other's, which allows for a value written
            // with three decimals. Against 0.35, a stored 0.355 differs by 0.005 and matches,
            // while 0.36 differs by 0.01 and does not. The same loose test decides whether the new
            // default counts as different from the old one.
            bool Near(Color x, Color y) => Mathf.Abs(x.r - y.r) < 0.006f && Mathf.Abs(x.g - y.g) < 0.006f
                && Mathf.Abs(x.b - y.b) < 0.006f && Mathf.Abs(x.a - y.a) < 0.006f;
            // The local function is only a declaration, so this is still the first thing that
            // runs. Outside the migration pass the method returns before any colour is compared.
            if (!_migrating) return;
            var def = (Color)e.DefaultValue;
            // Example: PowerBoxColor now defaults to opaque white. Files holding white at alpha
            // 0.15, 0.35 or 0.85 are each moved to alpha 1 by the three calls in Awake, while a
            // user's own alpha of 0.5 is kept.
            if (Near(e.Value, oldDefault) && !Near(def, oldDefault)) e.Value = def;
        }

        // With Equipment and Quick Slots owning the extra inventory rows, this mod's equipment slots stay out.
        internal static bool EquipOn => EquipmentSlots.Value && !Compat.EquipmentAndQuickSlots;
        // An edge that one setting leaves up to the bottom margin when it is negative
        internal static float Edge(ConfigEntry<float> side) => (side?.Value ?? -1) < 0 ? BottomMargin.Value : side.Value;

        // Settled in Start: every plugin's Awake, including its patching, is over by then.
        void Start()
        {
            // Each step sits in its own try, so a compatibility step that throws is logged as a
            // warning and the remaining steps still run.
            try { Compat.Settle(); }
            catch (Exception e) { Log?.LogWarning("Equipment and Quick Slots check: " + e.Message); }
            // Each hook gets a fresh Harmony instance whose id is GUID plus its own suffix, for
            // example onslaught.veldevel.othermods. The patches it applies are recorded under that
            // id, apart from the bare-GUID instance used in Awake.
            try { OtherMods.Settle(new Harmony(GUID + ".othermods")); }
            catch (Exception e) { Log?.LogWarning("Other mods check: " + e.Message); }
            try { BetterArcheryCompat.OneGrave(new Harmony(GUID + ".archery")); }
            catch (Exception e) { Log?.LogWarning("Better Archery gravestone: " + e.Message); }
            try { SharedMapCompat.Hook(new Harmony(GUID + ".sharedmap")); }
            catch (Exception e) { Log?.LogWarning("SharedMap check: " + e.Message); }
            try { Boats.HookBetterMap(new Harmony(GUID + ".bettermap")); }
            catch (Exception e) { Log?.LogWarning("BetterMap boats: " + e.Message); }
        }

        /// <summary>
        /// Runs once when BepInEx creates the plugin. The order inside matters: logging first, then
        /// the old-file carry-over, the revision check, every Bind, the Migrate calls, the revision
        /// write, hiding settings from the menu, patching, and last the template write. Moving a
        /// Migrate call above the Bind of its entry would throw, because the field would still be
        /// null.
        /// </summary>
        void Awake()
        {
            // Must come first: CarryOverOldSettings, the menu pass and the patch loop all write
            // through Log.
            Log = Logger;
            // Runs before the first Bind so that values from the copied file are in place when the
            // entries are created.
            CarryOverOldSettings();
            // The revision records that this file has already been through the default migration
            var revision = Config.Bind("2. Behavior", "SettingsRevision", 0,
                "Internal: which default changes this file has already had. Leave as it is.");
            // A fresh install has no file, so Bind returns the default 0 and the pass runs. That
            // is harmless: every entry already holds its current default, and Migrate only
            // replaces a value equal to an old default that differs from that current one. An
            // older file without this key also reads 0. A migrated file reads 1 and skips the
            // pass.
            _migrating = revision.Value < 1;

            // Bind returns the value already in the file for this section and key, or writes the
            // default when there is none. The section and key strings identify the setting, not
            // the field name, so renaming either string starts that setting over at its default.
            // Several keys differ from their fields, such as SymmetricDrain for Symmetric and
            // TimerRingWidth for FoodRingSize.
            Radius = Config.Bind("1. Layout", "Radius", 105f, "Radius of the innermost ring (health), in pixels at 1080p.");
            Thickness = Config.Bind("1. Layout", "Thickness", 6f, "Thickness of each ring.");
            StaminaThickness = Config.Bind("1. Layout", "StaminaThickness", 1.2451172f,
                "How much thicker the stamina ring is than Thickness. 1 makes it the same as the others.");
            // The default of 13.75 is more than twice FrameWidth's default of 3, so by default a
            // gap shows between frames. Files still holding 22 or 11 are moved to 13.75 in the
            // migration block.
            Gap = Config.Bind("1. Layout", "Gap", 13.75f,
                "Space between rings. Twice FrameWidth makes the frames touch; more leaves a gap.");
            // AcceptableValueRange makes BepInEx clamp the value into 20 to 190, so a file holding
            // 250 reads as 190. MaxArcDegrees below gets the same range, and older values of 100
            // or 150 here are moved to 105.
            ArcDegrees = Config.Bind("1. Layout", "ArcDegrees", 105f,
                new ConfigDescription("How much of the circle each ring covers.", new AcceptableValueRange<float>(20f, 190f)));
            OffsetX = Config.Bind("1. Layout", "OffsetX", 0f, "Horizontal offset from screen center.");
            // Files still at -324, -312, -322, -275 or -287 are moved to -250 by the migration
            // block. Only exact matches move, so -300 is kept.
            OffsetY = Config.Bind("1. Layout", "OffsetY", -250f,
                "Vertical offset of the ring center from screen center. -324 puts the rings low and centered where the vanilla stamina bar was.");
            Symmetric = Config.Bind("1. Layout", "SymmetricDrain", true,
                "True: rings shrink from both ends toward the middle. False: rings empty from the left end toward the right.");
            GrowWithMax = Config.Bind("1. Layout", "GrowWithMax", true,
                "True: a ring gets longer as its max goes up from food, like the vanilla bars. False: rings stay the same size and show a fraction.");
            GrowReference = Config.Bind("1. Layout", "GrowReference", 150f,
                "With GrowWithMax, the max value at which a ring is exactly ArcDegrees long.");
            // Files still at the old 190 move to 135 in the migration block. 190 is also the top
            // of the range, so a user who pushed the slider to its end before the revision is
            // moved too.
            MaxArcDegrees = Config.Bind("1. Layout", "MaxArcDegrees", 135f,
                new ConfigDescription("With GrowWithMax, the longest a ring can get.", new AcceptableValueRange<float>(20f, 190f)));

            HideVanillaBars = Config.Bind("2. Behavior", "HideVanillaBars", true, "Hide the vanilla health, stamina and eitr bars.");
            VanillaFieldsToHide = Config.Bind("2. Behavior", "VanillaFieldsToHide", "m_healthBarRoot,m_staminaBar2Root,m_eitrBarRoot",
                "Hud field names to hide (comma separated). Edit this if a game update renames them.");
            ShowEitr = Config.Bind("2. Behavior", "ShowEitr", true, "Show a third ring for eitr when you have any max eitr.");
            FadeStaminaWhenFull = Config.Bind("2. Behavior", "FadeStaminaWhenFull", true,
                "Fade the stamina and eitr rings out when full.");
            FadeHealthWhenFull = Config.Bind("2. Behavior", "FadeHealthWhenFull", false,
                "Fade the health ring out when full. Only with Health set to Ring.");
            FadeDelay = Config.Bind("2. Behavior", "FadeDelay", 1.5f, "Seconds a ring must stay full before fading.");
            // Clamped into 0 to 1. The default of 0 makes a faded ring fully transparent.
            IdleAlpha = Config.Bind("2. Behavior", "IdleAlpha", 0f,
                new ConfigDescription("Opacity of a faded ring.", new AcceptableValueRange<float>(0f, 1f)));
            LowHealthPulse = Config.Bind("2. Behavior", "LowHealthPulse", 0.25f,
                new ConfigDescription("Health ring pulses below this fraction. 0 disables.", new AcceptableValueRange<float>(0f, 1f)));

            ShowTicks = Config.Bind("3. Ticks", "ShowTicks", true, "Draw increment lines across the health and stamina rings.");
            TickInterval = Config.Bind("3. Ticks", "TickInterval", 25f, "Points between tick lines. More max health or stamina means more ticks.");
            TickWidth = Config.Bind("3. Ticks", "TickWidth", 1f, "Width of each tick line in pixels.");
            TicksOnEitr = Config.Bind("3. Ticks", "TicksOnEitr", false, "Also draw tick lines on the eitr ring.");

            // Enum settings are stored in the file as the member's name. Renaming a NumberStyle
            // member would leave an existing file's text matching no member.
            Numbers = Config.Bind("4. Numbers", "Style", NumberStyle.Current,
                "Number shown centered on each ring: Off, Current, CurrentAndMax, Percent.");
            NumberSize = Config.Bind("4. Numbers", "Size", 17, "Number height.");
            LowHealthText = Config.Bind("4. Numbers", "LowHealthRedBelow", 15f,
                "Health number turns red, and stamina number turns yellow, below this value. 0 disables.");
            LowHealthTextColor = Config.Bind("4. Numbers", "LowHealthColor", new Color(0.76f, 0.25f, 0.18f, 1f),
                "Color of the health number when low.");
            NumberColor = Config.Bind("4. Numbers", "Color", new Color(0.84f, 0.81f, 0.76f, 1f), "Number color (bone white).");
            // Migrated right after its Bind: a file still naming NewRocker is moved to Skranji.
            // Any other font name in the file is kept.
            Font = Config.Bind("4. Numbers", "Font", NumberFont.Skranji,
                "Number and label font: Skranji, NewRocker, PirataOne, UncialAntiqua, Metamorphous.");
            Migrate(Font, NumberFont.NewRocker);

            HealthColor = Config.Bind("5. Colors", "Health", new Color(0.80f, 0.20f, 0.17f, 1f),
                "Health color for the Ring and Bar styles. The Vial keeps its painted blood.");
            // Clamped into 0 to 0.5, so each 25 hp step can be at most half again lighter than the
            // one before.
            HealthStep = Config.Bind("5. Colors", "HealthStep", 0.07f,
                new ConfigDescription("With Health set to Bar: how much lighter and redder each 25 hp of the health bar is than the one before. 0 turns it off.", new AcceptableValueRange<float>(0f, 0.5f)));
            StaminaColor = Config.Bind("5. Colors", "Stamina", new Color(0.93f, 0.72f, 0.22f, 1f), "Stamina ring color.");
            AdrenalineColor = Config.Bind("5. Colors", "Adrenaline", new Color(1f, 0.6f, 0.12f, 1f),
                "Adrenaline circle's ring color (citrus orange).");
            // Bound among the colour settings but filed under "7. Health and food". The section
            // string, not where the Bind call sits, decides which section of the file and menu the
            // entry lands in.
            StaggerRing = Config.Bind("7. Health and food", "StaggerRing", true,
                "A ring just outside stamina that fills as you take hits: gray, warming to orange and red as the next hit would stagger you.");
            AdrenalineRing = Config.Bind("7. Health and food", "AdrenalineRing", true,
                "Adrenaline as the first circle in the status effect row (while a trinket is worn), its ring filling up, in place of the game's bar.");
            EitrColor = Config.Bind("5. Colors", "Eitr", new Color(0.55f, 0.38f, 0.86f, 1f), "Eitr ring color.");
            TrackColor = Config.Bind("5. Colors", "Track", new Color(0.047f, 0.035f, 0.027f, 0.9f),
                "Empty part of each ring in the Plain style. Framed styles use a deep shade of the bar color.");
            TrailColor = Config.Bind("5. Colors", "DamageTrail", new Color(0.86f, 0.78f, 0.67f, 0.32f),
                "Lagging trail that shows recent loss on the stamina and eitr rings.");
            // A file whose stamina and eitr trail still holds the old value is moved to the pale
            // default. That old value is the same colour HealthTrailColor now defaults to, so the
            // health trail keeps the look the shared trail used to have.
            Migrate(TrailColor, new Color(0.58f, 0.1f, 0.34f, 0.92f));
            HealthTrailColor = Config.Bind("5. Colors", "HealthDamageTrail", new Color(0.58f, 0.1f, 0.34f, 0.92f),
                "Health only: the health a hit took, held a moment, then drained away.");
            // Clamped into 0 to 5 seconds, so a hold of 0 lets the drain start at once.
            DamageTrailHold = Config.Bind("5. Colors", "DamageTrailHold", 1.2f,
                new ConfigDescription("Seconds the health lost to a hit stays shown before it drains. Another hit restarts the wait.", new AcceptableValueRange<float>(0f, 5f)));
            // The lower bound of 0.05 rather than 0 keeps the drain time above zero, whatever the
            // file holds.
            DamageTrailDrain = Config.Bind("5. Colors", "DamageTrailDrain", 0.6f,
                new ConfigDescription("Seconds the damage trail takes to drain down to your health.", new AcceptableValueRange<float>(0.05f, 5f)));
            TickColor = Config.Bind("5. Colors", "Ticks", new Color(0f, 0f, 0f, 0.6f), "Increment line color.");

            // Files still set to Bar move to Vial in the migration block.
            HealthMode = Config.Bind("7. Health and food", "Health", HealthDisplay.Vial,
                "Bar: bronze bar with a diamond plate in the bottom-left corner. Vial: a round bronze-rimmed flask of blood running into a riveted glass tube, in the same corner. Ring: a curved ring with the others.");
            // A negative value such as this -1 default is what Edge turns into BottomMargin: with
            // BottomMargin 24, -1 gives 24, while 0 stays 0, since zero is not negative and means
            // no gap.
            HealthBarMargin = Config.Bind("7. Health and food", "BarMargin", -1f,
                "Gap between the health bar and the left edge, at 1080p. -1 keeps it equal to BottomMargin so every edge has the same gap.");
            // Edge falls back to this value for any negative margin. HealthBarMargin, StatusTop,
            // StatusMargin and MinimapMargin all default to -1.
            BottomMargin = Config.Bind("1. Layout", "BottomMargin", 24f,
                "The HUD's gap from the edge of the screen, at 1080p. The health bar, hotbar and minimap all sit this far in, on every edge they touch.");
            MoveFood = Config.Bind("7. Health and food", "MoveFood", true,
                "Lay the vanilla food slots out in a row above the health bar.");
            FoodField = Config.Bind("7. Health and food", "FoodField", "m_foodIcons", "Hud field holding the food slot icons. Edit if a game update renames it.");
            FoodSlotLevel = Config.Bind("7. Health and food", "FoodSlotLevel", 1,
                "How many parents up from each icon is the whole food slot (icon, timer, background). 0 moves just the icon.");
            // The key FoodSlots also exists as a bool in section "11. Food", bound to FoodBeltOn.
            // The two never collide, because BepInEx tells entries apart by section and key
            // together.
            FoodSlots = Config.Bind("7. Health and food", "FoodSlots", 0,
                "How many food circles to show. 0 asks the game how many food slots you actually have (normally 3). Any slots past that are hidden.");
            // Files still at 58 are moved to 52 in the migration block.
            FoodSpacing = Config.Bind("7. Health and food", "FoodSpacing", 52f, "Distance between food slots in the row, at 1080p.");
            FoodTimerFont = Config.Bind("7. Health and food", "TimerFont", true,
                "Draw the food timers in the same Viking font as the bars.");
            FoodTimerField = Config.Bind("7. Health and food", "TimerField", "m_foodTime",
                "Hud field holding the food timer texts. Edit if a game update renames it.");
            // The two calls below move files at 18 or at 16 to 15. After the first call a file at
            // 18 already holds 15, so the second call finds no match and leaves it alone.
            FoodTimerSize = Config.Bind("7. Health and food", "TimerSize", 15f, "Height of the food timer text at 1080p.");
            Migrate(FoodTimerSize, 18f);
            Migrate(FoodTimerSize, 16f);
            FoodTimerX = Config.Bind("7. Health and food", "TimerX", 16f,
                "Food timer text, sideways offset from the middle of the circle. Positive is right.");
            FoodTimerY = Config.Bind("7. Health and food", "TimerY", -16f,
                "Food timer text, vertical offset from the middle of the circle. Negative is down.");
            FoodTimerShadow = Config.Bind("7. Health and food", "TimerShadow", 2.5f,
                "How far the food timer's drop shadow is cast, for contrast against bright ground. 0 turns it off.");
            // Files holding 1.45 or 1.334 move to 1.4674 in the migration block. No range is
            // attached, so any scale in the file is used as written.
            FoodIconScale = Config.Bind("7. Health and food", "IconScale", 1.4674f,
                "Size of the food icons. Above 1 lets them spill past their circle.");
            FoodTimerRing = Config.Bind("7. Health and food", "TimerRing", true,
                "Ring around each food circle showing time left, draining clockwise from the top.");
            FoodRingColor = Config.Bind("7. Health and food", "TimerRingColor", new Color(0.85f, 0.70f, 0.37f, 1f),
                "Timer ring color between half and a quarter left.");
            FoodRingLowColor = Config.Bind("7. Health and food", "TimerRingLowColor", new Color(0.88f, 0.33f, 0.24f, 1f),
                "Timer ring color in the last quarter, blinking.");
            FoodRingHighColor = Config.Bind("7. Health and food", "TimerRingHighColor", new Color(0.60f, 0.90f, 0.16f, 1f),
                "Timer ring color while more than half the time is left.");
            // Files at 1.2 or 1.38 are moved to 1.725 in the migration block.
            FoodRingSize = Config.Bind("7. Health and food", "TimerRingWidth", 1.725f,
                "Line width of the colored timer ring around each food, compared with the first design (1). The ring stays on the food circle's edge and grows inward. Restart to apply.");
            VialTubeGrow = Config.Bind("7. Health and food", "VialTubeOverlap", 1.25f,
                "Vial: how far the blood and glass reach under the bronze band's top and bottom edges, so no gap shows between them.");
            FoodSlotScale = Config.Bind("7. Health and food", "FoodSlotScale", 0.85f,
                "Size of each food circle, icon and ring together. The timer text keeps its own size.");
            MoveStatus = Config.Bind("7. Health and food", "MoveStatusEffects", true,
                "With StatusChips off: lay status effects (Rested, Wet, Shelter and so on) out in a row in the top-right corner.");
            StatusRootField = Config.Bind("7. Health and food", "StatusRootField", "m_statusEffectListRoot",
                "With StatusChips off: Hud field holding the status effect list. Edit if a game update renames it.");
            MoveCornerIcons = Config.Bind("7. Health and food", "MoveCornerIcons", true,
                "With HideCornerIcons off: move Valheim's own fork and health icons out of the bottom-left corner to the top right, under the status effects.");
            CornerIcons = Config.Bind("7. Health and food", "CornerIcons", "foodicon (1),healthicon",
                "Names of the icons under the game's health panel to hide or move, comma separated.");
            CornerIconsX = Config.Bind("7. Health and food", "CornerIconsX", 60f,
                "With HideCornerIcons off: first icon, distance in from the right edge, at 1080p.");
            CornerIconsY = Config.Bind("7. Health and food", "CornerIconsY", 130f,
                "With HideCornerIcons off: icons, distance down from the top edge, at 1080p.");
            CornerIconsGap = Config.Bind("7. Health and food", "CornerIconsGap", 44f,
                "With HideCornerIcons off: space between the moved icons.");
            StatusSpacing = Config.Bind("7. Health and food", "StatusSpacing", 70f,
                "With StatusChips off: distance between status effects in the row, at 1080p.");
            StatusTop = Config.Bind("7. Health and food", "StatusTop", -1f,
                "With StatusChips off: distance from the top of the screen down to the middle of the status row, at 1080p. -1 keeps the gap equal to BottomMargin.");
            StatusMargin = Config.Bind("7. Health and food", "StatusMargin", -1f,
                "With StatusChips off: gap between the status row and the right edge, at 1080p. -1 keeps it equal to BottomMargin.");
            RoundFood = Config.Bind("7. Health and food", "RoundFoodSlots", true,
                "Give the food slots round backgrounds instead of squares.");
            FoodRaise = Config.Bind("7. Health and food", "FoodRaise", 12f,
                "Gap between the top of the health bar and the food row, at 1080p.");
            HideKeyHints = Config.Bind("9. Hotbar", "HideKeyHints", true,
                "Hide the control hints in the bottom-right corner (Attack, Secondary attack, Block, Dodge and so on).");
            // Clamped into 0.3 to 1.5. The Migrate call right after moves a file still at
            // 0.7131797 to 0.82016, and it needs an exact float match.
            HotbarScale = Config.Bind("9. Hotbar", "HotbarSize", 0.82016f,
                new ConfigDescription("Overall size of the hotbar and its panel.", new AcceptableValueRange<float>(0.3f, 1.5f)));
            Migrate(HotbarScale, 0.7131797f);
            NightWood = Config.Bind("9. Hotbar", "NightWood", true, "With WoodPanel on: at night the hotbar panel crossfades to the dark wood the game's own panels use after dark.");
            HotbarWood = Config.Bind("9. Hotbar", "WoodPanel", false,
                "Wooden plank panel behind the hotbar with an inset square under each slot.");
            HotbarBottomCenter = Config.Bind("9. Hotbar", "BottomCenter", true,
                "Move the hotbar from the top-left to the bottom center of the screen.");
            // Clamped into 0.5 to 1, and files still at 0.98 are moved to 0.85 in the migration
            // block. At 1 the unselected slots keep full size.
            HotbarUnselectedScale = Config.Bind("9. Hotbar", "UnselectedScale", 0.85f,
                new ConfigDescription("Size of the hotbar slots that aren't equipped, so the equipped (gold) slot is always the largest. 1 turns this off.", new AcceptableValueRange<float>(0.5f, 1f)));
            // Clamped into 0 to 12 HUD pixels, so the equipped slot's corners are never rounded
            // past 12.
            HotbarCornerRadius = Config.Bind("9. Hotbar", "EquippedCornerRadius", 2f,
                new ConfigDescription("Rounded corners on the equipped (gold) slot, in HUD pixels. 0 = square.", new AcceptableValueRange<float>(0f, 12f)));
            // Clamped into 1 to 2, so the equipped slot can never be smaller than the game's own
            // size.
            HotbarSelectedScale = Config.Bind("9. Hotbar", "SelectedScale", 1.35f,
                new ConfigDescription("Size of the equipped (gold) slot compared with the game's.", new AcceptableValueRange<float>(1f, 2f)));
            // No range is attached, so -1 and any other value pass through as written. Files still
            // at 8 are moved to 1 in the migration block. The key Gap also exists in "1. Layout"
            // for the rings.
            HotbarGap = Config.Bind("9. Hotbar", "Gap", 1f,
                "Space between the item squares of neighboring hotbar slots, in screen pixels at 1080p. -1 keeps the game's spacing.");
            DurabilityAtBottom = Config.Bind("9. Hotbar", "DurabilityAtBottom", true,
                "Sit each durability bar centered on the bottom edge of its slot.");
            // Clamped into 0.2 to 1, and files still at 0.75 are moved to full width, 1.
            DurabilityLength = Config.Bind("9. Hotbar", "DurabilityLength", 1f,
                new ConfigDescription("Length of the durability bars as a share of their slot's width.", new AcceptableValueRange<float>(0.2f, 1f)));
            // Files at 0.85 or 0.6375 move to 0.478 in the migration block. The key
            // DurabilityHeight also appears in "10. Inventory", bound to
            // InventoryDurabilityHeight, and the two are separate settings.
            DurabilityHeight = Config.Bind("9. Hotbar", "DurabilityHeight", 0.478f,
                new ConfigDescription("Height of the durability bars compared with the game's.", new AcceptableValueRange<float>(0.3f, 1.5f)));
            DurabilityLowRed = Config.Bind("9. Hotbar", "DurabilityLowRed", 0.25f,
                new ConfigDescription("Durability bars turn red below this share of the item's durability. 0 turns it off.", new AcceptableValueRange<float>(0f, 1f)));
            SlotBevel = Config.Bind("9. Hotbar", "SlotBevel", false,
                "With WoodPanel on: draw a bevelled square around each slot. Off: just the item and its number on the wood.");
            HideSlotBackground = Config.Bind("9. Hotbar", "HideSlotBackground", true,
                "Hide Valheim's dark square behind each hotbar slot, so the items sit straight on the wood.");
            HotbarNumberFont = Config.Bind("9. Hotbar", "NumberFont", true,
                "Draw the slot numbers in the mod's Viking font instead of the game's.");
            // Files still at 16 move to 21. The key NumberSize is used again in "10. Inventory"
            // for the backpack's slot numbers.
            HotbarNumberSize = Config.Bind("9. Hotbar", "NumberSize", 21f,
                "Height of the slot numbers, before the hotbar's own scale.");
            HotbarNumberX = Config.Bind("9. Hotbar", "NumberX", 9f,
                "Slot number: distance in from the slot's left edge.");
            HotbarNumberY = Config.Bind("9. Hotbar", "NumberY", 9f,
                "Slot number: distance down from the slot's top edge.");
            SelectedStrokeColor = Config.Bind("9. Hotbar", "EquippedOutlineColor", new Color(1f, 0.88f, 0.2f, 1f),
                "Outline around the equipped item's slot: bright yellow at the top left, fading out to the bottom right like the gold behind it. Alpha 0 hides it.");
            // Clamped into 0 to 1, and files still at 0.55 move to 0.7 in the migration block.
            BackpackVignette = Config.Bind("10. Inventory", "Vignette", 0.7f,
                new ConfigDescription("Darkness of the soft vignette behind the backpack and menus while they are open. 0 turns it off.", new AcceptableValueRange<float>(0f, 1f)));
            BackpackTooltipPlate = Config.Bind("10. Inventory", "TooltipPlate", true,
                "Item tooltips in the backpack on the HUD's bronze plate.");
            CraftRowScale = Config.Bind("10. Inventory", "CraftRowHeight", 1f,
                "Height of each row in the crafting list compared with the game's.");
            // Files still at 58 move to 44 in the migration block.
            StatDiscSize = Config.Bind("10. Inventory", "StatBadgeSize", 44f,
                "Height of the armor shield and weight badges.");
            InventoryAmountGameFont = Config.Bind("10. Inventory", "InventoryAmountGameFont", true,
                "Stack counts (##/##) in the game's own Averia font instead of the mod's number font.");
            // Stations.Bind receives the same ConfigFile at this point in the sequence. Anything
            // it binds already exists when HideFromSettingsMenu enumerates the file later in
            // Awake.
            Stations.Bind(Config);
            SheetRecords = Config.Bind("10. Inventory", "SheetRecords", true,
                "Under health, stamina and the rest on the character sheet: resistances (poison to blunt), move speed, adrenaline, block armor and force, rested and season.");
            CharacterViewer = Config.Bind("10. Inventory", "CharacterViewer", true,
                "A 3D view of your character above the armor slots: drag to turn, mouse wheel to zoom, middle button to move it.");
            ViewerHeight = Config.Bind("10. Inventory", "ViewerHeight", 190f,
                "Smallest height of the character view (the panel grows to fit it).");
            ChestPanel = Config.Bind("10. Inventory", "ChestPanel", true,
                "Chest and container panel: its own wooden board behind the slots, name and buttons, and slots dressed like the backpack's.");
            SheetOnLeft = Config.Bind("10. Inventory", "SheetOnLeft", true, "Put the character sheet to the left of the backpack (off: to the right).");
            CentreBackpack = Config.Bind("10. Inventory", "CentreBackpack", true,
                "Center the backpack and the character sheet on the screen (kept clear of the crafting panel).");
            BlockSlotSwap = Config.Bind("10. Inventory", "BlockArmourSwap", true,
                "Refuse to put on armor when that slot is already worn (with a message), instead of swapping the pieces.");
            MenuTitle = Config.Bind("10. Inventory", "MenuTitle", "Menu", "Title over the character panel's icon row (empty: the game's own, your name).");
            TabScale = Config.Bind("10. Inventory", "TabScale", 0.85f, "Size of the icons in the character panel's row (with the Crafting tab added they are made a little smaller to fit).");
            CharacterSheet = Config.Bind("10. Inventory", "CharacterSheet", true,
                "Armor panel as a character sheet beside the backpack (SheetOnLeft picks the side): your name, slots either side of the full-body character, stats underneath. Off: the earlier panel.");
            UpgradePreview = Config.Bind("10. Inventory", "UpgradePreview", true,
                "In the Upgrade tab, each stat that changes shows its value now and after the upgrade (12 » 18). The game shows only the new values.");
            ItemCompare = Config.Bind("10. Inventory", "ItemCompare", true,
                "Item tooltips get a third column with the values of what you have on in the same place, named at the top; this item's values are green when better and red when worse. Needs TooltipPlate and the tooltip columns on.");
            SharedMapColours = Config.Bind("2. Behavior", "SharedMapPlayerColours", true,
                "With TXC SharedMap: each public marker in its owner's map arrow color (yours in yours) instead of SharedMap's one tint. Owners whose color is not known yet keep SharedMap's tint.");
            ExtraMapPins = Config.Bind("12. Map marker", "ExtraMapPins", true,
                "Adds an oil well, a water drop, a pickaxe and a cave to the large map's pin list, to place like the others. Restart to apply. Pins already placed keep their picture with this off.");
            PortalPins = Config.Bind("12. Map marker", "PortalPins", true,
                "A portal pin on the map wherever a portal stands, with its tag under it. Players cannot remove it or place portal pins by hand (the portal button is taken out of the pin list); it goes when the portal is destroyed. Restart to apply.");
            BoatPins = Config.Bind("12. Map marker", "BoatPins", true,
                "A sailboat on the map for every boat you have been near since logging in: it follows the boat while it is in reach and stays where it was last seen after that, with its name under it, until the boat is broken up. The boat you steer uses the same sailboat (with BetterMap, its boat pins use the sailboat).");
            BoatRenaming = Config.Bind("12. Map marker", "BoatRenaming", true,
                "Click a boat's name in its storage window to rename it. The name shows as the window's title and under the boat on the map, for everyone with the mod.");
            RestoreOnRecovery = Config.Bind("2. Behavior", "RestoreOnRecovery", true,
                "Taking everything from your own gravestone puts each item back where it was (armor, equipment slots, side columns, key ring, backpack) and puts on again what you were wearing.");
            CraftingTidy = Config.Bind("10. Inventory", "CraftingTidy", true,
                "Crafting panel: recipes A to Z, names centered on icons, gray italic description, stats in two columns, no dark boxes.");
            WeightUnderHealth = Config.Bind("7. Health and food", "WeightUnderHealth", true,
                "Your carry weight (now/max) under the health bar: orange when nearly full, red when over.");
            AdrenalineY = Config.Bind("7. Health and food", "AdrenalineY", 175f,
                "With AdrenalineRing off: height of the game's adrenaline bar's middle above the bottom of the screen, at 1080p (it is moved out of the game's hidden stamina bar so it still shows).");
            PartyFirst = Config.Bind("10. Inventory", "OpenOnParty", true,
                "The menu opens on the Party tab (Crafting when you open it at a crafting station). Off: it opens on Crafting.");
            ShipBarsMode = Config.Bind("13. Look-at info", "ShipHealthBars", ShipBarMode.Always,
                "A health bar over ships within 20 m (or while aboard), not through walls: Always, only when Damaged, or Off.");
            BuildInfoCorner = Config.Bind("2. Behavior", "BuildInfoTopLeft", true,
                "The game's build panel (the chosen piece's name, picture and cost, shown while holding the hammer) in the top left corner at half size, the health bar's gap from the edges.");
            HideBuildMenuSlots = Config.Bind("2. Behavior", "HideBuildMenuSlots", false,
                "The building menu's piece slots without the frame the other panels' slots have; their own backgrounds stay cleared.");
            EaqsMode = Config.Bind("2. Behavior", "EquipmentAndQuickSlotsMode", EaqsOwner.Miberia,
                "When the Equipment and Quick Slots mod is installed, which mod owns the extra inventory rows (both cannot). Miberia: that mod's patches are taken off at start, so this mod's armor slots, potion belt, food slots and quiver column work as normal. EquipmentAndQuickSlots: that mod runs and this mod's row features are off. Takes effect after a restart.");
            UnlockCorner = Config.Bind("2. Behavior", "UnlockPopupsTopLeft", true,
                "The new recipe and trophy pop-ups at the build panel's size, stacked down from the top left corner (under the build panel while it shows).");
            SkillUpPopups = Config.Bind("2. Behavior", "SkillUpPopups", true,
                "\"Skill improved\" shown in the same pop-up as a new recipe or trophy, with the skill's icon, instead of a line of text in the top left.");
            PieceBarStyled = Config.Bind("13. Look-at info", "PieceHealthBar", true,
                "The health bar of the build piece you point at with the hammer in the ship bars' style: a small upright pill just right of the crosshair, rising from the bottom, red, orange, yellow, then green by fifths.");
            EnemyBarsStyled = Config.Bind("13. Look-at info", "EnemyHealthBars", true,
                "Health bars over creatures (not bosses) in the ship bars' style: a dark pill, grit, a divider at each fifth, red, orange, yellow, then green by fifths, and the health as now/max under it (white, then yellow, orange and red as it drops).");
            // Clamped into 0 to 100 metres, where 0 is the value that leaves the distance alone.
            EnemyBarDistance = Config.Bind("13. Look-at info", "EnemyBarDistance", 30f,
                new ConfigDescription("How far away, in meters, a creature's health bar and name can show (the game's own is 10). As in the game, the bar shows once you have looked at the creature and stays for a minute. 0 leaves the game's distance (or another mod's) alone. Bosses are not changed.",
                    new AcceptableValueRange<float>(0f, 100f)));
            EnemyBarsThroughWalls = Config.Bind("13. Look-at info", "EnemyBarsThroughWalls", false,
                "Off: a creature's health bar and name are hidden while walls, rock or the ground are between the camera and the creature. On: as in the game, they show through anything. Bosses and other players are not changed.");
            BatchCrafting = Config.Bind("10. Inventory", "BatchCrafting", true,
                "Plus and minus buttons right of the Craft button (the mouse wheel over them works too, Shift for 10 at a time): the button then crafts that many at once and says how many.");
            FoodBeltOn = Config.Bind("11. Food", "FoodSlots", true,
                "Three food slots on the character sheet (left of the arrows, or of the potions without a quiver); while the circles by the health bar show the foods eaten or these slots, Z, X and V eat them.");
            StatsPageOn = Config.Bind("10. Inventory", "StatsPage", true,
                "A Stats tab in the menu (after Party): kills, deaths, crafting, building, gathering and travel records.");
            CraftGroups = Config.Bind("10. Inventory", "CraftingGroups", true,
                "The crafting list in groups (Clubs, Helmets ...) under headings that fold away when clicked.");
            CraftSearch = Config.Bind("10. Inventory", "CraftingSearch", true,
                "A search box on the crafting panel, right of the Craft and Upgrade tabs: the recipe list shows only what matches.");
            RepairInList = Config.Bind("10. Inventory", "RepairInList", false,
                "Repair is the first row of the crafting list instead of the separate hammer button (it works the same).");
            // A file still holding true is turned to false, the current default.
            Migrate(RepairInList, true);
            AutoRepair = Config.Bind("10. Inventory", "AutoRepair", true,
                "Using a workbench, forge or other crafting station repairs everything it can fix, all at once.");
            RepairNeedsStationLevel = Config.Bind("10. Inventory", "RepairNeedsStationLevel", true,
                "A station only repairs an item it is high enough level to have made at the item's quality (a level 1 workbench no longer repairs a quality 3 item). This holds for AutoRepair and for the hammer button. Off: the game's own rule, which only asks for the level needed to first craft the item, whatever its quality.");
            QuiverColumnOn = Config.Bind("10. Inventory", "QuiverColumn", true,
                "With Better Archery: its quiver's three slots on the character sheet, left of the potion belt, while the quiver is worn.");
            OtherModOverlap = Config.Bind("2. Behavior", "OtherModOverlap", true,
                "Where another installed mod does the same thing as this one, its copy is switched off so the two do not fight or draw twice: BetterUI's item stars, durability colors, chest, fermenter, plant and cooking hover text, armor tooltip and HUD bar placing (only while this mod's own is on); RecyclePlus's trash button (while DropAndRecycleBins is on); this mod's portal pins while The Greatest Portal shows its own. Needs a restart to change.");
            BetterUIBars = Config.Bind("2. Behavior", "BetterUIBarsLeftAlone", "HealthBar,StaminaBar,EitrBar,AdrenalineBar,FoodBar,GuardianPower,StatusEffects,Hotbar,Minimap,Custom:crosshair,Custom:KeyHints",
                "With BetterUI and OtherModOverlap on: the HUD bars its HUD editor must not move or resize, because this mod hides or places them itself. Take a name out to let BetterUI move that bar again. Needs a restart to change.");
            OneGravestone = Config.Bind("10. Inventory", "OneGravestone", true,
                "With Better Archery: one gravestone on death, holding the quiver's arrows too (that mod leaves a second gravestone for its quiver, and moves or drops slot items when a gravestone is emptied). Needs a restart to change.");
            PartyPanelOn = Config.Bind("10. Inventory", "PartyPanel", true,
                "A Party tab in the menu (left of Crafting) listing the other players: health, stamina, eitr, armor and foods (full numbers for players with this mod, health only for others nearby).");
            PartyFaces = Config.Bind("10. Inventory", "PartyFaces", true,
                "Party panel: a small live 3D face of each player beside their name (drawn a few times a second while the panel shows).");
            PvpOnSheet = Config.Bind("10. Inventory", "PvpOnSheet", false,
                "Put the PvP switch on the character sheet as a round button left of the map arrow button, out of the menu's icon row.");
            Migrate(PvpOnSheet, true);
            PvpByName = Config.Bind("10. Inventory", "PvpByName", false,
                "Put the PvP (friendly fire) switch beside your name at the top of the character panel, out of the icon row.");
            WoodShade = Config.Bind("10. Inventory", "WoodShade", 0.85f,
                "Brightness of the wooden menu boards on the backpack screen (1 = the game's own).");
            CraftingTab = Config.Bind("10. Inventory", "CraftingTab", true,
                "A Crafting tab with a hammer at the start of the character panel's icon row; it shows the crafting list.");
            ArmourPanelAbove = Config.Bind("10. Inventory", "ArmourPanelAbove", true,
                "With CharacterSheet off: put the armor panel (character, slots, armor and weight) above the hotbar row, as wide as it. Off: to the right of the backpack.");
            SkillNameSize = Config.Bind("10. Inventory", "SkillNameSize", 18f, "Skills page: size of the skill names.");
            ViewerWidth = Config.Bind("10. Inventory", "ViewerWidth", 220f,
                "Width of the character's column on the character sheet (between the two columns of slots).");
            IconGrids = Config.Bind("10. Inventory", "IconGrids", true,
                "Trophies and achievements as a grid of icons; descriptions show in the tooltip.");
            GridColumns = Config.Bind("10. Inventory", "GridColumns", 5, "Columns in the trophy and achievement grids.");
            GridNameSize = Config.Bind("10. Inventory", "GridNameSize", 13f,
                "Largest size of the names under the grid icons (long names shrink to fit).");
            TooltipColumns = Config.Bind("10. Inventory", "TooltipColumns", true,
                "Item tooltips: labels on the left, all values lined up in one column.");
            TooltipColumnGap = Config.Bind("10. Inventory", "TooltipColumnGap", 14f,
                "Space between the widest label and the value column.");
            WeightWarnBelow = Config.Bind("10. Inventory", "WeightWarnBelow", 50f,
                "The weight number turns orange when you are within this much of your carry limit, and red over it.");
            InventoryStatSize = Config.Bind("10. Inventory", "StatTextSize", 20f,
                "Height of the armor and weight values in the mod's font.");
            TooltipTitleLarger = Config.Bind("10. Inventory", "TooltipTitleLarger", 3f,
                "Backpack tooltips: the item name this many points larger than the game's, left aligned.");
            Migrate(TooltipTitleLarger, 2f);
            TooltipCorners = Config.Bind("10. Inventory", "TooltipCorners", CornerStyle.Inset,
                "Tooltips: corner shape. Inset (corners cut at 45 degrees with a second thin line just inside), Concave (scooped in), Chamfer (cut at 45 degrees), Rounded, or Forged (notched corners and a thin inner line with the same notches). Restart to apply.");
            // Tooltips are switched to the Inset shape once, whatever the file held.
            var cornersMigrated = Config.Bind("10. Inventory", "TooltipCornersInsetApplied", false,
                "Internal: set once the tooltips were switched to the Inset shape. Leave as it is.");
            // Runs whatever SettingsRevision says, guarded by its own flag instead. The first
            // launch that binds TooltipCornersInsetApplied sets the corners to Inset over whatever
            // the file held and records true; later launches leave TooltipCorners to the user.
            // Renaming that flag's key or section would force Inset once more.
            if (!cornersMigrated.Value)
            {
                // The corners are set before the flag, so the flag only reads true once Inset has
                // been written.
                TooltipCorners.Value = CornerStyle.Inset;
                cornersMigrated.Value = true;
            }
            BackpackTooltipShrink = Config.Bind("10. Inventory", "TooltipTextSmaller", 5f,
                "Backpack tooltips: text this many points smaller than the game's.");
            // Files at 4 or, from the migration block, at 2 move to 5.
            Migrate(BackpackTooltipShrink, 4f);
            // Clamped into 0.5 to 1. The Migrate call right after moves a file still at 0.96 to
            // fully opaque.
            BackpackTooltipOpacity = Config.Bind("10. Inventory", "TooltipOpacity", 1f,
                new ConfigDescription("Backpack tooltips: how solid the dark background is. Restart to apply.", new AcceptableValueRange<float>(0.5f, 1f)));
            Migrate(BackpackTooltipOpacity, 0.96f);
            SkillLevelSize = Config.Bind("10. Inventory", "SkillLevelSize", 17f,
                "Skills page: height of the level number on each bar, in the mod's font.");
            Migrate(SkillLevelSize, 16f);
            SkillLevelColor = Config.Bind("10. Inventory", "SkillLevelColor", new Color(1f, 0.82f, 0.36f, 1f),
                "Skills page: color of the level number.");
            SkillLevelGap = Config.Bind("10. Inventory", "SkillLevelGap", 14f,
                "Skills page: space between the longest skill name and the level column.");
            SkillBarAmounts = Config.Bind("10. Inventory", "SkillBarAmounts", true,
                "Skills page: progress to the next level (gathered/needed) inside each bar.");
            SkillBarTextSize = Config.Bind("10. Inventory", "SkillBarTextSize", 13f,
                "Skills page: size of the progress numbers inside the bars.");
            SkillScrollWidth = Config.Bind("10. Inventory", "SkillScrollWidth", 0.375f,
                "Skills page: scroll bar width compared with the game's.");
            SkillListMargin = Config.Bind("10. Inventory", "SkillListMargin", 22f,
                "Skills page: space between the list and the page's sides.");
            // Files holding 0.75, 0.65 or 0.8 all move to 0.95 in the migration block. Each old
            // value is distinct, so the calls never undo each other.
            SkillRowScale = Config.Bind("10. Inventory", "SkillRowHeight", 0.95f,
                "Skills page: height of each row compared with the game's.");
            SkillBarScale = Config.Bind("10. Inventory", "SkillProgressHeight", 0.425f,
                "Skills page: height of the orange progress bar compared with the game's.");
            // Files at 14, 20, 18 or 17 all move to 16 in the migration block.
            TabLabelSize = Config.Bind("10. Inventory", "TabLabelSize", 16f,
                "Height of the names under the character panel's icons.");
            SkillsInCraftPanel = Config.Bind("10. Inventory", "SkillsInCraftPanel", true,
                "The skills page opens in the crafting panel's place instead of as its own window.");
            MapScale = Config.Bind("8. Minimap", "MapScale", 0.95f,
                "Size of the minimap with its rim, plate and marker, compared with the game's.");
            MapFrameOn = Config.Bind("12. Map marker", "MapFrame", true,
                "A wooden frame round the big map, like the backpack's panels.");
            MapFrameWidth = Config.Bind("12. Map marker", "MapFrameWidth", 22f,
                "How far the map's wooden frame reaches out round it.");
            MapDrawOn = Config.Bind("12. Map marker", "Drawing", true,
                "Hold the MapDrawKey (Left Ctrl unless changed) and drag on the big map to draw a line in your arrow color. Other players with the mod see it too.");
            MapDrawSeconds = Config.Bind("12. Map marker", "LineSeconds", 8f,
                "Seconds a drawn line stays before it is gone (it fades over the last moment).");
            MapMarkerOn = Config.Bind("12. Map marker", "Enabled", true,
                "The button on the character sheet that picks your map marker's icon and color, your marker on the map, and seeing other players' choices.");
            MapIcon = Config.Bind("12. Map marker", "Arrow", 0,
                "-1: the game's own arrow. 0 to 7: the mod's markers in your color (Arrow, Shield, Axe, Raven, Prow, Rune, Helm, Skull). Set from the character sheet.");
            MapColor = Config.Bind("12. Map marker", "ArrowColour", 4,
                "Your map marker's color, 0 to 15 (the picker's swatches, left to right, top to bottom).");
            MapMarkerMiniScale = Config.Bind("12. Map marker", "MinimapSize", 0.5f,
                "Your arrow on the minimap, compared with its size on the big map.");
            MapMarkerScale = Config.Bind("12. Map marker", "Size", 1.25f,
                "Your marker's size compared with the game's arrow.");
            CompendiumInPanel = Config.Bind("10. Inventory", "CompendiumInPanel", false,
                "The Compendium opens inside the menu panel like Skills and Trophies, instead of as the game's own window.");
            Migrate(CompendiumInPanel, true);
            PotionBeltOn = Config.Bind("11. Food", "PotionBelt", true,
                "Three potion-only slots on the character sheet. Alt switches what the circles by the health bar show (the foods eaten, the food slots, the quiver, these potions); Z, X and V eat, drink or ready what is under each circle.");
            TooltipStatIcons = Config.Bind("10. Inventory", "TooltipStatIcons", true,
                "A small white icon beside each stat row in tooltips (a heart by Health, a shield by Armor, a flame by Fire...).");
            TooltipsOnScreen = Config.Bind("10. Inventory", "TooltipsStayOnScreen", true,
                "Any tooltip that would reach past an edge of the screen is moved back inside it.");
            PowerByHotbar = Config.Bind("9. Hotbar", "BossPowerByHotbar", true,
                "The boss (Forsaken) power sits left of toolbar slot 1 in a light box, instead of the game's own spot.");
            PowerUsedFade = Config.Bind("9. Hotbar", "BossPowerUsedFade", 0.9f,
                "While the boss power recharges, its circle and band show at this strength (1 = no fade).");
            // The two calls move files at 0.4 or 0.65 to 0.9. Neither old value equals the new
            // default, so both are live.
            Migrate(PowerUsedFade, 0.4f);
            Migrate(PowerUsedFade, 0.65f);
            PowerReadyColor = Config.Bind("9. Hotbar", "BossPowerReadyColor", new Color(1f, 0.8f, 0.3f, 1f),
                "Color of the outer band around the boss power when the power is ready to use (it is white while the power recharges).");
            PowerBoxColor = Config.Bind("9. Hotbar", "BossPowerBoxColor", Color.white,
                "Color of the circle behind the boss power (solid white; lower the last number to see through it).");
            Migrate(PowerBoxColor, new Color(1f, 1f, 1f, 0.15f));
            Migrate(PowerBoxColor, new Color(1f, 1f, 1f, 0.35f));
            Migrate(PowerBoxColor, new Color(1f, 1f, 1f, 0.85f));
            FoodKey = Config.Bind("11. Food", "FoodKey", KeyCode.None,
                "Tap: eat another of each food you have active (from your backpack) once the game lets you. Hold: a ring of every food in your backpack; let go over one to eat it. None turns both off.");
            // Z is now CircleKey1's default. A file still holding Z for FoodKey ends up with
            // FoodKey set to None, which leaves Z to the first circle.
            Migrate(FoodKey, KeyCode.Z);
            CircleKeyColor = Config.Bind("11. Food", "CircleKeyColor", new Color(1f, 0.8f, 0.25f, 1f),
                "Color of the keys shown on the HUD: Z, X, V on the circles by the health bar, the boss power's key on the power circle, the toolbar's numbers (white on the selected slot), and the key lines of the look-at text.");
            ModeWheelHold = Config.Bind("11. Food", "AltWheelHoldSeconds", 0.3f,
                "Hold Alt this long to open the wheel of what the circles show (Hunger at the top, Potions right, Food bottom, Arrows left): point the mouse at one and let go of Alt. A quick tap still steps to the next one. 0 turns the wheel off.");
            BeltKey1 = Config.Bind("11. Food", "CircleKey1", KeyCode.Z,
                "The first circle by the health bar: eats that food slot's food, drinks that potion, or readies those arrows, whichever the circles show (Alt switches).");
            BeltKey2 = Config.Bind("11. Food", "CircleKey2", KeyCode.X,
                "The second circle.");
            BeltKey3 = Config.Bind("11. Food", "CircleKey3", KeyCode.V,
                "The third circle.");
            SitKey = Config.Bind("11. Food", "SitKey", KeyCode.N,
                "The game's Sit, moved off X (X is the second circle). None leaves Sit where the game has it.");
            AutoPickupKey = Config.Bind("11. Food", "AutoPickupKey", KeyCode.P,
                "The game's auto pickup switch, moved off V (V is the third circle, and the game also switched auto pickup on or off at every press). None leaves it where the game has it.");
            // For the default LeftAlt, Held also reports true while RightAlt is down. Setting
            // RightAlt here accepts only RightAlt, since Held checks a right-hand key alone.
            SwitchKey = Config.Bind("11. Food", "SwitchKey", KeyCode.LeftAlt,
                "Tap: switch what the circles by the health bar show (food, potions, arrows). Hold: the ring of choices. Left Alt or Left Ctrl or Left Shift also takes its right-hand twin. None turns switching off.");
            MapDrawKey = Config.Bind("12. Map marker", "MapDrawKey", KeyCode.LeftControl,
                "Hold this and drag with the left mouse button on the large map to draw. Left Ctrl, Left Alt or Left Shift also takes its right-hand twin. With TXC SharedMap using the same key (its private marker key is Left Ctrl too), a click that does not move is left to SharedMap, so holding the key and double-clicking still places its private marker.");
            FoodRadialHold = Config.Bind("11. Food", "FoodRingHold", 0.25f,
                "Seconds to hold the food key before the ring opens (a shorter press is a tap).");
            FoodRadialSize = Config.Bind("11. Food", "FoodRingSize", 85f, "Outer radius of the food ring, in HUD units.");
            // A file still at 170 is moved to 85.
            Migrate(FoodRadialSize, 170f);
            ItemRadialOn = Config.Bind("10. Inventory", "ItemRadial", true,
                "Hold the left button on a backpack item (without moving) to open a ring of choices: Equip or Use, Split, Drop, Trash. Let go over one to do it.");
            ItemRadialHold = Config.Bind("10. Inventory", "ItemRadialHold", 0.4f, "Seconds to hold before the ring opens.");
            ItemRadialText = Config.Bind("10. Inventory", "ItemRadialTextSize", 20f, "Size of the words on the ring menu (in the game's Averia font).");
            ItemRadialSize = Config.Bind("10. Inventory", "ItemRadialSize", 62f, "Distance of the choices from the cursor.");

            EquipmentSlots = Config.Bind("10. Inventory", "EquipmentSlots", true,
                "Worn armor (helmet, cape, chest, legs, trinket, equipment) moves out of the backpack into its own slots on the character sheet, with a second equipment slot (a belt or other utility item whose effect works from there) and a key ring that holds keys. The items stay in your inventory (weight, saving and death work as normal). Turn this off and open the backpack once before removing the mod, so the items move back into the backpack.");
            // Files still at 46 move to 69 in the migration block.
            EquipSlotSize = Config.Bind("10. Inventory", "EquipSlotSize", 69f, "Size of each equipment slot.");
            InventoryGameWood = Config.Bind("10. Inventory", "UseGameWood", true,
                "Backpack panels use the same wooden board as the game's crafting panel. Off: the mod's own worn wood (backpack_panel.png).");
            InventoryDurabilityHeight = Config.Bind("10. Inventory", "DurabilityHeight", 0.4f,
                "Backpack: height of the durability bars compared with the game's; they sit on the bottom edge of their slot.");
            DurabilityColors = Config.Bind("9. Hotbar", "DurabilityColors", true,
                "Durability bars (toolbar and backpack) by condition: green 100-75%, yellow 74-50%, orange 49-25%, red below.");
            QualityStars = Config.Bind("9. Hotbar", "QualityStars", true,
                "Item quality (upgrade level) as gold stars instead of a number, on the toolbar and in the backpack.");
            QualityStarSize = Config.Bind("9. Hotbar", "QualityStarSize", 11f, "Size of each quality star.");
            // Files still at 17 move to 15. A value of 0 is kept as it is.
            InventoryAmountSize = Config.Bind("10. Inventory", "AmountSize", 15f,
                "Backpack: height of the stack counts (12/50), in the game's Averia or the mod's number font (InventoryAmountGameFont). 0 leaves the game's text as it is.");
            InventorySquareSlots = Config.Bind("10. Inventory", "SquareSlots", true,
                "Backpack: square corners on the slots and on the equipped highlight, which also gets the hotbar's gold fade and yellow outline.");
            InventoryHideFilledBacks = Config.Bind("10. Inventory", "HideFilledSlotBacks", true,
                "Backpack: a slot holding an item loses its dark square, so the item sits on the wood. Empty slots keep it.");
            RowHoverColor = Config.Bind("10. Inventory", "RowHoverColor", new Color(0f, 0f, 0f, 0.30f),
                "The bar under the crafting or skills row the mouse is on (the same for both lists).");
            EmptySlotBorder = Config.Bind("10. Inventory", "EmptySlotBorder", Color.white,
                "With HideEmptySlotBacks on: tint of the carved edge round an empty slot (white = as drawn, alpha 0 = none).");
            Migrate(EmptySlotBorder, new Color(0f, 0f, 0f, 0.45f));
            TooltipValuesRight = Config.Bind("10. Inventory", "TooltipValuesRight", true,
                "Tooltip rows: values right aligned on one edge (off: they start on one edge).");
            HoverTipsGameBox = Config.Bind("10. Inventory", "HoverTipsSameBox", true,
                "Food, status, health and map hover tips (backpack open) use the same tooltip box as items.");
            SlotBorderStyle = Config.Bind("10. Inventory", "SlotBorderStyle", SlotEdge.Shadow,
                "The edge on every slot: Bronze (thin rim like the tooltips), Corners (bronze corner brackets with rivets), Shadow (soft sunken edge, no line), Carved (dark top, light bottom).");
            // A file still on Carved moves to Shadow. Only the exact member matches, so Bronze or
            // Corners are kept.
            Migrate(SlotBorderStyle, SlotEdge.Carved);
            ArmourSilhouettes = Config.Bind("10. Inventory", "ArmourSilhouettes", true,
                "Empty armor slots show a dark outline of the piece that goes there instead of its name.");
            SilhouetteColor = Config.Bind("10. Inventory", "SilhouetteColor", new Color(0f, 0f, 0f, 0.38f),
                "Color of those outlines (black at low alpha reads as a shadow on the wood).");
            // Clamped into 0 to 0.6. The three calls below move files at 0.10, 0.17 or 0.25 to
            // 0.32.
            EmptySlotShade = Config.Bind("10. Inventory", "EmptySlotShade", 0.32f,
                new ConfigDescription("How solid the dark box behind every slot is, filled or empty (0 = none, 0.32 = as designed, higher is not darker).", new AcceptableValueRange<float>(0f, 0.6f)));
            Migrate(EmptySlotShade, 0.10f);
            Migrate(EmptySlotShade, 0.17f);
            Migrate(EmptySlotShade, 0.25f);
            InventoryHideEmptyBacks = Config.Bind("10. Inventory", "HideEmptySlotBacks", true,
                "Backpack and armor slots: empty slots lose their dark square too (armor slots keep their faint name).");

            SelectedColor = Config.Bind("9. Hotbar", "SelectedColor", new Color(0.93f, 0.76f, 0.33f, 0.95f),
                "Highlight on the slot you have selected. Gold by default, in place of Valheim's blue.");

            MoveMinimap = Config.Bind("8. Minimap", "MoveToBottomRight", true, "Move the small minimap to the bottom-right corner, above the key hints.");
            MinimapField = Config.Bind("8. Minimap", "MinimapField", "m_smallRoot",
                "Minimap field holding the small map. Edit if a game update renames it.");
            RoundMinimap = Config.Bind("8. Minimap", "RoundMap", true, "Clip the small minimap to a circle with a bronze rim.");
            // Files still holding the old rim colour move to the darker default in the migration
            // block. That old value is the same as FoodRingColor's current default.
            MapRimColor = Config.Bind("8. Minimap", "RimColor", new Color(0.33f, 0.27f, 0.18f, 1f),
                "Metal of the thin rim and rivets around the map. The health bar's aged bronze by default; it gets the same verdigris and pitting.");
            BiomeFont = Config.Bind("8. Minimap", "BiomeFont", true, "Draw the biome name in the mod's font, centered on top of the map.");
            WindMarker = Config.Bind("8. Minimap", "WindMarker", true,
                "Move the wind marker up above the biome name and draw it as a bronze arrow.");
            WindSize = Config.Bind("8. Minimap", "WindSize", 30f, "Size of the wind marker.");
            WindRaise = Config.Bind("8. Minimap", "WindRaise", 6f, "Gap between the top of the biome name and the wind marker.");
            // Files at 24, 22 or 21 move to 19 in the migration block.
            BiomeSize = Config.Bind("8. Minimap", "BiomeSize", 19f, "Height of the biome name.");

            StatusChipsOn = Config.Bind("7. Health and food", "StatusChips", true,
                "Show status effects as round chips with a draining timer ring, in a row under the stamina and eitr rings, instead of the game's list in the corner.");
            StatusChipsY = Config.Bind("7. Health and food", "StatusChipsY", 0f,
                "Move the row of status chips up (positive) or down (negative).");
            // Files at 28, 30.24 or 36.288 move to 32.6592 in the migration block.
            StatusChipSize = Config.Bind("7. Health and food", "StatusChipSize", 32.6592f, "Diameter of each status chip.");
            ActionChip = Config.Bind("7. Health and food", "ActionChip", true,
                "Equipping, eating and other timed actions show as a status chip with a filling ring and the action's name under it, instead of the game's bar.");
            StatusRingColor = Config.Bind("7. Health and food", "StatusRingColor", new Color(1f, 1f, 1f, 0.95f),
                "Color of the timer ring around each status chip.");
            InventorySplit = Config.Bind("10. Inventory", "SplitPanels", true,
                "Backpack screen: put the hotbar row (slots 1-8) in its own panel, the rest of the backpack in a panel under it, and armor and weight in a third panel to the right.");
            InventoryRowGap = Config.Bind("10. Inventory", "RowGap", 14f,
                "Space between the hotbar row panel and the backpack panel.");
            InstantMenu = Config.Bind("10. Inventory", "InstantMenu", true,
                "The menu appears at once, in place, instead of the game's short slide in when it opens. Turn off if panels ever open in the wrong place.");
            InventoryBins = Config.Bind("10. Inventory", "DropAndRecycleBins", true,
                "Two bins under the backpack slots: drag an item onto Drop to drop it on the ground, or onto Recycle (click twice) to destroy it, getting back a fifth of the materials it was crafted from.");
            InventoryOnePanel = Config.Bind("10. Inventory", "OnePanel", true,
                "The hotbar row and the backpack share one wooden panel, with a carved line between them. Off: two panels.");
            InventoryStatsGap = Config.Bind("10. Inventory", "StatsGap", 10f,
                "Space between the backpack panels and the armor and weight panel.");
            InventoryNumberFont = Config.Bind("10. Inventory", "NumberFont", true,
                "Draw the 1-8 slot numbers in the backpack in the mod's Viking font.");
            InventoryNumberSize = Config.Bind("10. Inventory", "NumberSize", 20f,
                "Height of the 1-8 slot numbers in the backpack.");
            InventoryLogTree = Config.Bind("Z. Debug", "LogPanelTree", false,
                "Write the backpack, chest and build menu layouts to the log once, the first time each opens. Helps fix the panels after a game update. Off by default: writing them made the first backpack open hitch.");
            HoverTips = Config.Bind("11. Tooltips", "HoverTips", true,
                "While the backpack is open, hovering a status chip or a food shows its name and time left, and hovering the health bar shows current / max health.");
            HoverTipSize = Config.Bind("11. Tooltips", "TextSize", 19f,
                "With HoverTipsSameBox off: height of the tooltip text.");
            HotbarClickUses = Config.Bind("11. Tooltips", "HotbarClickEquips", true,
                "While the backpack is open, clicking a toolbar slot uses it, the same as pressing its number key (equips a weapon or tool, eats food).");
            MapClickOpens = Config.Bind("11. Tooltips", "MapClickOpens", true,
                "While the backpack is open, clicking the minimap closes the backpack and opens the large map.");
            // Clamped into 0 to 1, and files still at 0.45 move to 0, with the glow off.
            FoodRingGlow = Config.Bind("7. Health and food", "TimerRingGlow", 0f,
                new ConfigDescription("Strength of the soft glow around each food timer ring, in the ring's own color. 0 turns it off.", new AcceptableValueRange<float>(0f, 1f)));
            HideCornerIcons = Config.Bind("7. Health and food", "HideCornerIcons", true,
                "Hide the game's small health knot and food fork icons, which sat beside its own bars.");
            HealthBarLengthScale = Config.Bind("7. Health and food", "HealthBarLength", 1.5f,
                "How long the health bar is for the same max health (1 = the first design's length).");
            EvenSegments = Config.Bind("7. Health and food", "EvenSegments", true,
                "Vial: every TickInterval hp (25) of the bar is as long as the flask is wide, so the steps all read the same and the bar grows with max health.");
            WindOnRim = Config.Bind("8. Minimap", "WindOnRim", true,
                "Sit the wind marker on the top middle of the map's rim, in white.");
            BiomeAtBottom = Config.Bind("8. Minimap", "BiomeAtBottom", true,
                "Put the biome name on a bronze plate on the bottom of the round map, with the wind marker taking its old place above the map.");
            BiomeRaise = Config.Bind("8. Minimap", "BiomeRaise", 8f,
                "Gap between the top of the map's rim and the bottom of the biome name.");
            MinimapMargin = Config.Bind("8. Minimap", "MapMargin", -1f,
                "Gap between the minimap and the right edge, at 1080p. -1 keeps it equal to BottomMargin so every edge has the same gap.");

            // The key Style is also used in "4. Numbers" for the number style. The section keeps
            // the two apart.
            Style = Config.Bind("6. Style", "Style", FrameStyle.Bronze,
                "Bronze: bronze band, riveted diamond caps. Iron: blackened iron, round shield-boss caps. Gold: gold with a braided rope pattern and axe-blade caps. Bone: carved bone with rune-stone caps. Plain: flat rings.");
            FrameWidth = Config.Bind("6. Style", "FrameWidth", 3f, "Width of the frame around each ring.");
            Grit = Config.Bind("6. Style", "Grit", true, "Grainy grime texture over the rings for a dark, worn look.");
            Shine = Config.Bind("6. Style", "Shine", true, "A glint of light sweeps across polished frames now and then.");
            ShineInterval = Config.Bind("6. Style", "ShineInterval", 6f, "Seconds between glints.");

            DebugTiming = Config.Bind("Z. Debug", "LogTiming", false,
                "Log how many milliseconds per frame the mod spends, every 5 seconds, to the BepInEx log. For finding FPS problems.");
            FpsTest = Config.Bind("Z. Debug", "FpsTest", false,
                "Self-running FPS test: turns the mod's features off one step at a time, 6 seconds per step, and logs the FPS of each step. The HUD visibly changes while this runs. Leave off for normal play.");
            // Defaults to None. A file still holding F11 is moved to None in the migration block,
            // as is FpsTestKey from F10, so an older file ends with neither key bound.
            SkinReloadKey = Config.Bind("A. Your own textures", "ReloadKey", KeyCode.None,
                "Press in game to re-read the PNGs in the textures folder next to the mod, so you can paint and see the result without restarting.");
            WriteTemplates = Config.Bind("A. Your own textures", "WriteTemplates", false,
                "Set to true to write fresh template PNGs of every piece into textures/templates on the next launch. Painted files in the textures folder itself are left alone. Switches itself back off.");
            BuiltInArt = Config.Bind("A. Your own textures", "BuiltInArt", true,
                "Use the painted pieces built into the DLL (health bar fill, health plate, wind arrow). Off: the mod draws them itself. A PNG in the textures folder overrides either. Restart to apply.");
            SkinFrameBorder = Config.Bind("A. Your own textures", "FrameBorder", 10f,
                "For healthbar_frame.png: how many pixels at each edge of the image are the frame and must not stretch.");
            LogHudTree = Config.Bind("Z. Debug", "LogHudTree", false, "Write the game's minimap object tree and the bottom-left HUD contents to the log once, for debugging the mod.");
            FpsTestKey = Config.Bind("Z. Debug", "FpsTestKey", KeyCode.None,
                "Press this key in game to start or stop the FPS test, with no config editing. Set to None to disable the key.");

            // These calls sit after every Bind because each one needs its entry already bound.
            // Calls for the same entry run in order, and each compares against the value left by
            // the one before. OffsetY at -324 becomes -250 on the first call, so the later OffsetY
            // calls find nothing to change.
            Migrate(FoodIconScale, 1.45f);
            Migrate(FoodSpacing, 58f);
            Migrate(OffsetY, -324f);
            Migrate(ArcDegrees, 100f);
            Migrate(ArcDegrees, 150f);
            Migrate(TickColor, new Color(0f, 0f, 0f, 0.28f));
            Migrate(HotbarUnselectedScale, 0.98f);
            Migrate(MapRimColor, new Color(0.85f, 0.70f, 0.37f, 1f));
            Migrate(HealthMode, HealthDisplay.Bar);
            Migrate(HotbarGap, 8f);
            Migrate(HotbarWood, true);
            Migrate(HotbarNumberSize, 16f);
            Migrate(FoodIconScale, 1.334f);
            Migrate(OffsetY, -312f);
            Migrate(OffsetY, -322f);
            Migrate(BiomeSize, 24f);
            Migrate(StatusChipSize, 28f);
            Migrate(StatusChipSize, 30.24f);
            Migrate(StatusChipSize, 36.288f);
            Migrate(BiomeSize, 22f);
            Migrate(BiomeSize, 21f);
            Migrate(InventoryAmountSize, 17f);
            Migrate(EquipSlotSize, 46f);
            Migrate(SkillBarScale, 0.5f);
            Migrate(SkillRowScale, 0.75f);
            Migrate(BackpackTooltipShrink, 2f);
            Migrate(TabLabelSize, 14f);
            Migrate(SkillRowScale, 0.65f);
            Migrate(Gap, 22f);
            Migrate(Gap, 11f);
            Migrate(StaminaThickness, 1.4648438f);
            Migrate(DurabilityLength, 0.75f);
            Migrate(DurabilityHeight, 0.85f);
            Migrate(DurabilityHeight, 0.6375f);
            Migrate(FoodRingSize, 1.2f);
            Migrate(FoodRingSize, 1.38f);
            Migrate(FoodRingHighColor, new Color(0.47f, 0.74f, 0.32f, 1f));
            Migrate(FoodRingHighColor, new Color(0.22f, 0.46f, 0.14f, 1f));
            Migrate(FoodRingGlow, 0.45f);
            Migrate(OffsetY, -275f);
            Migrate(StaminaThickness, 1.953125f);
            Migrate(Radius, 70f);
            Migrate(OffsetY, -287f);
            Migrate(MaxArcDegrees, 190f);
            Migrate(StatDiscSize, 58f);
            Migrate(SkillRowScale, 0.8f);
            Migrate(TabLabelSize, 20f);
            Migrate(TabLabelSize, 18f);
            Migrate(TabLabelSize, 17f);
            Migrate(PvpByName, true);
            Migrate(CraftRowScale, 0.75f);
            Migrate(ViewerWidth, 150f);
            // Both debug keys go from their old function keys to None, so on an older file neither
            // the texture reload nor the FPS test can be started by a key until one is set again.
            Migrate(SkinReloadKey, KeyCode.F11);
            Migrate(FpsTestKey, KeyCode.F10);
            Migrate(BackpackVignette, 0.55f);
            // Written here, after every migration above has compared against what the file held
            if (_migrating)
            {
                // Clearing the flag first makes any later Migrate call a no-op. Writing 1 marks
                // the file as migrated, so the next launch reads 1 and skips the pass.
                _migrating = false;
                revision.Value = 1;
            }

            // Placed after the last Bind, so every entry exists when the menu pass enumerates the
            // file.
            HideFromSettingsMenu();

            // The main Harmony instance uses the bare GUID as its id. The hooks made in Start each
            // use GUID plus a suffix.
            var harmony = new Harmony(GUID);
            int skipped = 0;
            // Every type in the assembly is handed to Harmony's class processor. A type without
            // Harmony patch attributes gives it nothing to do. Each type is patched inside its own
            // try, so a class whose patch throws is skipped and counted while every other class
            // still applies.
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(VeldeVelPlugin).Assembly))
            {
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e)
                {
                    skipped++;
                    // When Harmony wraps the error, the inner exception's message is the one
                    // logged, since it names what went wrong in that class.
                    Log.LogWarning("Patch " + type.Name + " was not applied (its feature is off): " + (e.InnerException ?? e).Message);
                }
            }
            // One summary after the per-class warnings. Nothing is written when every class
            // applied.
            if (skipped > 0) Log.LogWarning(skipped + " patch(es) could not be applied; everything else is on.");
            try
            {
                // The hooks below are handed the same main Harmony instance, so their patches are
                // recorded under the bare GUID. Each has its own try, so a failure only loses that
                // one feature and the rest still load.
                ArmorSpelling.Hook(harmony);
            }
            catch (Exception e) { Log.LogWarning("Armor spelling: " + e.Message); }
            try { BetterArcheryCompat.Patch(harmony); }
            catch (Exception e) { Log.LogWarning("Better Archery support: " + e.Message); }
            try { SearchKeys.Patch(harmony); }
            catch (Exception e) { Log.LogWarning("Crafting search keys: " + e.Message); }
            try { ModeRadial.Patch(harmony); }
            catch (Exception e) { Log.LogWarning("Alt wheel: " + e.Message); }

            // The setting is turned back off before Skin.WriteTemplates runs, so one true in the
            // file asks for a single write. Skin.WriteTemplates is called on every launch and told
            // by its argument whether to write.
            var makeTemplates = WriteTemplates.Value;
            if (makeTemplates) WriteTemplates.Value = false;
            Skin.WriteTemplates(makeTemplates);
            Log.LogInfo(NAME + " " + VERSION + " loaded");
        }

        /// <summary>
        /// Stored in the file by member name, so reordering members does not change what a file
        /// means, but renaming one leaves files holding the old name matching nothing. Inset is
        /// both the default and the target of the one-time switch in Awake.
        /// </summary>
        internal enum CornerStyle { Concave, Chamfer, Rounded, Forged, Inset }

        /// <summary>
        /// Stored by name like CornerStyle, with Always as the default of ShipHealthBars.
        /// </summary>
        internal enum ShipBarMode { Always, Damaged, Off }
    }
}
