/*
 * Wraps game calls that are found by reflection at run time: spawning a unit from a blueprint,
 * locating the team system in the entity world, removing units from its win-condition lists,
 * killing a unit through its health component's Die, and destroying units. Methods are chosen by
 * name and parameter shape, and the spawn method and team-system type are cached in static fields
 * once a lookup succeeds, so a failed lookup is tried again on the next call. Kill and Retire both
 * call RemoveVictory, so a dead or removed unit no longer counts toward its team's win. Most
 * failures are logged once and swallowed.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace PriviTix.Ultron
{
    /// <summary>
    /// Runtime API probes used by Ultron. No TABS.dll is referenced while compiling.
    /// Signature selection prevents future overload changes from calling the wrong method.
    /// </summary>
    internal static class UltronNative
    {
        /// <summary>
        /// Every lookup here searches public and non-public, instance and static members.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
        /// <summary>
        /// Resolved from the first blueprint passed in and then reused for every later blueprint.
        /// </summary>
        private static MethodInfo spawn;
        private static Type teamSystemType;

        /// <summary>
        /// Returns the unit component of what Spawn produced, or null if the blueprint is null, no
        /// matching Spawn exists, or the result holds no unit.
        /// </summary>
        internal static Component Spawn(object blueprint, Vector3 at, Vector3 facing, int team)
        {
            if (blueprint == null) return null;
            if (spawn == null)
                spawn = blueprint.GetType().GetMethods(Flags).FirstOrDefault(m => m.Name == "Spawn"
                    && m.GetParameters().Length == 5 && m.GetParameters()[0].ParameterType == typeof(Vector3));
            if (spawn == null) { Log.WarnOnce("spawn_sig", "Native UnitBlueprint.Spawn(Vector3,Quaternion,Team,float,UnitPoolInfo?) not found: drones disabled."); return null; }
            var ps = spawn.GetParameters();
            // A facing whose squared length is 0.01 or less, such as Vector3.zero, falls back to
            // Vector3.forward so LookRotation gets a usable direction; the int team is converted
            // to the method's own enum type, the float argument is 1 and the last argument is
            // null.
            object spawned = spawn.Invoke(blueprint, new object[] { at, Quaternion.LookRotation(facing.sqrMagnitude > 0.01f ? facing : Vector3.forward), Enum.ToObject(ps[2].ParameterType, team), 1f, null });
            Component c = null;
            // When the result is a collection, takes the first GameObject or Component entry that
            // carries a unit component.
            if (spawned is IEnumerable en) foreach (var o in en) { var go = o as GameObject; var b = o as Component; c = go ? go.GetComponent(UWorld.UnitType) : (b ? b.GetComponent(UWorld.UnitType) : null); if (c) break; }
            // If nothing was found, treats the result itself as a single GameObject or Component.
            if (!c) { var go = spawned as GameObject; var b = spawned as Component; c = go ? go.GetComponent(UWorld.UnitType) : (b ? b.GetComponent(UWorld.UnitType) : null); }
            return c;
        }

        /// <summary>
        /// Finds TeamSystem by name in the assembly that defines the unit type, then asks the
        /// entity world for it through a parameterless generic getter; returns null when the type,
        /// the world or the getter is missing.
        /// </summary>
        private static object TeamSystem()
        {
            if (teamSystemType == null)
            {
                Assembly tabs = UWorld.UnitType.Assembly;
                Type[] types;
                try { types = tabs.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                teamSystemType = types.FirstOrDefault(t => t.Name == "TeamSystem");
            }
            Type wt = R.Type("Unity.Entities.World");
            // Falls back to DefaultGameObjectInjectionWorld when Active gives nothing.
            var world = R.Get(wt, "Active") ?? R.Get(wt, "DefaultGameObjectInjectionWorld");
            if (teamSystemType == null || world == null) return null;
            var m = world.GetType().GetMethods(Flags).FirstOrDefault(mm =>
                (mm.Name == "GetOrCreateManager" || mm.Name == "GetOrCreateSystem" || mm.Name == "GetExistingSystem")
                && mm.IsGenericMethodDefinition && mm.GetParameters().Length == 0);
            return m == null ? null : m.MakeGenericMethod(teamSystemType).Invoke(world, null);
        }

        /// <summary>Removes the unit from TeamSystem's per-team winning group.</summary>
        internal static void RemoveVictory(Component unit)
        {
            try
            {
                // If the lookup does not produce a dictionary, nothing is removed.
                if (!(R.Get(TeamSystem(), "m_winConditionUnits") is IDictionary groups)) return;
                // Each value that is a list has every copy of the unit removed, not only the
                // first.
                foreach (object value in groups.Values)
                    if (value is IList list)
                        while (list.Contains(unit)) list.Remove(unit);
            }
            catch (Exception e) { Log.WarnOnce("victory_remove", "Victory unregister failed: " + e.GetBaseException().Message); }
        }

        /// <summary>
        /// Prefers a one-parameter Die that takes the unit type, then accepts any one-parameter
        /// Die; returns null when neither exists or health is null.
        /// </summary>
        private static MethodInfo Die(object health)
        {
            if (health == null) return null;
            var m = health.GetType().GetMethods(Flags).FirstOrDefault(x => x.Name == "Die"
                && x.GetParameters().Length == 1 && x.GetParameters()[0].ParameterType == UWorld.UnitType);
            return m ?? health.GetType().GetMethods(Flags).FirstOrDefault(x => x.Name == "Die" && x.GetParameters().Length == 1);
        }

        /// <summary>
        /// Does nothing for a missing, destroyed or already dead unit.
        /// </summary>
        internal static void Kill(UUnit u)
        {
            if (u == null || !u.Unit || !u.Alive) return;
            try
            {
                MethodInfo m = Die(u.Health);
                // Without a Die method, the unit's dead field is set directly and it is
                // unregistered, and Invalidate is skipped.
                if (m == null) { R.Set(u.Unit, "dead", true); RemoveVictory(u.Unit); return; }
                // Health is set to zero before Die runs.
                u.HealthValue = 0f;
                Type p = m.GetParameters()[0].ParameterType;
                // A bool parameter receives false; any other parameter type, such as the unit
                // type, receives null.
                m.Invoke(u.Health, new object[] { p == typeof(bool) ? (object)false : null });
            }
            catch (Exception e) { Log.WarnOnce("kill_" + u.Id, "Native Die failed for " + u.Id + ": " + e.GetBaseException().Message); }
            // Runs even when Die throws, so the unit still leaves the win lists and its wrapper is
            // invalidated.
            RemoveVictory(u.Unit);
            u.Invalidate();
        }

        /// <summary>
        /// The component is held in a local before Kill, which invalidates the wrapper; the later
        /// steps use only that local.
        /// </summary>
        internal static void Retire(UUnit u)
        {
            if (u == null || !u.Unit) return;
            var c = u.Unit;
            if (u.Alive) Kill(u);
            // Covers units that were not alive, for which Kill is skipped.
            RemoveVictory(c);
            try { var m = R.Method(c.GetType(), "DestroyUnit", 0); if (m != null) m.Invoke(c, null); }
            catch (Exception e) { Log.WarnOnce("destroyunit", "Native DestroyUnit failed: " + e.GetBaseException().Message); }
            // Unity's overloaded null check skips Destroy when the component is already gone.
            if (c) UnityEngine.Object.Destroy(c.gameObject);
        }

        /// <summary>
        /// Adds the other plugin's component by type name, at most once per unit; if that type is
        /// absent, only a warning is logged.
        /// </summary>
        internal static void MarkSynthetic(Component unit)
        {
            Type t = R.Type("PriviTix.StrangeImmunity");
            if (t == null) { Log.WarnOnce("synthetic", "PriviTix.StrangeImmunity not found: Ultron bodies use the default symbiote rules."); return; }
            if (!unit.GetComponent(t)) unit.gameObject.AddComponent(t);
        }
    }
}
