/*
 * Wraps a BepInEx log source so calls are dropped quietly until Source is assigned, though Error
 * still counts each call. WarnOnce logs once per key. Throttled logs at most once per interval of
 * unscaled time per key. Both keep that state for the life of the process.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace PriviTix.Ultron
{
    internal static class Log
    {
        internal static ManualLogSource Source;
        internal static bool Verbose;
        internal static int Errors;
        private static readonly HashSet<string> warned = new HashSet<string>();
        private static readonly Dictionary<string, float> throttle = new Dictionary<string, float>();

        internal static void Info(string s) { if (Source != null) Source.LogInfo(s); }
        internal static void Debug(string s) { if (Verbose && Source != null) Source.LogInfo(s); }
        internal static void Error(string s) { Errors++; if (Source != null) Source.LogError(s); }

        internal static void WarnOnce(string key, string s)
        {
            if (warned.Add(key) && Source != null) Source.LogWarning(s);
        }

        internal static void Throttled(string key, float interval, string s)
        {
            float next;
            // The first call for a key always logs; later calls are skipped until the stored time
            // passes.
            if (throttle.TryGetValue(key, out next) && Time.unscaledTime < next) return;
            throttle[key] = Time.unscaledTime + interval;
            Info(s);
        }
    }
}
