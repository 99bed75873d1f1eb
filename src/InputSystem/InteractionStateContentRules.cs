/*
 * Static table that maps each GameSystemMode to the ContentIds that may take input and,
 * optionally, the ids that are shown. InteractionCoordinator reads GetRule and
 * GetEnabledContentIds for enabling and routing, and IsDeclaredContentId for its registration
 * warnings. The declared-id set is the union of every rule's ids, built when the class
 * initializes. The static constructor then runs ValidateRuleDefinitions once, which only logs
 * problems.
 */
using System.Collections.Generic;
using NovelGame.CurrentSystem;
using UnityEngine;

namespace NovelGame.InputSystem
{
    /// <summary>
    /// Immutable pair of id lists. Either list may be null, which ContainsContentId treats as
    /// containing nothing. The order of the enabled list is the routing priority.
    /// </summary>
    public readonly struct InteractionStateContentRule
    {
        public InteractionStateContentRule(IReadOnlyList<string> enabledContentIds, IReadOnlyList<string> visibleContentIds)
        {
            EnabledContentIds = enabledContentIds;
            VisibleContentIds = visibleContentIds;
        }

        public IReadOnlyList<string> EnabledContentIds { get; }
        public IReadOnlyList<string> VisibleContentIds { get; }
    }

    public static class InteractionStateContentRules
    {
        private static readonly string[] Empty = System.Array.Empty<string>();

        /// <summary>
        /// Order inside each array is routing priority, so earlier ids are offered input first.
        /// </summary>
        private static readonly string[] NovelEnabled = { "DisplayMenuContent", "NovelContent" };
        private static readonly string[] ChoiceEnabled = { "DisplayMenuContent", "ChoicesContent" };
        private static readonly string[] MenuEnabled = { "DetailedMenuContent" };
        private static readonly string[] LogEnabled = { "LogContent" };

        /// <summary>
        /// Visible is null in every rule: no visibility filter, so presentations receive a null
        /// visible list and show all content, and ValidateRuleDefinitions skips the visible check.
        /// </summary>
        private static readonly InteractionStateContentRule NovelRule = new InteractionStateContentRule(NovelEnabled, null);
        private static readonly InteractionStateContentRule ChoiceRule = new InteractionStateContentRule(ChoiceEnabled, null);
        private static readonly InteractionStateContentRule MenuRule = new InteractionStateContentRule(MenuEnabled, null);
        private static readonly InteractionStateContentRule LogRule = new InteractionStateContentRule(LogEnabled, null);
        /// <summary>
        /// Fallback for every mode not named in GetRule. Its empty enabled list turns all contents
        /// off and makes RouteInput return false.
        /// </summary>
        private static readonly InteractionStateContentRule WaitRule = new InteractionStateContentRule(Empty, null);

        /// <summary>
        /// Static field initializers run in textual order before the static constructor, so this
        /// field must stay below the rule fields. Placed above them, it would read default rules
        /// with null lists and come out empty.
        /// </summary>
        private static readonly HashSet<string> DeclaredContentIds = BuildDeclaredContentIds();

        static InteractionStateContentRules()
        {
            ValidateRuleDefinitions();
        }

        public static InteractionStateContentRule GetRule(GameSystemMode stateMode)
        {
        switch (stateMode)
        {
            case GameSystemMode.Novel:
                return NovelRule;
            case GameSystemMode.Choice:
                return ChoiceRule;
            case GameSystemMode.Menu:
                return MenuRule;
            case GameSystemMode.Log:
                return LogRule;
            default:
                return WaitRule;
        }
        }

        public static IReadOnlyList<string> GetEnabledContentIds(GameSystemMode stateMode)
        {
            return GetRule(stateMode).EnabledContentIds;
        }

        /// <summary>
        /// Returns null for every rule as defined.
        /// </summary>
        public static IReadOnlyList<string> GetVisibleContentIds(GameSystemMode stateMode)
        {
            return GetRule(stateMode).VisibleContentIds;
        }

        /// <summary>
        /// Linear ordinal search. A null list or an empty id gives false, so an unset ContentId
        /// never matches.
        /// </summary>
        public static bool ContainsContentId(IReadOnlyList<string> contentIds, string contentId)
        {
            if (contentIds == null || string.IsNullOrEmpty(contentId))
            {
                return false;
            }

            for (int i = 0; i < contentIds.Count; i++)
            {
                if (contentIds[i] == contentId)
                {
                    return true;
                }
            }

            return false;
        }

        public static bool IsDeclaredContentId(string contentId)
        {
            return !string.IsNullOrEmpty(contentId) && DeclaredContentIds.Contains(contentId);
        }

        /// <summary>
        /// Returns a new list, so callers cannot alter the internal set.
        /// </summary>
        public static IReadOnlyCollection<string> GetDeclaredContentIds()
        {
            return new List<string>(DeclaredContentIds);
        }

        /// <summary>
        /// True if any rule enables the id.
        /// </summary>
        public static bool IsEnabledContentId(string contentId)
        {
            if (string.IsNullOrEmpty(contentId))
            {
                return false;
            }

            return ContainsContentId(NovelRule.EnabledContentIds, contentId) ||
                   ContainsContentId(ChoiceRule.EnabledContentIds, contentId) ||
                   ContainsContentId(MenuRule.EnabledContentIds, contentId) ||
                   ContainsContentId(LogRule.EnabledContentIds, contentId) ||
                   ContainsContentId(WaitRule.EnabledContentIds, contentId);
        }

        /// <summary>
        /// Because every visible list is null as defined, this returns false for any id.
        /// </summary>
        public static bool IsVisibleContentId(string contentId)
        {
            if (string.IsNullOrEmpty(contentId))
            {
                return false;
            }

            return ContainsContentId(NovelRule.VisibleContentIds, contentId) ||
                   ContainsContentId(ChoiceRule.VisibleContentIds, contentId) ||
                   ContainsContentId(MenuRule.VisibleContentIds, contentId) ||
                   ContainsContentId(LogRule.VisibleContentIds, contentId) ||
                   ContainsContentId(WaitRule.VisibleContentIds, contentId);
        }

        /// <summary>
        /// Public so that it can be run again; it logs and never throws.
        /// </summary>
        public static void ValidateRuleDefinitions()
        {
            ValidateRule("Novel", NovelRule);
            ValidateRule("Choice", ChoiceRule);
            ValidateRule("Menu", MenuRule);
            ValidateRule("Log", LogRule);
            ValidateRule("Wait", WaitRule);
        }

        private static HashSet<string> BuildDeclaredContentIds()
        {
            HashSet<string> contentIds = new HashSet<string>();
            AddRuleContentIds(contentIds, NovelRule);
            AddRuleContentIds(contentIds, ChoiceRule);
            AddRuleContentIds(contentIds, MenuRule);
            AddRuleContentIds(contentIds, LogRule);
            AddRuleContentIds(contentIds, WaitRule);
            return contentIds;
        }

        private static void AddRuleContentIds(HashSet<string> destination, InteractionStateContentRule rule)
        {
            AddContentIds(destination, rule.EnabledContentIds);
            AddContentIds(destination, rule.VisibleContentIds);
        }

        /// <summary>
        /// Null lists and empty ids are skipped, so the set never holds an empty string.
        /// </summary>
        private static void AddContentIds(HashSet<string> destination, IReadOnlyList<string> contentIds)
        {
            if (contentIds == null)
            {
                return;
            }

            for (int i = 0; i < contentIds.Count; i++)
            {
                string contentId = contentIds[i];
                if (!string.IsNullOrEmpty(contentId))
                {
                    destination.Add(contentId);
                }
            }
        }

        /// <summary>
        /// Checks for empty or duplicate ids, then, where a visible list is given, logs an error
        /// for each enabled id missing from it. It does not throw.
        /// </summary>
        private static void ValidateRule(string ruleName, InteractionStateContentRule rule)
        {
            ValidateContentIdList(ruleName, "Enabled", rule.EnabledContentIds);
            ValidateContentIdList(ruleName, "Visible", rule.VisibleContentIds);

            // A null visible list means no visibility filter, so every enabled id is visible.
            if (rule.VisibleContentIds == null)
            {
                return;
            }

            HashSet<string> visibleSet = new HashSet<string>();
            AddContentIds(visibleSet, rule.VisibleContentIds);

            for (int i = 0; i < rule.EnabledContentIds.Count; i++)
            {
                string enabledContentId = rule.EnabledContentIds[i];
                if (string.IsNullOrEmpty(enabledContentId) || visibleSet.Contains(enabledContentId))
                {
                    continue;
                }

                Debug.LogError($"[{nameof(InteractionStateContentRules)}] Enabled content は Visible にも含めてください。Rule={ruleName}, ContentId={enabledContentId}");
            }
        }

        /// <summary>
        /// Warns once for each empty entry and once for each repeat after the first occurrence; an
        /// id listed three times, for example, yields two warnings.
        /// </summary>
        private static void ValidateContentIdList(string ruleName, string listName, IReadOnlyList<string> contentIds)
        {
            if (contentIds == null)
            {
                return;
            }

            HashSet<string> seen = new HashSet<string>();
            for (int i = 0; i < contentIds.Count; i++)
            {
                string contentId = contentIds[i];
                if (string.IsNullOrEmpty(contentId))
                {
                    Debug.LogWarning($"[{nameof(InteractionStateContentRules)}] 空の ContentId があります。Rule={ruleName}, List={listName}, Index={i}");
                    continue;
                }

                if (!seen.Add(contentId))
                {
                    Debug.LogWarning($"[{nameof(InteractionStateContentRules)}] 重複した ContentId があります。Rule={ruleName}, List={listName}, ContentId={contentId}");
                }
            }
        }
    }
}
