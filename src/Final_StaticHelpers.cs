/*
 * Supplies menu settings read from a key-value CSV text held by PlayerRuntimeContentCatalog, plus
 * shortcuts for a few sound effects. FinalMenuConfig builds its table lazily on the first getter
 * call, splitting each line with its own quote-aware parser. It then answers string, format, float
 * and colour lookups, returning the caller's default when a key is missing or does not parse.
 * FinalMenuSE plays fixed sound-effect names through SEManager when an instance exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace NovelGame
{
    internal static class FinalMenuConfig
    {
        /// <summary>
        /// Case-insensitive key table. Null means not yet loaded. It is assigned before the catalog
        /// is read, so after the first attempt it stays non-null, possibly empty, and the load is
        /// never retried.
        /// </summary>
        private static Dictionary<string, string> _values;

        public static string GetString(string key, string fallback)
        {
            EnsureLoaded();
            if (!string.IsNullOrWhiteSpace(key))
            {
                string value;
                if (_values.TryGetValue(key, out value) && !string.IsNullOrEmpty(value))
                {
                    // Turns the two-character sequence backslash-n in a cell into a real line
                    // break, so multi-line text fits in one CSV cell.
                    return value.Replace("\\n", "\n");
                }
            }

            return fallback;
        }

        public static string GetFormat(string key, string fallback, params object[] args)
        {
            string template = GetString(key, fallback);
            // If the configured template has malformed placeholders, the built-in fallback
            // template is formatted with the same arguments instead.
            try
            {
                return string.Format(CultureInfo.InvariantCulture, template, args);
            }
            catch (FormatException)
            {
                return string.Format(CultureInfo.InvariantCulture, fallback, args);
            }
        }

        public static float GetFloat(string key, float fallback)
        {
            EnsureLoaded();
            string raw;
            if (string.IsNullOrWhiteSpace(key) || !_values.TryGetValue(key, out raw))
            {
                return fallback;
            }

            float value;
            // Invariant culture makes "1.5" read the same on every locale; an empty or malformed
            // value yields the fallback.
            return float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        public static Color GetColor(string key, Color fallback)
        {
            EnsureLoaded();
            string raw;
            if (string.IsNullOrWhiteSpace(key) || !_values.TryGetValue(key, out raw) || string.IsNullOrWhiteSpace(raw))
            {
                return fallback;
            }

            Color value;
            // Values such as "#FF8800" or a colour name parse through ColorUtility; anything else
            // returns the fallback.
            return ColorUtility.TryParseHtmlString(raw.Trim(), out value) ? value : fallback;
        }

        private static void EnsureLoaded()
        {
            if (_values != null)
            {
                return;
            }

            _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            PlayerRuntimeContentCatalog catalog = PlayerRuntimeContentCatalog.Load();
            string csvText = catalog != null ? catalog.MenuConfigText : null;
            if (string.IsNullOrWhiteSpace(csvText))
            {
                return;
            }

            string[] lines = csvText.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            for (int i = 0; i < lines.Length; i++)
            {
                List<string> columns = ParseCsvLine(lines[i]);
                if (columns.Count < 2)
                {
                    continue;
                }

                // Strips a byte-order mark left on the first key. Rows whose key is empty, starts
                // with #, or equals "key" (a header row) are skipped, and later duplicate keys
                // overwrite earlier ones.
                string key = columns[0].Trim().TrimStart('\uFEFF');
                if (string.IsNullOrEmpty(key) || key.StartsWith("#", StringComparison.Ordinal) || key.Equals("key", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                _values[key] = columns[1].Trim();
            }
        }

        private static List<string> ParseCsvLine(string line)
        {
            List<string> values = new List<string>();
            if (line == null)
            {
                return values;
            }

            bool inQuotes = false;
            System.Text.StringBuilder current = new System.Text.StringBuilder();
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    // Inside quotes, a doubled quote is a literal quote, so "a""b" yields a"b.
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                }
                else if (c == ',' && !inQuotes)
                {
                    values.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }

            // The last field is added after the loop, so a line with no comma gives one column and
            // is dropped by the Count check.
            values.Add(current.ToString());
            return values;
        }
    }

    internal static class FinalMenuSE
    {
        public static void PlayCursorMove()
        {
            if (SEManager.Instance != null)
            {
                SEManager.Instance.PlaySE("A_CursorMove", 1f);
            }
        }

        public static void PlaySubmit()
        {
            if (SEManager.Instance != null)
            {
                SEManager.Instance.PlaySE("A_decision_lab", 1f);
            }
        }

        public static void PlayCancel()
        {
            if (SEManager.Instance != null)
            {
                SEManager.Instance.PlaySE("A_cancel_pocket", 1f);
            }
        }
    }
}
