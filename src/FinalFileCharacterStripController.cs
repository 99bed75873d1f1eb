/*
 * Shows the session's collected file entries as strips of cards and reports the variable name of
 * the one picked. InitializeForChoice builds one strip per non-empty category, or one combined
 * strip. It then finds the named child views, clones the "Entry" template into a fixed window of
 * card slots, and redraws. Key input arrives through the three public input methods and clicks
 * arrive through the bound buttons and cards. All of it passes through TryAcceptInteraction, so
 * one action runs per frame, and _submitted makes the callback fire at most once per
 * initialization. Each strip keeps its own selected index and first visible index, which Select
 * moves and Refresh draws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NovelGame
{
    /// <summary>
    /// Browser behind the fileselections command: lists the collected file entries as strips of
    /// cards (one combined strip, or one per category) and hands the picked entry's variable name
    /// to the callback, at most once. Only the current strip is shown; a fixed number of card
    /// slots is a window over its entries.
    /// </summary>
    public class FinalFileCharacterStripController : MonoBehaviour
    {
        /// <summary>
        /// Item and Character each read their own list; the three Info values split the single info
        /// list by narrator through GetInfoCategory.
        /// </summary>
        public enum FileCategory { Character, Item, InfoShikinuri, InfoSpirit, InfoEvent }

        /// <summary>
        /// Read once, when the type is first used; the value is rounded and kept at least 1, so 4.6
        /// gives 5 slots and 0 gives 1.
        /// </summary>
        private static readonly int VisibleSlotCount =
            Mathf.Max(1, Mathf.RoundToInt(FinalMenuConfig.GetFloat("file.strip.visibleCount", 5f)));
        /// <summary>
        /// Zero or less means CacheViews spaces cards by the template's own width.
        /// </summary>
        private static readonly float SlotSpacing = FinalMenuConfig.GetFloat("file.strip.spacing", 0f);
        // Info rows name their kind in the narrator column; any other narrator counts as an event.
        private static readonly string ShikinuriNarrator = FinalMenuConfig.GetString("file.info.narrator.shikinuri", "shikinuri");
        private static readonly string SpiritNarrator = FinalMenuConfig.GetString("file.info.narrator.spirit", "spirit");

        /// <summary>
        /// Holds only strips with at least one entry, since AddStrip drops empty ones; Refresh and
        /// SubmitSelected index Entries[Selected] relying on that.
        /// </summary>
        private readonly List<Strip> _strips = new List<Strip>();
        /// <summary>
        /// Built once per component: CacheViews returns early when slots exist, so a later
        /// initialization reuses the same cards.
        /// </summary>
        private readonly List<SlotView> _slots = new List<SlotView>();
        private Action<string> _onSelected;
        private TMP_Text _categoryText;
        private TMP_Text _titleText;
        private TMP_Text _titleRubyText;
        private TMP_Text _sentenceText;
        private GameObject _prevButton;
        private GameObject _nextButton;
        private GameObject _prevCategoryButton;
        private GameObject _nextCategoryButton;
        private int _stripIndex;
        /// <summary>
        /// -1 never equals a frame count, so the first interaction after initialization is always
        /// accepted.
        /// </summary>
        private int _lastInteractionFrame = -1;
        /// <summary>
        /// Set by the first successful submit and cleared only by InitializeForChoice; every input
        /// path checks it.
        /// </summary>
        private bool _submitted;

        /// <summary>
        /// Null only when no category produced entries, and every reader checks for that.
        /// </summary>
        private Strip CurrentStrip => _stripIndex >= 0 && _stripIndex < _strips.Count ? _strips[_stripIndex] : null;

        public void InitializeForChoice(IEnumerable<FileCategory> categories, bool combineCategories, Action<string> onSelected)
        {
            _onSelected = onSelected;
            _submitted = false;
            _lastInteractionFrame = -1;
            _stripIndex = 0;
            _strips.Clear();

            // Duplicates are dropped so one category cannot become two strips or list its entries
            // twice in the combined strip; null categories give no strips at all.
            var list = (categories ?? Enumerable.Empty<FileCategory>()).Distinct().ToList();
            if (combineCategories)
            {
                // The label names every requested category, even one with no entries, for example
                // "キャラクター・アイテム". The entries follow the category order, each category sorted
                // within itself.
                AddStrip(string.Join(FinalMenuConfig.GetString("file.category.separator", "・"), list.Select(GetCategoryLabel)),
                    list.SelectMany(CollectEntries));
            }
            else
            {
                foreach (var category in list)
                {
                    AddStrip(GetCategoryLabel(category), CollectEntries(category));
                }
            }

            // Views must be cached before Refresh, which writes into them.
            CacheViews();
            Refresh();
        }

        public bool HasSelectableEntries()
        {
            // Because empty strips are never added, any strip means at least one pickable entry.
            return _strips.Count > 0;
        }

        public bool MoveSelectionFromInput(int direction)
        {
            var strip = CurrentStrip;
            if (strip == null || _submitted || !TryAcceptInteraction())
            {
                return false;
            }

            // Clamped at both ends, so a press at the first or last card is no move.
            var next = Mathf.Clamp(strip.Selected + direction, 0, strip.Entries.Count - 1);
            // With at least one entry the clamp keeps Selected in range; for example Selected 2
            // with direction -5 lands on 0.
            if (next == strip.Selected)
            {
                return false;
            }
            Select(strip, next);
            return true;
        }

        public bool MoveCategoryFromInput(int direction)
        {
            if (_strips.Count < 2 || _submitted || !TryAcceptInteraction())
            {
                return false;
            }

            // Moving to an adjacent strip leaves the current strip's own Selected and First as
            // they are.
            var next = Mathf.Clamp(_stripIndex + direction, 0, _strips.Count - 1);
            if (next == _stripIndex)
            {
                return false;
            }
            // Each strip keeps its own selection, so going back returns to the same card.
            _stripIndex = next;
            Refresh();
            return true;
        }

        /// <summary>
        /// Returns true when the submit was handled, including a repeat after the pick.
        /// </summary>
        public bool SubmitSelectionFromInput()
        {
            // True is also returned when another input already acted this frame, so callers treat
            // the press as consumed; false comes only from SubmitSelected finding no strip.
            if (_submitted || !TryAcceptInteraction())
            {
                return true;
            }
            return SubmitSelected();
        }

        private bool SubmitSelected()
        {
            var strip = CurrentStrip;
            if (strip == null || _submitted)
            {
                return false;
            }

            // Set before the callback runs, so a submit made from inside the callback returns
            // false instead of firing twice.
            _submitted = true;
            _onSelected?.Invoke(strip.Entries[strip.Selected].VariableName);
            return true;
        }

        private void AddStrip(string label, IEnumerable<Entry> entries)
        {
            // Materialized once, so the combined SelectMany query is enumerated a single time.
            var strip = new Strip { Label = label, Entries = entries.ToList() };
            if (strip.Entries.Count > 0)
            {
                _strips.Add(strip);
            }
        }

        /// <summary>
        /// Reads the session's entries (filled by setcharafile, setitemfile, setinfofile), sorted
        /// by order. Entries without a variable name cannot be picked and are left out.
        /// </summary>
        private static List<Entry> CollectEntries(FileCategory category)
        {
            var store = CurrentSessionStore.Instance;
            if (category == FileCategory.Character)
            {
                // Characters show their full name; LINQ OrderBy is stable, so entries with equal
                // Order keep their list order.
                return (store.FileCharacterEntries ?? new List<UserScriptManager.FileCharacterEntry>())
                    .Where(entry => entry != null && !string.IsNullOrWhiteSpace(entry.VariableName))
                    .OrderBy(entry => entry.Order)
                    .Select(entry => new Entry { Name = entry.FullName, Ruby = entry.Ruby, Sentence = entry.Sentence, VariableName = entry.VariableName })
                    .ToList();
            }

            // Item reads the item list; every other category reads the info list and keeps only
            // rows whose narrator maps to that category.
            var source = category == FileCategory.Item ? store.FileItemEntries : store.FileInfoEntries;
            return (source ?? new List<UserScriptManager.FileDictionaryEntry>())
                .Where(entry => entry != null && !string.IsNullOrWhiteSpace(entry.VariableName)
                                && (category == FileCategory.Item || GetInfoCategory(entry) == category))
                .OrderBy(entry => entry.Order)
                .Select(entry => new Entry { Name = entry.Name, Ruby = entry.Ruby, Sentence = entry.Description, VariableName = entry.VariableName })
                .ToList();
        }

        private static FileCategory GetInfoCategory(UserScriptManager.FileDictionaryEntry entry)
        {
            // A missing narrator is treated as empty text. The match ignores case and surrounding
            // spaces, so " Spirit " counts as the spirit narrator, and anything unmatched falls to
            // InfoEvent.
            var narrator = (entry.Narrator ?? string.Empty).Trim();
            if (narrator.Equals(ShikinuriNarrator, StringComparison.OrdinalIgnoreCase))
            {
                return FileCategory.InfoShikinuri;
            }
            return narrator.Equals(SpiritNarrator, StringComparison.OrdinalIgnoreCase)
                ? FileCategory.InfoSpirit
                : FileCategory.InfoEvent;
        }

        private static string GetCategoryLabel(FileCategory category)
        {
            switch (category)
            {
                case FileCategory.Character: return FinalMenuConfig.GetString("file.category.character", "キャラクター");
                case FileCategory.Item: return FinalMenuConfig.GetString("file.category.item", "アイテム");
                case FileCategory.InfoShikinuri: return FinalMenuConfig.GetString("file.category.infoShikinuri", "式塗り");
                case FileCategory.InfoSpirit: return FinalMenuConfig.GetString("file.category.infoSpirit", "精霊");
                // Covers InfoEvent and any other value outside the named cases.
                default: return FinalMenuConfig.GetString("file.category.infoEvent", "イベント");
            }
        }

        private void CacheViews()
        {
            _categoryText = FindText(transform, "CategoryName");
            _titleText = FindText(transform, "Title");
            _titleRubyText = FindText(transform, "TitleRuby");
            _sentenceText = FindText(transform, "Sentence");
            // The buttons call the same input methods as keys do, so a click obeys the per-frame
            // and submitted checks and plays a sound only when something moved.
            _prevButton = BindButton("PrevButton", () => MoveFromClick(MoveSelectionFromInput(-1)));
            _nextButton = BindButton("NextButton", () => MoveFromClick(MoveSelectionFromInput(1)));
            _prevCategoryButton = BindButton("PrevCategoryButton", () => MoveFromClick(MoveCategoryFromInput(-1)));
            _nextCategoryButton = BindButton("NextCategoryButton", () => MoveFromClick(MoveCategoryFromInput(1)));
            // Navigation buttons are rebound on every initialization, but the cards are cloned
            // only the first time.
            if (_slots.Count > 0)
            {
                return;
            }

            var strip = FindChildRecursive(transform, "Strip");
            // The template must be a direct child named "Entry" (any case) of the first object
            // named "Strip" found depth-first.
            var template = strip != null ? FindDirectChild(strip, "Entry") as RectTransform : null;
            if (template == null)
            {
                Debug.LogWarning("[FinalFileCharacterStripController] Strip/Entry template was not found.");
                return;
            }

            // Cards continue to the right of the template, one card width apart unless configured.
            var spacing = SlotSpacing > 0f ? SlotSpacing : Mathf.Max(template.rect.width, 1f);
            // For example, with a template 200 wide and no configured spacing, card i sits at the
            // template's position plus 200 * i to the right.
            for (var i = 0; i < VisibleSlotCount; i++)
            {
                var card = Instantiate(template, strip);
                card.name = $"Entry ({i + 1})";
                card.anchoredPosition = template.anchoredPosition + new Vector2(spacing * i, 0f);
                // The for variable is shared by all iterations, so each listener needs its own
                // copy or every card would report the last index.
                var slotIndex = i;
                EnsureButton(card).onClick.AddListener(() => HandleSlotClicked(slotIndex));
                _slots.Add(new SlotView
                {
                    Root = card.gameObject,
                    Name = FindText(card, "Name"),
                    Ruby = FindText(card, "Ruby"),
                    Selected = FindChildRecursive(card, "Selected")
                });
            }
            // Hidden only after cloning, so the clones do not start inactive.
            template.gameObject.SetActive(false);
        }

        private GameObject BindButton(string objectName, Action clicked)
        {
            var target = FindChildRecursive(transform, objectName);
            if (target == null)
            {
                // Missing buttons are allowed; Refresh skips null ones.
                return null;
            }

            var button = EnsureButton(target);
            // Clears listeners added by an earlier initialization so one click does not run
            // several times.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => clicked());
            return target.gameObject;
        }

        private static void MoveFromClick(bool moved)
        {
            // Key moves get their sound from ChoicesButtonController; clicks play it here.
            if (moved)
            {
                FinalMenuSE.PlayCursorMove();
            }
        }

        /// <summary>
        /// A first click on a card selects it; a click on the selected card submits it.
        /// </summary>
        private void HandleSlotClicked(int slotIndex)
        {
            var strip = CurrentStrip;
            if (strip == null || _submitted || !TryAcceptInteraction())
            {
                return;
            }

            // Slot to entry: with First 3, slot 1 shows entry 4. Slots past the end are inactive,
            // but the bounds check still guards the index.
            var index = strip.First + slotIndex;
            if (index >= strip.Entries.Count)
            {
                return;
            }
            if (index != strip.Selected)
            {
                Select(strip, index);
                // The click plays its own sound because this path does not go through
                // MoveFromClick.
                FinalMenuSE.PlayCursorMove();
                return;
            }
            SubmitSelected();
        }

        private void Select(Strip strip, int index)
        {
            // With 5 slots and First 0, selecting entry 7 sets First to 3 (entries 3 to 7 shown);
            // selecting entry 1 afterwards sets First to 1.
            strip.Selected = index;
            // Scrolls just far enough to keep the selected card inside the slot window.
            if (index < strip.First)
            {
                strip.First = index;
            }
            else if (index >= strip.First + VisibleSlotCount)
            {
                strip.First = index - VisibleSlotCount + 1;
            }
            Refresh();
        }

        private void Refresh()
        {
            var strip = CurrentStrip;
            if (_categoryText != null)
            {
                _categoryText.text = strip != null ? strip.Label : string.Empty;
            }

            for (var i = 0; i < _slots.Count; i++)
            {
                // With no strip the index is -1, which hides every slot; the short-circuit keeps
                // strip from being read when it is null.
                var index = strip != null ? strip.First + i : -1;
                var hasEntry = index >= 0 && index < strip.Entries.Count;
                var view = _slots[i];
                view.Root.SetActive(hasEntry);
                if (!hasEntry)
                {
                    continue;
                }
                SetText(view.Name, strip.Entries[index].Name);
                SetText(view.Ruby, strip.Entries[index].Ruby);
                if (view.Selected != null)
                {
                    // The marker is shown only on the card holding the strip's selected entry.
                    view.Selected.gameObject.SetActive(index == strip.Selected);
                }
            }

            // A non-null strip always has at least one entry and an in-range Selected, so this
            // index is safe.
            var selected = strip != null ? strip.Entries[strip.Selected] : null;
            SetText(_titleText, selected?.Name);
            SetText(_titleRubyText, selected?.Ruby);
            if (_sentenceText != null)
            {
                _sentenceText.text = selected?.Sentence ?? string.Empty;
            }

            // Arrows show only when they can move something.
            var paged = strip != null && strip.Entries.Count > VisibleSlotCount;
            if (_prevButton != null) _prevButton.SetActive(paged);
            if (_nextButton != null) _nextButton.SetActive(paged);
            if (_prevCategoryButton != null) _prevCategoryButton.SetActive(_strips.Count > 1);
            if (_nextCategoryButton != null) _nextCategoryButton.SetActive(_strips.Count > 1);
        }

        /// <summary>
        /// An empty label, such as a missing ruby, is hidden instead of left blank.
        /// </summary>
        private static void SetText(TMP_Text text, string value)
        {
            if (text == null)
            {
                return;
            }
            text.text = value ?? string.Empty;
            // Only null or empty text hides the label; whitespace stays visible.
            text.gameObject.SetActive(!string.IsNullOrEmpty(text.text));
        }

        /// <summary>
        /// One interaction per frame, so a key and a click in the same frame act only once.
        /// </summary>
        private bool TryAcceptInteraction()
        {
            // A second call in the same frame is refused, whether it comes from a key or a click.
            if (_lastInteractionFrame == Time.frameCount)
            {
                return false;
            }
            _lastInteractionFrame = Time.frameCount;
            return true;
        }

        private static Button EnsureButton(Transform target)
        {
            // Cards cloned from a template that already has a Button reuse it instead of getting a
            // second one.
            var button = target.GetComponent<Button>();
            if (button == null)
            {
                button = target.gameObject.AddComponent<Button>();
            }
            return button;
        }

        private static TMP_Text FindText(Transform root, string objectName)
        {
            var target = FindChildRecursive(root, objectName);
            return target != null ? target.GetComponent<TMP_Text>() : null;
        }

        private static Transform FindDirectChild(Transform parent, string childName)
        {
            for (var i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                // Names match without regard to case, like FindChildRecursive.
                if (child.name.Equals(childName, StringComparison.OrdinalIgnoreCase))
                {
                    return child;
                }
            }
            return null;
        }

        /// <summary>
        /// Depth-first and pre-order, and the root itself can match, so the first match in that
        /// order wins.
        /// </summary>
        private static Transform FindChildRecursive(Transform root, string objectName)
        {
            if (root == null)
            {
                return null;
            }
            if (root.name.Equals(objectName, StringComparison.OrdinalIgnoreCase))
            {
                return root;
            }
            for (var i = 0; i < root.childCount; i++)
            {
                var found = FindChildRecursive(root.GetChild(i), objectName);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private sealed class Entry
        {
            public string Name;
            public string Ruby;
            public string Sentence;
            public string VariableName;
        }

        private sealed class Strip
        {
            public string Label;
            public List<Entry> Entries;
            /// <summary>
            /// Index into Entries of the chosen entry; starts at 0.
            /// </summary>
            public int Selected;
            /// <summary>
            /// Index of the entry shown in slot 0; Select keeps Selected inside First up to First +
            /// VisibleSlotCount - 1.
            /// </summary>
            public int First;
        }

        private sealed class SlotView
        {
            public GameObject Root;
            public TMP_Text Name;
            public TMP_Text Ruby;
            /// <summary>
            /// Optional marker object; null when the card has no child named "Selected".
            /// </summary>
            public Transform Selected;
        }
    }
}
