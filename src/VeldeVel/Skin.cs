/*
 * Resolves named HUD pieces to sprites and keeps the images that use them reskinnable. Load checks
 * a cache, then a PNG in the textures folder, then the baked atlas and baked PNGs when BuiltInArt
 * is on, and caches whatever it finds, null included. Bind records an Image with its name,
 * fallback, border and image type, and Apply sets its sprite from Load or the fallback. Reload
 * destroys the cached sprites, bumps Version and reapplies every live binding. WriteTemplates
 * writes code-drawn and baked pieces plus two readmes to disk, after first moving old template
 * PNGs out of the textures folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    // A PNG in the textures folder beside the mod, named after a piece, replaces the built-in
    // drawing of that piece. Missing or unreadable files fall back to the built-in, and files are
    // read only on first use and after a reload, never per frame. Reload (F11) repaints every
    // bound image without a restart.
    internal static class Skin
    {
        /// <summary>
        /// MoveOldTemplates reads this list to decide which PNGs in the textures folder may be
        /// moved into the templates folder.
        /// </summary>
        internal static readonly string[] Names = {
            "food_circle", "food_ring", "map_backdrop", "map_rim", "wind_arrow",
            "hotbar_wood", "hotbar_wood_night", "hotbar_inset", "hotbar_equipped", "grit",
            "healthbar_frame", "healthbar_track", "healthbar_fill", "healthbar_plate",
            "vial_mask", "vial_outline", "vial_track", "vial_fill",
            "map_plate", "hotbar_equipped", "hotbar_equipped_stroke", "backpack_panel", "chip_back",
            "chip_ring", "vial_flask_empty", "vial_flask_blood", "wind_arrow_white",
            "vial_fill_grey", "ring_mottle", "vial_rivet_0", "vial_rivet_1", "vial_rivet_2",
            "vial_rivet_3", "vial_rivet_4", "vial_rivet_5",
        };

        /// <summary>
        /// The folder beside the mod's assembly, falling back to "." when GetDirectoryName gives
        /// null.
        /// </summary>
        public static string Folder => Path.Combine(
            Path.GetDirectoryName(typeof(Skin).Assembly.Location) ?? ".", "textures");
        public static string TemplateFolder => Path.Combine(Folder, "templates");

        /// <summary>
        /// Keyed by piece name; a null value records a miss, so a name with no file or built-in art
        /// is not searched for again until Reload clears the cache.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
        /// <summary>
        /// Every Image handed to Bind, including ones since destroyed; dead entries are pruned in
        /// Bind and Reload.
        /// </summary>
        private static readonly List<Binding> Bindings = new List<Binding>();

        private class Binding
        {
            public Image Image;
            public string Name;
            /// <summary>
            /// Called on every Apply where Load returns null, so it runs again on each Reload.
            /// </summary>
            public Func<Sprite> Fallback;
            /// <summary>
            /// Nine-slice border passed to Sprite.Create; it only takes effect when this name is
            /// not yet cached.
            /// </summary>
            public Vector4 Border;
            public Image.Type Type;
        }

        // The built-in drawings, decoded once from the baked atlas.
        private static UnityEngine.Texture2D _atlas;
        /// <summary>
        /// Set once decoding fails and never cleared, Reload included, so the atlas is decoded at
        /// most once per run and later calls return null.
        /// </summary>
        private static bool _atlasFailed;
        /// <summary>
        /// Written to the textures folder only when no README is there; it lacks the phrase
        /// MoveOldTemplates looks for, so a folder holding this note is never treated as holding
        /// old templates.
        /// </summary>
        private const string FolderNote =
            "VeldeVel textures\n" +
            "================\n" +
            "\n" +
            "This folder is read by the mod. Any PNG here with one of the template names replaces the mod's\n" +
            "own drawing of that piece. The templates themselves are in the templates folder, with a README\n" +
            "listing what each one is. Copy one up into this folder, paint it, and press F11 in game.\n";

        /// <summary>
        /// Written into the templates folder, and overwritten only when WriteTemplates is forced.
        /// </summary>
        private const string ReadmeText =
            "VeldeVel textures\n" +
            "================\n" +
            "\n" +
            "These are templates: the mod draws from code and never reads this folder. To replace a\n" +
            "piece, copy its PNG one level up into the textures folder, paint over it in any image\n" +
            "editor, save it, and press the reload key in game (F11 unless you changed it in the config).\n" +
            "Delete the file from the textures folder and the mod goes back to drawing that piece itself.\n" +
            "\n" +
            "Keep the backgrounds transparent. Sizes are only suggestions: you can use any size, the\n" +
            "piece is stretched to fit. The exceptions are the sliced ones, where the border (the outer\n" +
            "N pixels of the image) keeps its thickness and only the middle stretches.\n" +
            "\n" +
            "healthbar_frame.png     The metal frame around the health bar. Sliced, border 10 px.\n" +
            "healthbar_track.png     The empty part of the bar behind the fill. Stretched.\n" +
            "healthbar_fill.png      The red fill. Revealed from the left as health drops, never squashed,\n" +
            "                        so paint it as the full bar. The per-25-hp lightening does not apply\n" +
            "                        to a painted fill.\n" +
            "healthbar_plate.png     The diamond plate the number sits on. Square, drawn centred.\n" +
            "food_circle.png         The round backdrop of each food slot. Square.\n" +
            "food_ring.png           The timer ring around a food slot. Square, drains clockwise from the\n" +
            "                        top. Paint it white: the mod tints it green, gold and red.\n" +
            "map_backdrop.png        The parchment disc under the minimap. Square.\n" +
            "map_rim.png             The ring around the minimap. Square, shown as painted. Built in: the\n" +
            "                        Vial's dark bronze band, lit on top and shaded underneath. Its eight\n" +
            "                        rivets are the vial_rivet pieces.\n" +
            "wind_arrow_white.png    The wind marker on top of the map's rim (WindOnRim): an anchor, light on its\n" +
            "                        left half and shaded on its right. Ring end points with the wind.\n" +
            "vial_fill_grey.png      The Vial's blood, in grey: the mod colours it along the bar, deep purple-red\n" +
            "                        to bright yellow-orange. A vial_fill.png here replaces it with a painted one.\n" +
            "ring_mottle.png         The mottled texture on the stamina and eitr rings. Grey, repeats along them.\n" +
            "chip_back.png           A status chip's dark disc and bronze rim. Square; the disc fills 26 of 32.\n" +
            "chip_ring.png           A status chip's timer ring, white (tinted with StatusRingColor). Same frame.\n" +
            "map_plate.png           The bronze plate under the biome name. Sliced: 20 px left and right,\n" +
            "                        10 px top and bottom keep their size.\n" +
            "hotbar_equipped_stroke.png  The outline around the equipped slot, white (tinted by\n" +
            "                        EquippedOutlineColor), fading to clear at the bottom right.\n" +
            "backpack_panel.png      The wooden panels behind the backpack (hotbar row, backpack, armour\n" +
            "                        and weight). Sliced: 28 px on every side keep their size.\n" +
            "wind_arrow.png          The wind marker when WindOnRim is off. Square, shown as painted.\n" +
            "hotbar_wood.png         The hotbar panel by day. Border 14 px on every side; the middle repeats\n" +
            "                        (tiles) rather than stretching. Built in: 412 x 128 of planks.\n" +
            "hotbar_wood_night.png   The hotbar panel at night, the same way.\n" +
            "hotbar_inset.png        The bevelled edge around each hotbar slot (the middle is clear).\n" +
            "                        Sliced, border 8 px.\n" +
            "hotbar_equipped.png     The square behind the equipped item. Sliced, border 8 px. Paint it\n" +
            "                        white, the mod tints it with SelectedColor.\n" +
            "grit.png                The grainy grime laid over the rings and bar. Tiles. Needs a restart.\n" +
            "\n" +
            "The Vial health bar (Health = Vial), all drawn at 2 pixels per HUD unit:\n" +
            "vial_bulb.png           Optional: a whole flask painted full of blood, shown instead of the two\n" +
            "                        layers below (no template; the older look).\n" +
            "vial_flask_empty.png    The flask as empty glass and bronze, and\n" +
            "vial_flask_blood.png    its blood on its own: revealed from the left with the tube, so the flask\n" +
            "                        and tube are one bar.\n" +
            "vial_mask.png           The tube's shape. Only its alpha is used: the blood and glass are clipped\n" +
            "                        to it. Sliced: left 8 px and right 16 px (the rounded end) keep their size.\n" +
            "                        The tube starts under the flask's centre, hidden by the flask.\n" +
            "vial_outline.png        The bronze band around the tube, middle and left end open (it carries on\n" +
            "                        from the flask's neck). Left 8 px and right 24 px (the rounded end) keep\n" +
            "                        their size; the 44 px between them repeats.\n" +
            "vial_rivet_0..5.png     Six rivets. The mod puts one over each 25 hp divider, top and bottom,\n" +
            "                        each a little different in size, spot and turn.\n" +
            "vial_fill.png turns from red to orange along its length (fully orange 300 units in), so a longer bar is more orange.\n" +
            "vial_fill.png           The blood. Shown at its painted size and revealed from the left. Its left\n" +
            "                        end sits under the flask, so match the flask's neck there.\n" +
            "vial_track.png          The empty glass behind the blood.\n" +
            "\n" +
            "To get fresh templates in this folder, set WriteTemplates = true in the config. That rewrites\n" +
            "this folder only; painted files in the textures folder are left alone.\n";

        /// <summary>
        /// Incremented on each Reload; a caller that stored Version can compare it to see that a
        /// reload has happened since.
        /// </summary>
        private static int _version;
        public static int Version => _version;

        // The built-in pieces ship as one base64 PNG atlas inside the assembly, decoded on first use.
        private static Texture2D AtlasTexture()
        {
            // Returns the cached atlas, or returns null without retrying once decoding has failed.
            if (_atlas != null || _atlasFailed) return _atlas;
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            // LoadImage resizes the 2x2 placeholder to the size of the decoded PNG.
            if (tex.LoadImage(Convert.FromBase64String(BakedTextures.Atlas))) _atlas = tex;
            else
            {
                _atlasFailed = true;
                UnityEngine.Object.Destroy(tex);
                VeldeVelPlugin.Log.LogWarning(
                    "VeldeVel: the built-in texture atlas could not be decoded; pieces fall back to the mod's own drawing.");
            }
            return _atlas;
        }

        // One piece as PNG bytes: mod templates have a baked file; the rest live in the atlas.
        private static byte[] PiecePng(string name)
        {
            // Baked PNGs are checked before the atlas here, the reverse of Load's order, so a name
            // present in both gets the baked file as its template.
            if (BakedTextures.Png.TryGetValue(name, out string b64)) return Convert.FromBase64String(b64);
            // r holds x, y, width and height in atlas pixels, in the order GetPixels takes them.
            if (!BakedTextures.AtlasRects.TryGetValue(name, out int[] r)) return null;
            var atlas = AtlasTexture();
            if (atlas == null) return null;
            // The region is copied into a temporary texture of its own size so it can be encoded
            // alone; that texture is destroyed once the bytes exist.
            var tex = new Texture2D(r[2], r[3], TextureFormat.RGBA32, false);
            tex.SetPixels(atlas.GetPixels(r[0], r[1], r[2], r[3]));
            tex.Apply();
            byte[] png = tex.EncodeToPNG();
            UnityEngine.Object.Destroy(tex);
            return png;
        }

        // A file in the folder takes precedence, then the built-in atlas, then the baked PNGs; null when none has it.
        public static Sprite Load(string name, Vector4 border = default)
        {
            // Cached results, nulls included, are returned as they are, so the border argument
            // only matters on the first call for a name; a later call with a different border gets
            // the first sprite.
            if (Cache.TryGetValue(name, out Sprite s)) return s;
            long sw = Sub.Start();
            string path = Path.Combine(Folder, name + ".png");
            s = null;
            if (File.Exists(path))
            {
                Texture2D tex = null;
                try
                {
                    tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                        { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                    // A sprite from the folder owns its own texture, which Reload destroys along
                    // with it.
                    if (tex.LoadImage(File.ReadAllBytes(path)))
                        s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                            new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, border);
                    else VeldeVelPlugin.Log.LogWarning("VeldeVel textures: could not decode " + path);
                }
                catch (Exception e) { Quiet.Warn("VeldeVel textures: could not read " + path + ": " + e.Message); }
                // After a failed decode or read the texture is destroyed and the lookup goes on to
                // the built-in art.
                if (s == null && tex != null) UnityEngine.Object.Destroy(tex);
            }
            // With BuiltInArt off, only a folder PNG can supply the piece; otherwise Load returns
            // null and the caller's fallback is used.
            if (s == null && VeldeVelPlugin.BuiltInArt.Value && BakedTextures.AtlasRects.TryGetValue(name, out int[] rect))
            {
                var atlas = AtlasTexture();
                // Atlas sprites all share the one atlas texture, which is why Reload spares it.
                if (atlas != null) s = Sprite.Create(atlas, new Rect(rect[0], rect[1], rect[2], rect[3]),
                    new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, border);
            }
            if (s == null && VeldeVelPlugin.BuiltInArt.Value && BakedTextures.Png.TryGetValue(name, out string b64))
            {
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                if (tex.LoadImage(Convert.FromBase64String(b64)))
                    s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                        new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, border);
            }
            Cache[name] = s;
            Sub.Stop("art.skinDecode", sw);
            return s;
        }

        // One shared binding makes any caller image reskinnable with a single call: it Applies
        // immediately and participates in Reload's repaint.
        public static void Bind(Image img, string name, Func<Sprite> fallback,
            Vector4 border = default, Image.Type type = Image.Type.Simple)
        {
            var b = new Binding { Image = img, Name = name, Fallback = fallback, Border = border, Type = type };
            // Dead images are pruned only when the list holds at least 256 entries and its count
            // is a multiple of 64, for example at 256, 320 and 384, so most calls skip the scan;
            // Unity's null check catches destroyed Images.
            if (Bindings.Count >= 256 && (Bindings.Count & 63) == 0) Bindings.RemoveAll(x => x.Image == null);
            Bindings.Add(b);
            // The image gets its sprite at once rather than at the next Reload.
            Apply(b);
        }

        private static void Apply(Binding b)
        {
            // A destroyed Image compares equal to null, so a binding that outlives its object is
            // skipped.
            if (b.Image == null) return;
            Sprite sprite = Load(b.Name, b.Border) ?? b.Fallback();
            // Properties are written only when they differ, so reapplying an unchanged binding
            // leaves the Image untouched.
            if (b.Image.sprite != sprite) b.Image.sprite = sprite;
            if (b.Image.type != b.Type) b.Image.type = b.Type;
        }

        public static void Reload()
        {
            // Each cached sprite is destroyed with its texture, except for the shared atlas, which
            // stays decoded for the next Load.
            foreach (Sprite s in Cache.Values)
                if (s != null)
                {
                    if (s.texture != null && s.texture != _atlas) UnityEngine.Object.Destroy(s.texture);
                    UnityEngine.Object.Destroy(s);
                }
            // Because the cache is emptied before the Apply calls below, every file is read from
            // disk again, which picks up new, changed and deleted PNGs.
            Cache.Clear();
            _version++;
            Bindings.RemoveAll(b => b.Image == null);
            foreach (Binding b in Bindings) Apply(b);
            VeldeVelPlugin.Log.LogInfo("VeldeVel textures reloaded from " + Folder);
            // The on-screen message is best-effort: a missing or failing MessageHud is ignored.
            try { MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "VeldeVel: textures reloaded"); }
            catch { }
        }

        private static void Write(string name, Texture2D tex, bool force)
        {
            string path = Path.Combine(TemplateFolder, name + ".png");
            // Existing files are kept unless forced, and a null texture writes nothing.
            if (!force && File.Exists(path)) return;
            if (tex == null) return;
            File.WriteAllBytes(path, tex.EncodeToPNG());
        }

        public static void WriteTemplates(bool force)
        {
            try
            {
                // The textures folder must exist before MoveOldTemplates reads its note.
                Directory.CreateDirectory(Folder);
                // This must come before the templates folder is created, because MoveOldTemplates
                // does nothing once that folder exists.
                MoveOldTemplates();
                Directory.CreateDirectory(TemplateFolder);
                // The code-drawn pieces are written first; the food circle's texture is written
                // twice, the second time as map_backdrop.
                Write("food_circle", FoodLayout.SharedCircle().texture, force);
                Write("food_ring", FoodLayout.SharedRing().texture, force);
                Write("map_backdrop", FoodLayout.SharedCircle().texture, force);
                Write("hotbar_inset", WoodPanel.InsetSprite().texture, force);
                Write("grit", GritTexture.Get(), force);
                Write("healthbar_frame", BarTemplates.Frame(), force);
                Write("healthbar_track", BarTemplates.Track(), force);
                // Every built-in piece as its own PNG.
                var pieceNames = new List<string>(BakedTextures.AtlasRects.Keys);
                pieceNames.AddRange(BakedTextures.Png.Keys);
                foreach (string n in pieceNames)
                {
                    string p = Path.Combine(TemplateFolder, n + ".png");
                    if (!force && File.Exists(p)) continue;
                    byte[] png = PiecePng(n);
                    if (png != null) File.WriteAllBytes(p, png);
                }
                // The templates README is rewritten when forced, but the note in the textures
                // folder is never overwritten.
                string readme = Path.Combine(TemplateFolder, "README.txt");
                if (force || !File.Exists(readme)) File.WriteAllText(readme, ReadmeText);
                string note = Path.Combine(Folder, "README.txt");
                if (!File.Exists(note)) File.WriteAllText(note, FolderNote);
                VeldeVelPlugin.Log.LogInfo(
                    "VeldeVel textures: templates are in " + TemplateFolder +
                    "; PNGs placed in " + Folder + " replace the mod's drawing");
            }
            catch (Exception e)
            {
                // Any IO failure stops the remaining writes; files already written stay in place.
                Quiet.Warn("VeldeVel textures: could not write templates: " + e.Message);
            }
        }

        // An earlier version wrote its templates straight into the textures folder, where every
        // one of them replaced the built-in drawing. The note says whether the files in the folder
        // are the player's own or those templates; only in the latter case do they move.
        private static void MoveOldTemplates()
        {
            // Runs at most once: it needs the note to be present and the templates folder to be
            // absent, and it deletes the note after moving, after which WriteTemplates puts
            // FolderNote in its place.
            string note = Path.Combine(Folder, "README.txt");
            if (!File.Exists(note) || Directory.Exists(TemplateFolder)) return;
            // An ordinal, case-sensitive match on the old note's wording; any other note,
            // FolderNote included, leaves the folder as it is.
            if (File.ReadAllText(note).IndexOf(
                "Every PNG in this folder replaces", StringComparison.Ordinal) < 0) return;
            Directory.CreateDirectory(TemplateFolder);
            int moved = 0;
            foreach (string n in Names)
            {
                string from = Path.Combine(Folder, n + ".png");
                string to = Path.Combine(TemplateFolder, n + ".png");
                // A file moves only when the templates folder has no file of that name yet, so
                // nothing there is overwritten.
                if (File.Exists(from) && !File.Exists(to)) { File.Move(from, to); moved++; }
            }
            File.Delete(note);
            VeldeVelPlugin.Log.LogInfo(
                "VeldeVel textures: moved " + moved +
                " template PNGs from " + Folder + " into " + TemplateFolder +
                " so they no longer replace the mod's own drawing. Copy a painted one back up to use it.");
        }
    }
}
