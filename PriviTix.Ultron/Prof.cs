// Per-section timing in Stopwatch ticks, plus a count of reflection reads.
using System.Diagnostics;

namespace PriviTix.Ultron
{
    internal static class Prof
    {
        internal static readonly string[] Names = { "ai", "bodyPhysics", "bodyPose", "plugin", "bolts", "debrisFx" };
        /// <summary>
        /// Indexed in step with Names. Divide by Stopwatch.Frequency for seconds.
        /// </summary>
        internal static readonly long[] Ticks = new long[Names.Length];
        internal static int Reflect;

        internal static bool PauseAI;
        internal static bool HideSkins;
        internal static bool NoHitboxes;

        private static readonly long[] start = new long[Names.Length];
        /// <summary>
        /// Begin and End must pair per index. A nested Begin on the same index overwrites the start.
        /// </summary>
        internal static void Begin(int i) { start[i] = Stopwatch.GetTimestamp(); }
        internal static void End(int i) { Ticks[i] += Stopwatch.GetTimestamp() - start[i]; }

        internal static void Reset()
        {
            for (int i = 0; i < Ticks.Length; i++) Ticks[i] = 0L;
            // The PauseAI, HideSkins and NoHitboxes flags survive Reset.
            Reflect = 0;
        }
    }
}
