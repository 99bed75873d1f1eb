/*
 * Names of every command a scenario may use, as lowercase constants, plus two lists built from
 * them. The values match what ScriptCommandRequest.NormalizedCommandName produces (trimmed and
 * lowercased), so a constant with an upper-case letter could never be matched. AllCommands holds
 * each constant once, in declaration order. HighRiskCommands is a subset covering wait, the choice
 * commands, file changes and jumps, setvar, BGM/SE playback, steam, the window commands,
 * checkpoint, loadcheck and gototitle. Both lists are maintained by hand, so a new constant must
 * also be added to them and, if it should be routed, to ScriptCommandRouteCatalog.
 */
using System.Collections.Generic;

namespace NovelGame.CommandSystem
{
    /// <summary>
    /// ScenarioPackage に出現する command 名の正準リスト。
    /// 新正式系が対応済みかどうかとは切り離し、まず旧系シナリオが使う command 面を
    /// docs / 設計 / 検証で同じ名前から参照できるようにする。
    /// </summary>
    public static class ScriptCommandNames
    {
        public const string PutImage = "putimage";
        public const string CharaImage = "charaimage";
        public const string Express = "express";
        public const string Outfit = "outfit";
        public const string PutIcon = "puticon";
        public const string ChangeColor = "changecolor";
        public const string SetLockColor = "setlockcolor";
        public const string SetAllCharaColor = "setallcharacolor";
        public const string RemoveImage = "removeimage";
        public const string MoveImage = "moveimage";
        public const string DistLayer = "distlayer";
        public const string StopDistLayer = "stopdistlayer";
        public const string ScreenFadeOut = "screenfadeout";
        public const string ScreenFadeIn = "screenfadein";
        /// <summary>
        /// NovelAdvanceService handles this name itself, and its duration comes from the first
        /// numeric word after index 0.
        /// </summary>
        public const string Wait = "wait";
        public const string If = "if";
        public const string ElseIf = "elseif";
        public const string Else = "else";
        public const string IfEnd = "ifend";
        public const string IfEndReset = "ifendreset";
        public const string ChoiceBegin = "choicebegin";
        public const string Choice = "choice";
        public const string ChoiceEnd = "choiceend";
        public const string ChangeFile = "changefile";
        public const string Return = "return";
        public const string TagJump = "tagjump";
        public const string DebugJump = "debugjump";
        public const string CheatJump = "cheatjump";
        public const string Chapter = "chapter";
        public const string StaffRoll = "staffroll";
        public const string PlayBgm = "playbgm";
        public const string StopBgm = "stopbgm";
        public const string PauseBgm = "pausebgm";
        public const string ResumeBgm = "resumebgm";
        public const string PlaySe = "playse";
        public const string StopSe = "stopse";
        public const string ChangeDefaultTalkSe = "changedefaulttalkse";
        public const string SetVar = "setvar";
        public const string SetChara = "setchara";
        public const string SetDict = "setdict";
        public const string Steam = "steam";
        public const string Checkpoint = "checkpoint";
        public const string LoadCheck = "loadcheck";
        public const string GoToTitle = "gototitle";
        public const string WindowIn = "windowin";
        public const string WindowOut = "windowout";
        public const string TextWindowOut = "textwindowout";
        public const string PutText = "puttext";
        public const string StartProgressBar = "startprogressbar";
        public const string UpdateProgressBar = "updateprogressbar";
        public const string EndProgressBar = "endprogressbar";
        public const string StartTelepathy = "starttelepathy";
        public const string EndTelepathy = "endtelepathy";

        /// <summary>
        /// Kept in the same order as the constants above; adding a constant does not add it here
        /// automatically.
        /// </summary>
        private static readonly string[] AllCommands =
        {
            PutImage,
            CharaImage,
            Express,
            Outfit,
            PutIcon,
            ChangeColor,
            SetLockColor,
            SetAllCharaColor,
            RemoveImage,
            MoveImage,
            DistLayer,
            StopDistLayer,
            ScreenFadeOut,
            ScreenFadeIn,
            Wait,
            If,
            ElseIf,
            Else,
            IfEnd,
            IfEndReset,
            ChoiceBegin,
            Choice,
            ChoiceEnd,
            ChangeFile,
            Return,
            TagJump,
            DebugJump,
            CheatJump,
            Chapter,
            StaffRoll,
            PlayBgm,
            StopBgm,
            PauseBgm,
            ResumeBgm,
            PlaySe,
            StopSe,
            ChangeDefaultTalkSe,
            SetVar,
            SetChara,
            SetDict,
            Steam,
            Checkpoint,
            LoadCheck,
            GoToTitle,
            WindowIn,
            WindowOut,
            TextWindowOut,
            PutText,
            StartProgressBar,
            UpdateProgressBar,
            EndProgressBar,
            StartTelepathy,
            EndTelepathy,
        };

        /// <summary>
        /// Every entry here also appears in AllCommands.
        /// </summary>
        private static readonly string[] HighRiskCommands =
        {
            Wait,
            ChoiceBegin,
            Choice,
            ChoiceEnd,
            ChangeFile,
            Return,
            TagJump,
            DebugJump,
            CheatJump,
            SetVar,
            PlayBgm,
            PlaySe,
            Steam,
            WindowIn,
            WindowOut,
            TextWindowOut,
            Checkpoint,
            LoadCheck,
            GoToTitle,
        };

        /// <summary>
        /// Returns the shared array as a read-only view; no new list is built per call.
        /// </summary>
        public static IReadOnlyList<string> GetAllCommands()
        {
            return AllCommands;
        }

        /// <summary>
        /// Like GetAllCommands, this returns the static array directly.
        /// </summary>
        public static IReadOnlyList<string> GetHighRiskCommands()
        {
            return HighRiskCommands;
        }
    }
}
