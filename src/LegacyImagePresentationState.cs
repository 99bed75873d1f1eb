/*
 * Keeps the list of images currently on screen, each stored as a name, its DisplayedImageItem, a
 * layer number and the name of the parent object it sits under. Lookups by command name treat the
 * "chara" parent specially: there an entry matches any image whose name starts with the given
 * name, ignoring case, while under other parents the names must match exactly. Removal takes two
 * steps, FindItemsToRemove and then RemoveDisplayedItems, and GetParentNames reports which parents
 * were affected.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NovelGame
{
    public sealed class LegacyImagePresentationState
    {
        private readonly List<(string imageName, DisplayedImageItem itemScript, int layer, string parentName)> _displayedItems
            = new List<(string imageName, DisplayedImageItem itemScript, int layer, string parentName)>();

        /// <summary>
        /// Returns the live list, not a copy, so changes made by callers alter this state directly.
        /// </summary>
        public List<(string imageName, DisplayedImageItem itemScript, int layer, string parentName)> DisplayedItems => _displayedItems;

        public (string imageName, DisplayedImageItem itemScript, int layer, string parentName) FindByExactImageName(string imageName)
        {
            // Always an exact, case-sensitive match, even for "chara" entries; when nothing
            // matches, the result is the default tuple, whose imageName is null.
            return _displayedItems.FirstOrDefault(item => item.imageName == imageName);
        }

        public void AddDisplayedItem(string imageName, DisplayedImageItem itemScript, int layer, string parentName)
        {
            _displayedItems.Add((imageName, itemScript, layer, parentName));
        }

        public void UpdateDisplayedItem((string imageName, DisplayedImageItem itemScript, int layer, string parentName) existingItem, string imageName, DisplayedImageItem itemScript, int layer, string parentName)
        {
            // Tuples compare by value, so this finds the first entry equal in all four fields; if
            // no entry is equal, nothing changes.
            int index = _displayedItems.IndexOf(existingItem);
            if (index >= 0)
            {
                _displayedItems[index] = (imageName, itemScript, layer, parentName);
            }
        }

        public DisplayedImageItem FindDisplayedItemForCommandName(string imageName)
        {
            foreach (var itemTuple in _displayedItems)
            {
                if (MatchesCommandName(itemTuple, imageName))
                {
                    return itemTuple.itemScript;
                }
            }

            return null;
        }

        public bool IsCharacterOnScreen(string characterSpriteName)
        {
            foreach (var item in _displayedItems)
            {
                // A prefix match, so "hero" finds "hero_body_casual_smile"; this is the same rule
                // as MatchesCommandName, limited to "chara" entries.
                if (item.parentName == "chara" && item.imageName.StartsWith(characterSpriteName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public List<(string imageName, DisplayedImageItem itemScript, int layer, string parentName)> FindItemsToRemove(string imageName)
        {
            return _displayedItems.FindAll(itemTuple => MatchesCommandName(itemTuple, imageName));
        }

        public void RemoveDisplayedItems(List<(string imageName, DisplayedImageItem itemScript, int layer, string parentName)> itemsToRemove)
        {
            // Removes every entry that is equal by value to one in the given list, including
            // duplicates that are listed only once.
            _displayedItems.RemoveAll(itemTuple => itemsToRemove.Contains(itemTuple));
        }

        public List<string> GetParentNames(IEnumerable<(string imageName, DisplayedImageItem itemScript, int layer, string parentName)> items)
        {
            return items.Select(itemTuple => itemTuple.parentName).Distinct().ToList();
        }

        private bool MatchesCommandName((string imageName, DisplayedImageItem itemScript, int layer, string parentName) itemTuple, string imageName)
        {
            if (itemTuple.parentName == "chara")
            {
                return itemTuple.imageName.StartsWith(imageName, StringComparison.OrdinalIgnoreCase);
            }

            return itemTuple.imageName == imageName;
        }
    }
}
