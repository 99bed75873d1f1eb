/*
 * Plays CSV scenario assets row by row inside a Unity component. Each TextAsset is split into
 * lines, parsed into empty, command or text rows, and stored under a normalized file id. Every
 * frame, Update ticks NovelAdvanceService. It then waits for a wait command to end, or waits for
 * NarrativeFlowCoordinator to report the novel/advance step, or calls RunUntilBlocked.
 * RunUntilBlocked walks the active file from _lineIndex and routes commands through
 * ScriptCommandRouter, while moving the position itself for file changes, tag jumps and returns.
 * It stops at a text line, a wait, Choice mode or the end of all files.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NovelGame.CommandSystem;
using NovelGame.CurrentSystem;
using NovelGame.DebugSystem;
using NovelGame.DomainSystem;
using UnityEngine;

namespace NovelGame.FlowSystem
{
    /// <summary>
    /// 新読了用の最小実行ドライバーです。
    /// CSV を読み、表示は NovelAdvanceService を通し、進行だけをドライバーが管理します。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Modern/GameSystem/Modern Novel Runtime Driver")]
    public sealed partial class ModernNovelRuntimeDriver : MonoBehaviour
    {
        /// <summary>
        /// A point to resume from after a changefile: the file to go back to and the row to
        /// continue at. Negative rows are clamped to 0.
        /// </summary>
        private readonly struct ScriptPosition
        {
            public ScriptPosition(ScriptFile file, int lineIndex)
            {
                File = file;
                LineIndex = lineIndex < 0 ? 0 : lineIndex;
            }

            public ScriptFile File { get; }
            public int LineIndex { get; }
        }

        /// <summary>
        /// Assets parsed into the file table on Awake and on each PlayFromStart. Null entries are
        /// skipped, and an asset whose normalized name repeats an earlier id is ignored.
        /// </summary>
        [SerializeField] private TextAsset[] _scriptFiles = Array.Empty<TextAsset>();
        [SerializeField] private bool _playOnStart = true;
        /// <summary>
        /// Preferred first file, looked up case-insensitively after trimming and removing a
        /// trailing .csv. If it is blank or not found, playback starts from the first file the
        /// table yields.
        /// </summary>
        [SerializeField] private string _startFileId = string.Empty;

        [SerializeField] private float _textFeedIntervalSeconds = 0.025f;
        [SerializeField] private float _autoAdvanceDelaySeconds = 1.0f;
        [SerializeField] private float _skipAdvanceDelaySeconds = 0.05f;
        [SerializeField] private bool _readSkipOnly = true;
        /// <summary>
        /// Initial auto and skip states, copied into the session store by PlayFromStart. Update
        /// reads the store afterwards, so changing these fields at run time has no effect until the
        /// next PlayFromStart.
        /// </summary>
        [SerializeField] private bool _autoEnabled = false;
        [SerializeField] private bool _skipEnabled = false;

        private readonly Dictionary<string, ScriptFile> _fileById = new Dictionary<string, ScriptFile>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Positions pushed by changefile and popped by return or when a file runs out, so nested
        /// file changes unwind in reverse order.
        /// </summary>
        private readonly Stack<ScriptPosition> _returnStack = new Stack<ScriptPosition>();

        private ScriptFile _activeFile;
        private int _lineIndex;
        private bool _isRunning;
        /// <summary>
        /// Set while a text line is on screen; it is cleared only when Update sees the
        /// novel/advance step.
        /// </summary>
        private bool _isWaitingForLineAdvance;
        /// <summary>
        /// Set while a wait command keeps the session store in Wait mode. The index stays on the
        /// wait row until this clears.
        /// </summary>
        private bool _isWaitingForWaitCommand;

        private void Awake()
        {
            RebuildFileTable();
            ModernDebugTrace.Log("Flow", "Awake called. runtime driver is created.", this);
        }

        private void Start()
        {
            ModernDebugTrace.Log("Flow", $"start called. playOnStart={_playOnStart}, startFileId={_startFileId}", this);
            Debug.Log("[Test] Start called. runtime driver received Start.");

            if (_playOnStart)
            {
                bool started = PlayFromStart();
                ModernDebugTrace.Log("Flow", $"play from start finished. started={started}, lineIndex={_lineIndex}", this);
                Debug.Log("[Test] PlayFromStart method ended.");
            }
        }

        private void Update()
        {
            // Before PlayFromStart succeeds, and after the last file ends with an empty return
            // stack, the driver does nothing each frame.
            if (!_isRunning)
            {
                return;
            }

            // Ticking comes before the wait and advance checks so this frame's text feed, auto or
            // skip timing can end a wait or request an advance before it is tested. isCurrentLineRead and
            // canAdvanceLine are always passed as true, so read-skip-only never holds skip back here.
            _ = NovelAdvanceService.Instance.TryTick(new NovelTickRequest(
                deltaTime: Time.deltaTime,
                isAutoEnabled: ModernCurrentSessionStore.Instance.IsAutoEnabled,
                isSkipEnabled: ModernCurrentSessionStore.Instance.IsSkipEnabled,
                readSkipOnly: _readSkipOnly,
                isCurrentLineRead: true,
                canAdvanceLine: true,
                textFeedIntervalSeconds: _textFeedIntervalSeconds,
                autoAdvanceDelaySeconds: _autoAdvanceDelaySeconds,
                skipAdvanceDelaySeconds: _skipAdvanceDelaySeconds,
                normalTimeScale: 1f,
                skipTimeScale: 1f));

            if (_isWaitingForWaitCommand)
            {
                TryResumeAfterWait();
                return;
            }

            // Completing the flow clears the coordinator's active flow, so the same advance
            // request is not seen again next frame. The index then moves past the text row that
            // was waiting.
            if (_isWaitingForLineAdvance && IsLineAdvanceRequested())
            {
                _ = NarrativeFlowCoordinator.Instance.TryCompleteFlow();
                _isWaitingForLineAdvance = false;
                _lineIndex++;
                RunUntilBlocked();
            }
            else if (!_isWaitingForLineAdvance)
            {
                // Reached when nothing is waiting. This resumes after the per-call row limit was
                // hit or after Choice mode ended; while Choice mode lasts, RunUntilBlocked exits
                // at once.
                RunUntilBlocked();
            }
        }

        /// <summary>
        /// Returns false when no file is registered, leaving the session store and playback
        /// position as they were. Otherwise it resets the session and return stack and runs to the
        /// first blocking row.
        /// </summary>
        public bool PlayFromStart()
        {
            RebuildFileTable();

            if (!TryResolveStartFile(out ScriptFile file))
            {
                Debug.LogWarning("[ModernNovelRuntimeDriver] No script file is registered.");
                return false;
            }

            ModernCurrentSessionStore.Instance.Clear();
            ModernCurrentSessionStore.Instance.SetAutoEnabled(_autoEnabled);
            ModernCurrentSessionStore.Instance.SetSkipEnabled(_skipEnabled);
            _returnStack.Clear();

            _activeFile = file;
            _lineIndex = 0;
            _isRunning = true;
            _isWaitingForLineAdvance = false;
            _isWaitingForWaitCommand = false;

            ModernDebugTrace.Log("Flow", $"runtime driver begins file. file={_activeFile.FileId}, lineCount={_activeFile.Lines.Count}", this);
            Debug.Log($"[ModernNovelRuntimeDriver] Begin file={_activeFile.FileId} lineCount={_activeFile.Lines.Count}", this);
            RunUntilBlocked();
            return true;
        }

        /// <summary>
        /// When called for a changefile row, _lineIndex still points at that row, so the row after
        /// it becomes the return point. A changefile on row 5 of file A pushes (A, 6) and starts
        /// the target at row 0. An unknown id changes nothing.
        /// </summary>
        public bool TryChangeFile(string fileId)
        {
            if (!TryGetFile(fileId, out ScriptFile nextFile))
            {
                Debug.LogWarning($"[ModernNovelRuntimeDriver] changefile target is not found. fileId={fileId}");
                return false;
            }

            _returnStack.Push(new ScriptPosition(_activeFile, _lineIndex + 1));
            _activeFile = nextFile;
            _lineIndex = 0;
            ModernDebugTrace.Log("Flow", $"changefile applied. nextFile={nextFile.FileId}, returnDepth={_returnStack.Count}", this);
            return true;
        }

        /// <summary>
        /// Scans the active file from the top and takes the first tag row whose first argument
        /// matches, ignoring case. The index lands on the row after it, so a tag on row 10
        /// continues at row 11. On failure the index is left unchanged.
        /// </summary>
        public bool TryJumpTag(string tagId)
        {
            if (_activeFile == null || string.IsNullOrWhiteSpace(tagId))
            {
                return false;
            }

            for (int i = 0; i < _activeFile.Lines.Count; i++)
            {
                ParsedScriptLine line = _activeFile.Lines[i];
                if (!line.IsCommand || !string.Equals(line.CommandName, "tag", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (line.Arguments.Count > 0 && string.Equals(line.Arguments[0], tagId, StringComparison.OrdinalIgnoreCase))
                {
                    _lineIndex = i + 1;
                    ModernDebugTrace.Log("Flow", $"tagjump applied. file={_activeFile.FileId}, tag={tagId}, nextLine={_lineIndex}", this);
                    return true;
                }
            }

            Debug.LogWarning($"[ModernNovelRuntimeDriver] Tag is not found. file={_activeFile.FileId}, tag={tagId}");
            return false;
        }

        /// <summary>
        /// Each pass skips a row, handles a command that moves the index itself, or begins a text
        /// line and returns. The loop condition is re-read after every command, so a command that
        /// sets a wait or Choice mode stops the loop.
        /// </summary>
        private void RunUntilBlocked()
        {
            int guard = 0;
            while (_isRunning && !_isWaitingForLineAdvance && !_isWaitingForWaitCommand
                && ModernCurrentSessionStore.Instance.CurrentMode != GameSystemMode.Choice)
            {
                // An ended or missing file resumes the last changefile caller. With nothing to
                // return to, playback stops until PlayFromStart is called again.
                if (_activeFile == null || _lineIndex >= _activeFile.Lines.Count)
                {
                    if (!TryReturnToPreviousFile())
                    {
                        _isRunning = false;
                        return;
                    }

                    continue;
                }

                // At most 256 non-empty-check iterations per call, so a tagjump loop cannot freeze
                // a frame. Once the limit is hit, processing pauses and Update calls this again on
                // the next frame.
                if (guard++ >= 256)
                {
                    Debug.LogWarning("[ModernNovelRuntimeDriver] Script processing limit reached in one frame.");
                    return;
                }

                ParsedScriptLine line = _activeFile.Lines[_lineIndex];
                // Empty rows and rows inside an inactive branch are passed over. Branch control
                // commands are never skipped, so the evaluator can still switch the branch back
                // on.
                if (line.IsEmpty || IsBranchSkipped(line))
                {
                                        _lineIndex++;
                    continue;
                }

                if (line.IsCommand)
                {
                    if (guard <= 8)
                    {
                        Debug.Log($"[ModernNovelRuntimeDriver] Command file={_activeFile.FileId} line={_lineIndex} name={line.CommandName}", this);
                    }
                    HandleCommandLine(line);
                    continue;
                }

                Debug.Log("[ModernNovelRuntimeDriver] Text line detected.", this);
                ModernDebugTrace.Log("Flow", "Text line detected.", this);
                // A true result means the driver now waits for an advance. False means the body
                // was empty and the index has already moved on.
                if (TryBeginTextLine(line))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Runs one command row. Blank names and tag rows only advance the index. Other names go to
        /// ScriptCommandRouter as a word list, then the driver applies its own position changes,
        /// and then the session mode decides whether to wait, stop for a choice or move on.
        /// </summary>
        private void HandleCommandLine(ParsedScriptLine line)
        {
            // Names are trimmed and lower-cased, so " TagJump " is routed and matched as
            // "tagjump".
            string commandName = NormalizeCommandName(line.CommandName);
            if (string.IsNullOrEmpty(commandName) || string.Equals(commandName, "tag", StringComparison.Ordinal))
            {
                _lineIndex++;
                return;
            }

            ScriptCommandRequest request = new ScriptCommandRequest(
                commandName,
                BuildModernCommandWords(commandName, line.Arguments));

            bool handled = ScriptCommandRouter.Instance.TryRoute(request);
            // This runs after the router, and the mode checks below read the store after both, so
            // any Wait or Choice mode set during routing is seen here.
            bool movedByDriver = ApplyDriverSideFlowIfNeeded(commandName, line.Arguments);
            ModernDebugTrace.Log("Flow", $"command handled. command={commandName}, handled={handled}, movedByDriver={movedByDriver}, mode={ModernCurrentSessionStore.Instance.CurrentMode}", this);

            if (!handled && !IsDriverOnlyCommand(commandName))
            {
                Debug.LogWarning($"[ModernNovelRuntimeDriver] Command handler was not found. command={commandName}, file={_activeFile.FileId}, line={_lineIndex}");
            }

            // A wait blocks only if routing left the session in Wait mode. Otherwise it falls
            // through and the row is simply passed.
            if (string.Equals(commandName, "wait", StringComparison.Ordinal)
                && ModernCurrentSessionStore.Instance.CurrentMode == GameSystemMode.Wait)
            {
                _isWaitingForWaitCommand = true;
                return;
            }

            // A choice moves the index past the choice row, and the loop then stops until the
            // session leaves Choice mode.
            if (ModernCurrentSessionStore.Instance.CurrentMode == GameSystemMode.Choice)
            {
                if (!movedByDriver)
                {
                    _lineIndex++;
                }
                return;
            }

            // When the driver moved the position, the index already points at the target, and
            // adding 1 would skip a row. A jump to the tag on row 10 sets 11, which would become
            // 12.
            if (!movedByDriver)
            {
                _lineIndex++;
            }
        }

        /// <summary>
        /// An empty body is passed over. Otherwise the text is measured with
        /// MainTextController.GetTextDisplayMetrics and handed to NovelAdvanceService, keyed by
        /// file id and row. The index stays on this row until the advance is seen.
        /// </summary>
        private bool TryBeginTextLine(ParsedScriptLine line)
        {
            if (string.IsNullOrEmpty(line.BodyText))
            {
                _lineIndex++;
                ModernDebugTrace.Log("Flow", $"text line skipped because body is empty. nextLine={_lineIndex}", this);
                return false;
            }

            ModernDebugTrace.Log("Flow", $"text line begin. bodyNull={line.BodyText == null}, line={_lineIndex}, speaker={line.SpeakerName}", this);
            Debug.Log("[ModernNovelRuntimeDriver] Begin text line.");
            int logicalCharacterCount = MainTextController.GetTextDisplayMetrics(line.BodyText).LogicalCharacterCount;
            NovelAdvanceService.Instance.BeginLine(new CurrentLineRequest(
                scenarioId: _activeFile.FileId,
                lineIndex: _lineIndex,
                speakerName: line.SpeakerName,
                lineText: line.BodyText,
                displayCharacterCount: logicalCharacterCount));
            _isWaitingForLineAdvance = true;
            return true;
        }

        /// <summary>
        /// Called each frame while a wait is pending. Once the store leaves Wait mode, the index
        /// steps past the wait row and processing continues in the same frame.
        /// </summary>
        private void TryResumeAfterWait()
        {
            if (ModernCurrentSessionStore.Instance.CurrentMode == GameSystemMode.Wait)
            {
                return;
            }

            _isWaitingForWaitCommand = false;
            _lineIndex++;
            ModernDebugTrace.Log("Flow", $"wait command finished. resume from line={_lineIndex}", this);
            RunUntilBlocked();
        }

        /// <summary>
        /// True only while the coordinator's active flow is exactly "novel" at step "advance". If
        /// another flow has replaced it, the waiting line does not advance.
        /// </summary>
        private bool IsLineAdvanceRequested()
        {
            return string.Equals(NarrativeFlowCoordinator.Instance.ActiveFlowId, "novel", StringComparison.Ordinal)
                && string.Equals(NarrativeFlowCoordinator.Instance.ActiveStepKey, "advance", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns true only when the driver itself changed the active file or row. A missing
        /// argument, an unknown target, a disabled cheatjump or a return with an empty stack all
        /// give false, so the caller steps past the row.
        /// </summary>
        private bool ApplyDriverSideFlowIfNeeded(string commandName, IReadOnlyList<string> arguments)
        {
            switch (commandName)
            {
                case "changefile":
                    return arguments.Count > 0 && TryChangeFile(arguments[0]);

                case "tagjump":
                case "debugjump":
                case "cheatjump":
                    if (arguments.Count > 0)
                    {
                        // With the gate off, cheatjump reports that it did not move the script,
                        // so the line index advances past the cheatjump row.
                        if (string.Equals(commandName, "cheatjump", StringComparison.Ordinal) && !CheatJumpGate.Enabled)
                        {
                            return false;
                        }

                        return TryJumpTag(arguments[0]);
                    }

                    return false;

                case "return":
                    return TryReturnToPreviousFile();

                default:
                    return false;
            }
        }

        /// <summary>
        /// Restores the most recently pushed position. Returns false when the stack is empty. A
        /// popped position with a null file is still applied but reported as false.
        /// </summary>
        private bool TryReturnToPreviousFile()
        {
            if (_returnStack.Count == 0)
            {
                return false;
            }

            ScriptPosition previous = _returnStack.Pop();
            _activeFile = previous.File;
            _lineIndex = previous.LineIndex;
            ModernDebugTrace.Log("Flow", $"returned to previous file. activeFileNull={_activeFile == null}, line={_lineIndex}, returnDepth={_returnStack.Count}", this);
            return _activeFile != null;
        }

        /// <summary>
        /// While the evaluator reports the current branch inactive, every row except the five
        /// branch control commands is skipped; while it is active, nothing is skipped.
        /// </summary>
        private bool IsBranchSkipped(ParsedScriptLine line)
        {
            if (line.IsCommand && IsBranchControlCommand(line.CommandName))
            {
                return false;
            }

            return !DomainRuleEvaluator.Instance.IsCurrentBranchActive;
        }

        private static bool IsBranchControlCommand(string commandName)
        {
            string normalized = NormalizeCommandName(commandName);
            return string.Equals(normalized, "if", StringComparison.Ordinal)
                || string.Equals(normalized, "elseif", StringComparison.Ordinal)
                || string.Equals(normalized, "else", StringComparison.Ordinal)
                || string.Equals(normalized, "ifend", StringComparison.Ordinal)
                || string.Equals(normalized, "ifendreset", StringComparison.Ordinal);
        }

        private static bool IsDriverOnlyCommand(string commandName)
        {
            return string.Equals(commandName, "tag", StringComparison.Ordinal);
        }

        /// <summary>
        /// Reparses every asset from scratch. When two assets map to the same id, the one earlier
        /// in the array wins and later ones are not registered.
        /// </summary>
        private void RebuildFileTable()
        {
            _fileById.Clear();

            if (_scriptFiles == null)
            {
                ModernDebugTrace.Warning("Flow", "script file array is null. runtime driver has no scripts.", this);
                return;
            }

            for (int i = 0; i < _scriptFiles.Length; i++)
            {
                TextAsset textAsset = _scriptFiles[i];
                if (textAsset == null)
                {
                    continue;
                }

                ScriptFile file = ScriptFile.FromTextAsset(textAsset);
                if (!_fileById.ContainsKey(file.FileId))
                {
                    _fileById.Add(file.FileId, file);
                    ModernDebugTrace.Log("Flow", $"script file registered. file={file.FileId}, lineCount={file.Lines.Count}", this);
                }
            }
        }

        /// <summary>
        /// Falls back to whichever file the table enumerates first when the start id is blank or
        /// unknown. Returns false only when the table is empty.
        /// </summary>
        private bool TryResolveStartFile(out ScriptFile file)
        {
            if (!string.IsNullOrWhiteSpace(_startFileId) && TryGetFile(_startFileId, out file))
            {
                return true;
            }

            foreach (ScriptFile candidate in _fileById.Values)
            {
                file = candidate;
                return true;
            }

            file = null;
            return false;
        }

        private bool TryGetFile(string fileId, out ScriptFile file)
        {
            string normalized = NormalizeFileId(fileId);
            if (!string.IsNullOrEmpty(normalized) && _fileById.TryGetValue(normalized, out file))
            {
                return true;
            }

            file = null;
            return false;
        }

        private static List<string> BuildModernCommandWords(string commandName, IReadOnlyList<string> arguments)
        {
            List<string> words = new List<string> { commandName };
            if (arguments == null)
            {
                return words;
            }

            for (int i = 0; i < arguments.Count; i++)
            {
                words.Add(arguments[i]);
            }

            return words;
        }

        private static string NormalizeCommandName(string commandName)
        {
            return string.IsNullOrWhiteSpace(commandName)
                ? string.Empty
                : commandName.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Trims the id and drops a trailing .csv in any case, so " Ch01.CSV " becomes "Ch01". A
        /// blank id returns empty.
        /// </summary>
        private static string NormalizeFileId(string fileId)
        {
            if (string.IsNullOrWhiteSpace(fileId))
            {
                return string.Empty;
            }

            string normalized = fileId.Trim();
            if (normalized.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring(0, normalized.Length - 4);
            }

            return normalized;
        }

        private readonly partial struct ParsedScriptLine
        {
            /// <summary>
            /// Each row takes one shape: empty, a command with a name and non-empty arguments, or
            /// text with a speaker and body. Unused text fields are empty, and Arguments is null
            /// except on command rows.
            /// </summary>
            public bool IsEmpty { get; }
            public bool IsCommand { get; }
            public string CommandName { get; }
            public IReadOnlyList<string> Arguments { get; }
            public string SpeakerName { get; }
            public string BodyText { get; }

            private ParsedScriptLine(bool isEmpty, bool isCommand, string commandName, IReadOnlyList<string> arguments, string speakerName, string bodyText)
            {
                IsEmpty = isEmpty;
                IsCommand = isCommand;
                CommandName = commandName;
                Arguments = arguments;
                SpeakerName = speakerName;
                BodyText = bodyText;
            }

            /// <summary>
            /// Column 0 is the row type, and column 1 is not read. A com, pre or net row with at
            /// least three columns is a command named by column 2, with arguments from column 3 on.
            /// Every other row is text, with the speaker in column 2 and the body in column 3. So
            /// com,,tagjump,route_a gives command tagjump with argument route_a, while com,x
            /// becomes a text row with an empty body.
            /// </summary>
            public static ParsedScriptLine Parse(string rawLine)
            {
                IReadOnlyList<string> words = SplitCsv(rawLine ?? string.Empty);
                if (words.Count == 0 || IsAllEmpty(words))
                {
                    return new ParsedScriptLine(
                        isEmpty: true,
                        isCommand: false,
                        commandName: string.Empty,
                        arguments: null,
                        speakerName: string.Empty,
                        bodyText: string.Empty);
                }

                if (words.Count > 2 && IsCommandRowType(words[0]))
                {
                    string commandName = words[2];
                    List<string> arguments = new List<string>();
                    // Empty cells are dropped, so arguments shift left: com,,changefile,,b yields
                    // the single argument b.
                    for (int i = 3; i < words.Count; i++)
                    {
                        if (!string.IsNullOrEmpty(words[i]))
                        {
                            arguments.Add(words[i]);
                        }
                    }

                    return new ParsedScriptLine(
                        isEmpty: false,
                        isCommand: true,
                        commandName: commandName,
                        arguments: arguments,
                        speakerName: string.Empty,
                        bodyText: string.Empty);
                }

                string speakerName = words.Count > 2 ? words[2] : string.Empty;
                string bodyText = words.Count > 3 ? words[3] : string.Empty;
                return new ParsedScriptLine(
                    isEmpty: false,
                    isCommand: false,
                    commandName: string.Empty,
                    arguments: null,
                    speakerName: speakerName,
                    bodyText: bodyText);
            }

            private static bool IsAllEmpty(IReadOnlyList<string> words)
            {
                for (int i = 0; i < words.Count; i++)
                {
                    if (!string.IsNullOrWhiteSpace(words[i]))
                    {
                        return false;
                    }
                }

                return true;
            }

            private static bool IsCommandRowType(string rowType)
            {
                return string.Equals(rowType, "com", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(rowType, "pre", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(rowType, "net", StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Splits on commas outside quotes. Quote marks toggle quoting and are not kept, and a
            /// doubled quote inside quotes yields one literal quote, so a,"b,c","d""e" gives a, b,c
            /// and d"e.
            /// </summary>
            private static IReadOnlyList<string> SplitCsv(string line)
            {
                List<string> words = new List<string>();
                if (line == null)
                {
                    return words;
                }

                StringBuilder builder = new StringBuilder();
                bool inQuotes = false;

                for (int i = 0; i < line.Length; i++)
                {
                    char c = line[i];
                    if (c == '"')
                    {
                        if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                        {
                            builder.Append('"');
                            i++;
                        }
                        else
                        {
                            inQuotes = !inQuotes;
                        }

                        continue;
                    }

                    if (c == ',' && !inQuotes)
                    {
                        words.Add(builder.ToString());
                        builder.Length = 0;
                        continue;
                    }

                    builder.Append(c);
                }

                // The last field is always added, even when empty, so an empty line gives one
                // empty word and a line ending in a comma gets an empty final word.
                words.Add(builder.ToString());
                return words;
            }
        }

        /// <summary>
        /// One parsed asset: its normalized id and one parsed row per source line, in order, so row
        /// indices match line positions counted from 0.
        /// </summary>
        private sealed class ScriptFile
        {
            private ScriptFile(string fileId, List<ParsedScriptLine> lines)
            {
                FileId = fileId;
                Lines = lines;
            }

            public string FileId { get; }
            public List<ParsedScriptLine> Lines { get; }

            public static ScriptFile FromTextAsset(TextAsset textAsset)
            {
                List<ParsedScriptLine> lines = new List<ParsedScriptLine>();
                // CRLF and lone CR become LF before splitting, so any line-ending style gives the
                // same rows. A trailing newline adds a final row that Parse marks empty.
                string[] rawLines = (textAsset.text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                for (int i = 0; i < rawLines.Length; i++)
                {
                    lines.Add(ParsedScriptLine.Parse(rawLines[i]));
                }

                return new ScriptFile(NormalizeFileId(textAsset.name), lines);
            }
        }
    }
}
