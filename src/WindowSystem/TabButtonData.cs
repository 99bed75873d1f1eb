/*
 * Serializable per-button entry for TabManager that pairs a Button with a tab index. The click
 * delegate is not serialized, so the same delegate instance can later be removed from onClick.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace NovelGame.WindowSystem
{
    [Serializable]
    public class TabButtonData
    {
        public Button Button;
        public int TabIndex;
        [HideInInspector] public string TabName;
        [NonSerialized] public UnityEngine.Events.UnityAction ClickAction;  // クリックリスナーの管理用
    }
}
