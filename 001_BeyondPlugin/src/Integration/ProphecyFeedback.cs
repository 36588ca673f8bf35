/*
 * Turns Prophecy errors into a fixed player-facing message while logging each distinct error at
 * most once per 30 seconds.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace Beyond.Plugin.Integration {
    internal static class ProphecyFeedback {
        internal const string Unavailable = "Prophecies need attention. Your saved progress is safe.";
        internal const string OpenFailed = "Prophecies couldn't open. Your saved progress is safe.";
        private static readonly Dictionary<string, float> Logged = new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>
        /// Errors are keyed by type and base message. A key logs again after 30 seconds or when the
        /// clock has gone back, and at 16 keys a new key clears the table first. The returned text
        /// is the caller's message, not the error.
        /// </summary>
        internal static string Report(Exception error, string text = Unavailable) {
            string key = error.GetType().FullName + ":" + error.GetBaseException().Message;
            float now = Time.unscaledTime;
            if (!Logged.TryGetValue(key, out float last) || now < last || now - last >= 30f) {
                if (Logged.Count >= 16 && !Logged.ContainsKey(key)) {
                    Logged.Clear();
                }
                Logged[key] = now;
                BeyondPlugin.Instance?.LoggerForWorld("Prophecies: " + error);
            }

            return text;
        }
    }
}
