/*
 * Value types for mode transition rules. A rule matches on the current GameSystemMode, an
 * interaction event selector and optionally a source content id. Matches needs exact mode and
 * selector equality. It then accepts any source when the rule's content id is empty or "*", and
 * otherwise requires an exact, case-sensitive match. CreateRequest turns a rule into a valid
 * TransitionRequest, while None is the result with IsValid false.
 */
namespace NovelGame.InputSystem
{
    using System;
    using NovelGame.CurrentSystem;

    public readonly struct TransitionRequest
    {
        /// <summary>
        /// IsValid is false, so NextState here must not be acted on.
        /// </summary>
        public static readonly TransitionRequest None = new TransitionRequest(false, GameSystemMode.Novel);

        public TransitionRequest(GameSystemMode nextState)
            : this(true, nextState)
        {
        }

        private TransitionRequest(bool isValid, GameSystemMode nextState)
        {
            IsValid = isValid;
            NextState = nextState;
        }

        public bool IsValid { get; }
        public GameSystemMode NextState { get; }
    }

    public readonly struct InteractionEventSelector : IEquatable<InteractionEventSelector>
    {
        /// <summary>
        /// Non-command selectors always carry Confirm, so two selectors of the same kind are equal.
        /// ForCommand is the only way to set another command.
        /// </summary>
        public InteractionEventSelector(InteractionEventKind kind)
            : this(kind, InteractionCommand.Confirm)
        {
        }

        private InteractionEventSelector(InteractionEventKind kind, InteractionCommand command)
        {
            Kind = kind;
            Command = command;
        }

        public InteractionEventKind Kind { get; }
        public InteractionCommand Command { get; }

        public static InteractionEventSelector ForCommand(InteractionCommand command)
        {
            return new InteractionEventSelector(InteractionEventKind.Command, command);
        }

        public bool Equals(InteractionEventSelector other)
        {
            return Kind == other.Kind && Command == other.Command;
        }

        public override bool Equals(object obj)
        {
            return obj is InteractionEventSelector selector && Equals(selector);
        }

        public override int GetHashCode()
        {
            // Equal selectors give equal hashes. For example, with Kind as 1 and Command as 2, the
            // hash is 397 ^ 2 = 399.
            return ((int)Kind * 397) ^ (int)Command;
        }
    }

    public readonly struct TransitionRule
    {
        /// <summary>
        /// Wildcard content id that matches any source, including a null one.
        /// </summary>
        public const string AnySourceContent = "*";

        public TransitionRule(
            GameSystemMode sourceState,
            InteractionEventSelector eventSelector,
            GameSystemMode nextState,
            string sourceContentId = null,
            string guardId = null)
        {
            SourceState = sourceState;
            EventSelector = eventSelector;
            NextState = nextState;
            SourceContentId = sourceContentId;
            GuardId = guardId;
        }

        public GameSystemMode SourceState { get; }
        public InteractionEventSelector EventSelector { get; }
        public string SourceContentId { get; }
        /// <summary>
        /// Matches does not look at GuardId or HasGuard.
        /// </summary>
        public string GuardId { get; }
        public GameSystemMode NextState { get; }
        /// <summary>
        /// Both null and "" mean the rule has no content selector.
        /// </summary>
        public bool HasSourceContentSelector => !string.IsNullOrEmpty(SourceContentId);
        public bool HasGuard => !string.IsNullOrEmpty(GuardId);

        public bool Matches(GameSystemMode currentState, InteractionEventSelector eventSelector, string sourceContentId = null)
        {
            if (SourceState != currentState || !EventSelector.Equals(eventSelector))
            {
                return false;
            }

            // For example, a rule with no id or "*" matches a null source, while a rule with id
            // "menu" matches only "menu".
            if (!HasSourceContentSelector || SourceContentId == AnySourceContent)
            {
                return true;
            }

            // String == is ordinal and case-sensitive, so "Menu" does not match "menu", and a null
            // source fails against any concrete id.
            return SourceContentId == sourceContentId;
        }

        public TransitionRequest CreateRequest()
        {
            // Always produces a valid request for this rule's next mode.
            return new TransitionRequest(NextState);
        }
    }
}
