/*
 * Shares each player's vitals with the other players and draws them as a scrollable party list.
 * Tick sends the local player's health, stamina, eitr, armour, face, guardian power, foods and
 * held items every two seconds as one tab-separated line over a routed RPC. OnParty parses each
 * incoming line into a Mate stored in Heard under the sender's id. AreaIn calls Gather, which
 * drops stale entries, adds example players and fellow players without the mod, sorts by name and
 * fixes how many rows fit. Layout then reuses pooled Row objects and Fill writes one Mate into
 * each row, caching every tooltip string until its inputs change. MenuTick turns wheel, thumb
 * drags and face clicks into _scroll changes or map jumps, using the track geometry Layout stored.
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
    // =====================================================================
    // The fellow players.
    //
    // The data arrives by RPC.  OnParty only stores the latest line per
    // person; Gather does all the checking, so nothing here reads the game
    // while a screen is being drawn.
    //
    // A fellow player who does not have VeldeVel sends nothing and
    // would otherwise be invisible, so those are read from the player list
    // and shown with only their health (full = false).
    // =====================================================================
    internal static class PartyPanel
    {
        // A line this old is treated as the player having gone.
        private const float Forget = 8f;

        internal static bool MenuOpen;
        /// <summary>
        /// The routed RPC name. Tick registers the handler under this name and sends under it, so
        /// both ends must use the same string.
        /// </summary>
        private const string Rpc = "VeldeVel_Party";
        /// <summary>
        /// Seconds between broadcasts. The timing uses unscaled time, so it keeps its pace whatever
        /// the time scale is.
        /// </summary>
        private const float SendEvery = 2f;
        /// <summary>
        /// Starts far in the past, so the first Tick that has a local player sends at once:
        /// unscaledTime minus -100 is well over SendEvery.
        /// </summary>
        private static float _sentAt = -100f;
        /// <summary>
        /// The router the handler was last registered with. It is compared by reference, so a new
        /// router object counts as a new session.
        /// </summary>
        private static ZRoutedRpc _registered;

        /// <summary>
        /// One person's row data. A parsed line has Full true. A fellow player without the mod has
        /// only Name, Hp, MaxHp and Live. An example player has At set to float.MaxValue.
        /// </summary>
        private class Mate
        {
            public string Name;
            public float Hp, MaxHp, St, MaxSt, Ei, MaxEi, Armor;
            public float At;             // last time their line arrived
            /// <summary>
            /// True when the whole line is known. Fill shows armour, power, meals and the stamina
            /// and eitr bars only when it is true. Otherwise only the health bar is drawn.
            /// </summary>
            public bool Full;
            public string Look;          // their face, compact (Portraits)
            public Player Live;          // set for a fellow player with no mod
            public string Power;         // their guardian power prefab name, or ""
            public float PowerCd;        // seconds on cooldown (0 = ready)
            /// <summary>
            /// Pairs of food prefab name and remaining seconds, in the order they arrived. OnParty
            /// keeps at most six.
            /// </summary>
            public readonly List<KeyValuePair<string, float>> Foods =
                new List<KeyValuePair<string, float>>();

            // What they are holding, by prefab name: the right hand and the left.
            public string Right = "";
            public string Left = "";
        }

        /// <summary>
        /// Latest parsed line per sender id. Each new line replaces the whole Mate. Gather removes
        /// entries whose At is more than Forget seconds old.
        /// </summary>
        private static readonly Dictionary<long, Mate> Heard = new Dictionary<long, Mate>();
        /// <summary>
        /// Scratch list of ids to drop. Gather fills it first so that Heard is not changed while it
        /// is being enumerated.
        /// </summary>
        private static readonly List<long> Old = new List<long>();
        /// <summary>
        /// The one two-slot buffer HeldBy returns. Every call overwrites it, so its contents must
        /// be read before HeldBy is called for the next row.
        /// </summary>
        private static readonly string[] Held = new string[2];
        /// <summary>
        /// Held-item stat text keyed by the item's shared m_name, built once by HeldStats.
        /// </summary>
        private static readonly Dictionary<string, string> HeldTexts = new Dictionary<string, string>();

        /// <summary>
        /// Set after the first failed send, so a send that keeps throwing is logged once rather
        /// than every two seconds.
        /// </summary>
        private static bool _sendErr;
        /// <summary>
        /// Called regularly from outside. It first re-registers on a new router, then at most every
        /// SendEvery seconds builds and broadcasts the local player's line. Fields are separated by
        /// tabs. Optional fields carry the prefixes L:, G: and H:, which OnParty uses to find them.
        /// </summary>
        internal static void Tick()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Without a router there is nothing to register or send through.
            if (rpc == null) return;

            // Registered again whenever the game makes a new router (a new
            // session); what was heard through the old one is dropped.
            if (!ReferenceEquals(_registered, rpc))
            {
                _registered = rpc;
                // Entries heard through the previous router are cleared before the new
                // registration, so they cannot outlive the session they came from.
                Heard.Clear();
                try
                {
                    // _registered is already set, so if Register throws, only a warning is logged
                    // and registration is not tried again for this router.
                    rpc.Register<string>(Rpc, OnParty);
                }
                catch (Exception e) { Quiet.Warn("Party panel sharing is off: " + e.Message); }
            }

            Player me = Player.m_localPlayer;
            // Registration above runs even before a player exists. Sending needs both a local
            // player and a network instance.
            if (me == null || ZNet.instance == null) return;
            // Throttle. If the last send was at 10.0 s, a Tick at 11.5 returns here, and the next
            // Tick at or after 12.0 sends.
            if (Time.unscaledTime - _sentAt < SendEvery) return;
            _sentAt = Time.unscaledTime;

            try
            {
                // Name  hp  maxHp  st  maxSt  ei  maxEi  armor  then look,
                // power, up to 6 foods and the two hands.
                System.Text.StringBuilder sb = new System.Text.StringBuilder(160);
                // A tab in the name would shift every later field on the receiving side, so tabs
                // are replaced with spaces.
                sb.Append(me.GetPlayerName().Replace('\t', ' '));
                // Fields 1 to 7, in the order OnParty reads them back as p[1] to p[7]: health, max
                // health, stamina, max stamina, eitr, max eitr, armour.
                foreach (float v in new[] { me.GetHealth(), me.GetMaxHealth(),
                                            me.GetStamina(), me.GetMaxStamina(),
                                            me.GetEitr(), me.GetMaxEitr(),
                                            me.GetBodyArmor() })
                    sb.Append('\t').Append(F(v));

                // Their face (Portraits).
                sb.Append('\t').Append(Portraits.LookOf(me.GetComponent<VisEquipment>()));

                // Their guardian power and its cooldown.
                string pname = "";
                // Stays 0 when the power lookup throws, which is sent as ready.
                float pleft = 0f;
                try
                {
                    StatusEffect se;
                    me.GetGuardianPowerHUD(out se, out pleft);
                    // Power is sent by the status effect's object name. An empty name means no
                    // power, and PowerOf returns null for it.
                    pname = se != null ? se.name : "";
                }
                catch { }
                // Sent as G:name;seconds, for example "G:GP_Moder;300". Tabs and semicolons in the
                // name become spaces, because semicolon separates the name from the cooldown.
                sb.Append('\t').Append("G:").Append(pname.Replace('\t', ' ')
                                                         .Replace(';', ' '))
                  .Append(';').Append(F(pleft));

                // Up to six foods, each as two fields: prefab name, then the m_time value
                // formatted with F.
                List<Player.Food> foods = me.GetFoods();
                int n = foods != null ? Mathf.Min(foods.Count, 6) : 0;
                for (int i = 0; i < n; i++)
                {
                    Player.Food f = foods[i];
                    // A missing prefab still sends an empty name field, so the name/time pairs on
                    // the receiving side stay aligned.
                    string pr = f != null && f.m_item != null && f.m_item.m_dropPrefab != null
                        ? f.m_item.m_dropPrefab.name : "";
                    sb.Append('\t').Append(pr).Append('\t').Append(F(f != null ? f.m_time : 0f));
                }

                // What they are holding, right hand then left, by prefab name.
                string right = "";
                string left = "";
                try
                {
                    // The two Humanoid hand fields are looked up by reflection once. If one is not
                    // found, its FieldInfo is null and the ?. leaves that hand empty.
                    if (!_handLooked)
                    {
                        _handLooked = true;
                        _fRight = AccessTools.Field(typeof(Humanoid), "m_rightItem");
                        _fLeft = AccessTools.Field(typeof(Humanoid), "m_leftItem");
                    }
                    ItemDrop.ItemData ri = _fRight?.GetValue(me) as ItemDrop.ItemData;
                    ItemDrop.ItemData li = _fLeft?.GetValue(me) as ItemDrop.ItemData;
                    right = ri != null && ri.m_dropPrefab != null ? ri.m_dropPrefab.name : "";
                    left = li != null && li.m_dropPrefab != null ? li.m_dropPrefab.name : "";
                }
                catch { }
                // Always the last field, as H:right;left. OnParty takes it off the tail before
                // reading foods.
                sb.Append('\t').Append("H:").Append(right).Append(';').Append(left);

                // Sent with target 0. OnParty drops any line whose sender equals this peer's own
                // id, so a copy coming back is not listed as a mate.
                rpc.InvokeRoutedRPC(0L, Rpc, sb.ToString());
            }
            catch (Exception e)
            {
                // Only the first failure is logged. Later failures are swallowed silently.
                if (!_sendErr)
                {
                    _sendErr = true;
                    VeldeVelPlugin.Log.LogWarning("Party panel send: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Numbers are sent with invariant culture and at most one decimal, so a comma-decimal
        /// locale does not break parsing on the other side. 123.456 becomes "123.5" and 100 becomes
        /// "100".
        /// </summary>
        private static string F(float v)
        {
            return v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        }

        // The player's own hand fields, looked up once.
        private static bool _handLooked;
        /// <summary>
        /// Cached reflection handles for Humanoid's right and left item fields, filled on the first
        /// send.
        /// </summary>
        private static System.Reflection.FieldInfo _fRight, _fLeft;

        /// <summary>
        /// Invariant-culture parse. Empty or malformed text gives 0 instead of throwing.
        /// </summary>
        private static float P(string s)
        {
            float v;
            return float.TryParse(s, System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0f;
        }

        /// <summary>
        /// Handler for the routed RPC. It parses the line into a new Mate and stores it in Heard.
        /// Any exception during parsing is swallowed, and the line is simply lost.
        /// </summary>
        private static void OnParty(long sender, string line)
        {
            try
            {
                // A null line is treated as empty, which produces one field and is rejected by the
                // length check.
                string[] p = (line ?? "").Split('\t');
                // A line needs at least a name and the seven numbers. Anything shorter is
                // discarded whole.
                if (p.Length < 8) return;

                // At is the local arrival time, not the sender's clock. Staleness is measured on
                // this machine only.
                Mate m = new Mate { Full = true, At = Time.unscaledTime };
                m.Name = p[0];
                m.Hp = P(p[1]);
                m.MaxHp = P(p[2]);
                m.St = P(p[3]);
                m.MaxSt = P(p[4]);
                m.Ei = P(p[5]);
                m.MaxEi = P(p[6]);
                m.Armor = P(p[7]);
                // Cursor into the optional fields after the seven numbers.
                int i = 8;

                // The look field is consumed only when it carries the L: prefix.
                if (p.Length > i && p[i].StartsWith("L:"))
                {
                    m.Look = p[i];
                    i++;
                }

                if (p.Length > i && p[i].StartsWith("G:"))
                {
                    // "G:GP_Moder;300" splits into "GP_Moder" and "300". Without a semicolon the
                    // cooldown is taken as 0.
                    string[] gv = p[i].Substring(2).Split(';');
                    m.Power = gv[0];
                    m.PowerCd = gv.Length > 1 ? P(gv[1]) : 0f;
                    i++;
                }

                // Two hands at the end: take them off the tail first, so the
                // foods are the rest.
                int end = p.Length;
                // Worked example: name, 7 numbers, L:, G:, four food fields, H: gives 15 fields.
                // After L: and G:, i is 10. H: sits at index 14, so end becomes 14. The loop then
                // reads the pairs at 10/11 and 12/13, giving two foods.
                if (end > i && p[end - 1].StartsWith("H:"))
                {
                    string[] h = p[end - 1].Substring(2).Split(';');
                    m.Right = h[0];
                    m.Left = h.Length > 1 ? h[1] : "";
                    end--;
                }
                // Reads name/time pairs up to end. An unpaired last field is ignored, and no more
                // than six foods are kept.
                for (; i + 1 < end && m.Foods.Count < 6; i += 2)
                    m.Foods.Add(new KeyValuePair<string, float>(p[i], P(p[i + 1])));

                // The line is parsed before this check, but the local player's own line is never
                // stored.
                if (sender == ZNet.GetUID()) return;
                Heard[sender] = m;
            }
            catch { }
        }

        // =================================================================
        // Who is on screen.
        // =================================================================
        private static readonly List<Mate> Shown = new List<Mate>();
        /// <summary>
        /// Names already heard by RPC. It is reused between calls, and it stops a modded player
        /// from also being added from the player list.
        /// </summary>
        private static readonly HashSet<string> GatherNames = new HashSet<string>();
        /// <summary>
        /// Rebuilds Shown from scratch. AreaIn calls it before every layout, and Layout and
        /// MenuTick rely on the Shown list it leaves behind.
        /// </summary>
        private static void Gather()
        {
            Shown.Clear();

            float now = Time.unscaledTime;
            // Expired ids are collected first and removed afterwards. A player is dropped when no
            // line has arrived for more than Forget (8) seconds.
            Old.Clear();
            foreach (KeyValuePair<long, Mate> kv in Heard)
                if (now - kv.Value.At > Forget) Old.Add(kv.Key);
            foreach (long id in Old) Heard.Remove(id);
            // The Portraits cache is pruned at the same point, once per gather.
            Portraits.Prune();

            HashSet<string> names = GatherNames;
            names.Clear();
            foreach (Mate m in Heard.Values)
            {
                Shown.Add(m);
                names.Add(m.Name);
            }
            // Example players are appended after the real ones. The sort below interleaves them by
            // name.
            if (Fakes.Count > 0)
            {
                // Only here: changing their bars re-drew the party window
                // every frame it was open.
                FakeTick();
                Shown.AddRange(Fakes);
            }

            // A fellow player on our side with no mod: health only.
            Player me = Player.m_localPlayer;
            try
            {
                // Every other Player object whose display name was not heard by RPC gets a
                // health-only row. The match is by name, not by id.
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p == null || p == me) continue;
                    string n = p.GetPlayerName();
                    if (names.Contains(n)) continue;
                    // Live keeps the Player object, so HeldBy can read their visible equipment and
                    // Portraits can use it for the face.
                    Shown.Add(new Mate { Name = n, Hp = p.GetHealth(),
                                          MaxHp = p.GetMaxHealth(), Full = false,
                                          Live = p });
                }
            }
            catch { }

            // Sorted by name, so a row does not jump around as people come
            // and go.
            Shown.Sort((a, b) =>
            {
                // Case-insensitive order first. An ordinal comparison breaks ties between names
                // that differ only in case, so "Erik" and "erik" always keep the same relative
                // order.
                int c = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : string.CompareOrdinal(a.Name, b.Name);
            });
        }

        // Item data by prefab name, for the foods' stats.
        private static readonly Dictionary<string, ItemDrop.ItemData.SharedData> FoodInfo =
            new Dictionary<string, ItemDrop.ItemData.SharedData>();

        // A held item's stats for its hover.  Cached by item name.
        private static string HeldStats(ItemDrop.ItemData it)
        {
            // Returns "" for a missing item or missing shared data, and nothing is cached in that
            // case.
            ItemDrop.ItemData.SharedData s = it != null ? it.m_shared : null;
            if (s == null) return "";
            string t;
            // Keyed by the shared display name. Every instance of one item type therefore reuses
            // the same text.
            if (HeldTexts.TryGetValue(s.m_name, out t)) return t;

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Skips stats at or below 0.01, so only the damage types the item actually has are
            // listed. Slash 35.4 gives "Slash: <color=orange>35</color>".
            void Add(string label, float v)
            {
                if (v <= 0.01f) return;
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(label).Append(": <color=orange>")
                  .Append(Mathf.RoundToInt(v)).Append("</color>");
            }
            HitData.DamageTypes d = s.m_damages;
            Add("Damage", d.m_damage);
            Add("Blunt", d.m_blunt);
            Add("Slash", d.m_slash);
            Add("Pierce", d.m_pierce);
            Add("Fire", d.m_fire);
            Add("Frost", d.m_frost);
            Add("Lightning", d.m_lightning);
            Add("Poison", d.m_poison);
            Add("Spirit", d.m_spirit);
            Add("Chop", d.m_chop);
            Add("Pickaxe", d.m_pickaxe);
            Add("Block armor", s.m_blockPower);   // shields
            // The base-item note is added only when at least one stat was listed and the item can
            // be upgraded past quality 1.
            if (sb.Length > 0 && s.m_maxQuality > 1)
                sb.Append("\n<color=#9A9389>Base item (their upgrade level is not shared)</color>");

            string txt = sb.ToString();
            // An empty result is cached too, so items with no listed stats are not rebuilt either.
            HeldTexts[s.m_name] = txt;
            return txt;
        }

        // Both hand slots, from the line: the right hand first, the left
        // second, "" where they have no item.  A player with no mod has no
        // line; what is held is then read from their visible equipment.
        private static string[] HeldBy(Mate m)
        {
            // From the line first. Null becomes "", so callers can always check Length.
            Held[0] = m.Right ?? "";
            Held[1] = m.Left ?? "";
            // The visible-equipment fallback is used only when both hands came in empty and there
            // is a live Player, which is the case for a fellow player without the mod.
            if (Held[0].Length == 0 && Held[1].Length == 0 && m.Live != null)
            {
                VisEquipment vis = m.Live.GetComponent<VisEquipment>();
                if (vis != null)
                {
                    // Looked up on first need. _visL is set together with _visR, so checking one
                    // is enough.
                    if (_visR == null)
                    {
                        _visR = AccessTools.Field(typeof(VisEquipment), "m_rightItem");
                        _visL = AccessTools.Field(typeof(VisEquipment), "m_leftItem");
                    }
                    // These VisEquipment fields are read as strings. Anything that is not a string
                    // gives "".
                    Held[0] = _visR?.GetValue(vis) as string ?? "";
                    Held[1] = _visL?.GetValue(vis) as string ?? "";
                }
            }
            return Held;
        }

        private static System.Reflection.FieldInfo _visR, _visL;

        // The rows that fit, sized to the box the layout is filling.
        internal static Rect AreaIn(Rect box)
        {
            // Gather runs here, so Shown and _visible are fresh before Layout places the rows.
            Gather();
            // Rows that fit below the heading, padding and footer. A 400 px box gives (400 - 36 -
            // 14 - 18) / 70 = 4.74, so 4 rows fit. At least one row is always allowed.
            int fit = Mathf.Max(1, Mathf.FloorToInt(
                (box.height - Head - Pad - MoreH) / RowH));
            _visible = Mathf.Min(Shown.Count, fit);
            // Keeps the first shown index valid after people leave. With 10 shown and 4 visible,
            // _scroll is held within 0 to 6.
            _scroll = Mathf.Clamp(_scroll, 0, Mathf.Max(0, Shown.Count - _visible));
            // The box is returned unchanged. Only the row count and scroll state are adjusted.
            return box;
        }

        internal static void Hide()
        {
            // Only deactivates the root. Rows and caches are kept for the next Layout.
            if (_root != null) Tx.Active(_root.gameObject, false);
        }

        // =================================================================
        // Rows
        //
        // One RectTransform per player, reused - never destroyed while this
        // panel lives.
        private const float Head = 36f, RowH = 70f, Pad = 14f, IconH = 22f,
                            HandS = 28f;
        /// <summary>
        /// Size of the guardian power icon. It is also the drop from a row's top line to powerY.
        /// </summary>
        private const float PowerS = 30f;
        /// <summary>
        /// Footer height. It is reserved in AreaIn and used as the minimum thumb height.
        /// </summary>
        private const float MoreH = 18f;
        /// <summary>
        /// A stat maximum of 300 or more fills the whole bar width. A maximum of 150 fills half of
        /// it.
        /// </summary>
        private const float BarFullAt = 300f;

        /// <summary>
        /// Number of rows that fit, set by AreaIn.
        /// </summary>
        private static int _visible;
        /// <summary>
        /// Index into Shown of the first row drawn. It is clamped by AreaIn and MenuTick.
        /// </summary>
        private static int _scroll;

        /// <summary>
        /// The panel's root. It is rebuilt together with every child reference when Layout is given
        /// a different parent.
        /// </summary>
        private static RectTransform _root;
        private static Component _title, _alone, _more;
        /// <summary>
        /// The title component whose preferred width is in _titleW, so the width is measured once
        /// per title.
        /// </summary>
        private static Component _titleWFor;
        private static float _titleW;
        private static Image _lineL, _lineR;
        private static RectTransform _hit;
        private static Image _track, _thumb;
        /// <summary>
        /// Track ends and thumb height from the last Layout. MenuTick turns a drag position into
        /// _scroll with them.
        /// </summary>
        private static float _trackTop, _trackBot, _thumbH;
        private static bool _dragBar;
        /// <summary>
        /// Pool of rows. It only grows, and rows beyond the visible count are deactivated.
        /// </summary>
        private static readonly List<Row> Rows = new List<Row>();

        /// <summary>
        /// The UI pieces for one row plus the cached strings behind its tooltips. The cached
        /// strings let Fill skip string building when nothing has changed.
        /// </summary>
        private class Row
        {
            public RectTransform Root;
            public Component Name, Armor;
            public DigitText ArmorNum;                 // on the shield
            public Image Shield;
            public readonly Image[] Hand = new Image[2];      // the right hand, then the left
            public readonly string[] HandFor = new string[2];
            public readonly Sprite[] HandIcon = new Sprite[2];
            public readonly string[] HandName = new string[2];
            public readonly string[] HandText = new string[2];
            public Image FaceMask, FaceRim;  // the round mask and its frame
            public RawImage Face;            // their face, cropped to a circle
            public Image Power;                        // their guardian power
            public Image Line;                         // between two rows
            /// <summary>
            /// Index 0 is health, 1 stamina and 2 eitr, in every per-bar array of this class.
            /// </summary>
            public readonly Image[] Back = new Image[3], Fill = new Image[3];
            public readonly Component[] Num = new Component[3];
            /// <summary>
            /// Only three meal icons are shown, although a line can carry six foods.
            /// </summary>
            public readonly Image[] Food = new Image[3];
            public readonly RectTransform[] Hover = new RectTransform[3];
            public string Who;
            public bool Fake;                            // an example player
            // Cached tooltip parts, rebuilt only when their inputs change.
            public string NameWFor;
            public string ArmorFor2;                       // who ArmorNum belongs to
            public string ArmorText;
            public string ArmorTipTitle, ArmorTipBody;
            public StatusEffect PowerFor;                  // the power whose text is built
            public string PowerTitle, PowerBody;
            /// <summary>
            /// int.MinValue and null act as "never built", so the first Fill of a row always builds
            /// its texts.
            /// </summary>
            public int ArmorFor = int.MinValue;             // and each total's
            public int PowerCdFor = int.MinValue;
            public float NameW;
            public readonly string[] FoodFor = new string[3]; // the food in each slot, and its
            public readonly int[] FoodSecs = new int[3];      // remaining whole seconds
            public readonly string[] FoodTitle = new string[3], FoodBody = new string[3];
            // The three stat bars' hover tips: built only when the numbers or
            // their foods' remaining time change.
            public readonly int[] NumCur = { int.MinValue, int.MinValue, int.MinValue };
            public readonly int[] NumMax = { int.MinValue, int.MinValue, int.MinValue };
            public readonly string[] NumText = new string[3];
            public readonly string[] BarTipName = new string[3];
            public readonly string[] BarTipTitle = new string[3], BarTipBody = new string[3];
            public readonly bool[] BarTipFull = new bool[3];
            /// <summary>
            /// The food names and whole seconds each bar tip was built from. BarTipStale compares
            /// against them.
            /// </summary>
            public readonly List<string>[] BarTipFoods = { new List<string>(), new List<string>(), new List<string>() };
            public readonly List<int>[] BarTipSecs = { new List<int>(), new List<int>(), new List<int>() };
        }

        /// <summary>
        /// Text colours for the numbers, indexed like the bars.
        /// </summary>
        private static readonly Color[] NumColour =
        {
            new Color(1.00f, 0.45f, 0.42f, 1f),   // health
            new Color(1.00f, 0.82f, 0.35f, 1f),   // stamina
            new Color(0.74f, 0.60f, 1.00f, 1f),   // eitr
        };

        /// <summary>
        /// Fill colours, indexed like the bars: health, stamina, eitr.
        /// </summary>
        private static readonly Color[] BarColour =
        {
            new Color(0.82f, 0.22f, 0.20f, 1f),   // health
            new Color(0.95f, 0.74f, 0.22f, 1f),   // stamina
            new Color(0.58f, 0.42f, 0.95f, 1f),   // eitr
        };

        // =================================================================
        // Dummy players (dui_party, F2)
        // =================================================================
        private static readonly List<Mate> Fakes = new List<Mate>();
        /// <summary>
        /// How many example players are requested.
        /// </summary>
        private static int _fakes;
        private static readonly string[] FakeNames =
        {
            "Bjorn", "Freya", "Ulf", "Astrid", "Ragnar", "Sigrid", "Leif",
            "Ingrid", "Erik", "Helga", "Gunnar", "Solveig", "Thorvald",
            "Ylva", "Hakon", "Runa", "Ivar", "Brynja", "Sven", "Gudrun",
            "Knut", "Thyra", "Orm", "Dagny"
        };
        private static readonly string[] FakeFoods =
        {
            "CookedMeat", "QueensJam", "Sausages", "TurnipStew", "SerpentStew",
            "Bread", "FishWraps", "LoxPie", "Raspberry", "Honey"
        };

        // guardian power prefab -> its StatusEffect.
        private static readonly Dictionary<string, StatusEffect> Powers =
            new Dictionary<string, StatusEffect>();

        /// <summary>
        /// Builds n example players, capped at 24, the number of entries in FakeNames. 0 removes
        /// them all. It returns the message to show the user.
        /// </summary>
        internal static string SetFakes(int n)
        {
            _fakes = Mathf.Clamp(n, 0, 24);
            Fakes.Clear();
            // A fixed seed, so the same count always produces the same example players.
            System.Random rng = new System.Random(12345);
            string look = Player.m_localPlayer != null
                ? Portraits.LookOf(Player.m_localPlayer.GetComponent<VisEquipment>()) : "";
            for (int i = 0; i < _fakes; i++)
            {
                Mate m = new Mate { Name = FakeNames[i] + " (example)",
                                     Full = rng.Next(5) > 0, At = float.MaxValue };
                m.MaxHp = 60 + rng.Next(200);
                m.MaxSt = 60 + rng.Next(140);
                // Roughly one in three gets an eitr pool. The rest have 0 and show no eitr bar.
                m.MaxEi = rng.Next(3) == 0 ? 40 + rng.Next(120) : 0f;
                m.Armor = rng.Next(90);
                // Zero to three foods, each with 60 to 1759 seconds left.
                int foodCount = rng.Next(4);
                for (int f = 0; f < foodCount; f++)
                    m.Foods.Add(new KeyValuePair<string, float>(
                        FakeFoods[rng.Next(FakeFoods.Length)], 60f + rng.Next(1700)));
                // Their faces are variants of the local player's own look.
                m.Look = FakeLook(look, i, rng);
                // Something to show off: a guardian power, and a weapon.
                string[] gp = { "GP_Eikthyr", "GP_TheElder", "GP_Bonemass", "GP_Moder",
                                "GP_Yagluth", "GP_Queen", "GP_Fader", "" };
                m.Power = gp[rng.Next(gp.Length)];
                // About a third start on cooldown. The cooldown never counts down, because
                // FakeTick changes only the bars.
                m.PowerCd = rng.Next(3) == 0 ? rng.Next(1200) : 0f;
                string[] weps = { "SwordIron", "AxeBronze", "Club", "Hammer", "Bow",
                                   "SpearFlint", "MaceIron", "KnifeFlint", "" };
                string[] offs = { "ShieldWood", "ShieldBronzeBuckler", "Torch", "", "" };
                m.Right = weps[rng.Next(weps.Length)];
                // A bow takes no off-hand item.
                m.Left = m.Right == "Bow" ? "" : offs[rng.Next(offs.Length)];
                Fakes.Add(m);
            }
            return _fakes != 0 ? _fakes + " example players added (dui_party 0 removes them)."
                              : "Example players removed.";
        }

        // Your own look, with its first three fields varied per example
        // player.
        private static string FakeLook(string look, int i, System.Random rng)
        {
            // A look without the L: prefix, or an empty one, is returned unchanged.
            if (string.IsNullOrEmpty(look) || !look.StartsWith("L:")) return look;
            // Fields are '|'-separated after the prefix. Only the first three are changed, and the
            // rest are kept as they were.
            string[] f = look.Substring(2).Split('|');
            // The first field alternates 0 and 1 by example index.
            if (f.Length > 0) f[0] = (i % 2).ToString();
            Func<string> free = () =>
                F((float)rng.NextDouble()) + ";" + F((float)rng.NextDouble() * 0.8f) +
                ";" + F((float)rng.NextDouble() * 0.6f);
            // The second field gets one random base k between 0.55 and 1.0, written as k, 0.85k
            // and 0.75k.
            if (f.Length > 1) { float k = 0.55f + (float)rng.NextDouble() * 0.45f;
                                f[1] = F(k) + ";" + F(k * 0.85f) + ";" + F(k * 0.75f); }
            // The third field gets three independent random values, scaled by 1, 0.8 and 0.6.
            if (f.Length > 2) f[2] = free.Invoke();
            return "L:" + string.Join("|", f);
        }

        /// <summary>
        /// Moves the example players' bars along sine waves over unscaled time. Gather calls it, so
        /// the values change once per layout pass.
        /// </summary>
        private static void FakeTick()
        {
            float t = Time.unscaledTime;
            for (int i = 0; i < Fakes.Count; i++)
            {
                Mate m = Fakes[i];
                // Health swings between 10% and 100% of max. With MaxHp 200 and a sine of -1, Hp
                // is 20. The per-index phase offset keeps rows out of step.
                m.Hp = m.MaxHp * (0.55f + 0.45f * Mathf.Sin(t * 0.4f + i));
                // Stamina and eitr swing over the full 0 to 100% at their own speeds.
                m.St = m.MaxSt * (0.5f + 0.5f * Mathf.Sin(t * 0.9f + i * 1.7f));
                m.Ei = m.MaxEi * (0.5f + 0.5f * Mathf.Sin(t * 0.3f + i * 0.6f));
            }
        }

        // --- layout ---------------------------------------------------------

        // One row's parts, made once and reused.
        private static Row MakeRow(Transform parent)
        {
            // Builds every child a row can need, once. Fill later only shows, hides, sizes and
            // moves them.
            Row r = new Row();
            r.Root = Node(parent, "Mate");
            r.Root.sizeDelta = Vector2.zero;

            r.Name = Text(r.Root, 16f, "Left", true);
            try
            {
                // Ellipsis is set by reflection, and only when the text component has an
                // overflowMode enum that includes Ellipsis. Otherwise the name keeps its default
                // overflow.
                PropertyInfo op = r.Name != null ? AccessTools.Property(r.Name.GetType(), "overflowMode") : null;
                if (op != null && op.PropertyType.IsEnum &&
                    Enum.IsDefined(op.PropertyType, "Ellipsis"))
                    op.SetValue(r.Name, Enum.Parse(op.PropertyType, "Ellipsis"), null);
            }
            catch { }
            // This armour text is created but kept hidden. The number on the shield is drawn by
            // ArmorNum.
            r.Armor = Text(r.Root, Pad, "Right", false);
            r.Shield = Img(r.Root, "Shield", null);
            r.Shield.preserveAspect = true;
            if (r.Armor != null) Tx.Active(r.Armor.gameObject, false);
            r.ArmorNum = DigitText.Create("ArmorNum", r.Root);
            // Centre anchors make Fill's positions offsets from the root's centre, like every
            // other node made here.
            r.ArmorNum.rectTransform.anchorMax = r.ArmorNum.rectTransform.anchorMin =
                new Vector2(0.5f, 0.5f);

            // Their guardian power, then the tools they are holding - right
            // hand first.
            r.Power = Img(r.Root, "Power", null);
            r.Power.preserveAspect = true;
            for (int h = 0; h < 2; h++)
            {
                r.Hand[h] = Img(r.Root, "Hand" + h, null);
                r.Hand[h].preserveAspect = true;
            }

            r.Line = Img(r.Root, "Line", null);
            Material wood = InventoryLayout.WoodMaterial;
            // The wood material is used only when it is available. Otherwise the divider keeps the
            // default image material.
            if (wood != null) r.Line.material = wood;

            // Their face (Portraits), cropped to a circle by a mask.
            r.FaceMask = Img(r.Root, "FaceMask", null);
            r.FaceMask.sprite = FoodLayout.SharedCircle();
            r.FaceMask.preserveAspect = true;
            // showMaskGraphic draws the circle sprite itself while it clips the face texture
            // inside it.
            r.FaceMask.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            RectTransform fp = Node(r.FaceMask.transform, "Face");
            // The face fills the mask exactly, so the mask decides its size.
            fp.anchorMin = Vector2.zero; fp.anchorMax = Vector2.one;
            fp.offsetMin = fp.offsetMax = Vector2.zero;
            r.Face = fp.gameObject.AddComponent<RawImage>();
            r.Face.raycastTarget = false;
            // Its frame.
            r.FaceRim = Img(r.Root, "FaceRim", null);
            r.FaceRim.sprite = PowerDock.Deco();
            r.FaceRim.preserveAspect = true;
            r.FaceRim.type = Image.Type.Simple;
            r.FaceRim.color = new Color(0.72f, 0.50f, 0.26f, 1f);

            // One rounded sprite serves as both the back and the fill of each bar. Img makes it
            // sliced.
            Sprite bar = WoodPanel.PlainRoundedSprite();
            for (int k = 0; k < 3; k++)
            {
                r.Back[k] = Img(r.Root, "Bar" + k, bar);
                r.Fill[k] = Img(r.Root, "Fill" + k, bar);
                r.Num[k] = Text(r.Root, 11f, "Right", false);
                r.Food[k] = Img(r.Root, "Food" + k, null);
                r.Food[k].preserveAspect = true;
            }
            return r;
        }

        // Number readouts: whole numbers.

        private static string N(float v)
        {
            // Rounds after clamping at zero. -3 gives "0" and 99.6 gives "100".
            return Mathf.RoundToInt(Mathf.Max(0f, v)).ToString();
        }
        /// <summary>
        /// Writes one Mate into a row. x0 and w give the usable width and y is the row's top. All
        /// positions are relative to the panel root's centre, and each cached string is rebuilt
        /// only when its key changes.
        /// </summary>
        private static void Fill(Row row, Mate m, float x0, float w, float y)
        {
            Tx.Anchored(row.Root, Vector2.zero);
            row.Who = m.Name;
            // Only example players carry float.MaxValue in At.
            row.Fake = m.At == float.MaxValue;

            // The name sits on the row's top line, with the meals after it.
            float nameY = y - 11f;
            // Baseline for the icon line and the first bar, 30 px below the row top.
            float powerY = y - PowerS;

            // Their face (Portraits), when party faces are turned on.
            Texture face = VeldeVelPlugin.PartyFaces.Value
                ? Portraits.Get(m.Name, m.Look, m.Live) : null;
            bool hasFace = face != null;
            Tx.Active(row.FaceMask.gameObject, hasFace);
            Tx.Active(row.FaceRim.gameObject, hasFace);
            // The face mask and rim are hidden when no texture came back, but the column below is
            // still reserved.
            if (hasFace)
            {
                if (row.Face.texture != face) row.Face.texture = face;
                // Face centre, 23 px right of the row start and 33 px below its top.
                Vector2 c = new Vector2(x0 + 19f + 4f, y - 35f + 2f);
                // The frame is larger than the face, so the face does not
                // show through behind it.
                Tx.Size(row.FaceMask.rectTransform, new Vector2(38f, 38f));
                Tx.Anchored(row.FaceMask.rectTransform, c);
                // 1.58 times 38 px is about 60 px, so the frame overhangs the 38 px face on every
                // side.
                Tx.Size(row.FaceRim.rectTransform, new Vector2(38f * 1.58f, 38f * 1.58f));
                Tx.Anchored(row.FaceRim.rectTransform, c);

                // Their chosen marker colour (MapMarker.ColourOf), or plain
                // bronze when there is none.
                Color col;
                // Uses the colour MapMarker reports for this name when it has one, otherwise
                // bronze.
                Color rimCol = MapMarker.ColourOf(m.Name, row.Fake, out col)
                    ? col : new Color(0.72f, 0.50f, 0.26f, 1f);
                if (row.FaceRim.color != rimCol) row.FaceRim.color = rimCol;
                Grids.SetTip(row.FaceMask.rectTransform, m.Name, "");
            }
            // The 54 px face column is reserved whenever faces are turned on, even for a row with
            // no texture, so every row's columns line up.
            if (VeldeVelPlugin.PartyFaces.Value)
            {
                float fw = 54f;   // the row starts past the face
                x0 += fw;
                w -= fw;
            }

            // === Their armour.
            bool hasArmor = m.Full;
            if (row.Armor != null) Tx.Active(row.Armor.gameObject, false);
            Tx.Enabled(row.Shield, hasArmor);
            Tx.Enabled(row.ArmorNum, hasArmor);
            if (hasArmor)
            {
                int armorInt = Mathf.RoundToInt(Mathf.Max(0f, m.Armor));
                // Rebuilt when the whole-number armour or the row's owner changes. A row reused
                // for another player always gets fresh text.
                if (armorInt != row.ArmorFor || row.ArmorText == null
                    || !string.Equals(row.ArmorFor2, m.Name))
                {
                    row.ArmorFor = armorInt; row.ArmorFor2 = m.Name;
                    row.ArmorText = N(m.Armor);
                    row.ArmorTipTitle = m.Name + "  Armor";
                    row.ArmorTipBody = "Armor: <color=orange>" + row.ArmorText + "</color>";
                }
                // At 99.5 or more the value rounds to three digits, so the smaller size keeps it
                // on the shield.
                row.ArmorNum.SetText(row.ArmorText, m.Armor >= 99.5f ? 13f : 15f,
                    VeldeVelPlugin.Font.Value);
                row.ArmorNum.Shadow = 1.3f;
                Color armColour = new Color(0.78f, 0.78f, 0.76f, 1f);
                if (row.ArmorNum.color != armColour) row.ArmorNum.color = armColour;
            }

            // Prefers the skin's shield badge, otherwise a named stat icon.
            Sprite shieldSprite = Skin.Load("badge_shield", default(Vector4))
                                  ?? StatIcons.Named("shield");
            if (row.Shield.sprite != shieldSprite) row.Shield.sprite = shieldSprite;
            Color shieldIcon = Color.white;
            if (row.Shield.color != shieldIcon) row.Shield.color = shieldIcon;
            // A zero size also removes the hover area when armour is not shown.
            Tx.Size(row.Shield.rectTransform, hasArmor ? new Vector2(32f, 32f) : Vector2.zero);
            if (hasArmor)
                Grids.SetTip(row.Shield.rectTransform, row.ArmorTipTitle, row.ArmorTipBody);

            // === Their guardian power.
            StatusEffect power = m.Full ? PowerOf(m.Power) : null;
            Sprite pwrSprite = power != null ? power.m_icon : null;
            if (row.Power.sprite != pwrSprite) row.Power.sprite = pwrSprite;
            Tx.Enabled(row.Power, pwrSprite != null);
            Tx.Size(row.Power.rectTransform, pwrSprite != null
                ? new Vector2(PowerS, PowerS) : Vector2.zero);
            // Greyed while on cooldown; the hover text comes from PowerDock.
            if (pwrSprite != null)
            {
                // Anything above half a second counts as on cooldown and is greyed.
                Color icon = m.PowerCd > 0.5f
                    ? new Color(0.35f, 0.35f, 0.35f, 0.9f) : Color.white;
                if (row.Power.color != icon) row.Power.color = icon;
                // -1 means ready. Otherwise the cooldown is rounded up to whole seconds, so 119.2
                // gives 120, and the tip is rebuilt once per second at most.
                int cdInt = m.PowerCd > 0.5f ? Mathf.Max(0,
                    Mathf.CeilToInt(m.PowerCd)) : -1;
                if (!ReferenceEquals(power, row.PowerFor) || cdInt != row.PowerCdFor
                    || row.PowerTitle == null)
                {
                    row.PowerFor = power; row.PowerCdFor = cdInt;
                    string pw = PowerDock.PowerText(power, m.PowerCd);
                    // PowerDock's text is split at its first newline into the tip title and body.
                    // Without a newline, it is all title.
                    int nl = pw.IndexOf('\n');
                    row.PowerTitle = nl > 0 ? pw.Substring(0, nl) : pw;
                    row.PowerBody = nl > 0 ? pw.Substring(nl + 1) : "";
                }
                Grids.SetTip(row.Power.rectTransform, row.PowerTitle, row.PowerBody);
            }

            // === Their meals.
            for (int k = 0; k < 3; k++)
            {
                Image im = row.Food[k];
                Sprite fs = null;
                if (m.Full && k < m.Foods.Count) fs = FoodIcon(m.Foods[k].Key);
                if (im.sprite != fs) im.sprite = fs;
                Tx.Enabled(im, fs != null);
                Tx.Size(im.rectTransform, fs != null ? new Vector2(IconH, IconH) : Vector2.zero);
                if (fs != null)
                {
                    string pr = m.Foods[k].Key;
                    // Whole seconds rounded up. The tip is rebuilt only when the food or this
                    // number changes.
                    int secs = Mathf.Max(0, Mathf.CeilToInt(m.Foods[k].Value));
                    if (!string.Equals(pr, row.FoodFor[k]) || secs != row.FoodSecs[k]
                        || row.FoodBody[k] == null)
                    {
                        row.FoodFor[k] = pr; row.FoodSecs[k] = secs;
                        ItemDrop.ItemData.SharedData sd = FoodData(pr);
                        string t = "";
                        if (sd != null)
                        {
                            if (sd.m_food > 0f) t += "Health: <color=orange>+" + N(sd.m_food) + "</color>\n";
                            if (sd.m_foodStamina > 0f) t += "Stamina: <color=orange>+" + N(sd.m_foodStamina) + "</color>\n";
                            if (sd.m_foodEitr > 0f) t += "Eitr: <color=orange>+" + N(sd.m_foodEitr) + "</color>\n";
                        }
                        // The time-left line is always present, even when no food data was found.
                        t += "Time left: <color=orange>" + HoverTips.Clock(m.Foods[k].Value) + "</color>";
                        row.FoodBody[k] = t;
                        // Without food data the prefab name is used as the title.
                        row.FoodTitle[k] = sd != null ? HoverTips.Localize(sd.m_name) : pr;
                    }
                    Grids.SetTip(im.rectTransform, row.FoodTitle[k], row.FoodBody[k]);
                }
                // Opacity follows the time left. 600 s or more is fully opaque, and 300 s gives
                // alpha 0.725. Rows without food data show full alpha.
                float eaten = m.Full && k < m.Foods.Count ? Mathf.Clamp01(m.Foods[k].Value / 600f) : 1f;
                Color food = new Color(1f, 1f, 1f, 0.45f + 0.55f * eaten);
                if (im.color != food) im.color = food;
            }

            // Their name leaves room for the meals after it.
            const float FoodReserve = 91f;
            // The name box keeps 91 px free for the meal icons, but is never narrower than 60 px.
            float nameW = Mathf.Max(60f, w - FoodReserve);
            Put(row.Name, new Vector2(x0 + nameW * 0.5f, nameY), nameW,
                m.Name ?? "?", 16f, new Color(0.95f, 0.92f, 0.86f, 1f));
            string nm = m.Name ?? "?";
            // The preferred text width is measured only when the name changes.
            if (!string.Equals(nm, row.NameWFor) || row.NameW <= 0f)
            {
                row.NameWFor = nm;
                row.NameW = CharSheet.PrefW(row.Name);
            }
            // Meal icons start 10 px after the name's real end: the smaller of its box width and
            // its measured width.
            float nameEnd = x0 + Mathf.Min(nameW, row.NameW) + 10f;
            float pairX = nameEnd;
            for (int k = 0; k < 3; k++)
                if (row.Food[k].sprite != null && row.Food[k].enabled)
                {
                    Tx.Anchored(row.Food[k].rectTransform,
                                new Vector2(pairX + IconH / 2f, nameY));
                    pairX += IconH + 3f;
                }

            // The icon line sits 8 px below powerY.
            float pwrY = powerY + 4f - 12f;
            if (pwrSprite != null)
                Tx.Anchored(row.Power.rectTransform, new Vector2(x0 + 16f, pwrY));
            if (hasArmor)
            {
                Vector2 armPos = new Vector2(x0 + 54f - 2f, pwrY);
                Tx.Anchored(row.Shield.rectTransform, armPos);
                Tx.Anchored(row.ArmorNum.rectTransform, armPos + new Vector2(0f, 1f));
            }

            // Their tools, after the power and the armour.
            string[] held = HeldBy(m);
            // Held items start 74 px in, after the power icon and the shield.
            float hx = x0 + 72f + 2f;
            for (int h = 0; h < 2; h++)
            {
                Image hi = row.Hand[h];
                string id = held[h] ?? "";
                // Rebuilt when the held item changes. A non-empty item that found no icon earlier
                // is looked up again.
                if (!string.Equals(id, row.HandFor[h])
                    || (id.Length > 0 && row.HandIcon[h] == null))
                {
                    row.HandFor[h] = id;
                    Sprite isp = null; string iname = null, itext = "";
                    if (id.Length > 0)
                    {
                        // Without ObjectDB or a matching prefab, the hand stays without icon, name
                        // or text.
                        GameObject prefab = ObjectDB.instance != null
                            ? ObjectDB.instance.GetItemPrefab(id) : null;
                        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                        if (drop != null)
                        {
                            isp = drop.m_itemData.GetIcon();
                            iname = HoverTips.Localize(drop.m_itemData.m_shared.m_name);
                            itext = HeldStats(drop.m_itemData);
                        }
                    }
                    row.HandIcon[h] = isp;
                    row.HandName[h] = iname;
                    row.HandText[h] = itext;
                }
                Sprite ispr = row.HandIcon[h];
                string iname2 = row.HandName[h];
                string itxt = row.HandText[h];
                if (hi.sprite != ispr) hi.sprite = ispr;
                Tx.Enabled(hi, ispr != null);
                Tx.Size(hi.rectTransform, ispr != null ? new Vector2(HandS, HandS) : Vector2.zero);
                if (ispr == null) continue;
                // Each shown item is placed one hand's width plus 3 px after the previous one.
                // Empty hands take no space.
                Tx.Anchored(hi.rectTransform, new Vector2(hx + Pad, pwrY));
                Grids.SetTip(hi.rectTransform, iname2, itxt);
                hx += HandS + 3f;
            }

            // The numbers' column starts here; the bars follow it.
            float barsLeft = x0 + 72f + 2f + 62f - 10f;
            bool hasEitr = m.Full && m.MaxEi > 0.5f;
            // One bar (health only) for a player without the mod, two for a full player without
            // eitr, three with eitr.
            int bars = m.Full ? (hasEitr ? 3 : 2) : 1;
            float barX = barsLeft + 62f + 6f;
            // Bars start 68 px after the numbers column and run to the row's right edge.
            float barW = x0 + w - barX;
            // Each bar starts from the same full width.
            float eachW = barW;
            for (int k = 0; k < 3; k++)
            {
                bool showK = k < bars;
                // Every bar is scaled from the same full width, so only its own maximum sets its
                // length.
                barW = eachW;
                Tx.Enabled(row.Back[k], showK);
                Tx.Enabled(row.Fill[k], showK);
                if (row.Num[k] != null) Tx.Active(row.Num[k].gameObject, showK);
                if (!showK)
                {
                    if (row.Hover[k] != null) Tx.Size(row.Hover[k], Vector2.zero);
                    continue;
                }

                float cur = k == 0 ? m.Hp : k == 1 ? m.St : m.Ei;
                float max = k == 0 ? m.MaxHp : k == 1 ? m.MaxSt : m.MaxEi;
                float frac = max > 0f ? Mathf.Clamp01(cur / max) : 0f;
                // Width follows the stat's own maximum on one scale, so a
                // small pool reads as a short bar.
                float want = Mathf.Max(12f, barW * Mathf.Clamp01(max / BarFullAt));
                // The centre is offset by half the width, so every bar starts at barX.
                float x = barX + (want) * 0.5f;

                // Bars stack 12 px apart downward from 4 px above powerY.
                float by = powerY + 4f - k * 12f;
                Tx.Size(row.Back[k].rectTransform, new Vector2(want, 3.74f));
                // Hit area for this bar: the number and the bar strip.
                if (row.Hover[k] == null) row.Hover[k] = Node(row.Root, "Hover" + k);
                // The hover strip spans both the number column and the whole bar width, so short
                // bars keep a full-width hover.
                Tx.Size(row.Hover[k], new Vector2(barW + 62f + 6f, 12f));
                Tx.Anchored(row.Hover[k], new Vector2(barsLeft + (barW + 62f + 6f) * 0.5f, by));
                Tx.Anchored(row.Back[k].rectTransform, new Vector2(x, by));
                Color back = new Color(0f, 0f, 0f, 0.45f);
                if (row.Back[k].color != back) row.Back[k].color = back;

                // The fill is inset 1 px on each side. A 100 px bar at half value gives 49 px.
                float fillW = Mathf.Max(0f, (want - 2f) * frac);
                Tx.Size(row.Fill[k].rectTransform, new Vector2(fillW, 2.74f));
                // The fill is positioned so it grows from the bar's left inner edge.
                Tx.Anchored(row.Fill[k].rectTransform,
                            new Vector2(x - (want - 2f) * 0.5f + fillW * 0.5f, by));
                // A fill under half a pixel wide is hidden.
                Tx.Enabled(row.Fill[k], fillW > 0.5f);
                if (row.Fill[k].color != BarColour[k]) row.Fill[k].color = BarColour[k];

                // Numbers, not only the bar's width.

                int curInt = Mathf.RoundToInt(Mathf.Max(0f, cur));
                int maxInt = Mathf.RoundToInt(Mathf.Max(0f, max));
                // Compared in whole numbers, so changes below one point do not rebuild the text.
                bool tipChanged = curInt != row.NumCur[k] || maxInt != row.NumMax[k]
                    || row.NumText[k] == null;
                if (tipChanged)
                {
                    row.NumCur[k] = curInt; row.NumMax[k] = maxInt;
                    row.NumText[k] = N(cur) + "/" + N(max);
                }
                Put(row.Num[k], new Vector2(barsLeft + 31f, by), 62f,
                    row.NumText[k], 11f, NumColour[k]);

                // Whose, which stat, the amounts, and which foods are
                // feeding it.  Rebuilt only when one of those inputs changes.
                string barName = k == 0 ? "Health" : k == 1 ? "Stamina" : "Eitr";
                // The bar tip is also rebuilt when the foods or their whole seconds change, even
                // if the numbers did not.
                if (tipChanged || BarTipStale(row, k, m))
                {
                    System.Text.StringBuilder bt = new System.Text.StringBuilder();
                    bt.Append(barName).Append(": <color=orange>")
                      .Append(N(cur)).Append(" / ").Append(N(max)).Append("</color>");
                    if (m.Full)
                    {
                        foreach (KeyValuePair<string, float> kv in m.Foods)
                        {
                            ItemDrop.ItemData.SharedData sd = FoodData(kv.Key);
                            float g = sd != null ? (k == 1 ? sd.m_foodStamina
                                     : k == 0 ? sd.m_food : sd.m_foodEitr) : 0f;
                            // Lists only foods that give at least 0.5 to this stat. Reaching the
                            // next line therefore implies food data was found.
                            if (g < 0.5f) continue;
                            bt.Append('\n').Append(HoverTips.Localize(sd.m_name))
                              .Append(": <color=orange>+").Append(N(g))
                              .Append("  (").Append(HoverTips.Clock(kv.Value)).Append(")</color>");
                        }
                    }
                    else
                        bt.Append("\n\nThis player does not have VeldeVel, so only health is known.");
                    row.BarTipBody[k] = bt.ToString();
                    row.BarTipTitle[k] = m.Name + "  " + barName;
                    // Records what this tip was built from, for the next BarTipStale check.
                    KeepBarTipKey(row, k, m);
                }
                Grids.SetTip(row.Hover[k], row.BarTipTitle[k], row.BarTipBody[k]);
            }
        }

        // The key the bar tip was built from no longer holds: a player or one
        // of their meals changed since (or it was never built).
        private static bool BarTipStale(Row row, int k, Mate m)
        {
            // Stale when never built, when the row now shows another name, or when the row's
            // full/health-only state changed.
            if (row.BarTipBody[k] == null || !string.Equals(row.BarTipName[k], m.Name)
                || row.BarTipFull[k] != m.Full) return true;
            // A health-only tip lists no foods, so nothing else can make it stale.
            if (!m.Full) return false;
            List<string> fk = row.BarTipFoods[k];
            List<int> fs = row.BarTipSecs[k];
            if (fk.Count != m.Foods.Count) return true;
            for (int i = 0; i < m.Foods.Count; i++)
                if (!string.Equals(fk[i], m.Foods[i].Key)
                    || fs[i] != Mathf.Max(0, Mathf.CeilToInt(m.Foods[i].Value)))
                    return true;
            return false;
        }

        /// <summary>
        /// Stores the name, full flag and each food with its whole seconds, for BarTipStale to
        /// compare against.
        /// </summary>
        private static void KeepBarTipKey(Row row, int k, Mate m)
        {
            row.BarTipName[k] = m.Name;
            row.BarTipFull[k] = m.Full;
            List<string> fk = row.BarTipFoods[k];
            List<int> fs = row.BarTipSecs[k];
            fk.Clear(); fs.Clear();
            for (int i = 0; i < m.Foods.Count; i++)
            {
                fk.Add(m.Foods[i].Key);
                fs.Add(Mathf.Max(0, Mathf.CeilToInt(m.Foods[i].Value)));
            }
        }

        // The StatusEffect for a guardian power prefab name (cached).
        private static StatusEffect PowerOf(string name)
        {
            // An empty name means no power.
            if (string.IsNullOrEmpty(name)) return null;
            StatusEffect s;
            if (Powers.TryGetValue(name, out s)) return s;
            s = null;
            ObjectDB db = ObjectDB.instance;
            // Without ObjectDB nothing is cached, so the name is tried again on a later call.
            if (db == null) return null;
            try
            {
                // Linear search by object name, done once per name.
                foreach (StatusEffect e in db.m_StatusEffects)
                    if (e != null && e.name == name) { s = e; break; }
            }
            catch { }
            // A name with no match is cached as null, so it is not searched again.
            Powers[name] = s;
            return s;
        }

        // SharedData (for the food's stats).
        private static ItemDrop.ItemData.SharedData FoodData(string prefab)
        {
            // Returns the food's shared data for the stat lines, cached per prefab. A missing
            // prefab is cached as null. A missing ObjectDB is not cached, so the lookup is retried
            // later.
            if (string.IsNullOrEmpty(prefab)) return null;
            ItemDrop.ItemData.SharedData sd;
            if (FoodInfo.TryGetValue(prefab, out sd)) return sd;
            ObjectDB db = ObjectDB.instance;
            if (db == null) return null;
            try
            {
                GameObject g = db.GetItemPrefab(prefab);
                sd = g != null ? (g.GetComponent<ItemDrop>()?.m_itemData?.m_shared) : null;
            }
            catch { sd = null; }
            // Null results are stored too, so unknown prefabs are looked up only once.
            FoodInfo[prefab] = sd;
            return sd;
        }

        // One icon per food prefab (cached).
        private static readonly Dictionary<string, Sprite> Icons =
            new Dictionary<string, Sprite>();
        /// <summary>
        /// Same caching as FoodData: a result, even null, is stored once ObjectDB exists.
        /// </summary>
        private static Sprite FoodIcon(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            Sprite s;
            if (Icons.TryGetValue(prefab, out s)) return s;
            ObjectDB db = ObjectDB.instance;
            if (db == null) return null;
            try
            {
                GameObject g = db.GetItemPrefab(prefab);
                ItemDrop it = g != null ? g.GetComponent<ItemDrop>() : null;
                s = it != null ? it.m_itemData.GetIcon() : null;
            }
            catch { s = null; }
            Icons[prefab] = s;
            return s;
        }

        // --- helpers --------------------------------------------------------

        private static RectTransform Node(Transform parent, string name)
        {
            // SetParent with worldPositionStays false keeps the node in its parent's local space.
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform r = (RectTransform)go.transform;
            r.pivot = new Vector2(0.5f, 0.5f);
            // Centre pivot and anchors make every anchored position an offset from the parent's
            // centre.
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            return r;
        }

        private static Image Img(Transform parent, string name, Sprite s)
        {
            Image im = Node(parent, name).gameObject.AddComponent<Image>();
            // Images made here do not catch raycasts. The one raycast target is the transparent
            // hit image Layout creates.
            im.raycastTarget = false;
            // Sliced only when a sprite is given. Icons set later keep the type they were created
            // with.
            if (s != null) { im.sprite = s; im.type = Image.Type.Sliced; }
            return im;
        }

        /// <summary>
        /// Sets text alignment by enum member name through reflection, so any text component type
        /// with an alignment enum works. Unknown names are ignored.
        /// </summary>
        private static void Align(Component t, string how)
        {
            if (t == null) return;
            PropertyInfo ap = AccessTools.Property(t.GetType(), "alignment");
            if (ap != null && ap.PropertyType.IsEnum)
                try { ap.SetValue(t, Enum.Parse(ap.PropertyType, how), null); } catch { }
        }

        private static void Put(Component t, Vector2 centre, float width,
                                string text, float size, Color c)
        {
            if (t == null) return;
            GameText.SetText(t, text);
            RectTransform r = (RectTransform)t.transform;
            // The box is as wide as asked and 6 px taller than the font size.
            Tx.Size(r, new Vector2(width, size + 6f));
            Tx.Anchored(r, centre);
            GameText.SetColor(t, c);
        }

        /// <summary>
        /// Makes an unwrapped, centre-anchored text. A title is cloned from the inventory's
        /// player-name text when that exists, otherwise GameText.Create makes one. It may return
        /// null.
        /// </summary>
        private static Component Text(Transform parent, float size, string align,
                                      bool title = false)
        {
            Component txt = null;
            if (title)
            {
                InventoryGui ig = InventoryGui.instance;
                Component go = ig != null ? AccessTools.Field(typeof(InventoryGui), "m_playerName")
                    ?.GetValue(ig) as Component : null;
                if (go != null) txt = GameText.CreateFrom(go, parent, "", size, Color.white);
            }
            if (txt == null) txt = GameText.Create(parent, "", size, Color.white, title);
            if (txt == null) return null;

            RectTransform rt = (RectTransform)txt.transform;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            // Wrapping is turned off and the size applied by reflection, each only when the
            // property exists.
            try { AccessTools.Property(txt.GetType(), "enableWordWrapping")?.SetValue(txt, false, null); }
            catch { }
            try { AccessTools.Property(txt.GetType(), "fontSize")?.SetValue(txt, size, null); }
            catch { }
            Align(txt, align);
            return txt;
        }

        // =================================================================
        // The page
        // =================================================================
        internal static void Layout(RectTransform parent, Rect r)
        {
            // Sub.Start and Sub.Stop bracket each stage under a label.
            long __f = Sub.Start();
            // A different parent invalidates everything. The old root is destroyed and every child
            // reference is forgotten, because they all lived under it.
            if (_root == null || _root.parent != parent)
            {
                if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
                _root = Node(parent, "RH_Party");
                // The root sits on the parent's pivot, and r's coordinates are used as offsets
                // from it.
                _root.anchorMin = _root.anchorMax = parent.pivot;
                _root.sizeDelta = Vector2.zero;
                Rows.Clear();
                // These are recreated lazily further down once they are null.
                _thumb = null; _track = null; _hit = null; _more = null;

                _title = Text(_root, 26f, "Center", true);
                // The title's rules are made by TitleLines.
                _lineR = null;
                _lineL = null;

                _alone = Text(_root, Pad, "Center", false);
            }

            Tx.Active(_root.gameObject, true);
            Tx.Last(_root); Tx.Anchored(_root, Vector2.zero);
            Sub.Stop("party.make", __f);

            __f = Sub.Start();
            {
            // A 16 px margin on each side.
            float x0 = r.xMin + 16f;
            float w = r.xMax - 16f - x0;
            float nameY = r.yMax - 6;

            Put(_title, new Vector2(r.center.x, nameY - Pad), w,
                "Party", 26f, new Color(1f, 0.72f, 0.30f, 1f));
            // The title width is measured only once per title component.
            if (!ReferenceEquals(_titleWFor, _title) || _titleW <= 0f)
            {
                _titleWFor = _title;
                _titleW = CharSheet.PrefW(_title);
            }
            // The border rules beside the title.
            try { CharSheet.TitleLines(_root, r, nameY - Pad, _titleW, ref _lineL, ref _lineR); }
            catch { }

            // Shown is from the last Gather. An empty list shows the "alone" text.
            bool alone = Shown.Count == 0;
            if (_alone != null)
            {
                Tx.Active(_alone.gameObject, alone);
                if (alone)
                    Put(_alone, new Vector2(r.center.x, nameY - Head - 35f + 4f), w,
                        "No other Vikings here", Pad,
                        new Color(0.78f, 0.75f, 0.70f, 0.85f));
            }

            // Rows to draw. It never exceeds what fits or what exists.
            int show = Mathf.Min(_visible, Shown.Count);
            bool scroll = Shown.Count > show;
            // Track and thumb are made once and then only shown or hidden.
            if (_track == null)
            {
                Sprite s = WoodPanel.PlainRoundedSprite();
                _track = Img(_root, "ScrollTrack", s);
                _thumb = Img(_root, "ScrollThumb", s);
            }
            Tx.Enabled(_track, scroll);
            Tx.Enabled(_thumb, scroll);
            if (scroll)
            {
                // Rows give up Pad pixels of width for the scroll bar.
                w -= Pad;    // beside the scroll bar
                float trackTop = nameY - Head + 2f;
                // The track spans the shown rows. With four rows, trackTop is nameY - 34 and
                // trackBot is nameY - 310, so the track is 276 px tall.
                float trackBot = nameY - Head - show * RowH + 6f;
                float trackH = trackTop - trackBot;
                float trackX = r.xMax - 13f;
                Tx.Size(_track.rectTransform, new Vector2(5f, trackH));
                Tx.Anchored(_track.rectTransform, new Vector2(trackX, (trackTop + trackBot) * 0.5f));
                Color tc = new Color(0f, 0f, 0f, 0.40f);
                if (_track.color != tc) _track.color = tc;

                // The thumb is as tall as the visible share of the track. Four of ten rows on a
                // 276 px track gives 110.4 px, never less than MoreH.
                float frac = (float)show / Shown.Count;
                float thumbH = Mathf.Max(MoreH, trackH * frac);
                // At least 1, so the position fraction never divides by zero.
                int maxScroll = Mathf.Max(1, Shown.Count - show);
                // _scroll 3 of 6 puts the thumb centre halfway along its travel, below its top
                // position.
                float thumbY = trackTop - thumbH * 0.5f - (trackH - thumbH) * ((float)_scroll / maxScroll);
                Tx.Size(_thumb.rectTransform, new Vector2(5f, thumbH));
                Tx.Anchored(_thumb.rectTransform, new Vector2(trackX, thumbY));
                Color tc2 = new Color(0.78f, 0.60f, 0.35f, 0.90f);
                if (_thumb.color != tc2) _thumb.color = tc2;
                // Kept for dragging the thumb (MenuTick).
                _trackTop = trackTop; _trackBot = trackBot; _thumbH = thumbH;
            }
            Sub.Stop("party.heading", __f);

            __f = Sub.Start();
            while (Rows.Count < show) Rows.Add(MakeRow(_root));
            Sub.Stop("party.makeRows", __f);
            __f = Sub.Start();
            for (int i = 0; i < Rows.Count; i++)
            {
                Row row = Rows[i];
                bool used = i < show;
                Tx.Active(row.Root.gameObject, used);
                if (used)
                    Fill(row, Shown[_scroll + i], x0, w,
                         nameY - Head - i * RowH);

                // A line between rows - not under the last one shown.
                if (row.Line != null)
                {
                    // A divider goes under every shown row except the last.
                    bool onShow = used && i < show - 1;
                    Tx.Enabled(row.Line, onShow);
                    if (onShow)
                    {
                        Tx.Size(row.Line.rectTransform, new Vector2(r.width - 40f, 2f));
                        Tx.Anchored(row.Line.rectTransform,
                                    new Vector2(r.center.x, nameY - Head - (i + 1) * RowH + 2f));
                        Color c = new Color(0.55f, 0.42f, 0.25f, 0.35f);
                        if (row.Line.color != c) row.Line.color = c;
                    }
                }
            }
            Sub.Stop("party.fillRows", __f);

            // A footer when there are more than fit.
            bool more = Shown.Count > show;
            if (_more == null) _more = Text(_root, 12f, "Center", false);
            if (_more != null)
            {
                Tx.Active(_more.gameObject, more);
                if (more)
                    Put(_more, new Vector2(r.center.x, r.yMin + 7f + 9f - 2f), w,
                        (_scroll + 1) + "-" + (_scroll + show) + " of " + Shown.Count,
                        12f, new Color(0.78f, 0.75f, 0.70f, 0.85f));
            }

            if (_hit == null)
            {
                // A transparent, raycast-catching image behind the rows. It marks the area for
                // wheel scrolling and for the active check in MenuTick.
                _hit = Node(_root, "Hit");
                Graphic g = _hit.gameObject.AddComponent<Image>();
                g.color = new Color(0f, 0f, 0f, 0f);
                g.raycastTarget = true;
                // First sibling, so it is drawn behind all the rows.
                _hit.SetAsFirstSibling();
            }
            Tx.Anchored(_hit, r.center);
            Tx.Size(_hit, r.size);
            }
        }

        // =================================================================
        // Scrolling and clicks
        // =================================================================
        private static Camera Cam(Transform t)
        {
            // An overlay canvas needs a null camera for RectTransformUtility. Any other mode uses
            // the root canvas's camera.
            Canvas c = t.GetComponentInParent<Canvas>();
            return c != null && c.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? c.rootCanvas.worldCamera : null;
        }

        // A click on someone's face shows them on the map.
        private static bool FaceClick(Vector2 at)
        {
            // Acts only on a left click, and not while an inventory item is being dragged.
            if (!HoverTips.LeftClick()) return false;
            if (InventoryGui.instance != null && HoverTips.Dragging(InventoryGui.instance))
                return false;
            // The first active row whose face contains the pointer wins. Rows or faces that are
            // hidden are skipped.
            foreach (Row row in Rows)
            {
                if (row == null || row.FaceMask == null) continue;
                if (!row.Root.gameObject.activeInHierarchy
                    || !row.FaceMask.gameObject.activeInHierarchy) continue;
                Rect over;
                if (HoverTips.Over(row.FaceMask.rectTransform, at, out over))
                {
                    ShowOnMap(row.Who, row.Fake);
                    return true;
                }
            }
            return false;
        }

        private static void ShowOnMap(string name, bool fake)
        {
            // An example player has no position, so only a toast is shown.
            if (fake)
            {
                Toast.Show(name + " is an example player");
                return;
            }
            if (ZNet.instance == null || Minimap.instance == null) return;
            try
            {
                // Matched by display name in the network player list. The first match decides the
                // outcome.
                foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                {
                    if (info.m_name != name) continue;
                    // Players not sharing their position are not shown on the map.
                    if (!info.m_publicPosition)
                    {
                        Toast.Show(name + " is not sharing their position");
                        return;
                    }
                    // The inventory is closed first so the map point is visible.
                    if (InventoryGui.instance != null && InventoryGui.IsVisible())
                        InventoryGui.instance.Hide();
                    Minimap.instance.ShowPointOnMap(info.m_position);
                    return;
                }
                Toast.Show(name + " was not found");
            }
            catch (Exception e)
            {
                Quiet.Warn("Show on map: " + e.Message);
            }
        }

        /// <summary>
        /// Handles pointer input for the panel. It stops any drag when the panel is inactive. It
        /// handles only face clicks when every row fits. Otherwise it checks face clicks, then
        /// thumb drags, then the wheel, and stops at the first that applies.
        /// </summary>
        internal static void MenuTick()
        {
            if (_hit == null || !_hit.gameObject.activeInHierarchy)
            {
                _dragBar = false;
                return;
            }

            Vector2 mp;
            // Everything fits, so there is nothing to scroll. Only face clicks not under a popup
            // are handled.
            if (Shown.Count <= _visible)
            {
                _dragBar = false;
                if (HoverTips.Pointer(out mp))
                {
                    bool free = !HoverTips.UnderPopup(mp, null);
                    if (free) FaceClick(mp);
                }
                return;
            }

            // Pointer only, not the system cursor.
            if (!HoverTips.Pointer(out mp)) return;
            if (HoverTips.UnderPopup(mp, null)) return;

            // A click on someone's face shows them on the map.
            if (FaceClick(mp)) return;

            // Click-drag the scrollbar thumb.
            if (_track != null && _track.enabled)
            {
                Camera cam = Cam(_track.rectTransform);
                bool onBar = RectTransformUtility.RectangleContainsScreenPoint(
                                 _track.rectTransform, mp, cam) ||
                             (_thumb != null && RectTransformUtility.RectangleContainsScreenPoint(
                                 _thumb.rectTransform, mp, cam));
                // A drag starts only with a click on the track or thumb. It then continues while
                // the button is held, even after the pointer leaves the bar.
                if (HoverTips.LeftClick() && onBar) _dragBar = true;
                if (_dragBar && !HoverTips.LeftHeld()) _dragBar = false;
                if (_dragBar)
                {
                    Vector2 local;
                    if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                            (RectTransform)_root.transform, mp, cam, out local))
                    {
                        // The distance the thumb centre can move, at least 1.
                        float travel = Mathf.Max(1f, _trackTop - _trackBot - _thumbH);
                        // The pointer's height along that travel, from 0 at the top to 1 at the
                        // bottom, is scaled to the scroll range and rounded to a row. Halfway with
                        // six hidden rows gives 3.
                        _scroll = Mathf.RoundToInt(Mathf.Clamp01(
                            (_trackTop - _thumbH * 0.5f - local.y) / travel)
                            * Mathf.Max(0, Shown.Count - _visible));
                        // A drag frame does not also apply the wheel.
                        return;
                    }
                }
            }

            Rect over;
            if (!HoverTips.Over(_hit, mp, out over)) return;

            // Wheel input counts only while the pointer is over the hit area.
            float dn = HoverTips.Scroll();
            if (Mathf.Abs(dn) < 0.001f) return;
            // Each wheel event moves one row whatever its size. A positive value scrolls back
            // toward the first rows.
            _scroll = Mathf.Clamp(_scroll + (dn > 0 ? -1 : 1), 0,
                                  Mathf.Max(0, Shown.Count - _visible));
        }
    }
}
