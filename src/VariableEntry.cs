/*
 * Serializable pair holding a value typed as object alongside a type-name string, both set by the
 * constructor.
 */
using System;
using UnityEngine;

namespace NovelGame {
    [Serializable]
    public class VariableEntry
    {
        public object value;
        public string typeName;
        public VariableEntry(object value, string typeName) {
            this.value = value;
            this.typeName = typeName;
        }
    }
}
