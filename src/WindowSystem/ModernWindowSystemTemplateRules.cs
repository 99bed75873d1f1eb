/*
 * Holds the template-name constants and lookup tables for building window Menu/Prefab assets, and
 * decides which controller each content id needs. Other code reads the official window template
 * names and the five view-part family definitions. It can look up a family by asset path or name
 * and ask which MonoBehaviour a content id needs. The three content-id methods switch over the
 * same five ids (NovelContent, DisplayMenuContent, ChoicesContent, LogContent,
 * DetailedMenuContent), so adding an id means updating each switch. All state is static and
 * readonly, built once when the class initializes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NovelGame.DebugSystem;
using NovelGame.CurrentSystem;
using NovelGame.InputSystem;
using UnityEngine;

namespace NovelGame.WindowSystem
{
    /// <summary>
    /// Menu/Prefab 生成の代表テンプレート名と、UI種別ごとの責務境界を集約する。
    /// </summary>
    public static class ModernWindowSystemTemplateRules
    {
        /// <summary>
        /// The first five names are listed in OfficialTemplateNames. ManualRegistrar_Custom and
        /// Unknown come back from ResolveContentTemplateName. The five ViewPart names are the
        /// FamilyName keys of HumanSideViewPrefabFamilies.
        /// </summary>
        public const string WindowRootTemplateName = "WindowRoot_Template";
        public const string StateDrivenContentTemplateName = "StateDrivenContent_Template";
        public const string LocalTabContentTemplateName = "LocalTabContent_Template";
        public const string ActionButtonTemplateName = "ActionButton_Template";
        public const string TabButtonTemplateName = "TabButton_Template";
        public const string ManualRegistrarCustomTemplateName = "ManualRegistrar_Custom";
        public const string UnknownTemplateName = "Unknown";
        public const string TextViewPartTemplateName = "Text_ViewPart_Template";
        public const string ImageViewPartTemplateName = "Image_ViewPart_Template";
        public const string ButtonViewPartTemplateName = "Button_ViewPart_Template";
        public const string ScrollListViewPartTemplateName = "ScrollList_ViewPart_Template";
        public const string SliderViewPartTemplateName = "Slider_ViewPart_Template";

        /// <summary>
        /// Holds only the five window-level templates; the *_ViewPart_Template names are kept out
        /// of this list.
        /// </summary>
        private static readonly string[] OfficialTemplateNames =
        {
            WindowRootTemplateName,
            StateDrivenContentTemplateName,
            LocalTabContentTemplateName,
            ActionButtonTemplateName,
            TabButtonTemplateName
        };

        /// <summary>
        /// Each entry gives a family name, a purpose text, one required Unity component type name,
        /// two required-component slots and two lists of allowed and forbidden parts. In all five
        /// entries both required-component slots are string.Empty, so only RequiredUnityComponent
        /// names a concrete component.
        /// </summary>
        private static readonly HumanSideViewPrefabFamilyDefinition[] HumanSideViewPrefabFamilies =
        {
            new HumanSideViewPrefabFamilyDefinition(
                TextViewPartTemplateName,
                "任意の UI text。Modern の責務は持たず、後段の WindowContentRoot + ContentController が用途を決める",
                "TextMeshProUGUI",
                string.Empty,
                string.Empty,
                new[] { "RectTransform", "TMP_Text", "TextMeshProUGUI", "CanvasGroup", "色", "フォント", "余白", "配置" },
                new[] { "WindowRoot", "WindowContentRoot", "IInteractiveContent", "ContentController", "InteractionCommandButtonBinder", "TabSetButtonBinder", "route / subsystem 接続", "runtime 業務ロジック" }),
            new HumanSideViewPrefabFamilyDefinition(
                ImageViewPartTemplateName,
                "任意の UI image。Modern の責務は持たず、後段の WindowContentRoot + ContentController が用途を決める",
                "Image",
                string.Empty,
                string.Empty,
                new[] { "RectTransform", "Image", "CanvasGroup", "Sprite", "色", "サイズ", "配置" },
                new[] { "WindowRoot", "WindowContentRoot", "IInteractiveContent", "ContentController", "Presentation route 接続", "runtime 業務ロジック" }),
            new HumanSideViewPrefabFamilyDefinition(
                ButtonViewPartTemplateName,
                "任意の UI button。command / tab / choice の接続は後段の binder と ContentController が担う",
                "Button",
                string.Empty,
                string.Empty,
                new[] { "RectTransform", "Button", "Image", "TMP_Text", "TextMeshProUGUI", "selected / unselected の飾り child", "見た目", "配置", "遷移見た目" },
                new[] { "WindowRoot", "WindowContentRoot", "manager 直呼び onClick", "InteractionCommandButtonBinder", "TabSetButtonBinder", "command 決定", "TabIndex", "route / subsystem 接続", "runtime 業務ロジック" }),
            new HumanSideViewPrefabFamilyDefinition(
                ScrollListViewPartTemplateName,
                "任意の UI scroll list。データ投入は後段の ContentController が担う",
                "ScrollRect",
                string.Empty,
                string.Empty,
                new[] { "ScrollRect", "Viewport", "Content", "Mask", "RectMask2D", "list item の見た目", "配置", "余白", "スクロール方向" },
                new[] { "WindowRoot", "WindowContentRoot", "データ投入ロジック", "backlog / save slot の業務ロジック", "ContentController" }),
            new HumanSideViewPrefabFamilyDefinition(
                SliderViewPartTemplateName,
                "任意の UI slider。音量や速度の反映は後段の ContentController / Infrastructure が担う",
                "Slider",
                string.Empty,
                string.Empty,
                new[] { "Slider", "Image", "RectTransform", "ラベル text", "見た目", "配置", "最小 / 最大の見た目表現" },
                new[] { "WindowRoot", "WindowContentRoot", "音量 subsystem 直結", "save 反映", "ContentController", "runtime 業務ロジック" })
        };

        /// <summary>
        /// 公式 Prefab テンプレート名一覧を返す。
        /// 要素パーツ `*_ViewPart_Template` は含めない。
        /// </summary>
        public static IReadOnlyList<string> GetOfficialTemplateNames()
        {
            // Returns the same static array on every call rather than building a new list.
            return OfficialTemplateNames;
        }

        public static IReadOnlyList<HumanSideViewPrefabFamilyDefinition> GetHumanSideViewPrefabFamilies()
        {
            // Returns the static definition array itself, in declaration order: Text, Image,
            // Button, ScrollList, Slider.
            return HumanSideViewPrefabFamilies;
        }

        public static bool TryGetHumanSideViewPrefabFamily(
            string assetPathOrName,
            out HumanSideViewPrefabFamilyDefinition definition)
        {
            // Strips directory and extension, so "Assets/UI/Button_ViewPart_Template.prefab"
            // becomes "Button_ViewPart_Template". A null argument becomes an empty file name,
            // which matches no family.
            string fileName = Path.GetFileNameWithoutExtension(assetPathOrName ?? string.Empty);
            for (int index = 0; index < HumanSideViewPrefabFamilies.Length; index++)
            {
                HumanSideViewPrefabFamilyDefinition candidate = HumanSideViewPrefabFamilies[index];
                // Matching is ordinal and case-sensitive. The second comparison also matches the
                // raw argument, for callers that pass a bare name.
                if (string.Equals(candidate.FamilyName, fileName, StringComparison.Ordinal) ||
                    string.Equals(candidate.FamilyName, assetPathOrName, StringComparison.Ordinal))
                {
                    definition = candidate;
                    return true;
                }
            }

            // On a miss the definition is default, so all of its string and list properties are
            // null.
            definition = default;
            return false;
        }

        /// <summary>
        /// content id ごとに必要な実行 controller を返す。
        /// </summary>
        public static bool TryGetControllerRequirement(string contentId, out ContentControllerRequirement requirement)
        {
            // Every known id maps to the StateDrivenContent template. Ids that are null or not
            // listed fall through to default and return false.
            switch (contentId)
            {
                case "NovelContent":
                    requirement = new ContentControllerRequirement(
                        contentId,
                        typeof(NovelTextRenderer).Name,
                        StateDrivenContentTemplateName,
                        "NovelContent には NovelTextRenderer が必要です。本文表示と submit 入力を担います。");
                    return true;
                case "DisplayMenuContent":
                    requirement = new ContentControllerRequirement(
                        contentId,
                        typeof(DisplayMenuContent).Name,
                        StateDrivenContentTemplateName,
                        "DisplayMenuContent には DisplayMenuContent が必要です。quick menu の入力 shell を担います。");
                    return true;
                case "ChoicesContent":
                    requirement = new ContentControllerRequirement(
                        contentId,
                        typeof(ChoiceListContent).Name,
                        StateDrivenContentTemplateName,
                        "ChoicesContent には ChoiceListContent が必要です。choice session の入力 shell を担います。");
                    return true;
                case "LogContent":
                    requirement = new ContentControllerRequirement(
                        contentId,
                        typeof(BacklogContent).Name,
                        StateDrivenContentTemplateName,
                        "LogContent には BacklogContent が必要です。backlog / log 表示の shell を担います。");
                    return true;
                case "DetailedMenuContent":
                    requirement = new ContentControllerRequirement(
                        contentId,
                        typeof(DetailedMenuContent).Name,
                        StateDrivenContentTemplateName,
                        "DetailedMenuContent には DetailedMenuContent が必要です。詳細 menu の入力 shell を担います。");
                    return true;
                default:
                    // The default struct skips the constructor, so its properties are null here,
                    // not empty strings.
                    requirement = default;
                    return false;
            }
        }

        public static bool IsExpectedController(string contentId, MonoBehaviour controller)
        {
            // Unity's overloaded == also treats a destroyed component as null, so a destroyed
            // controller is rejected here.
            if (controller == null)
            {
                return false;
            }

            switch (contentId)
            {
                case "NovelContent":
                    return controller is NovelTextRenderer;
                case "DisplayMenuContent":
                    return controller is DisplayMenuContent;
                case "ChoicesContent":
                    return controller is ChoiceListContent;
                case "LogContent":
                    return controller is BacklogContent;
                case "DetailedMenuContent":
                    return controller is DetailedMenuContent;
                default:
                    // An id outside the five known ones has no required type, so any non-null
                    // controller is accepted.
                    return true;
            }
        }

        public static bool TryFindRequiredController(GameObject owner, string contentId, out MonoBehaviour controller)
        {
            // Cleared first so that every false return leaves controller null.
            controller = null;
            if (owner == null)
            {
                return false;
            }

            switch (contentId)
            {
                case "NovelContent":
                    // GetComponent searches only the owner GameObject, not its children or
                    // parents, so the controller must sit beside the content root.
                    controller = owner.GetComponent<NovelTextRenderer>();
                    return controller != null;
                case "DisplayMenuContent":
                    controller = owner.GetComponent<DisplayMenuContent>();
                    return controller != null;
                case "ChoicesContent":
                    controller = owner.GetComponent<ChoiceListContent>();
                    return controller != null;
                case "LogContent":
                    controller = owner.GetComponent<BacklogContent>();
                    return controller != null;
                case "DetailedMenuContent":
                    controller = owner.GetComponent<DetailedMenuContent>();
                    return controller != null;
                default:
                    // An unknown content id has no required controller, so nothing is searched and
                    // the result is false.
                    return false;
            }
        }

        /// <summary>
        /// Maps each registration mode to the template name a generated content prefab should use.
        /// </summary>
        public static string ResolveContentTemplateName(ContentRegistrationMode registrationMode)
        {
            switch (registrationMode)
            {
                case ContentRegistrationMode.TopLevelStateDriven:
                    return StateDrivenContentTemplateName;
                case ContentRegistrationMode.LocalTabOnly:
                    return LocalTabContentTemplateName;
                case ContentRegistrationMode.ManualRegistrar:
                    return ManualRegistrarCustomTemplateName;
                default:
                    // Any enum value outside the three handled modes, including an undefined cast
                    // value, resolves to "Unknown".
                    return UnknownTemplateName;
            }
        }
    }

    /// <summary>
    /// Describes which controller a content id needs, which template it belongs to, and a setup
    /// hint for display.
    /// </summary>
    public readonly struct ContentControllerRequirement
    {
        public ContentControllerRequirement(
            string contentId,
            string controllerTypeName,
            string templateName,
            string setupHint)
        {
            // Null arguments become empty strings, so properties set through this constructor are
            // never null.
            ContentId = contentId ?? string.Empty;
            ControllerTypeName = controllerTypeName ?? string.Empty;
            TemplateName = templateName ?? string.Empty;
            SetupHint = setupHint ?? string.Empty;
        }

        public string ContentId { get; }
        public string ControllerTypeName { get; }
        public string TemplateName { get; }
        public string SetupHint { get; }
    }

    /// <summary>
    /// Read-only description of one view-part prefab family. Its values are stored as given, with
    /// no null coercion.
    /// </summary>
    public readonly struct HumanSideViewPrefabFamilyDefinition
    {
        /// <summary>
        /// The list arguments are stored by reference, and the inline arrays from the table are
        /// kept as the list values.
        /// </summary>
        public HumanSideViewPrefabFamilyDefinition(string familyName, string purpose, string requiredUnityComponent, string requiredViewPartComponent, string requiredResponsiveComponent, IReadOnlyList<string> allowedComponents, IReadOnlyList<string> forbiddenComponents)
        {
            FamilyName = familyName;
            Purpose = purpose;
            RequiredUnityComponent = requiredUnityComponent;
            RequiredViewPartComponent = requiredViewPartComponent;
            RequiredResponsiveComponent = requiredResponsiveComponent;
            AllowedComponents = allowedComponents;
            ForbiddenComponents = forbiddenComponents;
        }

        public string FamilyName { get; }
        public string Purpose { get; }
        public string RequiredUnityComponent { get; }
        public string RequiredViewPartComponent { get; }
        public string RequiredResponsiveComponent { get; }
        public IReadOnlyList<string> AllowedComponents { get; }
        public IReadOnlyList<string> ForbiddenComponents { get; }
    }
}
