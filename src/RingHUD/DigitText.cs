/*
 * Renders a short string as one textured quad per character, sampled from a baked sprite atlas
 * cached per font in static dictionaries. SetText chooses the digit-set atlas when every character
 * is in "0123456789/%ms" and the letter atlas otherwise. It marks the material dirty only when the
 * atlas changes, and the vertices dirty on every accepted change. OnPopulateMesh then calls Glyphs
 * up to three times: first an optional eight-direction halo in two rings, then an optional drop
 * shadow, then the text in the graphic's color. Later passes draw on top of earlier ones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VeldeVel
{
    // MaskableGraphic that draws a string from a baked sprite atlas (FontAtlases, one per
    // NumberFont): glyph slots, spacing and the stroke offset come from the atlas.
    // Unknown characters are skipped.
    internal class DigitText : MaskableGraphic
    {
        /// <summary>
        /// Rects stores two ints per character, the slot's x offset and its width in texels,
        /// indexed by that character's position in Chars. W and H are the texture size, used for
        /// the UVs and for scaling to the requested height.
        /// </summary>
        private class Atlas
        {
            public Texture2D Tex;
            public int[] Rects;
            public int W, H;
            public int Stroke;
            public string Chars;
        }
        /// <summary>
        /// The two caches are keyed by font and shared by all instances, so each atlas texture is
        /// decoded at most once per font and kind.
        /// </summary>
        private static readonly Dictionary<NumberFont, Atlas> LetterAtlases = new Dictionary<NumberFont, Atlas>();
        private static readonly Dictionary<NumberFont, Atlas> Atlases = new Dictionary<NumberFont, Atlas>();

        private string _text = "";
        private Atlas _atlas;
        private float _height;
        private NumberFont _font;
        private bool _hasFont;
        /// <summary>
        /// Alpha values for the drop shadow and the inner and outer halo rings; they are read on
        /// the next mesh rebuild.
        /// </summary>
        public byte DropAlpha = 215, HaloInner = 70, HaloOuter = 45;
        private float _shadow, _spread;

        /// <summary>
        /// Before the first SetText there is no atlas, so the graphic falls back to the white
        /// texture.
        /// </summary>
        public override Texture mainTexture
            => _atlas != null && _atlas.Tex != null ? _atlas.Tex : Graphic.s_WhiteTexture;

        /// <summary>
        /// Quads are placed around the local origin rather than inside the rect, so a zero size
        /// still positions the text at its anchor.
        /// </summary>
        public static DigitText Create(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<DigitText>();
            t.raycastTarget = false;
            t.rectTransform.sizeDelta = Vector2.zero;
            return t;
        }

        public float Spread
        {
            get => _spread;
            set { if (!Mathf.Approximately(value, _spread)) { _spread = value; SetVerticesDirty(); } }
        }

        public float Shadow
        {
            get => _shadow;
            set { if (!Mathf.Approximately(value, _shadow)) { _shadow = value; SetVerticesDirty(); } }
        }

        public void SetText(string text, float height, NumberFont font)
        {
            // An instance that has never had a font counts as changed, so its first call cannot
            // take the early return.
            bool fresh = !_hasFont || font != _font;
            if (!fresh && text == _text && Mathf.Approximately(height, _height))
                return;
            // Letter atlas for strings outside the digit set.
            bool outside = false;
            // A single character outside the digit set switches the whole string to the letter
            // atlas. An empty string stays on the digit atlas.
            foreach (char c in text)
                if ("0123456789/%ms".IndexOf(c) < 0) { outside = true; break; }
            var atlas = outside ? GetLetterAtlas(font) : GetAtlas(font);
            // The atlas can also change with the same font when the text moves between the digit
            // set and letters, for example "42" followed by "Low".
            if (fresh || atlas != _atlas)
            {
                _atlas = atlas;
                _font = font;
                _hasFont = true;
                SetMaterialDirty();
            }
            _text = text;
            _height = height;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (_atlas == null || string.IsNullOrEmpty(_text)) return;
            // The two halo passes go from the outer ring to the inner ring, so the denser inner
            // ring is drawn over the fainter outer one.
            if (_spread > 0.01f)
            {
                // Wide low-alpha halo: a ring of offset copies around the glyphs.
                for (int pass = 2; pass >= 1; pass--)
                {
                    // Pass 2 uses radius _spread and pass 1 uses half of it. With Spread 3 the
                    // rings sit 3 and 1.5 units away from the shadow offset.
                    float r = _spread * pass * 0.5f;
                    byte a = pass == 2 ? HaloOuter : HaloInner;
                    for (int i = 0; i < 8; i++)
                    {
                        float ang = i * Mathf.PI * 0.25f;
                        // Eight copies spaced 45 degrees apart, each centred on the drop-shadow
                        // position rather than on the text.
                        Glyphs(vh, new Color32(0, 0, 0, a),
                            _shadow + Mathf.Cos(ang) * r, -_shadow + Mathf.Sin(ang) * r);
                    }
                }
            }
            if (_shadow > 0.01f)
                Glyphs(vh, new Color32(0, 0, 0, DropAlpha), _shadow, -_shadow);
            Glyphs(vh, color, 0f, 0f);
        }

        public float TextWidth
        {
            get
            {
                if (_atlas == null || string.IsNullOrEmpty(_text)) return 0f;
                // This repeats the width measure in Glyphs, so a caller gets the same width the
                // mesh uses.
                float s = _height / _atlas.H, d = _atlas.Stroke * 1.8f, w = 0f;
                foreach (char c in _text)
                {
                    int i = _atlas.Chars.IndexOf(c);
                    if (i >= 0) w += _atlas.Rects[i * 2 + 1] - d;
                }
                return (w + d) * s;
            }
        }

        private void Glyphs(VertexHelper vh, Color32 col, float offX, float offY)
        {
            float s = _height / _atlas.H;
            float drop = _atlas.Stroke * 1.8f; // overlap between neighbouring stroked glyphs
            float width = 0f;
            foreach (char c in _text)
            {
                int i = _atlas.Chars.IndexOf(c);
                if (i >= 0) width += _atlas.Rects[i * 2 + 1] - drop;
            }
            width += drop; // last glyph keeps its full box
            // x starts half the scaled width left of the origin, so the string is centred.
            // Example: slot widths 40 and 50 with stroke 9 give drop 16.2, so width = 23.8 + 33.8
            // + 16.2 = 73.8 texels, then scaled by _height / H.
            float x = -width * s * 0.5f + offX, yb = -_height * 0.5f + offY, yt = _height * 0.5f + offY;
            foreach (char c in _text)
            {
                int i = _atlas.Chars.IndexOf(c);
                if (i < 0) continue;
                int ox = _atlas.Rects[i * 2], w = _atlas.Rects[i * 2 + 1];
                // V runs over the full atlas height, so every slot is one row as tall as the
                // texture.
                float u0 = (float)ox / _atlas.W, u1 = (float)(ox + w) / _atlas.W;
                float gw = w * s;
                int b = vh.currentVertCount;
                vh.AddVert(new Vector3(x, yb), col, new Vector2(u0, 0));
                vh.AddVert(new Vector3(x, yt), col, new Vector2(u0, 1));
                vh.AddVert(new Vector3(x + gw, yt), col, new Vector2(u1, 1));
                vh.AddVert(new Vector3(x + gw, yb), col, new Vector2(u1, 0));
                // Two triangles span the quad in the order bottom-left, top-left, top-right,
                // bottom-right, offset by the vertex count already in the helper.
                vh.AddTriangle(b, b + 1, b + 2);
                vh.AddTriangle(b, b + 2, b + 3);
                // The pen advances by the slot width minus the stroke overlap, so neighbouring
                // glyph outlines overlap instead of leaving a gap.
                x += (w - drop) * s;
            }
        }

        private static Atlas GetAtlas(NumberFont font)
        {
            if (Atlases.TryGetValue(font, out var a)) return a;
            string png;
            int[] rects;
            int w, h, stroke;
            switch (font)
            {
                case NumberFont.PirataOne: png = FontAtlases.PirataOnePng; rects = FontAtlases.PirataOneRects; w = 674; h = 72; stroke = 9; break;
                case NumberFont.UncialAntiqua: png = FontAtlases.UncialAntiquaPng; rects = FontAtlases.UncialAntiquaRects; w = 899; h = 78; stroke = 9; break;
                case NumberFont.Metamorphous: png = FontAtlases.MetamorphousPng; rects = FontAtlases.MetamorphousRects; w = 889; h = 88; stroke = 9; break;
                default: png = FontAtlases.NewRockerPng; rects = FontAtlases.NewRockerRects; w = 779; h = 71; stroke = 9; break;
            }
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // LoadImage replaces the 2x2 placeholder with the decoded image's own size.
            tex.LoadImage(Convert.FromBase64String(png));
            tex.filterMode = FilterMode.Bilinear;
            // With Clamp, bilinear sampling at the first and last slots cannot blend in pixels
            // from the opposite edge of the atlas.
            tex.wrapMode = TextureWrapMode.Clamp;
            a = new Atlas { Tex = tex, Rects = rects, W = w, H = h, Stroke = stroke, Chars = "0123456789/%ms" };
            Atlases[font] = a;
            return a;
        }

        // Full-alphabet atlas for label text; same pipeline as the digit sets.
        private static Atlas GetLetterAtlas(NumberFont font)
        {
            if (LetterAtlases.TryGetValue(font, out var a)) return a;
            string png;
            int[] rects;
            int w, h, stroke;
            switch (font)
            {
                case NumberFont.PirataOne: png = FontAtlases.PirataOneLettersPng; rects = FontAtlases.PirataOneLettersRects; w = 3269; h = 98; stroke = 9; break;
                case NumberFont.UncialAntiqua: png = FontAtlases.UncialAntiquaLettersPng; rects = FontAtlases.UncialAntiquaLettersRects; w = 4056; h = 89; stroke = 9; break;
                case NumberFont.Metamorphous: png = FontAtlases.MetamorphousLettersPng; rects = FontAtlases.MetamorphousLettersRects; w = 4675; h = 103; stroke = 9; break;
                default: png = FontAtlases.NewRockerLettersPng; rects = FontAtlases.NewRockerLettersRects; w = 3993; h = 94; stroke = 9; break;
            }
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            tex.LoadImage(Convert.FromBase64String(png));
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            // The letter set also contains the digits and a space, so mixed strings render
            // entirely from this atlas.
            a = new Atlas { Tex = tex, Rects = rects, W = w, H = h, Stroke = stroke,
                Chars = " ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz'-0123456789:/()+.,!%" };
            LetterAtlases[font] = a;
            return a;
        }
    }
}
