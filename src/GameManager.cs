/*
 * Decides how the scene was entered, waits until the scene's runtime components and audio
 * singletons exist, then pushes saved session state and stored options into them before announcing
 * that loading is done. Awake picks the start mode from the save-file manager's flags and records
 * whether a load drives initialization. Start runs as a coroutine: it polls each frame until its
 * dependencies are ready, applies loaded state only for a load, applies options in every mode, and
 * then finalizes. The line number is kept in the session store, not here. Listeners wait on
 * IsFullyLoaded or OnFullyLoaded.
 */
using UnityEngine;
using System.Collections.Generic;

namespace NovelGame
{
    public class GameManager : MonoBehaviour
    {
        public enum GameStartMode { NewGame, Continue, DirectSceneEnter }
        /// <summary>
        /// Set in Awake by the first GameManager to wake; any later one destroys its own GameObject
        /// instead of replacing it.
        /// </summary>
        public static GameManager Instance { get; private set; }
        /// <summary>
        /// Holds DirectSceneEnter until Awake chooses the real mode.
        /// </summary>
        public GameStartMode CurrentStartMode { get; private set; } = GameStartMode.DirectSceneEnter;

        // === References to core components ===
        [Header("Core runtime references")]
        public UserScriptManager userScriptManager;
        public MainTextController mainTextController;
        public ImageManager imageManager;
        public GameUpdateManager gameUpdateManager;
        public VariablesManager variablesManager;
        public ScreenFadeController ScreenFadeController;
        public ImageAction imageAction;
        public CharacterInfo characterInfo;
        public TextDisplayManager textDisplayManager;
        // === End of references to core components ===

        // === References to UI components ===
        [Header("UI references")]
        public ChoicesButtonController choicesButtonController;
        public DisplayMenuBase displayMenu;
        public BacklogDisplay backlogDisplay;
        public DetailedMenu detailedMenu;
        // === End of references to UI components ===

        // === State fields ===
        public int lineNumber
        {
            // Reads and writes go straight to the session store singleton, so this component keeps
            // no copy of its own.
            get => CurrentSessionStore.Instance.LineNumber;
            set => CurrentSessionStore.Instance.SetLineNumber(value);
        }

        /// <summary>
        /// Indicates whether the awaited initialization for a load or new-game/direct-enter flow has completed.
        /// </summary>
        public bool IsFullyLoaded { get; private set; } = false;

        /// <summary>
        /// Event to subscribe to when the awaited initialization is complete.
        /// </summary>
        public event System.Action OnFullyLoaded;
        // === End of state fields ===

        // === Persistence references ===
        [Header("Persistence references")]
        [SerializeField] private SaveFileManager _saveFileManager;
        /// <summary>
        /// True only in Continue mode; Start reads it to decide whether to apply session state, and
        /// FinalizeInitialization clears it.
        /// </summary>
        private bool _isInitializingFromLoad = false;

        /// <summary>
        /// Falls back to a scene search while the serialized field is unset, and searches again on
        /// every access while none is found, so callers must handle null.
        /// </summary>
        private SaveFileManager SaveFileManagerRef
        {
            get
            {
                if (_saveFileManager == null)
                {
                    _saveFileManager = FindFirstObjectByType<SaveFileManager>();
                }
                return _saveFileManager;
            }
        }
        // === End of persistence references ===

        // === Lifecycle ===
        void Awake()
        {
            // Runs before the duplicate check, so even an instance that is about to be destroyed
            // calls it.
            PersistentManagerBootstrapper.EnsurePersistentManagers();

            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            else
            {
                Instance = this;
                SaveFileManager saveFileManager = SaveFileManagerRef;
                // The load flag is checked first, so if both a load and a scene-load request are
                // flagged the mode is Continue; with no save-file manager the mode is
                // DirectSceneEnter.
                if (saveFileManager != null && saveFileManager.WasLoadInitiated())
                {
                    CurrentStartMode = GameStartMode.Continue;
                    _isInitializingFromLoad = true; // Flag load-driven initialization.
                }
                else if (saveFileManager != null && saveFileManager.WasSceneLoadRequested()) 
                {
                    CurrentStartMode = GameStartMode.NewGame;
                    _isInitializingFromLoad = false;
                }
                else
                {
                    CurrentStartMode = GameStartMode.DirectSceneEnter;
                    _isInitializingFromLoad = false;
                }
                // Passes the store's own value back through SetLineNumber; the number itself does
                // not change here.
                lineNumber = CurrentSessionStore.Instance.LineNumber;
            }
        }

        /// <summary>
        /// Options are applied after loaded state, so values from the option store, such as
        /// read-skip, are the last ones set.
        /// </summary>
        System.Collections.IEnumerator Start()
        {
            yield return WaitForRuntimeReceiversReady();

            if (_isInitializingFromLoad)
            {
                ApplyLoadedSessionStateFromSessionStore();
            }

            ApplyRuntimeOptionsFromOptionStore();
            FinalizeInitialization();
        }

        /// <summary>
        /// Has no timeout: if a reference is never assigned, Start never gets past this loop and
        /// OnFullyLoaded never fires. A missing save-file manager blocks only in Continue mode; in
        /// other modes a null one passes the option-store check.
        /// </summary>
        private System.Collections.IEnumerator WaitForRuntimeReceiversReady()
        {
            // Signal contract:
            // - userScriptManager: UserScriptManager.Awake() complete
            // - imageManager: ImageManager.Awake() complete
            // - variablesManager: VariablesManager.Awake() complete
            // - characterInfo: CharacterInfo.Awake() complete
            // - mainTextController: MainTextController.Awake() complete
            // - BGMManager.Instance / SEManager.Instance: Singleton Awake() complete
            // - SaveFileManager.IsOptionStoreLoaded: SaveFileManager.Awake() complete
            while (userScriptManager == null ||
                   imageManager == null ||
                   variablesManager == null ||
                   characterInfo == null ||
                   mainTextController == null ||
                   BGMManager.Instance == null ||
                   SEManager.Instance == null ||
                   (SaveFileManagerRef != null && !SaveFileManagerRef.IsOptionStoreLoaded) ||
                   (CurrentStartMode == GameStartMode.Continue && SaveFileManagerRef == null))
            {
                // Waits one frame before checking every condition again.
                yield return null;
            }
        }

        private void ApplyLoadedSessionStateFromSessionStore()
        {
            CurrentSessionStore currentSessionStore = CurrentSessionStore.Instance;
            List<ImageInfo> imageInfo = currentSessionStore.SaveImageInfo;
            List<CharacterInfo.CharacterData> characterData = currentSessionStore.CharacterData;

            // Script state goes first, so userScriptManager already holds the loaded data when the
            // presentation step calls LoadCharaImage on it.
            ApplyLoadedScriptState(currentSessionStore);
            ApplyLoadedPresentationState(imageInfo, characterData);
            ApplyLoadedTextState(currentSessionStore);
            ApplyLoadedBgmRuntimeState(currentSessionStore);
        }

        private void ApplyLoadedScriptState(CurrentSessionStore currentSessionStore)
        {
            userScriptManager.LoadData(currentSessionStore.CreateUserScriptStateRequest());
            variablesManager.LoadData(currentSessionStore.CreateVariablesStateRequest());
        }

        private void ApplyLoadedPresentationState(List<ImageInfo> imageInfo, List<CharacterInfo.CharacterData> characterData)
        {
            // Edits the session store's character entries in place before any LoadData call below
            // runs.
            ReconcileLoadedCharacterPositionFromImageInfo(imageInfo, characterData);
            imageManager.LoadData(CurrentSessionStore.Instance.CreateImageStateRequest());
            characterInfo.LoadData(CurrentSessionStore.Instance.CreateCharacterStateRequest());
            // Only the characters whose image the save holds go back on the chara layer.
            userScriptManager.LoadCharaImage(characterData.FindAll(character => character != null
                && imageInfo.Exists(image => image != null
                    && string.Equals(image.parentObjectName, "chara", System.StringComparison.OrdinalIgnoreCase)
                    && IsImageInfoForCharacter(image, character.SpriteName))));
            // Distortion states are applied last, after the image manager has loaded its images.
            imageManager.ApplySavedLayerDistortionStates(CurrentSessionStore.Instance.DistortionLayerStates);
        }

        private void ApplyLoadedTextState(CurrentSessionStore currentSessionStore)
        {
            mainTextController.LoadData(currentSessionStore.CreateMainTextStateRequest());
        }

        private void ApplyLoadedBgmRuntimeState(CurrentSessionStore currentSessionStore)
        {
            // Without a BGM manager the saved BGM state is skipped and nothing is logged.
            if (BGMManager.Instance != null)
            {
                // Volumes and other options come from the current option store, not from the save.
                BGMManager.Instance.LoadData(currentSessionStore.BGMState.ToLegacyDictionary(), CreateCurrentOptionRequest());
            }
        }

        /// <summary>
        /// Called once from Start and again by ReapplyRuntimeOptionsFromOptionStore, so changed
        /// options can be pushed again later.
        /// </summary>
        private void ApplyRuntimeOptionsFromOptionStore()
        {
            CurrentOptionStore.OptionRequest optionRequest = CurrentOptionStore.Instance.CreateOptionRequest();
            ApplyRuntimeAudioOptions(optionRequest);
            ApplyRuntimeTextOptions(optionRequest);
        }

        private void ApplyRuntimeAudioOptions(CurrentOptionStore.OptionRequest optionRequest)
        {
            if (optionRequest == null)
            {
                return;
            }

            if (BGMManager.Instance != null)
            {
                BGMManager.Instance.LoadOptions(optionRequest);
            }

            if (SEManager.Instance != null)
            {
                SEManager.Instance.LoadOptions(optionRequest);
            }
        }

        private void ApplyRuntimeTextOptions(CurrentOptionStore.OptionRequest optionRequest)
        {
            // A null request or a missing text controller also skips read-skip, which then keeps
            // its earlier value (true by default).
            if (optionRequest == null || mainTextController == null)
            {
                return;
            }

            mainTextController.LoadOptions(optionRequest);
            SetReadSkipEnabled(optionRequest.ReadSkipEnabled);
        }

        private void FinalizeInitialization()
        {
            SaveFileManager saveFileManager = SaveFileManagerRef;
            if (saveFileManager != null)
            {
                // Runs in every start mode, after any loaded state has been applied.
                saveFileManager.ClearLoadProcessFlags();
            }

            if (CurrentStartMode == GameStartMode.Continue && saveFileManager != null)
            {
                // Fires before CompleteAllLoading, so GameLoaded handlers run while IsFullyLoaded
                // is still false.
                GameEvents.Trigger.GameLoaded();
            }

            _isInitializingFromLoad = false;
            CompleteAllLoading();
        }

        /// <summary>
        /// For each image on the "chara" parent, compared without regard to case, copies its
        /// position, scale, layer, colour and visibility into the first matching character. The
        /// break limits each image to one character; if two images match the same character, the
        /// later image's values win.
        /// </summary>
        private void ReconcileLoadedCharacterPositionFromImageInfo(List<ImageInfo> imageInfoList, List<CharacterInfo.CharacterData> characterDataList)
        {
            if (imageInfoList == null || characterDataList == null)
            {
                return;
            }

            foreach (var imageInfo in imageInfoList)
            {
                if (imageInfo == null || !string.Equals(imageInfo.parentObjectName, "chara", System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                foreach (CharacterInfo.CharacterData characterData in characterDataList)
                {
                    if (characterData == null || !IsImageInfoForCharacter(imageInfo, characterData.SpriteName))
                    {
                        continue;
                    }

                    characterData.CurrentX = imageInfo.img_x;
                    characterData.CurrentY = imageInfo.img_y;
                    characterData.CurrentScale = imageInfo.scale_percent;
                    characterData.CurrentLayer = imageInfo.layerOrder;
                    characterData.CurrentColorCode = imageInfo.colorCode;
                    characterData.LockColor = imageInfo.lockColor;
                    characterData.Visibled = imageInfo.visibled;

                    break;
                }
            }
        }

        /// <summary>
        /// Matches when imageName equals the sprite name, ignoring case, or when spriteName starts
        /// with the name plus "_body_". For example, the name "Aki" matches imageName "aki" or
        /// spriteName "Aki_body_01", but not "Akira_body_01". A null or empty name never matches.
        /// </summary>
        private bool IsImageInfoForCharacter(ImageInfo imageInfo, string characterSpriteName)
        {
            if (imageInfo == null || string.IsNullOrEmpty(characterSpriteName))
            {
                return false;
            }

            if (string.Equals(imageInfo.imageName, characterSpriteName, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string expectedSpritePrefix = characterSpriteName + "_body_";
            return !string.IsNullOrEmpty(imageInfo.spriteName) &&
                   imageInfo.spriteName.StartsWith(expectedSpritePrefix, System.StringComparison.OrdinalIgnoreCase);
        }
        // === End of lifecycle ===

        public void CompleteAllLoading()
        {
            // Public, so other code can also mark loading as complete and raise the event again.
            IsFullyLoaded = true;
            OnFullyLoaded?.Invoke(); // Notify awaiters.
        }

        public void LoadData(int lineNum, string textFileName = "")
        {
            lineNumber = lineNum;
        }

        /// <summary>
        /// Stays true until options supply a value.
        /// </summary>
        private bool _isReadSkipEnabled = true;

        public void SetReadSkipEnabled(bool isEnabled)
        {
            _isReadSkipEnabled = isEnabled;
        }

        public bool IsReadSkipEnabled()
        {
            return _isReadSkipEnabled;
        }

        /// <summary>
        /// Builds a new request from the option store on every call.
        /// </summary>
        public CurrentOptionStore.OptionRequest CreateCurrentOptionRequest()
        {
            return CurrentOptionStore.Instance.CreateOptionRequest();
        }

        public void ReapplyRuntimeOptionsFromOptionStore()
        {
            ApplyRuntimeOptionsFromOptionStore();
        }
    }
}
