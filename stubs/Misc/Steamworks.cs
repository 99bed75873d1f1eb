// Stand-in for Steamworks.NET: achievements set through SteamUserStats are kept in memory (cleared when the
// engine boots) and written to the log; nothing talks to Steam.
using System.Collections.Generic;
using UnityEngine;

namespace Steamworks
{
    public static class SteamUserStats
    {
        static readonly List<string> _achieved = new List<string>();

        static SteamUserStats() => Engine.ResetPhase += () => _achieved.Clear();

        public static bool SetAchievement(string pchName)
        {
            if (string.IsNullOrEmpty(pchName)) return false;
            if (!_achieved.Contains(pchName)) _achieved.Add(pchName);
            Debug.Log($"Steam achievement set: {pchName}");
            return true;
        }

        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            pbAchieved = _achieved.Contains(pchName);
            return !string.IsNullOrEmpty(pchName);
        }

        public static bool StoreStats()
        {
            Debug.Log($"Steam stats stored: {_achieved.Count} achievement(s) unlocked ({string.Join(", ", _achieved)})");
            return true;
        }
    }
}
