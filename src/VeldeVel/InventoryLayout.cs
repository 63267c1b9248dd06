/*
 * Rearranges the player inventory panel on each call to Apply while the menu is visible. Apply
 * binds the reflected fields once and resets the cached state when the InventoryGui instance
 * changes. It can force the opening animation to its end, restyle the chest panel, and then hand
 * over to Run. Run collects the player grid's slot transforms, pushes every row after the first
 * down, and builds backdrops behind the hotbar row, the backpack, the stat block and the optional
 * character sheet and pages. The same pass styles each slot and caches the components it finds per
 * instance id. Most changes are remembered, so Restore can hand back alphas, raycast flags, masks,
 * positions and tabs when splitting is switched off or a pass throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    /// <summary>
    /// Draws the player panel as two panels: the hotbar row on its own and the backpack below it,
    /// with the armour and weight readouts, the equipment slots or the character sheet beside them,
    /// and the chest panel restyled to match. It is cosmetic only: nothing about items, equipment,
    /// dragging or tooltips moves.
    /// </summary>
    internal static class InventoryLayout
    {
        /// <summary>
        /// Reflected fields of InventoryGui and InventoryGrid, filled once by Bind. _fGo is looked
        /// up later in Collect, from the type of the first m_elements item that is not a Component.
        /// </summary>
        static FieldInfo _fPlayer, _fArmor, _fWeight, _fWidth, _fElements, _fGo;
        /// <summary>m_width is read on every pass. A compiled accessor reads it without reflection,
        /// and the reflection path stays if that cannot be built.</summary>
        static AccessTools.FieldRef<InventoryGrid, int> _widthRef;
        /// <summary>
        /// Set after the first attempt to build _widthRef, so a failed build is not tried again on
        /// every pass.
        /// </summary>
        static bool _widthRefLooked;
        /// <summary>
        /// Set on the first Bind call whether or not the lookups succeed; later calls only report
        /// whether both required fields were found.
        /// </summary>
        static bool _bound;
        /// <summary>
        /// The InventoryGui the cached state belongs to; a different instance makes Apply call
        /// Reset.
        /// </summary>
        static InventoryGui _gui;
        /// <summary>
        /// The player panel (InventoryGui.m_player). Every panel-unit rect in this class is
        /// measured in its local space, and the created RH_ objects are parented to it. Null stops
        /// all layout work.
        /// </summary>
        static RectTransform _panel;
        /// <summary>
        /// The backdrop image Look picked as the panel's own background; it is only read for the
        /// log dump.
        /// </summary>
        static Image _style;
        /// <summary>
        /// _looked stops Look from running twice for one InventoryGui; _logged is never reset, so
        /// the layout dump is written once per session.
        /// </summary>
        static bool _looked, _logged;
        /// <summary>
        /// The created backdrops: the hotbar row (which also serves as the single combined panel),
        /// the backpack, the stat block and the party page.
        /// </summary>
        static Image _top, _bottom, _stats, _party;
        /// <summary>
        /// First entry of m_elements, or first child of the grid root, when the slots were last
        /// collected; together with _count it tells Collect whether the grid was rebuilt.
        /// </summary>
        static object _firstElem;
        /// <summary>
        /// Columns in the player grid, read on each Collect; slots 0 to _width - 1 form the hotbar
        /// row.
        /// </summary>
        static int _width;
        /// <summary>
        /// Backdrop images hidden while the rows are split, mapped to their colour at first sight
        /// so Restore can put it back exactly.
        /// </summary>
        static readonly Dictionary<Image, Color> Faded = new Dictionary<Image, Color>();
        /// <summary>
        /// How far the backpack rows are currently pushed down from the game's position, in panel
        /// units. Shift moves only by the difference, so repeated calls do not add up.
        /// </summary>
        static float _shift;
        /// <summary>
        /// Vertical gap between the first and second row as the game placed them, measured when the
        /// slot set changes.
        /// </summary>
        static float _gap0;
        /// <summary>
        /// Margins from the slot rows to the game's backdrop edges, measured by Look and clamped to
        /// 4..40; they stay at 10 until Look finds a backdrop.
        /// </summary>
        static float _padL = 10f, _padR = 10f, _padT = 10f, _padB = 10f;
        /// <summary>
        /// The game's armour and weight tabs and their local positions before anything moved them,
        /// used by Restore.
        /// </summary>
        static RectTransform _armorTab, _weightTab;
        static Vector3 _armorHome, _weightHome;
        /// <summary>
        /// -1 makes the first Collect treat the slot set as changed.
        /// </summary>
        static int _count = -1;
        /// <summary>
        /// Unscaled time before which Run skips layout; Apply zeroes it when the menu opens.
        /// </summary>
        static float _nextRun;
        /// <summary>
        /// Visibility on the previous Apply, to catch the pass on which the menu opens.
        /// </summary>
        static bool _wasOpen;
        /// <summary>
        /// The player grid's slot transforms in grid order, row by row. Index i is column i %
        /// _width and row i / _width, which DurColour relies on when reading items.
        /// </summary>
        static readonly List<RectTransform> Elems = new List<RectTransform>();
        /// <summary>
        /// Our hotbar digits, keyed by the slot's instance id.
        /// </summary>
        static readonly Dictionary<int, DigitText> Numbers = new Dictionary<int, DigitText>();
        static readonly List<Graphic> Bindings = new List<Graphic>();
        /// <summary>
        /// Scratch buffer for GetWorldCorners, shared by most methods. Index 0 is bottom-left, 1
        /// top-left and 2 top-right, and the contents are only valid right after the call that
        /// filled them.
        /// </summary>
        static readonly Vector3[] C = new Vector3[4];
        /// <summary>
        /// Log lines collected while picking backdrops and wood, written by Dump.
        /// </summary>
        static readonly List<string> Picks = new List<string>();
        /// <summary>
        /// Masks between the grid and the panel, switched off while split; ClipGraphics holds those
        /// masks' graphics that were not meant to show.
        /// </summary>
        static readonly List<Behaviour> Clips = new List<Behaviour>();
        static readonly List<Graphic> ClipGraphics = new List<Graphic>();
        /// <summary>
        /// RH_ContainerPanel, our backdrop under the chest panel.
        /// </summary>
        static Image _contPanel;
        /// <summary>
        /// Chest images faded to alpha 0, mapped to their original alpha for UndressContainer.
        /// </summary>
        static readonly Dictionary<Image, float> ContFaded = new Dictionary<Image, float>();
        /// <summary>
        /// _contErr and _contLogged limit the chest warning and the chest tree log to once;
        /// _contScaled tells whether _contScale0 holds the chest's original scale.
        /// </summary>
        static bool _contErr, _contLogged, _contScaled;
        /// <summary>
        /// _contMoved is the total local offset added to the chest's children, so it can be taken
        /// off again.
        /// </summary>
        static Vector3 _contScale0, _contMoved;
        /// <summary>
        /// Unscaled time before which the chest layout is not worked out again.
        /// </summary>
        static float _contNext;
        /// <summary>
        /// The chest panel and its slot count at the last layout; a change in either forces a new
        /// one.
        /// </summary>
        static RectTransform _contLast;
        /// <summary>
        /// Set once the chest layout has run with slots present; cleared whenever the chest is
        /// hidden or off.
        /// </summary>
        static bool _contPanelUp;
        static int _contKids = -1;
        /// <summary>When the menu was last opened, in unscaled seconds.</summary>
        static float _openedAt = -10f;
        /// <summary>
        /// Chest parts read from InventoryGui by name; their rects widen the fallback chest area.
        /// </summary>
        static readonly string[] ContParts = { "m_containerName", "m_containerWeight", "m_takeAllButton", "m_stackAllButton" };
        /// <summary>
        /// Reused buffers, so the chest pass allocates no new lists.
        /// </summary>
        static readonly List<InventoryElement> ContEls = new List<InventoryElement>();
        static readonly List<Image> ContImgs = new List<Image>();
        /// <summary>
        /// ContClip's cache key (grid and grid root) and its result, which may be null.
        /// </summary>
        static InventoryGrid _clipFor;
        static RectTransform _clipRoot, _clip;
        /// <summary>
        /// Align's cache: the last enum type and name parsed, and the parsed value.
        /// </summary>
        static Type _alignType;
        static string _alignHow;
        static object _alignVal;
        /// <summary>
        /// The opening animator and its methods, looked up by reflection once per InventoryGui.
        /// </summary>
        static Component _anim;
        static MethodInfo _animUpdate, _animState, _animNext, _animInTrans, _animPlay, _animLayers;
        static PropertyInfo _stateHash, _stateTime;
        /// <summary>
        /// Passes left on which the opening animation is forced to its end.
        /// </summary>
        static int _skipFrames;
        /// <summary>
        /// Our digit texts for the game's armour and weight values, used when no disc shows them.
        /// </summary>
        static DigitText _armorText, _weightText;
        /// <summary>
        /// The text property, resolved from the first stat graphic's type and reused for every
        /// later graphic.
        /// </summary>
        static PropertyInfo _statProp;
        static Disc _armorDisc, _weightDisc;
        /// <summary>
        /// Reflected InventoryElement fields, plus _barOrig, the m_originalColor field of the
        /// durability bar component.
        /// </summary>
        static FieldInfo _fIcon, _fEquiped, _fDurability, _fQuality, _barOrig, _fAmount;
        /// <summary>
        /// Reflected text properties: _textProp for the stack label text; the _am ones for the game
        /// label's font settings.
        /// </summary>
        static PropertyInfo _textProp, _amSize, _amAlign, _amAuto, _amMargin;
        /// <summary>
        /// How far the game's own children are moved down to make room above the hotbar.
        /// </summary>
        static float _roomShift;
        static RectTransform _cont;
        /// <summary>
        /// How far the game's own children are slid sideways to centre the backpack.
        /// </summary>
        static float _hShift;
        static bool _partyErr;
        static Image _statsBoard;
        static bool _binErr;
        /// <summary>
        /// The crafting page rect kept once the opening has settled; _haveRest says whether one was
        /// kept.
        /// </summary>
        static Rect _restCraft;
        static bool _haveRest;
        /// <summary>
        /// The crafting board's wood art image, and the board it was found for.
        /// </summary>
        static Image _craftArt;
        static RectTransform _craftArtFor;
        /// <summary>
        /// The gap the rows get in one-panel mode, where only the divider stands between them.
        /// </summary>
        const float OneGap = 20f;
        /// <summary>
        /// The two lines of the divider between the rows in one-panel mode.
        /// </summary>
        static Image _divDark, _divLight;
        /// <summary>
        /// The game's wood image found on the crafting board, and whether that search has run.
        /// </summary>
        static Image _gameWood;
        static bool _woodLooked;
        /// <summary>
        /// Stripped stat texts keyed by raw text; it is emptied once it passes 256 entries.
        /// </summary>
        static readonly Dictionary<string, string> PlainTexts = new Dictionary<string, string>();

        // Slots below the rearranged grids are set back inactive on every pass, so they are remembered
        // rather than found again on every frame.
        static readonly List<RectTransform> Below = new List<RectTransform>();

        /// <summary>What each slot's back was worth before the fade, so repeated passes fade towards the
        /// right value instead of fading a faded value again.</summary>
        static readonly Dictionary<Image, float> BackAlpha = new Dictionary<Image, float>();

        // Per-slot caches, reset wherever the slot set is re-collected.
        static bool _elemCacheStale = true;
        /// <summary>
        /// Per-slot caches parallel to Elems, index for index. ElemBindT and ElemBindG hold the
        /// binding label only for hotbar slots and null for the rest.
        /// </summary>
        static readonly List<InventoryElement> ElemIEs = new List<InventoryElement>();
        static readonly List<Image> ElemBacks = new List<Image>();
        static readonly List<Transform> ElemBindT = new List<Transform>();
        static readonly List<Graphic> ElemBindG = new List<Graphic>();

        /// <summary>
        /// Durability fill graphics, keyed by the bar object's instance id.
        /// </summary>
        static readonly Dictionary<int, Graphic[]> DurFills = new Dictionary<int, Graphic[]>();
        /// <summary>
        /// The colour last written into each bar's m_originalColor, by bar id.
        /// </summary>
        static readonly Dictionary<int, Color> BarOrigSet = new Dictionary<int, Color>();
        /// <summary>
        /// Each bar's m_originalColor before the first write, for BarRestore.
        /// </summary>
        static readonly Dictionary<GameObject, Color> BarTrue = new Dictionary<GameObject, Color>();
        /// <summary>
        /// Slot ids that have had their one-time styling.
        /// </summary>
        static readonly HashSet<int> Dressed = new HashSet<int>();
        /// <summary>
        /// Graphics of each equipped marker, reskinned once and recoloured on every pass.
        /// </summary>
        static readonly Dictionary<int, Graphic[]> EqGraphics = new Dictionary<int, Graphic[]>();
        /// <summary>
        /// Our stack-count digits, keyed by slot id.
        /// </summary>
        static readonly Dictionary<int, DigitText> Amounts = new Dictionary<int, DigitText>();
        /// <summary>
        /// Ids of game stack labels whose font settings were already set.
        /// </summary>
        static readonly HashSet<int> AmountStyled = new HashSet<int>();
        /// <summary>
        /// The slide each panel child has already received, so ShiftKids moves only by the
        /// difference.
        /// </summary>
        static readonly Dictionary<Transform, Vector2> Shifted = new Dictionary<Transform, Vector2>();
        /// <summary>
        /// Backdrops whose raycast target was switched off, so Restore can switch it on again.
        /// </summary>
        static readonly HashSet<Image> Unrayed = new HashSet<Image>();
        /// <summary>
        /// Graphics between the grid root and the panel whose raycasts were switched off.
        /// </summary>
        static readonly List<Graphic> RootRays = new List<Graphic>();
        /// <summary>
        /// Corner buffer for the crafting-board lookups, kept apart from C.
        /// </summary>
        static readonly Vector3[] CraftWc = new Vector3[4];
        /// <summary>
        /// Border passed to Skin.Load with backpack_panel; Run and Dress use the same value.
        /// </summary>
        static readonly Vector4 PanelBorder = new Vector4(28, 28, 28, 28);
        /// <summary>
        /// Each wood image's colour at first sight, which the shade multiplies.
        /// </summary>
        static readonly Dictionary<Image, Color> WoodHome = new Dictionary<Image, Color>();
        /// <summary>
        /// Unscaled time of the next ShadeWood run.
        /// </summary>
        static float _woodShadeAt = -10f;

        /// <summary>The slot a screen point falls on, or -1.</summary>
        internal static int ElementAt(Vector2 screen)
        {
            // Scans in slot order and returns the first active slot that HoverTips.Over accepts,
            // so with overlapping rects the lower index wins. Inactive slots are never hit.
            for (int i = 0; i < Elems.Count; i++)
            {
                Rect rw;
                if (Elems[i] != null && Elems[i].gameObject.activeInHierarchy && HoverTips.Over(Elems[i], screen, out rw)) return i;
            }
            return -1;
        }

        /// <summary>The grid's column count, for snapping a drop to a whole column.</summary>
        internal static int GridWidth { get { return _width; } }

        /// <summary>
        /// The lookups run only once. m_player and m_width are required; m_armor, m_weight and
        /// m_elements may be null and are checked where they are used.
        /// </summary>
        static bool Bind()
        {
            if (_bound) return _fPlayer != null && _fWidth != null;
            _bound = true;
            _fPlayer = InventoryReflection.Gui("m_player");
            _fArmor = InventoryReflection.Gui("m_armor");
            _fWeight = InventoryReflection.Gui("m_weight");
            _fWidth = AccessTools.Field(typeof(InventoryGrid), "m_width");
            _fElements = AccessTools.Field(typeof(InventoryGrid), "m_elements");
            if (_fPlayer == null || _fWidth == null)
                VeldeVelPlugin.Log.LogWarning("Backpack panels: InventoryGui.m_player or InventoryGrid.m_width not found; the backpack stays as it is.");
            return _fPlayer != null && _fWidth != null;
        }

        /// <summary>
        /// Finds the nearest mask or scroll viewport that clips the chest grid, walking up towards
        /// the grid's own transform. The result is cached per grid and grid root, a null result
        /// included.
        /// </summary>
        static RectTransform ContClip(InventoryGrid grid)
        {
            if (grid == _clipFor && grid.m_gridRoot == _clipRoot) return _clip;
            _clipFor = grid;
            _clipRoot = grid.m_gridRoot;
            _clip = null;
            Transform hi = grid.transform;
            // The walk starts at the root's parent only when the root lies strictly below the
            // grid; otherwise it starts at the grid and stops after that one step.
            Transform start = (grid.m_gridRoot.parent != null && grid.m_gridRoot.IsChildOf(hi) && grid.m_gridRoot != hi) ? grid.m_gridRoot.parent : hi;
            for (Transform t = start; t != null; t = t.parent)
            {
                RectTransform rt = t as RectTransform;
                if (!ReferenceEquals(rt, null))
                {
                    if (t.GetComponent<RectMask2D>() != null || t.GetComponent<Mask>() != null) { _clip = rt; break; }
                    ScrollRect sr = t.GetComponent<ScrollRect>();
                    // A ScrollRect clips through its viewport when it has one, else through its
                    // own rect.
                    if (sr != null) { _clip = sr.viewport != null ? sr.viewport : rt; break; }
                }
                if (t == hi) break;
            }
            return _clip;
        }

        /// <summary>Puts the chest's slots, its name and weight and its two buttons under the player's
        /// panels at the player's slot size, on a wood panel of their own.</summary>
        static void DressContainer(InventoryGui gui)
        {
            // The chest panel is read by reflection on each pass. When it is missing or inactive,
            // or the option is off, our backdrop is hidden; only switching the option off also
            // undoes the chest's scale, moves and fades.
            RectTransform cont = InventoryReflection.Gui("m_container")?.GetValue(gui) as RectTransform;
            if (!VeldeVelPlugin.ChestPanel.Value || cont == null || !cont.gameObject.activeInHierarchy)
            {
                _contPanelUp = false;
                if (_contPanel != null) Tx.Active(_contPanel.gameObject, false);
                if (!VeldeVelPlugin.ChestPanel.Value && cont != null) UndressContainer(cont);
                return;
            }
            InventoryGrid grid = InventoryReflection.Gui("m_containerGrid")?.GetValue(gui) as InventoryGrid;
            if (grid == null || grid.m_gridRoot == null) return;
            // Once the panel is up, work is skipped for 0.1 s at a time unless the chest, or its
            // slot count, changed. In the first half second after opening it is redone on every
            // pass.
            if (_contPanelUp && cont == _contLast && Time.unscaledTime - _openedAt >= 0.5f
                && Time.unscaledTime < _contNext && grid.m_gridRoot.childCount == _contKids) return;
            _contNext = Time.unscaledTime + 0.1f;
            _contLast = cont;
            _contKids = grid.m_gridRoot.childCount;
            List<InventoryElement> els = ContEls;
            // With includeInactive false the list is refilled with active slots only.
            grid.m_gridRoot.GetComponentsInChildren<InventoryElement>(false, els);
            // No active slots: nothing moves, and _contPanelUp keeps its previous value.
            if (els.Count == 0) return;
            _contPanelUp = true;
            if (!_contLogged && VeldeVelPlugin.InventoryLogTree.Value)
            {
                _contLogged = true;
                StringBuilder sb = new StringBuilder("VeldeVel chest panel layout:\n");
                Walk(sb, cont, 0, grid.m_gridRoot);
                VeldeVelPlugin.Log.LogInfo(sb.ToString());
            }

            // World-space bounds of the active chest slots, grown by Add. Starting from MaxValue
            // and MinValue lets the first rect set them outright.
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            // Grows the running bounds by one active rect, using its bottom-left and top-right
            // corners.
            void Add(RectTransform part)
            {
                if (part == null || !part.gameObject.activeInHierarchy) return;
                part.GetWorldCorners(C);
                x0 = Mathf.Min(x0, C[0].x);
                y0 = Mathf.Min(y0, C[0].y);
                x1 = Mathf.Max(x1, C[2].x);
                y1 = Mathf.Max(y1, C[2].y);
            }
            foreach (InventoryElement slot in els) Add((RectTransform)slot.transform);
            // The slot bounds are cut to the clipping viewport, so a scrolled chest is measured by
            // what shows rather than by every slot.
            RectTransform clip = ContClip(grid);
            if (clip != null)
            {
                clip.GetWorldCorners(C);
                x0 = Mathf.Max(x0, C[0].x);
                y0 = Mathf.Max(y0, C[0].y);
                x1 = Mathf.Min(x1, C[2].x);
                y1 = Mathf.Min(y1, C[2].y);
            }
            // slots keeps only the slot area. The name, weight and buttons are added after it and
            // only widen x0..y1, which the fallback area uses.
            Rect slots = Rect.MinMaxRect(x0, y0, x1, y1);
            foreach (string partName in ContParts)
                Add((InventoryReflection.Gui(partName)?.GetValue(gui) as Component)?.transform as RectTransform);

            // Pads and gaps are multiplied by the chest's world scale, so they measure the same on
            // screen at any scale; a zero or negative scale counts as 1.
            float scale = cont.lossyScale.x > 0f ? cont.lossyScale.x : 1f;
            float pad = 14f * scale;
            // The chest hangs under the backpack panel when that is shown, else under the
            // hotbar-row panel, which is the single panel in one-panel mode.
            Image back = _bottom != null && _bottom.gameObject.activeInHierarchy ? _bottom : _top;
            Rect area;
            if (back != null)
            {
                // The chest's slots are scaled to the player's slot size and centred under the backpack.
                float left = float.MaxValue, right = float.MinValue, slotW = 0f;
                // The player's slot row edges and slot width, with the width taken from the first
                // active slot.
                foreach (RectTransform pel in Elems)
                {
                    if (pel == null || !pel.gameObject.activeInHierarchy) continue;
                    pel.GetWorldCorners(C);
                    left = Mathf.Min(left, C[0].x);
                    right = Mathf.Max(right, C[2].x);
                    if (slotW <= 0f) slotW = C[2].x - C[0].x;
                }
                ((RectTransform)els[0].transform).GetWorldCorners(C);
                float chestW = C[2].x - C[0].x;
                if (slotW > 0f && chestW > 0f)
                {
                    if (!_contScaled)
                    {
                        _contScaled = true;
                        _contScale0 = cont.localScale;
                    }
                    // now is the chest's current scale as a multiple of its original; chestW / now
                    // is the slot width at the original scale. Example: player slots 70 wide and a
                    // chest slot 50 wide at factor 1 give want 1.4. After that rescale chestW is
                    // 70 and now 1.4, so want stays 1.4 and nothing changes again.
                    float now = cont.localScale.x / Mathf.Max(0.0001f, _contScale0.x);
                    // The factor is held between 0.5 and 1.6 whatever the sizes.
                    float want = Mathf.Clamp(slotW / (chestW / Mathf.Max(0.0001f, now)), 0.5f, 1.6f);
                    if (Mathf.Abs(want - now) > 0.005f)
                    {
                        cont.localScale = _contScale0 * want;
                        // After a rescale every corner measured so far is stale, so the pass ends
                        // and the positions are worked out on a later pass from the new scale.
                        return;
                    }
                }
                back.rectTransform.GetWorldCorners(C);
                float backL = C[0].x, backR = C[2].x, backB = C[0].y;
                // No active player slot was found, so the row spans the backdrop less its pad.
                if (left == float.MaxValue)
                {
                    left = backL + pad;
                    right = backR - pad;
                }
                float rowGap = VeldeVelPlugin.InventoryRowGap.Value * scale;
                RectTransform takeAll = Field<RectTransform>(gui, "m_takeAllButton");
                RectTransform stackAll = Field<RectTransform>(gui, "m_stackAllButton");
                float btnH = 0f;
                // The taller of the two active buttons sets the header row's height; with neither
                // active, 30 scaled units are used.
                for (int b = 0; b < 2; b++)
                {
                    RectTransform btn = b == 0 ? takeAll : stackAll;
                    if (btn != null && btn.gameObject.activeInHierarchy)
                    {
                        btn.GetWorldCorners(C);
                        btnH = Mathf.Max(btnH, C[2].y - C[0].y);
                    }
                }
                if (btnH <= 0f) btnH = 30f * scale;
                float btnGap = 8f * scale;
                // topY is the chest area's top, one row gap below the player backdrop. The header
                // row of buttons, name and weight sits under it, then a button gap, then the
                // slots.
                float topY = backB - rowGap;
                float rowY = topY - pad - btnH * 0.5f;
                // slotsX centres the slot block between the player row's edges. Example: left 100,
                // right 700 and slots 400 wide give slotsX 200, so the block spans 200..600.
                float slotsX = (left + right - slots.width) * 0.5f;
                Vector3 move = new Vector3(slotsX - slots.xMin, topY - pad - btnH - btnGap - slots.yMax, 0f);
                // Moves under half a world unit (0.25 squared) are ignored, which keeps the panel
                // from creeping by tiny amounts on each pass.
                if (move.sqrMagnitude > 0.25f)
                {
                    for (int k = 0; k < cont.childCount; k++)
                    {
                        Transform child = cont.GetChild(k);
                        // Our own RH_ children are skipped. The move is added to _contMoved in the
                        // chest's local space, so UndressContainer can take it off again.
                        if (!child.name.StartsWith("RH_")) child.position += move;
                    }
                    _contMoved += cont.InverseTransformVector(move);
                    slots = new Rect(slots.x + move.x, slots.y + move.y, slots.width, slots.height);
                }
                // rowL and rowR shrink to the buttons' inner edges, so the name and weight are
                // centred in the space between the two buttons.
                float rowL = left, rowR = right;
                if (takeAll != null && takeAll.gameObject.activeInHierarchy)
                {
                    PutAt(takeAll, left, rowY, false);
                    takeAll.GetWorldCorners(C);
                    rowL = C[2].x;
                }
                if (stackAll != null && stackAll.gameObject.activeInHierarchy)
                {
                    PutAt(stackAll, right, rowY, true);
                    stackAll.GetWorldCorners(C);
                    rowR = C[0].x;
                }
                Component nameText = Field<Component>(gui, "m_containerName");
                Component weightText = Field<Component>(gui, "m_containerWeight");
                RectTransform icon = null;
                // The weight text's parent holds its icon and board. Images with icon in their
                // name get the weight badge in white; every other image there is faded to alpha 0
                // and recorded in ContFaded.
                if (weightText != null && weightText.transform.parent != null && weightText.transform.parent != cont)
                {
                    weightText.transform.parent.GetComponentsInChildren<Image>(true, ContImgs);
                    foreach (Image wi in ContImgs)
                    {
                        if (wi.name.IndexOf("icon", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            icon = wi.rectTransform;
                            Sprite badge = Skin.Load("badge_weight", default(Vector4));
                            if (badge != null && wi.sprite != badge)
                            {
                                wi.sprite = badge;
                                wi.preserveAspect = true;
                            }
                            if (wi.color != Color.white) wi.color = Color.white;
                        }
                        else
                        {
                            if (!ContFaded.ContainsKey(wi)) ContFaded[wi] = wi.color.a;
                            if (wi.color.a > 0f) wi.color = new Color(wi.color.r, wi.color.g, wi.color.b, 0f);
                        }
                    }
                }
                if (icon != null && weightText != null)
                {
                    float fontSize = 18f;
                    try { fontSize = Convert.ToSingle(InventoryReflection.Prop(weightText.GetType(), "fontSize")?.GetValue(weightText, null) ?? 18f); }
                    catch { }
                    // The icon's side equals the weight text's font size, converted from the
                    // text's world scale to the icon's. Anchors spread over an area are first
                    // collapsed to their midpoint, so the size set is the size shown.
                    float side = fontSize * weightText.transform.lossyScale.y / Mathf.Max(0.0001f, icon.lossyScale.y);
                    if (icon.anchorMin != icon.anchorMax)
                    {
                        Vector2 mid = (icon.anchorMin + icon.anchorMax) * 0.5f;
                        icon.anchorMin = icon.anchorMax = mid;
                    }
                    Tx.Size(icon, new Vector2(side, side));
                }
                // Widths are in world units. The run is name, gap, icon, a 4-unit gap and weight,
                // and startX centres it between rowL and rowR. Example: rowL 200, rowR 600 and a
                // run of 160 give startX 320.
                float nameW = nameText != null ? TextWidth(nameText) : 0f;
                float iconW = 0f;
                if (icon != null)
                {
                    icon.GetWorldCorners(C);
                    iconW = C[2].x - C[0].x;
                }
                float weightW = weightText != null ? TextWidth(weightText) : 0f;
                float space = 12f * scale;
                float total = nameW + (weightText != null ? space + iconW + (iconW > 0f ? 4f * scale : 0f) + weightW : 0f);
                float startX = (rowL + rowR) * 0.5f - total * 0.5f;
                if (nameText != null)
                {
                    Align(nameText, "Left");
                    PutAt((RectTransform)nameText.transform, startX, rowY, false);
                }
                if (weightText != null)
                {
                    float wx = startX + nameW + space;
                    if (icon != null)
                    {
                        PutAt(icon, wx, rowY, false);
                        wx += iconW + 4f * scale;
                    }
                    Align(weightText, "Left");
                    GameText.SetColor(weightText, new Color(1f, 0.94f, 0.78f, 1f));
                    PutAt((RectTransform)weightText.transform, wx, rowY, false);
                }
                // The chest backdrop runs from the slots' bottom less pad up to topY, and is at
                // least as wide as the player backdrop above it.
                area = Rect.MinMaxRect(Mathf.Min(backL, slots.xMin - pad), slots.yMin - pad, Mathf.Max(backR, slots.xMax + pad), topY);
            }
            else
            {
                // Without a player backdrop, the area is the padded bounds of everything gathered.
                area = Rect.MinMaxRect(x0 - pad, y0 - pad, x1 + pad, y1 + pad);
            }

            ContImgs.Clear();
            // Chest images outside the grid root that contain the slot centre and cover at least
            // 90% of its width and height are treated as the game's chest backdrop and faded.
            // Button images and our own panel are left alone.
            ImagesOutside(cont, grid.m_gridRoot, ContImgs);
            foreach (Image ci in ContImgs)
            {
                if (ci == _contPanel || ci.GetComponentInParent<Button>() != null) continue;
                ci.rectTransform.GetWorldCorners(C);
                Rect cr = Rect.MinMaxRect(C[0].x, C[0].y, C[2].x, C[2].y);
                if (!cr.Contains(slots.center) || cr.width < slots.width * 0.9f || cr.height < slots.height * 0.9f) continue;
                if (!ContFaded.ContainsKey(ci)) ContFaded[ci] = ci.color.a;
                if (ci.color.a > 0f) ci.color = new Color(ci.color.r, ci.color.g, ci.color.b, 0f);
            }
            // Every faded image stops catching the cursor.
            foreach (Image fi in ContFaded.Keys)
                if (fi != null && fi.raycastTarget) fi.raycastTarget = false;
            Graphic contGraphic = cont.GetComponent<Graphic>();
            if (contGraphic != null && contGraphic != _contPanel && contGraphic.raycastTarget) contGraphic.raycastTarget = false;
            // The backdrop is made again when it was lost or moved to another parent.
            if (_contPanel == null || _contPanel.transform.parent != cont)
            {
                GameObject go = new GameObject("RH_ContainerPanel", typeof(RectTransform));
                go.transform.SetParent(cont, false);
                _contPanel = go.AddComponent<Image>();
                _contPanel.raycastTarget = true;
            }
            Tx.Active(_contPanel.gameObject, true);
            Tx.First(_contPanel.transform);
            Dress(_contPanel);
            BackpackExtras.PlaceWorld(_contPanel.rectTransform, area);

            if (_fQuality == null) _fQuality = AccessTools.Field(typeof(InventoryElement), "m_quality");
            if (_fIcon == null) _fIcon = AccessTools.Field(typeof(InventoryElement), "m_icon");
            // Slot backs follow the same rule as SlotBacks: alpha 0 when hide-empty is on, or when
            // the slot is filled and hide-filled is on, else the original alpha kept in the shared
            // BackAlpha.
            bool hideFilled = VeldeVelPlugin.InventoryHideFilledBacks.Value;
            bool hideEmpty = VeldeVelPlugin.InventoryHideEmptyBacks.Value;
            foreach (InventoryElement ie in els)
            {
                RectTransform el = (RectTransform)ie.transform;
                Amount(ie, el, el.GetInstanceID());
                QualityStars.Apply(_fQuality?.GetValue(ie) as Graphic, VeldeVelPlugin.QualityStars.Value);
                Image backImg = el.GetComponent<Image>();
                if (backImg == null) continue;
                float alpha;
                if (!BackAlpha.TryGetValue(backImg, out alpha))
                {
                    alpha = backImg.color.a;
                    BackAlpha[backImg] = alpha;
                }
                Image iconImg = _fIcon?.GetValue(ie) as Image;
                // A slot counts as filled when its icon is enabled, active and has a sprite.
                bool filled = !ReferenceEquals(iconImg, null) && iconImg.enabled && iconImg.gameObject.activeInHierarchy && iconImg.sprite != null;
                float target = (filled && hideFilled) || hideEmpty ? 0f : alpha;
                SlotBorder.Show(el, hideEmpty, !filled);
                if (Mathf.Abs(backImg.color.a - target) > 0.001f)
                    backImg.color = new Color(backImg.color.r, backImg.color.g, backImg.color.b, target);
            }
        }

        /// <summary>Gives the chest back its own backdrop alphas, scale and child places.</summary>
        static void UndressContainer(RectTransform cont)
        {
            // Only images that still exist get their alpha back; the map is emptied either way, so
            // the next dress reads the current alphas afresh.
            foreach (KeyValuePair<Image, float> f in ContFaded)
                if (f.Key != null && f.Key.color.a != f.Value) f.Key.color = new Color(f.Key.color.r, f.Key.color.g, f.Key.color.b, f.Value);
            ContFaded.Clear();
            // The scale goes back only when it was changed, and _contScaled is cleared so the next
            // dress reads the original again.
            if (_contScaled) { cont.localScale = _contScale0; _contScaled = false; }
            if (_contMoved != Vector3.zero)
            {
                for (int k = 0; k < cont.childCount; k++)
                {
                    Transform child = cont.GetChild(k);
                    // The accumulated local offset is taken off every child except RH_ ones,
                    // matching how DressContainer moved them.
                    if (!child.name.StartsWith("RH_")) child.localPosition -= _contMoved;
                }
                _contMoved = Vector3.zero;
            }
        }

        /// <summary>
        /// Collects, depth first, the Image on t and on everything below it, inactive objects
        /// included, skipping the whole subtree at skip.
        /// </summary>
        static void ImagesOutside(Transform t, Transform skip, List<Image> into)
        {
            if (t == skip) return;
            Image img = t.GetComponent<Image>();
            if (img != null) into.Add(img);
            for (int i = 0; i < t.childCount; i++) ImagesOutside(t.GetChild(i), skip, into);
        }

        /// <summary>
        /// Reads a gui field by name. When a RectTransform is asked for and the field holds some
        /// other Component, that component's transform is returned; otherwise null.
        /// </summary>
        static T Field<T>(InventoryGui gui, string f) where T : class
        {
            object value = InventoryReflection.Gui(f)?.GetValue(gui);
            T hit = value as T;
            if (hit != null) return hit;
            if (typeof(T) == typeof(RectTransform))
            {
                Component c = value as Component;
                if (!ReferenceEquals(c, null)) return c.transform as T;
            }
            return null;
        }

        /// <summary>
        /// Moves r in world space so its left edge, or its right edge when rightEdge is set, lands
        /// on x and its vertical centre lands on y. Moves under 0.1 world units are skipped.
        /// </summary>
        static void PutAt(RectTransform r, float x, float y, bool rightEdge)
        {
            r.GetWorldCorners(C);
            float dx = x - (rightEdge ? C[2].x : C[0].x);
            float dy = y - (C[0].y + C[2].y) * 0.5f;
            if (dx * dx + dy * dy > 0.01f) r.position += new Vector3(dx, dy, 0f);
        }

        /// <summary>
        /// World width of a text: its preferredWidth read by reflection, or its rect width when
        /// that is missing, zero or throws, times the world x scale.
        /// </summary>
        static float TextWidth(Component t)
        {
            float w = 0f;
            try { w = Convert.ToSingle(InventoryReflection.Prop(t.GetType(), "preferredWidth")?.GetValue(t, null) ?? 0f); }
            catch { }
            if (w <= 0f) w = ((RectTransform)t.transform).rect.width;
            return w * t.transform.lossyScale.x;
        }

        /// <summary>
        /// Sets a text's alignment enum by name, such as Left. Nothing happens when the property is
        /// missing or not an enum, or when parsing throws; the value is written only when it
        /// differs.
        /// </summary>
        static void Align(Component t, string how)
        {
            PropertyInfo p = InventoryReflection.Prop(t.GetType(), "alignment");
            if (p == null || !p.PropertyType.IsEnum) return;
            try
            {
                if (p.PropertyType != _alignType || how != _alignHow)
                {
                    _alignVal = Enum.Parse(p.PropertyType, how);
                    _alignType = p.PropertyType;
                    _alignHow = how;
                }
                object value = _alignVal;
                if (!Equals(p.GetValue(t, null), value)) p.SetValue(t, value, null);
            }
            catch { }
        }

        public static void Apply()
        {
            InventoryGui gui = InventoryGui.instance;
            bool vis = gui != null && InventoryGui.IsVisible();
            // On the pass the menu opens, the throttle is cleared and the time is noted; several
            // delays below count from _openedAt.
            if (vis && !_wasOpen) { _nextRun = 0f; _openedAt = Time.unscaledTime; }
            _wasOpen = vis;
            // Hidden menu or failed binding: only the chest backdrop is hidden here.
            if (!vis || !Bind())
            {
                if (_contPanel != null) Tx.Active(_contPanel.gameObject, false);
                return;
            }

            // The game keeps InventoryGui between sessions, so a second character would otherwise work
            // from the first one's panels.
            if (gui != _gui) Reset(gui);
            // No player panel was found, or a failed Run switched the layout off; nothing runs
            // again until another InventoryGui causes a Reset.
            if (_panel == null) return;
            // During the first 0.05 s after opening the counter is set back to 3 on every pass.
            // With the instant-menu option on, the animation is forced to its end on each of those
            // passes and on two passes after.
            if (Time.unscaledTime - _openedAt < 0.05f) _skipFrames = 3;

            long t0 = Sub.Start();
            if (_skipFrames > 0 && VeldeVelPlugin.InstantMenu.Value)
            {
                _skipFrames--;
                SkipOpenAnimation(gui);
            }
            Sub.Stop("menu.skipOpenAnim", t0);
            t0 = Sub.Start();
            // A chest failure is logged once and does not stop the player layout.
            try { DressContainer(gui); }
            catch (Exception ex) { if (!_contErr) { _contErr = true; VeldeVelPlugin.Log.LogWarning("Chest panel: " + ex); } }
            Sub.Stop("menu.chestPanel", t0);
            // A failure in Run restores the game's layout and nulls _panel, which stops further
            // runs for this InventoryGui.
            try { t0 = Sub.Start(); Run(gui); Sub.Stop("menu.run", t0); }
            catch (Exception ex)
            {
                VeldeVelPlugin.Log.LogWarning("Backpack panels failed and are switched off for this session: " + ex);
                Restore();
                _panel = null;
            }
        }

        /// <summary>
        /// Works on the animator through reflection. Each layer's current state, or its target
        /// state during a transition, is replayed at normalized time 1 unless it already reached
        /// the end; the animator is then updated by 0 so the end pose shows at once.
        /// </summary>
        static void SkipOpenAnimation(InventoryGui gui)
        {
            try
            {
                if (_anim == null)
                {
                    // The animator and its methods are looked up once per InventoryGui, since
                    // Reset clears _anim.
                    _anim = AccessTools.Field(typeof(InventoryGui), "m_animator")?.GetValue(gui) as Component;
                    if (_anim == null) return;
                    Type at = _anim.GetType();
                    _animState = AccessTools.Method(at, "GetCurrentAnimatorStateInfo", new[] { typeof(int) });
                    _animNext = AccessTools.Method(at, "GetNextAnimatorStateInfo", new[] { typeof(int) });
                    _animInTrans = AccessTools.Method(at, "IsInTransition", new[] { typeof(int) });
                    _animPlay = AccessTools.Method(at, "Play", new[] { typeof(int), typeof(int), typeof(float) });
                    _animUpdate = AccessTools.Method(at, "Update", new[] { typeof(float) });
                    _animLayers = AccessTools.PropertyGetter(at, "layerCount");
                }
                if (_anim == null || _animState == null || _animPlay == null || !((Behaviour)_anim).isActiveAndEnabled) return;
                int layers = 1;
                try { layers = Convert.ToInt32(_animLayers?.Invoke(_anim, null) ?? 1); }
                catch { }
                for (int l = 0; l < layers; l++)
                {
                    object[] a = { l };
                    bool trans = _animInTrans != null && (bool)_animInTrans.Invoke(_anim, a);
                    object st = trans && _animNext != null ? _animNext.Invoke(_anim, a) : _animState.Invoke(_anim, a);
                    if (st == null) continue;
                    if (_stateHash == null) { _stateHash = AccessTools.Property(st.GetType(), "fullPathHash"); _stateTime = AccessTools.Property(st.GetType(), "normalizedTime"); }
                    int hash = (int)_stateHash.GetValue(st, null);
                    float ct = _stateTime != null ? Convert.ToSingle(_stateTime.GetValue(st, null)) : 0f;
                    // !(ct >= 1f) also treats a NaN time as unfinished.
                    if (trans || !(ct >= 1f)) _animPlay.Invoke(_anim, new object[] { hash, l, 1f });
                }
                _animUpdate?.Invoke(_anim, new object[] { 0f });
            }
            catch (Exception ex)
            {
                // With _animPlay null, later calls return early, so a failing animator is reported
                // once per InventoryGui.
                _animPlay = null;
                VeldeVelPlugin.Log.LogInfo("Menu opening animation left as it is: " + ex.Message);
            }
        }

        /// <summary>
        /// Drops the caches tied to the previous InventoryGui's objects. The created RH_ objects
        /// are forgotten and made again when next needed.
        /// </summary>
        static void Reset(InventoryGui gui)
        {
            _anim = null;
            _gui = gui;
            // _fPlayer is set here, because Apply calls Reset only after Bind succeeded.
            _panel = _fPlayer.GetValue(gui) as RectTransform;
            _style = null;
            Faded.Clear();
            _looked = false;
            _gameWood = null;
            _woodLooked = false;
            WoodHome.Clear();
            _woodShadeAt = -10f;
            _party = null;
            _stats = null;
            _bottom = null;
            _top = null;
            _firstElem = null;
            _count = -1;
            _shift = 0f;
            _roomShift = 0f;
            _hShift = 0f;
            _cont = null;
            Shifted.Clear();
            _weightTab = null;
            _armorTab = null;
            _weightText = null;
            _armorText = null;
            _weightDisc = null;
            _armorDisc = null;
            Numbers.Clear();
            Bindings.Clear();
            Clips.Clear();
            ClipGraphics.Clear();
            Dressed.Clear();
            EqGraphics.Clear();
            Amounts.Clear();
            DurFills.Clear();
            ContFaded.Clear();
            BackAlpha.Clear();
            BarOrigSet.Clear();
            BarTrue.Clear();
            _contPanel = null;
            _contLast = null;
            _contKids = -1;
            _contPanelUp = false;
            _contScaled = false;
            _contMoved = Vector3.zero;
            if (_panel == null) VeldeVelPlugin.Log.LogWarning("Backpack panels: the player panel was not found.");
        }

        static void Run(InventoryGui gui)
        {
            InventoryGrid grid = gui.m_playerGrid;
            if (grid == null) return;
            long t0 = Sub.Start();
            // Collect reports whether the slot set was rebuilt; a rebuilt set means fresh slots at
            // the game's own positions.
            bool changed = Collect(grid);
            Sub.Stop("menu.collectSlots", t0);
            if (Elems.Count == 0 || _width <= 0) return;
            // Layout is throttled to 10 Hz unless the slot set changed.
            if (!changed && Time.unscaledTime < _nextRun) return;
            // Apply zeroes _nextRun when the menu opens, so the first pass after opening always
            // lays out.
            _nextRun = Time.unscaledTime + 0.10f;

            if (changed)
            {
                // The original gap between the two rows, measured before anything moves them.
                _shift = 0f;
                // The new slots carry no push yet, so _shift goes back to zero, and the digit and
                // binding caches tied to the old slots are dropped.
                Numbers.Clear();
                Bindings.Clear();
                // With at least two rows, _gap0 is the space from the bottom of row 0 to the top
                // of row 1. Example: row 0 spanning y -70..0 and row 1 spanning -145..-75 give 5.
                if (Elems.Count > _width)
                {
                    Rect rowTop = Bounds(0, _width), rowBot = Bounds(_width, Mathf.Min(Elems.Count, _width * 2));
                    _gap0 = rowTop.yMin - rowBot.yMax;
                }
            }
            t0 = Sub.Start();
            // Look runs once per InventoryGui, after the first Collect, because it measures the
            // slots.
            if (!_looked) Look(gui);
            Sub.Stop("menu.look", t0);
            bool split = VeldeVelPlugin.InventorySplit.Value;
            // pad is the smallest measured margin held to 4..24. When the skin's backpack panel
            // sprite loads, pad and all four margins are raised to at least 13.
            float pad = Mathf.Clamp(Mathf.Min(Mathf.Min(_padL, _padR), Mathf.Min(_padT, _padB)), 4f, 24f);
            if (Skin.Load("backpack_panel", PanelBorder) != null)
            {
                pad = Mathf.Max(pad, 13f);
                _padL = Mathf.Max(_padL, 13f); _padR = Mathf.Max(_padR, 13f);
                _padT = Mathf.Max(_padT, 13f); _padB = Mathf.Max(_padB, 13f);
            }
            // One-panel mode needs a second row.
            bool onePanel = VeldeVelPlugin.InventoryOnePanel.Value && Elems.Count > _width;
            // The rows are pushed apart until their gap is OneGap in one-panel mode, or the row
            // gap plus two pads otherwise, and never pulled closer. Example: row gap 12, pad 10
            // and _gap0 5 give a push of 27.
            Shift(split && Elems.Count > _width
                ? Mathf.Max(0f, (onePanel ? OneGap : VeldeVelPlugin.InventoryRowGap.Value + 2f * pad) - _gap0)
                : 0f);

            t0 = Sub.Start();
            Numbers1to8(VeldeVelPlugin.InventoryNumberFont.Value);
            Sub.Stop("menu.slotNumbers", t0);
            t0 = Sub.Start();
            // The switch passed in is on when either hide option is set; it only decides whether
            // filled icons are checked.
            SlotBacks(VeldeVelPlugin.InventoryHideFilledBacks.Value || VeldeVelPlugin.InventoryHideEmptyBacks.Value);
            Sub.Stop("menu.slotBacks", t0);
            t0 = Sub.Start();
            // Wood shading runs only with the game-wood option.
            if (VeldeVelPlugin.InventoryGameWood.Value) ShadeWood(gui);
            Sub.Stop("menu.shadeWood", t0);
            t0 = Sub.Start();
            SlotDress();
            Sub.Stop("menu.slotDress", t0);

            // With splitting off, Restore runs on every pass; the slot styling above still
            // applies.
            if (!split)
            {
                Restore();
                return;
            }
            // The game's backdrops are kept at alpha 0 on every pass, with their original RGB.
            // Those that caught raycasts are recorded in Unrayed, so Restore can switch raycasts
            // on again.
            foreach (KeyValuePair<Image, Color> f in Faded)
            {
                if (f.Key == null) continue;
                if (f.Key.color.a != 0f) f.Key.color = new Color(f.Value.r, f.Value.g, f.Value.b, 0f);
                if (f.Key.raycastTarget) { f.Key.raycastTarget = false; Unrayed.Add(f.Key); }
            }
            // Raycasts on the grid root and its parents are switched off, and so are the masks, so
            // moved rows are not clipped.
            GridRootRay(gui, false);
            for (int i = 0; i < Clips.Count; i++)
                if (Clips[i] != null) Tx.Enabled(Clips[i], false);
            for (int i = 0; i < ClipGraphics.Count; i++)
                if (ClipGraphics[i] != null) Tx.Enabled(ClipGraphics[i], false);

            // Panel-unit bounds of the hotbar row and of the rows below it; with a single row the
            // backpack bounds equal the hotbar bounds.
            Rect hBounds = Bounds(0, _width), bBounds = Elems.Count > _width ? Bounds(_width, Elems.Count) : hBounds;
            // The edges where the two panels face each other use the shared pad, the outer edges
            // the measured margins.
            Rect top = Rect.MinMaxRect(hBounds.xMin - _padL, hBounds.yMin - pad, hBounds.xMax + _padR, hBounds.yMax + _padT);
            Rect bot = Rect.MinMaxRect(bBounds.xMin - _padL, bBounds.yMin - _padB, bBounds.xMax + _padR, bBounds.yMax + pad);
            bool bins = VeldeVelPlugin.InventoryBins.Value && Elems.Count > _width;
            Rect binRect = default(Rect);
            if (bins)
            {
                // The bins stand under the bottom row, half a row tall, as wide as the row.
                float cellH = Mathf.Round(hBounds.height * 0.5f), gap = 8f;
                // Example: a 70-high hotbar row gives bins 35 high standing 8 below the bottom
                // row, and the backpack panel grows downward by 43.
                binRect = Rect.MinMaxRect(bBounds.xMin, bBounds.yMin - gap - cellH, bBounds.xMax, bBounds.yMin - gap);
                bot.yMin -= cellH + gap;
            }
            if (onePanel)
            {
                // In one-panel mode the hotbar panel covers both rows, the backpack panel is
                // hidden, and the divider sits halfway between the rows.
                Rect all = Rect.MinMaxRect(Mathf.Min(top.xMin, bot.xMin), bot.yMin, Mathf.Max(top.xMax, bot.xMax), top.yMax);
                _top = Panel(_top, "RH_HotbarRowPanel", all);
                if (_bottom != null) Tx.Active(_bottom.gameObject, false);
                Divider(all, (hBounds.yMin + bBounds.yMax) * 0.5f);
            }
            else
            {
                _top = Panel(_top, "RH_HotbarRowPanel", top);
                if (Elems.Count > _width) _bottom = Panel(_bottom, "RH_BackpackPanel", bot);
                HideDivider();
            }
            t0 = Sub.Start();
            // A bin failure is logged once and the rest of the layout goes on.
            try { if (bins) Bins.Layout(_panel, binRect); else Bins.Hide(); }
            catch (Exception ex) { if (!_binErr) { _binErr = true; VeldeVelPlugin.Log.LogWarning("Bins: " + ex.Message); } }
            Sub.Stop("menu.bins", t0);

            // The stats block stands beside the backpack, or above the hotbar, or is the character sheet.
            if (_armorTab != null || _weightTab != null)
            {
                // The tab sizes set the default block width. With equipment on, the width is
                // instead the larger of the two-slot width slot2H and 150.
                Vector2 armourSize = _armorTab == null ? Vector2.zero : LocalSize(_armorTab);
                Vector2 weightSize = _weightTab == null ? Vector2.zero : LocalSize(_weightTab);
                float wide = Mathf.Max(armourSize.x, weightSize.x);
                bool eq = Equipment.On;
                bool wantViewer = eq && VeldeVelPlugin.CharacterViewer.Value;
                float slotE = VeldeVelPlugin.EquipSlotSize.Value;
                float stat = VeldeVelPlugin.StatDiscSize.Value;
                // slot2H is two slots plus a 12% gap; slot size 64 gives 135.68, so the 150
                // minimum wins.
                float slot2H = slotE * 2f + slotE * 0.12f;
                float charGap = 10f;
                // The viewer is at least as wide as the two discs side by side (0.85 + 1 disc)
                // plus 18.
                float viewerW = Mathf.Max(VeldeVelPlugin.ViewerWidth.Value, stat * 0.85f + stat + 18f);
                if (eq) wide = Mathf.Max(slot2H, 150f);
                // x0 is the block's left edge, one stats gap right of the wider panel. The block
                // spans from the top of the hotbar panel to the bottom of the backpack panel.
                float x0 = Mathf.Max(top.xMax, bot.xMax) + VeldeVelPlugin.InventoryStatsGap.Value;
                float topY = top.yMax, botY = Elems.Count > _width ? bot.yMin : top.yMin;
                Rect stats = Rect.MinMaxRect(x0, botY, x0 + wide + 2f * pad, topY);
                // The character sheet takes precedence; the above layout applies only with
                // equipment on and no sheet.
                bool sheet = eq && VeldeVelPlugin.CharacterSheet.Value;
                bool above = eq && !sheet && VeldeVelPlugin.ArmourPanelAbove.Value;
                if (sheet)
                {
                    try
                    {
                        // BeltSlot takes the first slot's width in panel units; any failure sets
                        // it to 0.
                        if (Elems.Count > 1 && Elems[0] != null && Elems[1] != null)
                            CharSheet.BeltSlot = Local(Elems[0]).width;
                    }
                    catch { CharSheet.BeltSlot = 0f; }
                    Vector2 csz = CharSheet.Size(slotE);
                    float craftMargin = -1f;
                    try
                    {
                        RectTransform cg = InventoryReflection.Gui("m_crafting")?.GetValue(gui) as RectTransform;
                        if (!ReferenceEquals(cg, null) && cg.gameObject.activeInHierarchy)
                        {
                            Rect craft = Local(cg);
                            // The sheet widens to the crafting board's width when that lies
                            // between its own width and 2.5 times it.
                            if (craft.width > csz.x && craft.width < csz.x * 2.5f) csz.x = craft.width;
                            // The gap between the backpack and the crafting board.
                            float gap = craft.xMin - Mathf.Max(top.xMax, bot.xMax);
                            // The backpack-to-crafting gap is used only when it lies between 0 and
                            // 400; it spaces a left-hand sheet the same way.
                            if (gap > 0f && gap < 400f) craftMargin = gap;
                        }
                    }
                    catch { }
                    if (VeldeVelPlugin.SheetOnLeft.Value)
                    {
                        // A left-hand sheet starts 16 from the screen edge, or further right so
                        // its gap to the backpack equals the crafting gap. Either way the block is
                        // at least the sheet's height, growing down from topY.
                        float lx = ScreenLeft() + 16f;
                        if (craftMargin > 0f) lx = Mathf.Max(lx, Mathf.Min(top.xMin, bot.xMin) - craftMargin - csz.x);
                        stats = Rect.MinMaxRect(lx, Mathf.Min(botY, topY - csz.y), lx + csz.x, topY);
                    }
                    else
                    {
                        stats = Rect.MinMaxRect(x0, Mathf.Min(botY, topY - csz.y), x0 + csz.x, topY);
                    }
                }
                if (above)
                {
                    // rows = ceil(8 / 3) = 3, so slotsH is three slots plus two 12% gaps. The
                    // block adds pad and 24 to the tallest of the viewer height (when shown),
                    // slotsH, and two slots plus 10.
                    int rows = Mathf.CeilToInt(8f / 3f);
                    float slotsH = slotE * rows + slotE * 0.12f * (rows - 1);
                    float block = pad + 24f + Mathf.Max(wantViewer ? VeldeVelPlugin.ViewerHeight.Value : 0f,
                        Mathf.Max(slotsH, slotE * 2f + 10f));
                    float gapV = VeldeVelPlugin.InventoryRowGap.Value;
                    // The block stands one row gap above the hotbar panel and as wide as it;
                    // MakeRoomAbove slides the game's children down when the block would pass the
                    // screen top.
                    stats = Rect.MinMaxRect(top.xMin, top.yMax + gapV, top.xMax, top.yMax + gapV + block);
                    MakeRoomAbove(gui, stats.yMax);
                }
                else
                {
                    // With nothing above, any earlier downward slide is undone.
                    MakeRoomAbove(gui, float.NegativeInfinity);
                }
                if (wantViewer && !above && !sheet)
                {
                    // Beside the backpack, with a viewer, the block holds the viewer, a gap and
                    // the two-column slots side by side. It grows taller, never shorter, to fit
                    // four slot rows or the disc row plus the viewer.
                    wide = viewerW + charGap + slot2H;
                    stats.xMax = stats.xMin + wide + 2f * pad;
                    // Only grow, never shrink.
                    float need = Mathf.Max(pad + Slots2H(slotE),
                        pad + stat + 6f + VeldeVelPlugin.ViewerHeight.Value);
                    if (stats.height < need) stats.yMin = stats.yMax - need;
                }
                _stats = Panel(_stats, "RH_StatsPanel", stats);
                // Centre gets the combined horizontal extent of both panels; NaN asks it to put
                // the children back where they were before any slide.
                if (VeldeVelPlugin.CentreBackpack.Value) Centre(gui, Mathf.Min(top.xMin, bot.xMin), Mathf.Max(top.xMax, bot.xMax));
                else Centre(gui, float.NaN, float.NaN);
                if (sheet)
                {
                    t0 = Sub.Start();
                    CharSheet.Layout(_panel, stats, slotE, WeightColor());
                    Sub.Stop("menu.sheet", t0);
                    // The sheet replaces the discs, so both are hidden.
                    if (_armorDisc != null) Tx.Active(_armorDisc.Root.gameObject, false);
                    if (_weightDisc != null) Tx.Active(_weightDisc.Root.gameObject, false);
                    try
                    {
                        t0 = Sub.Start();
                        // The party and stats pages both cover the crafting board. Each is laid
                        // out only while its menu is open and PageRect has a rect with height.
                        Rect partyPage = PartyPanel.MenuOpen ? PageRect(gui) : Rect.zero;
                        if (partyPage.height > 1f)
                        {
                            partyPage = PartyPanel.AreaIn(partyPage);
                            _party = Panel(_party, "RH_PartyPanel", partyPage);
                            PartyPanel.Layout(_panel, partyPage);
                        }
                        else { if (_party != null) Tx.Active(_party.gameObject, false); PartyPanel.Hide(); }
                        Sub.Stop("menu.partyPage", t0);
                        t0 = Sub.Start();
                        Rect boardRect = StatsPage.MenuOpen ? PageRect(gui) : Rect.zero;
                        if (boardRect.height > 1f)
                        {
                            _statsBoard = Panel(_statsBoard, "RH_StatsBoard", boardRect);
                            StatsPage.Layout(_panel, boardRect);
                        }
                        else { if (_statsBoard != null) Tx.Active(_statsBoard.gameObject, false); StatsPage.Hide(); }
                        Sub.Stop("menu.statsPage", t0);
                    }
                    catch (Exception ex) { if (!_partyErr) { _partyErr = true; VeldeVelPlugin.Log.LogWarning("Party panel: " + ex.Message); } }
                }
                else
                {
                    // Without the sheet, the sheet and both pages are hidden.
                    CharSheet.Hide();
                    if (_party != null) Tx.Active(_party.gameObject, false);
                    PartyPanel.Hide();
                    if (_statsBoard != null) Tx.Active(_statsBoard.gameObject, false);
                    StatsPage.Hide();
                }
                if (!sheet)
                {
                    if (above)
                    {
                        // The character picture on the left, the two discs beside it, the slots to the right.
                        float inx = stats.xMin + pad * 0.5f + 14f, inxE = stats.xMax - pad * 0.5f - 10f;
                        float iy0 = stats.yMin + pad * 0.5f + 12f, iy1 = stats.yMax - pad * 0.5f - 12f;
                        float mid = (iy0 + iy1) * 0.5f;
                        if (wantViewer)
                            CharViewer.Layout(_panel, Rect.MinMaxRect(inx, iy0, inx + viewerW, iy1));
                        else CharViewer.Hide();
                        // The discs stand one above the other in a column right of the viewer,
                        // each slotE high and 10 apart around the middle; the three-column slots
                        // fill the space to the right.
                        float discCx = (wantViewer ? inx + viewerW + charGap : inx) + slotE * 0.5f;
                        _armorDisc = StatDisc(_armorDisc, _armorTab, "RH_ArmourDisc", new Vector2(discCx, mid + slotE * 0.5f + 5f), slotE, new Color(0.40f, 0.46f, 0.53f, 1f));
                        _weightDisc = StatDisc(_weightDisc, _weightTab, "RH_WeightDisc", new Vector2(discCx, mid - slotE * 0.5f - 5f), slotE, new Color(0.74f, 0.55f, 0.27f, 1f));
                        float slotX0 = discCx + slotE * 0.5f + charGap * 2f;
                        float slotX1 = inxE;
                        int eqRows = Mathf.CeilToInt(8f / 3f);
                        float slotH = slotE * eqRows + slotE * 0.12f * (eqRows - 1);
                        EquipSlots.Layout(_panel, (slotX0 + slotX1) * 0.5f, mid + slotH * 0.5f, mid - slotH * 0.5f, slotE, 3, null);
                    }
                    else if (eq && wantViewer)
                    {
                        // The picture over the two discs, the equipment slots beside them.
                        float inx = stats.xMin + pad * 0.5f, inxE = inx + viewerW, n0 = inxE + charGap;
                        float slotX1 = stats.xMax - pad * 0.5f;
                        float iy1 = stats.yMax - pad * 0.5f, rowY = stats.yMin + pad * 0.5f + stat * 0.5f;
                        float armourW = stat * 0.85f, weightW = stat;
                        // The space the two discs leave across the viewer width is split into
                        // three gaps of at least 4. Example: viewer 200 and disc size 60 give disc
                        // widths 51 and 60 and gaps of about 29.67.
                        float gapW = Mathf.Max(4f, (viewerW - armourW - weightW) / 3f);
                        _armorDisc = StatDisc(_armorDisc, _armorTab, "RH_ArmourDisc", new Vector2(inx + gapW + armourW * 0.5f, rowY), stat, new Color(0.40f, 0.46f, 0.53f, 1f));
                        _weightDisc = StatDisc(_weightDisc, _weightTab, "RH_WeightDisc", new Vector2(inxE - gapW - weightW * 0.5f, rowY), stat, new Color(0.74f, 0.55f, 0.27f, 1f));
                        CharViewer.Layout(_panel, Rect.MinMaxRect(inx, rowY + stat * 0.5f + 6f, inxE, iy1));
                        // The two-column slots hang from the top, four rows high, right of the
                        // viewer.
                        EquipSlots.Layout(_panel, (n0 + slotX1) * 0.5f, iy1, iy1 - Slots2H(slotE), slotE, 2, null);
                    }
                    else if (eq)
                    {
                        CharViewer.Hide();
                        // No character picture: the discs along the bottom, the slots above them.
                        float rowY = stats.yMin + pad * 0.5f + stat * 0.5f;
                        float armourW = stat * 0.85f, weightW = stat;
                        // The same three-gap rule, spread across the whole block width.
                        float gapW = Mathf.Max(4f, (stats.width - armourW - weightW) / 3f);
                        _armorDisc = StatDisc(_armorDisc, _armorTab, "RH_ArmourDisc", new Vector2(stats.xMin + gapW + armourW * 0.5f, rowY), stat, new Color(0.40f, 0.46f, 0.53f, 1f));
                        _weightDisc = StatDisc(_weightDisc, _weightTab, "RH_WeightDisc", new Vector2(stats.xMax - gapW - weightW * 0.5f, rowY), stat, new Color(0.74f, 0.55f, 0.27f, 1f));
                        // The slots fill the space between the block's top and just above the
                        // discs.
                        EquipSlots.Layout(_panel, stats.center.x, stats.yMax - pad * 0.5f, rowY + stat * 0.5f + 4f, slotE, 2, null);
                    }
                    else
                    {
                        // Without equipment the game's own armour and weight tabs stand in the panel.
                        EquipSlots.Hide();
                        CharViewer.Hide();
                        // The game's tabs move to the upper and lower quarter points on the
                        // block's vertical centre line.
                        float quarter = stats.height * 0.25f;
                        if (_armorTab != null) MoveCenter(_armorTab, new Vector2(stats.center.x, stats.yMax - quarter));
                        if (_weightTab != null) MoveCenter(_weightTab, new Vector2(stats.center.x, stats.yMin + quarter));
                    }
                }
            }

            // With the sheet on, both tabs are hidden. With discs showing, the game's values are
            // copied onto them and our tab digits are off. Otherwise the discs go, and the tabs
            // show with our own digits.
            if (Equipment.On && VeldeVelPlugin.CharacterSheet.Value)
            {
                if (_armorTab != null) Tx.Active(_armorTab.gameObject, false);
                if (_weightTab != null) Tx.Active(_weightTab.gameObject, false);
            }
            else if (Equipment.On && _armorDisc != null && _armorDisc.Root.gameObject.activeSelf)
            {
                DiscNumber(_armorDisc, _fArmor?.GetValue(gui) as Graphic, new Color(0.72f, 0.74f, 0.77f, 1f));
                DiscNumber(_weightDisc, _fWeight?.GetValue(gui) as Graphic, WeightColor());
                if (_armorText != null) Tx.Enabled(_armorText, false);
                if (_weightText != null) Tx.Enabled(_weightText, false);
            }
            else
            {
                if (_armorDisc != null) Tx.Active(_armorDisc.Root.gameObject, false);
                if (_weightDisc != null) Tx.Active(_weightDisc.Root.gameObject, false);
                if (_armorTab != null) Tx.Active(_armorTab.gameObject, true);
                if (_weightTab != null) Tx.Active(_weightTab.gameObject, true);
                StatText(_fArmor?.GetValue(gui) as Graphic, ref _armorText, Color.white);
                StatText(_fWeight?.GetValue(gui) as Graphic, ref _weightText, WeightColor());
            }

            // The tree dump is written once per session, only with logging on.
            if (VeldeVelPlugin.InventoryLogTree.Value && !_logged) { _logged = true; Dump(gui); }
        }

        /// <summary>
        /// Height of a four-row slot column: four slots plus three 12% gaps. Slot size 60 gives 240
        /// + 21.6 = 261.6.
        /// </summary>
        static float Slots2H(float slot)
        {
            const int rows = 4;
            return slot * rows + slot * 0.12f * (rows - 1);
        }

        /// <summary>A badge behind a stat: the Fill carries the badge sprite or colour, the Rim the
        /// outline, and the number is drawn over it. Places the root and sizes it; creates it on first
        /// call.</summary>
        static Disc StatDisc(Disc d, RectTransform tab, string name, Vector2 at, float size, Color colour)
        {
            // A disc whose root was destroyed is built again from scratch.
            if (d == null || d.Root == null)
            {
                d = new Disc();
                GameObject go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(_panel, false);
                d.Root = (RectTransform)go.transform;
                // Anchored at the panel's pivot, so its anchored position is a panel-unit point,
                // like every rect in Run.
                d.Root.anchorMin = d.Root.anchorMax = _panel.pivot;
                d.Root.pivot = new Vector2(0.5f, 0.5f);
                d.Fill = go.AddComponent<Image>();
                d.Fill.raycastTarget = false;
                // A skin badge, when one loads, shows as it is in white with no rim; otherwise the
                // drawn badge is tinted with the colour and outlined.
                Sprite said = Skin.Load(name.Contains("Weight") ? "badge_weight" : "badge_shield", new Vector4(0, 0, 0, 0));
                d.Art = said != null;
                d.Fill.sprite = said ?? Badge.Get(name.Contains("Weight"), false);
                d.Icon = DiscChild(go.transform, "Icon", 0.62f);
                d.Icon.preserveAspect = true;
                d.Rim = DiscChild(go.transform, "Rim", 1f);
                d.Rim.sprite = Badge.Get(name.Contains("Weight"), true);
                d.Weight = name.Contains("Weight");
                d.Rim.color = d.Weight ? new Color(0.36f, 0.25f, 0.11f, 1f) : new Color(0.66f, 0.71f, 0.77f, 1f);
                // The icon copies the first sprite under the tab that belongs neither to the tab
                // itself nor to a TextKind type; it is then turned off on every placement.
                if (tab != null)
                    foreach (Image i in tab.GetComponentsInChildren<Image>(true))
                        if (i.transform != tab && i.sprite != null && !TextKind.Is(i.GetType()))
                        { d.Icon.sprite = i.sprite; break; }
            }
            Tx.Active(d.Root.gameObject, true);
            Tx.Last(d.Root);
            Tx.Anchored(d.Root, at);
            float rh = size;
            if (d.Num == null) d.Num = GameText.Shadowed(d.Root, VeldeVelPlugin.InventoryStatSize.Value, Color.white, true, null);
            // The width follows the badge aspect: the shield is 0.85 times as wide as it is high,
            // the weight square.
            Tx.Size(d.Root, new Vector2(rh * Badge.Aspect(d.Weight), rh));
            Color want = d.Art ? Color.white : colour;
            if (d.Fill.color != want) d.Fill.color = want;
            Tx.Enabled(d.Rim, !d.Art);
            Tx.Enabled(d.Icon, false);
            // The game's tab is hidden while the disc stands in for it.
            if (tab != null) Tx.Active(tab.gameObject, false);
            return d;
        }

        /// <summary>
        /// Makes a child stretched over the middle share of its parent; share 0.62 leaves 0.19 on
        /// each side.
        /// </summary>
        static Image DiscChild(Transform parent, string name, float share)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform r = (RectTransform)go.transform;
            float h = (1f - share) * 0.5f;
            r.anchorMin = new Vector2(h, h);
            r.anchorMax = new Vector2(1f - h, 1f - h);
            r.offsetMin = r.offsetMax = Vector2.zero;
            Image i = go.AddComponent<Image>();
            i.raycastTarget = false;
            return i;
        }

        /// <summary>Writes the game's stat text onto the disc.</summary>
        static void DiscNumber(Disc d, Graphic g, Color colour)
        {
            if (d == null || g == null) return;
            if (_statProp == null) _statProp = AccessTools.Property(g.GetType(), "text");
            // The number is at least 38% of the disc height and up to 72% of its width. Its
            // baseline sits 17% of the height below centre on the weight and 5% above centre on
            // the shield.
            string s = Plain(_statProp?.GetValue(g, null) as string);
            float size = Mathf.Max(VeldeVelPlugin.InventoryStatSize.Value, d.Root.sizeDelta.y * 0.38f);
            Vector2 box = d.Root.sizeDelta;
            float base_ = box.y * 0.5f * (d.Weight ? -0.34f : 0.1f);
            float width = box.x * 0.72f;
            GameText.Place(d.Num, new Vector2(0f, base_), s, width, size, colour);
        }

        /// <summary>The stat text without rich-text tags or spaces, cached by the raw text.</summary>
        static string Plain(string raw)
        {
            // Null becomes empty. Tags go, then the ends are trimmed and inner spaces dropped; for
            // example "<b>12 / 300</b>" becomes "12/300".
            raw = raw ?? "";
            string s;
            if (PlainTexts.TryGetValue(raw, out s)) return s;
            s = Regex.Replace(raw, "<[^>]*>", "").Trim().Replace(" ", "");
            // Emptying the cache past 256 entries keeps it bounded while values such as weight
            // keep changing.
            if (PlainTexts.Count > 256) PlainTexts.Clear();
            PlainTexts[raw] = s;
            return s;
        }

        /// <summary>
        /// Red above the carry limit, orange within the warning margin of it, else the cream used
        /// for weight elsewhere; white with no local player.
        /// </summary>
        static Color WeightColor()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return Color.white;
            float w = p.GetInventory().GetTotalWeight(), max = p.GetMaxCarryWeight();
            if (w > max) return new Color(1f, 0.32f, 0.25f, 1f);
            if (max - w <= VeldeVelPlugin.WeightWarnBelow.Value) return new Color(1f, 0.62f, 0.20f, 1f);
            return new Color(1f, 0.94f, 0.78f, 1f);
        }

        static void StatText(Graphic g, ref DigitText dt, Color colour)
        {
            if (g == null) return;
            // Our digit text is rebuilt when missing or when the stat moved to another parent, and
            // is anchored at that parent's pivot.
            if (dt == null || dt.transform.parent != g.transform.parent)
            {
                dt = DigitText.Create("VikingStat", g.transform.parent);
                RectTransform tr = ((Graphic)dt).rectTransform;
                tr.anchorMin = tr.anchorMax = ((RectTransform)g.transform.parent).pivot;
                tr.pivot = new Vector2(0.5f, 0.5f);
            }
            if (_statProp == null) _statProp = AccessTools.Property(g.GetType(), "text");
            string s = Plain(_statProp?.GetValue(g, null) as string);
            // The game's text stays enabled and only its renderer alpha is set to 0, so its value
            // can still be read on each pass; an empty value hides our digits.
            if (g.canvasRenderer.GetAlpha() > 0f) g.canvasRenderer.SetAlpha(0f);
            Tx.Enabled(dt, !s.Equals("")); if (s.Equals("")) return;
            RectTransform r = g.rectTransform;
            // Our digits are placed on the centre of the game's text, converted into the parent's
            // local space.
            Tx.Anchored(((Graphic)dt).rectTransform, g.transform.parent.InverseTransformPoint(r.TransformPoint(r.rect.center)));
            dt.SetText(s, VeldeVelPlugin.InventoryStatSize.Value, VeldeVelPlugin.Font.Value);
            dt.Shadow = 1.5f;
            if (((Graphic)dt).color != colour) ((Graphic)dt).color = colour;
        }

        static void KeepBelowHidden()
        {
            for (int i = 0; i < Below.Count; i++)
                if (Below[i] != null && Below[i].gameObject.activeSelf) Below[i].gameObject.SetActive(false);
        }

        static bool Collect(InventoryGrid grid)
        {
            KeepBelowHidden();
            if (!_widthRefLooked)
            {
                _widthRefLooked = true;
                // The compiled accessor needs an int field; any failure leaves it null, and the
                // reflection read is used instead.
                try { if (_fWidth.FieldType == typeof(int)) _widthRef = AccessTools.FieldRefAccess<InventoryGrid, int>(_fWidth); }
                catch { _widthRef = null; }
            }
            _width = _widthRef != null ? _widthRef(grid) : Convert.ToInt32(_fWidth.GetValue(grid));
            // When m_elements is present, the slot list is built from it. Its items are either
            // Components or objects that hold the slot in m_go.
            IList el = _fElements?.GetValue(grid) as IList;
            if (el != null)
            {
                object first = el.Count > 0 ? el[0] : null;
                // Unchanged when the count and the first item match and the first kept slot still
                // exists; a destroyed first slot forces a rebuild.
                if (el.Count == _count && first == _firstElem && Elems.Count > 0 && Elems[0] != null) return false;
                _count = el.Count;
                _firstElem = first;
                Elems.Clear();
                for (int i = 0; i < el.Count; i++)
                {
                    object e = el[i];
                    if (e == null) continue;
                    Component c = e as Component;
                    // The outer ReferenceEquals test only decides that the item is a Component at
                    // all; the Unity null check then skips destroyed ones, so they are never read
                    // as m_go holders.
                    if (!ReferenceEquals(c, null)) { if (c != null) { RectTransform rt = c.transform as RectTransform; if (!ReferenceEquals(rt, null)) Elems.Add(rt); } continue; }
                    if (_fGo == null) _fGo = AccessTools.Field(e.GetType(), "m_go");
                    GameObject go = _fGo?.GetValue(e) as GameObject;
                    // UnityEngine.Object overloads ==, so the reference check and the Unity check both run.
                    if (ReferenceEquals(go, null) || go == null) continue;
                    Elems.Add((RectTransform)go.transform);
                }
                // With Compat.EquipmentAndQuickSlots set, slots past _width * Equipment.Base are
                // only dropped from the list; otherwise, with Equipment.On, they are also switched
                // off and remembered in Below. Example: width 8 and Equipment.Base 4 keep 32.
                if (Compat.EquipmentAndQuickSlots && _width > 0 && Elems.Count > _width * Equipment.Base)
                    Elems.RemoveRange(_width * Equipment.Base, Elems.Count - _width * Equipment.Base);
                else if (Equipment.On && _width > 0 && Elems.Count > _width * Equipment.Base)
                {
                    // The slots below the backpack rows are hidden and kept hidden; the quiver slots at the
                    // start of the quiver row are left alone.
                    int ed = BetterArcheryCompat.QuiverRow;
                    Below.Clear();
                    for (int i = _width * Equipment.Base; i < Elems.Count; i++)
                    {
                        if (Elems[i] == null) continue;
                        // Example: width 8 and QuiverRow 5 leave slots 40, 41 and 42 as they are.
                        if (ed > 0 && i / _width == ed && i % _width < 3) continue;
                        Below.Add(Elems[i]);
                        if (Elems[i].gameObject.activeSelf) Elems[i].gameObject.SetActive(false);
                    }
                    Elems.RemoveRange(_width * Equipment.Base, Elems.Count - _width * Equipment.Base);
                }
                _elemCacheStale = true;   // slot set changed: re-resolve the per-slot caches
                return true;
            }
            // Without m_elements, the grid root's direct children are the slots, and the child
            // count and first child tell whether they changed.
            RectTransform gridRoot = grid.m_gridRoot;
            if (gridRoot == null) return false;
            object generic = gridRoot.childCount > 0 ? gridRoot.GetChild(0) : null;
            if (gridRoot.childCount == _count && generic == _firstElem) return false;
            _count = gridRoot.childCount;
            _firstElem = generic;
            Elems.Clear();
            for (int i = 0; i < gridRoot.childCount; i++)
            {
                RectTransform r = gridRoot.GetChild(i) as RectTransform;
                if (!ReferenceEquals(r, null)) Elems.Add(r);
            }
            _elemCacheStale = true;
            return true;
        }

        static void Look(InventoryGui gui)
        {
            _looked = true;
            // row is the bounds of every slot, so a backdrop has to cover the whole grid.
            Rect row = Bounds(0, Elems.Count);
            List<Image> cands = new List<Image>();
            Image own = _panel.GetComponent<Image>();
            if (own != null) cands.Add(own);
            // Candidates are the panel's own image and those of its children and grandchildren;
            // images inside the grid root are skipped.
            for (int i = 0; i < _panel.childCount; i++)
            {
                Transform child = _panel.GetChild(i);
                Image ci = child.GetComponent<Image>();
                if (ci != null) cands.Add(ci);
                for (int j = 0; j < child.childCount; j++)
                {
                    Image gi = child.GetChild(j).GetComponent<Image>();
                    if (gi != null) cands.Add(gi);
                }
            }
            RectTransform grid = gui.m_playerGrid != null ? gui.m_playerGrid.m_gridRoot : null;
            Image best = null;
            float bestArea = -1f;
            bool bestPick = false;
            foreach (Image i in cands)
            {
                if (grid != null && i.transform.IsChildOf(grid)) continue;
                Rect p = Local(i.rectTransform);
                if (!p.Contains(row.center)) continue;
                // Only a panel that covers the whole row.
                if (p.width < row.width * 0.95f || p.height < row.height * 0.95f) continue;
                // Every covering candidate is faded later, whether or not it is chosen, with its
                // colour at first sight kept.
                if (!Faded.ContainsKey(i)) Faded[i] = i.color;
                string k = (i.name + " " + (i.sprite != null ? i.sprite.name : "")).ToLowerInvariant();
                bool shadow = k.Contains("shadow") || k.Contains("glow") || k.Contains("blur");
                bool pick = i.sprite != null && Faded[i].a >= 0.5f && i.enabled && i.gameObject.activeInHierarchy && !shadow;
                // A usable image (with a sprite, at least half opaque, enabled, active, and not a
                // shadow, glow or blur) scores a million less a thousandth of its area. So any
                // usable image beats every unusable one, and among usable ones the smallest wins.
                float score = (pick ? 1000000f : 0f) - p.width * p.height * 0.001f;
                Picks.Add(i.name + " sprite=" + (i.sprite != null ? i.sprite.name : "none") + " a=" + i.color.a.ToString("0.00") + " size=" + p.size + (pick ? "" : " (skipped)"));
                if (score > bestArea) { bestArea = score; best = i; bestPick = pick; }
            }
            // No usable candidate, so none of them is taken as the panel.
            if (!bestPick) best = null;   // candidates exist, none of them the panel itself
            // The margins are the chosen backdrop's distances around the slot rows; for example, a
            // backdrop xMin of -300 and a row xMin of -290 give _padL 10.
            foreach (Image i in Faded.Keys)
            {
                if (i != best) continue;
                Rect p = Local(i.rectTransform);
                _style = i;
                _padL = row.xMin - p.xMin;
                _padR = p.xMax - row.xMax;
                _padT = p.yMax - row.yMax;
                _padB = row.yMin - p.yMin;
                // Keep the padding sane whatever the source panel's geometry is.
                _padL = Mathf.Clamp(_padL, 4f, 40f);
                _padR = Mathf.Clamp(_padR, 4f, 40f);
                _padT = Mathf.Clamp(_padT, 4f, 40f);
                _padB = Mathf.Clamp(_padB, 4f, 40f);
            }
            // Masks between the grid and the panel would clip the moved rows, so they are switched off
            // while the rows are split.
            for (Transform t = grid; t != null && t != _panel; t = t.parent)
            {
                foreach (RectMask2D m in t.GetComponents<RectMask2D>()) Clips.Add(m);
                // A Mask's graphic is switched off with it only when the mask was not showing that
                // graphic anyway.
                foreach (Mask m in t.GetComponents<Mask>()) { Clips.Add(m); Graphic g = m.GetComponent<Graphic>(); if (g != null && !m.showMaskGraphic) ClipGraphics.Add(g); }
            }
            // The tabs are found last, so their boards join Faded as well.
            _armorTab = Tab(_fArmor?.GetValue(gui) as Component, out _armorHome);
            _weightTab = Tab(_fWeight?.GetValue(gui) as Component, out _weightHome);
        }

        /// <summary>Finds the tab that holds a stat text and marks its boards for fading.</summary>
        static RectTransform Tab(Component text, out Vector3 home)
        {
            // The tab is the text's parent unless that parent is the panel itself. Its own image
            // and each child image at least 60% of its width and 40% of its height count as
            // boards; the text's own transform is skipped.
            home = Vector3.zero;
            if (text == null) return null;
            RectTransform rt = (text.transform.parent != null && text.transform.parent != _panel
                ? text.transform.parent : text.transform) as RectTransform;
            if (ReferenceEquals(rt, null)) return null;
            home = rt.localPosition;
            Rect trect = Local(rt);
            List<Image> cands = new List<Image>();
            Image own = rt.GetComponent<Image>();
            if (own != null) cands.Add(own);
            for (int i = 0; i < rt.childCount; i++)
            {
                Image ci = rt.GetChild(i).GetComponent<Image>();
                if (ci == null || ci.transform == text.transform) continue;
                Rect p = Local(ci.rectTransform);
                if (p.width >= trect.width * 0.6f && p.height >= trect.height * 0.4f) cands.Add(ci);
            }
            foreach (Image i in cands)
            {
                // Boards already recorded keep their first-seen colour.
                if (Faded.ContainsKey(i)) continue;
                Faded[i] = i.color;
                Picks.Add("tab board " + i.name);
            }
            return rt;
        }

        /// <summary>Moves the backpack rows down by WANT, in panel units, from where the game put them.</summary>
        static void Shift(float want)
        {
            // Moves by the difference from the current push, and only the rows after the first.
            // ratio turns panel units into the slot parent's units: panel scale 1 and parent scale
            // 0.5 make a 20-unit push 40 local units.
            if (Mathf.Abs(want - _shift) < 0.01f) return;
            float delta = want - _shift;
            for (int i = _width; i < Elems.Count; i++)
            {
                RectTransform el = Elems[i];
                if (el == null) continue;
                Transform parent = el.parent;
                float ratio = parent != null && Mathf.Abs(parent.lossyScale.y) > 1e-05f ? _panel.lossyScale.y / parent.lossyScale.y : 1f;
                el.anchoredPosition += new Vector2(0f, -delta * ratio);
            }
            _shift = want;
        }

        static void EnsureElemCache()
        {
            // Rebuilt when flagged stale or when the cache length no longer matches Elems; binding
            // lookups are made only for the hotbar row.
            if (!_elemCacheStale && ElemIEs.Count == Elems.Count) return;
            _elemCacheStale = false;
            ElemIEs.Clear();
            ElemBacks.Clear();
            ElemBindT.Clear();
            ElemBindG.Clear();
            for (int i = 0; i < Elems.Count; i++)
            {
                RectTransform el = Elems[i];
                ElemIEs.Add(el != null ? el.GetComponent<InventoryElement>() : null);
                ElemBacks.Add(el != null ? el.GetComponent<Image>() : null);
                Transform bind = el != null && i < _width ? el.Find("binding") : null;
                ElemBindT.Add(bind);
                ElemBindG.Add(bind != null ? bind.GetComponent<Graphic>() : null);
            }
        }

        /// <summary>The cached part of slot I, re-fetched when it is gone or no longer under the slot.
        /// A cached miss stays a miss until the cache is rebuilt.</summary>
        static T Part<T>(List<T> cache, int i, RectTransform el) where T : Component
        {
            // A cached component is used while it still sits under the slot. A true null entry (a
            // lookup that found nothing) stays null while the cache is fresh. An entry that is
            // only null by Unity's check marks the cache stale and is looked up directly for now.
            T hit = i < cache.Count ? cache[i] : null;
            if (hit != null && hit.transform.IsChildOf(el)) return hit;
            if (i < cache.Count && ReferenceEquals(hit, null) && !_elemCacheStale) return null;
            _elemCacheStale = true;
            return el.GetComponent<T>();
        }

        static void SlotBacks(bool on)
        {
            if (_fIcon == null) _fIcon = AccessTools.Field(typeof(InventoryElement), "m_icon");
            EnsureElemCache();
            for (int i = 0; i < Elems.Count; i++)
            {
                RectTransform el = Elems[i];
                if (el == null) continue;
                Image back = Part(ElemBacks, i, el);
                if (back == null) continue;
                float alpha;
                if (!BackAlpha.TryGetValue(back, out alpha))
                {
                    alpha = back.color.a;
                    BackAlpha[back] = alpha;
                }
                bool filled = false;
                if (on && _fIcon != null)
                {
                    InventoryElement ie = Part(ElemIEs, i, el);
                    if (!ReferenceEquals(ie, null))
                    {
                        Image icon = _fIcon.GetValue(ie) as Image;
                        if (!ReferenceEquals(icon, null))
                            filled = icon.enabled && icon.gameObject.activeInHierarchy && icon.sprite != null;
                    }
                }
                bool hideEmpty = VeldeVelPlugin.InventoryHideEmptyBacks.Value;
                // Empty backs keep their original alpha unless hide-empty is on; filled ones fade
                // only when the switch is on, which is the only case that checks the icon.
                float target = filled || hideEmpty ? 0f : alpha;
                SlotBorder.Show(el, hideEmpty, !filled);
                Color c = back.color;
                if (Mathf.Abs(c.a - target) > 0.001f)
                {
                    c.a = target;
                    back.color = c;
                }
            }
            // Destroyed images are pruned from BackAlpha only once it passes 400 entries, not on
            // every pass.
            if (BackAlpha.Count > 400)
            {
                List<Image> gone = new List<Image>();
                foreach (Image img in BackAlpha.Keys)
                    if (img == null) gone.Add(img);
                foreach (Image img in gone) BackAlpha.Remove(img);
            }
        }

        /// <summary>Re-tints the durability bars of the player grid right away.</summary>
        internal static void TintNow(InventoryGrid grid)
        {
            // Works only on the player grid of the current InventoryGui and with durability
            // colours on; the slot index maps to the inventory position as in DurColour.
            if (_gui == null || grid != _gui.m_playerGrid || !VeldeVelPlugin.DurabilityColors.Value) return;
            if (_fDurability == null) _fDurability = AccessTools.Field(typeof(InventoryElement), "m_durability");
            EnsureElemCache();
            for (int i = 0; i < Elems.Count; i++)
            {
                RectTransform el = Elems[i];
                if (el == null) continue;
                InventoryElement ie = Part(ElemIEs, i, el);
                if (ReferenceEquals(ie, null)) continue;
                GameObject du = Go(_fDurability?.GetValue(ie));
                if (du != null) DurColour(du, i);
            }
        }

        static void DurColour(GameObject du, int index)
        {
            if (!VeldeVelPlugin.DurabilityColors.Value || !du.activeInHierarchy) return;
            Player p = Player.m_localPlayer;
            if (p == null || _width <= 0) return;
            // Slot index i is read as column i % _width and row i / _width; width 8 and index 19
            // give column 3, row 2.
            ItemDrop.ItemData item = p.GetInventory().GetItemAt(index % _width, index / _width);
            if (item == null || item.m_shared == null || !item.m_shared.m_useDurability) return;
            int id = du.GetInstanceID();
            Graphic[] fills;
            // The fills are every Graphic under the bar except the bar's own, or the bar's own
            // graphic when there is nothing below it; the result is cached per bar id.
            if (!DurFills.TryGetValue(id, out fills))
            {
                List<Graphic> found = new List<Graphic>();
                foreach (Graphic g in du.GetComponentsInChildren<Graphic>(true))
                    if (g.transform != du.transform) found.Add(g);
                if (found.Count == 0)
                {
                    Graphic own = du.GetComponent<Graphic>();
                    if (own != null) found.Add(own);
                }
                fills = found.ToArray();
                DurFills[id] = fills;
            }
            Color colour = HotbarScaler.DurabilityColor(item.GetDurabilityPercentage());
            foreach (Graphic g in fills)
                if (g != null && g.color != colour) g.color = colour;
            BarKeeps(du, colour);
        }

        /// <summary>Sets the bar's remembered original colour, so the game does not paint it back.</summary>
        internal static void BarKeeps(GameObject du, Color c)
        {
            if (du == null) return;
            int id = du.GetInstanceID();
            Color set;
            // Skipped when this colour was already written for this bar.
            if (BarOrigSet.TryGetValue(id, out set) && set == c) return;
            Component bar = du.GetComponent("GuiBar");
            if (bar == null) return;
            // _barOrig comes from the first bar's type and is reused for every bar.
            if (_barOrig == null) _barOrig = AccessTools.Field(bar.GetType(), "m_originalColor");
            if (_barOrig == null) return;
            try
            {
                // Each bar's original colour is saved once, before the first write, so BarRestore
                // can return to the game's value; dead keys are pruned once the map passes 500.
                if (!BarTrue.ContainsKey(du))
                {
                    if (BarTrue.Count > 500)
                    {
                        List<GameObject> gone = new List<GameObject>();
                        foreach (GameObject g in BarTrue.Keys)
                            if (g == null) gone.Add(g);
                        foreach (GameObject g in gone) BarTrue.Remove(g);
                    }
                    BarTrue[du] = (Color)_barOrig.GetValue(bar);
                }
                _barOrig.SetValue(bar, c);
                BarOrigSet[id] = c;
                // BarOrigSet is emptied past 500 entries, after which colours are written again on
                // the next call.
                if (BarOrigSet.Count > 500) BarOrigSet.Clear();
            }
            catch { }
        }

        /// <summary>Gives the bar back its own original colour.</summary>
        internal static void BarRestore(GameObject du)
        {
            if (du == null) return;
            int id = du.GetInstanceID();
            Color orig;
            // Only bars written by BarKeeps and with a saved original are restored. The id is then
            // forgotten, so the next BarKeeps writes again while BarTrue keeps the original.
            if (!BarTrue.TryGetValue(du, out orig) || !BarOrigSet.ContainsKey(id)) return;
            Component bar = du.GetComponent("GuiBar");
            if (bar != null && _barOrig != null)
            {
                try { _barOrig.SetValue(bar, orig); }
                catch { }
            }
            BarOrigSet.Remove(id);
        }

        /// <summary>
        /// A GameObject as it is, a Component's GameObject, else null.
        /// </summary>
        static GameObject Go(object o)
        {
            GameObject go = o as GameObject;
            if (!(o is GameObject))
            {
                Component c = o as Component;
                if (!(o is Component)) return null;
                go = c.gameObject;
            }
            return go;
        }

        /// <summary>Square slots, the equipped marker as a board, the stack count, durability tint and
        /// quality stars, per slot.</summary>
        static void SlotDress()
        {
            if (_fEquiped == null) _fEquiped = AccessTools.Field(typeof(InventoryElement), "m_equiped");
            if (_fDurability == null) _fDurability = AccessTools.Field(typeof(InventoryElement), "m_durability");
            bool square = VeldeVelPlugin.InventorySquareSlots.Value;
            float durH = VeldeVelPlugin.InventoryDurabilityHeight.Value;
            Color outline = VeldeVelPlugin.SelectedColor.Value;
            Sprite eqBoard = Skin.Load("hotbar_equipped", new Vector4(0, 0, 0, 0));
            EnsureElemCache();
            for (int i = 0; i < Elems.Count; i++)
            {
                RectTransform el = Elems[i];
                if (el == null) continue;
                InventoryElement ie = Part(ElemIEs, i, el);
                if (ie == null) continue;
                int id = el.GetInstanceID();
                // Dressed.Add is true only the first time a slot id is seen. That gates one-time
                // work: stripping effects from the selected, queued and drop-focus markers and
                // squaring the back.
                bool first = Dressed.Add(id);
                if (first)
                {
                    foreach (string f in new[] { "m_selected", "m_queued", "m_dropFocus" })
                    {
                        GameObject g = Go(AccessTools.Field(typeof(InventoryElement), f)?.GetValue(ie));
                        if (g != null) HotbarScaler.StripEffects(g);
                    }
                }
                if (square && first)
                {
                    Image back = el.GetComponent<Image>();
                    if (back != null && back.sprite != null)
                    {
                        // With no sprite, the back draws as a plain rectangle in its colour.
                        back.sprite = null;
                        back.type = Image.Type.Simple;
                    }
                }

                // The equipped marker becomes a board in the selection colour.
                GameObject eq = Go(_fEquiped?.GetValue(ie));
                if (square && eq != null)
                {
                    int eqId = eq.GetInstanceID();
                    Graphic[] gs;
                    // Each marker's graphics are collected and reskinned once, with mesh effects
                    // off; their colour is set to the selection colour on every pass.
                    if (!EqGraphics.TryGetValue(eqId, out gs))
                    {
                        gs = eq.GetComponentsInChildren<Graphic>(true);
                        foreach (Graphic g in gs)
                        {
                            Image im = g as Image;
                            if (!ReferenceEquals(im, null) && eqBoard != null) { im.sprite = eqBoard; im.type = Image.Type.Simple; }
                        }
                        foreach (BaseMeshEffect eff in eq.GetComponentsInChildren<BaseMeshEffect>(true)) eff.enabled = false;
                        EqGraphics[eqId] = gs;
                    }
                    for (int g = 0; g < gs.Length; g++)
                        if (gs[g] != null && gs[g].color != outline) gs[g].color = outline;
                    // The outline follows whether the marker is active and not a disabled
                    // Behaviour; a marker stored as a GameObject counts as enabled.
                    HotbarScaler.Outline(eq, eqId, eq.activeInHierarchy && (_fEquiped.GetValue(ie) as Behaviour)?.enabled != false);
                }

                Amount(ie, el, id);
                GameObject du = Go(_fDurability?.GetValue(ie));
                if (du != null) DurColour(du, i);
                if (_fQuality == null) _fQuality = AccessTools.Field(typeof(InventoryElement), "m_quality");
                QualityStars.Apply(_fQuality?.GetValue(ie) as Graphic, VeldeVelPlugin.QualityStars.Value);
                // The durability bar stands at the bottom centre of the slot, as wide as most of the slot.
                if (du != null)
                {
                    RectTransform fr = du.transform as RectTransform;
                    if (!ReferenceEquals(fr, null))
                    {
                        // The first time, the bar is re-anchored to the slot's bottom centre,
                        // keeping its size; after that only its position and scale are set.
                        if (first)
                        {
                            Vector2 fsd = fr.rect.size;
                            fr.anchorMin = fr.anchorMax = new Vector2(0.5f, 0f);
                            fr.pivot = new Vector2(0.5f, 0f);
                            fr.sizeDelta = fsd;
                        }
                        Tx.Anchored(fr, Vector2.zero);
                        // The horizontal scale stretches the bar to 88% of the slot width; slot 70
                        // and bar 50 give 1.232. The vertical scale is the configured height
                        // clamped to 0.1..2.
                        float fw = fr.rect.width > 1f ? el.rect.width * 0.88f / fr.rect.width : 1f;
                        Tx.Scale(fr, new Vector3(fw, Mathf.Clamp(durH, 0.1f, 2f), 1f));
                    }
                }
            }
            // Dressed only ever adds.
            if (Dressed.Count > 2000) Dressed.Clear();
        }

        /// <summary>The stack count: the game's own label restyled, or our own digits in the slot's
        /// bottom-right corner.</summary>
        static void Amount(InventoryElement ie, RectTransform el, int id)
        {
            if (_fAmount == null) _fAmount = AccessTools.Field(typeof(InventoryElement), "m_amount");
            Graphic g = _fAmount?.GetValue(ie) as Graphic;
            if (ReferenceEquals(g, null)) return;
            float size = VeldeVelPlugin.InventoryAmountSize.Value;
            DigitText dt;
            Amounts.TryGetValue(id, out dt);
            // A size near zero hands the count back to the game's label and hides our digits.
            if (size <= 0.01f)
            {
                Tx.Enabled(g, true);
                if (dt != null) Tx.Enabled(dt, false);
                return;
            }
            // With the game-font option, the game's own label is shown and restyled and our digits
            // are hidden.
            if (VeldeVelPlugin.InventoryAmountGameFont.Value)
            {
                if (dt != null) Tx.Enabled(dt, false);
                if (g.canvasRenderer.GetAlpha() < 1f) g.canvasRenderer.SetAlpha(1f);
                GameAmount(g, size);
                return;
            }
            if (_textProp == null) _textProp = AccessTools.Property(g.GetType(), "text");
            // Text is read only from an enabled, active label; the label's renderer alpha is then
            // zeroed, so only our digits show.
            string s = g.enabled && g.gameObject.activeInHierarchy ? (_textProp?.GetValue(g, null) as string ?? "").Trim() : "";
            if (g.canvasRenderer.GetAlpha() > 0f) g.canvasRenderer.SetAlpha(0f);
            if (dt == null)
            {
                // Entries die with their slot and nothing else removes them.
                if (Amounts.Count > 400) PruneAmounts();
                dt = DigitText.Create("VikingAmount", el);
                RectTransform dr = ((Graphic)dt).rectTransform;
                dr.anchorMin = dr.anchorMax = el.pivot;
                dr.pivot = new Vector2(0.5f, 0.5f);
                Amounts[id] = dt;
            }
            Tx.Enabled(dt, !s.Equals("")); if (s.Equals("")) return;
            Tx.Last(dt.transform);
            dt.SetText(s.Replace(" ", ""), size, VeldeVelPlugin.Font.Value);
            Rect r = el.rect;
            // The digits end 4 in from the slot's right edge, and their centre sits 5 plus half
            // the size above the bottom. Example: slot xMax 35 and yMin -35, text width 14 and
            // size 16 give (24, -22).
            Vector2 at = new Vector2(r.xMax - 4f - dt.TextWidth * 0.5f, r.yMin + 5f + size * 0.5f);
            Tx.Anchored(((Graphic)dt).rectTransform, at);
            dt.Shadow = 1.5f;
            Color amt = VeldeVelPlugin.NumberColor.Value;
            if (((Graphic)dt).color != amt) ((Graphic)dt).color = amt;
        }

        /// <summary>Drops the stack-count labels whose slot is gone.</summary>
        static void PruneAmounts()
        {
            // Destroyed labels are caught by Unity's null check and removed by key.
            List<int> gone = new List<int>();
            foreach (KeyValuePair<int, DigitText> k in Amounts)
                if (k.Value == null) gone.Add(k.Key);
            foreach (int k in gone) Amounts.Remove(k);
        }

        /// <summary>Styles the game's own stack-count label: stretched over the slot with a small inset,
        /// bottom-right aligned, at the chosen size and colour.</summary>
        static void GameAmount(Graphic g, float size)
        {
            RectTransform r = g.rectTransform;
            Vector2 offMin = new Vector2(4f, 5f);
            Vector2 offMax = new Vector2(-4f, -2f);
            // The label is stretched over the slot with insets of 4 left and right, 5 at the
            // bottom and 2 at the top; each value is written only when it differs.
            if (r.anchorMin != Vector2.zero || r.anchorMax != Vector2.one)
            {
                r.anchorMin = Vector2.zero;
                r.anchorMax = Vector2.one;
            }
            if (r.offsetMin != offMin) r.offsetMin = offMin;
            if (r.offsetMax != offMax) r.offsetMax = offMax;
            Color colour = VeldeVelPlugin.NumberColor.Value;
            if (g.color != colour) g.color = colour;
            int id = g.GetInstanceID();
            // The reflected font settings are applied once per label id; the id set is emptied
            // past 2000.
            if (AmountStyled.Contains(id)) return;
            if (AmountStyled.Count > 2000) AmountStyled.Clear();
            AmountStyled.Add(id);
            Type t = g.GetType();
            // The property lookups come from the first label's type and are reused for all labels.
            if (_amSize == null)
            {
                _amSize = AccessTools.Property(t, "fontSize");
                _amAlign = AccessTools.Property(t, "alignment");
                _amAuto = AccessTools.Property(t, "enableAutoSizing");
                _amMargin = AccessTools.Property(t, "margin");
            }
            try
            {
                _amAuto?.SetValue(g, false, null);
                _amSize?.SetValue(g, size, null);
                if (_amAlign != null && _amAlign.PropertyType.IsEnum)
                    _amAlign.SetValue(g, Enum.Parse(_amAlign.PropertyType, "BottomRight"), null);
                if (_amMargin != null && _amMargin.PropertyType == typeof(Vector4))
                    _amMargin.SetValue(g, Vector4.zero, null);
            }
            catch (Exception ex)
            {
                Quiet.Warn("Stack count text: " + ex.Message);
            }
        }

        /// <summary>The 1-8 hotbar numbers: the game's binding labels are hidden and our own digits
        /// drawn where they were.</summary>
        static void Numbers1to8(bool on)
        {
            EnsureElemCache();
            for (int c = 0; c < _width && c < Elems.Count; c++)
            {
                RectTransform el = Elems[c];
                if (el == null) continue;
                int id = el.GetInstanceID();
                Transform bind = ElemBindT.Count > c ? ElemBindT[c] : null;
                // The cached binding child is looked up again when it is missing or no longer
                // under the slot, and the cache is updated in place.
                if (bind == null || !bind.IsChildOf(el)) { bind = el.Find("binding"); if (ElemBindT.Count > c) { ElemBindT[c] = bind; ElemBindG[c] = bind != null ? bind.GetComponent<Graphic>() : null; } }
                Graphic bindg = ElemBindG.Count > c ? ElemBindG[c] : bind != null ? bind.GetComponent<Graphic>() : null;
                if (bindg != null)
                {
                    if (!Bindings.Contains(bindg)) Bindings.Add(bindg);
                    // The game's binding label shows only while our digits are off.
                    Tx.Enabled(bindg, !on);
                }

                DigitText num;
                Numbers.TryGetValue(id, out num);
                if (!on)
                {
                    if (num != null) Tx.Enabled(num, false);
                    continue;
                }

                if (num == null)
                {
                    num = DigitText.Create("VikingNumber", el);
                    RectTransform nr = ((Graphic)num).rectTransform;
                    nr.anchorMin = nr.anchorMax = el.pivot;
                    nr.pivot = new Vector2(0.5f, 0.5f);
                    Numbers[id] = num;
                }
                Tx.Enabled(num, true);
                Tx.Last(num.transform);
                Vector2 at;
                RectTransform br = bind as RectTransform;
                if (!ReferenceEquals(br, null))
                    at = (Vector2)el.InverseTransformPoint(br.TransformPoint(br.rect.center));
                else
                {
                    Rect r = el.rect;
                    at = new Vector2(r.xMin + 10f, r.yMax - 10f);
                }
                Tx.Anchored(((Graphic)num).rectTransform, at);
                // Column c shows c + 1, so an 8-wide grid shows 1 to 8.
                num.SetText(NumberText.Int(c + 1), VeldeVelPlugin.InventoryNumberSize.Value, VeldeVelPlugin.Font.Value);
                num.Shadow = 1.5f;
                Color num_ = VeldeVelPlugin.NumberColor.Value;
                if (((Graphic)num).color != num_) ((Graphic)num).color = num_;
            }
        }

        /// <summary>The screen's left edge in panel units, read from the root canvas.</summary>
        static float ScreenLeft()
        {
            // C[0] is the root canvas's bottom-left corner; with no canvas the edge counts as 0.
            Canvas cv = _panel.GetComponentInParent<Canvas>();
            RectTransform root = cv != null ? cv.rootCanvas.transform as RectTransform : null;
            if (root == null) return 0f;
            root.GetWorldCorners(C);
            return _panel.InverseTransformPoint(C[0]).x;
        }

        /// <summary>Slides the panel's own children sideways so the backpack sits at the screen's
        /// centre, without running into the crafting board or off the screen's left edge.</summary>
        static void Centre(InventoryGui gui, float minX, float maxX)
        {
            if (_cont == null) _cont = InventoryReflection.Gui("m_container")?.GetValue(gui) as RectTransform;
            float want = 0f;
            if (!float.IsNaN(minX))
            {
                Canvas cv = _panel.GetComponentInParent<Canvas>();
                RectTransform root = cv != null ? cv.rootCanvas.transform as RectTransform : null;
                if (root == null) return;
                root.GetWorldCorners(C);
                float sl = _panel.InverseTransformPoint(C[0]).x, sr = _panel.InverseTransformPoint(C[2]).x;
                // d would put the span's middle on the screen's middle. It is cut so the right
                // edge stays 16 left of a crafting board that lies to its right, then raised so
                // the left edge stays at least 8 in from the screen. Example: screen -960..960 and
                // span -700..100 give 300; a board at 250 cuts it to 134.
                float d = (sl + sr) * 0.5f - (minX + maxX) * 0.5f;

                RectTransform ct = InventoryReflection.Gui("m_crafting")?.GetValue(gui) as RectTransform;
                if (ct != null)
                {
                    ct.GetWorldCorners(C);
                    float craftLeft = _panel.InverseTransformPoint(C[0]).x;
                    if (craftLeft > maxX) d = Mathf.Min(d, craftLeft - 16f - maxX);
                }
                d = Mathf.Max(d, sl + 8f - minX);
                // minX and maxX are measured after the current slide, so the new total is the old
                // slide plus d.
                want = _hShift + d;
            }
            // Changes under one unit are ignored.
            if (Mathf.Abs(want - _hShift) < 1f) return;
            // Right after opening the layout is still settling, so an existing slide is held.
            if (!float.IsNaN(minX) && Time.unscaledTime - _openedAt < 0.6f && _hShift != 0f) return;
            _hShift = want;
            ShiftKids(_panel);
        }

        static void MakeRoomAbove(InventoryGui gui, float wantTop)
        {
            if (_cont == null) _cont = InventoryReflection.Gui("m_container")?.GetValue(gui) as RectTransform;
            float want = 0f;
            if (!float.IsNegativeInfinity(wantTop))
            {
                Canvas cv = _panel.GetComponentInParent<Canvas>();
                RectTransform root = cv != null ? cv.rootCanvas.transform as RectTransform : null;
                if (root == null) return;
                root.GetWorldCorners(C);
                // C[1] is the canvas's top-left corner. The slide grows until wantTop is 8 below
                // the screen top, and never goes negative. Example: top 540, wantTop 560 and no
                // slide give 28.
                float top = _panel.InverseTransformPoint(C[1]).y;
                want = Mathf.Max(0f, _roomShift + (wantTop + 8f - top));
            }
            if (Mathf.Abs(want - _roomShift) < 1f) return;
            // An existing slide is held during the first 0.6 s after opening, as in Centre.
            if (_roomShift > 0f && !float.IsNegativeInfinity(wantTop) && Time.unscaledTime - _openedAt < 0.6f) return;
            _roomShift = want;
            ShiftKids(_panel);
        }

        /// <summary>Moves the panel's own children, except ours, to the current slide.</summary>
        static void ShiftKids(Transform parent)
        {
            // The two slides combine into one offset: x is the centring slide, and y moves down by
            // the room slide. Each direct child moves by the difference from what it already
            // received, so repeated calls change nothing; RH_ children stay put.
            Vector2 slide = new Vector2(_hShift, -_roomShift);
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.name.StartsWith("RH_")) continue;
                Vector2 slid;
                Shifted.TryGetValue(child, out slid);
                Vector2 step = slide - slid;
                if (step.sqrMagnitude < 0.0001f) continue;
                child.localPosition += new Vector3(step.x, step.y, 0f);
                Shifted[child] = slide;
            }
        }

        static void GridRootRay(InventoryGui gui, bool on)
        {
            // The player grid's root and its parents can be full panel sheets whose transparent pixels
            // catch the cursor, so they stay non-interactive while the backpack is split.
            RectTransform root = gui != null && gui.m_playerGrid != null ? gui.m_playerGrid.m_gridRoot : null;
            // With on, raycasts taken earlier are given back. With off, the walk goes from the
            // grid root up to, but not including, the panel and turns off raycasts on graphics
            // other than Text, remembering each one.
            if (on)
            {
                foreach (Graphic g in RootRays)
                    if (g != null) g.raycastTarget = true;
                RootRays.Clear();
                return;
            }
            if (root == null) return;
            for (Transform t = root; t != null && t != _panel; t = t.parent)
            {
                Graphic g = t.GetComponent<Graphic>();
                if (g == null || !g.raycastTarget || g is Text) continue;
                g.raycastTarget = false;
                RootRays.Add(g);
            }
        }

        static void Restore()
        {
            // Slides and the row push go back to zero, faded backdrops and raycasts come back,
            // masks switch on, tabs return to their home places, and every created panel and
            // helper is hidden. The caches stay, so the next split pass starts from them.
            if (_panel == null) return;
            try { Bins.Hide(); } catch { }
            // The no-target values make both slides 0, and neither hold applies to them, so the
            // children always return.
            MakeRoomAbove(_gui, float.NegativeInfinity);
            Centre(_gui, float.NaN, float.NaN);
            Shift(0f);
            foreach (KeyValuePair<Image, Color> f in Faded)
                if (f.Key != null && f.Key.color != f.Value) f.Key.color = f.Value;
            foreach (Image i in Unrayed)
                if (i != null) i.raycastTarget = true;
            Unrayed.Clear();
            GridRootRay(_gui, true);
            for (int i = 0; i < Clips.Count; i++)
                if (Clips[i] != null) Tx.Enabled(Clips[i], true);
            for (int i = 0; i < ClipGraphics.Count; i++)
                if (ClipGraphics[i] != null) Tx.Enabled(ClipGraphics[i], true);

            if (_armorTab != null)
            {
                _armorTab.gameObject.SetActive(true);
                _armorTab.localPosition = _armorHome;
            }
            if (_weightTab != null)
            {
                _weightTab.gameObject.SetActive(true);
            }
            if (_armorDisc != null) Tx.Active(_armorDisc.Root.gameObject, false);
            if (_weightDisc != null) Tx.Active(_weightDisc.Root.gameObject, false);
            if (_weightTab != null) _weightTab.localPosition = _weightHome;
            if (_top != null) Tx.Active(_top.gameObject, false);
            if (_bottom != null) Tx.Active(_bottom.gameObject, false);
            if (_stats != null) Tx.Active(_stats.gameObject, false);
            if (_party != null) Tx.Active(_party.gameObject, false);
            PartyPanel.Hide();
            CharSheet.Hide();
            EquipSlots.Hide();
            CharViewer.Hide();
            if (_statsBoard != null) Tx.Active(_statsBoard.gameObject, false);
            StatsPage.Hide();
            HideDivider();
        }

        /// <summary>Where a page over the crafting board goes. The rect is read once the opening has
        /// settled and kept from then on.</summary>
        static Rect PageRect(InventoryGui gui)
        {
            // Once 0.6 s have passed since opening, each call with a rect that has height
            // refreshes the kept rect. Before that, the rect kept from an earlier opening is used,
            // or Rect.zero when there is none.
            Rect art = CraftArtRect(gui);
            bool settled = Time.unscaledTime - _openedAt > 0.6f;
            if (settled && art.height > 1f)
            {
                _restCraft = art;
                _haveRest = true;
            }
            if (!_haveRest) return settled ? art : Rect.zero;
            return _restCraft;
        }

        /// <summary>The crafting board's own wood art in panel units, or the board's rect when no art
        /// of about the same size is found.</summary>
        static Rect CraftArtRect(InventoryGui gui)
        {
            Rect board = CraftRect(gui);
            RectTransform craft = InventoryReflection.Gui("m_crafting")?.GetValue(gui) as RectTransform;
            if (craft == null || _panel == null) return board;
            // The art is searched once per crafting board: the largest sprite image, not ours and
            // not a shadow, glow or blur, whose world size is within 99% to 108% of the board's.
            if (_craftArtFor != craft || _craftArt == null)
            {
                _craftArtFor = craft;
                _craftArt = null;
                craft.GetWorldCorners(CraftWc);
                float bw = Mathf.Abs(CraftWc[2].x - CraftWc[0].x);
                float bh = Mathf.Abs(CraftWc[2].y - CraftWc[0].y);
                float best = 0f;
                foreach (Image img in craft.GetComponentsInChildren<Image>(true))
                {
                    if (img == null || img.name.StartsWith("RH_") || img.sprite == null) continue;
                    string n = img.name.ToLowerInvariant();
                    if (n.Contains("shadow") || n.Contains("glow") || n.Contains("blur")) continue;
                    img.rectTransform.GetWorldCorners(CraftWc);
                    float w = Mathf.Abs(CraftWc[2].x - CraftWc[0].x);
                    float h = Mathf.Abs(CraftWc[2].y - CraftWc[0].y);
                    if (w < bw * 0.99f || h < bh * 0.99f || w > bw * 1.08f || h > bh * 1.08f) continue;
                    if (w * h > best)
                    {
                        best = w * h;
                        _craftArt = img;
                    }
                }
            }
            if (_craftArt == null) return board;
            _craftArt.rectTransform.GetWorldCorners(CraftWc);
            Vector3 a = _panel.InverseTransformPoint(CraftWc[0]);
            Vector3 b = _panel.InverseTransformPoint(CraftWc[2]);
            Rect r = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
            // The art is used only while its panel-unit rect still matches the board within the
            // same limits; otherwise the board's rect is returned.
            if (r.width < board.width * 0.99f || r.height < board.height * 0.99f || r.width > board.width * 1.08f || r.height > board.height * 1.08f)
                return board;
            return r;
        }

        static Rect CraftRect(InventoryGui gui)
        {
            // The crafting board in panel units, or Rect.zero with no board or panel.
            RectTransform craft = InventoryReflection.Gui("m_crafting")?.GetValue(gui) as RectTransform;
            if (craft == null || _panel == null) return Rect.zero;
            craft.GetWorldCorners(CraftWc);
            Vector3 a = _panel.InverseTransformPoint(CraftWc[0]);
            Vector3 b = _panel.InverseTransformPoint(CraftWc[2]);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        static void HideDivider()
        {
            if (_divDark != null) Tx.Active(_divDark.gameObject, false);
            if (_divLight != null) Tx.Active(_divLight.gameObject, false);
        }

        static Image DividerLine(string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(_panel, false);
            Image img = go.AddComponent<Image>();
            img.raycastTarget = false;
            Material m = WoodMaterial;
            if (m != null) img.material = m;
            return img;
        }

        /// <summary>A carved line between the hotbar and the backpack when both share one panel.</summary>
        static void Divider(Rect all, float y)
        {
            if (_divDark == null || _divDark.transform.parent != _panel)
            {
                _divDark = DividerLine("RH_RowDividerDark");
                _divLight = DividerLine("RH_RowDividerLight");
            }
            // The lines are inset from each side by the left margin, at least 16.
            float width = all.width - 2f * Mathf.Max(_padL, 16f);
            for (int i = 0; i < 2; i++)
            {
                Image line = i == 0 ? _divDark : _divLight;
                Tx.Active(line.gameObject, true);
                Tx.Anchors(line.rectTransform, _panel.pivot, _panel.pivot, new Vector2(0.5f, 0.5f));
            }
            // The dark line sits 1 above y and the light one 1 below, like a carved groove.
            Tx.Anchored(_divDark.rectTransform, new Vector2(all.center.x, y + 1f));
            Tx.Size(_divDark.rectTransform, new Vector2(width, 2f));
            Tx.Anchored(_divLight.rectTransform, new Vector2(all.center.x, y - 1f));
            Tx.Size(_divLight.rectTransform, new Vector2(width, 1.5f));
            Color dark = new Color(0f, 0f, 0f, 0.45f);
            Color light = new Color(0.62f, 0.48f, 0.3f, 0.55f);
            if (_divDark.color != dark) _divDark.color = dark;
            if (_divLight.color != light) _divLight.color = light;
            // Both lines go directly after the hotbar panel in sibling order, so they draw over
            // it.
            int at = _top != null ? _top.transform.GetSiblingIndex() + 1 : 0;
            if (_divDark.transform.GetSiblingIndex() != at) _divDark.transform.SetSiblingIndex(at);
            if (_divLight.transform.GetSiblingIndex() != at + 1) _divLight.transform.SetSiblingIndex(at + 1);
        }

        /// <summary>The largest plain wood image on the crafting board, found once per menu.</summary>
        static Image GameWood(InventoryGui gui)
        {
            if (_woodLooked) return _gameWood;
            _woodLooked = true;
            RectTransform craft = InventoryReflection.Gui("m_crafting")?.GetValue(gui) as RectTransform;
            if (craft == null)
            {
                VeldeVelPlugin.Log.LogWarning("Backpack panels: the crafting panel was not found; using the mod's own wood.");
                return null;
            }
            float best = 0f;
            foreach (Image img in craft.GetComponentsInChildren<Image>(true))
            {
                // Candidates are sprite images at least half opaque and of low saturation (0.25 at
                // most), not inside buttons or toggles and not shadow, glow, blur or icon art. The
                // largest world area wins, and a name containing wood counts 1.5 times.
                if (img.sprite == null || img.color.a < 0.5f) continue;
                float hue, sat, val;
                Color.RGBToHSV(img.color, out hue, out sat, out val);
                if (sat > 0.25f || img.GetComponentInParent<Button>() != null || img.GetComponentInParent<Toggle>() != null) continue;
                string k = (img.name + " " + img.sprite.name).ToLowerInvariant();
                if (k.Contains("shadow") || k.Contains("glow") || k.Contains("blur") || k.Contains("icon")) continue;
                Rect r = img.rectTransform.rect;
                float area = Mathf.Abs(r.width * r.height * img.rectTransform.lossyScale.x * img.rectTransform.lossyScale.y);
                if (k.Contains("wood")) area *= 1.5f;
                Picks.Add("game wood candidate: " + img.name + " sprite=" + img.sprite.name + " type=" + img.type + " area=" + area.ToString("0"));
                if (area > best)
                {
                    best = area;
                    _gameWood = img;
                }
            }
            if (_gameWood != null) Picks.Add("game wood used: " + _gameWood.name + " (" + _gameWood.sprite.name + ")");
            return _gameWood;
        }

        internal static Material WoodMaterialFor(InventoryGui gui)
        {
            if (gui == null) return null;
            Image wood = GameWood(gui);
            return wood != null ? wood.material : null;
        }

        internal static Material WoodMaterial
        {
            get
            {
                // Null until a gui is bound; GameWood searches only once, so the second call is a
                // cached read.
                if (_gui == null || GameWood(_gui) == null) return null;
                return GameWood(_gui).material;
            }
        }

        /// <summary>Darkens or lightens every image that uses the game's wood, at most once a second.</summary>
        static void ShadeWood(InventoryGui gui)
        {
            if (Time.unscaledTime < _woodShadeAt) return;
            _woodShadeAt = Time.unscaledTime + 1f;
            Image wood = GameWood(gui);
            if (wood == null || wood.sprite == null) return;
            float shade = Mathf.Clamp(VeldeVelPlugin.WoodShade.Value, 0.3f, 1.2f);
            foreach (Image img in gui.GetComponentsInChildren<Image>(true))
            {
                // Only images sharing the wood sprite are shaded; our RH_ images are skipped,
                // since Dress and WoodOn shade them.
                if (img.sprite != wood.sprite || img.name.StartsWith("RH_")) continue;
                Color home;
                // Each image's colour at first sight is its home, so the shade always multiplies
                // the home colour and never compounds. A home grey of 0.8 at shade 0.5 gives 0.4,
                // and a later shade of 1 gives 0.8 again.
                if (!WoodHome.TryGetValue(img, out home))
                {
                    home = img.color;
                    WoodHome[img] = home;
                }
                Color want = new Color(home.r * shade, home.g * shade, home.b * shade, home.a);
                if (img.color != want) img.color = want;
            }
        }

        /// <summary>Dresses an image of another part of the mod in the game's wood.</summary>
        internal static void WoodOn(Image img)
        {
            InventoryGui gui = _gui != null ? _gui : InventoryGui.instance;
            Image wood = VeldeVelPlugin.InventoryGameWood.Value && gui != null ? GameWood(gui) : null;
            if (wood == null)
            {
                Dress(img);
                return;
            }
            // Sprite, type, material and pixel density are copied only when the sprite differs.
            // The tint is the wood's home colour, or its current colour when it was never shaded,
            // times the shade, fully opaque.
            if (img.sprite != wood.sprite)
            {
                img.sprite = wood.sprite;
                img.type = wood.type;
                img.material = wood.material;
                img.pixelsPerUnitMultiplier = wood.pixelsPerUnitMultiplier;
            }
            Color home;
            Color baseColour = WoodHome.TryGetValue(wood, out home) ? home : wood.color;
            float shade = Mathf.Clamp(VeldeVelPlugin.WoodShade.Value, 0.3f, 1.2f);
            Color want = new Color(baseColour.r * shade, baseColour.g * shade, baseColour.b * shade, 1f);
            if (img.color != want) img.color = want;
        }

        /// <summary>Gives a panel its look: the game's wood, else the skin's backpack panel, else a
        /// plain dark brown.</summary>
        static void Dress(Image img)
        {
            Image wood = VeldeVelPlugin.InventoryGameWood.Value && _gui != null ? GameWood(_gui) : null;
            if (wood != null)
            {
                if (img.sprite != wood.sprite)
                {
                    img.sprite = wood.sprite;
                    img.type = wood.type;
                    img.material = wood.material;
                    img.pixelsPerUnitMultiplier = wood.pixelsPerUnitMultiplier;
                }
                Color home;
                Color baseColour = WoodHome.TryGetValue(wood, out home) ? home : wood.color;
                float shade = Mathf.Clamp(VeldeVelPlugin.WoodShade.Value, 0.3f, 1.2f);
                Color want = new Color(baseColour.r * shade, baseColour.g * shade, baseColour.b * shade, 1f);
                if (img.color != want) img.color = want;
                return;
            }
            // Skin fallback: set once, sliced at twice the pixel density and white.
            Sprite skin = Skin.Load("backpack_panel", PanelBorder);
            if (skin != null)
            {
                if (img.sprite != skin)
                {
                    img.sprite = skin;
                    img.type = Image.Type.Sliced;
                    img.pixelsPerUnitMultiplier = 2f;
                    img.material = null;
                    img.color = Color.white;
                }
                return;
            }
            // Last fallback is a plain dark brown rectangle, set when a sprite is present or the
            // image is mostly transparent.
            if (img.sprite != null || img.color.a < 0.5f)
            {
                img.sprite = null;
                img.color = new Color(0.16f, 0.11f, 0.07f, 0.92f);
            }
        }

        static Image Panel(Image img, string name, Rect r)
        {
            // Created once as the panel's first child, so it draws behind the game's own children.
            // On each pass it is dressed, shown and placed on r in panel units.
            if (img == null)
            {
                GameObject go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(_panel, false);
                go.transform.SetAsFirstSibling();
                img = go.AddComponent<Image>();
                img.raycastTarget = true;
            }
            Dress(img);
            Tx.Active(img.gameObject, true);
            RectTransform rt = img.rectTransform;
            Tx.Anchors(rt, _panel.pivot, _panel.pivot, new Vector2(0.5f, 0.5f));
            Tx.Anchored(rt, r.center);
            Tx.Size(rt, r.size);
            return img;
        }

        static void MoveCenter(RectTransform t, Vector2 panelPoint)
        {
            // Moves t in world space so its rect centre lands on a panel-unit point; z stays.
            Vector3 now = t.TransformPoint(t.rect.center);
            Vector3 step = _panel.TransformPoint(panelPoint) - now;
            step.z = 0f;
            if (step.sqrMagnitude > 0.0001f) t.position += step;
        }

        static Vector2 LocalSize(RectTransform t)
        {
            return Local(t).size;
        }

        /// <summary>A rect in the player panel's units.</summary>
        static Rect Local(RectTransform t)
        {
            // Min and max are taken per axis, so a mirrored transform still gives a positive rect.
            t.GetWorldCorners(C);
            Vector3 a = _panel.InverseTransformPoint(C[0]);
            Vector3 b = _panel.InverseTransformPoint(C[2]);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        /// <summary>The panel-unit bounds of slots FROM to TO.</summary>
        static Rect Bounds(int from, int to)
        {
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            // Covers slots from..to-1 and skips null ones; an empty range gives a zero rect at the
            // origin.
            for (int i = from; i < to && i < Elems.Count; i++)
            {
                if (Elems[i] == null) continue;
                Rect r = Local(Elems[i]);
                minX = Mathf.Min(minX, r.xMin);
                minY = Mathf.Min(minY, r.yMin);
                maxX = Mathf.Max(maxX, r.xMax);
                maxY = Mathf.Max(maxY, r.yMax);
            }
            return minX > maxX ? new Rect(0f, 0f, 0f, 0f) : Rect.MinMaxRect(minX, minY, maxX, maxY);
        }

        static void Dump(InventoryGui gui)
        {
            // Lists the grid size, the first row gap, the margins, the backdrop candidates, the
            // masks and tabs, then the panel tree and the chest's rect in panel units.
            StringBuilder sb = new StringBuilder("VeldeVel backpack panel layout (LogPanelTree):\n");
            sb.Append("  grid width ").Append(_width).Append(", slots ").Append(Elems.Count)
                .Append(", row gap at start ").Append(_gap0.ToString("0.0"))
                .Append(", pads L/R/T/B ").Append(_padL.ToString("0")).Append('/').Append(_padR.ToString("0"))
                .Append('/').Append(_padT.ToString("0")).Append('/').Append(_padB.ToString("0")).Append('\n');
            foreach (string pick in Picks) sb.Append("  background candidate: ").Append(pick).Append('\n');
            sb.Append("  background copied: ")
                .Append(_style != null ? _style.name + " (" + (_style.sprite != null ? _style.sprite.name : "no sprite") + ")" : "none")
                .Append(", faded: ").Append(Faded.Count).Append('\n');
            sb.Append("  masks over the grid switched off: ").Append(Clips.Count).Append('\n');
            sb.Append("  armor tab: ").Append(_armorTab != null ? _armorTab.name : "none")
                .Append(", weight tab: ").Append(_weightTab != null ? _weightTab.name : "none").Append('\n');
            Walk(sb, _panel, 0, gui.m_playerGrid != null ? gui.m_playerGrid.m_gridRoot : null);
            RectTransform cont = InventoryReflection.Gui("m_container")?.GetValue(gui) as RectTransform;
            if (cont != null)
                sb.Append("  container panel (chest) in player-panel units: ").Append(Local(cont)).Append('\n');
            VeldeVelPlugin.Log.LogInfo(sb.ToString());
        }

        static void Walk(StringBuilder sb, Transform t, int depth, Transform gridRoot)
        {
            // Stops below depth 4. Each line is indented two spaces per level and lists the name,
            // the rect in player-panel units and every component except the Transform.
            if (depth > 4) return;
            sb.Append(' ', 2 + depth * 2).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (off)");
            RectTransform rt = t as RectTransform;
            if (!ReferenceEquals(rt, null)) sb.Append(' ').Append(Local(rt).ToString());
            foreach (Component c in t.GetComponents<Component>())
                if (c != null && !(c is Transform)) sb.Append(" [").Append(c.GetType().Name).Append(']');
            sb.Append('\n');
            // Only the first slot of a grid is listed.
            int shown = t == gridRoot ? Mathf.Min(1, t.childCount) : t.childCount;
            for (int i = 0; i < shown; i++) Walk(sb, t.GetChild(i), depth + 1, gridRoot);
            if (t == gridRoot && t.childCount > 1)
                sb.Append(' ', 4 + depth * 2).Append("... ").Append(t.childCount - 1).Append(" more slots\n");
        }

        /// <summary>
        /// Parts of one stat disc: the root placed in panel units, the badge fill, rim outline and
        /// icon, the number's components, whether it is the weight disc, and whether a skin sprite
        /// is used (Art), which drops the rim and the tint.
        /// </summary>
        class Disc
        {
            public RectTransform Root;
            public Image Fill;
            public Image Rim;
            public Image Icon;
            public Component[] Num;
            public bool Weight;
            public bool Art;
        }

        /// <summary>Shield and weight badge sprites drawn in code, for when the skin has none.</summary>
        static class Badge
        {
            /// <summary>
            /// Four sprites, indexed weight * 2 + rim.
            /// </summary>
            static readonly Sprite[] Cache = new Sprite[4];

            internal static float Aspect(bool weight)
            {
                // The shield is drawn 0.85 times as wide as high; the weight is square.
                return weight ? 1f : 0.85f;
            }

            /// <summary>
            /// Shape test in a box where y runs -1..1. Shield: the cut corners start beyond |x|
            /// 0.66 and drop 0.8 per unit; below y 0.05 the half-width narrows from 0.8 to 0 at y
            /// -0.98. Weight: a trapezoid from half-width 1 at y -0.94 to 0.7 at 0.32, and a ring
            /// at y 0.62 with radii 0.15..0.32, above y 0.2.
            /// </summary>
            static bool Inside(bool weight, float x, float y)
            {
                if (!weight)
                {
                    // A shield: flat top with cut corners, straight sides, a rounded point below.
                    if (y > 0.92f - Mathf.Max(0f, Mathf.Abs(x) - 0.66f) * 0.8f) return false;
                    if (y >= 0.05f) return Mathf.Abs(x) <= 0.8f;
                    float t = Mathf.Clamp01((0.05f - y) / 1.03f);
                    return y >= -0.98f && Mathf.Abs(x) <= 0.8f * Mathf.Pow(Mathf.Clamp01(1f - Mathf.Pow(t, 1.6f)), 0.9f);
                }
                // A weight: a trapezoid body with a ring on top.
                if (y >= -0.94f && y <= 0.32f)
                {
                    float t = (y + 0.94f) / 1.26f;
                    if (Mathf.Abs(x) <= 1f - 0.3f * t) return true;
                }
                float ring = Mathf.Sqrt(x * x + (y - 0.62f) * (y - 0.62f));
                return y > 0.2f && ring <= 0.32f && ring >= 0.15f;
            }

            internal static Sprite Get(bool weight, bool rim)
            {
                // Each of the four variants is drawn once and then reused.
                int key = (weight ? 2 : 0) + (rim ? 1 : 0);
                if (Cache[key] != null) return Cache[key];
                float aspect = Aspect(weight);
                // Textures are 128 high and 128 times the aspect wide: 109 for the shield and 128
                // for the weight.
                int w = Mathf.RoundToInt(128f * aspect);
                Texture2D tex = new Texture2D(w, 128, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                Color32[] px = new Color32[w * 128];
                // Sixteen points on a circle of radius 0.05. A sample counts as core when all of
                // them are also inside, so the rim is the band about 0.05 wide just inside the
                // outline.
                Vector2[] around = new Vector2[16];
                for (int k = 0; k < 16; k++)
                {
                    float ang = k / 16f * Mathf.PI * 2f;
                    around[k] = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 0.05f;
                }
                for (int y = 0; y < 128; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        float cover = 0f, core = 0f;
                        // 4 by 4 supersampling per pixel. u and v span the box scaled by 1.04,
                        // which leaves a small margin around the shape.
                        for (int sy = 0; sy < 4; sy++)
                        {
                            for (int sx = 0; sx < 4; sx++)
                            {
                                float u = ((x * 4 + sx + 0.5f) / 512f * 2f - aspect) * 1.04f;
                                float v = ((y * 4 + sy + 0.5f) / 512f * 2f - 1f) * 1.04f;
                                if (!Inside(weight, u, v)) continue;
                                cover++;
                                if (rim)
                                {
                                    bool all = true;
                                    for (int k = 0; k < 16 && all; k++)
                                        all = Inside(weight, u + around[k].x, v + around[k].y);
                                    if (all) core++;
                                }
                            }
                        }
                        cover /= 16f;
                        core /= 16f;
                        float t = y / 127f;
                        // Grey brightens from bottom to top, from 0.72 to 1 for the fill and from
                        // 0.78 to 1 for the rim; alpha is coverage, or coverage less core for the
                        // rim.
                        float shade = rim ? Mathf.Lerp(0.78f, 1f, t) : Mathf.Lerp(0.72f, 1f, t);
                        float alpha = rim ? Mathf.Clamp01(cover - core) : cover;
                        byte g = (byte)(shade * 255f);
                        px[y * w + x] = new Color32(g, g, g, (byte)(alpha * 255f));
                    }
                }
                tex.SetPixels32(px);
                tex.Apply();
                // 100 pixels per unit, centred pivot; the sprite is cached for the session.
                Cache[key] = Sprite.Create(tex, new Rect(0f, 0f, w, 128f), new Vector2(0.5f, 0.5f), 100f);
                return Cache[key];
            }
        }
    }
}
