/*
 * Holds one process-wide copy of the game session's live state and moves it between the running
 * game, save snapshots and per-subsystem state objects. CaptureSaveSnapshot and CreateSaveSnapshot
 * build a CurrentSaveSnapshot from the fields. ApplyLoadedSnapshot and the ResetFor methods write
 * the fields back or clear them. The Create…Request and Apply…State pairs hand subsets of the
 * fields to other subsystems and take their results back. Read-line tracking keeps a full set plus
 * a cached window of lines near the current position, so lookups search a small set. Most
 * collections are shared by reference rather than copied.
 */
using System;
using System.Collections.Generic;

namespace NovelGame
{
    /// <summary>
    /// ゲームランタイムの「現在の公式状態」を集中管理するストア。
    ///
    /// 公式セーブ状態、チャプタ、BGM、SE、レイヤー状態、ユーザースクリプト状態、
    /// 画像情報、キャラクターデータ、スキップ既読情報もここで管理する。
    /// Owner: lineNumber, logTextList, saveImageInfo, variables, textIndentNum, currentIndentNum, charaList,
    /// dictList, fileCharacterEntries, fileItemEntries, fileInfoEntries, fileDictEntries, choiceFlag,
    /// telepathyFlag, persistentReadLines, lineNumberStack, characterData, chapterName, bgmState, defaultTalkSE,
    /// distortionLayerStates, progressBarActiveState, progressNumValue.
    /// </summary>
    public sealed class CurrentSessionStore
    {
        /// <summary>
        /// Eagerly created singleton; the private constructor means Instance is the only way to
        /// reach the store.
        /// </summary>
        private static readonly CurrentSessionStore _instance = new CurrentSessionStore();
        public static CurrentSessionStore Instance => _instance;

        /// <summary>
        /// Current script line; SetPersistentReadLines centres the read cache on this value, so it
        /// must be set before read lines are loaded.
        /// </summary>
        private int _lineNumber;
        private List<LogText> _logTextList = new List<LogText>();
        private List<ImageInfo> _saveImageInfo = new List<ImageInfo>();
        private List<CharacterInfo.CharacterData> _characterData = new List<CharacterInfo.CharacterData>();
        private Dictionary<string, VariableEntry> _variables = new Dictionary<string, VariableEntry>();
        private int _textIndentNum;
        private int _currentIndentNum;
        private List<string> _charaList = new List<string>();
        private List<string> _dictList = new List<string>();
        private List<UserScriptManager.FileCharacterEntry> _fileCharacterEntries = new List<UserScriptManager.FileCharacterEntry>();
        private List<UserScriptManager.FileDictionaryEntry> _fileItemEntries = new List<UserScriptManager.FileDictionaryEntry>();
        private List<UserScriptManager.FileDictionaryEntry> _fileInfoEntries = new List<UserScriptManager.FileDictionaryEntry>();
        private List<UserScriptManager.FileDictionaryEntry> _fileDictEntries = new List<UserScriptManager.FileDictionaryEntry>();
        private bool _choiceFlag;
        private bool _telepathyFlag;
        private string _chapterName = "";
        /// <summary>
        /// Saved return lines; the store only swaps this stack and never pushes or pops it itself.
        /// </summary>
        private Stack<int> _lineNumberStack = new Stack<int>();
        /// <summary>
        /// Every line ever marked read; this set is what gets saved and restored.
        /// </summary>
        private HashSet<int> _persistentReadLines = new HashSet<int>();
        /// <summary>
        /// Subset of _persistentReadLines that falls inside [_readCacheStartLine,
        /// _readCacheEndLine]; AddReadLine and RebuildReadCacheAroundLine keep it equal to that
        /// intersection.
        /// </summary>
        private HashSet<int> _cachedReadLines = new HashSet<int>();
        private int _readCacheStartLine;
        /// <summary>
        /// Starting at -1 with a start of 0 makes the window empty, so the first IsReadLine call
        /// always rebuilds the cache.
        /// </summary>
        private int _readCacheEndLine = -1;
        private BGMStateData _bgmState = new BGMStateData();
        /// <summary>
        /// Default talk sound name; the same literal is repeated in both reset methods and
        /// SetDefaultTalkSE, so all four must change together.
        /// </summary>
        private string _defaultTalkSE = "A_Char_springin";
        /// <summary>
        /// Layer names compare case-insensitively; every method that replaces this dictionary
        /// recreates it with the same comparer so lookups stay consistent.
        /// </summary>
        private Dictionary<string, bool> _distortionLayerStates =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // プログレスバー状態もセーブスナップショットに保持する。
        private bool _progressBarActiveState;
        private int _progressNumValue;

        private CurrentSessionStore()
        {
        }

        public int LineNumber => _lineNumber;

        /// <summary>
        /// Like the other list getters, this returns the live list, so callers that modify it
        /// change the store directly.
        /// </summary>
        public List<LogText> LogTextList => _logTextList;

        public List<ImageInfo> SaveImageInfo => _saveImageInfo;

        public List<CharacterInfo.CharacterData> CharacterData => _characterData;

        public Dictionary<string, VariableEntry> Variables => _variables;

        public int TextIndentNum => _textIndentNum;

        public int CurrentIndentNum => _currentIndentNum;

        public List<string> CharaList => _charaList;

        public List<string> DictList => _dictList;

        public List<UserScriptManager.FileCharacterEntry> FileCharacterEntries => _fileCharacterEntries;

        public List<UserScriptManager.FileDictionaryEntry> FileItemEntries => _fileItemEntries;

        public List<UserScriptManager.FileDictionaryEntry> FileInfoEntries => _fileInfoEntries;

        public List<UserScriptManager.FileDictionaryEntry> FileDictEntries => _fileDictEntries;

        public bool ChoiceFlag => _choiceFlag;

        public bool TelepathyFlag => _telepathyFlag;

        public string ChapterName => _chapterName;

        public Stack<int> LineNumberStack => _lineNumberStack;

        /// <summary>
        /// Builds a new list from the read set on every access, so changing the result does not
        /// affect the store, and the order follows the hash set.
        /// </summary>
        public List<int> ReadList => GetPersistentReadLinesSnapshot();

        public BGMStateData BGMState => _bgmState;

        public string DefaultTalkSE => _defaultTalkSE;

        public Dictionary<string, bool> DistortionLayerStates => _distortionLayerStates;

        public bool ProgressBarActiveState => _progressBarActiveState;

        public int ProgressNumValue => _progressNumValue;

        /// <summary>
        /// Adopts the caller's current values, then snapshots them together with fields the caller
        /// does not supply (file entries, talk sound, distortion layers, progress bar), which come
        /// from what the store already holds.
        /// </summary>
        public CurrentSaveSnapshot CaptureSaveSnapshot(
            int lineNumber,
            List<LogText> logTextList,
            List<ImageInfo> saveImageInfo,
            Dictionary<string, VariableEntry> variables,
            int textIndentNum,
            int currentIndentNum,
            List<string> charaList,
            List<string> dictList,
            bool choiceFlag,
            bool telepathyFlag,
            List<int> readList,
            Stack<int> lineNumberStack,
            List<CharacterInfo.CharacterData> characterData,
            string chapterName,
            Dictionary<string, object> bgmState)
        {
            SetLineNumber(lineNumber);
            SetLogTextList(logTextList);
            SetSaveImageInfo(saveImageInfo);
            SetVariables(variables);
            SetIndents(textIndentNum, currentIndentNum);
            SetCharacterLists(charaList, dictList);
            SetChoiceFlag(choiceFlag);
            SetTelepathyFlag(telepathyFlag);
            // Runs after SetLineNumber, so the read cache is rebuilt around the new line rather
            // than the old one.
            SetPersistentReadLines(readList);
            SetLineNumberStack(lineNumberStack);
            SetCharacterData(characterData);
            SetChapterName(chapterName);
            // Takes the old dictionary form of the BGM state and converts it through
            // BGMStateData.FromLegacyDictionary.
            SetBGMState(bgmState);

            return CreateSaveSnapshot();
        }

        /// <summary>
        /// Restores every field from a loaded snapshot; a null snapshot is treated as starting a
        /// new game.
        /// </summary>
        public void ApplyLoadedSnapshot(CurrentSaveSnapshot snapshot)
        {
            if (snapshot == null)
            {
                ResetForNewGame();
                return;
            }

            SetLineNumber(snapshot.LineNumber);
            SetLogTextList(snapshot.LogTextList);
            SetSaveImageInfo(snapshot.SaveImageInfo);
            SetVariables(snapshot.Variables);
            SetIndents(snapshot.TextIndentNum, snapshot.CurrentIndentNum);
            SetCharacterLists(snapshot.CharaList, snapshot.DictList);
            // Prefers the newer definition entries and otherwise converts legacy character data;
            // see BuildLoadedFileCharacterEntries.
            SetFileCharacterEntries(BuildLoadedFileCharacterEntries(snapshot));
            SetFileDictionaryEntries(snapshot.FileItemEntries, snapshot.FileInfoEntries, snapshot.FileDictEntries);
            SetChoiceFlag(snapshot.ChoiceFlag);
            SetTelepathyFlag(snapshot.TelepathyFlag);
            // Must stay after SetLineNumber, because the cache window is centred on _lineNumber.
            SetPersistentReadLines(snapshot.PersistentReadLines);
            SetLineNumberStack(snapshot.LineNumberStack);
            SetCharacterData(RemoveLegacyFileCharacters(snapshot.CharacterData));
            SetChapterName(snapshot.ChapterName);
            SetBGMState(snapshot.BGMState);
            SetDefaultTalkSE(snapshot.DefaultTalkSE);
            SetDistortionLayerStates(snapshot.DistortionLayerStates);
            SetProgressBarState(snapshot.ProgressBarActiveState, snapshot.ProgressNumValue);
        }

        /// <summary>
        /// Puts every field back to its initial value, including read state, chapter, BGM, call
        /// stack and progress bar.
        /// </summary>
        public void ResetForNewGame()
        {
            _lineNumber = 0;
            _logTextList = new List<LogText>();
            _saveImageInfo = new List<ImageInfo>();
            _variables = new Dictionary<string, VariableEntry>();
            _charaList = new List<string>();
            _dictList = new List<string>();
            _fileCharacterEntries = new List<UserScriptManager.FileCharacterEntry>();
            _fileItemEntries = new List<UserScriptManager.FileDictionaryEntry>();
            _fileInfoEntries = new List<UserScriptManager.FileDictionaryEntry>();
            _fileDictEntries = new List<UserScriptManager.FileDictionaryEntry>();
            _choiceFlag = false;
            _telepathyFlag = false;
            ClearReadState();
            _textIndentNum = 0;
            _currentIndentNum = 0;
            _characterData = new List<CharacterInfo.CharacterData>();
            _chapterName = "";
            _lineNumberStack = new Stack<int>();
            _bgmState = new BGMStateData();
            _defaultTalkSE = "A_Char_springin";
            _distortionLayerStates =
                new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            _progressBarActiveState = false;
            _progressNumValue = 0;
        }

        /// <summary>
        /// 旧ロード処理が新規開始行へ進む前に行っていたステート初期化。
        /// </summary>
        public void ResetLegacyNewGameLoadState()
        {
            _lineNumber = 0;
            _logTextList = new List<LogText>();
            _saveImageInfo = new List<ImageInfo>();
            _variables = new Dictionary<string, VariableEntry>();
            _charaList = new List<string>();
            _dictList = new List<string>();
            _fileCharacterEntries = new List<UserScriptManager.FileCharacterEntry>();
            _fileItemEntries = new List<UserScriptManager.FileDictionaryEntry>();
            _fileInfoEntries = new List<UserScriptManager.FileDictionaryEntry>();
            _fileDictEntries = new List<UserScriptManager.FileDictionaryEntry>();
            _choiceFlag = false;
            ClearReadState();
            _textIndentNum = 0;
            _currentIndentNum = 0;
            _telepathyFlag = false;
            _defaultTalkSE = "A_Char_springin";
            _distortionLayerStates =
                new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        }

        public void SetLineNumber(int lineNumber)
        {
            _lineNumber = lineNumber;
        }

        public void SetLogTextList(List<LogText> logTextList)
        {
            // Like the other list and dictionary setters, this keeps the caller's instance rather
            // than a copy and replaces null with an empty collection, so getters never return
            // null.
            _logTextList = logTextList ?? new List<LogText>();
        }

        public void SetVariables(Dictionary<string, VariableEntry> variables)
        {
            _variables = variables ?? new Dictionary<string, VariableEntry>();
        }

        public void SetIndents(int textIndentNum, int currentIndentNum)
        {
            _textIndentNum = textIndentNum;
            _currentIndentNum = currentIndentNum;
        }

        public void SetCharacterLists(List<string> charaList, List<string> dictList)
        {
            _charaList = charaList ?? new List<string>();
            _dictList = dictList ?? new List<string>();
        }

        public void SetFileDictionaryEntries(
            List<UserScriptManager.FileDictionaryEntry> fileItemEntries,
            List<UserScriptManager.FileDictionaryEntry> fileInfoEntries,
            List<UserScriptManager.FileDictionaryEntry> fileDictEntries)
        {
            _fileItemEntries = fileItemEntries ?? new List<UserScriptManager.FileDictionaryEntry>();
            _fileInfoEntries = fileInfoEntries ?? new List<UserScriptManager.FileDictionaryEntry>();
            _fileDictEntries = fileDictEntries ?? new List<UserScriptManager.FileDictionaryEntry>();
        }

        public void SetFileCharacterEntries(List<UserScriptManager.FileCharacterEntry> entries)
        {
            _fileCharacterEntries = entries ?? new List<UserScriptManager.FileCharacterEntry>();
        }

        public void SetChoiceFlag(bool choiceFlag)
        {
            _choiceFlag = choiceFlag;
        }

        public void SetTelepathyFlag(bool telepathyFlag)
        {
            _telepathyFlag = telepathyFlag;
        }

        public void SetChapterName(string chapterName)
        {
            // Null becomes an empty string, so ChapterName is never null.
            _chapterName = chapterName ?? "";
        }

        /// <summary>
        /// Older name kept for callers; it behaves exactly like SetPersistentReadLines.
        /// </summary>
        public void SetReadList(List<int> readList)
        {
            SetPersistentReadLines(readList);
        }

        /// <summary>
        /// Rebuilds the read set from a list, so duplicates collapse into one entry and a null list
        /// clears it; the cache is then refilled around the current line.
        /// </summary>
        public void SetPersistentReadLines(List<int> readLines)
        {
            _persistentReadLines = new HashSet<int>();
            if (readLines != null)
            {
                foreach (int lineNumber in readLines)
                {
                    _persistentReadLines.Add(lineNumber);
                }
            }

            RebuildReadCacheAroundLine(_lineNumber);
        }

        public List<int> GetPersistentReadLinesSnapshot()
        {
            return new List<int>(_persistentReadLines);
        }

        public void RebuildReadCacheAroundLine(int centerLineNumber)
        {
            const int cachePastLineCount = GameConstants.Save.READ_CACHE_BEFORE_LINES;
            const int cacheFutureLineCount = GameConstants.Save.READ_CACHE_AFTER_LINES;

            _readCacheStartLine = Math.Max(0, centerLineNumber - cachePastLineCount);
            _readCacheEndLine = centerLineNumber + cacheFutureLineCount;

            _cachedReadLines.Clear();
            foreach (int lineNumber in _persistentReadLines)
            {
                if (lineNumber >= _readCacheStartLine &&
                    lineNumber <= _readCacheEndLine)
                {
                    _cachedReadLines.Add(lineNumber);
                }
            }
        }

        /// <summary>
        /// Returns read tracking to its initial empty state, with an empty window (0 to -1) so that
        /// the next IsReadLine rebuilds the cache.
        /// </summary>
        private void ClearReadState()
        {
            _persistentReadLines = new HashSet<int>();
            _cachedReadLines = new HashSet<int>();
            _readCacheStartLine = 0;
            _readCacheEndLine = -1;
        }

        public void SetLineNumberStack(Stack<int> lineNumberStack)
        {
            _lineNumberStack = lineNumberStack ?? new Stack<int>();
        }

        public void SetCharacterData(List<CharacterInfo.CharacterData> characterData)
        {
            _characterData = characterData ?? new List<CharacterInfo.CharacterData>();
        }

        /// <summary>
        /// Converts the file-character part of a loaded snapshot into FileCharacterEntry objects. A
        /// non-null FileCharacterDefinitionEntries list is returned as it is. Otherwise legacy
        /// CharacterData entries are mapped field by field, but only when HasFileCharacterEntries
        /// is set; null entries are skipped.
        /// </summary>
        private List<UserScriptManager.FileCharacterEntry> BuildLoadedFileCharacterEntries(CurrentSaveSnapshot snapshot)
        {
            if (snapshot.FileCharacterDefinitionEntries != null)
            {
                return snapshot.FileCharacterDefinitionEntries;
            }

            var entries = new List<UserScriptManager.FileCharacterEntry>();
            if (!snapshot.HasFileCharacterEntries || snapshot.FileCharacterEntries == null)
            {
                return entries;
            }

            foreach (CharacterInfo.CharacterData character in snapshot.FileCharacterEntries)
            {
                if (character == null)
                {
                    continue;
                }

                entries.Add(new UserScriptManager.FileCharacterEntry
                {
                    Order = character.FileCharacterOrder,
                    UpdateNumber = character.FileCharacterUpdateNumber,
                    Narrator = character.FileCharacterNarrator,
                    VariableName = string.IsNullOrEmpty(character.FileCharacterVariableName)
                        ? character.DisplayName
                        : character.FileCharacterVariableName,
                    SpriteName = character.SpriteName,
                    FullName = character.FullName,
                    Ruby = character.HiraganaName,
                    Sentence = character.Description
                });
            }

            return entries;
        }

        /// <summary>
        /// Removes entries flagged IsFileCharacterDefinition from the list it is given, in place
        /// rather than from a copy, and returns that same list; null entries are kept.
        /// </summary>
        private List<CharacterInfo.CharacterData> RemoveLegacyFileCharacters(List<CharacterInfo.CharacterData> source)
        {
            List<CharacterInfo.CharacterData> characters = source ?? new List<CharacterInfo.CharacterData>();
            characters.RemoveAll(character => character != null && character.IsFileCharacterDefinition);
            return characters;
        }

        public void SetBGMState(BGMStateData bgmState)
        {
            // Stores a clone, so later changes to the caller's object do not reach the store; null
            // becomes a default state with no BGM.
            _bgmState = bgmState?.Clone() ?? new BGMStateData();
        }

        public void SetBGMState(Dictionary<string, object> bgmState)
        {
            // Old dictionary format; missing keys or keys that fail to convert leave defaults (see
            // FromLegacyDictionary).
            _bgmState = BGMStateData.FromLegacyDictionary(bgmState);
        }

        public void SetDefaultTalkSE(string seName)
        {
            // Blank or null names fall back to the default sound; other names are trimmed, so "
            // abc " is stored as "abc".
            _defaultTalkSE = string.IsNullOrWhiteSpace(seName) ? "A_Char_springin" : seName.Trim();
        }

        /// <summary>
        /// Trims the layer name and ignores names that are empty after trimming. Because keys
        /// compare case-insensitively, "Fog" and "fog" update the same entry.
        /// </summary>
        public void SetDistortionLayerState(string layerName, bool enabled)
        {
            string normalizedLayerName = (layerName ?? string.Empty).Trim();
            if (normalizedLayerName.Length == 0)
            {
                return;
            }

            _distortionLayerStates[normalizedLayerName] = enabled;
        }

        /// <summary>
        /// Always starts from a new empty dictionary, so layers missing from the input are dropped.
        /// Entries go through SetDistortionLayerState, so blank names are skipped and names that
        /// differ only in case or padding end up as one entry holding the value set last.
        /// </summary>
        public void SetDistortionLayerStates(Dictionary<string, bool> states)
        {
            _distortionLayerStates =
                new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            if (states == null)
            {
                return;
            }

            foreach (KeyValuePair<string, bool> state in states)
            {
                SetDistortionLayerState(state.Key, state.Value);
            }
        }

        public void SetProgressBarState(bool active, int value)
        {
            _progressBarActiveState = active;
            _progressNumValue = value;
        }

        public void SetSaveImageInfo(List<ImageInfo> saveImageInfo)
        {
            _saveImageInfo = saveImageInfo ?? new List<ImageInfo>();
        }

        /// <summary>
        /// Hands script-related state to the user-script side; lists and the stack are shared by
        /// reference, while the BGM state is cloned so changes to the request do not reach the
        /// store.
        /// </summary>
        public UserScriptStateRequest CreateUserScriptStateRequest()
        {
            return new UserScriptStateRequest
            {
                LineNumber = _lineNumber,
                TextIndentNum = _textIndentNum,
                CurrentIndentNum = _currentIndentNum,
                CharaList = _charaList,
                DictList = _dictList,
                FileCharacterEntries = _fileCharacterEntries,
                FileItemEntries = _fileItemEntries,
                FileInfoEntries = _fileInfoEntries,
                FileDictEntries = _fileDictEntries,
                ChoiceFlag = _choiceFlag,
                LineNumberStack = _lineNumberStack,
                ProgressBarActiveState = _progressBarActiveState,
                ProgressNumValue = _progressNumValue,
                BGMState = _bgmState?.Clone(),
                DefaultTalkSE = _defaultTalkSE
            };
        }

        /// <summary>
        /// Takes back the script-side result; null is ignored. Progress bar values travel in the
        /// request but UserScriptState has no such fields, so they are left unchanged. A blank
        /// DefaultTalkSE keeps the current sound rather than resetting it.
        /// </summary>
        public void ApplyUserScriptState(UserScriptState state)
        {
            if (state == null)
            {
                return;
            }

            SetLineNumber(state.LineNumber);
            SetIndents(state.TextIndentNum, state.CurrentIndentNum);
            SetCharacterLists(state.CharaList, state.DictList);
            SetFileCharacterEntries(state.FileCharacterEntries);
            SetFileDictionaryEntries(state.FileItemEntries, state.FileInfoEntries, state.FileDictEntries);
            SetChoiceFlag(state.ChoiceFlag);
            SetLineNumberStack(state.LineNumberStack);
            // A null BGMState here resets playback state to the defaults (see SetBGMState).
            SetBGMState(state.BGMState);

            if (!string.IsNullOrWhiteSpace(state.DefaultTalkSE))
            {
                SetDefaultTalkSE(state.DefaultTalkSE);
            }
        }

        public VariablesStateRequest CreateVariablesStateRequest()
        {
            return new VariablesStateRequest
            {
                Variables = _variables
            };
        }

        public void ApplyVariablesState(VariablesState state)
        {
            if (state == null)
            {
                return;
            }

            SetVariables(state.Variables);
        }

        public MainTextStateRequest CreateMainTextStateRequest()
        {
            return new MainTextStateRequest
            {
                LineNumber = _lineNumber,
                LogTextList = _logTextList,
                TelepathyFlag = _telepathyFlag
            };
        }

        /// <summary>
        /// Only the log and telepathy flag come back; the line number in the request is not written
        /// back by this path.
        /// </summary>
        public void ApplyMainTextState(MainTextState state)
        {
            if (state == null)
            {
                return;
            }

            SetLogTextList(state.LogTextList);
            SetTelepathyFlag(state.TelepathyFlag);
        }

        public ImageStateRequest CreateImageStateRequest()
        {
            return new ImageStateRequest
            {
                SaveImageInfo = _saveImageInfo
            };
        }

        public void ApplyImageState(ImageState state)
        {
            if (state == null)
            {
                return;
            }

            SetSaveImageInfo(state.SaveImageInfo);
        }

        public CharacterStateRequest CreateCharacterStateRequest()
        {
            return new CharacterStateRequest
            {
                CharacterData = _characterData
            };
        }

        public void ApplyCharacterState(CharacterState state)
        {
            if (state == null)
            {
                return;
            }

            SetCharacterData(state.CharacterData);
        }

        // 既読行を恒久保存と直近キャッシュの両方へ追加する。
        public void AddReadLine(int lineNumber)
        {
            if (_persistentReadLines.Add(lineNumber) &&
                lineNumber >= _readCacheStartLine &&
                lineNumber <= _readCacheEndLine)
            {
                _cachedReadLines.Add(lineNumber);
            }
        }

        // キャッシュ範囲外へ飛んだ場合だけ恒久保存から直近範囲を再構築する。
        public bool IsReadLine(int lineNumber)
        {
            if (lineNumber < _readCacheStartLine ||
                lineNumber > _readCacheEndLine)
            {
                RebuildReadCacheAroundLine(lineNumber);
            }

            return _cachedReadLines.Contains(lineNumber);
        }

        /// <summary>
        /// Inserts or replaces by image name. An entry whose name matches ignoring case is
        /// overwritten in place, keeping its position in the list; otherwise the new entry is
        /// appended. Null input or an empty name is ignored.
        /// </summary>
        public void UpdateSaveImageInfo(ImageInfo newImageInfo)
        {
            if (newImageInfo == null || string.IsNullOrEmpty(newImageInfo.imageName))
            {
                return;
            }

            int index = GetImageInfoExistingIndex(newImageInfo.imageName);
            if (index >= 0)
            {
                _saveImageInfo[index] = newImageInfo;
            }
            else
            {
                _saveImageInfo.Add(newImageInfo);
            }
        }

        /// <summary>
        /// Returns the index of the first entry whose name matches ignoring case, or -1; null
        /// entries in the list are skipped.
        /// </summary>
        public int GetImageInfoExistingIndex(string imageName)
        {
            return _saveImageInfo.FindIndex(info =>
                info != null &&
                string.Equals(info.imageName, imageName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Removes only the first matching entry; an unknown name does nothing.
        /// </summary>
        public void RemoveSaveImageInfo(string imageName)
        {
            int index = GetImageInfoExistingIndex(imageName);
            if (index >= 0)
            {
                _saveImageInfo.RemoveAt(index);
            }
        }

        /// <summary>
        /// Builds a new ImageInfo from the existing entry, taking position, colour code and
        /// visibility from the action and keeping every other field; unknown image names are
        /// ignored.
        /// </summary>
        public void ReplaceSaveImagePosition(ActionImageInfo actionImageInfo)
        {
            int index = GetImageInfoExistingIndex(actionImageInfo.ImageName);
            if (index < 0)
            {
                return;
            }

            ImageInfo current = _saveImageInfo[index];
            _saveImageInfo[index] = new ImageInfo(
                current.imageName,
                current.spriteName,
                current.parentObjectName,
                current.layerOrder,
                actionImageInfo.X,
                actionImageInfo.Y,
                current.scale_percent,
                actionImageInfo.ColorCode,
                current.lockColor,
                actionImageInfo.Visibled,
                current.preserveAspect,
                current.backgroundSpriteName);
        }

        /// <summary>
        /// Most collections are shared with the store by reference, so later changes to the store
        /// are visible in the snapshot. Read lines, BGM state and distortion layers are copied. The
        /// legacy FileCharacterEntries and HasFileCharacterEntries fields are not set, so loading
        /// this snapshot takes the first branch of BuildLoadedFileCharacterEntries.
        /// </summary>
        public CurrentSaveSnapshot CreateSaveSnapshot()
        {
            return new CurrentSaveSnapshot
            {
                LineNumber = _lineNumber,
                LogTextList = _logTextList,
                SaveImageInfo = _saveImageInfo,
                Variables = _variables,
                TextIndentNum = _textIndentNum,
                CurrentIndentNum = _currentIndentNum,
                CharaList = _charaList,
                DictList = _dictList,
                FileCharacterDefinitionEntries = _fileCharacterEntries,
                CharacterData = RemoveLegacyFileCharacters(_characterData),
                FileItemEntries = _fileItemEntries,
                FileInfoEntries = _fileInfoEntries,
                FileDictEntries = _fileDictEntries,
                ChoiceFlag = _choiceFlag,
                TelepathyFlag = _telepathyFlag,
                PersistentReadLines = GetPersistentReadLinesSnapshot(),
                LineNumberStack = _lineNumberStack,
                ChapterName = _chapterName,
                BGMState = _bgmState?.Clone(),
                DefaultTalkSE = _defaultTalkSE,
                DistortionLayerStates = new Dictionary<string, bool>(
                    _distortionLayerStates,
                    StringComparer.OrdinalIgnoreCase),
                ProgressBarActiveState = _progressBarActiveState,
                ProgressNumValue = _progressNumValue
            };
        }

        /// <summary>
        /// Playback position of the background music; Clone and the legacy conversion methods are
        /// how it crosses into snapshots and old save data.
        /// </summary>
        public sealed class BGMStateData
        {
            public string CurrentBGM = "";

            public bool IsPaused;

            public float PlaybackTime;

            /// <summary>
            /// Copies the three values and turns a null CurrentBGM into an empty string.
            /// </summary>
            public BGMStateData Clone()
            {
                return new BGMStateData
                {
                    CurrentBGM = CurrentBGM ?? "",
                    IsPaused = IsPaused,
                    PlaybackTime = PlaybackTime
                };
            }

            /// <summary>
            /// Uses the same three keys that FromLegacyDictionary reads, so a round trip keeps the
            /// values.
            /// </summary>
            public Dictionary<string, object> ToLegacyDictionary()
            {
                return new Dictionary<string, object>
                {
                    ["currentBGM"] = CurrentBGM ?? "",
                    ["isPaused"] = IsPaused,
                    ["playbackTime"] = PlaybackTime
                };
            }

            /// <summary>
            /// Each key is optional, and a missing key keeps the default. A value that Convert
            /// cannot turn into the target type falls back to false or 0, so {"isPaused": "yes"}
            /// gives IsPaused false. {"playbackTime": 12.5} gives 12.5f.
            /// </summary>
            public static BGMStateData FromLegacyDictionary(Dictionary<string, object> legacyState)
            {
                var state = new BGMStateData();
                if (legacyState == null)
                {
                    return state;
                }

                // A null value is treated like a missing key, so CurrentBGM stays an empty string.
                if (legacyState.TryGetValue("currentBGM", out object currentBGM) && currentBGM != null)
                {
                    state.CurrentBGM = currentBGM.ToString();
                }

                if (legacyState.TryGetValue("isPaused", out object isPaused))
                {
                    try
                    {
                        state.IsPaused = Convert.ToBoolean(isPaused);
                    }
                    catch (Exception)
                    {
                        state.IsPaused = false;
                    }
                }

                if (legacyState.TryGetValue("playbackTime", out object playbackTime))
                {
                    try
                    {
                        state.PlaybackTime = Convert.ToSingle(playbackTime);
                    }
                    catch (Exception)
                    {
                        state.PlaybackTime = 0f;
                    }
                }

                return state;
            }
        }

        /// <summary>
        /// State sent to the user-script side; it carries progress bar values that UserScriptState
        /// does not bring back.
        /// </summary>
        public sealed class UserScriptStateRequest
        {
            public int LineNumber;
            public int TextIndentNum;
            public int CurrentIndentNum;
            public List<string> CharaList;
            public List<string> DictList;
            public List<UserScriptManager.FileCharacterEntry> FileCharacterEntries;
            public List<UserScriptManager.FileDictionaryEntry> FileItemEntries;
            public List<UserScriptManager.FileDictionaryEntry> FileInfoEntries;
            public List<UserScriptManager.FileDictionaryEntry> FileDictEntries;
            public bool ChoiceFlag;
            public Stack<int> LineNumberStack;
            public bool ProgressBarActiveState;
            public int ProgressNumValue;
            public BGMStateData BGMState;
            public string DefaultTalkSE;
        }

        /// <summary>
        /// Result read back by ApplyUserScriptState; a null or blank DefaultTalkSE means the
        /// current talk sound is kept.
        /// </summary>
        public sealed class UserScriptState
        {
            public int LineNumber;
            public int TextIndentNum;
            public int CurrentIndentNum;
            public List<string> CharaList;
            public List<string> DictList;
            public List<UserScriptManager.FileCharacterEntry> FileCharacterEntries;
            public List<UserScriptManager.FileDictionaryEntry> FileItemEntries;
            public List<UserScriptManager.FileDictionaryEntry> FileInfoEntries;
            public List<UserScriptManager.FileDictionaryEntry> FileDictEntries;
            public bool ChoiceFlag;
            public Stack<int> LineNumberStack;
            public BGMStateData BGMState;
            public string DefaultTalkSE;
        }

        public sealed class VariablesStateRequest
        {
            public Dictionary<string, VariableEntry> Variables;
        }

        public sealed class VariablesState
        {
            public Dictionary<string, VariableEntry> Variables;
        }

        /// <summary>
        /// Includes LineNumber for the receiver's use; ApplyMainTextState does not write one back.
        /// </summary>
        public sealed class MainTextStateRequest
        {
            public int LineNumber;
            public List<LogText> LogTextList;
            public bool TelepathyFlag;
        }

        public sealed class MainTextState
        {
            public List<LogText> LogTextList;
            public bool TelepathyFlag;
        }

        public sealed class ImageStateRequest
        {
            public List<ImageInfo> SaveImageInfo;
        }

        public sealed class ImageState
        {
            public List<ImageInfo> SaveImageInfo;
        }

        public sealed class CharacterStateRequest
        {
            public List<CharacterInfo.CharacterData> CharacterData;
        }

        public sealed class CharacterState
        {
            public List<CharacterInfo.CharacterData> CharacterData;
        }
    }

    /// <summary>
    /// Plain settings object for an image; unless set, ColorCode starts as "white" and Num starts
    /// as 1.
    /// </summary>
    public class ImageSettings
    {
        public string Name { get; set; }

        public string SpriteName { get; set; }

        public string BackgroundSpriteName { get; set; }

        public string ParentName { get; set; }

        public int X { get; set; }

        public int Y { get; set; }

        public int Layer { get; set; }

        public int Scale { get; set; }

        public bool LockColor { get; set; }

        public bool Visibled { get; set; }

        public string Outfit { get; set; }

        public string Expression { get; set; }

        public float Time { get; set; }

        public bool NextFlag { get; set; }

        public string SEName { get; set; }

        public bool PreserveAspect { get; set; }

        public float Angle { get; set; }

        public string ColorCode { get; set; } = "white";

        public int Num { get; set; } = 1;
    }

    /// <summary>
    /// Serialisable form of the whole session. FileCharacterDefinitionEntries holds the current
    /// form of file characters. FileCharacterEntries together with HasFileCharacterEntries holds
    /// the legacy form, and it is read only when the current form is null.
    /// </summary>
    public sealed class CurrentSaveSnapshot
    {
        public int LineNumber;
        public List<LogText> LogTextList;
        public List<ImageInfo> SaveImageInfo;
        public Dictionary<string, VariableEntry> Variables;
        public int TextIndentNum;
        public int CurrentIndentNum;
        public List<string> CharaList;
        public List<string> DictList;
        public List<UserScriptManager.FileCharacterEntry> FileCharacterDefinitionEntries;
        public List<CharacterInfo.CharacterData> FileCharacterEntries;
        /// <summary>
        /// Must be true for the legacy FileCharacterEntries list to be converted on load; otherwise
        /// that list is ignored.
        /// </summary>
        public bool HasFileCharacterEntries;
        public List<UserScriptManager.FileDictionaryEntry> FileItemEntries;
        public List<UserScriptManager.FileDictionaryEntry> FileInfoEntries;
        public List<UserScriptManager.FileDictionaryEntry> FileDictEntries;
        public bool ChoiceFlag;
        public bool TelepathyFlag;
        public List<int> PersistentReadLines;
        public Stack<int> LineNumberStack;
        public List<CharacterInfo.CharacterData> CharacterData;
        public string ChapterName;
        public CurrentSessionStore.BGMStateData BGMState;
        public string DefaultTalkSE;
        public Dictionary<string, bool> DistortionLayerStates;
        public bool ProgressBarActiveState;
        public int ProgressNumValue;
    }
}
