/*
 * Keeps a chosen look per armour slot for the local player in the player's custom data and puts it
 * into the hash and item name that the drawing code passes in by reference, so only what is drawn
 * changes. Swap and SwapName do that substitution. Set stores or removes a slot's value and then
 * calls Refresh, which runs the game's SetupVisEquipment again so the change shows at once. Tick
 * re-applies stored looks 1.5 seconds after a new local Player instance appears. In the inventory,
 * Tabs draws the two mode tabs, Layout draws the look slots and Open builds a popup picker, while
 * MenuTick reads the pointer and clicks each frame to switch Mode, open or close the picker and
 * store choices. All state is static, so only one set of slots and at most one picker exist at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    /// <summary>What you wear and what is drawn are two things. A chosen look from the items the
    /// character already knows is drawn over a worn piece; what is actually equipped never changes.
    /// The choice lives in the player's custom data, one key per slot, and is applied through the
    /// game's own SetupVisEquipment.</summary>
    internal static class Transmog
    {
        internal const float TabH = 40f;
        const string KeyPrefix = "VeldeVel_look_";
        /// <summary>
        /// Precomputed keys for slots 0 to 5, in the same text form that KeyPrefix plus the index
        /// would give.
        /// </summary>
        static readonly string[] Keys = { "VeldeVel_look_0", "VeldeVel_look_1",
                                          "VeldeVel_look_2", "VeldeVel_look_3",
                                          "VeldeVel_look_4", "VeldeVel_look_5" };
        /// <summary>
        /// Indexed by slot: Options filters items by Types[slot] and HasAny walks these six.
        /// SlotNames uses the same order for captions and log text.
        /// </summary>
        static readonly ItemDrop.ItemData.ItemType[] Types = {
            ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Shoulder,
            ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs,
            ItemDrop.ItemData.ItemType.Trinket, ItemDrop.ItemData.ItemType.Utility };
        internal static readonly string[] SlotNames = { "Helmet", "Cape", "Chest", "Legs",
                                                        "Trinket", "Equipment" };

        /// <summary>
        /// False means the Equipment tab and true the Appearance tab. Only a tab click in MenuTick
        /// sets it. Tabs reads it to mark the active tab, and MenuTick reads it to decide whether
        /// look slots react to clicks.
        /// </summary>
        internal static bool Mode;

        /// <summary>
        /// Messages already written. LogOnce prints each distinct text once, because Swap can run
        /// on every visual setup.
        /// </summary>
        static readonly HashSet<string> Logged = new HashSet<string>();
        /// <summary>
        /// The Time.time at which Tick re-applies stored looks. A value of -1 means nothing is
        /// pending.
        /// </summary>
        static float _applyAt = -1f;
        // settled item hashes per prefab name
        static readonly Dictionary<string, int> Hashes = new Dictionary<string, int>();
        // the two tabs above the slots
        static readonly RectTransform[] TabHit = new RectTransform[2];
        /// <summary>
        /// Shadowed text parts of the fallback text tabs. They stay null for a tab that was built
        /// as a clone.
        /// </summary>
        static readonly Component[][] TabText = new Component[2][];
        // clones of the game's own "Craft" tab; the text tabs are only a fallback
        static readonly Button[] GameTab = new Button[2];
        /// <summary>
        /// The first component in each cloned tab whose type name contains TextMeshPro. Its text is
        /// overwritten with the upper-case tab name.
        /// </summary>
        static readonly Component[] TabLabel = new Component[2];
        /// <summary>
        /// Replaced by the measured rect size of a cloned tab. The default is kept when no clone is
        /// made.
        /// </summary>
        static Vector2 _tabSize = new Vector2(130, 36);
        static readonly string[] TabNames = { "Equipment", "Appearance" };
        static readonly string[] TabNamesUpper = { "EQUIPMENT", "APPEARANCE" };

        // the look slots - visual only, they never hold an item
        static readonly LSlot[] Slots = new LSlot[6];
        /// <summary>
        /// The slot the open picker edits, or -1 when no picker is open.
        /// </summary>
        static int _pickSlot = -1;
        static readonly List<Cell> Cells = new List<Cell>();   // the open picker's own cells, for the name line
        /// <summary>
        /// The value highlighted in the picker: the stored look, or the worn item's prefab name
        /// when none is stored. The name line falls back to it when nothing is hovered.
        /// </summary>
        static string _pickCur = "";
        // the picker's one line under its grid - the hovered or current look's name
        static Component[] _pickName;
        /// <summary>
        /// The last text written to the name line, so ShowName can skip redundant writes. Close
        /// resets it.
        /// </summary>
        static string _shownName;
        static Vector2 _pickNameAt;
        static float _pickNameW;

        /// <summary>The custom data key for a slot</summary>
        static string Key(int slot)
        {
            // Any index outside 0 to 5 still gets a distinct key built from the prefix.
            return slot >= 0 && slot < Keys.Length ? Keys[slot] : KeyPrefix + slot;
        }

        /// <summary>Only the first four slots are drawn on the character</summary>
        internal static bool Shown(int slot) { return slot <= 3; }

        /// <summary>
        /// Reads the player's private m_customData by reflection and caches the FieldInfo in
        /// _custom. A null player or a missing field gives null, which Get treats as no look and
        /// Set ignores.
        /// </summary>
        static Dictionary<string, string> Data(Player p)
        {
            if (p == null) return null;
            if (_custom == null) _custom = AccessTools.Field(typeof(Player), "m_customData");
            return _custom?.GetValue(p) as Dictionary<string, string>;
        }

        internal static string Get(Player p, int slot)
        {
            Dictionary<string, string> d = Data(p);
            // Returns an empty string when the key is absent or the stored value is null, so
            // callers only test Length. "-" means hidden, and any other value is an item prefab
            // name.
            return d != null && d.TryGetValue(Key(slot), out string v) && v != null ? v : "";
        }

        static bool HasAny(Player p)
        {
            // Checks all six slots, including the two that are never drawn.
            for (int i = 0; i < Types.Length; i++) if (Get(p, i).Length > 0) return true;
            return false;
        }

        static void Set(Player p, int slot, string v)
        {
            Dictionary<string, string> d = Data(p);
            if (d == null) return;
            // gone rather than stored empty
            if (string.IsNullOrEmpty(v)) d.Remove(Key(slot));
            else d[Key(slot)] = v;
            // Refreshes after every change, so the character is redrawn with the new look at once.
            Refresh(p);
        }

        static bool IsLocal(VisEquipment vis)
        {
            Player p = Player.m_localPlayer;
            // Compares game objects, so a look only changes the local player's drawing and never
            // another character's.
            return p != null && vis != null && vis.gameObject == p.gameObject;
        }

        /// <summary>The item prefab of that name, or null</summary>
        internal static GameObject Prefab(string name)
        {
            // Any exception from the lookup becomes null, just like an unknown name.
            try { return ObjectDB.instance != null && !string.IsNullOrEmpty(name) ? ObjectDB.instance.GetItemPrefab(name) : null; }
            catch { return null; }
        }

        // It never changes what the game thinks is worn, only what is drawn for it
        internal static void Swap(VisEquipment vis, int slot, ref int hash)
        {
            // The hash passed by reference is left as it is when the slot is not drawn, the
            // character is not local, no look is set, the prefab is unknown or no hash can be
            // settled. In those cases the worn item is drawn.
            try
            {
                if (!Shown(slot) || !IsLocal(vis)) return;
                string look = Get(Player.m_localPlayer, slot);
                if (look.Length == 0) return;   // nothing chosen: drawn as worn
                if (look == "-") { hash = 0; return; }   // hidden: nothing drawn
                GameObject prefab = Prefab(look);
                if (prefab == null) { LogOnce("Appearance: no item called " + look + " (look skipped)"); return; }
                // Returns 0 when neither candidate hash maps back to this same prefab.
                int show = Hash(look, prefab);
                if (show == 0) { LogOnce("Appearance: no item number for " + look + " (look skipped)"); return; }
                hash = show;
                LogOnce("Appearance: " + SlotNames[slot] + " shows " + look);
            }
            catch (Exception ex) { LogOnce("Appearance: " + ex.Message); }
        }

        /// <summary>The item name the drawing is set up with, swapped the same way</summary>
        internal static void SwapName(VisEquipment vis, int slot, ref string name)
        {
            try
            {
                // An empty incoming name stays empty, so a look only renames a drawing that
                // already exists. An unknown prefab is skipped without a log line.
                if (string.IsNullOrEmpty(name) || !Shown(slot) || !IsLocal(vis)) return;
                string look = Get(Player.m_localPlayer, slot);
                if (look.Length == 0) return;
                if (look == "-") { name = ""; return; }
                if (Prefab(look) == null) return;
                name = look;
            }
            catch (Exception ex) { LogOnce("Appearance: " + ex.Message); }
        }

        static void LogOnce(string msg)
        {
            // HashSet.Add returns false for a text already seen, which suppresses repeats.
            if (Logged.Add(msg)) VeldeVelPlugin.Log.LogInfo(msg);
        }

        /// <summary>The item number the game uses for a name: the game's own GetStableHashCode,
        /// reached by name, and an own copy of it as fallback - whichever finds the prefab.</summary>
        static int Hash(string str, GameObject prefab)
        {
            // The memo holds only settled answers, so a lookup that failed is tried again on the
            // next call.
            if (Hashes.TryGetValue(str, out int memo)) return memo;
            // The reflective search runs once per session. If the game's method is not found,
            // _gameHash stays null and only OwnHash is tried from then on.
            if (!_gameHashLooked)
            {
                _gameHashLooked = true;
                System.Type ext = null;
                // Tries the assembly-qualified name first and then a search by plain type name.
                try { ext = System.Type.GetType("StringExtensionMethods, assembly_utils"); } catch { }
                if (ext == null) ext = TypeCache.ByName("StringExtensionMethods");
                _gameHash = ext != null ? AccessTools.Method(ext, "GetStableHashCode", new[] { typeof(string) }) : null;
            }
            int a = OwnHash(str);
            // prefer the game's own answer
            int b = a;
            // b keeps OwnHash's result when there is no game method or the call throws.
            if (_gameHash != null) { try { b = (int)_gameHash.Invoke(null, new object[] { str }); } catch { } }
            int got = 0;
            if (ObjectDB.instance != null)
            {
                // A candidate is accepted only if ObjectDB returns the very same prefab object for
                // it. The game's answer is tried first and the own hash second, and if neither
                // matches the result stays 0.
                if (ObjectDB.instance.GetItemPrefab(b) == prefab) got = b;
                else if (ObjectDB.instance.GetItemPrefab(a) == prefab) got = a;
            }
            if (got != 0) Hashes[str] = got;   // only a settled answer
            return got;
        }

        // the stable string hash, two interleaved running hashes
        static int OwnHash(string str)
        {
            // Characters at even indices fold into num and those at odd indices into num2. Each
            // step multiplies by 33 (shift by 5 plus itself) and then XORs the character. For "A"
            // (65), num becomes 177573 ^ 65 = 177636, the loop breaks at the last character, and
            // num2 stays 5381.
            int num = 5381;
            int num2 = num;
            // The loop also stops at an embedded '\0', as if the string ended there.
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                num = ((num << 5) + num) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                num2 = ((num2 << 5) + num2) ^ str[i + 1];
            }
            // Overflow wraps around in C#'s default unchecked context.
            return num + num2 * 1566083941;
        }

        static void Refresh(Player p)
        {
            if (p == null) return;
            try
            {
                VisEquipment vis = p.GetComponent<VisEquipment>();
                if (vis == null) return;
                // The MethodInfo is cached, but while it is null it is looked up again on each
                // call.
                if (_setupVis == null) _setupVis = AccessTools.Method(typeof(Player), "SetupVisEquipment", new[] { typeof(VisEquipment), typeof(bool) });
                if (_setupVis == null) { LogOnce("Appearance: Player.SetupVisEquipment not found"); return; }
                _setupVis.Invoke(p, new object[] { vis, false });
            }
            catch (Exception ex) { Quiet.Warn("Appearance: " + ex.Message); }
        }

        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            // A change of Player reference, including a new instance, schedules one re-apply. A
            // null player cancels any pending one.
            if (p != _seen)
            {
                _seen = p;
                _applyAt = p != null ? Time.time + 1.5f : -1f;   // let the player's data load first
            }
            if (_applyAt > 0f && p != null && Time.time >= _applyAt)
            {
                _applyAt = -1f;
                // Refreshes only when at least one look is stored, so players without looks are
                // left alone.
                if (HasAny(p)) Refresh(p);
            }
        }

        /// <summary>
        /// One picker option: Value is what gets stored, Name is the localized display text, and
        /// Icon may be null.
        /// </summary>
        sealed class Look { public string Value, Name; public Sprite Icon; }

        /// <summary>
        /// A drawn look slot. TipReal, TipC and TipAt record which worn item and stored value the
        /// tooltip and LookIcon were built from, and until when they count as fresh.
        /// </summary>
        class LSlot
        {
            public RectTransform Rt;
            public Image Icon;
            public Image Mark;
            public Image Ghost;
            public Component[] Hidden;
            public ItemDrop.ItemData TipReal;
            public string TipC;
            public float TipAt;
            public Sprite LookIcon;
        }

        /// <summary>
        /// One cell of the open picker, kept for hit testing and for the name line.
        /// </summary>
        class Cell
        {
            public RectTransform Rt;
            public string Value;
            public string Name;
        }

        /// <summary>Everything the character knows of that slot's kind, by the game's own
        /// IsMaterialKnown, sorted by name</summary>
        static List<Look> Options(Player p, int slot)
        {
            // Returns an empty list for a null player or before ObjectDB exists.
            var all = new List<Look>();
            if (p == null || ObjectDB.instance == null) return all;
            var seen = new HashSet<string>();
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                if (go == null) continue;
                ItemDrop drop = go.GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData sh = drop != null ? drop.m_itemData?.m_shared : null;
                // slot must be 0 to 5, because Types is indexed directly.
                if (sh == null || sh.m_itemType != Types[slot]) continue;
                if (sh.m_icons == null || sh.m_icons.Length == 0) continue;   // hidden from the game's own lists
                if (!p.IsMaterialKnown(sh.m_name)) continue;                  // the game's answer for this character
                // Items sharing a shared-data name appear once. The first one in m_items order
                // supplies the stored prefab name.
                if (!seen.Add(sh.m_name)) continue;
                all.Add(new Look { Value = go.name, Name = HoverTips.Localize(sh.m_name), Icon = drop.m_itemData.GetIcon() });
            }
            // Sorted by localized name, ignoring case.
            all.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return all;
        }

        /// <summary>What a stored value shows as</summary>
        static string NameOf(string prefab)
        {
            // Falls back to the raw prefab name when no such item prefab exists.
            GameObject go = Prefab(prefab);
            ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
            if (d == null) return prefab;
            return HoverTips.Localize(d.m_itemData.m_shared.m_name);
        }

        static Sprite IconOf(string prefab)
        {
            GameObject go = Prefab(prefab);
            ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
            // GetIcon is guarded, so a failure shows no icon.
            try { return d != null ? d.m_itemData.GetIcon() : null; } catch { return null; }
        }

        /// <summary>A new RectTransform child, anchored and pivoted in the middle</summary>
        static RectTransform Node(Transform parent, string name)
        {
            // A zero-sized child. Callers set size and position with Tx or with anchors.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            Vector2 mid = new Vector2(0.5f, 0.5f);
            rt.pivot = rt.anchorMin = rt.anchorMax = mid;
            return rt;
        }

        /// <summary>The strip of two tabs that switch the slots between wearing and showing</summary>
        internal static void Tabs(RectTransform root, float cx, float y)
        {
            // Built once and reused, and rebuilt only when the root it was made under changes.
            if (_tabs == null || _tabs.parent != root)
            {
                _tabs = Node(root, "RH_LookTabs");
                _tabs.sizeDelta = Vector2.zero;
                Button craft = null;
                // Reads the private craft tab by reflection. Any failure leaves craft null, which
                // leads to the text fallback.
                try { craft = AccessTools.Field(typeof(InventoryGui), "m_tabCraft")?.GetValue(InventoryGui.instance) as Button; }
                catch { }
                for (int i = 0; i < 2; i++)
                {
                    GameTab[i] = null;
                    TabLabel[i] = null;
                    if (craft != null)
                    {
                        try
                        {
                            // A full copy of the craft tab, including its children, parented under
                            // the strip.
                            GameObject c = UnityEngine.Object.Instantiate(((Component)craft).gameObject, _tabs, false);
                            c.name = "RH_LookTab" + i;
                            c.SetActive(true);
                            var rt = (RectTransform)c.transform;
                            rt.anchorMax = rt.anchorMin = rt.pivot = new Vector2(0.5f, 0.5f);
                            GameTab[i] = c.GetComponent<Button>();
                            // A fresh event drops the copied listeners, so a click does not run
                            // the craft tab's handlers. MenuTick handles tab clicks by hit testing
                            // instead.
                            if (GameTab[i] != null) GameTab[i].onClick = new Button.ButtonClickedEvent();
                            foreach (Component comp in c.GetComponentsInChildren<Component>(true))
                            {
                                if (comp == null) continue;
                                string tn = comp.GetType().Name;
                                // Localization components are disabled so they do not overwrite
                                // the label text set below.
                                if (tn.Contains("Locali") && comp is Behaviour b0) { b0.enabled = false; continue; }
                                if (TabLabel[i] == null && tn.Contains("TextMeshPro")) TabLabel[i] = comp;
                            }
                            TabHit[i] = rt;
                            // The last clone's size wins. Both clones come from the same source.
                            _tabSize = rt.rect.size;
                            // A successful clone skips the fallback text tab for this index.
                            continue;
                        }
                        catch (Exception ex) { Quiet.Warn("Appearance tabs: " + ex.Message); }
                    }
                    // Fallback tab: a transparent image that still takes raycasts, plus a shadowed
                    // text label.
                    TabHit[i] = Node(_tabs, "Tab" + i);
                    Graphic g = TabHit[i].gameObject.AddComponent<Image>();
                    g.color = new Color(0, 0, 0, 0);
                    g.raycastTarget = true;
                    TabText[i] = GameText.Shadowed(TabHit[i], 17, Color.white, false, null);
                }
                // Created in both cases but shown only with the text tabs. The clone path hides
                // it.
                _under = Node(_tabs, "Underline").gameObject.AddComponent<Image>();
                _under.raycastTarget = false;
                _under.sprite = WoodPanel.PlainRoundedSprite();
                _under.type = Image.Type.Sliced;
            }
            // Runs every call: activates the strip, moves it to the last sibling so it draws on
            // top, and puts it at the root's origin.
            Tx.Active(_tabs.gameObject, true);
            Tx.Last(_tabs);
            Tx.Anchored(_tabs, Vector2.zero);

            // The clone look is used only when both clones exist.
            if (GameTab[0] != null && GameTab[1] != null)
            {
                // the game's own tab, two clones side by side
                float w = Mathf.Max(_tabSize.x, 132f), h = Mathf.Clamp(_tabSize.y, 26f, 46f);
                for (int i = 0; i < 2; i++)
                {
                    // Tab 0 is on when Mode is false and tab 1 when Mode is true.
                    bool on = i == 1 == Mode;
                    // Each tab's centre is half of w + 8 from cx. With w = 132 the tabs sit at cx
                    // ± 70, leaving an 8-unit gap.
                    float tx = cx + (i == 0 ? -1 : 1) * ((w + 8f) * 0.5f);
                    Tx.Anchored(TabHit[i], new Vector2(tx, y));
                    Tx.Size(TabHit[i], new Vector2(w, h));
                    // The active clone is made non-interactable, and the setter only runs when the
                    // value actually changes.
                    if (((UnityEngine.UI.Selectable)GameTab[i]).interactable == on) ((UnityEngine.UI.Selectable)GameTab[i]).interactable = !on;
                    if (TabLabel[i] != null) GameText.SetText(TabLabel[i], TabNamesUpper[i]);
                    if (TabText[i] != null) foreach (Component t in TabText[i]) Tx.Active(t.gameObject, false);
                }
                Tx.Active(_under.gameObject, false);
                return;
            }

            for (int i = 0; i < 2; i++)
            {
                bool on = i == 1 == Mode;
                // Text tabs are 118 wide, so their centres sit at cx ± 63.
                float tx = cx + (i == 0 ? -1 : 1) * (118f + 8) * 0.5f;
                Tx.Anchored(TabHit[i], new Vector2(tx, y));
                Tx.Size(TabHit[i], new Vector2(118, 26));
                Color col = on ? new Color(1f, .72f, .30f, 1f) : new Color(.78f, .75f, .70f, .85f);
                if (TabText[i] != null) GameText.Place(TabText[i], Vector2.zero, TabNames[i], 118, 17, col);
                if (on)
                {
                    // The underline sits 13 below the active tab and spans 72% of its width, about
                    // 85 units.
                    Tx.Anchored(_under.rectTransform, new Vector2(tx, y - 13));
                    Tx.Size(_under.rectTransform, new Vector2(118f * 0.72f, 2));
                }
            }
            var gold = new Color(1f, .72f, .30f, .8f);
            if (_under.color != gold) _under.color = gold;
        }

        /// <summary>Hides the slots and closes an open picker</summary>
        internal static void Hide()
        {
            // Works even before anything is built, because Close also handles a missing picker.
            if (_root != null) Tx.Active(_root.gameObject, false);
            Close();
        }

        /// <summary>The look slots at the given positions, each showing the chosen look, the worn
        /// item, 'Hidden' or a silhouette, with a mark when a look is set</summary>
        internal static void Layout(RectTransform parent, Vector2[] at, float es)
        {
            Player p = Player.m_localPlayer;
            if (p == null) { Hide(); return; }
            // The slots are built once per parent and reused on later calls.
            if (_root == null || _root.parent != parent)
            {
                _root = Node(parent, "RH_LookSlots");
                _root.sizeDelta = Vector2.zero;
                for (int i = 0; i < Slots.Length; i++)
                {
                    var s = new LSlot { Rt = Node(_root, "Look" + i) };
                    Graphic g = s.Rt.gameObject.AddComponent<Image>();
                    g.color = new Color(0, 0, 0, 0);   // exists only as the hover target
                    g.raycastTarget = true;
                    // the silhouette first so the shown item paints over it
                    RectTransform gh = Node(s.Rt, "Ghost");
                    gh.anchorMin = new Vector2(0.17f, 0.17f); gh.anchorMax = new Vector2(0.83f, 0.83f);
                    gh.offsetMin = gh.offsetMax = Vector2.zero;
                    s.Ghost = gh.gameObject.AddComponent<Image>();
                    s.Ghost.raycastTarget = false;
                    s.Ghost.preserveAspect = true;
                    RectTransform ic = Node(s.Rt, "Icon");
                    ic.anchorMin = new Vector2(0.1f, 0.1f); ic.anchorMax = new Vector2(0.9f, 0.9f);
                    ic.offsetMin = ic.offsetMax = Vector2.zero;
                    s.Icon = ic.gameObject.AddComponent<Image>();
                    s.Icon.raycastTarget = false;
                    s.Icon.preserveAspect = true;
                    RectTransform mk = Node(s.Rt, "Mark");
                    s.Mark = mk.gameObject.AddComponent<Image>();
                    s.Mark.raycastTarget = false;
                    s.Mark.sprite = FoodLayout.SharedCircle();
                    s.Mark.preserveAspect = true;
                    s.Hidden = GameText.Shadowed(s.Rt, 13, new Color(1f, 1f, 1f, .55f), false, null);
                    Slots[i] = s;
                }
                _caption = GameText.Shadowed(_root, 13, new Color(.78f, .75f, .70f, .8f), false, null);
            }
            Tx.Active(_root.gameObject, true);
            Tx.Last(_root);
            Tx.Anchored(_root, Vector2.zero);
            Inventory gear = Equipment.Local;
            bool hideEmpty = VeldeVelPlugin.InventoryHideEmptyBacks.Value;
            // Bounded by both arrays, so a shorter position array leaves later slots untouched.
            for (int s = 0; s < Slots.Length && s < at.Length; s++)
            {
                LSlot cell = Slots[s];
                // Slots 4 and 5 are deactivated, because their looks are never drawn.
                Tx.Active(cell.Rt.gameObject, Shown(s));
                if (!Shown(s)) continue;
                Tx.Anchored(cell.Rt, at[s]);
                Tx.Size(cell.Rt, new Vector2(es, es));
                ItemDrop.ItemData real = gear != null ? Equipment.InSlot(gear, s) : null;
                string msh = Get(p, s);
                // none means the slot is explicitly hidden. dressed means a look prefab is stored.
                bool none = msh == "-";
                bool dressed = msh.Length > 0 && !none;
                // the look's icon and tip are refreshed when the slot changes or once a second
                bool fresh = !ReferenceEquals(cell.TipReal, real) || cell.TipC != msh || Time.unscaledTime >= cell.TipAt;
                if (fresh) cell.LookIcon = dressed ? IconOf(msh) : null;
                // Precedence is the look's icon, then nothing when hidden, then the worn item's
                // icon. A stored look whose prefab has no icon shows nothing.
                Sprite shown = dressed ? cell.LookIcon : none ? null : real?.GetIcon();
                if (cell.Icon.sprite != shown) cell.Icon.sprite = shown;
                Tx.Enabled(cell.Icon, shown != null);
                Color drawn = Color.white;
                if (cell.Icon.color != drawn) cell.Icon.color = drawn;
                SlotBorder.Show(cell.Rt, hideEmpty, shown == null);
                // The silhouette appears only when nothing is drawn, the slot is not hidden and
                // the silhouette option is on.
                Sprite ghost = shown == null && !none && VeldeVelPlugin.ArmourSilhouettes.Value ? EquipSlots.Silhouette(s) : null;
                if (cell.Ghost.sprite != ghost) cell.Ghost.sprite = ghost;
                Tx.Enabled(cell.Ghost, ghost != null);
                if (ghost != null)
                {
                    Color gc = VeldeVelPlugin.SilhouetteColor.Value;
                    if (cell.Ghost.color != gc) cell.Ghost.color = gc;
                }
                // The mark shows for any stored value, including "-".
                bool pinned = msh.Length > 0;
                Tx.Enabled(cell.Mark, pinned);
                // The dot is at least 6 units. With es = 50 it is 7 units and sits 18.7 units
                // right of and above the slot's centre.
                float dot = Mathf.Max(6, es * 0.14f);
                Tx.Size(cell.Mark.rectTransform, new Vector2(dot, dot));
                Tx.Anchored(cell.Mark.rectTransform, new Vector2(es * 0.5f - dot * 0.9f, es * 0.5f - dot * 0.9f));
                Color goldDot = new Color(1f, .72f, .30f, .95f);
                if (cell.Mark.color != goldDot) cell.Mark.color = goldDot;
                if (cell.Hidden != null)
                {
                    foreach (Component h in cell.Hidden) Tx.Active(h.gameObject, none);
                    // The "Hidden" text uses a font of at least 11, or es × 0.2 when that is
                    // larger.
                    if (none) GameText.Place(cell.Hidden, Vector2.zero, "Hidden", es * 0.95f, Mathf.Max(11, es * 0.2f), new Color(1f, 1f, 1f, .55f));
                }
                if (fresh)
                {
                    // Records what this tooltip was built from. It expires one second later in
                    // unscaled time.
                    cell.TipReal = real; cell.TipC = msh; cell.TipAt = Time.unscaledTime + 1f;
                    string worn = real != null ? HoverTips.Localize(real.m_shared.m_name) : "Nothing";
                    string shownName = none ? "Hidden" : dressed ? NameOf(msh) : worn;
                    string tip = "Showing: <color=orange>" + shownName + "</color>\nWorn: " + worn;
                    Grids.SetTip(cell.Rt, SlotNames[s] + " look", tip);
                }
            }
            // The caption is still built, but it is always hidden.
            if (_caption != null) foreach (Component c in _caption) Tx.Active(c.gameObject, false);   // the tabs carry the name now
        }

        static void Close()
        {
            // Destroying the picker removes its cells. The cleared fields below also make MenuTick
            // and ShowName treat the picker as closed.
            if (_pick != null) UnityEngine.Object.Destroy(_pick.gameObject);
            _pick = null;
            _pickSlot = -1;
            Cells.Clear();
            _pickName = null;
            _shownName = null;
        }

        static void Open(int slot, RectTransform near)
        {
            // Closes any earlier picker first, so only one exists at a time.
            Close();
            Player p = Player.m_localPlayer;
            Canvas canvas = near != null ? near.GetComponentInParent<Canvas>() : null;
            if (p == null || canvas == null) return;
            _pickSlot = slot;
            string cur = Get(p, slot);
            // Also applies when the worn item has no drop prefab: cur then stays empty and no cell
            // is highlighted.
            if (cur.Length == 0 && Equipment.Local != null && Equipment.InSlot(Equipment.Local, slot) is ItemDrop.ItemData worn
                && worn.m_dropPrefab != null) cur = worn.m_dropPrefab.name;   // an empty slot defaults to what it already shows
            _pickCur = cur;
            var all = new List<Look>();
            all.Add(new Look { Value = "-", Name = "Hidden" });   // always first, no icon
            List<Look> opts = Options(p, slot);
            all.AddRange(opts);
            const int cols = 6;
            // Ceiling division. For example, 13 entries give 3 rows.
            int rows = (all.Count + cols - 1) / cols;
            const float w = 322, cell = 44, gap = 6, head = 24;
            float foot = opts.Count == 0 ? 22 : 0;   // room for the empty-state line
            const float nameH = 26;   // the shown look's name, one line
            // With 13 entries (3 rows, 12 options) the height is 12 + 24 + 8 + 132 + 12 + 8 + 26 +
            // 8 = 230. With no options it is one row plus the 22-unit footer: 152.
            float h = 12 + head + 0 + 8 + rows * cell + (rows - 1) * gap + 8 + foot + nameH + 8;

            // Turns a distance from the picker's top-left edge into a position relative to the
            // centre of the picker's rect, which is where children created by Node are anchored.
            Vector2 V(float x, float yd) { return new Vector2(x - w * 0.5f, h * 0.5f - yd); }

            var go = new GameObject("RH_LookPicker", typeof(RectTransform));
            go.transform.SetParent(canvas.rootCanvas.transform, false);
            _pick = (RectTransform)go.transform;
            HoverTips.Popup(_pick);
            _pick.anchorMin = _pick.anchorMax = new Vector2(0.5f, 0.5f);
            // A top-left pivot makes the position set at the end the picker's top-left corner.
            _pick.pivot = new Vector2(0, 1);
            _pick.sizeDelta = new Vector2(w, h);
            // its own canvas, sorted above the rest of the inventory
            Canvas pc = go.AddComponent<Canvas>();
            pc.overrideSorting = true;
            // Its own canvas with override sorting, so it draws above the inventory, and a
            // GraphicRaycaster so its images take hits.
            pc.sortingOrder = 30002;
            go.AddComponent<GraphicRaycaster>();
            var frame = go.AddComponent<Image>();
            Sprite ts = BackpackExtras.TipSprite();
            if (ts != null) { frame.sprite = ts; frame.type = Image.Type.Sliced; frame.color = Color.white; }
            else frame.color = new Color(0.07f, 0.055f, 0.045f, 0.96f);
            frame.raycastTarget = true;   // swallow clicks so only cells pick

            float y = 12;
            Component[] t1 = GameText.Shadowed(_pick, 19, new Color(1f, 0.72f, 0.3f, 1), false, null);
            if (t1 != null) GameText.Place(t1, V(w * 0.5f, y + head * 0.5f), SlotNames[slot] + " looks", w - 28, 19, new Color(1f, 0.72f, 0.3f, 1));
            y += head;

            y += 8;

            bool hideEmpty = VeldeVelPlugin.InventoryHideEmptyBacks.Value;
            for (int i = 0; i < all.Count; i++)
            {
                Look l = all[i];
                // Cell i sits in column i % 6 and row i / 6 at a 50-unit pitch. For example, i = 7
                // is at x = 64 and one row down.
                float x = 14 + i % cols * (cell + gap), yy = y + i / cols * (cell + gap);
                var rt = Node(_pick, "Cell" + i);
                Tx.Anchored(rt, V(x + cell * 0.5f, yy + cell * 0.5f));
                Tx.Size(rt, new Vector2(cell, cell));
                // Highlights the cell whose value matches the stored or worn look.
                if (l.Value == cur)
                {
                    var s0 = rt.gameObject.AddComponent<Image>();
                    s0.sprite = WoodPanel.PlainRoundedSprite();
                    s0.type = Image.Type.Sliced;
                    s0.color = new Color(1f, 0.72f, 0.3f, 0.32f);
                    s0.raycastTarget = false;
                }
                SlotBorder.Show(rt, hideEmpty, l.Icon == null);
                if (l.Icon != null)
                {
                    RectTransform ic = Node(rt, "Icon");
                    ic.anchorMin = new Vector2(0.1f, 0.1f); ic.anchorMax = new Vector2(0.9f, 0.9f);
                    ic.offsetMin = ic.offsetMax = Vector2.zero;
                    Image im = ic.gameObject.AddComponent<Image>();
                    im.sprite = l.Icon;
                    im.preserveAspect = true;
                    im.raycastTarget = false;
                }
                else
                {
                    Component[] i0 = GameText.Shadowed(rt, 12, new Color(1f, 1f, 1f, .6f), false, null);
                    // A cell without an icon is labelled "Hide" for the hidden entry and "Worn"
                    // otherwise.
                    if (i0 != null) GameText.Place(i0, Vector2.zero, l.Value == "-" ? "Hide" : "Worn", cell, 12, new Color(1f, 1f, 1f, .6f));
                }
                Cells.Add(new Cell { Rt = rt, Value = l.Value, Name = l.Name });
            }
            // Advances y past the grid to where the footer or the name line starts.
            y += rows * cell + (rows - 1) * gap + 8;

            if (opts.Count == 0)
            {
                Component[] f0 = GameText.Shadowed(_pick, 13, new Color(.78f, .75f, .70f, .9f), false, null);
                if (f0 != null) GameText.Place(f0, V(w * 0.5f, y + foot * 0.5f), "Pick up armor to unlock its look", w - 28, 13, new Color(.78f, .75f, .70f, .9f));
                y += foot;
            }

            // the shown look's name, under the grid
            _pickName = GameText.Shadowed(_pick, 15, Color.white, false, null);
            _pickNameAt = V(w * 0.5f, y + nameH * 0.5f);
            _pickNameW = w - 28;
            // Shows the current look's name at first. NameFor returns an empty string when cur has
            // no cell.
            ShowName(NameFor(cur));
            // right of the slot, by the canvas scale, kept on screen
            var c = new Vector3[4];
            near.GetWorldCorners(c);
            float scale = canvas.rootCanvas.transform.lossyScale.x;
            // c[2] is the slot's top-right world corner. The picker's top-left corner is placed 8
            // canvas units to the right of it, converted to world units by the root canvas scale.
            _pick.position = new Vector3(c[2].x + 8f * scale, c[2].y, 0);
            BackpackExtras.KeepOnScreen(_pick);
        }

        /// <summary>The open picker's name for a cell value</summary>
        static string NameFor(string value)
        {
            // Linear search that returns the first matching cell's name.
            foreach (Cell c in Cells) if (c.Value == value) return c.Name;
            return "";
        }

        /// <summary>Writes the name line under the grid, only when it changes</summary>
        static void ShowName(string name)
        {
            // Skips the write when there is no picker or the text is unchanged.
            if (_pickName == null || name == _shownName) return;
            _shownName = name;
            GameText.Place(_pickName, _pickNameAt, name ?? "", _pickNameW, 15, Color.white);
        }

        internal static void MenuTick()
        {
            // Closes the picker whenever the inventory is gone or hidden, or the tab strip is
            // inactive.
            if (InventoryGui.instance == null || !InventoryGui.IsVisible() || _tabs == null || !_tabs.gameObject.activeInHierarchy)
            {
                if (_pick != null) Close();
                return;
            }
            Vector2 m;
            // Without a pointer position nothing is handled this frame.
            if (!HoverTips.Pointer(out m)) return;
            Player p = Player.m_localPlayer;
            if (_pick != null)
            {
                string nameFrom = null;
                // Takes the name of the first cell under the pointer.
                foreach (Cell c in Cells) if (c.Rt != null && HoverTips.Over(c.Rt, m, out _)) { nameFrom = c.Name; break; }
                // the hovered option's own name, falling back to the current one
                ShowName(nameFrom ?? NameFor(_pickCur));
                if (HoverTips.LeftClick())
                {
                    foreach (Cell c in Cells)
                    {
                        // Clicking a cell stores its value, with "-" meaning hidden. Set redraws
                        // the character, and the picker then closes.
                        if (c.Rt != null && HoverTips.Over(c.Rt, m, out _)) { Set(p, _pickSlot, c.Value); Close(); return; }
                    }
                    // a click outside the picker closes it
                    if (!HoverTips.Over(_pick, m, out _)) Close();
                    return;
                }
                if (Bisect.KeyDown(KeyCode.Mouse1)) Close();   // right click closes
                return;
            }
            // Clicks that land under another popup are ignored.
            if (HoverTips.UnderPopup(m)) return;
            if (HoverTips.LeftClick())
            {
                for (int i = 0; i < 2; i++)
                    if (TabHit[i] != null && HoverTips.Over(TabHit[i], m, out _)) { Mode = i == 1; return; }
                // Look slots open the picker only in Appearance mode and only while active, so
                // slots 4 and 5 never respond.
                if (Mode) for (int i = 0; i < Slots.Length; i++)
                    if (Slots[i] != null && Slots[i].Rt.gameObject.activeInHierarchy && HoverTips.Over(Slots[i].Rt, m, out _)) { Open(i, Slots[i].Rt); return; }
                return;
            }
            // right click over a look slot clears its look
            if (Mode && Bisect.KeyDown(KeyCode.Mouse1) && !HoverTips.Modal())
                for (int i = 0; i < Slots.Length; i++)
                    if (Slots[i] != null && Slots[i].Rt.gameObject.activeInHierarchy && HoverTips.Over(Slots[i].Rt, m, out _)) { Set(p, i, ""); return; }
        }

        /// <summary>
        /// Reflection handle cached on first use in Data.
        /// </summary>
        static FieldInfo _custom;
        /// <summary>
        /// Set once the search for the game's hash method has run, whether it succeeded or not.
        /// </summary>
        static bool _gameHashLooked;
        static MethodInfo _gameHash, _setupVis;
        /// <summary>
        /// The Player instance Tick last saw, used to detect a new local player.
        /// </summary>
        static Player _seen;
        static RectTransform _tabs;
        static Image _under;
        static RectTransform _root;
        static Component[] _caption;
        /// <summary>
        /// Root of the open picker, or null when closed. MenuTick branches on it.
        /// </summary>
        static RectTransform _pick;
    }
}
