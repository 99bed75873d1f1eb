/*
 * A command name plus its word list, independent of the scenario parser and UI. The name is
 * trimmed and lowercased with the invariant culture, so " Wait " becomes "wait". A null or blank
 * name gives an empty normalized name, and IsValid is then false. Null words become a shared empty
 * list, and every word access is bounds-checked and returns an empty string instead of throwing or
 * giving null.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace NovelGame.CommandSystem
{
    /// <summary>
    /// `ParsedScriptLine` から生 UI や Unity 依存を外した、実行判断用の command 要求 seam。
    /// </summary>
    public readonly struct ScriptCommandRequest
    {
        /// <summary>
        /// One shared empty array serves every request built with null words.
        /// </summary>
        private static readonly IReadOnlyList<string> EmptyWords = Array.Empty<string>();

        public ScriptCommandRequest(string commandName, IReadOnlyList<string> words)
        {
            RawCommandName = commandName ?? string.Empty;
            NormalizedCommandName = NormalizeCommandName(RawCommandName);
            // The caller's list is kept by reference, not copied, so later changes to that list
            // show through Words.
            Words = words ?? EmptyWords;
        }

        public string RawCommandName { get; }
        public string NormalizedCommandName { get; }
        public IReadOnlyList<string> Words { get; }

        public bool IsValid => !string.IsNullOrEmpty(NormalizedCommandName);

        public bool HasWord(int index)
        {
            return index >= 0 && index < Words.Count;
        }

        public string GetWordOrEmpty(int index)
        {
            if (!HasWord(index))
            {
                return string.Empty;
            }

            // A null entry inside the list is read as empty as well.
            return Words[index] ?? string.Empty;
        }

        /// <summary>
        /// Example: with words ["wait", "1.5", "x"], JoinWords(1, " | ") gives "1.5 | x". A start
        /// index below 0 or at or past the end gives an empty string.
        /// </summary>
        public string JoinWords(int startIndex, string separator = ",")
        {
            if (startIndex < 0 || startIndex >= Words.Count)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            for (int index = startIndex; index < Words.Count; index++)
            {
                if (index > startIndex)
                {
                    builder.Append(separator);
                }

                builder.Append(GetWordOrEmpty(index));
            }

            return builder.ToString();
        }

        public string GetSummary()
        {
            return $"command={NormalizedCommandName}, words={Words.Count}";
        }

        public override string ToString()
        {
            return GetSummary();
        }

        private static string NormalizeCommandName(string commandName)
        {
            if (string.IsNullOrWhiteSpace(commandName))
            {
                return string.Empty;
            }

            // The invariant culture keeps lowercasing the same on every machine, so names match
            // the lowercase constants in ScriptCommandNames.
            return commandName.Trim().ToLowerInvariant();
        }
    }
}
