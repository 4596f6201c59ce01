/*
 * Queues units spawned from the custom blueprint and attaches the custom setup to them afterward.
 * A Harmony postfix on the blueprint's Spawn overload with an out parameter adds matching units to
 * a pending list. Flush moves the list into a reusable work list and runs Attach on each unit.
 * Flush is called from the plugin's Update and LateUpdate and from a camera pre-cull callback, so
 * queued units are set up before the next camera culls. Clear empties the queue and removes the
 * camera callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PriviTix.Ultron
{
    internal static class UltronSpawn
    {
        private static readonly List<Component> pending = new List<Component>();
        private static readonly List<Component> work = new List<Component>();
        private static bool camHooked;

        internal static int Install(Harmony h)
        {
            Type bp = R.Type("Landfall.TABS.UnitBlueprint");
            if (bp == null) { Log.WarnOnce("spawnhook", "UnitBlueprint missing: Ultron attaches on the periodic scan only."); return 0; }
            // Of the public Spawn methods that have an out parameter, picks the one with the most
            // parameters.
            var m = bp.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(x => x.Name == "Spawn")
                .OrderByDescending(x => x.GetParameters().Length)
                .FirstOrDefault(x => x.GetParameters().Any(p => p.IsOut));
            if (m == null) { Log.WarnOnce("spawnhook_m", "UnitBlueprint.Spawn(.., out Unit, ..) missing."); return 0; }
            // Low priority makes this postfix run after postfixes with higher priority.
            h.Patch(m, null, new HarmonyMethod(typeof(UltronSpawn).GetMethod("AfterSpawn", BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.Low });
            // camHooked stops the camera callback from being added twice when Install runs again.
            if (!camHooked) { Camera.onPreCull += PreCull; camHooked = true; }
            return 1;
        }

        /// <summary>
        /// __result is the return value injected by Harmony; only its first GameObject is checked.
        /// </summary>
        private static void AfterSpawn(GameObject[] __result)
        {
            try
            {
                if (__result == null || __result.Length == 0 || !__result[0] || UWorld.UnitType == null) return;
                var unit = __result[0].GetComponent(UWorld.UnitType);
                if (!unit || R.Get(unit, "unitBlueprint") != UltronPlugin.Blueprint) return;
                object data = R.Get(unit, "data");
                // A non-positive maxHealth is set to the current health, or to 100 when health
                // can't be read.
                if (data != null && R.Get<float>(data, "maxHealth", 0f) <= 0f) R.Set(data, "maxHealth", R.Get<float>(data, "health", 100f));
                pending.Add(unit);
            }
            catch (Exception e) { Log.WarnOnce("spawn_post", "Ultron spawn hook skipped a unit: " + e.GetBaseException().Message); }
        }

        private static void PreCull(Camera c)
        {
            if (pending.Count > 0) Flush();
        }

        internal static void Flush()
        {
            if (pending.Count == 0) return;
            // Because the loop iterates over the copy, units queued during Attach wait for the
            // next flush instead of changing the list mid-loop.
            work.Clear(); work.AddRange(pending); pending.Clear();
            foreach (var unit in work)
            {
                // Skips units destroyed since they were queued.
                if (!unit) continue;
                // A failure for one unit is logged once and the remaining units are still
                // attached.
                try { UltronPlugin.Attach(UWorld.Register(unit)); }
                catch (Exception e) { Log.WarnOnce("flush_" + unit.GetInstanceID(), "Ultron immediate setup failed: " + e.GetBaseException().Message); }
            }
            work.Clear();
        }

        internal static void Clear()
        {
            pending.Clear();
            if (camHooked) { Camera.onPreCull -= PreCull; camHooked = false; }
        }
    }
}
