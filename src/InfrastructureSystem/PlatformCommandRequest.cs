/*
 * Immutable platform request made of a command id and an argument, with null inputs turned into
 * empty strings. CommandName is only an alias of CommandId.
 */
namespace NovelGame.InfrastructureSystem
{
    public readonly struct PlatformCommandRequest
    {
        public PlatformCommandRequest(string commandId, string argument)
        {
            CommandId = commandId ?? string.Empty;
            Argument = argument ?? string.Empty;
        }

        public string CommandId { get; }
        /// <summary>
        /// The gateway checks this for blank values before dispatching.
        /// </summary>
        public string CommandName => CommandId;
        public string Argument { get; }

        public string GetSummary()
        {
            return $"commandId={CommandId}, argument={Argument}";
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }
}
