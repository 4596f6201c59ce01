/*
 * Keeps process-wide diagnostic tallies: named counts and float sums that start from zero the
 * first time a key is used, plus a peak altitude. Reset clears all three together.
 */
using System.Collections.Generic;

namespace PriviTix.Ultron
{
    // Diagnostic counters and sums, keyed by name.
    internal static class Diag
    {
        internal static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        internal static readonly Dictionary<string, float> Sums = new Dictionary<string, float>();
        internal static float MaxAltitude;

        internal static void Count(string k) { int n; Counts.TryGetValue(k, out n); Counts[k] = n + 1; }
        internal static void Add(string k, float v) { float x; Sums.TryGetValue(k, out x); Sums[k] = x + v; }
        internal static void Reset() { Counts.Clear(); Sums.Clear(); MaxAltitude = 0f; }
    }
}
