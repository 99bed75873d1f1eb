/*
 * Keeps save data, option values and checkpoints on disk through ES3, and moves them into and out
 * of the session and option store singletons. One instance is kept across scene loads. At Awake it
 * loads options, the save-slot table and the global read list from saveFileStorage.es3, writing
 * defaults when none are stored. A saved game writes one snapshot of CurrentSessionStore to its
 * own file under fixed keys, while checkpoints share a separate file under prefixed keys. Loads
 * apply a snapshot to the session store, set pending flags and ask SceneFlow for the main scene;
 * the flags stay set until ClearLoadProcessFlags, and meanwhile further loads are ignored.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NovelGame
{
    public class SaveFileManager : MonoBehaviour
    {
        /// <summary>
        /// Keys from here to ReadSkipKey, plus AutoDisplayKey and GlobalReadListKey, live in
        /// saveFileName; the remaining keys name values inside each per-save snapshot file.
        /// </summary>
        private const string SaveLoadFileKey = "saveLoadFile";
        private const string BgmVolumeKey = "bgmVolume";
        private const string SeVolumeKey = "seVolume";
        private const string TextSpeedKey = "textSpeed";
        private const string ReadSkipKey = "readSkip";
        private const string TextSeKey = "textSE";
        private const string DefaultTalkSeKey = "defaultTalkSE";
        private const string DistortionLayerStatesKey = "distortionLayerStates";
        private const string AutoDisplayKey = "autoDisplay";
        private const string ProgressBarActiveKey = "progressBarActiveState";
        private const string ProgressNumKey = "progressNumValue";
        /// <summary>
        /// Older snapshot files may hold character entries under this key; saving removes it, and
        /// loading reads it only when the newer definition key is absent.
        /// </summary>
        private const string LegacyFileCharacterEntriesKey = "fileCharacterEntries";
        private const string FileCharacterDefinitionEntriesKey = "fileCharacterDefinitionEntries";
        private const string GlobalReadListKey = "globalReadList";
        private const string CheckpointStorageFileName = "kamihiyori_internal_checkpoints.es3";
        /// <summary>
        /// Checkpoint keys are this prefix plus the trimmed name, with blank names mapped to
        /// DefaultCheckpointName.
        /// </summary>
        private const string CheckpointKeyPrefix = "checkpoint:";
        private const string DefaultCheckpointName = "default";
        [SerializeField] private OptionDefaultsSO _optionDefaults; // オプションのデフォルト値はアセット側で定義する
        [SerializeField] private GameObject particlePrefab;

        /// <summary>
        /// Filled by the field initialiser, so the table holds MAX_SAVE_SLOTS placeholder slots
        /// even before Awake reads the stored table.
        /// </summary>
        private SaveLoadFile[] saveLoadFiles = CreateDefaultSaveFiles();
        private string saveFileName = "saveFileStorage.es3";
        private string checkpointStorageFileName = CheckpointStorageFileName;
        /// <summary>
        /// Set only when a load restored saved state, not when a new game starts.
        /// </summary>
        private bool _pendingContinueLoad = false;
        /// <summary>
        /// Set by every load path and cleared only by ClearLoadProcessFlags; while set, LoadGame
        /// does nothing and LoadCheckpoint returns true without loading.
        /// </summary>
        private bool _pendingSceneLoadRequested = false;
        private ClickParticleSpawner _clickParticleSpawner;
        /// <summary>
        /// Both stores are singletons captured when this component is constructed, so this manager
        /// reads and writes the same state other code sees.
        /// </summary>
        private readonly CurrentSessionStore _currentSessionStore = CurrentSessionStore.Instance;
        private readonly CurrentOptionStore _currentOptionStore = CurrentOptionStore.Instance;

        public static SaveFileManager Instance { get; private set; }
        public bool IsOptionStoreLoaded { get; private set; }

        /// <summary>
        /// ApplyDefaultOptionValues runs before SaveFileOptions so the store holds defaults first;
        /// SaveFileOptions then replaces them with stored values when options were saved.
        /// IsOptionStoreLoaded becomes true only after that, and only on the first instance.
        /// </summary>
        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
                ApplyDefaultOptionValues();
                SaveFileOptions();

                IsOptionStoreLoaded = true;
                PersistentManagerBootstrapper.EnsurePersistentManagers();
                EnsureClickParticleCompatibility();

                // 親オブジェクトがあるとDontDestroyOnLoadが効かないため、
                // シーンが変わっても残るように一番上の階層に移動してから登録する。
                if (transform.parent != null)
                {
                    transform.SetParent(null);
                }

                DontDestroyOnLoad(gameObject);
            }
            else if (Instance != this)
            {
                // Any later instance is destroyed so only the first one holds the static Instance
                // and persists.
                Debug.LogWarning("Duplicate SaveFileManager instance detected.");
                Destroy(gameObject);
            }
        }

        private void OnApplicationQuit()
        {
            // Only the instance held in Instance writes options at quit.
            if (Instance != this)
            {
                return;
            }

            SaveCurrentOptionValues();
        }

        /// <summary>
        /// Reuses a ClickParticleSpawner on this GameObject or adds one, then configures it with
        /// particlePrefab under this transform; since this object is kept across scenes, the
        /// spawner is kept too.
        /// </summary>
        private void EnsureClickParticleCompatibility()
        {
            if (_clickParticleSpawner == null)
            {
                _clickParticleSpawner = GetComponent<ClickParticleSpawner>();
            }

            if (_clickParticleSpawner == null)
            {
                _clickParticleSpawner = gameObject.AddComponent<ClickParticleSpawner>();
            }

            _clickParticleSpawner.Configure(particlePrefab, transform, null, 50);
        }

        public bool WasLoadInitiated()
        {
            return _pendingContinueLoad;
        }

        public bool WasSceneLoadRequested()
        {
            return _pendingSceneLoadRequested;
        }

        public void ClearLoadProcessFlags()
        {
            _pendingContinueLoad = false;
            _pendingSceneLoadRequested = false;
        }

        public void SaveOptionValues()
        {
            SaveCurrentOptionValues();
        }

        /// <summary>
        /// The snapshot's read lines are merged into the global read list in saveFileName before
        /// the snapshot itself is written to filename, and the snapshot file keeps no read list of
        /// its own.
        /// </summary>
        public void SaveGame(string filename = "default_save_file.es3")
        {
            CurrentSaveSnapshot snapshot = _currentSessionStore.CreateSaveSnapshot();
            SaveGlobalReadList(snapshot.PersistentReadLines);
            SaveCurrentSnapshotToFile(filename, snapshot);
        }

        /// <summary>
        /// 通常のセーブファイルとは別の内部checkpointファイルへ、
        /// 再開行を指定して現在の会話状態を保存する。
        /// </summary>
        public bool SaveCheckpoint(string checkpointName, int resumeLineNumber)
        {
            try
            {
                CurrentSaveSnapshot snapshot = _currentSessionStore.CreateSaveSnapshot();
                // Replaces the snapshot's line with the requested resume line, so loading this
                // checkpoint resumes at resumeLineNumber instead of the current position.
                snapshot.LineNumber = resumeLineNumber;
                // All checkpoints share one file, each under its own key; saving the same name
                // again replaces that entry.
                ES3.Save(GetCheckpointKey(checkpointName), snapshot, checkpointStorageFileName);
                return true;
            }
            catch (System.Exception exception)
            {
                Debug.LogError($"SaveFileManager: checkpointの保存に失敗しました。name={NormalizeCheckpointName(checkpointName)}, error={exception.Message}");
                return false;
            }
        }

        /// <summary>
        /// checkpointから会話状態を復元し、
        /// メインシーンの読込を要求する。
        /// </summary>
        public bool LoadCheckpoint(string checkpointName)
        {
            // A scene load is already pending, so this reports success without reading or applying
            // anything.
            if (_pendingSceneLoadRequested)
            {
                return true;
            }

            try
            {
                string key = GetCheckpointKey(checkpointName);
                // A missing file or key returns false with no state applied and no flags set.
                if (!ES3.FileExists(checkpointStorageFileName) || !ES3.KeyExists(key, checkpointStorageFileName))
                {
                    return false;
                }

                CurrentSaveSnapshot snapshot = ES3.Load<CurrentSaveSnapshot>(key, checkpointStorageFileName);
                if (snapshot == null)
                {
                    return false;
                }

                // The snapshot is applied before the flags are set and the scene is requested, so
                // the session already holds the checkpoint state when the main scene load is
                // requested.
                _currentSessionStore.ApplyLoadedSnapshot(snapshot);
                _pendingContinueLoad = true;
                _pendingSceneLoadRequested = true;
                SceneFlow.RequestMainSceneLoad();
                return true;
            }
            catch (System.Exception exception)
            {
                Debug.LogWarning($"SaveFileManager: checkpointの読込に失敗しました。name={NormalizeCheckpointName(checkpointName)}, error={exception.Message}");
                return false;
            }
        }

        /// <summary>
        /// With startFlag the session is reset for a new game and no file is read; otherwise the
        /// snapshot at filename is loaded. In both cases the scene-load flag is set first, so a
        /// second call before ClearLoadProcessFlags returns at once.
        /// </summary>
        public void LoadGame(string filename = "default_save_file.es3", bool cFlag = false, bool startFlag = false)
        {
            if (_pendingSceneLoadRequested)
            {
                return;
            }

            _pendingSceneLoadRequested = true;

            if (startFlag)
            {
                PrepareNewGameSessionState();
                SceneFlow.RequestMainSceneLoad();
                return;
            }

            LoadCurrentSnapshotFromFile(filename);
            // Must follow LoadCurrentSnapshotFromFile, because for files without progress-bar keys
            // it rebuilds the state from the variables that call just applied.
            LoadProgressBarStateFromFile(filename);
            _pendingContinueLoad = true;
            SceneFlow.RequestMainSceneLoad();
        }

        public bool GetCurrentChoiceFlag()
        {
            return _currentSessionStore.ChoiceFlag;
        }

        public bool GetCurrentTelepathyFlag()
        {
            return _currentSessionStore.TelepathyFlag;
        }

        public void SetSaveLoadFile(int num, SaveLoadFile file)
        {
            // Slots are numbered from 1: num 1 writes index 0 and num equal to Length writes the
            // last index; 0, negatives or anything above Length are logged and ignored.
            if (num < 1 || num > saveLoadFiles.Length)
            {
                Debug.LogError("Save slot index is out of range.");
                return;
            }

            saveLoadFiles[num - 1] = file;
            // The whole table is written under one key on every call, not just the changed slot.
            ES3.Save(SaveLoadFileKey, saveLoadFiles, saveFileName);
        }

        /// <summary>
        /// Returns the field's array itself, so element changes by a caller alter the in-memory
        /// table; they reach disk only when the table is next saved.
        /// </summary>
        public SaveLoadFile[] GetSaveLoadFiles()
        {
            return saveLoadFiles;
        }

        /// <summary>
        /// The BGM volume key acts as the marker that options were stored. When present, the slot
        /// table and each option load with per-key fallbacks; when absent, defaults are applied and
        /// written at once, so the next start takes the first branch. The global read list is
        /// loaded either way.
        /// </summary>
        private void SaveFileOptions()
        {
            if (ES3.FileExists(saveFileName) && ES3.KeyExists(BgmVolumeKey, saveFileName))
            {
                saveLoadFiles = LoadSnapshotValueOrFallback(SaveLoadFileKey, saveFileName, CreateDefaultSaveFiles());
                _currentOptionStore.ApplyOptionState(new CurrentOptionStore.OptionState
                {
                    BgmVolume = LoadSnapshotValueOrFallback(BgmVolumeKey, saveFileName, GameConstants.Option.DEFAULT_BGM_VOLUME),
                    SeVolume = LoadSnapshotValueOrFallback(SeVolumeKey, saveFileName, GameConstants.Option.DEFAULT_SE_VOLUME),
                    TextSpeed = LoadSnapshotValueOrFallback(TextSpeedKey, saveFileName, GameConstants.Option.DEFAULT_TEXT_SPEED),
                    AutoDisplay = LoadSnapshotValueOrFallback(AutoDisplayKey, saveFileName, GameConstants.Option.DEFAULT_AUTO_DISPLAY),
                    ReadSkipEnabled = LoadSnapshotValueOrFallback(ReadSkipKey, saveFileName, true),
                    TextSeEnabled = LoadSnapshotValueOrFallback(TextSeKey, saveFileName, true)
                });
                _currentSessionStore.SetReadList(LoadGlobalReadList());
                return;
            }

            ApplyDefaultOptionValues();
            _currentSessionStore.SetReadList(LoadGlobalReadList());
            SaveCurrentOptionValues();
        }

        /// <summary>
        /// Writes each snapshot field under a fixed key in filename; LoadCurrentSnapshotFromFile
        /// reads the same key names, so renaming one here makes older files load that field only as
        /// its fallback.
        /// </summary>
        private void SaveCurrentSnapshotToFile(string filename, CurrentSaveSnapshot snapshot)
        {
            // ES3.Save(キー, 値, ファイル名)
            ES3.Save("lineNumber", snapshot.LineNumber, filename);
            ES3.Save("logTextList", snapshot.LogTextList, filename);
            ES3.Save("saveImageInfo", snapshot.SaveImageInfo, filename);
            ES3.Save("variables", snapshot.Variables, filename);
            ES3.Save("textIndentNum", snapshot.TextIndentNum, filename);
            ES3.Save("currentIndentNum", snapshot.CurrentIndentNum, filename);
            ES3.Save("charaList", snapshot.CharaList, filename);
            ES3.Save("dictList", snapshot.DictList, filename);
            ES3.Save(FileCharacterDefinitionEntriesKey, snapshot.FileCharacterDefinitionEntries, filename);
            // Character entries were just written under the definition key, so the older key is
            // removed and each file keeps only the newer form.
            if (ES3.KeyExists(LegacyFileCharacterEntriesKey, filename))
            {
                ES3.DeleteKey(LegacyFileCharacterEntriesKey, filename);
            }
            ES3.Save("fileItemEntries", snapshot.FileItemEntries, filename);
            ES3.Save("fileInfoEntries", snapshot.FileInfoEntries, filename);
            ES3.Save("fileDictEntries", snapshot.FileDictEntries, filename);
            ES3.Save("choiceFlag", snapshot.ChoiceFlag, filename);
            ES3.Save("telepathyFlag", snapshot.TelepathyFlag, filename);
            // Read lines live in the global list in saveFileName, so any per-file read list is
            // removed.
            if (ES3.KeyExists("readList", filename))
            {
                ES3.DeleteKey("readList", filename);
            }
            ES3.Save("lineNumberStack", snapshot.LineNumberStack, filename);
            ES3.Save("characterData", snapshot.CharacterData, filename);
            ES3.Save("chapterName", snapshot.ChapterName, filename);
            ES3.Save(DefaultTalkSeKey, snapshot.DefaultTalkSE, filename);
            ES3.Save(DistortionLayerStatesKey, snapshot.DistortionLayerStates, filename);
            ES3.Save(ProgressBarActiveKey, snapshot.ProgressBarActiveState, filename);
            ES3.Save(ProgressNumKey, snapshot.ProgressNumValue, filename);
            // BGM state is stored as bgmStateData; the dictionary form under bgmState is removed
            // so the file holds one form.
            if (ES3.KeyExists("bgmState", filename))
            {
                ES3.DeleteKey("bgmState", filename);
            }
            ES3.Save("bgmStateData", snapshot.BGMState, filename);
        }

        /// <summary>
        /// Any exception from ES3.Load, such as a missing file or key or a stored type that does
        /// not match T, is logged as a warning and replaced by fallbackValue, so one bad key never
        /// aborts a whole load.
        /// </summary>
        private T LoadSnapshotValueOrFallback<T>(string key, string filename, T fallbackValue)
        {
            try
            {
                return ES3.Load<T>(key, filename);
            }
            catch (System.Exception exception)
            {
                Debug.LogWarning($"SaveFileManager: failed to load key '{key}' from '{filename}'. Fallback value is used. error={exception.Message}");
                return fallbackValue;
            }
        }

        private void LoadCurrentSnapshotFromFile(string filename)
        {
            // Each field falls back on its own, so a file missing some keys still loads with
            // zeros, empty collections, false or an empty chapter name in their place;
            // PersistentReadLines comes from the global read list, not from this file.
            CurrentSaveSnapshot snapshot = new CurrentSaveSnapshot
            {
                LineNumber = LoadSnapshotValueOrFallback("lineNumber", filename, 0),
                LogTextList = LoadSnapshotValueOrFallback("logTextList", filename, new List<LogText>()),
                SaveImageInfo = LoadSnapshotValueOrFallback("saveImageInfo", filename, new List<ImageInfo>()),
                Variables = LoadSnapshotValueOrFallback("variables", filename, new Dictionary<string, VariableEntry>()),
                TextIndentNum = LoadSnapshotValueOrFallback("textIndentNum", filename, 0),
                CurrentIndentNum = LoadSnapshotValueOrFallback("currentIndentNum", filename, 0),
                CharaList = LoadSnapshotValueOrFallback("charaList", filename, new List<string>()),
                DictList = LoadSnapshotValueOrFallback("dictList", filename, new List<string>()),
                FileItemEntries = LoadSnapshotValueOrFallback("fileItemEntries", filename, new List<UserScriptManager.FileDictionaryEntry>()),
                FileInfoEntries = LoadSnapshotValueOrFallback("fileInfoEntries", filename, new List<UserScriptManager.FileDictionaryEntry>()),
                FileDictEntries = LoadSnapshotValueOrFallback("fileDictEntries", filename, new List<UserScriptManager.FileDictionaryEntry>()),
                ChoiceFlag = LoadSnapshotValueOrFallback("choiceFlag", filename, false),
                TelepathyFlag = LoadSnapshotValueOrFallback("telepathyFlag", filename, false),
                PersistentReadLines = LoadGlobalReadList(),
                LineNumberStack = LoadSnapshotValueOrFallback("lineNumberStack", filename, new Stack<int>()),
                CharacterData = LoadSnapshotValueOrFallback("characterData", filename, new List<CharacterInfo.CharacterData>()),
                ChapterName = LoadSnapshotValueOrFallback("chapterName", filename, string.Empty),
                DefaultTalkSE = LoadSnapshotValueOrFallback(DefaultTalkSeKey, filename, "A_Char_springin"),
                DistortionLayerStates = LoadSnapshotValueOrFallback(DistortionLayerStatesKey, filename, new Dictionary<string, bool>()),
                ProgressBarActiveState = LoadSnapshotValueOrFallback(ProgressBarActiveKey, filename, false),
                ProgressNumValue = LoadSnapshotValueOrFallback(ProgressNumKey, filename, 0)
            };

            // Files with the definition key load it. Older files instead set
            // HasFileCharacterEntries from whether the legacy key exists, loading its
            // CharacterData list or leaving an empty one.
            if (ES3.KeyExists(FileCharacterDefinitionEntriesKey, filename))
            {
                snapshot.FileCharacterDefinitionEntries = LoadSnapshotValueOrFallback(
                    FileCharacterDefinitionEntriesKey,
                    filename,
                    new List<UserScriptManager.FileCharacterEntry>());
            }
            else
            {
                snapshot.HasFileCharacterEntries = ES3.KeyExists(LegacyFileCharacterEntriesKey, filename);
                snapshot.FileCharacterEntries = snapshot.HasFileCharacterEntries
                    ? LoadSnapshotValueOrFallback(LegacyFileCharacterEntriesKey, filename, new List<CharacterInfo.CharacterData>())
                    : new List<CharacterInfo.CharacterData>();
            }

            // Three cases: the typed form, the dictionary form converted by FromLegacyDictionary,
            // or an empty state when the file has neither.
            if (ES3.KeyExists("bgmStateData", filename))
            {
                snapshot.BGMState = LoadSnapshotValueOrFallback("bgmStateData", filename, new CurrentSessionStore.BGMStateData());
            }
            else if (ES3.KeyExists("bgmState", filename))
            {
                Dictionary<string, object> legacyBgmState = LoadSnapshotValueOrFallback("bgmState", filename, new Dictionary<string, object>());
                snapshot.BGMState = CurrentSessionStore.BGMStateData.FromLegacyDictionary(legacyBgmState);
            }
            else
            {
                snapshot.BGMState = new CurrentSessionStore.BGMStateData();
            }

            _currentSessionStore.ApplyLoadedSnapshot(snapshot);
        }

        private void LoadProgressBarStateFromFile(string filename)
        {
            // If either key exists both are read, and the missing one falls back to false or 0.
            if (ES3.KeyExists(ProgressBarActiveKey, filename) || ES3.KeyExists(ProgressNumKey, filename))
            {
                _currentSessionStore.SetProgressBarState(
                    LoadSnapshotValueOrFallback(ProgressBarActiveKey, filename, false),
                    LoadSnapshotValueOrFallback(ProgressNumKey, filename, 0));
                return;
            }

            // With neither key in the file, the state is rebuilt from the script variables already
            // applied to the session, starting from inactive and 0.
            bool isProgressBarActive = false;
            int progressNum = 0;

            if (_currentSessionStore.Variables != null)
            {
                // Counts only when the entry is typed bool and its value really is a bool; any
                // other entry leaves the default.
                if (_currentSessionStore.Variables.TryGetValue("progressbar", out VariableEntry progressBarEntry)
                    && progressBarEntry.typeName == "bool"
                    && progressBarEntry.value is bool completed)
                {
                    isProgressBarActive = completed;
                }

                if (_currentSessionStore.Variables.TryGetValue("progressnum", out VariableEntry progressNumEntry)
                    && progressNumEntry.typeName == "int"
                    && progressNumEntry.value is int num)
                {
                    // Out-of-range values are clamped, so a number below MIN_PROGRESS_VALUE
                    // becomes MIN_PROGRESS_VALUE and one above MAX_PROGRESS_VALUE becomes
                    // MAX_PROGRESS_VALUE.
                    progressNum = Mathf.Clamp(num, GameConstants.Progress.MIN_PROGRESS_VALUE, GameConstants.Progress.MAX_PROGRESS_VALUE);
                }
            }

            _currentSessionStore.SetProgressBarState(isProgressBarActive, progressNum);
        }
        
        /// <summary>
        /// Clears BGM and progress-bar state on top of the session reset; _pendingContinueLoad
        /// stays false so WasLoadInitiated reports false for a new game.
        /// </summary>
        private void PrepareNewGameSessionState()
        {
            InitializeNewGameLoadState();
            _currentSessionStore.SetBGMState(new CurrentSessionStore.BGMStateData());
            _currentSessionStore.SetProgressBarState(false, 0);
            _pendingContinueLoad = false;
            _pendingSceneLoadRequested = true;
        }
        /// <summary>
        /// Uses the OptionDefaultsSO asset when assigned; otherwise the store's ResetToDefaults
        /// supplies the values.
        /// </summary>
        private void ApplyDefaultOptionValues()
        {
            if (_optionDefaults != null)
            {
                _currentOptionStore.ApplyOptionState(new CurrentOptionStore.OptionState
                {
                    BgmVolume = _optionDefaults.BGMVolume,
                    SeVolume = _optionDefaults.SEVolume,
                    TextSpeed = _optionDefaults.TextSpeed,
                    AutoDisplay = _optionDefaults.AutoDisplay,
                    ReadSkipEnabled = _optionDefaults.ReadSkipFlag,
                    TextSeEnabled = _optionDefaults.TextSEFlag
                });
                return;
            }

            // フォールバック値
            _currentOptionStore.ResetToDefaults();
        }

        /// <summary>
        /// Also rewrites the save-slot table each time, so slot changes are saved along with
        /// options; the global read list is written only by SaveGlobalReadList.
        /// </summary>
        private void SaveCurrentOptionValues()
        {
            CurrentOptionStore.OptionRequest request = _currentOptionStore.CreateOptionRequest();
            ES3.Save(SaveLoadFileKey, saveLoadFiles, saveFileName);
            ES3.Save(BgmVolumeKey, request.BgmVolume, saveFileName);
            ES3.Save(SeVolumeKey, request.SeVolume, saveFileName);
            ES3.Save(TextSpeedKey, request.TextSpeed, saveFileName);
            ES3.Save(ReadSkipKey, request.ReadSkipEnabled, saveFileName);
            ES3.Save(TextSeKey, request.TextSeEnabled, saveFileName);
            
            ES3.Save(AutoDisplayKey, request.AutoDisplay, saveFileName);
        }

        /// <summary>
        /// 新規ゲーム開始時に、全シーン共通の既読管理を初期化する。
        /// </summary>
        private void InitializeNewGameLoadState()
        {
            // The full reset: characters, chapter and return stack start fresh too.
            _currentSessionStore.ResetForNewGame();
            // Reloads the persisted read list after the reset, so lines read in earlier runs stay
            // marked as read in a new game.
            _currentSessionStore.SetReadList(LoadGlobalReadList());
        }

        /// <summary>
        /// Lines only accumulate: nothing already stored is removed, and a null readList leaves the
        /// stored list unchanged.
        /// </summary>
        public void SaveGlobalReadList(List<int> readList)
        {
            // 端末内の既存データともマージして保存し、以前に処理した既読を保持する。
            List<int> persistedReadList = MergeReadLists(LoadGlobalReadList(), readList);
            ES3.Save(GlobalReadListKey, persistedReadList, saveFileName);
        }

        private List<int> LoadGlobalReadList()
        {
            // No file or no key yields an empty list rather than an exception.
            if (!ES3.FileExists(saveFileName) || !ES3.KeyExists(GlobalReadListKey, saveFileName))
            {
                return new List<int>();
            }

            return LoadSnapshotValueOrFallback(GlobalReadListKey, saveFileName, new List<int>());
        }

        /// <summary>
        /// Keeps first-seen order, first list before second, and drops duplicates: first [3, 5] and
        /// second [5, 7] give [3, 5, 7].
        /// </summary>
        private List<int> MergeReadLists(List<int> first, List<int> second)
        {
            List<int> merged = new List<int>();
            AddReadLines(merged, first);
            AddReadLines(merged, second);
            return merged;
        }

        private void AddReadLines(List<int> target, List<int> source)
        {
            // A null source adds nothing, so a null argument to MergeReadLists leaves the other
            // list's lines intact.
            if (target == null || source == null) return;

            foreach (int lineNumber in source)
            {
                if (!target.Contains(lineNumber))
                {
                    target.Add(lineNumber);
                }
            }
        }

        /// <summary>
        /// Slot numbers run from 1 to MAX_SAVE_SLOTS, matching the 1-based num taken by
        /// SetSaveLoadFile; the other fields start as empty strings.
        /// </summary>
        private static SaveLoadFile[] CreateDefaultSaveFiles()
        {
            SaveLoadFile[] defaultFiles = new SaveLoadFile[GameConstants.Save.MAX_SAVE_SLOTS];
            for (int i = 0; i < defaultFiles.Length; i++)
            {
                defaultFiles[i] = new SaveLoadFile("", i + 1, "", "");
            }

            return defaultFiles;
        }

        /// <summary>
        /// The name is trimmed, and null, empty or whitespace-only names become
        /// DefaultCheckpointName: "  ch1 " gives checkpoint:ch1 and null gives checkpoint:default.
        /// </summary>
        private static string GetCheckpointKey(string checkpointName)
        {
            return CheckpointKeyPrefix + NormalizeCheckpointName(checkpointName);
        }

        private static string NormalizeCheckpointName(string checkpointName)
        {
            return string.IsNullOrWhiteSpace(checkpointName)
                ? DefaultCheckpointName
                : checkpointName.Trim();
        }
    }
}
