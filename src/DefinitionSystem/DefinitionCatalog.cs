/*
 * Keeps a single process-wide registry of script commands, rules, tags, chapters, assets and UI
 * variants. Each kind has its own DefinitionBucket keyed by its bare id, and each registration is
 * also copied into _allDefinitions under a kind prefix, so TryGetRule("flag") and
 * TryGet("rule:flag") reach the same definition. Writes are accepted only while RebuildBuiltIns
 * holds _isBootstrapRegistrationAllowed true, which happens at construction and inside Clear.
 * Outside that window every Register method returns without storing anything. Built-in script
 * commands are derived from the command route tables, with descriptive strings chosen per route
 * target.
 */
using System;
using System.Collections.Generic;

namespace NovelGame.DefinitionSystem
{
    public sealed class DefinitionCatalog
    {
        /// <summary>
        /// Created once when the type initializes; the private constructor makes this the only
        /// instance.
        /// </summary>
        private static readonly DefinitionCatalog _instance = new();
        /// <summary>
        /// Ordinal comparison makes keys case-sensitive, so "rule:Flag" and "rule:flag" are
        /// different entries.
        /// </summary>
        private readonly Dictionary<string, object> _allDefinitions = new(StringComparer.Ordinal);
        private readonly DefinitionBucket<NovelGame.DefinitionSystem.ScriptCommandDefinition> _scriptCommands = new();
        private readonly DefinitionBucket<NovelGame.DefinitionSystem.RuleDefinition> _rules = new();
        private readonly DefinitionBucket<NovelGame.DefinitionSystem.TagDefinition> _tags = new();
        private readonly DefinitionBucket<NovelGame.DefinitionSystem.ChapterDefinition> _chapters = new();
        private readonly DefinitionBucket<NovelGame.DefinitionSystem.AssetDefinition> _assets = new();
        private readonly DefinitionBucket<NovelGame.DefinitionSystem.UiVariantDefinition> _uiVariants = new();
        /// <summary>
        /// False except while RebuildBuiltIns runs; every Register method checks it through
        /// CanRegister.
        /// </summary>
        private bool _isBootstrapRegistrationAllowed;

        private DefinitionCatalog()
        {
            // Fills in the built-ins at construction, one of only two points (the other is Clear)
            // where registration is open.
            RebuildBuiltIns();
        }

        public static DefinitionCatalog Instance => _instance;

        public void Register(string definitionId, object definition)
        {
            // A null id becomes empty inside the request and is then rejected by the whitespace
            // check.
            Register(new DefinitionRegistrationRequest(definitionId, definition));
        }

        public void Register(DefinitionRegistrationRequest request)
        {
            // Outside the bootstrap window the call is ignored, with no error or return value to
            // signal it.
            if (!CanRegister())
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(request.DefinitionId) || request.Definition == null)
            {
                return;
            }

            // Stored under the id exactly as given, with no kind prefix; an existing entry with
            // that id is replaced.
            _allDefinitions[request.DefinitionId] = request.Definition;
        }

        public void RegisterScriptCommand(NovelGame.DefinitionSystem.ScriptCommandDefinition definition)
        {
            if (!CanRegister())
            {
                return;
            }

            // Definitions are structs, so a default value arrives with a null name and is rejected
            // here along with blank names.
            if (string.IsNullOrWhiteSpace(definition.CommandName))
            {
                return;
            }

            _scriptCommands.Register(definition.CommandName, definition);
            // A command named jump would also be stored as "script-command:jump". The indexer
            // overwrites an earlier entry with the same name.
            _allDefinitions["script-command:" + definition.CommandName] = definition;
        }

        public void RegisterRule(NovelGame.DefinitionSystem.RuleDefinition definition)
        {
            if (!CanRegister())
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(definition.RuleId))
            {
                return;
            }

            _rules.Register(definition.RuleId, definition);
            // Keyed as "rule:" plus the id, so the built-in "condition" rule is reachable through
            // TryGet as "rule:condition".
            _allDefinitions["rule:" + definition.RuleId] = definition;
        }

        public void RegisterTag(NovelGame.DefinitionSystem.TagDefinition definition)
        {
            if (!CanRegister())
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(definition.TagId))
            {
                return;
            }

            _tags.Register(definition.TagId, definition);
            // Keyed as "tag:" plus the id; the chapter, asset and ui-variant methods below use the
            // same prefix scheme.
            _allDefinitions["tag:" + definition.TagId] = definition;
        }

        public void RegisterChapter(NovelGame.DefinitionSystem.ChapterDefinition definition)
        {
            if (!CanRegister())
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(definition.ChapterId))
            {
                return;
            }

            _chapters.Register(definition.ChapterId, definition);
            _allDefinitions["chapter:" + definition.ChapterId] = definition;
        }

        public void RegisterAsset(NovelGame.DefinitionSystem.AssetDefinition definition)
        {
            if (!CanRegister())
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(definition.AssetId))
            {
                return;
            }

            _assets.Register(definition.AssetId, definition);
            _allDefinitions["asset:" + definition.AssetId] = definition;
        }

        public void RegisterUiVariant(NovelGame.DefinitionSystem.UiVariantDefinition definition)
        {
            if (!CanRegister())
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(definition.VariantId))
            {
                return;
            }

            _uiVariants.Register(definition.VariantId, definition);
            _allDefinitions["ui-variant:" + definition.VariantId] = definition;
        }

        public void RegisterBuiltInDefinitions()
        {
            // Each step calls the gated Register methods, so calling this from outside
            // RebuildBuiltIns stores nothing.
            RegisterBuiltInScriptCommands();
            RegisterBuiltInRules();
            RegisterBuiltInTags();
            RegisterBuiltInChapters();
            RegisterBuiltInAssets();
            RegisterBuiltInUiVariants();
        }

        public void RegisterBuiltInScriptCommands()
        {
            IReadOnlyList<NovelGame.CommandSystem.ScriptCommandRouteDefinition> routeDefinitions =
                NovelGame.CommandSystem.ScriptCommandRouteCatalog.GetRouteDefinitions();
            // Ordinal set: a command counts as high risk only when its name exactly matches one of
            // these, case included.
            HashSet<string> highRiskCommands = new(
                NovelGame.CommandSystem.ScriptCommandNames.GetHighRiskCommands(),
                StringComparer.Ordinal);
            for (int i = 0; i < routeDefinitions.Count; i++)
            {
                NovelGame.CommandSystem.ScriptCommandRouteDefinition routeDefinition = routeDefinitions[i];
                // For a Presentation route this builds subsystem "Presentation", category
                // "PresentationCurrent", summary "route=Presentation", the Request -> Handler
                // hint, validator "WindowSystemValidationMenu + ModernCodeAuditUtility" and
                // template "PresentationRoute_Implementation_Template". The high-risk result fills
                // both the IsHighRisk and RequiresValidatorReview arguments.
                RegisterScriptCommand(new NovelGame.DefinitionSystem.ScriptCommandDefinition(
                    routeDefinition.CommandName,
                    routeDefinition.RouteTarget,
                    ResolveSubsystemName(routeDefinition.RouteTarget),
                    ResolveCurrentCategory(routeDefinition.RouteTarget),
                    "route=" + routeDefinition.RouteTarget,
                    BuildCommandExtensionHint(routeDefinition.RouteTarget),
                    ResolveValidatorName(routeDefinition.RouteTarget),
                    ResolvePrefabTemplateName(routeDefinition.RouteTarget),
                    highRiskCommands.Contains(routeDefinition.CommandName),
                    highRiskCommands.Contains(routeDefinition.CommandName)));
            }
        }

        public void RegisterBuiltInRules()
        {
            // Five rules, stored as "rule:condition", "rule:flag", "rule:variable", "rule:chara"
            // and "rule:dict".
            RegisterRule(new NovelGame.DefinitionSystem.RuleDefinition("condition", "条件式を評価する built-in rule"));
            RegisterRule(new NovelGame.DefinitionSystem.RuleDefinition("flag", "flag の ON/OFF を評価する built-in rule"));
            RegisterRule(new NovelGame.DefinitionSystem.RuleDefinition("variable", "typed variable を評価する built-in rule"));
            RegisterRule(new NovelGame.DefinitionSystem.RuleDefinition("chara", "キャラ解放 flag を評価する built-in rule"));
            RegisterRule(new NovelGame.DefinitionSystem.RuleDefinition("dict", "辞書解放 flag を評価する built-in rule"));
        }

        public void RegisterBuiltInTags()
        {
            // Each tag also carries a file id: "title" uses "title", and the other two use
            // "default".
            RegisterTag(new NovelGame.DefinitionSystem.TagDefinition("start", "default", "ゲーム開始用の built-in tag"));
            RegisterTag(new NovelGame.DefinitionSystem.TagDefinition("title", "title", "TitleScene 遷移用の built-in tag"));
            RegisterTag(new NovelGame.DefinitionSystem.TagDefinition("乱数生成", "default", "乱数生成用の built-in tag"));
        }

        public void RegisterBuiltInChapters()
        {
            // The chapter ids "default" and "title" match the file ids used by the built-in tags.
            RegisterChapter(new NovelGame.DefinitionSystem.ChapterDefinition("default", "Default Chapter", "通常進行用の既定 chapter"));
            RegisterChapter(new NovelGame.DefinitionSystem.ChapterDefinition("title", "Title", "タイトル遷移に対応する chapter"));
        }

        public void RegisterBuiltInAssets()
        {
            // Both window assets share the "ui/window" second argument; the fade asset uses
            // "effect/overlay".
            RegisterAsset(new NovelGame.DefinitionSystem.AssetDefinition("novel-window", "ui/window", "Novel 表示の既定 window asset"));
            RegisterAsset(new NovelGame.DefinitionSystem.AssetDefinition("choice-window", "ui/window", "Choice 表示の既定 window asset"));
            RegisterAsset(new NovelGame.DefinitionSystem.AssetDefinition("screen-fade", "effect/overlay", "画面フェード用 overlay asset"));
        }

        public void RegisterBuiltInUiVariants()
        {
            // Four variants, keyed "ui-variant:novel-default" and so on in the combined map.
            // Together with the rules, tags, chapters and assets, the built-ins add 17 prefixed
            // keys besides the script commands.
            RegisterUiVariant(new NovelGame.DefinitionSystem.UiVariantDefinition("novel-default", "本文表示の既定 variant"));
            RegisterUiVariant(new NovelGame.DefinitionSystem.UiVariantDefinition("choice-default", "選択肢表示の既定 variant"));
            RegisterUiVariant(new NovelGame.DefinitionSystem.UiVariantDefinition("log-default", "backlog 表示の既定 variant"));
            RegisterUiVariant(new NovelGame.DefinitionSystem.UiVariantDefinition("menu-default", "詳細メニュー表示の既定 variant"));
        }

        public bool Contains(string definitionId)
        {
            return Contains(new NovelGame.DefinitionSystem.DefinitionLookupRequest(definitionId));
        }

        public bool Contains(NovelGame.DefinitionSystem.DefinitionLookupRequest request)
        {
            // Looks only in the combined map, so the key must include its prefix. After bootstrap,
            // Contains("rule:flag") is true while Contains("flag") is false.
            return !string.IsNullOrWhiteSpace(request.DefinitionId) &&
                   _allDefinitions.ContainsKey(request.DefinitionId);
        }

        public bool TryGet(string definitionId, out object definition)
        {
            return TryGet(new NovelGame.DefinitionSystem.DefinitionLookupRequest(definitionId), out definition);
        }

        public bool TryGet(NovelGame.DefinitionSystem.DefinitionLookupRequest request, out object definition)
        {
            if (string.IsNullOrWhiteSpace(request.DefinitionId))
            {
                definition = null;
                return false;
            }

            // The value comes back as object, so a "rule:" entry must be unboxed as RuleDefinition
            // before its fields can be read.
            return _allDefinitions.TryGetValue(request.DefinitionId, out definition);
        }

        public bool TryGetScriptCommand(string commandName, out NovelGame.DefinitionSystem.ScriptCommandDefinition definition)
        {
            // Bucket lookups take the bare id: pass the command name itself, not "script-command:"
            // plus the name.
            return _scriptCommands.TryGet(commandName, out definition);
        }

        public bool TryGetRule(string ruleId, out NovelGame.DefinitionSystem.RuleDefinition definition)
        {
            return _rules.TryGet(ruleId, out definition);
        }

        public bool TryGetTag(string tagId, out NovelGame.DefinitionSystem.TagDefinition definition)
        {
            return _tags.TryGet(tagId, out definition);
        }

        public bool TryGetChapter(string chapterId, out NovelGame.DefinitionSystem.ChapterDefinition definition)
        {
            return _chapters.TryGet(chapterId, out definition);
        }

        public bool TryGetAsset(string assetId, out NovelGame.DefinitionSystem.AssetDefinition definition)
        {
            return _assets.TryGet(assetId, out definition);
        }

        public bool TryGetUiVariant(string variantId, out NovelGame.DefinitionSystem.UiVariantDefinition definition)
        {
            return _uiVariants.TryGet(variantId, out definition);
        }

        public IReadOnlyCollection<string> GetRegisteredDefinitionIds()
        {
            // Copies the keys into a new array, so the result is a snapshot that later
            // registrations do not change.
            string[] ids = new string[_allDefinitions.Keys.Count];
            _allDefinitions.Keys.CopyTo(ids, 0);
            return ids;
        }

        public IReadOnlyCollection<string> GetRegisteredScriptCommandNames()
        {
            // Reads from the command bucket, so these are bare command names, not prefixed keys.
            return _scriptCommands.GetIds();
        }

        public IReadOnlyCollection<NovelGame.DefinitionSystem.ScriptCommandDefinition> GetScriptCommandDefinitions()
        {
            return _scriptCommands.GetValues();
        }

        public DefinitionCatalogSnapshot CreateSnapshot()
        {
            // Count is the size of the combined map, which holds the prefixed entries plus any
            // bare ids from Register. The per-kind counts come from the buckets.
            return new DefinitionCatalogSnapshot(
                _allDefinitions.Count,
                GetRegisteredDefinitionIds(),
                _scriptCommands.Count,
                _rules.Count,
                _tags.Count,
                _chapters.Count,
                _assets.Count,
                _uiVariants.Count);
        }

        public void Clear()
        {
            // Empties every store, then rebuilds the built-ins, re-deriving the script commands
            // from the current route tables.
            _allDefinitions.Clear();
            _scriptCommands.Clear();
            _rules.Clear();
            _tags.Clear();
            _chapters.Clear();
            _assets.Clear();
            _uiVariants.Clear();
            RebuildBuiltIns();
        }

        private bool CanRegister()
        {
            // This flag is the single gate shared by every Register method.
            return _isBootstrapRegistrationAllowed;
        }

        private void RebuildBuiltIns()
        {
            _allDefinitions.Clear();
            _scriptCommands.Clear();
            _rules.Clear();
            _tags.Clear();
            _chapters.Clear();
            _assets.Clear();
            _uiVariants.Clear();

            // Opens registration only for the built-in pass and closes it afterwards, so the
            // Register methods take effect only during this block.
            _isBootstrapRegistrationAllowed = true;
            RegisterBuiltInDefinitions();
            _isBootstrapRegistrationAllowed = false;
        }

        private static string ResolveSubsystemName(NovelGame.CommandSystem.ScriptCommandRouteTarget routeTarget)
        {
            // NovelAdvance maps to "Command/NovelAdvance" and ChoiceFlow to "Command/ChoiceFlow";
            // any value not listed yields "Unknown".
            switch (routeTarget)
            {
                case NovelGame.CommandSystem.ScriptCommandRouteTarget.Presentation:
                    return "Presentation";
                case NovelGame.CommandSystem.ScriptCommandRouteTarget.NovelAdvance:
                    return "Command/NovelAdvance";
                case NovelGame.CommandSystem.ScriptCommandRouteTarget.ChoiceFlow:
                    return "Command/ChoiceFlow";
                case NovelGame.CommandSystem.ScriptCommandRouteTarget.Application:
                    return "Application";
                case NovelGame.CommandSystem.ScriptCommandRouteTarget.Flow:
                    return "Flow";
                case NovelGame.CommandSystem.ScriptCommandRouteTarget.Domain:
                    return "Domain";
                case NovelGame.CommandSystem.ScriptCommandRouteTarget.Infrastructure:
                    return "Infrastructure";
                default:
                    return "Unknown";
            }
        }

        private static string BuildCommandExtensionHint(NovelGame.CommandSystem.ScriptCommandRouteTarget routeTarget)
        {
            // Only four targets get a specific chain. NovelAdvance, ChoiceFlow, Application and
            // any other value share the generic default.
            switch (routeTarget)
            {
                case NovelGame.CommandSystem.ScriptCommandRouteTarget.Presentation:
                    return "Request -> Handler -> Service -> Projector -> Validator";
                case NovelGame.CommandSystem.ScriptCommandRouteTarget.Flow:
                    return "Names -> Router -> Flow handler -> Current/Definition";
                case NovelGame.CommandSystem.ScriptCommandRouteTarget.Domain:
                    return "Names -> Router -> Domain evaluator -> Current";
                case NovelGame.CommandSystem.ScriptCommandRouteTarget.Infrastructure:
                    return "Names -> Router -> Gateway handler -> Current";
                default:
                    return "Names -> Router -> Target subsystem";
            }
        }

        private static string ResolveCurrentCategory(NovelGame.CommandSystem.ScriptCommandRouteTarget routeTarget)
        {
            // Application and Flow are not listed, so they get "None or subsystem specific".
            switch (routeTarget)
            {
                case NovelGame.CommandSystem.ScriptCommandRouteTarget.NovelAdvance:
                    return "NarrativeCurrent";
                case NovelGame.CommandSystem.ScriptCommandRouteTarget.ChoiceFlow:
                    return "ChoiceCurrent";
                case NovelGame.CommandSystem.ScriptCommandRouteTarget.Presentation:
                    return "PresentationCurrent";
                case NovelGame.CommandSystem.ScriptCommandRouteTarget.Domain:
                    return "VariableCurrent";
                case NovelGame.CommandSystem.ScriptCommandRouteTarget.Infrastructure:
                    return "AudioCurrent / NarrativeCurrent";
                default:
                    return "None or subsystem specific";
            }
        }

        private static string ResolveValidatorName(NovelGame.CommandSystem.ScriptCommandRouteTarget routeTarget)
        {
            // Domain and Infrastructure share the audit-only validator; every other target,
            // including NovelAdvance, gets the default.
            switch (routeTarget)
            {
                case NovelGame.CommandSystem.ScriptCommandRouteTarget.Presentation:
                    return "WindowSystemValidationMenu + ModernCodeAuditUtility";
                case NovelGame.CommandSystem.ScriptCommandRouteTarget.Domain:
                    return "ModernCodeAuditUtility";
                case NovelGame.CommandSystem.ScriptCommandRouteTarget.Infrastructure:
                    return "ModernCodeAuditUtility";
                default:
                    return "WindowSystemValidationMenu";
            }
        }

        private static string ResolvePrefabTemplateName(NovelGame.CommandSystem.ScriptCommandRouteTarget routeTarget)
        {
            // Three targets name a prefab template. The other four listed targets return text
            // naming an implementation template instead, and unlisted values point to
            // ModernImplementationTemplateCatalog.
            switch (routeTarget)
            {
                case NovelGame.CommandSystem.ScriptCommandRouteTarget.NovelAdvance:
                    return "NarrativeText_Controller_Template";
                case NovelGame.CommandSystem.ScriptCommandRouteTarget.Presentation:
                    return "PresentationRoute_Implementation_Template";
                case NovelGame.CommandSystem.ScriptCommandRouteTarget.ChoiceFlow:
                    return "SelectionList_Controller_Template";
                case NovelGame.CommandSystem.ScriptCommandRouteTarget.Application:
                    return "No prefab template; use ApplicationRoute_Implementation_Template";
                case NovelGame.CommandSystem.ScriptCommandRouteTarget.Flow:
                    return "No prefab template; use FlowRoute_Implementation_Template";
                case NovelGame.CommandSystem.ScriptCommandRouteTarget.Domain:
                    return "No prefab template; use DomainRoute_Implementation_Template";
                case NovelGame.CommandSystem.ScriptCommandRouteTarget.Infrastructure:
                    return "No prefab template; use InfrastructureRoute_Implementation_Template";
                default:
                    return "Use ModernImplementationTemplateCatalog";
            }
        }
    }
}
