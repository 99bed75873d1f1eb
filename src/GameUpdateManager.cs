/*
 * Relays game-mode changes between callers and the shared CurrentGameModeStore singleton, and
 * drives per-frame novel behaviour from the current mode. Every mode change updates the store
 * first. It is then broadcast with GameEvents.Trigger.StateModeChanged and logged through
 * NovelDebugStateLogger, so listeners see the mode the store already holds. Each frame, Update
 * shows the novel button only in Novel mode. In that mode it also advances text through
 * MainTextController, which is taken from GameManager when it is not assigned in the inspector.
 */
using UnityEngine;

namespace NovelGame
{
    /// <summary>
    /// ゲーム全体の進行モードと各要素の表示モードを管理するマネージャー。
    /// 通常会話、選択肢、設定メニューなどのモード切り替えをまとめます。
    /// </summary>
    public class GameUpdateManager : MonoBehaviour
    {
        [SerializeField] private GameObject _novelButton;
        [SerializeField] private MainTextController _mainTextController;
        [SerializeField] private GameManager _gameManager;
        /// <summary>
        /// Mode state is not kept on this component: every query and change goes through the store
        /// singleton, so any other code using the store sees the same mode.
        /// </summary>
        private CurrentGameModeStore ModeStore => CurrentGameModeStore.Instance;
        /// <summary>
        /// Falls back to the first GameManager found in the scene when the serialized field is
        /// empty, and caches it so the search repeats only until one is found.
        /// </summary>
        private GameManager GameManagerRef
        {
            get
            {
                if (_gameManager == null)
                {
                    _gameManager = FindFirstObjectByType<GameManager>();
                }
                return _gameManager;
            }
        }
        /// <summary>
        /// Taken from GameManagerRef.mainTextController when not set; it stays null while no
        /// GameManager exists, which UpdateNovelProgress treats as nothing to advance.
        /// </summary>
        private MainTextController MainTextController
        {
            get
            {
                if (_mainTextController == null && GameManagerRef != null)
                {
                    _mainTextController = GameManagerRef.mainTextController;
                }
                return _mainTextController;
            }
        }
        public bool IsNovelMode => ModeStore.IsNovelMode;
        public bool IsWaitMode => ModeStore.IsWaitMode;
        public bool IsChoiceMode => ModeStore.IsChoiceMode;
        public bool IsMenuMode => ModeStore.IsMenuMode;
        public bool IsLogMode => ModeStore.IsLogMode;
        public StateMode CurrentStateMode => ToLegacyMode(ModeStore.CurrentMode);
        /// <summary>
        /// Conversion to and from the store's enum is a plain integer cast, so these members must
        /// keep the same order and values as CurrentGameModeStore.StateMode; inserting a member
        /// here alone would map, for example, Menu to a different store mode.
        /// </summary>
        public enum StateMode
        {
            Novel,
            Wait,
            Choice,
            Menu,
            Log
        }
        /// <summary>
        /// Forces Novel mode at scene start without recording history, and broadcasts it so
        /// listeners start in step with the store.
        /// </summary>
        void Start()
        {
            ModeStore.ResetToNovel();
            GameEvents.Trigger.StateModeChanged(CurrentStateMode);
            NovelDebugStateLogger.LogMode(CurrentStateMode.ToString(), "Start");
        }
        private void Update()
        {
            UpdateNovelButtonVisibility();
            UpdateNovelProgress();
        }
        /// <summary>
        /// Records the outgoing mode in the store's history so RestorePreviousMode can return to
        /// it; every TurnOn method goes through here.
        /// </summary>
        public void ChangeStateMode(StateMode newMode)
        {
            SetState(newMode, true);
        }
        /// <summary>
        /// With pushHistory false the outgoing mode is not recorded, so RestorePreviousMode cannot
        /// return to it.
        /// </summary>
        public void SetState(StateMode newMode, bool pushHistory = false)
        {
            ModeStore.SetState(ToStoreMode(newMode), pushHistory);

            GameEvents.Trigger.StateModeChanged(newMode);
            NovelDebugStateLogger.LogMode(newMode.ToString(), pushHistory ? "SetState(pushHistory)" : "SetState");
        }
        /// <summary>
        /// The store chooses which mode comes back; the result is then broadcast and logged like
        /// any other change.
        /// </summary>
        public void RestorePreviousMode()
        {
            CurrentGameModeStore.StateMode restoredMode = ModeStore.RestorePreviousMode();
            GameEvents.Trigger.StateModeChanged(ToLegacyMode(restoredMode));
            NovelDebugStateLogger.LogMode(ToLegacyMode(restoredMode).ToString(), "RestorePreviousMode");
        }
        private void UpdateNovelProgress()
        {
            if (!IsNovelMode || MainTextController == null)
            {
                return;
            }
            // Text advances only in Novel mode, so Wait, Choice, Menu and Log all pause
            // novelUpdate.
            MainTextController.novelUpdate();
        }
        private void UpdateNovelButtonVisibility()
        {
            if (_novelButton == null)
            {
                return;
            }
            bool shouldShow = IsNovelMode;
            // SetActive is called only when the state differs, so steady frames make no activation
            // call.
            if (_novelButton.activeSelf != shouldShow)
            {
                _novelButton.SetActive(shouldShow);
            }
        }
        private static CurrentGameModeStore.StateMode ToStoreMode(StateMode mode)
            => (CurrentGameModeStore.StateMode)mode;

        private static StateMode ToLegacyMode(CurrentGameModeStore.StateMode mode)
            => (StateMode)mode;
        public void TurnOnNovelMode()
        {
            ChangeStateMode(StateMode.Novel);
        }
        public void TurnOnWaitMode()
        {
            ChangeStateMode(StateMode.Wait);
        }
        public void TurnOnChoicesMode()
        {
            ChangeStateMode(StateMode.Choice);
        }
        public void TurnOnMenuMode()
        {
            ChangeStateMode(StateMode.Menu);
        }
        public void TurnOnLogMode()
        {
            ChangeStateMode(StateMode.Log);
        }
    }
}
