/*
 * Singleton gateway that takes save, load, scene change, audio and platform requests and passes
 * each one to the handler delegate registered for its kind. Every Try method follows the same
 * order: reject a blank key, record the accepted value in the matching Last property, call the
 * handler, then log. A request counts as handled only when a handler is registered and returns
 * true. With no handler, the value is still recorded and the method returns false. Script commands
 * enter through TryHandleCommand, which maps a command name onto the audio and platform methods.
 * Audio requests also update the shared session store before the handler runs, and CreateSnapshot
 * reports which handlers are currently set.
 */
namespace NovelGame.InfrastructureSystem
{
    using System;
    using NovelGame.CommandSystem;
    using NovelGame.CurrentSystem;
    using NovelGame.DebugSystem;

    /// <summary>
    /// InfrastructureSystem と TaskOrchestrationSystem の境界に置く入口。
    /// V1 では save/load/scene change/audio/platform command を handler 付きで切り替えられるようにする。
    /// </summary>
    public sealed class InfrastructureGateway
    {
        /// <summary>
        /// Built eagerly with the session store's shared instance. The constructor is private, so
        /// every caller shares this one object and its registered handlers.
        /// </summary>
        private static readonly InfrastructureGateway _instance = new InfrastructureGateway(ModernCurrentSessionStore.Instance);
        private readonly ModernCurrentSessionStore _currentSessionStore;

        public static InfrastructureGateway Instance => _instance;
        /// <summary>
        /// Each handler kind holds one delegate. Registering a new one replaces the old one, and
        /// registering null makes later requests of that kind report false.
        /// </summary>
        public Func<string, bool> SaveHandler { get; private set; }
        public Func<string, bool> LoadHandler { get; private set; }
        public Func<string, bool> SceneChangeHandler { get; private set; }
        public Func<AudioPlaybackRequest, bool> AudioPlaybackHandler { get; private set; }
        public Func<PlatformCommandRequest, bool> PlatformCommandHandler { get; private set; }
        /// <summary>
        /// The Last values are set after validation but before the handler runs, so they keep the
        /// latest accepted request even when the handler is missing, returns false or throws.
        /// </summary>
        public string LastSaveSlotId { get; private set; } = string.Empty;
        public string LastLoadSlotId { get; private set; } = string.Empty;
        public string LastSceneName { get; private set; } = string.Empty;
        /// <summary>
        /// Until the first audio or platform request these hold struct defaults, whose string
        /// properties are null rather than empty, because the constructors that replace null have
        /// not run.
        /// </summary>
        public AudioPlaybackRequest LastAudioRequest { get; private set; }
        public PlatformCommandRequest LastPlatformRequest { get; private set; }

        private InfrastructureGateway(ModernCurrentSessionStore ModernCurrentSessionStore)
        {
            _currentSessionStore = ModernCurrentSessionStore ?? throw new ArgumentNullException(nameof(ModernCurrentSessionStore));
        }

        public void RegisterSaveHandler(Func<string, bool> handler)
        {
            SaveHandler = handler;
        }

        public void RegisterLoadHandler(Func<string, bool> handler)
        {
            LoadHandler = handler;
        }

        public void RegisterSceneChangeHandler(Func<string, bool> handler)
        {
            SceneChangeHandler = handler;
        }

        public void RegisterAudioPlaybackHandler(Func<AudioPlaybackRequest, bool> handler)
        {
            AudioPlaybackHandler = handler;
        }

        public void RegisterPlatformCommandHandler(Func<PlatformCommandRequest, bool> handler)
        {
            PlatformCommandHandler = handler;
        }


        /// <summary>
        /// Only the word at index 1 is forwarded, and script audio always uses volume 1. The match
        /// is against lowercase literals, so e.g. "playbgm" with word 1 "title" becomes
        /// TryPlayBgm("title", 1f). Unknown names return false without a warning.
        /// </summary>
        public bool TryHandleCommand(ScriptCommandRequest request)
        {
            ModernDebugTrace.Log(
                "Infrastructure",
                "infrastructure command received. name=" + request.NormalizedCommandName + ", words=" + request.JoinWords(0, " | "));
            return request.NormalizedCommandName switch
            {
                "playbgm" => TryPlayBgm(request.GetWordOrEmpty(1), 1f),
                "stopbgm" => TryStopBgm(request.GetWordOrEmpty(1)),
                "pausebgm" => TryPauseBgm(request.GetWordOrEmpty(1)),
                "resumebgm" => TryResumeBgm(request.GetWordOrEmpty(1)),
                "playse" => TryPlaySe(request.GetWordOrEmpty(1), 1f),
                "stopse" => TryStopSe(request.GetWordOrEmpty(1)),
                "steam" => TryCallPlatform(new PlatformCommandRequest("steam", request.GetWordOrEmpty(1))),
                _ => false,
            };
        }

        /// <summary>
        /// SaveRequest turns null into an empty string, so a null slot reaches the whitespace check
        /// and is rejected with a warning instead of throwing.
        /// </summary>
        public bool TrySave(string slotId)
        {
            return TrySave(new SaveRequest(slotId));
        }

        public bool TrySave(SaveRequest request)
        {
            // A blank or whitespace-only slot is rejected before any state changes, so
            // LastSaveSlotId keeps its previous value.
            if (string.IsNullOrWhiteSpace(request.SlotId))
            {
                ModernDebugTrace.Warning("Infrastructure", "save rejected: SlotId is empty.");
                return false;
            }

            LastSaveSlotId = request.SlotId;
            // The && short-circuit means the handler is called only when it is registered. If the
            // handler throws, LastSaveSlotId has already changed and the log line is skipped.
            var handled = SaveHandler != null && SaveHandler(request.SlotId);
            ModernDebugTrace.Log("Infrastructure", $"save requested. slotId={request.SlotId}, handled={handled}");
            return handled;
        }

        public bool TryLoad(string slotId)
        {
            return TryLoad(new LoadRequest(slotId));
        }

        /// <summary>
        /// Same validate, record, dispatch and log order as TrySave, applied to load slots.
        /// </summary>
        public bool TryLoad(LoadRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.SlotId))
            {
                ModernDebugTrace.Warning("Infrastructure", "load rejected: SlotId is empty.");
                return false;
            }

            LastLoadSlotId = request.SlotId;
            var handled = LoadHandler != null && LoadHandler(request.SlotId);
            ModernDebugTrace.Log("Infrastructure", $"load requested. slotId={request.SlotId}, handled={handled}");
            return handled;
        }

        public bool TryChangeScene(string sceneName)
        {
            return TryChangeScene(new SceneChangeRequest(sceneName));
        }

        /// <summary>
        /// Same order again for scene names. A whitespace-only name such as "  " is rejected and
        /// LastSceneName is left unchanged.
        /// </summary>
        public bool TryChangeScene(SceneChangeRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.SceneName))
            {
                ModernDebugTrace.Warning("Infrastructure", "scene change rejected: SceneName is empty.");
                return false;
            }

            LastSceneName = request.SceneName;
            var handled = SceneChangeHandler != null && SceneChangeHandler(request.SceneName);
            ModernDebugTrace.Log("Infrastructure", $"scene change requested. sceneName={request.SceneName}, handled={handled}");
            return handled;
        }

        /// <summary>
        /// A negative volume becomes 0 inside the request constructor. The adapter treats 0 as "use
        /// the clip's default volume".
        /// </summary>
        public bool TryPlayBgm(string bgmId, float volume = 1f)
        {
            return TryHandleAudio(new AudioPlaybackRequest(AudioPlaybackAction.PlayBgm, bgmId, volume));
        }

        /// <summary>
        /// Stop, pause and resume do not require an id, so a blank id passes validation. For
        /// example, "stopbgm" with no argument still clears the current BGM in the session store.
        /// </summary>
        public bool TryStopBgm(string bgmId)
        {
            return TryHandleAudio(new AudioPlaybackRequest(AudioPlaybackAction.StopBgm, bgmId, 1f));
        }

        public bool TryPauseBgm(string bgmId)
        {
            return TryHandleAudio(new AudioPlaybackRequest(AudioPlaybackAction.PauseBgm, bgmId, 1f));
        }

        public bool TryResumeBgm(string bgmId)
        {
            return TryHandleAudio(new AudioPlaybackRequest(AudioPlaybackAction.ResumeBgm, bgmId, 1f));
        }

        public bool TryPlaySe(string seId, float volume = 1f)
        {
            return TryHandleAudio(new AudioPlaybackRequest(AudioPlaybackAction.PlaySe, seId, volume));
        }

        public bool TryStopSe(string seId)
        {
            return TryHandleAudio(new AudioPlaybackRequest(AudioPlaybackAction.StopSe, seId, 1f));
        }

        public bool TryHandleAudio(AudioPlaybackRequest request)
        {
            // A blank id is rejected only for PlayBgm and PlaySe. The other four actions go
            // through even with an empty id.
            if (request.RequiresAudioId && string.IsNullOrWhiteSpace(request.AudioId))
            {
                ModernDebugTrace.Warning(
                    "Infrastructure",
                    $"audio request rejected: action={request.Action}, audioId is empty.");
                return false;
            }

            LastAudioRequest = request;
            // Session state is updated before the handler and whatever it returns. For example,
            // PlayBgm "title" with no handler registered still sets the current BGM to "title",
            // and the method returns false.
            ApplyAudioCurrentState(request);
            var handled = AudioPlaybackHandler != null && AudioPlaybackHandler(request);
            ModernDebugTrace.Log(
                "Infrastructure",
                $"audio requested. action={request.Action}, audioId={request.AudioId}, volume={request.Volume}, handled={handled}");
            return handled;
        }

        public bool TryCallPlatform(PlatformCommandRequest request)
        {
            // CommandName is an alias of CommandId, so this checks the command id the request was
            // built with.
            if (string.IsNullOrWhiteSpace(request.CommandName))
            {
                ModernDebugTrace.Warning("Infrastructure", "platform request rejected: CommandName is empty.");
                return false;
            }

            LastPlatformRequest = request;
            var handled = PlatformCommandHandler != null && PlatformCommandHandler(request);
            ModernDebugTrace.Log("Infrastructure", $"platform requested. commandName={request.CommandName}, handled={handled}");
            return handled;
        }

        /// <summary>
        /// Reports only whether each delegate is non-null at this moment. It says nothing about
        /// whether a handler succeeds.
        /// </summary>
        public InfrastructureGatewaySnapshot CreateSnapshot()
        {
            return new InfrastructureGatewaySnapshot(
                SaveHandler != null,
                LoadHandler != null,
                SceneChangeHandler != null,
                AudioPlaybackHandler != null,
                PlatformCommandHandler != null);
        }

        private void ApplyAudioCurrentState(AudioPlaybackRequest request)
        {
            // PlayBgm and StopBgm both clear the paused flag; StopBgm also sets the current BGM to
            // empty. Pause and Resume change only the flag and keep the id. SE ids are added or
            // removed as given, and for StopSe the id may be empty.
            switch (request.Action)
            {
                case AudioPlaybackAction.PlayBgm:
                    _currentSessionStore.SetCurrentBgm(request.AudioId);
                    _currentSessionStore.SetBgmPaused(false);
                    break;
                case AudioPlaybackAction.StopBgm:
                    _currentSessionStore.SetCurrentBgm(string.Empty);
                    _currentSessionStore.SetBgmPaused(false);
                    break;
                case AudioPlaybackAction.PauseBgm:
                    _currentSessionStore.SetBgmPaused(true);
                    break;
                case AudioPlaybackAction.ResumeBgm:
                    _currentSessionStore.SetBgmPaused(false);
                    break;
                case AudioPlaybackAction.PlaySe:
                    _currentSessionStore.AddActiveSe(request.AudioId);
                    break;
                case AudioPlaybackAction.StopSe:
                    _currentSessionStore.RemoveActiveSe(request.AudioId);
                    break;
            }
        }
    }

    /// <summary>
    /// Immutable copy of handler presence taken by CreateSnapshot. It does not follow later
    /// Register calls.
    /// </summary>
    public readonly struct InfrastructureGatewaySnapshot
    {
        public InfrastructureGatewaySnapshot(
            bool hasSaveHandler,
            bool hasLoadHandler,
            bool hasSceneChangeHandler,
            bool hasAudioPlaybackHandler,
            bool hasPlatformCommandHandler)
        {
            HasSaveHandler = hasSaveHandler;
            HasLoadHandler = hasLoadHandler;
            HasSceneChangeHandler = hasSceneChangeHandler;
            HasAudioPlaybackHandler = hasAudioPlaybackHandler;
            HasPlatformCommandHandler = hasPlatformCommandHandler;
        }

        public bool HasSaveHandler { get; }
        public bool HasLoadHandler { get; }
        public bool HasSceneChangeHandler { get; }
        public bool HasAudioPlaybackHandler { get; }
        public bool HasPlatformCommandHandler { get; }

        public string GetSummary()
        {
            return $"save={HasSaveHandler}, load={HasLoadHandler}, scene={HasSceneChangeHandler}, audio={HasAudioPlaybackHandler}, platform={HasPlatformCommandHandler}";
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }

    /// <summary>
    /// A null slot id becomes an empty string, so the gateway's whitespace check covers null as
    /// well.
    /// </summary>
    public readonly struct LoadRequest
    {
        public LoadRequest(string slotId)
        {
            SlotId = slotId ?? string.Empty;
        }

        public string SlotId { get; }

        public string GetSummary()
        {
            return $"slotId={SlotId}";
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }
}
