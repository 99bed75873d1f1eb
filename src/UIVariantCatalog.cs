/*
 * Chooses one variant per UI category and applies it in three ways: object categories are switched
 * so only the chosen object is active, text categories hand the chosen main and name text
 * components to their MainTextController, and prefab categories return a prefab through
 * TryGetPrefabVariant. Selection runs through ResolveSelectionMode, which replaces every
 * category's own mode with the global one while forceGlobalSelection is set, and then
 * SelectVariant, which picks by id or takes the last usable entry. Object and text entries use
 * parallel overloads of the same helpers that differ only in what makes an entry usable.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;

namespace NovelGame
{
    public class UIVariantCatalog : MonoBehaviour
    {
        public enum UICategoryId
        {
            MessageWindow,
            DisplayMenu,
            DetailedMenu
        }

        public enum UIVariantId
        {
            Ver1,
            Ver2,
            Ver3
        }

        /// <summary>
        /// UseLatest means the last usable entry in list order, not the highest id.
        /// </summary>
        public enum GlobalSelectionMode
        {
            UseSpecific,
            UseLatest
        }

        public enum VariantSelectionMode
        {
            UseGlobal,
            UseSpecific,
            UseLatest
        }

        [Serializable]
        private class VariantEntry
        {
            public UIVariantId variantId;
            public GameObject target;
        }

        [Serializable]
        private class CategoryVariant
        {
            public UICategoryId category;
            public VariantSelectionMode selectionMode = VariantSelectionMode.UseGlobal;
            public UIVariantId selectedVariant;
            public List<VariantEntry> variants = new List<VariantEntry>();
        }

        [Serializable]
        private class PrefabCategoryVariant
        {
            public UICategoryId category;
            public VariantSelectionMode selectionMode = VariantSelectionMode.UseGlobal;
            public UIVariantId selectedVariant;
            public List<VariantEntry> variants = new List<VariantEntry>();
        }

        [Serializable]
        private class TextTargetEntry
        {
            public UIVariantId variantId;
            public TextMeshProUGUI mainText;
            public TextMeshProUGUI nameText;
        }

        [Serializable]
        private class TextCategoryVariant
        {
            public UICategoryId category;
            public VariantSelectionMode selectionMode = VariantSelectionMode.UseGlobal;
            public UIVariantId selectedVariant;
            public MainTextController controller;
            public List<TextTargetEntry> variants = new List<TextTargetEntry>();
        }

        /// <summary>
        /// With the defaults, forceGlobalSelection true, UseSpecific and Ver2, every category picks
        /// its Ver2 entry and the per-category selection settings are ignored.
        /// </summary>
        [Header("Global Selection")]
        [SerializeField] private bool forceGlobalSelection = true;
        [SerializeField] private GlobalSelectionMode globalSelectionMode = GlobalSelectionMode.UseSpecific;
        [SerializeField] private UIVariantId globalVariant = UIVariantId.Ver2;

        [SerializeField] private List<CategoryVariant> categories = new List<CategoryVariant>();
        [SerializeField] private List<PrefabCategoryVariant> prefabCategories = new List<PrefabCategoryVariant>();
        [SerializeField] private List<TextCategoryVariant> textCategories = new List<TextCategoryVariant>();

        /// <summary>
        /// Applies every entry in categories and textCategories whose category matches, not just
        /// the first, and returns true if any matched even when nothing ended up active; isActive
        /// affects only object categories, and prefab categories are untouched.
        /// </summary>
        public bool ApplyCategory(UICategoryId categoryId, bool isActive)
        {
            bool anyApplied = false;
            for (int i = 0; i < categories.Count; i++)
            {
                var category = categories[i];
                if (category == null || category.category != categoryId) continue;
                ApplyCategoryVariant(category, isActive);
                anyApplied = true;
            }

            for (int i = 0; i < textCategories.Count; i++)
            {
                var category = textCategories[i];
                if (category == null || category.category != categoryId) continue;
                ApplyTextCategoryVariant(category);
                anyApplied = true;
            }
            return anyApplied;
        }

        /// <summary>
        /// Does what ApplyCategory does, but for every category at once, skipping null list items.
        /// </summary>
        public void ApplyAll(bool isActive)
        {
            for (int i = 0; i < categories.Count; i++)
            {
                var category = categories[i];
                if (category == null) continue;
                ApplyCategoryVariant(category, isActive);
            }

            for (int i = 0; i < textCategories.Count; i++)
            {
                var category = textCategories[i];
                if (category == null) continue;
                ApplyTextCategoryVariant(category);
            }
        }

        /// <summary>
        /// Only the first matching prefab category is consulted. If the selected entry is missing
        /// or has no target, the last entry with a target is used instead: with Ver1 holding A,
        /// Ver2 holding no target, and Ver2 selected, the result is A. Returns false with a null
        /// prefab when no entry has a target or the category is not listed.
        /// </summary>
        public bool TryGetPrefabVariant(UICategoryId categoryId, out GameObject prefab)
        {
            prefab = null;
            for (int i = 0; i < prefabCategories.Count; i++)
            {
                var category = prefabCategories[i];
                if (category == null || category.category != categoryId) continue;

                var mode = ResolveSelectionMode(category.selectionMode);
                var entry = SelectVariant(mode, category.selectedVariant, category.variants);
                if (entry == null || entry.target == null)
                {
                    entry = SelectLatest(category.variants);
                }
                if (entry == null || entry.target == null) return false;
                prefab = entry.target;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Every listed object is set inactive except the selected one, which is active only when
        /// isActive is true, so passing false hides the whole category. There is no fallback here,
        /// so if the selected entry has no target, nothing in the category is shown.
        /// </summary>
        private void ApplyCategoryVariant(CategoryVariant category, bool isActive)
        {
            var mode = ResolveSelectionMode(category.selectionMode);
            var selected = SelectVariant(mode, category.selectedVariant, category.variants);

            for (int i = 0; i < category.variants.Count; i++)
            {
                var entry = category.variants[i];
                if (entry == null || entry.target == null) continue;
                bool shouldActive = entry == selected && isActive;
                entry.target.SetActive(shouldActive);
            }
        }

        /// <summary>
        /// Nothing is changed when the controller or either text of the selected entry is missing;
        /// each case logs a warning and returns.
        /// </summary>
        private void ApplyTextCategoryVariant(TextCategoryVariant category)
        {
            if (category.controller == null)
            {
                Debug.LogWarning("[UIVariantCatalog] Text category controller is not assigned.");
                return;
            }

            var mode = ResolveSelectionMode(category.selectionMode);
            var selected = SelectVariant(mode, category.selectedVariant, category.variants);
            if (selected == null || selected.mainText == null || selected.nameText == null)
            {
                Debug.LogWarning("[UIVariantCatalog] Text targets are not assigned.");
                return;
            }

            category.controller.ConfigureTextTargets(selected.mainText, selected.nameText);
        }

        /// <summary>
        /// The global flag wins over any per-category mode, returning UseGlobal whatever the
        /// category asks for.
        /// </summary>
        private VariantSelectionMode ResolveSelectionMode(VariantSelectionMode categorySelectionMode)
        {
            if (forceGlobalSelection)
            {
                return VariantSelectionMode.UseGlobal;
            }

            return categorySelectionMode;
        }

        /// <summary>
        /// An empty or null list gives null. UseGlobal follows globalSelectionMode, taking either
        /// the latest entry or globalVariant by id; UseSpecific looks up the category's own id.
        /// </summary>
        private VariantEntry SelectVariant(VariantSelectionMode mode, UIVariantId specific, List<VariantEntry> variants)
        {
            if (variants == null || variants.Count == 0) return null;

            if (mode == VariantSelectionMode.UseGlobal)
            {
                if (globalSelectionMode == GlobalSelectionMode.UseLatest)
                {
                    return SelectLatest(variants);
                }
                return SelectById(globalVariant, variants, globalVariant);
            }

            if (mode == VariantSelectionMode.UseLatest)
            {
                return SelectLatest(variants);
            }

            return SelectById(specific, variants, specific);
        }

        private TextTargetEntry SelectVariant(VariantSelectionMode mode, UIVariantId specific, List<TextTargetEntry> variants)
        {
            if (variants == null || variants.Count == 0) return null;

            if (mode == VariantSelectionMode.UseGlobal)
            {
                if (globalSelectionMode == GlobalSelectionMode.UseLatest)
                {
                    return SelectLatest(variants);
                }
                return SelectById(globalVariant, variants, globalVariant);
            }

            if (mode == VariantSelectionMode.UseLatest)
            {
                return SelectLatest(variants);
            }

            return SelectById(specific, variants, specific);
        }

        /// <summary>
        /// Walks backwards and returns the last entry with a target, so list order, not variant id,
        /// decides which entry is latest; returns null when no entry has a target.
        /// </summary>
        private VariantEntry SelectLatest(List<VariantEntry> variants)
        {
            for (int i = variants.Count - 1; i >= 0; i--)
            {
                var entry = variants[i];
                if (entry != null && entry.target != null)
                {
                    return entry;
                }
            }
            return null;
        }

        /// <summary>
        /// A text entry counts as usable only if both its main and name text are assigned.
        /// </summary>
        private TextTargetEntry SelectLatest(List<TextTargetEntry> variants)
        {
            for (int i = variants.Count - 1; i >= 0; i--)
            {
                var entry = variants[i];
                if (entry != null && entry.mainText != null && entry.nameText != null)
                {
                    return entry;
                }
            }
            return null;
        }

        /// <summary>
        /// When ids repeat, the first entry with the id wins. Callers pass the same id as specific
        /// and fallback, so when no entry matches, the result comes from SelectByIdOrFirst and is
        /// the first list element, which may be null or lack a target.
        /// </summary>
        private VariantEntry SelectById(UIVariantId specific, List<VariantEntry> variants, UIVariantId fallback)
        {
            for (int i = 0; i < variants.Count; i++)
            {
                var entry = variants[i];
                if (entry != null && entry.variantId == specific)
                {
                    return entry;
                }
            }

            return SelectByIdOrFirst(variants, fallback);
        }

        private TextTargetEntry SelectById(UIVariantId specific, List<TextTargetEntry> variants, UIVariantId fallback)
        {
            for (int i = 0; i < variants.Count; i++)
            {
                var entry = variants[i];
                if (entry != null && entry.variantId == specific)
                {
                    return entry;
                }
            }

            return SelectByIdOrFirst(variants, fallback);
        }

        private VariantEntry SelectByIdOrFirst(List<VariantEntry> variants, UIVariantId fallback)
        {
            for (int i = 0; i < variants.Count; i++)
            {
                var entry = variants[i];
                if (entry != null && entry.variantId == fallback)
                {
                    return entry;
                }
            }

            // Reached only when no entry has the fallback id; the list is non-empty here because
            // SelectVariant returns null for empty lists before SelectById is called.
            return variants[0];
        }

        private TextTargetEntry SelectByIdOrFirst(List<TextTargetEntry> variants, UIVariantId fallback)
        {

            for (int i = 0; i < variants.Count; i++)
            {
                var entry = variants[i];
                if (entry != null && entry.variantId == fallback)
                {
                    return entry;
                }
            }

            // This is the same first-element fallback for text entries; ApplyTextCategoryVariant
            // then warns if that element lacks either text.
            return variants[0];
        }
    }
}
