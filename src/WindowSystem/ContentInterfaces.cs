/*
 * Contracts for window content. Animatable content supplies coroutine enumerators for its show and
 * hide animations together with their duration. Interactive content carries a registry id and an
 * on/off switch for interaction, and returns a bool from a separate handler for navigation,
 * submit, cancel and command input.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using NovelGame.InputSystem;

namespace NovelGame.WindowSystem
{
    /// <summary>
    /// ウィンドウが持つコンテンツが、フェードイン・フェードアウト等の
    /// 独自アニメーションを実装するためのインターフェース
    /// </summary>
    public interface IAnimatable
    {
        float AnimationDuration { get; }
        IEnumerator PlayShowAnimation();
        IEnumerator PlayHideAnimation();
    }
    /// <summary>
    /// 操作可能なコンテンツが実装するインターフェース
    /// </summary>
    public interface IInteractiveContent
    {
        string ContentId { get; } // registry で使う識別子
        void SetInteractionEnabled(bool enabled);

        bool TryHandleNavigation(UnityEngine.Vector2 navigationInput);
        bool TryHandleSubmit();
        bool TryHandleCancel();
        bool TryHandleCommand(InteractionCommand command);
    }
}
