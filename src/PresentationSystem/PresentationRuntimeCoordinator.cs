/*
 * Single process-wide entry point for presentation. It owns one instance of each presentation
 * service, routes script commands to handlers registered by name, and after each change projects a
 * fresh snapshot of all services into the current session store. Script commands go through
 * TryHandleCommand, frame updates through Tick, and the staff roll and click effects have their
 * own methods. Every successful call on these paths ends with ApplyRuntimeProjection. Queries such
 * as HasScreenFade build a new state object on each read instead of caching one.
 */
using System;
using System.Collections.Generic;
using NovelGame.CommandSystem;
using NovelGame.CurrentSystem;
using NovelGame.DebugSystem;
using NovelGame.FlowSystem;
using UnityEngine;

namespace NovelGame.PresentationSystem
{
    public sealed class PresentationRuntimeCoordinator : IStaffRollRequestSink
    {
        /// <summary>
        /// Created during type initialization with ModernCurrentSessionStore.Instance, so that
        /// store must be usable the first time any member of this class is touched.
        /// </summary>
        private static readonly PresentationRuntimeCoordinator _instance = new PresentationRuntimeCoordinator(ModernCurrentSessionStore.Instance);

        private readonly PresentationCurrentStateProjector _currentStateProjector;
        private readonly ImagePresentationService _imagePresentationService = new ImagePresentationService();
        private readonly WindowPresentationService _windowPresentationService = new WindowPresentationService();
        private readonly TextOverlayPresentationService _textOverlayPresentationService = new TextOverlayPresentationService();
        private readonly ProgressPresentationService _progressPresentationService = new ProgressPresentationService();
        private readonly ScreenFadePresentationService _screenFadePresentationService = new ScreenFadePresentationService();
        private readonly StaffRollPresentationService _staffRollPresentationService = new StaffRollPresentationService();
        private readonly ClickFeedbackEffectService _clickFeedbackEffectService = new ClickFeedbackEffectService();
        /// <summary>
        /// Maps a command name to its handler, matched case-sensitively, so callers must pass the
        /// normalized name the handlers list.
        /// </summary>
        private readonly Dictionary<string, IPresentationCommandHandler> _commandHandlerRegistry = new Dictionary<string, IPresentationCommandHandler>(StringComparer.Ordinal);

        /// <summary>
        /// Set before the handler lookup, so it also records commands that no handler accepts.
        /// </summary>
        public string LastRequestCommandName { get; private set; } = string.Empty;

        public string LastRequestPayload { get; private set; } = string.Empty;

        private PresentationRuntimeCoordinator(ModernCurrentSessionStore ModernCurrentSessionStore)
        {
            _currentStateProjector = new PresentationCurrentStateProjector(ModernCurrentSessionStore);
            RegisterDefaultHandlers();
        }

        public static PresentationRuntimeCoordinator Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// These three properties each call CreateState on their own, so reading all three builds
        /// three states.
        /// </summary>
        public bool HasScreenFade
        {
            get { return _screenFadePresentationService.CreateState().IsActive; }
        }

        public float ScreenFadeAlpha
        {
            get { return _screenFadePresentationService.CreateState().Alpha; }
        }

        public string ScreenFadeDirection
        {
            get { return _screenFadePresentationService.CreateState().Direction; }
        }

        /// <summary>
        /// Advance is blocked only while an overlay is active and its state says it blocks.
        /// </summary>
        public bool IsAdvanceBlocked
        {
            get { return _textOverlayPresentationService.HasActiveOverlay && _textOverlayPresentationService.CreateState().BlocksAdvance; }
        }

        public bool TryHandleCommand(ScriptCommandRequest request)
        {
            RememberRequest(request);
            ModernDebugTrace.Log(
                "Presentation",
                $"CommandName: {request.NormalizedCommandName} Payload: {request.JoinWords(1)}");

            if (!_commandHandlerRegistry.TryGetValue(request.NormalizedCommandName, out IPresentationCommandHandler handler))
            {
                ModernDebugTrace.Warning(
                    "Presentation",
                    $"Command handlerが見つかません\nCommandName: {request.NormalizedCommandName} Payload: {request.JoinWords(1)}");
                return false;
            }

            // On a false result nothing is projected and the caller receives false.
            if (!handler.TryHandle(request))
            {
                ModernDebugTrace.Warning(
                    "Presentation",
                    $"Commandの処理に失敗しました\nCommandName: {request.NormalizedCommandName} Payload: {request.JoinWords(1)}");
                return false;
            }

            ModernDebugTrace.Log(
                "Presentation",
                $"ProjectToCurrent: {request.NormalizedCommandName} Payload: {request.JoinWords(1)}");
            // Every successful command re-projects all services, not only the one the command
            // touched.
            _currentStateProjector.ApplyRuntimeProjection(CreateSnapshot());
            return true;
        }

        public bool CanHandleCommand(string commandName)
        {
            // Unlike TryHandleCommand, this rejects blank names; in both, the match is
            // case-sensitive.
            return !string.IsNullOrWhiteSpace(commandName) && _commandHandlerRegistry.ContainsKey(commandName);
        }

        public IReadOnlyCollection<string> GetRegisteredCommandNames()
        {
            // Returns a copy, so callers cannot change the registry through it.
            var commandNames = new string[_commandHandlerRegistry.Keys.Count];
            _commandHandlerRegistry.Keys.CopyTo(commandNames, 0);
            return commandNames;
        }

        /// <summary>
        /// Gathers one state from each of the seven services; the projector applies them in the
        /// order the snapshot returns them.
        /// </summary>
        public PresentationSnapshot CreateSnapshot()
        {
            return new PresentationSnapshot(
                _imagePresentationService.CreateState(),
                _windowPresentationService.CreateState(),
                _textOverlayPresentationService.CreateState(),
                _progressPresentationService.CreateState(),
                _screenFadePresentationService.CreateState(),
                _staffRollPresentationService.CreateState(),
                _clickFeedbackEffectService.CreateState());
        }

        public ImagePresentationState CreateImageState()
        {
            return _imagePresentationService.CreateState();
        }

        public TextOverlayState CreateTextOverlayState()
        {
            return _textOverlayPresentationService.CreateState();
        }

        public ProgressPresentationState CreateProgressState()
        {
            return _progressPresentationService.CreateState();
        }

        public ScreenFadePresentationState CreateScreenFadeState()
        {
            return _screenFadePresentationService.CreateState();
        }

        public StaffRollPresentationState CreateStaffRollState()
        {
            return _staffRollPresentationService.CreateState();
        }

        public ClickFeedbackState CreateClickFeedbackState()
        {
            return _clickFeedbackEffectService.CreateState();
        }

        /// <summary>
        /// Only the four time-driven services advance here; the image, window and progress services
        /// change only through the registered handlers. The projection runs after the ticks, so it
        /// sees this frame's values.
        /// </summary>
        public void Tick(float deltaTime)
        {
            _textOverlayPresentationService.Tick(deltaTime);
            _screenFadePresentationService.Tick(deltaTime);
            _staffRollPresentationService.Tick(deltaTime);
            _clickFeedbackEffectService.Tick(deltaTime);
            _currentStateProjector.ApplyRuntimeProjection(CreateSnapshot());
        }

        public void StartStaffRoll(string staffRollId)
        {
            ModernDebugTrace.Log("Presentation", $"StaffRollId: {staffRollId}");
            _staffRollPresentationService.Show(new StaffRollPresentationRequest(staffRollId, true));
            // The staff roll is projected at once instead of on the next Tick.
            _currentStateProjector.ApplyRuntimeProjection(CreateSnapshot());
        }

        public void StopStaffRoll()
        {
            ModernDebugTrace.Log("Presentation", "staff roll stopped.");
            _staffRollPresentationService.Clear();
            _currentStateProjector.ApplyRuntimeProjection(CreateSnapshot());
        }

        public void TriggerClickEffect(string sourceId, Vector2 screenPosition)
        {
            ModernDebugTrace.Log("Presentation", $"SourceId: {sourceId} ScreenPosition: {screenPosition}");
            _clickFeedbackEffectService.Trigger(new ClickFeedbackRequest(sourceId, screenPosition));
            _currentStateProjector.ApplyRuntimeProjection(CreateSnapshot());
        }

        /// <summary>
        /// Registration order matters: if two handlers list the same name, the first one registered
        /// keeps it.
        /// </summary>
        private void RegisterDefaultHandlers()
        {
            RegisterHandler(new ImagePresentationCommandHandler(_imagePresentationService));
            RegisterHandler(new OverlayPresentationCommandHandler(_textOverlayPresentationService, _screenFadePresentationService, _windowPresentationService));
            RegisterHandler(new ProgressPresentationCommandHandler(_progressPresentationService));
        }

        private void RememberRequest(ScriptCommandRequest request)
        {
            LastRequestCommandName = request.NormalizedCommandName;
            // The payload joins the words from 1 onward with commas, while the log lines call
            // JoinWords(1) with its default separator.
            LastRequestPayload = request.JoinWords(1, ",");
        }

        private void RegisterHandler(IPresentationCommandHandler handler)
        {
            if (handler == null || handler.SupportedCommandNames == null)
            {
                return;
            }

            // Null or empty names are skipped, and a repeated name never overwrites an earlier
            // handler.
            foreach (string commandName in handler.SupportedCommandNames)
            {
                if (string.IsNullOrEmpty(commandName))
                {
                    continue;
                }

                if (!_commandHandlerRegistry.ContainsKey(commandName))
                {
                    _commandHandlerRegistry.Add(commandName, handler);
                }
            }
        }
    }
}
