// Stand-in of TextMeshPro's UI text (TMPro.TMP_Text, TextMeshProUGUI) and its font asset, text info and enums. It draws
// nothing; it measures its text, rich-text tags removed, with a fixed metric: each character advances 0.5 x the font
// size, a line is 1.2 x the font size tall, lines break at '\n' and, with word wrapping, at spaces to fit the width.
// Auto sizing picks the largest size in [fontSizeMin, fontSizeMax] that fits the rect. textInfo and textBounds place
// the characters in the rect (inside the margins) by the alignment.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535,
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64,
        Superscript = 128, Subscript = 256, Highlight = 512,
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public int lineNumber;
        public bool isVisible;
        public float pointSize;
        public Vector3 bottomLeft, topLeft, topRight, bottomRight;
        public float origin, xAdvance, ascender, descender, baseLine;
    }

    public struct TMP_LineInfo
    {
        public int characterCount, firstCharacterIndex, lastCharacterIndex;
        public float width, ascender, descender, baseline, lineHeight;
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public int lineCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[0];
        public TMP_TextInfo() { }
        public TMP_TextInfo(TMP_Text textComponent) { this.textComponent = textComponent; }
    }

    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        /// <summary>
        /// Any angle-bracket run that begins with a letter, '#' or '/' is taken for a tag and
        /// removed here, whether or not it is a tag TextMeshPro knows. TextMeshPro leaves unknown
        /// tags in the text and shows them as characters.
        /// </summary>
        static readonly Regex s_Tags = new Regex(@"<(/?[A-Za-z#][^<>]*|/)>");
        const float Advance = 0.5f, LineHeight = 1.2f;

        [SerializeField] protected string m_text = "";
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;
        [SerializeField] protected Material m_fontMaterial;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected float m_fontSizeMin = 18f, m_fontSizeMax = 72f;
        [SerializeField] protected bool m_enableAutoSizing;
        [SerializeField] protected FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected bool m_enableWordWrapping = true;
        [SerializeField] protected TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] protected Vector4 m_margin;
        [SerializeField] protected float m_outlineWidth;
        [SerializeField] protected Color32 m_outlineColor = new Color32(0, 0, 0, 255);
        [SerializeField] protected bool m_enableVertexGradient;
        [SerializeField] protected bool m_isRichText = true;
        [SerializeField] protected float m_lineSpacing;
        [NonSerialized] TMP_TextInfo m_textInfo;
        [NonSerialized] object m_textInfoKey;

        // Any change to what the text looks like relays it out and rebuilds it.
        void Changed() { SetVerticesDirty(); SetLayoutDirty(); }
        void Set<T>(ref T field, T value) { if (Equals(field, value)) return; field = value; Changed(); }

        public virtual string text { get => m_text; set => Set(ref m_text, value ?? ""); }
        public void SetText(string sourceText) => text = sourceText;
        public TMP_FontAsset font { get => m_fontAsset; set { if (m_fontAsset == value) return; m_fontAsset = value; if (value != null && value.material != null) m_sharedMaterial = value.material; Changed(); SetMaterialDirty(); } }
        public virtual Material fontSharedMaterial
        {
            get => m_sharedMaterial != null ? m_sharedMaterial : m_fontAsset != null ? m_fontAsset.material : null;
            set { if (m_sharedMaterial == value) return; m_sharedMaterial = value; m_fontMaterial = null; SetMaterialDirty(); }
        }
        // This text's own copy of the shared material, made on first use.
        public virtual Material fontMaterial
        {
            get
            {
                if (m_fontMaterial == null)
                {
                    var shared = fontSharedMaterial;
                    m_fontMaterial = shared != null ? new Material(shared) : new Material(Shader.Find("TextMeshPro/Distance Field"));
                    m_fontMaterial.name += " (Instance)";
                    SetMaterialDirty();
                }
                return m_fontMaterial;
            }
            set { if (m_fontMaterial == value) return; m_fontMaterial = value; SetMaterialDirty(); }
        }
        public override Material materialForRendering => m_fontMaterial != null ? m_fontMaterial : fontSharedMaterial ?? base.materialForRendering;
        public override Texture mainTexture => fontSharedMaterial != null && fontSharedMaterial.mainTexture != null ? fontSharedMaterial.mainTexture : base.mainTexture;

        // With auto sizing, the size the text was fitted at.
        public float fontSize { get => m_enableAutoSizing ? FittedSize() : m_fontSize; set { Set(ref m_fontSize, value); } }
        public float fontSizeMin { get => m_fontSizeMin; set => Set(ref m_fontSizeMin, value); }
        public float fontSizeMax { get => m_fontSizeMax; set => Set(ref m_fontSizeMax, value); }
        public bool enableAutoSizing { get => m_enableAutoSizing; set => Set(ref m_enableAutoSizing, value); }
        public FontStyles fontStyle { get => m_fontStyle; set => Set(ref m_fontStyle, value); }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => Set(ref m_textAlignment, value); }
        public bool enableWordWrapping { get => m_enableWordWrapping; set => Set(ref m_enableWordWrapping, value); }
        public TextOverflowModes overflowMode { get => m_overflowMode; set => Set(ref m_overflowMode, value); }
        public virtual Vector4 margin { get => m_margin; set => Set(ref m_margin, value); }
        /// <summary>
        /// In this stub the outline width and colour only mark the material dirty. TextMeshPro also
        /// writes them into the font material's outline properties.
        /// </summary>
        public float outlineWidth { get => m_outlineWidth; set { m_outlineWidth = value; SetMaterialDirty(); } }
        public Color32 outlineColor { get => m_outlineColor; set { m_outlineColor = value; SetMaterialDirty(); } }
        public bool enableVertexGradient { get => m_enableVertexGradient; set => Set(ref m_enableVertexGradient, value); }
        public bool richText { get => m_isRichText; set => Set(ref m_isRichText, value); }
        public float lineSpacing { get => m_lineSpacing; set => Set(ref m_lineSpacing, value); }

        // ---- measuring ----
        protected string Plain(string s)
        {
            s = s ?? "";
            if (!m_isRichText) return s;
            s = Regex.Replace(s, "<br>", "\n", RegexOptions.IgnoreCase);
            return s_Tags.Replace(s, "");
        }

        // Lines as [start, end) ranges of the plain string; a space at a wrap is left out of both lines.
        static List<(int start, int end)> Lines(string plain, float size, float maxWidth, bool wrap)
        {
            var lines = new List<(int, int)>();
            float a = Advance * size;
            // no width to wrap at (a rect not laid out yet) measures unwrapped, as TextMeshPro does
            int maxChars = wrap && a > 0f && maxWidth > 0f ? Math.Max(1, (int)Math.Floor(maxWidth / a + 1e-4f)) : int.MaxValue;
            int ps = 0;
            while (true)
            {
                int pe = plain.IndexOf('\n', ps);
                if (pe < 0) pe = plain.Length;
                int ls = ps;
                while (pe - ls > maxChars)
                {
                    int brk = -1;
                    for (int k = ls + maxChars; k > ls; k--) if (plain[k] == ' ') { brk = k; break; }
                    if (brk > ls) { lines.Add((ls, brk)); ls = brk + 1; }
                    else { lines.Add((ls, ls + maxChars)); ls += maxChars; }
                }
                lines.Add((ls, pe));
                if (pe >= plain.Length) break;
                ps = pe + 1;
            }
            return lines;
        }

        static Vector2 Measure(string plain, float size, float maxWidth, bool wrap)
        {
            if (plain.Length == 0) return Vector2.zero;
            var lines = Lines(plain, size, maxWidth, wrap);
            int longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.end - l.start);
            return new Vector2(longest * Advance * size, lines.Count * LineHeight * size);
        }

        float MarginW => Mathf.Max(0f, m_margin.x) + Mathf.Max(0f, m_margin.z);
        float MarginH => Mathf.Max(0f, m_margin.y) + Mathf.Max(0f, m_margin.w);
        float SizeForPreferred => m_enableAutoSizing ? m_fontSizeMax : m_fontSize;

        // The largest size (to 0.01) in [min, max] whose text fits the rect inside the margins, else the minimum.
        float FittedSize()
        {
            var r = rectTransform != null ? rectTransform.rect : default;
            float w = r.width - MarginW, h = r.height - MarginH;
            string plain = Plain(m_text);
            bool Fits(float s) { var m = Measure(plain, s, w, m_enableWordWrapping); return m.y <= h + 1e-3f && (m_enableWordWrapping || m.x <= w + 1e-3f); }
            float lo = Mathf.Min(m_fontSizeMin, m_fontSizeMax), hi = m_fontSizeMax;
            if (Fits(hi)) return hi;
            if (!Fits(lo)) return lo;
            while (hi - lo > 0.01f) { float mid = (lo + hi) * 0.5f; if (Fits(mid)) lo = mid; else hi = mid; }
            return lo;
        }

        public float preferredWidth => Measure(Plain(m_text), SizeForPreferred, float.MaxValue, false).x + MarginW;
        public float preferredHeight
            => Measure(Plain(m_text), SizeForPreferred, (rectTransform != null ? rectTransform.rect.width : 0f) - MarginW, m_enableWordWrapping).y + MarginH;
        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);
        public Vector2 GetPreferredValues(string text) => Measure(Plain(text), SizeForPreferred, float.MaxValue, false) + new Vector2(MarginW, MarginH);
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var plain = Plain(text);
            float s = SizeForPreferred;
            return new Vector2(Measure(plain, s, float.MaxValue, false).x, Measure(plain, s, width - MarginW, m_enableWordWrapping).y) + new Vector2(MarginW, MarginH);
        }
        public float renderedWidth => textBounds.size.x;
        public float renderedHeight => textBounds.size.y;

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float minHeight => 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;

        // ---- the laid-out characters ----
        public TMP_TextInfo textInfo
        {
            get
            {
                var r = rectTransform != null ? rectTransform.rect : default;
                object key = (m_text, fontSize, m_enableWordWrapping, m_textAlignment, m_margin, r, m_isRichText);
                if (m_textInfo == null || !key.Equals(m_textInfoKey)) { m_textInfo = Layout(); m_textInfoKey = key; }
                return m_textInfo;
            }
        }
        public int characterCount => textInfo.characterCount;
        /// <summary>
        /// This stub ignores both arguments and always rebuilds the layout, even on an inactive
        /// object. TextMeshPro skips inactive objects unless ignoreActiveState is true.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { m_textInfo = null; _ = textInfo; }

        TMP_TextInfo Layout()
        {
            var info = new TMP_TextInfo(this);
            string plain = Plain(m_text);
            float size = fontSize, a = Advance * size, lh = LineHeight * size;
            var r = rectTransform != null ? rectTransform.rect : default;
            float x0 = r.xMin + m_margin.x, x1 = r.xMax - m_margin.z, yTop = r.yMax - m_margin.y, yBottom = r.yMin + m_margin.w;
            var lines = plain.Length == 0 ? new List<(int start, int end)>() : Lines(plain, size, x1 - x0, m_enableWordWrapping);
            // Only the top (256) and bottom (1024) rows are told apart here. Baseline, midline and
            // capline alignments are all placed like the middle row, whereas TextMeshPro positions
            // those rows differently from the middle one.
            int h = (int)m_textAlignment & 0xFF, v = (int)m_textAlignment & 0xFF00;
            float blockH = lines.Count * lh;
            float top = v == 256 ? yTop : v == 1024 ? yBottom + blockH : (yTop + yBottom) * 0.5f + blockH * 0.5f;
            info.characterCount = plain.Length;
            info.lineCount = lines.Count;
            info.characterInfo = new TMP_CharacterInfo[plain.Length];
            info.lineInfo = new TMP_LineInfo[lines.Count];
            for (int n = 0; n < lines.Count; n++)
            {
                var (start, end) = lines[n];
                float lw = (end - start) * a;
                // Only the centre bit (2) or the geo-aligned bit (32) centres a line, and the
                // right bit (4) right-aligns it. Justified and flush lines start at the left edge
                // with no extra spacing, where TextMeshPro spreads them over the width.
                float left = (h & 2) != 0 || (h & 32) != 0 ? x0 + (x1 - x0 - lw) * 0.5f : (h & 4) != 0 ? x1 - lw : x0;
                float lineTop = top - n * lh, glyphTop = lineTop - 0.1f * size, glyphBottom = lineTop - 1.1f * size;
                info.lineInfo[n] = new TMP_LineInfo
                {
                    firstCharacterIndex = start, lastCharacterIndex = Math.Max(start, end - 1), characterCount = end - start,
                    width = lw, ascender = glyphTop, descender = glyphBottom, baseline = glyphBottom + 0.2f * size, lineHeight = lh,
                };
                // the characters of the line, then what ends it (a line break or the space it wrapped at)
                int stop = n + 1 < lines.Count ? lines[n + 1].start : plain.Length;
                for (int i = start; i < stop; i++)
                {
                    float cx = left + Math.Min(i - start, end - start) * a, cw = i < end ? a : 0f;
                    char ch = plain[i];
                    info.characterInfo[i] = new TMP_CharacterInfo
                    {
                        character = ch, index = i, lineNumber = n, pointSize = size, isVisible = i < end && !char.IsWhiteSpace(ch),
                        bottomLeft = new Vector3(cx, glyphBottom), topLeft = new Vector3(cx, glyphTop),
                        topRight = new Vector3(cx + cw, glyphTop), bottomRight = new Vector3(cx + cw, glyphBottom),
                        origin = cx, xAdvance = cx + cw, ascender = glyphTop, descender = glyphBottom, baseLine = glyphBottom + 0.2f * size,
                    };
                }
            }
            return info;
        }

        // The box round the visible characters, in the text's local space (empty when none shows).
        public Bounds textBounds
        {
            get
            {
                var info = textInfo;
                bool any = false;
                var b = new Bounds();
                for (int i = 0; i < info.characterCount; i++)
                {
                    var c = info.characterInfo[i];
                    if (!c.isVisible) continue;
                    if (!any) { b = new Bounds(c.bottomLeft, Vector3.zero); any = true; }
                    b.Encapsulate(c.bottomLeft); b.Encapsulate(c.topRight);
                }
                return b;
            }
        }
        public Bounds bounds => textBounds;

        // Nothing is drawn.
        protected override void OnPopulateMesh(VertexHelper vh) => vh.Clear();
        protected override void OnRectTransformDimensionsChange() { base.OnRectTransformDimensionsChange(); m_textInfo = null; }
    }

    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
