/*
 * Pairs one command name with the route target that owns it; ScriptCommandRouteCatalog holds these
 * pairs, and nothing here executes the command.
 */
namespace NovelGame.CommandSystem
{
    /// <summary>
    /// コマンド名と、そのコマンドを受け取る既存 owner の対応表から参照する薄い定義。
    /// 振り分け判定だけを持ち、実際のシーン・画像・会話・フラグ変更は行わない。
    /// </summary>
    public readonly struct ScriptCommandRouteDefinition
    {
        public ScriptCommandRouteDefinition(string commandName, ScriptCommandRouteTarget routeTarget)
        {
            // A null name is stored as empty, which matches no normalized command name.
            CommandName = commandName ?? string.Empty;
            RouteTarget = routeTarget;
        }

        public string CommandName { get; }
        public ScriptCommandRouteTarget RouteTarget { get; }

        public string GetSummary()
        {
            return $"command={CommandName}, target={RouteTarget}";
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }
}
