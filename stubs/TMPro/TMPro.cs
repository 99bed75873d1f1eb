// Stand-in for TextMesh Pro (TMPro): TMP_Text/TextMeshProUGUI with rich-text tag parsing, textInfo, maxVisibleCharacters
// and preferred sizes from a simple per-character metric (ASCII 0.5 em wide, others 1 em, lines 1.2 em); TMP_InputField.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace TMPro
{
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Underline = 4 }
    public enum TextAlignmentOptions { Left, Center }
    public enum TextWrappingModes { NoWrap, Normal }

    public struct TMP_CharacterInfo
    {
        public char character;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
    }

    public static class ShaderUtilities
    {
        public static readonly int ID_OutlineColor = 1, ID_OutlineWidth = 2, ID_UnderlayColor = 3, ID_UnderlayOffsetX = 4,
            ID_UnderlayOffsetY = 5, ID_UnderlayDilate = 6, ID_UnderlaySoftness = 7;
        public static readonly string Keyword_Underlay = "UNDERLAY_ON";
    }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic, IScreenDescribable
    {
        [SerializeField] string m_text = "";
        [SerializeField] float m_fontSize = 36f;
        [SerializeField] FontStyles m_fontStyle;
        [SerializeField] TextAlignmentOptions m_textAlignment;
        [SerializeField] TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] int m_maxVisibleCharacters = 99999;
        [SerializeField] Material m_sharedMaterial;
        Material m_fontMaterial;
        static Material s_defaultFontMaterial;
        TMP_TextInfo m_textInfo = new TMP_TextInfo();
        string m_parsedText;

        public string text { get => m_text; set => m_text = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public FontStyles fontStyle { get => m_fontStyle; set => m_fontStyle = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set => m_TextWrappingMode = value; }
        public int maxVisibleCharacters { get => m_maxVisibleCharacters; set => m_maxVisibleCharacters = value; }
        public float alpha { get => color.a; set { Color c = color; c.a = value; color = c; } }
        /// <summary>The font's material, shared by every text in that font (the default font's unless set).</summary>
        public Material fontSharedMaterial
        {
            get => m_sharedMaterial ??= s_defaultFontMaterial ??= new Material((Shader)null) { name = "LiberationSans SDF Material" };
            set => m_sharedMaterial = value;
        }
        /// <summary>This text's own material: a copy of the shared one made on first use.</summary>
        public Material fontMaterial
        {
            get => m_fontMaterial ??= new Material(fontSharedMaterial);
            set => m_fontMaterial = value;
        }

        /// <summary>The laid-out characters of the current text (tags removed), brought up to date when read.</summary>
        public TMP_TextInfo textInfo
        {
            get
            {
                if (!ReferenceEquals(m_parsedText, m_text)) ForceMeshUpdate();
                return m_textInfo;
            }
        }

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            m_parsedText = m_text;
            var glyphs = Parse(m_text, m_fontSize);
            var info = new TMP_TextInfo { characterCount = glyphs.Count, characterInfo = new TMP_CharacterInfo[glyphs.Count] };
            for (int i = 0; i < glyphs.Count; i++) info.characterInfo[i].character = glyphs[i].c;
            m_textInfo = info;
        }

        public float preferredHeight => Measure(m_text, rectTransform.rect.width).y;
        public Vector2 GetPreferredValues(string text, float width, float height) => Measure(text, width);

        string IScreenDescribable.DescribeOnScreen()
        {
            if (string.IsNullOrEmpty(m_text) || color.a <= 0f) return null;
            var glyphs = Parse(m_text, m_fontSize);
            var sb = new StringBuilder();
            for (int i = 0; i < glyphs.Count && i < m_maxVisibleCharacters; i++)
                sb.Append(glyphs[i].c == '\n' ? " / " : glyphs[i].c.ToString());
            string shown = sb.ToString().Trim();
            string style = (m_fontStyle & FontStyles.Bold) != 0 ? " bold" : "";
            if ((m_fontStyle & FontStyles.Underline) != 0) style += " underline";
            return shown.Length > 0 ? "\"" + shown + "\"" + ScreenText.Tint(color) + style : null;
        }

        // ---- layout: ASCII characters are half a font size wide, others a full one; a line is 1.2 font sizes tall ----
        Vector2 Measure(string text, float maxWidth)
        {
            var glyphs = Parse(text, m_fontSize);
            if (glyphs.Count == 0) return Vector2.zero;
            bool wrap = m_TextWrappingMode != TextWrappingModes.NoWrap && maxWidth > 0f && !float.IsInfinity(maxWidth);
            float width = 0f, height = 0f;
            var line = new List<Glyph>();
            void EndLine(List<Glyph> l)
            {
                float w = 0f, size = 0f;
                int end = l.Count;
                while (end > 0 && char.IsWhiteSpace(l[end - 1].c)) end--;
                for (int i = 0; i < l.Count; i++) { size = Math.Max(size, l[i].size); if (i < end) w += Advance(l[i]); }
                width = Math.Max(width, w);
                height += 1.2f * (l.Count > 0 ? size : m_fontSize);
            }
            float x = 0f;
            foreach (var g in glyphs)
            {
                if (g.c == '\n') { EndLine(line); line.Clear(); x = 0f; continue; }
                float adv = Advance(g);
                if (wrap && line.Count > 0 && x + adv > maxWidth && !char.IsWhiteSpace(g.c))
                {
                    int cut = line.Count;   // break before the new glyph unless an earlier break opportunity exists
                    for (int k = line.Count; k > 0; k--)
                        if (k == line.Count ? CanBreak(line[k - 1], g) : CanBreak(line[k - 1], line[k])) { cut = k; break; }
                    EndLine(line.GetRange(0, cut));
                    line.RemoveRange(0, cut);
                    x = 0f;
                    foreach (var r in line) x += Advance(r);
                }
                line.Add(g);
                x += adv;
            }
            EndLine(line);
            return new Vector2(width, height);
        }

        static float Advance(Glyph g) => g.c < 128 ? g.size * 0.5f : g.size;
        static bool CanBreak(Glyph before, Glyph after) => char.IsWhiteSpace(before.c) || before.c >= 128 || after.c >= 128;

        // ---- rich text: known TMP tags are removed (<br> is a line break, <size> sets the size), anything else is text ----
        struct Glyph { public char c; public float size; }

        static readonly HashSet<string> Tags = new HashSet<string>
        {
            "a", "align", "allcaps", "alpha", "b", "br", "color", "cspace", "font", "font-weight", "gradient", "i", "indent",
            "line-height", "line-indent", "link", "lowercase", "margin", "margin-left", "margin-right", "mark", "material",
            "mspace", "nobr", "page", "pos", "rotate", "s", "size", "smallcaps", "space", "sprite", "strikethrough", "style",
            "sub", "sup", "u", "uppercase", "voffset", "width",
        };

        static List<Glyph> Parse(string text, float fontSize)
        {
            var glyphs = new List<Glyph>();
            if (string.IsNullOrEmpty(text)) return glyphs;
            var sizes = new Stack<float>();
            float size = fontSize;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                int close = c == '<' ? text.IndexOf('>', i + 1) : -1;
                if (close > i + 1)
                {
                    string tag = text.Substring(i + 1, close - i - 1);
                    bool closing = tag[0] == '/';
                    string body = closing ? tag.Substring(1) : tag;
                    int end = body.IndexOfAny(new[] { '=', ' ' });
                    string name = (end < 0 ? body : body.Substring(0, end)).ToLowerInvariant();
                    string value = end < 0 ? "" : body.Substring(end + 1).Trim().Trim('"');
                    bool known = body.IndexOf('<') < 0 && (Tags.Contains(name) || (!closing && IsHexColor(body)));
                    if (known)
                    {
                        if (name == "br" && !closing) glyphs.Add(new Glyph { c = '\n', size = size });
                        else if (name == "size" && closing) size = sizes.Count > 0 ? sizes.Pop() : fontSize;
                        else if (name == "size") { sizes.Push(size); size = ParseSize(value, fontSize, size); }
                        i = close;
                        continue;
                    }
                }
                glyphs.Add(new Glyph { c = c, size = size });
            }
            return glyphs;
        }

        static bool IsHexColor(string s)
        {
            if (s.Length < 4 || s[0] != '#' || !(s.Length == 4 || s.Length == 5 || s.Length == 7 || s.Length == 9)) return false;
            for (int i = 1; i < s.Length; i++) if (!Uri.IsHexDigit(s[i])) return false;
            return true;
        }

        static float ParseSize(string value, float fontSize, float current)
        {
            string v = value.Trim();
            bool relative = v.StartsWith("+") || v.StartsWith("-");
            float unit = 1f;
            if (v.EndsWith("%")) { unit = fontSize / 100f; v = v.Substring(0, v.Length - 1); }
            else if (v.EndsWith("em")) { unit = fontSize; v = v.Substring(0, v.Length - 2); }
            else if (v.EndsWith("px")) v = v.Substring(0, v.Length - 2);
            if (!float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float n)) return current;
            return relative ? fontSize + n * unit : n * unit;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        [SerializeField] string m_Text = "";
        public string text { get => m_Text; set => m_Text = value ?? ""; }
        public void SetTextWithoutNotify(string input) => m_Text = input ?? "";
    }
}
