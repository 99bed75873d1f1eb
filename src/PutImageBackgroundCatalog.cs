/*
 * A serialized asset that lists background sprites, each paired with a name; entries are edited in
 * the inspector and exposed read-only.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NovelGame
{
    public sealed class PutImageBackgroundCatalog : ScriptableObject
    {
        [Serializable]
        public sealed class Entry
        {
            public string Name;
            public Sprite Sprite;
        }

        [SerializeField]
        private List<Entry> _entries = new List<Entry>();

        public IReadOnlyList<Entry> Entries => _entries;
    }
}
