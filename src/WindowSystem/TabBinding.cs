/*
 * Serializable pair of a tab index and an array of content ids, exposed read-only.
 */
using System;
using UnityEngine;

namespace NovelGame.WindowSystem
{
    [Serializable]
    public class TabBinding
    {
        [SerializeField] private int _tabIndex;
        [SerializeField] private string[] _contentIds;

        public int TabIndex => _tabIndex;
        public string[] ContentIds => _contentIds;
    }
}
