/*
 * Contracts for presentation code. A command handler lists the script command names it supports
 * and returns a bool from TryHandle for each request. A projectable state writes itself into the
 * current narrative and presentation facades. ITransientEffectState has no members.
 */
using System.Collections.Generic;
using NovelGame.CommandSystem;
using NovelGame.CurrentSystem;

namespace NovelGame.PresentationSystem
{
    /// <summary>
    /// 演出コマンドを処理するハンドラ
    /// </summary>
    internal interface IPresentationCommandHandler
    {
        IReadOnlyCollection<string> SupportedCommandNames { get; }
        bool TryHandle(ScriptCommandRequest request);
    }

    /// <summary>
    /// current へ投影できる演出状態
    /// </summary>
    public interface IProjectablePresentationState
    {
        void ApplyTo(CurrentNarrativeFacade narrative, CurrentPresentationFacade presentation);
    }

    /// <summary>
    /// 一時的な演出効果の状態
    /// </summary>
    public interface ITransientEffectState
    {
    }
}
