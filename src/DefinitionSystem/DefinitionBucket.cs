/*
 * Keeps definitions in a string-keyed map whose ids match case-sensitively by ordinal comparison.
 * Registering an existing id replaces its entry, and blank ids are never stored. GetIds and
 * GetValues return fresh array copies, so callers cannot change the map through them.
 */
using System;
using System.Collections.Generic;

namespace NovelGame.DefinitionSystem
{
    internal sealed class DefinitionBucket<TDefinition>
    {
        private readonly Dictionary<string, TDefinition> _definitions = new Dictionary<string, TDefinition>(StringComparer.Ordinal);

        public int Count
        {
            get { return _definitions.Count; }
        }

        public void Register(string id, TDefinition definition)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return;
            }

            _definitions[id] = definition;
        }

        /// <summary>
        /// A blank id never matches and yields the type's default value.
        /// </summary>
        public bool TryGet(string id, out TDefinition definition)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                definition = default(TDefinition);
                return false;
            }

            return _definitions.TryGetValue(id, out definition);
        }

        public IReadOnlyCollection<string> GetIds()
        {
            // The copied ids follow the dictionary's enumeration order, which is not a defined
            // sort.
            var ids = new string[_definitions.Keys.Count];
            _definitions.Keys.CopyTo(ids, 0);
            return ids;
        }

        public IReadOnlyCollection<TDefinition> GetValues()
        {
            var values = new TDefinition[_definitions.Values.Count];
            _definitions.Values.CopyTo(values, 0);
            return values;
        }

        public void Clear()
        {
            _definitions.Clear();
        }
    }
}
