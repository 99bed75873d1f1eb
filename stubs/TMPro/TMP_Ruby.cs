// Stand-in for TMP_Ruby (ruby text for TextMesh Pro): "[ruby;RUBY]BASE[eruby]" markup expanded into TMP rich text,
// with logical (ruby-less) character counts and their mapping to the expanded text's visible counts.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;

namespace TMP_Ruby
{
    public class TextMeshProRuby : UnityEngine.MonoBehaviour
    {
        private string _text = string.Empty;
        private TMProRubyUtil.RubyTextMetrics _metrics;

        private TMProRubyUtil.RubyTextMetrics Metrics => _metrics ??= TMProRubyUtil.GetTextMetrics(_text);

        /// <summary>The markup source; setting it puts the expanded text on the TMP_Text of this object.</summary>
        public string Text
        {
            get => _text;
            set
            {
                _text = value ?? string.Empty;
                _metrics = null;
                TMP_Text tmp = GetComponent<TMP_Text>();
                if (tmp != null) tmp.text = Metrics.ExpandedText;
            }
        }

        public int LogicalCharacterCount => Metrics.LogicalCharacterCount;

        public int GetExpandedVisibleCharacterCount(int logicalCharacterCount) =>
            Metrics.GetExpandedVisibleCharacterCount(logicalCharacterCount);
    }

    public static class TMProRubyUtil
    {
        private static readonly Regex RubyToken = new Regex(@"\[ruby;([^\]]*)\]|\[eruby\]");
        private static readonly Regex LegacyOpen = new Regex("<ruby=(\"?)([^>\"]*)\\1>", RegexOptions.IgnoreCase);
        private static readonly Regex LegacyClose = new Regex("</ruby>", RegexOptions.IgnoreCase);

        public sealed class RubyTextMetrics
        {
            // _expanded[n]: visible characters of ExpandedText shown once n logical characters are shown.
            private readonly int[] _expanded;

            internal RubyTextMetrics(string expandedText, List<int> expanded)
            {
                ExpandedText = expandedText;
                _expanded = expanded.ToArray();
            }

            public string ExpandedText { get; }
            public int LogicalCharacterCount => _expanded.Length - 1;

            public int GetExpandedVisibleCharacterCount(int logicalCharacterCount)
            {
                if (logicalCharacterCount <= 0) return _expanded[0];
                return _expanded[System.Math.Min(logicalCharacterCount, LogicalCharacterCount)];
            }
        }

        /// <summary>"&lt;ruby=RUBY&gt;BASE&lt;/ruby&gt;" becomes "[ruby;RUBY]BASE[eruby]".</summary>
        public static string NormalizeLegacyRubyTags(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            return LegacyClose.Replace(LegacyOpen.Replace(text, "[ruby;$2]"), "[eruby]");
        }

        /// <summary>Drops the ruby markup, leaving the base text.</summary>
        public static string RemoveRubyTag(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            return RubyToken.Replace(text, "");
        }

        /// <summary>Wraps the body in a line height of 1.5 times the font size, so lines with ruby are no taller than others.</summary>
        public static string WrapWithFixedLineHeight(TMP_Text text, string body)
        {
            if (text == null || string.IsNullOrEmpty(body)) return body ?? string.Empty;
            string height = (text.fontSize * 1.5f).ToString("0.##", CultureInfo.InvariantCulture);
            return "<line-height=" + height + ">" + body + "</line-height>";
        }

        /// <summary>
        /// Expands each group into BASE followed by "(RUBY)" in a small raised run. A group's ruby becomes
        /// visible with the last character of its base (an empty base: with the next character).
        /// </summary>
        public static RubyTextMetrics GetTextMetrics(string text)
        {
            text ??= string.Empty;
            // Visible characters are counted the way TMP_Text counts them (textInfo.characterCount), on a text of our own.
            var counter = new TextMeshProUGUI();
            int Visible(string part) { counter.text = part; return counter.textInfo.characterCount; }

            var expandedText = new StringBuilder(text.Length + 32);
            var map = new List<int> { 0 };
            int expanded = 0, pending = 0, pos = 0, start = 0;
            string ruby = null;
            void Plain(string part)
            {
                expandedText.Append(part);
                for (int n = Visible(part); n > 0; n--)
                {
                    expanded += 1 + pending;
                    pending = 0;
                    map.Add(expanded);
                }
            }
            void CloseGroup()
            {
                string run = "<voffset=0.8em><size=50%>(" + ruby + ")</size></voffset>";
                expandedText.Append(run);
                if (map.Count - 1 > start) { expanded += Visible(run); map[map.Count - 1] = expanded; }
                else pending += Visible(run);
                ruby = null;
            }

            foreach (Match token in RubyToken.Matches(text))
            {
                Plain(text.Substring(pos, token.Index - pos));
                pos = token.Index + token.Length;
                if (ruby != null) CloseGroup();
                if (token.Groups[1].Success) { ruby = token.Groups[1].Value; start = map.Count - 1; }
            }
            Plain(text.Substring(pos));
            if (ruby != null) CloseGroup();
            map[map.Count - 1] += pending;
            return new RubyTextMetrics(expandedText.ToString(), map);
        }
    }
}
