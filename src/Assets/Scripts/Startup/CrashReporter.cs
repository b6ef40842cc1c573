using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace QuataZo
{
    /// <summary>Silently files any unhandled exception to the dev inbox, tagged
    /// [auto-crash] and carrying the stack trace. The player never sees an error.
    /// Capped per session so a loop-exception can't flood the shared inbox.</summary>
    public static class CrashReporter
    {
        private const int MaxPerSession = 3;
        private static int _sent;
        private static bool _reporting;
        private static readonly HashSet<string> _seen = new HashSet<string>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install()
        {
            if (Application.isEditor) return;
            Application.logMessageReceived += OnLog;
        }

        static void OnLog(string condition, string stackTrace, LogType type)
        {
            if (type != LogType.Exception || _reporting || _sent >= MaxPerSession) return;
            // Keyed on message text only; a different stack trace doesn't make it new.
            if (!_seen.Add(condition)) return;          // same crash once per session
            // Blocks re-entry, so an exception logged while sending isn't reported recursively.
            _reporting = true;
            try
            {
                // Counted before sending, so a send that throws still uses one of the three.
                _sent++;
                string scene = SceneManager.GetActiveScene().name;
                string bt = string.IsNullOrEmpty(stackTrace) ? "" : stackTrace.Length > 600 ? stackTrace.Substring(0, 600) : stackTrace;
                int lvl = 0;
                // A missing session, party or hero reports level 0.
                try { lvl = GameSession.Instance.Party.Hero.Level; } catch { }
                CoopClient.Instance.SendFeedback("[auto-crash] " + condition + "\n" + bt, scene, lvl);
            }
            catch { }
            finally { _reporting = false; }
        }
    }
}
