/*
 * Registers the mod with BepInEx and, in Awake, binds every setting into the static ConfigEntry
 * fields that the rest of the mod reads as RingHUDPlugin members. After binding, a run of Migrate
 * calls moves any setting still holding an earlier default onto the default now declared, and
 * leaves values a player changed alone. Every bound entry is then marked hidden from in-game
 * settings menus by swapping its description through reflection. Next, all Harmony patches in the
 * assembly are applied under the plugin GUID, and Skin is told whether to write its template
 * images. Edge resolves a per-side margin at the moment it is read, falling back to BottomMargin.
 * The static fields stay null until Awake has bound them, so Edge and every other reader depend on
 * Awake having run first.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RingHUD
{
    /// <summary>
    /// The GUID, display name and version declared here identify the plugin to BepInEx; Awake
    /// reuses GUID as the Harmony instance id, so this plugin's patches are grouped under it.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class RingHUDPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Plugin identity string. Changing it changes the BepInEx plugin id, the Harmony id that
        /// Awake patches under, and the name of the config file BepInEx keeps for the plugin, so a
        /// new value starts from a fresh file.
        /// </summary>
        public const string GUID = "onslaught.ringhud";
        /// <summary>
        /// Read by the attribute and by the load message at the end of Awake; the hidden-settings
        /// message in HideFromSettingsMenu spells the same text out literally instead of reading
        /// this constant.
        /// </summary>
        public const string NAME = "VeldeVel";
        /// <summary>
        /// Logged together with NAME as the last step of Awake.
        /// </summary>
        public const string VERSION = "1.0.0";

        /// <summary>
        /// Assigned from the plugin's own Logger as the first step of Awake, so it is null before
        /// then. HideFromSettingsMenu and the load message write through it, and because it is
        /// internal static, other classes of the mod can log without holding the plugin instance.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Ring geometry, bound in section "1. Layout". Only ArcDegrees carries an acceptable range
        /// (20..190); Radius, Thickness and Gap take any float the config file holds.
        /// </summary>
        internal static ConfigEntry<float> Radius, Thickness, Gap, ArcDegrees;
        /// <summary>
        /// A compile-time constant rather than a config entry, so it cannot be changed from the
        /// config file and is not touched by Migrate or HideFromSettingsMenu.
        /// </summary>
        internal const float CenterAngle = 270f;
        /// <summary>
        /// OffsetY has the longest migration chain in Awake: a file still holding any of -324,
        /// -312, -322, -275 or -287 is moved to the declared -250.
        /// </summary>
        internal static ConfigEntry<float> OffsetX, OffsetY;
        /// <summary>
        /// Symmetric is stored under the key SymmetricDrain, so searching the config file for the
        /// field name finds nothing.
        /// </summary>
        internal static ConfigEntry<bool> Symmetric, GrowWithMax;
        /// <summary>
        /// MaxArcDegrees shares the 20..190 range of ArcDegrees, and a file still on its old
        /// default of 190 is moved to 135.
        /// </summary>
        internal static ConfigEntry<float> GrowReference, MaxArcDegrees;
        internal static ConfigEntry<bool> HideVanillaBars, ShowEitr;
        /// <summary>
        /// One comma-separated string rather than a list, so splitting it into field names is left
        /// to the code that reads it.
        /// </summary>
        internal static ConfigEntry<string> VanillaFieldsToHide;
        internal static ConfigEntry<bool> FadeStaminaWhenFull, FadeHealthWhenFull;
        /// <summary>
        /// IdleAlpha and LowHealthPulse are held to 0..1 by their acceptable ranges; FadeDelay has
        /// no range.
        /// </summary>
        internal static ConfigEntry<float> FadeDelay, IdleAlpha, LowHealthPulse;
        internal static ConfigEntry<bool> ShowTicks, TicksOnEitr;
        internal static ConfigEntry<float> TickInterval, TickWidth;
        /// <summary>
        /// Bound in section "4. Numbers" under the key Style. The frame Style entry in "6. Style"
        /// uses the same key, so the two differ only by section.
        /// </summary>
        internal static ConfigEntry<NumberStyle> Numbers;
        internal static ConfigEntry<int> NumberSize;
        internal static ConfigEntry<NumberFont> Font;
        /// <summary>
        /// Stored under the key LowHealthRedBelow.
        /// </summary>
        internal static ConfigEntry<float> LowHealthText;
        /// <summary>
        /// TrailColor is stored as DamageTrail and covers stamina and eitr. The health ring uses
        /// HealthTrailColor, whose default is exactly the old TrailColor default that Awake
        /// migrates away from.
        /// </summary>
        internal static ConfigEntry<Color> LowHealthTextColor, NumberColor, HealthColor, StaminaColor, EitrColor, TrackColor, TrailColor;
        /// <summary>
        /// HealthStep is held to 0..0.5, DamageTrailHold to 0..5 and DamageTrailDrain to 0.05..5,
        /// so by its range the drain time cannot be zero.
        /// </summary>
        internal static ConfigEntry<float> HealthStep, DamageTrailHold, DamageTrailDrain;

        /// <summary>
        /// StaminaThickness is a factor on Thickness, not a pixel width. EmptySlotShade is capped
        /// at 0.6, and HotbarUnselectedScale lies in 0.5..1.
        /// </summary>
        internal static ConfigEntry<float> EmptySlotShade, StaminaThickness, HotbarUnselectedScale;
        /// <summary>
        /// HealthTrailColor is stored under the key HealthDamageTrail.
        /// </summary>
        internal static ConfigEntry<Color> RowHoverColor, HealthTrailColor, EmptySlotBorder, SilhouetteColor;
        /// <summary>
        /// HoverTipsGameBox is stored under the key HoverTipsSameBox.
        /// </summary>
        internal static ConfigEntry<bool> ArmourSilhouettes, TooltipValuesRight, HoverTipsGameBox;
        /// <summary>
        /// Defaults to Shadow; the enum Migrate right after its Bind moves a file still on Carved
        /// to Shadow.
        /// </summary>
        internal static ConfigEntry<SlotEdge> SlotBorderStyle;
        internal static ConfigEntry<Color> TickColor;
        /// <summary>
        /// Stored as Health in "7. Health and food". Awake moves a file still on Bar to Vial.
        /// </summary>
        internal static ConfigEntry<HealthDisplay> HealthMode;
        /// <summary>
        /// HealthBarMargin defaults to -1, the negative value Edge replaces with BottomMargin.
        /// BottomMargin is bound in section "1. Layout", even though Awake binds it among the
        /// health entries.
        /// </summary>
        internal static ConfigEntry<float> HealthBarMargin, BottomMargin;
        // A side's margin, read at use rather than once, so a negative value
        // stays tied to BottomMargin.
        internal static float Edge(ConfigEntry<float> side)
        {
            // A missing entry counts as -1, so it falls back in the same way as a negative
            // setting.
            float v = side != null ? side.Value : -1f;
            // Example with BottomMargin 24: a side of -1 gives 24, and a side of 10 gives 10. A
            // side of 0 is not negative and gives 0. BottomMargin must already be bound, or this
            // dereference throws.
            return v < 0 ? BottomMargin.Value : v;
        }
        internal static ConfigEntry<bool> MoveFood;
        internal static ConfigEntry<string> FoodField;
        /// <summary>
        /// Both are ints with no acceptable range, so whatever integer the file holds reaches the
        /// readers as is.
        /// </summary>
        internal static ConfigEntry<int> FoodSlotLevel, FoodSlots;
        /// <summary>
        /// FoodSpacing was moved from an old default of 58 to 52.
        /// </summary>
        internal static ConfigEntry<float> FoodSpacing, FoodRaise;
        internal static ConfigEntry<bool> RoundFood;
        /// <summary>
        /// FoodRingGlow is held to 0..1. A file still on the old 0.45 is moved to 0, which turns
        /// the glow off.
        /// </summary>
        internal static ConfigEntry<float> FoodIconScale, FoodRingGlow;
        /// <summary>
        /// StatusTop and StatusMargin default to -1 like HealthBarMargin, the negative value Edge
        /// resolves to BottomMargin when it is given these entries; StatusSpacing has no such
        /// fallback.
        /// </summary>
        internal static ConfigEntry<float> StatusSpacing, StatusTop, StatusMargin;
        internal static ConfigEntry<bool> FoodTimerFont;
        internal static ConfigEntry<string> FoodTimerField;
        /// <summary>
        /// Stored under the keys TimerSize, TimerX and TimerY in "7. Health and food".
        /// </summary>
        internal static ConfigEntry<float> FoodTimerSize, FoodTimerX, FoodTimerY;
        internal static ConfigEntry<bool> FoodTimerRing;
        /// <summary>
        /// FoodRingHighColor has two old greens that Migrate moves to the current default.
        /// </summary>
        internal static ConfigEntry<Color> FoodRingColor, FoodRingLowColor, FoodRingHighColor;
        /// <summary>
        /// FoodRingSize is stored as TimerRingWidth. Files on 1.2 or 1.38 are moved to 1.725.
        /// </summary>
        internal static ConfigEntry<float> FoodSlotScale, FoodRingSize;
        /// <summary>
        /// RoundMinimap is stored as RoundMap in "8. Minimap", and MoveStatus as MoveStatusEffects.
        /// </summary>
        internal static ConfigEntry<bool> RoundMinimap, MoveStatus, MoveCornerIcons;
        /// <summary>
        /// The default holds a name with a space and parentheses inside it, so only the commas
        /// separate names.
        /// </summary>
        internal static ConfigEntry<string> CornerIcons;
        internal static ConfigEntry<float> CornerIconsX, CornerIconsY, CornerIconsGap;
        /// <summary>
        /// Like the other field-name strings, it names a game field to look up, so it has to match
        /// the field's current name.
        /// </summary>
        internal static ConfigEntry<string> StatusRootField;
        // Backpack screen pieces
        internal static ConfigEntry<Color> SelectedColor, SelectedStrokeColor;
        /// <summary>
        /// Stored as HideFilledSlotBacks and HideEmptySlotBacks. The EmptySlotBorder and
        /// EmptySlotShade descriptions refer to the second by that key.
        /// </summary>
        internal static ConfigEntry<bool> InventoryHideFilledBacks, InventoryHideEmptyBacks;
        /// <summary>
        /// Stored under the key UseGameWood.
        /// </summary>
        internal static ConfigEntry<bool> InventoryGameWood;
        internal static ConfigEntry<bool> EquipmentSlots;
        internal static ConfigEntry<bool> ItemRadialOn;
        /// <summary>
        /// Keys differ from these names: ItemRadialText is ItemRadialTextSize, InventoryStatSize is
        /// StatTextSize, and StatDiscSize is StatBadgeSize, which was moved from 58 to 44.
        /// </summary>
        internal static ConfigEntry<float> ItemRadialHold, ItemRadialSize, ItemRadialText, InventoryStatSize, WeightWarnBelow, StatDiscSize;
        internal static ConfigEntry<bool> TooltipColumns, IconGrids, CharacterViewer;
        internal static ConfigEntry<float> ViewerHeight, ViewerWidth;
        internal static ConfigEntry<bool> ArmourPanelAbove, CraftingTab, PvpByName, CraftingTidy, CharacterSheet;
        internal static ConfigEntry<float> TabScale;
        /// <summary>
        /// Stored under the key BlockArmourSwap.
        /// </summary>
        internal static ConfigEntry<bool> BlockSlotSwap;
        internal static ConfigEntry<bool> SheetOnLeft, CentreBackpack, ChestPanel;
        internal static ConfigEntry<string> MenuTitle;
        internal static ConfigEntry<float> WoodShade;
        internal static ConfigEntry<float> SkillNameSize;
        /// <summary>
        /// An int with no acceptable range.
        /// </summary>
        internal static ConfigEntry<int> GridColumns;
        internal static ConfigEntry<float> GridNameSize;
        internal static ConfigEntry<bool> InventoryAmountGameFont;
        /// <summary>
        /// BackpackTooltipShrink is stored as TooltipTextSmaller and was moved from 2 to 4.
        /// BackpackTooltipOpacity is TooltipOpacity, held to 0.5..1.
        /// </summary>
        internal static ConfigEntry<float> TooltipColumnGap, BackpackTooltipShrink, TooltipTitleLarger, BackpackTooltipOpacity;
        /// <summary>
        /// Bound in "8. Minimap", although Awake binds it among the inventory entries.
        /// </summary>
        internal static ConfigEntry<float> MapScale;
        internal static ConfigEntry<bool> SkillsInCraftPanel;
        /// <summary>
        /// SkillRowScale is stored as SkillRowHeight and SkillBarScale as SkillProgressHeight. Both
        /// have several old defaults migrated in Awake.
        /// </summary>
        internal static ConfigEntry<float> SkillRowScale, SkillBarScale, SkillFontSmaller, SkillLevelSize;
        internal static ConfigEntry<Color> SkillLevelColor;
        internal static ConfigEntry<float> SkillLevelGap, SkillBarTextSize, SkillScrollWidth, SkillListMargin;
        internal static ConfigEntry<bool> SkillBarAmounts;
        /// <summary>
        /// BackpackVignette is stored as Vignette and held to 0..1. EquipSlotSize was moved from 46
        /// to 69.
        /// </summary>
        internal static ConfigEntry<float> TabLabelSize, EquipSlotSize, BackpackVignette;
        internal static ConfigEntry<bool> BackpackTooltipPlate;
        /// <summary>
        /// CraftRowScale is stored as CraftRowHeight. InventoryDurabilityHeight uses the key
        /// DurabilityHeight in "10. Inventory", the same key the hotbar's DurabilityHeight uses in
        /// "9. Hotbar".
        /// </summary>
        internal static ConfigEntry<float> CraftRowScale, InventoryDurabilityHeight;
        /// <summary>
        /// Stored under the key SquareSlots.
        /// </summary>
        internal static ConfigEntry<bool> InventorySquareSlots;
        /// <summary>
        /// Stored under the key AmountSize; a file still on 17 is moved to 15.
        /// </summary>
        internal static ConfigEntry<float> InventoryAmountSize;
        /// <summary>
        /// DurabilityColors and the quality star entries below are bound in "9. Hotbar", not with
        /// the inventory.
        /// </summary>
        internal static ConfigEntry<bool> DurabilityColors;
        internal static ConfigEntry<bool> QualityStars;
        internal static ConfigEntry<float> QualityStarSize;
        /// <summary>
        /// Stored under the key TimerShadow in "7. Health and food".
        /// </summary>
        internal static ConfigEntry<float> FoodTimerShadow;
        internal static ConfigEntry<bool> HideKeyHints;
        // Hotbar pieces
        internal static ConfigEntry<bool> HotbarBottomCenter, HotbarWood, NightWood;
        // Minimap pieces
        internal static ConfigEntry<bool> BiomeFont;
        /// <summary>
        /// Stored as RimColor. A file still holding the old gold rim color is moved to the darker
        /// bronze default.
        /// </summary>
        internal static ConfigEntry<Color> MapRimColor;
        internal static ConfigEntry<bool> WindMarker;
        internal static ConfigEntry<float> WindSize, WindRaise;
        internal static ConfigEntry<bool> HideSlotBackground;
        /// <summary>
        /// HotbarGap uses the key Gap in "9. Hotbar", the same key as the ring Gap in "1. Layout".
        /// HotbarSelectedScale is SelectedScale (1..2), and HotbarCornerRadius is
        /// EquippedCornerRadius (0..12).
        /// </summary>
        internal static ConfigEntry<float> HotbarGap, HotbarSelectedScale, HotbarCornerRadius;
        internal static ConfigEntry<bool> DurabilityAtBottom;
        /// <summary>
        /// DurabilityLength is held to 0.2..1, DurabilityHeight to 0.3..1.5 and DurabilityLowRed to
        /// 0..1.
        /// </summary>
        internal static ConfigEntry<float> DurabilityLength, DurabilityHeight, DurabilityLowRed;
        internal static ConfigEntry<bool> SlotBevel;
        internal static ConfigEntry<bool> HotbarNumberFont;
        /// <summary>
        /// Stored as NumberSize, NumberX and NumberY in "9. Hotbar". The inventory's
        /// InventoryNumberSize reuses the key NumberSize in "10. Inventory".
        /// </summary>
        internal static ConfigEntry<float> HotbarNumberSize, HotbarNumberX, HotbarNumberY;
        /// <summary>
        /// BiomeSize has three old defaults (24, 22, 21), each moved to 19.
        /// </summary>
        internal static ConfigEntry<float> BiomeSize, BiomeRaise;
        internal static ConfigEntry<bool> BiomeAtBottom, WindOnRim;
        internal static ConfigEntry<bool> EvenSegments;
        internal static ConfigEntry<bool> HideCornerIcons;
        /// <summary>
        /// Stored under the key VialTubeOverlap.
        /// </summary>
        internal static ConfigEntry<float> VialTubeGrow;
        internal static ConfigEntry<bool> StatusChipsOn;
        /// <summary>
        /// StatusChipsOn is stored as StatusChips. StatusChipSize was moved from 28 to 30.24.
        /// </summary>
        internal static ConfigEntry<float> StatusChipsY, StatusChipSize;
        internal static ConfigEntry<Color> StatusRingColor;
        internal static ConfigEntry<bool> ActionChip;
        /// <summary>
        /// Stored under the key SplitPanels; RowGap and StatsGap go with it.
        /// </summary>
        internal static ConfigEntry<bool> InventorySplit;
        internal static ConfigEntry<float> InventoryRowGap, InventoryStatsGap;
        internal static ConfigEntry<bool> InventoryNumberFont;
        internal static ConfigEntry<float> InventoryNumberSize;
        /// <summary>
        /// InventoryLogTree is stored as LogPanelTree. HoverTips lives in "11. Tooltips".
        /// </summary>
        internal static ConfigEntry<bool> InventoryLogTree, HoverTips;
        internal static ConfigEntry<float> HoverTipSize;
        /// <summary>
        /// HotbarClickUses is stored as HotbarClickEquips, and both live in "11. Tooltips".
        /// </summary>
        internal static ConfigEntry<bool> MapClickOpens, HotbarClickUses;
        /// <summary>
        /// Stored as HotbarSize and held to 0.3..1.5. A file still on 0.7131797 is moved to
        /// 0.82016.
        /// </summary>
        internal static ConfigEntry<float> HotbarScale;
        internal static ConfigEntry<bool> MoveMinimap;
        internal static ConfigEntry<string> MinimapField;
        /// <summary>
        /// Stored as MapMargin, with a default of -1 like the other margins that fall back to
        /// BottomMargin.
        /// </summary>
        internal static ConfigEntry<float> MinimapMargin;
        /// <summary>
        /// DebugTiming is stored as LogTiming in "Z. Debug".
        /// </summary>
        internal static ConfigEntry<bool> DebugTiming, FpsTest, LogHudTree;
        /// <summary>
        /// Stored as ReloadKey in "A. Your own textures". Its old default of F11 is migrated to
        /// None.
        /// </summary>
        internal static ConfigEntry<KeyCode> SkinReloadKey;
        /// <summary>
        /// Awake switches this back to false the moment it reads true, so the setting acts once per
        /// time it is turned on.
        /// </summary>
        internal static ConfigEntry<bool> WriteTemplates;
        /// <summary>
        /// Stored under the key FrameBorder.
        /// </summary>
        internal static ConfigEntry<float> SkinFrameBorder;
        internal static ConfigEntry<bool> BuiltInArt;
        internal static ConfigEntry<KeyCode> FpsTestKey;
        /// <summary>
        /// Bound in "6. Style" under the key Style, which it shares with the number style in "4.
        /// Numbers".
        /// </summary>
        internal static ConfigEntry<FrameStyle> Style;
        internal static ConfigEntry<float> FrameWidth;
        internal static ConfigEntry<bool> Shine, Grit;
        internal static ConfigEntry<float> ShineInterval;

        // Only changes a value that was never touched, so anyone who has set
        // their own keeps it. Reads the new value the entry declares.
        private static void Migrate(ConfigEntry<float> e, float oldDefault)
        {
            // DefaultValue is the default handed to Bind and is typed as object, hence the cast.
            // An entry must be bound before it is migrated, or e is null.
            float current = (float)e.DefaultValue;
            // Both comparisons use Mathf.Approximately, so values that differ only by float
            // rounding still match. Example: Radius now defaults to 105, so a file still holding
            // 70 becomes 105 and a file holding 80 keeps 80. If the declared default equals
            // oldDefault, nothing happens. A player who chose the old default on purpose cannot be
            // told apart and is moved too.
            if (Mathf.Approximately(e.Value, oldDefault) && !Mathf.Approximately(current, oldDefault))
            {
                // Setting Value writes through BepInEx's config entry, so the new value replaces
                // the old one for every later reader.
                e.Value = current;
            }
        }

        /// <summary>
        /// T is limited to enums, so DefaultValue can be unboxed to T and compared with Equals.
        /// Awake uses this for the HealthDisplay, SlotEdge and KeyCode entries.
        /// </summary>
        private static void Migrate<T>(ConfigEntry<T> e, T oldDefault) where T : struct, System.Enum
        {
            T current = (T)e.DefaultValue;
            // Enum values match only exactly; unlike the float and color overloads there is no
            // tolerance.
            if (e.Value.Equals(oldDefault) && !current.Equals(oldDefault))
            {
                e.Value = current;
            }
        }

        /// <summary>
        /// Walks every entry registered in Config and gives it a copy of its description tagged as
        /// not browsable, so in-game config menus leave it out while the file keeps it.
        /// </summary>
        private void HideFromSettingsMenu()
        {
            // Looks up the private field behind ConfigEntryBase.Description by name.
            // AccessTools.Field gives null when no such field exists, and the check below turns
            // that into a warning.
            var desc = HarmonyLib.AccessTools.Field(typeof(ConfigEntryBase), "<Description>k__BackingField");
            if (desc == null)
            {
                // Without the field, no entry is changed and all settings stay visible in game.
                Log.LogWarning("Settings stay visible in-game: could not reach their descriptions.");
                return;
            }
            // Counts only entries whose description was actually replaced, for the log line below.
            int n = 0;
            // Config enumerates as pairs of definition and entry. Only entries already bound are
            // present, which is why Awake calls this after every Bind.
            foreach (var kv in Config)
            {
                ConfigEntryBase e = kv.Value;
                if (e == null) continue;
                var old = e.Description;
                // Keeps the old text and acceptable range, but the tag list becomes just this one
                // attribute, so any other tags an entry had are not carried over. A missing old
                // description gives empty text and no range.
                var hidden = new ConfigDescription(old?.Description ?? "", old?.AcceptableValues,
                    new ConfigurationManagerAttributes { Browsable = false });
                // A failed write is swallowed and not counted; that entry stays visible while the
                // loop goes on with the rest.
                try { desc.SetValue(e, hidden); n++; }
                catch { }
            }
            // The log prefix is written out literally rather than read from NAME.
            Log.LogInfo("VeldeVel: " + n + " settings hidden from in-game menus (edit the config file instead).");
        }

        private static void Migrate(ConfigEntry<bool> e, bool oldDefault)
        {
            // Exact equality is enough for bool. Example: HotbarWood and PvpByName both default to
            // false now, so a file still on true is set to false.
            bool current = (bool)e.DefaultValue;
            if (e.Value == oldDefault && current != oldDefault) e.Value = current;
        }

        private static void Migrate(ConfigEntry<Color> e, Color oldDefault)
        {
            // Every channel, alpha included, must lie within 0.006. That is loose enough that a
            // channel rounded to 1/255 steps, such as 0.28 coming back as 71/255 ≈ 0.2784, still
            // counts as the old default.
            bool Near(Color x, Color y) => Mathf.Abs(x.r - y.r) < 0.006f && Mathf.Abs(x.g - y.g) < 0.006f
                                        && Mathf.Abs(x.b - y.b) < 0.006f && Mathf.Abs(x.a - y.a) < 0.006f;
            Color current = (Color)e.DefaultValue;
            // As with the other overloads, the declared default must also differ from the old one,
            // or the call does nothing.
            if (Near(e.Value, oldDefault) && !Near(current, oldDefault)) e.Value = current;
        }

        /// <summary>
        /// Called once by Unity when BepInEx loads the plugin. The order of steps matters: Log
        /// first, then every Bind, then the migrations, hiding from menus, patching and template
        /// writing.
        /// </summary>
        private void Awake()
        {
            // Set first because HideFromSettingsMenu and the final message log through it.
            Log = Logger;

            // 1. Layout
            Radius       = Config.Bind("1. Layout", "Radius", 105f, "Radius of the innermost ring (health), in pixels at 1080p."); // was 70
            Thickness    = Config.Bind("1. Layout", "Thickness", 6f, "Thickness of each ring.");
            // A factor on Thickness, not a width. Awake migrates two old values, 1.4648438 and
            // 1.953125, to 1.2451172.
            StaminaThickness = Config.Bind("1. Layout", "StaminaThickness", 1.2451172f, "How much thicker the stamina ring is than Thickness. 1 makes it the same as the others.");
            Gap          = Config.Bind("1. Layout", "Gap", 13.75f, "Space between rings. Twice FrameWidth makes the frames touch; more leaves a gap."); // was 22
            // BepInEx keeps values within the acceptable range 20..190. ArcDegrees has two old
            // defaults, 100 and 150, both moved to 105.
            ArcDegrees   = Config.Bind("1. Layout", "ArcDegrees", 105f, new ConfigDescription("How much of the circle each ring covers.", new AcceptableValueRange<float>(20, 190))); // was 150
            OffsetX      = Config.Bind("1. Layout", "OffsetX", 0f, "Horizontal offset from screen center.");
            OffsetY      = Config.Bind("1. Layout", "OffsetY", -250f, "Vertical offset of the ring center from screen center. -324 puts the rings low and centered where the vanilla stamina bar was.");
            Symmetric    = Config.Bind("1. Layout", "SymmetricDrain", true, "True: rings shrink from both ends toward the middle. False: rings empty from the left end toward the right.");
            GrowWithMax  = Config.Bind("1. Layout", "GrowWithMax", true, "True: a ring gets longer as its max goes up from food, like the vanilla bars. False: rings stay the same size and show a fraction.");
            GrowReference = Config.Bind("1. Layout", "GrowReference", 150f, "With GrowWithMax, the max value at which a ring is exactly ArcDegrees long.");
            // Shares the 20..190 range of ArcDegrees.
            MaxArcDegrees = Config.Bind("1. Layout", "MaxArcDegrees", 135f, new ConfigDescription("With GrowWithMax, the longest a ring can get.", new AcceptableValueRange<float>(20, 190))); // was 190

            // 2. Behavior
            HideVanillaBars   = Config.Bind("2. Behavior", "HideVanillaBars", true, "Hide the vanilla health, stamina and eitr bars.");
            // The default lists three Hud field names, and the hide logic only knows the names
            // written here.
            VanillaFieldsToHide = Config.Bind("2. Behavior", "VanillaFieldsToHide", "m_healthBarRoot,m_staminaBar2Root,m_eitrBarRoot",
                "Hud field names to hide (comma separated). Edit this if a game update renames them.");
            ShowEitr          = Config.Bind("2. Behavior", "ShowEitr", true, "Show a third ring for eitr when you have any max eitr.");
            FadeStaminaWhenFull = Config.Bind("2. Behavior", "FadeStaminaWhenFull", true, "Fade the stamina and eitr rings out when full.");
            FadeHealthWhenFull  = Config.Bind("2. Behavior", "FadeHealthWhenFull", false, "Fade the health ring out when full.");
            FadeDelay         = Config.Bind("2. Behavior", "FadeDelay", 1.5f, "Seconds a ring must stay full before fading.");
            // At the default 0, a faded ring is fully transparent.
            IdleAlpha         = Config.Bind("2. Behavior", "IdleAlpha", 0f, new ConfigDescription("Opacity of a faded ring.", new AcceptableValueRange<float>(0, 1)));
            LowHealthPulse    = Config.Bind("2. Behavior", "LowHealthPulse", 0.25f, new ConfigDescription("Health ring pulses below this fraction. 0 disables.", new AcceptableValueRange<float>(0, 1)));

            // 3. Ticks
            ShowTicks        = Config.Bind("3. Ticks", "ShowTicks", true, "Draw increment lines across the health and stamina rings.");
            TickInterval     = Config.Bind("3. Ticks", "TickInterval", 25f, "Points between tick lines. More max health or stamina means more ticks.");
            TickWidth        = Config.Bind("3. Ticks", "TickWidth", 1f, "Width of each tick line in pixels.");
            TicksOnEitr      = Config.Bind("3. Ticks", "TicksOnEitr", false, "Also draw tick lines on the eitr ring.");

            // 4. Numbers
            Numbers      = Config.Bind("4. Numbers", "Style", NumberStyle.Current, "Number shown centered on each ring: Off, Current, CurrentAndMax, Percent.");
            NumberSize   = Config.Bind("4. Numbers", "Size", 17, "Number height.");
            LowHealthText = Config.Bind("4. Numbers", "LowHealthRedBelow", 15f, "Health number turns red, and stamina number turns yellow, below this value. 0 disables.");
            LowHealthTextColor = Config.Bind("4. Numbers", "LowHealthColor", new Color(0.76f, 0.25f, 0.18f, 1f), "Color of the health number when low.");
            NumberColor  = Config.Bind("4. Numbers", "Color", new Color(0.84f, 0.81f, 0.76f, 1f), "Number color (bone white).");
            Font         = Config.Bind("4. Numbers", "Font", NumberFont.NewRocker, "Viking style number font: NewRocker, PirataOne, UncialAntiqua, Metamorphous.");

            // 5. Colors
            HealthColor  = Config.Bind("5. Colors", "Health", new Color(0.80f, 0.20f, 0.17f, 1f), "Health ring color.");
            HealthStep   = Config.Bind("5. Colors", "HealthStep", 0.07f, new ConfigDescription("How much lighter and redder each 25 hp of the health bar is than the one before. 0 turns it off.", new AcceptableValueRange<float>(0f, 0.5f)));
            StaminaColor = Config.Bind("5. Colors", "Stamina", new Color(0.93f, 0.72f, 0.22f, 1f), "Stamina ring color.");
            EitrColor    = Config.Bind("5. Colors", "Eitr", new Color(0.55f, 0.38f, 0.86f, 1f), "Eitr ring color.");
            TrackColor   = Config.Bind("5. Colors", "Track", new Color(0.047f, 0.035f, 0.027f, 0.9f), "Empty part of each ring in the Plain style. Framed styles use a deep shade of the bar color.");
            TrailColor   = Config.Bind("5. Colors", "DamageTrail", new Color(0.86f, 0.78f, 0.67f, 0.32f), "Lagging trail that shows recent loss on the stamina and eitr rings."); // was 0.58/0.10/0.34/0.92
            // Migrated straight after its Bind. This works because Migrate only needs the entry
            // bound, not the later block of calls.
            Migrate(TrailColor, new Color(0.58f, 0.10f, 0.34f, 0.92f));
            // Its default is the exact color TrailColor was just migrated away from.
            HealthTrailColor = Config.Bind("5. Colors", "HealthDamageTrail", new Color(0.58f, 0.10f, 0.34f, 0.92f), "Health only: the health a hit took, held a moment, then drained away.");
            DamageTrailHold  = Config.Bind("5. Colors", "DamageTrailHold", 1.2f, new ConfigDescription("Seconds the health lost to a hit stays shown before it drains. Another hit restarts the wait.", new AcceptableValueRange<float>(0f, 5f)));
            DamageTrailDrain = Config.Bind("5. Colors", "DamageTrailDrain", 0.6f, new ConfigDescription("Seconds the damage trail takes to drain down to your health.", new AcceptableValueRange<float>(0.05f, 5f)));
            TickColor    = Config.Bind("5. Colors", "Ticks", new Color(0, 0, 0, 0.6f), "Increment line color."); // was 0.28

            // 7. Health and food
            HealthMode        = Config.Bind("7. Health and food", "Health", HealthDisplay.Vial, "Bar: bronze bar with a diamond plate in the bottom-left corner. Vial: a round bronze-rimmed flask of blood running into a riveted glass tube, in the same corner. Ring: a curved ring with the others.");
            // The -1 default is the negative value Edge replaces with BottomMargin at read time.
            HealthBarMargin   = Config.Bind("7. Health and food", "BarMargin", -1f, "Gap between the health bar and the left edge, at 1080p. -1 keeps it equal to BottomMargin so every edge has the same gap.");
            // Bound in section "1. Layout" despite sitting among the health entries. Edge
            // dereferences it, so it must be bound before any margin is read.
            BottomMargin = Config.Bind("1. Layout", "BottomMargin", 24f, "The HUD's gap from the edge of the screen, at 1080p. The health bar, hotbar and minimap all sit this far in, on every edge they touch.");
            MoveFood          = Config.Bind("7. Health and food", "MoveFood", true, "Lay the vanilla food slots out in a row above the health bar.");
            FoodField         = Config.Bind("7. Health and food", "FoodField", "m_foodIcons", "Hud field holding the food slot icons. Edit if a game update renames it.");
            FoodSlotLevel     = Config.Bind("7. Health and food", "FoodSlotLevel", 1, "How many parents up from each icon is the whole food slot (icon, timer, background). 0 moves just the icon.");
            // 0 is the special value that asks the game for the slot count; a positive number
            // fixes it.
            FoodSlots         = Config.Bind("7. Health and food", "FoodSlots", 0, "How many food circles to show. 0 asks the game how many food slots you actually have (normally 3). Any slots past that are hidden.");
            FoodSpacing       = Config.Bind("7. Health and food", "FoodSpacing", 52f, "Distance between food slots in the row, at 1080p.");
            FoodTimerFont     = Config.Bind("7. Health and food", "TimerFont", true, "Draw the food timers in the same Viking font as the bars.");
            FoodTimerField    = Config.Bind("7. Health and food", "TimerField", "m_foodTime", "Hud field holding the food timer texts. Edit if a game update renames it.");
            FoodTimerSize     = Config.Bind("7. Health and food", "TimerSize", 18f, "Height of the food timer text at 1080p.");
            FoodTimerX        = Config.Bind("7. Health and food", "TimerX", 16f, "Food timer text, sideways offset from the middle of the circle. Positive is right.");
            FoodTimerY        = Config.Bind("7. Health and food", "TimerY", -16f, "Food timer text, vertical offset from the middle of the circle. Negative is down.");
            FoodTimerShadow   = Config.Bind("7. Health and food", "TimerShadow", 2.5f, "How far the food timer's drop shadow is cast, for contrast against bright ground. 0 turns it off.");
            FoodIconScale     = Config.Bind("7. Health and food", "IconScale", 1.4674f, "Size of the food icons. Above 1 lets them spill past their circle.");
            FoodTimerRing     = Config.Bind("7. Health and food", "TimerRing", true, "Ring around each food circle showing time left, draining clockwise from the top.");
            FoodRingColor     = Config.Bind("7. Health and food", "TimerRingColor", new Color(0.85f, 0.70f, 0.37f, 1f), "Timer ring color between half and a quarter left.");
            FoodRingLowColor  = Config.Bind("7. Health and food", "TimerRingLowColor", new Color(0.88f, 0.33f, 0.24f, 1f), "Timer ring color in the last quarter, blinking.");
            FoodRingHighColor = Config.Bind("7. Health and food", "TimerRingHighColor", new Color(0.6f, 0.9f, 0.16f, 1f), "Timer ring color while more than half the time is left.");
            // Read only at start, per its description. Two old defaults, 1.2 and 1.38, are moved
            // to 1.725 in the migration block.
            FoodRingSize      = Config.Bind("7. Health and food", "TimerRingWidth", 1.725f, "Line width of the coloured timer ring around each food, compared with before. The ring stays on the food circle's edge and grows inward. Restart to apply.");
            VialTubeGrow      = Config.Bind("7. Health and food", "VialTubeOverlap", 1.25f, "Vial: how far the blood and glass reach under the bronze band's top and bottom edges, so no gap shows between them.");
            FoodSlotScale     = Config.Bind("7. Health and food", "FoodSlotScale", 0.85f, "Size of each food circle, icon and ring together. The timer text keeps its own size.");
            MoveStatus        = Config.Bind("7. Health and food", "MoveStatusEffects", true, "Lay status effects (Rested, Wet, Shelter and so on) out in a row in the top-right corner.");
            StatusRootField   = Config.Bind("7. Health and food", "StatusRootField", "m_statusEffectListRoot", "Hud field holding the status effect list. Edit if a game update renames it.");
            MoveCornerIcons   = Config.Bind("7. Health and food", "MoveCornerIcons", true, "Move Valheim's own fork and health icons out of the bottom-left corner to the top right, under the status effects.");
            CornerIcons       = Config.Bind("7. Health and food", "CornerIcons", "foodicon (1),healthicon", "Names of the icons under the game's health panel to move, comma separated.");
            CornerIconsX      = Config.Bind("7. Health and food", "CornerIconsX", 60f, "First icon, distance in from the right edge, at 1080p.");
            CornerIconsY      = Config.Bind("7. Health and food", "CornerIconsY", 130f, "Icons, distance down from the top edge, at 1080p.");
            CornerIconsGap    = Config.Bind("7. Health and food", "CornerIconsGap", 44f, "Space between the moved icons.");
            StatusSpacing     = Config.Bind("7. Health and food", "StatusSpacing", 70f, "Distance between status effects in the row, at 1080p.");
            StatusTop         = Config.Bind("7. Health and food", "StatusTop", -1f, "Distance from the top of the screen down to the middle of the status row, at 1080p. -1 keeps the gap equal to BottomMargin.");
            StatusMargin      = Config.Bind("7. Health and food", "StatusMargin", -1f, "Gap between the status row and the right edge, at 1080p. -1 keeps it equal to BottomMargin.");
            RoundFood         = Config.Bind("7. Health and food", "RoundFoodSlots", true, "Give the food slots round backgrounds instead of squares.");
            FoodRaise         = Config.Bind("7. Health and food", "FoodRaise", 12f, "Gap between the top of the health bar and the food row, at 1080p.");

            // 9. Hotbar
            HideKeyHints     = Config.Bind("9. Hotbar", "HideKeyHints", true, "Hide the control hints in the bottom-right corner (Attack, Secondary attack, Block, Dodge and so on).");
            // Held to 0.3..1.5 by its range.
            HotbarScale        = Config.Bind("9. Hotbar", "HotbarSize", 0.82016f, new ConfigDescription("Overall size of the hotbar and its panel. Change this yourself to resize it, no new build needed.", new AcceptableValueRange<float>(0.3f, 1.5f)));
            // Runs right after the Bind, like the TrailColor migration, rather than in the block
            // further down.
            Migrate(HotbarScale, 0.7131797f);
            NightWood          = Config.Bind("9. Hotbar", "NightWood", true, "At night the hotbar panel crossfades to the dark wood the game's own panels use after dark.");
            HotbarWood         = Config.Bind("9. Hotbar", "WoodPanel", false, "Wooden plank panel behind the hotbar with an inset square under each slot.");
            HotbarBottomCenter = Config.Bind("9. Hotbar", "BottomCenter", true, "Move the hotbar from the top-left to the bottom center of the screen.");
            // Held to 0.5..1. A file still on 0.98 is moved to 0.85 later in Awake.
            HotbarUnselectedScale = Config.Bind("9. Hotbar", "UnselectedScale", 0.85f, new ConfigDescription("Size of the hotbar slots that aren't equipped, so the equipped (gold) slot is always the largest. 1 turns this off.", new AcceptableValueRange<float>(0.5f, 1f)));
            HotbarCornerRadius = Config.Bind("9. Hotbar", "EquippedCornerRadius", 2f, new ConfigDescription("Rounded corners on the equipped (gold) slot, in HUD pixels. 0 = square.", new AcceptableValueRange<float>(0f, 12f)));
            HotbarSelectedScale = Config.Bind("9. Hotbar", "SelectedScale", 1.35f, new ConfigDescription("Size of the equipped (gold) slot compared with the game's.", new AcceptableValueRange<float>(1f, 2f)));
            // -1 is the special value that keeps the game's spacing. A file still on the old
            // default of 8 is moved to 1.
            HotbarGap          = Config.Bind("9. Hotbar", "Gap", 1f, "Space between the item squares of neighbouring hotbar slots, in screen pixels at 1080p. -1 keeps the game's spacing.");
            DurabilityAtBottom = Config.Bind("9. Hotbar", "DurabilityAtBottom", true, "Sit each durability bar centred on the bottom edge of its slot.");
            DurabilityLength   = Config.Bind("9. Hotbar", "DurabilityLength", 1f, new ConfigDescription("Length of the durability bars as a share of their slot's width.", new AcceptableValueRange<float>(0.2f, 1f)));
            DurabilityHeight   = Config.Bind("9. Hotbar", "DurabilityHeight", 0.478f, new ConfigDescription("Height of the durability bars compared with the game's.", new AcceptableValueRange<float>(0.3f, 1.5f)));
            DurabilityLowRed   = Config.Bind("9. Hotbar", "DurabilityLowRed", 0.25f, new ConfigDescription("Durability bars turn red below this share of the item's durability. 0 turns it off.", new AcceptableValueRange<float>(0f, 1f)));
            SlotBevel          = Config.Bind("9. Hotbar", "SlotBevel", false, "Draw a bevelled square around each slot. Off: just the item and its number on the wood.");
            HideSlotBackground = Config.Bind("9. Hotbar", "HideSlotBackground", true, "Hide Valheim's dark square behind each hotbar slot, so the items sit straight on the wood.");
            HotbarNumberFont   = Config.Bind("9. Hotbar", "NumberFont", true, "Draw the slot numbers in the mod's Viking font instead of the game's.");
            HotbarNumberSize   = Config.Bind("9. Hotbar", "NumberSize", 21f, "Height of the slot numbers, before the hotbar's own scale.");
            HotbarNumberX      = Config.Bind("9. Hotbar", "NumberX", 9f, "Slot number: distance in from the slot's left edge.");
            HotbarNumberY      = Config.Bind("9. Hotbar", "NumberY", 9f, "Slot number: distance down from the slot's top edge.");
            SelectedStrokeColor = Config.Bind("9. Hotbar", "EquippedOutlineColor", new Color(1f, 0.88f, 0.2f, 1f), "Outline around the equipped item's slot: bright yellow at the top left, fading out to the bottom right like the gold behind it. Alpha 0 hides it.");

            // 10. Inventory
            BackpackVignette       = Config.Bind("10. Inventory", "Vignette", 0.55f, new ConfigDescription("Darkness of the soft vignette behind the backpack and menus while they are open. 0 turns it off.", new AcceptableValueRange<float>(0f, 1f)));
            BackpackTooltipPlate   = Config.Bind("10. Inventory", "TooltipPlate", true, "Item tooltips in the backpack on the HUD's bronze plate.");
            CraftRowScale          = Config.Bind("10. Inventory", "CraftRowHeight", 1f, "Height of each row in the crafting list compared with the game's.");
            StatDiscSize             = Config.Bind("10. Inventory", "StatBadgeSize", 44f, "Height of the armour shield and weight badges.");
            InventoryAmountGameFont  = Config.Bind("10. Inventory", "InventoryAmountGameFont", true, "Stack counts (##/##) in the game's own Averia font instead of the mod's number font.");
            CharacterViewer          = Config.Bind("10. Inventory", "CharacterViewer", true, "A 3D view of your character above the armour slots: drag to turn, mouse wheel to zoom, middle button to move it.");
            ViewerHeight             = Config.Bind("10. Inventory", "ViewerHeight", 190f, "Smallest height of the character view (the panel grows to fit it).");
            ChestPanel               = Config.Bind("10. Inventory", "ChestPanel", true, "Chest and container panel: its own wooden board behind the slots, name and buttons, and slots dressed like the backpack's.");
            SheetOnLeft              = Config.Bind("10. Inventory", "SheetOnLeft", true, "Put the character sheet to the left of the backpack (off: to the right).");
            CentreBackpack           = Config.Bind("10. Inventory", "CentreBackpack", true, "Centre the backpack and the character sheet on the screen (kept clear of the crafting panel).");
            BlockSlotSwap            = Config.Bind("10. Inventory", "BlockArmourSwap", true, "Refuse to put on armour when that slot is already worn (with a message), instead of swapping the pieces.");
            MenuTitle                = Config.Bind("10. Inventory", "MenuTitle", "Menu", "Title over the character panel's icon row (empty: the game's own, your name).");
            TabScale                 = Config.Bind("10. Inventory", "TabScale", 0.85f, "Size of the icons in the character panel's row (with the Crafting tab added they are made a little smaller to fit).");
            CharacterSheet           = Config.Bind("10. Inventory", "CharacterSheet", true, "Armour panel as a character sheet to the right of the backpack: name and biome, slots either side of the full-body character, stats underneath. Off: the earlier panel.");
            CraftingTidy             = Config.Bind("10. Inventory", "CraftingTidy", true, "Crafting panel: recipes A to Z, names centred on icons, grey italic description, stats in two columns, no dark boxes.");
            PvpByName                = Config.Bind("10. Inventory", "PvpByName", false, "Put the PvP (friendly fire) switch beside your name at the top of the character panel, out of the icon row.");
            WoodShade                = Config.Bind("10. Inventory", "WoodShade", 0.85f, "Brightness of the wooden menu boards on the backpack screen (1 = the game's own).");
            CraftingTab              = Config.Bind("10. Inventory", "CraftingTab", true, "A Crafting tab with a hammer at the start of the character panel's icon row; it shows the crafting list.");
            ArmourPanelAbove         = Config.Bind("10. Inventory", "ArmourPanelAbove", true, "Put the armour panel (character, slots, armour and weight) above the hotbar row, as wide as it. Off: to the right of the backpack.");
            SkillNameSize            = Config.Bind("10. Inventory", "SkillNameSize", 18f, "Skills page: size of the skill names.");
            ViewerWidth              = Config.Bind("10. Inventory", "ViewerWidth", 220f, "Width of the character's column on the character sheet (between the two columns of slots).");
            IconGrids                = Config.Bind("10. Inventory", "IconGrids", true, "Trophies and achievements as a grid of icons; descriptions show in the tooltip.");
            GridColumns              = Config.Bind("10. Inventory", "GridColumns", 5, "Columns in the trophy and achievement grids.");
            GridNameSize             = Config.Bind("10. Inventory", "GridNameSize", 13f, "Largest size of the names under the grid icons (long names shrink to fit).");
            TooltipColumns           = Config.Bind("10. Inventory", "TooltipColumns", true, "Item tooltips: labels on the left, all values lined up in one column.");
            TooltipColumnGap         = Config.Bind("10. Inventory", "TooltipColumnGap", 14f, "Space between the widest label and the value column.");
            WeightWarnBelow          = Config.Bind("10. Inventory", "WeightWarnBelow", 50f, "The weight number turns orange when you are within this much of your carry limit, and red over it.");
            InventoryStatSize         = Config.Bind("10. Inventory", "StatTextSize", 20f, "Height of the armour and weight values in the mod's font.");
            TooltipTitleLarger   = Config.Bind("10. Inventory", "TooltipTitleLarger", 2f, "Backpack tooltips: the item name this many points larger than the game's, left aligned.");
            BackpackTooltipShrink    = Config.Bind("10. Inventory", "TooltipTextSmaller", 4f, "Backpack tooltips: text this many points smaller than the game's.");
            // Held to 0.5..1, and read only at start, as its description says.
            BackpackTooltipOpacity   = Config.Bind("10. Inventory", "TooltipOpacity", 0.96f, new ConfigDescription("Backpack tooltips: how solid the dark background is. Restart to apply.", new AcceptableValueRange<float>(0.5f, 1f)));
            SkillFontSmaller         = Config.Bind("10. Inventory", "SkillFontSmaller", 8f, "Skills page: skill names this many points smaller than the game's.");
            SkillLevelSize           = Config.Bind("10. Inventory", "SkillLevelSize", 17f, "Skills page: height of the level number on each bar, in the mod's font.");
            Migrate(SkillLevelSize, 16f);
            SkillLevelColor          = Config.Bind("10. Inventory", "SkillLevelColor", new Color(1f, 0.82f, 0.36f, 1f), "Skills page: colour of the level number.");
            SkillLevelGap            = Config.Bind("10. Inventory", "SkillLevelGap", 14f, "Skills page: space between the longest skill name and the level column.");
            SkillBarAmounts          = Config.Bind("10. Inventory", "SkillBarAmounts", true, "Skills page: progress to the next level (gathered/needed) inside each bar.");
            SkillBarTextSize         = Config.Bind("10. Inventory", "SkillBarTextSize", 13f, "Skills page: size of the progress numbers inside the bars.");
            SkillScrollWidth         = Config.Bind("10. Inventory", "SkillScrollWidth", 0.375f, "Skills page: scroll bar width compared with the game's.");
            SkillListMargin          = Config.Bind("10. Inventory", "SkillListMargin", 22f, "Skills page: space between the list and the page's sides.");
            SkillRowScale            = Config.Bind("10. Inventory", "SkillRowHeight", 0.95f, "Skills page: height of each row compared with the game's.");
            SkillBarScale            = Config.Bind("10. Inventory", "SkillProgressHeight", 0.425f, "Skills page: height of the orange progress bar compared with the game's.");
            TabLabelSize             = Config.Bind("10. Inventory", "TabLabelSize", 16f, "Height of the names under the character panel's icons.");
            SkillsInCraftPanel       = Config.Bind("10. Inventory", "SkillsInCraftPanel", true, "The skills page opens in the crafting panel's place instead of as its own window.");
            // Bound in "8. Minimap" even though it sits among the inventory entries.
            MapScale                 = Config.Bind("8. Minimap", "MapScale", 0.95f, "Size of the minimap with its rim, plate and marker, compared with the game's.");
            ItemRadialOn             = Config.Bind("10. Inventory", "ItemRadial", true, "Hold the left button on a backpack item (without moving) to open a ring of choices: Equip or Use, Split, Drop, Trash. Let go over one to do it.");
            ItemRadialHold           = Config.Bind("10. Inventory", "ItemRadialHold", 0.4f, "Seconds to hold before the ring opens.");
            ItemRadialText           = Config.Bind("10. Inventory", "ItemRadialTextSize", 20f, "Size of the words on the ring menu (in the game's Averia font).");
            ItemRadialSize           = Config.Bind("10. Inventory", "ItemRadialSize", 62f, "Distance of the choices from the cursor.");
            EquipmentSlots           = Config.Bind("10. Inventory", "EquipmentSlots", true,
                "Worn armour (helmet, shoulders, chest, legs, trinket, belt) moves out of the backpack into its own slots beside armour and weight. The items stay in your inventory (weight, saving and death work as normal). Turn this off and open the backpack once before removing the mod, so the worn items move back into the backpack.");
            EquipSlotSize            = Config.Bind("10. Inventory", "EquipSlotSize", 69f, "Size of each equipment slot.");
            InventoryGameWood        = Config.Bind("10. Inventory", "UseGameWood", true, "Backpack panels use the same wooden board as the game's crafting panel. Off: the mod's own worn wood (backpack_panel.png).");
            InventoryDurabilityHeight = Config.Bind("10. Inventory", "DurabilityHeight", 0.4f, "Backpack: height of the durability bars compared with the game's; they sit on the bottom edge of their slot.");
            // DurabilityColors, QualityStars and QualityStarSize go in "9. Hotbar", although their
            // descriptions cover the backpack as well.
            DurabilityColors         = Config.Bind("9. Hotbar", "DurabilityColors", true, "Durability bars (toolbar and backpack) by condition: green 100-75%, yellow 74-50%, orange 49-25%, red below.");
            QualityStars             = Config.Bind("9. Hotbar", "QualityStars", true, "Item quality (upgrade level) as gold stars instead of a number, on the toolbar and in the backpack.");
            QualityStarSize          = Config.Bind("9. Hotbar", "QualityStarSize", 11f, "Size of each quality star.");
            InventoryAmountSize      = Config.Bind("10. Inventory", "AmountSize", 15f, "Backpack: height of the stack counts (12/50) drawn in the mod's font. 0 keeps the game's text.");
            InventorySquareSlots     = Config.Bind("10. Inventory", "SquareSlots", true, "Backpack: square corners on the slots and on the equipped highlight, which also gets the hotbar's gold fade and yellow outline.");
            InventoryHideFilledBacks = Config.Bind("10. Inventory", "HideFilledSlotBacks", true, "Backpack: a slot holding an item loses its dark square, so the item sits on the wood. Empty slots keep it.");
            RowHoverColor            = Config.Bind("10. Inventory", "RowHoverColor", new Color(0f, 0f, 0f, 0.3f), "The bar under the crafting or skills row the mouse is on (the same for both lists).");
            // The default is white. The Migrate right after it moves a file still on the old
            // translucent black to white.
            EmptySlotBorder          = Config.Bind("10. Inventory", "EmptySlotBorder", Color.white, "With HideEmptySlotBacks on: tint of the carved edge round an empty slot (white = as drawn, alpha 0 = none).");
            Migrate(EmptySlotBorder, new Color(0f, 0f, 0f, 0.45f));
            TooltipValuesRight       = Config.Bind("10. Inventory", "TooltipValuesRight", true, "Tooltip rows: values right aligned on one edge (off: they start on one edge).");
            HoverTipsGameBox         = Config.Bind("10. Inventory", "HoverTipsSameBox", true, "Food, status, health and map hover tips (backpack open) use the same tooltip box as items.");
            SlotBorderStyle          = Config.Bind("10. Inventory", "SlotBorderStyle", SlotEdge.Shadow,
                "The edge on every slot: Bronze (thin rim like the tooltips), Corners (bronze corner brackets with rivets), Shadow (soft sunken edge, no line), Carved (dark top, light bottom).");
            Migrate(SlotBorderStyle, SlotEdge.Carved); // was the default, now replaced by Shadow
            ArmourSilhouettes        = Config.Bind("10. Inventory", "ArmourSilhouettes", true, "Empty armour slots show a dark outline of the piece that goes there instead of its name.");
            SilhouetteColor          = Config.Bind("10. Inventory", "SilhouetteColor", new Color(0f, 0f, 0f, 0.38f), "Colour of those outlines (black at low alpha reads as a shadow on the wood).");
            EmptySlotShade           = Config.Bind("10. Inventory", "EmptySlotShade", 0.25f, new ConfigDescription("With HideEmptySlotBacks on: how dark the faint box on an empty slot is (0 = none).", new AcceptableValueRange<float>(0f, 0.6f)));
            // Two old defaults, 0.10 and 0.17, are checked one after the other; either becomes
            // 0.25, and the second check then sees 0.25 and does nothing.
            Migrate(EmptySlotShade, 0.10f);
            Migrate(EmptySlotShade, 0.17f);
            InventoryHideEmptyBacks  = Config.Bind("10. Inventory", "HideEmptySlotBacks", true, "Backpack and armour slots: empty slots lose their dark square too (armour slots keep their faint name).");
            // Bound in "9. Hotbar" among the inventory entries.
            SelectedColor            = Config.Bind("9. Hotbar", "SelectedColor", new Color(0.93f, 0.76f, 0.33f, 0.95f), "Highlight on the slot you have selected. Gold by default, in place of Valheim's blue.");

            // 8. Minimap
            MoveMinimap  = Config.Bind("8. Minimap", "MoveToBottomRight", true, "Move the small minimap to the bottom-right corner, above the key hints.");
            MinimapField = Config.Bind("8. Minimap", "MinimapField", "m_smallRoot", "Minimap field holding the small map. Edit if a game update renames it.");
            RoundMinimap      = Config.Bind("8. Minimap", "RoundMap", true, "Clip the small minimap to a circle with a bronze rim.");
            MapRimColor       = Config.Bind("8. Minimap", "RimColor", new Color(0.33f, 0.27f, 0.18f, 1f), "Metal of the thin rim and rivets around the map. The health bar's aged bronze by default; it gets the same verdigris and pitting.");
            BiomeFont          = Config.Bind("8. Minimap", "BiomeFont", true, "Draw the biome name in the mod's font, centred on top of the map.");
            WindMarker         = Config.Bind("8. Minimap", "WindMarker", true, "Move the wind marker up above the biome name and draw it as a bronze arrow.");
            WindSize           = Config.Bind("8. Minimap", "WindSize", 30f, "Size of the wind marker.");
            WindRaise          = Config.Bind("8. Minimap", "WindRaise", 6f, "Gap between the top of the biome name and the wind marker.");
            BiomeSize          = Config.Bind("8. Minimap", "BiomeSize", 19f, "Height of the biome name.");

            // 7. Health and food
            StatusChipsOn      = Config.Bind("7. Health and food", "StatusChips", true, "Show status effects as round chips with a draining timer ring, in a row under the stamina and eitr rings, instead of the game's list in the corner.");
            StatusChipsY       = Config.Bind("7. Health and food", "StatusChipsY", 0f, "Move the row of status chips up (positive) or down (negative).");
            StatusChipSize     = Config.Bind("7. Health and food", "StatusChipSize", 30.24f, "Diameter of each status chip.");
            ActionChip         = Config.Bind("7. Health and food", "ActionChip", true, "Equipping, eating and other timed actions show as a status chip with a filling ring and the action's name under it, instead of the game's bar.");
            StatusRingColor    = Config.Bind("7. Health and food", "StatusRingColor", new Color(1f, 1f, 1f, 0.95f), "Colour of the timer ring around each status chip.");

            // Stored under the key SplitPanels; RowGap and StatsGap follow it.
            InventorySplit     = Config.Bind("10. Inventory", "SplitPanels", true, "Backpack screen: put the hotbar row (slots 1-8) in its own panel, the rest of the backpack in a panel under it, and armour and weight in a third panel to the right.");
            InventoryRowGap    = Config.Bind("10. Inventory", "RowGap", 14f, "Space between the hotbar row panel and the backpack panel.");
            InventoryStatsGap  = Config.Bind("10. Inventory", "StatsGap", 10f, "Space between the backpack panels and the armour and weight panel.");
            InventoryNumberFont = Config.Bind("10. Inventory", "NumberFont", true, "Draw the 1-8 slot numbers in the backpack in the mod's Viking font.");
            InventoryNumberSize = Config.Bind("10. Inventory", "NumberSize", 20f, "Height of the 1-8 slot numbers in the backpack.");
            InventoryLogTree     = Config.Bind("10. Inventory", "LogPanelTree", true, "Write the backpack panel's layout to the log once, the first time it opens. Helps fix the split panels after a game update.");
            // Starts section "11. Tooltips", which also holds the two click options below.
            HoverTips    = Config.Bind("11. Tooltips", "HoverTips", true, "While the backpack is open, hovering a status chip or a food shows its name and time left, and hovering the health bar shows current / max health.");
            HoverTipSize  = Config.Bind("11. Tooltips", "TextSize", 19f, "Height of the tooltip text.");
            HotbarClickUses = Config.Bind("11. Tooltips", "HotbarClickEquips", true, "While the backpack is open, clicking a toolbar slot uses it, the same as pressing its number key (equips a weapon or tool, eats food).");
            MapClickOpens = Config.Bind("11. Tooltips", "MapClickOpens", true, "While the backpack is open, clicking the minimap closes the backpack and opens the large map.");
            // Held to 0..1. The migration block moves a file still on 0.45 to 0.
            FoodRingGlow      = Config.Bind("7. Health and food", "TimerRingGlow", 0f, new ConfigDescription("Strength of the soft glow around each food timer ring, in the ring's own colour. 0 turns it off.", new AcceptableValueRange<float>(0, 1)));
            HideCornerIcons   = Config.Bind("7. Health and food", "HideCornerIcons", true, "Hide the game's small health knot and food fork icons, which sat beside its own bars.");
            EvenSegments      = Config.Bind("7. Health and food", "EvenSegments", true, "Vial: every TickInterval hp (25) of the bar is as long as the flask is wide, so the steps all read the same and the bar grows with max health.");
            WindOnRim          = Config.Bind("8. Minimap", "WindOnRim", true, "Sit the wind marker on the top middle of the map's rim, in white.");
            BiomeAtBottom      = Config.Bind("8. Minimap", "BiomeAtBottom", true, "Put the biome name on a bronze plate on the bottom of the round map, with the wind marker taking its old place above the map.");
            BiomeRaise         = Config.Bind("8. Minimap", "BiomeRaise", 8f, "Gap between the top of the map's rim and the bottom of the biome name.");
            // The -1 default again defers to BottomMargin through Edge when this entry is passed
            // to it.
            MinimapMargin = Config.Bind("8. Minimap", "MapMargin", -1f, "Gap between the minimap and the right edge, at 1080p. -1 keeps it equal to BottomMargin so every edge has the same gap.");

            // 6. Style
            Style        = Config.Bind("6. Style", "Style", FrameStyle.Bronze, "Bronze: bronze band, riveted diamond caps. Iron: blackened iron, round shield-boss caps. Gold: gold with a braided rope pattern and axe-blade caps. Bone: carved bone with rune-stone caps. Plain: flat rings.");
            FrameWidth   = Config.Bind("6. Style", "FrameWidth", 3f, "Width of the frame around each ring.");
            Grit         = Config.Bind("6. Style", "Grit", true, "Grainy grime texture over the rings for a dark, worn look.");
            Shine        = Config.Bind("6. Style", "Shine", true, "A glint of light sweeps across polished frames now and then.");
            ShineInterval = Config.Bind("6. Style", "ShineInterval", 6f, "Seconds between glints.");

            // Z. Debug
            DebugTiming  = Config.Bind("Z. Debug", "LogTiming", false, "Log how many milliseconds per frame the mod spends, every 5 seconds, to the BepInEx log. For finding FPS problems.");
            FpsTest = Config.Bind("Z. Debug", "FpsTest", false, "Self-running FPS test: turns the mod's features off one step at a time, 6 seconds per step, and logs the FPS of each step. The HUD visibly changes while this runs. Leave off for normal play.");
            // Defaults to KeyCode.None. The migration block moves a file still on F11 to None, so
            // the key stays unbound until a player picks one.
            SkinReloadKey = Config.Bind("A. Your own textures", "ReloadKey", KeyCode.None, "Press in game to re-read the PNGs in the textures folder next to the mod, so you can paint and see the result without restarting.");
            // Awake reads this once and resets it to false further down.
            WriteTemplates = Config.Bind("A. Your own textures", "WriteTemplates", false, "Set to true to write fresh template PNGs of every piece into textures/templates on the next launch. Painted files in the textures folder itself are left alone. Switches itself back off.");
            BuiltInArt = Config.Bind("A. Your own textures", "BuiltInArt", true, "Use the painted pieces built into the DLL (health bar fill, health plate, wind arrow). Off: the mod draws them itself. A PNG in the textures folder overrides either.");
            SkinFrameBorder = Config.Bind("A. Your own textures", "FrameBorder", 10f, "For healthbar_frame.png: how many pixels at each edge of the image are the frame and must not stretch.");
            LogHudTree   = Config.Bind("Z. Debug", "LogHudTree", false, "Write the game's minimap object tree and the bottom-left HUD contents to the log once, for debugging the mod.");
            FpsTestKey   = Config.Bind("Z. Debug", "FpsTestKey", KeyCode.None, "Press this key in game to start or stop the FPS test, with no config editing. Set to None to disable the key.");

            // Every call below runs after all binds and stands alone. It fires only while the
            // stored value equals that one old default and the declared default differs, and
            // afterwards the value equals the declared default, so later calls for the same entry
            // do nothing. Example: a file holding OffsetY -312 passes the -324 check untouched,
            // becomes -250 at the -312 check, and the -322, -275 and -287 checks then leave it. A
            // call whose old value equals the current default never fires.
            Migrate(FoodIconScale, 1.45f);
            Migrate(FoodSpacing, 58f);
            Migrate(OffsetY, -324f);
            Migrate(ArcDegrees, 100f);
            // ArcDegrees has two earlier defaults; a file on either one becomes the declared 105.
            Migrate(ArcDegrees, 150f);
            Migrate(TickColor, new Color(0f, 0f, 0f, 0.28f));
            Migrate(HotbarUnselectedScale, 0.98f);
            Migrate(MapRimColor, new Color(0.85f, 0.70f, 0.37f, 1f));
            // HealthDisplay here, and KeyCode further down, go through the generic enum overload,
            // which compares exactly.
            Migrate(HealthMode, HealthDisplay.Bar);
            Migrate(HotbarGap, 8f);
            Migrate(HotbarWood, true);
            Migrate(HotbarNumberSize, 16f);
            Migrate(FoodIconScale, 1.334f);
            Migrate(OffsetY, -312f);
            Migrate(OffsetY, -322f);
            Migrate(BiomeSize, 24f);
            Migrate(StatusChipSize, 28f);
            Migrate(BiomeSize, 22f);
            Migrate(BiomeSize, 21f);
            Migrate(InventoryAmountSize, 17f);
            Migrate(EquipSlotSize, 46f);
            // SkillFontSmaller is checked against four old values across this block: 4, 8, 12 and
            // 10.
            Migrate(SkillFontSmaller, 4f);
            Migrate(SkillBarScale, 0.5f);
            Migrate(SkillRowScale, 0.75f);
            Migrate(BackpackTooltipShrink, 2f);
            // TabLabelSize has four old values (14, 20, 18 and 17), each moved to 16.
            Migrate(TabLabelSize, 14f);
            Migrate(SkillFontSmaller, 8f);
            Migrate(SkillRowScale, 0.65f);
            Migrate(Gap, 22f);
            Migrate(Gap, 11f);
            // StaminaThickness has a second old value checked further down; both lead to
            // 1.2451172.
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
            // Radius moves from the old 70 to 105, the same change its Bind line notes.
            Migrate(Radius, 70f);
            Migrate(OffsetY, -287f);
            Migrate(MaxArcDegrees, 190f);
            Migrate(StatDiscSize, 58f);
            Migrate(SkillFontSmaller, 12f);
            Migrate(SkillFontSmaller, 10f);
            Migrate(SkillRowScale, 0.8f);
            Migrate(TabLabelSize, 20f);
            Migrate(TabLabelSize, 18f);
            Migrate(TabLabelSize, 17f);
            Migrate(PvpByName, true);
            Migrate(CraftRowScale, 0.75f);
            Migrate(ViewerWidth, 150f);
            // Both debug keys move from their old function-key defaults to None, so an untouched
            // file no longer binds either key.
            Migrate(SkinReloadKey, KeyCode.F11);
            Migrate(FpsTestKey, KeyCode.F10);
            // Runs after every Bind, because it only walks entries already registered in Config;
            // an entry bound later would stay visible. The migrations above write values, not
            // descriptions, so their order against this call does not matter.
            HideFromSettingsMenu();

            // With no argument, PatchAll applies the patch classes of this assembly. Patching
            // comes after every Bind, so a patched method that reads these static entries finds
            // them set.
            new Harmony(GUID).PatchAll();

            // Writes the templates once, then switches the setting back off.
            bool write = WriteTemplates.Value;
            // Only a true value is rewritten. A false setting is left as it is in the file.
            if (write) WriteTemplates.Value = false;
            // Called on every launch with the captured flag, whether it is true or false.
            Skin.WriteTemplates(write);

            // Written only after every step above has finished, so it marks a completed Awake.
            Log.LogInfo(NAME + " " + VERSION + " loaded");
        }
    }
}
