/*
 * Table that sends each script command name to the owner area that should handle it, given as a
 * ScriptCommandRouteTarget. The table itself does no lookup and runs nothing; it only exposes the
 * list. Every constant in ScriptCommandNames appears exactly once, so each known name has exactly
 * one target. The Unsupported target is never used as an entry; in ResolvedCommand, a route of
 * Unsupported turns the result into an unsupported command.
 */
using System.Collections.Generic;

namespace NovelGame.CommandSystem
{
    /// <summary>
    /// command 名からディスパッチ先 owner への薄い対応表。
    /// 実処理はここへ移さず、Domain / Flow / Infrastructure などの既存 owner へ振り分ける。
    /// </summary>
    public static class ScriptCommandRouteCatalog
    {
        /// <summary>
        /// Targets by group: wait goes to NovelAdvance (the one command
        /// NovelAdvanceService.TryHandleCommand accepts). choicebegin, choice and choiceend go to
        /// ChoiceFlow. changefile, return, tagjump, debugjump, cheatjump, chapter and staffroll go
        /// to Flow. The if chain, ifendreset, setvar, setchara, setdict and changedefaulttalkse go
        /// to Domain. The window, text, image, color, layer, fade, progress-bar and telepathy
        /// commands go to Presentation. BGM, SE and steam go to Infrastructure, and checkpoint,
        /// loadcheck and gototitle go to Application.
        /// </summary>
        private static readonly ScriptCommandRouteDefinition[] RouteDefinitions =
        {
            new ScriptCommandRouteDefinition(ScriptCommandNames.Wait, ScriptCommandRouteTarget.NovelAdvance),
            new ScriptCommandRouteDefinition(ScriptCommandNames.ChoiceBegin, ScriptCommandRouteTarget.ChoiceFlow),
            new ScriptCommandRouteDefinition(ScriptCommandNames.Choice, ScriptCommandRouteTarget.ChoiceFlow),
            new ScriptCommandRouteDefinition(ScriptCommandNames.ChoiceEnd, ScriptCommandRouteTarget.ChoiceFlow),
            new ScriptCommandRouteDefinition(ScriptCommandNames.ChangeFile, ScriptCommandRouteTarget.Flow),
            new ScriptCommandRouteDefinition(ScriptCommandNames.Return, ScriptCommandRouteTarget.Flow),
            new ScriptCommandRouteDefinition(ScriptCommandNames.TagJump, ScriptCommandRouteTarget.Flow),
            new ScriptCommandRouteDefinition(ScriptCommandNames.DebugJump, ScriptCommandRouteTarget.Flow),
            new ScriptCommandRouteDefinition(ScriptCommandNames.CheatJump, ScriptCommandRouteTarget.Flow),
            new ScriptCommandRouteDefinition(ScriptCommandNames.Chapter, ScriptCommandRouteTarget.Flow),
            new ScriptCommandRouteDefinition(ScriptCommandNames.StaffRoll, ScriptCommandRouteTarget.Flow),
            new ScriptCommandRouteDefinition(ScriptCommandNames.If, ScriptCommandRouteTarget.Domain),
            new ScriptCommandRouteDefinition(ScriptCommandNames.ElseIf, ScriptCommandRouteTarget.Domain),
            new ScriptCommandRouteDefinition(ScriptCommandNames.Else, ScriptCommandRouteTarget.Domain),
            new ScriptCommandRouteDefinition(ScriptCommandNames.IfEnd, ScriptCommandRouteTarget.Domain),
            new ScriptCommandRouteDefinition(ScriptCommandNames.IfEndReset, ScriptCommandRouteTarget.Domain),
            new ScriptCommandRouteDefinition(ScriptCommandNames.SetVar, ScriptCommandRouteTarget.Domain),
            new ScriptCommandRouteDefinition(ScriptCommandNames.SetChara, ScriptCommandRouteTarget.Domain),
            new ScriptCommandRouteDefinition(ScriptCommandNames.SetDict, ScriptCommandRouteTarget.Domain),
            new ScriptCommandRouteDefinition(ScriptCommandNames.ChangeDefaultTalkSe, ScriptCommandRouteTarget.Domain),
            new ScriptCommandRouteDefinition(ScriptCommandNames.WindowIn, ScriptCommandRouteTarget.Presentation),
            new ScriptCommandRouteDefinition(ScriptCommandNames.WindowOut, ScriptCommandRouteTarget.Presentation),
            new ScriptCommandRouteDefinition(ScriptCommandNames.TextWindowOut, ScriptCommandRouteTarget.Presentation),
            new ScriptCommandRouteDefinition(ScriptCommandNames.PutText, ScriptCommandRouteTarget.Presentation),
            new ScriptCommandRouteDefinition(ScriptCommandNames.PutImage, ScriptCommandRouteTarget.Presentation),
            new ScriptCommandRouteDefinition(ScriptCommandNames.CharaImage, ScriptCommandRouteTarget.Presentation),
            new ScriptCommandRouteDefinition(ScriptCommandNames.Express, ScriptCommandRouteTarget.Presentation),
            new ScriptCommandRouteDefinition(ScriptCommandNames.Outfit, ScriptCommandRouteTarget.Presentation),
            new ScriptCommandRouteDefinition(ScriptCommandNames.PutIcon, ScriptCommandRouteTarget.Presentation),
            new ScriptCommandRouteDefinition(ScriptCommandNames.ChangeColor, ScriptCommandRouteTarget.Presentation),
            new ScriptCommandRouteDefinition(ScriptCommandNames.SetLockColor, ScriptCommandRouteTarget.Presentation),
            new ScriptCommandRouteDefinition(ScriptCommandNames.SetAllCharaColor, ScriptCommandRouteTarget.Presentation),
            new ScriptCommandRouteDefinition(ScriptCommandNames.RemoveImage, ScriptCommandRouteTarget.Presentation),
            new ScriptCommandRouteDefinition(ScriptCommandNames.MoveImage, ScriptCommandRouteTarget.Presentation),
            new ScriptCommandRouteDefinition(ScriptCommandNames.DistLayer, ScriptCommandRouteTarget.Presentation),
            new ScriptCommandRouteDefinition(ScriptCommandNames.StopDistLayer, ScriptCommandRouteTarget.Presentation),
            new ScriptCommandRouteDefinition(ScriptCommandNames.ScreenFadeIn, ScriptCommandRouteTarget.Presentation),
            new ScriptCommandRouteDefinition(ScriptCommandNames.ScreenFadeOut, ScriptCommandRouteTarget.Presentation),
            new ScriptCommandRouteDefinition(ScriptCommandNames.StartProgressBar, ScriptCommandRouteTarget.Presentation),
            new ScriptCommandRouteDefinition(ScriptCommandNames.UpdateProgressBar, ScriptCommandRouteTarget.Presentation),
            new ScriptCommandRouteDefinition(ScriptCommandNames.EndProgressBar, ScriptCommandRouteTarget.Presentation),
            new ScriptCommandRouteDefinition(ScriptCommandNames.StartTelepathy, ScriptCommandRouteTarget.Presentation),
            new ScriptCommandRouteDefinition(ScriptCommandNames.EndTelepathy, ScriptCommandRouteTarget.Presentation),
            new ScriptCommandRouteDefinition(ScriptCommandNames.PlayBgm, ScriptCommandRouteTarget.Infrastructure),
            new ScriptCommandRouteDefinition(ScriptCommandNames.StopBgm, ScriptCommandRouteTarget.Infrastructure),
            new ScriptCommandRouteDefinition(ScriptCommandNames.PauseBgm, ScriptCommandRouteTarget.Infrastructure),
            new ScriptCommandRouteDefinition(ScriptCommandNames.ResumeBgm, ScriptCommandRouteTarget.Infrastructure),
            new ScriptCommandRouteDefinition(ScriptCommandNames.PlaySe, ScriptCommandRouteTarget.Infrastructure),
            new ScriptCommandRouteDefinition(ScriptCommandNames.StopSe, ScriptCommandRouteTarget.Infrastructure),
            new ScriptCommandRouteDefinition(ScriptCommandNames.Steam, ScriptCommandRouteTarget.Infrastructure),
            new ScriptCommandRouteDefinition(ScriptCommandNames.Checkpoint, ScriptCommandRouteTarget.Application),
            new ScriptCommandRouteDefinition(ScriptCommandNames.LoadCheck, ScriptCommandRouteTarget.Application),
            new ScriptCommandRouteDefinition(ScriptCommandNames.GoToTitle, ScriptCommandRouteTarget.Application),
        };

        /// <summary>
        /// Returns the static array itself as a read-only list, so every caller sees the same
        /// entries in the same order without a new allocation per call.
        /// </summary>
        public static IReadOnlyList<ScriptCommandRouteDefinition> GetRouteDefinitions()
        {
            return RouteDefinitions;
        }
    }
}
