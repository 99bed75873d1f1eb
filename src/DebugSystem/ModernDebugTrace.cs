/*
 * Wraps Unity's Debug.Log, LogWarning and LogError with a shared Enabled switch and a common
 * "[Modern/area] message" format. Turning Enabled off silences all three levels at once, errors
 * included.
 */
using UnityEngine;

namespace NovelGame.DebugSystem
{
    public static class ModernDebugTrace
    {
        public static bool Enabled { get; set; } = true;

        public static void Log(string area, string message, Object context = null)
        {
            if (!Enabled)
            {
                return;
            }

            Debug.Log(Format(area, message), context);
        }

        public static void Warning(string area, string message, Object context = null)
        {
            if (!Enabled)
            {
                return;
            }

            Debug.LogWarning(Format(area, message), context);
        }

        public static void Error(string area, string message, Object context = null)
        {
            if (!Enabled)
            {
                return;
            }

            Debug.LogError(Format(area, message), context);
        }

        private static string Format(string area, string message)
        {
            // Blank parts get fallbacks and all other parts are trimmed. Area " Audio " with
            // message "ready" gives "[Modern/Audio] ready", while a null area and null message
            // give "[Modern/Modern] (message is empty)".
            string safeArea = string.IsNullOrWhiteSpace(area) ? "Modern" : area.Trim();
            string safeMessage = string.IsNullOrWhiteSpace(message) ? "(message is empty)" : message.Trim();
            return "[Modern/" + safeArea + "] " + safeMessage;
        }
    }
}
