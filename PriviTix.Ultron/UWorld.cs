// Physics queries accept only scenery, so a body part never counts as ground.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace PriviTix.Ultron
{
    /// <summary>
    /// Maps any hit collider to a cached UUnit keyed by instance id, and keeps Units as the living
    /// subset. Queries run non-allocating physics calls into two shared buffers, so a caller must
    /// use the results before the next query.
    /// </summary>
    internal static class UWorld
    {
        internal static Type UnitType;
        internal static readonly List<UUnit> Units = new List<UUnit>();

        private static readonly Dictionary<int, UUnit> cache = new Dictionary<int, UUnit>();
        private static MethodInfo service;
        private static int stateFrame = -1;
        private static int stateCached = -1;
        private static float nextScan;
        private static float nextFull;
        /// <summary>
        /// NonAlloc queries fill at most the buffer length, so a query sees at most 32 cast hits
        /// and 96 overlaps.
        /// </summary>
        private static readonly RaycastHit[] buf = new RaycastHit[32];
        private static readonly Collider[] overlap = new Collider[96];
        private static readonly List<int> dead = new List<int>();

        internal static bool Ready()
        {
            // Looked up on each call, though R caches the type after its first successful lookup.
            UnitType = R.Type("Landfall.TABS.Unit");
            if (UnitType == null) return false;
            if (service == null)
            {
                var locator = R.Type("ServiceLocator");
                var gsm = R.Type("Landfall.TABS.GameState.GameStateManager");
                if (locator != null && gsm != null)
                {
                    // The parameterless generic GetService is closed over GameStateManager, so
                    // State can fetch the manager by reflection.
                    var m = locator.GetMethods(BindingFlags.Public | BindingFlags.Static)
                        .FirstOrDefault(x => x.Name == "GetService" && x.IsGenericMethodDefinition && x.GetParameters().Length == 0);
                    if (m != null) service = m.MakeGenericMethod(gsm);
                }
            }
            // True only when both the Unit type and the service getter resolved.
            return service != null;
        }

        internal static int State
        {
            get
            {
                if (service == null) return -1;
                int frame = Time.frameCount;
                // Evaluated at most once per frame. Any exception, or a missing GameState, gives
                // -1.
                if (frame == stateFrame) return stateCached;
                try
                {
                    var gsm = service.Invoke(null, null);
                    var s = R.Get(gsm, "GameState");
                    stateCached = s == null ? -1 : Convert.ToInt32(s);
                }
                catch { stateCached = -1; }
                stateFrame = frame;
                return stateCached;
            }
        }

        internal static bool InBattle { get { return State == 1; } }

        internal static UUnit Get(Component c)
        {
            if (!c || UnitType == null) return null;
            // Enter at whatever piece the ray or query hit: a part, a child
            // object, or the body.
            Component u = UnitType.IsInstanceOfType(c) ? c : c.GetComponentInParent(UnitType);
            if (!u) return null;
            int id = u.GetInstanceID();
            UUnit n;
            // An entry whose Unit was destroyed is replaced rather than returned.
            if (cache.TryGetValue(id, out n) && n.Unit)
                return n;
            // Units without a data member are rejected and not cached, so they are checked again
            // on the next call.
            if (R.Get(u, "data") == null) return null;
            n = new UUnit(u);
            cache[id] = n;
            return n;
        }

        // Adds a unit to Units without waiting for the next scan.
        internal static UUnit Register(Component unit)
        {
            var u = Get(unit);
            // Only a living unit that is not already listed is added. Get has also put it in the
            // cache, so the next Tick rebuild keeps it.
            if (u != null && u.Alive && !Units.Contains(u)) Units.Add(u);
            return u;
        }

        // Rebuilds Units from the cache every 0.25 s; the full
        // FindObjectsOfType pass runs only every 2 s.
        internal static void Tick()
        {
            if (Time.unscaledTime < nextScan) return;
            // Both timers use unscaled time, so scanning goes on while the game is paused.
            nextScan = Time.unscaledTime + 0.25f;

            if (Time.unscaledTime >= nextFull)
            {
                nextFull = Time.unscaledTime + 2f;
                // The full pass only fills the cache through Get; Units itself is rebuilt from the
                // cache below.
                foreach (var o in UnityEngine.Object.FindObjectsOfType(UnitType)) Get(o as Component);
            }
            Units.Clear();
            dead.Clear();
            foreach (var kv in cache)
            {
                if (!kv.Value.Unit) dead.Add(kv.Key);
                else if (kv.Value.Alive) Units.Add(kv.Value);
            }
            // Destroyed entries are removed after the loop, because a Dictionary cannot be changed
            // while it is being enumerated.
            for (int i = 0; i < dead.Count; i++) cache.Remove(dead[i]);
        }

        internal static void Clear() { Units.Clear(); cache.Clear(); }

        // Hits are sorted by distance into the shared buffer, which is only
        // valid until the next call; returns the hit count.
        private static int Sorted(Vector3 o, Vector3 d, float dist, float radius)
        {
            int n = radius > 0f
                ? Physics.SphereCastNonAlloc(o, radius, d, buf, dist, ~0, QueryTriggerInteraction.Ignore)
                : Physics.RaycastNonAlloc(o, d, buf, dist, ~0, QueryTriggerInteraction.Ignore);
            // NonAlloc casts return hits in no set order, so an insertion sort puts them nearest
            // first. Example: distances 5, 2, 3 become 2, 3, 5.
            for (int i = 1; i < n; i++)
            {
                var h = buf[i];
                int j = i - 1;
                while (j >= 0 && buf[j].distance > h.distance) { buf[j + 1] = buf[j]; j--; }
                buf[j + 1] = h;
            }
            return n;
        }

        // Scenery is no unit and none of our FX, and either static or a heavy
        // kinematic body outside any unit.
        internal static bool IsScenery(Collider c)
        {
            if (!c || c.isTrigger) return false;
            if (c.GetComponentInParent(UnitType)) return false;
            if (c.GetComponentInParent<UltronFxTag>()) return false;
            var rb = c.attachedRigidbody;
            // A kinematic rigidbody counts only if it is heavier than 50 and belongs to no unit,
            // so light kinematic props are excluded.
            return rb == null || (rb.isKinematic && rb.GetComponentInParent(UnitType) == null && rb.mass > 50f);
        }

        internal static bool Ground(Vector3 p, float up, float down, out RaycastHit hit)
        {
            // The ray starts up above p and runs up + down: p.y 10, up 2 and down 5 cast from y 12
            // down to y 5.
            int n = Sorted(p + Vector3.up * up, Vector3.down, up + down, 0f);
            for (int i = 0; i < n; i++)
            {
                if (!IsScenery(buf[i].collider)) continue;
                // Surfaces with normal.y at or below 0.35, about 69 degrees or steeper, count as
                // walls and are skipped.
                if (buf[i].normal.y <= 0.35f) continue;
                hit = buf[i];
                return true;
            }
            hit = default(RaycastHit);
            return false;
        }

        internal static bool Blocked(Vector3 a, Vector3 b, float radius, out RaycastHit hit)
        {
            var d = b - a;
            float len = d.magnitude;
            hit = default(RaycastHit);
            // Points less than 0.01 apart are never blocked, and hit stays default.
            if (len < 0.01f) return false;
            int n = Sorted(a, d / len, len, radius);
            for (int i = 0; i < n; i++)
            {
                // Unity reports colliders that already overlap the sphere at the start with
                // distance 0, and these do not count as blocking.
                if (!IsScenery(buf[i].collider) || buf[i].distance <= 0f) continue;
                hit = buf[i];
                return true;
            }
            return false;
        }

        internal static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }

        internal static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        // Uses the shared overlap buffer.
        internal static int UnitsIn(Vector3 c, float r, List<UUnit> into)
        {
            into.Clear();
            // One unit owns many colliders, so results are deduplicated; Contains is a linear scan
            // of into.
            int n = Physics.OverlapSphereNonAlloc(c, r, overlap, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var u = Get(overlap[i]);
                if (u != null && !into.Contains(u)) into.Add(u);
            }
            return into.Count;
        }

        // Sphere swept along the segment plus an overlap at its start.
        // Clears `into` first either way; a zero-length path falls through
        // to the point overlap.
        internal static int UnitsAlong(Vector3 a, Vector3 b, float r, List<UUnit> into)
        {
            into.Clear();
            var d = b - a;
            float len = d.magnitude;
            if (len < 0.01f) return UnitsIn(a, r, into);
            // Shares buf with Sorted, so a Ground or Blocked hit held by a caller is overwritten
            // here.
            int m = Physics.SphereCastNonAlloc(a, r, d / len, buf, len, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < m; i++)
            {
                var u = Get(buf[i].collider);
                if (u != null && !into.Contains(u)) into.Add(u);
            }
            // The overlap at the start point adds units the sweep did not report; duplicates are
            // skipped again.
            int n = Physics.OverlapSphereNonAlloc(a, r, overlap, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var u = Get(overlap[i]);
                if (u != null && !into.Contains(u)) into.Add(u);
            }
            return into.Count;
        }
    }
}
