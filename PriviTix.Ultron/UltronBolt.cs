/*
 * Fires and moves pooled spherical projectiles that strike units of other teams or scenery. Fire
 * takes a bolt from a static pool, or builds a new orb with a two-point trail, sets it up from the
 * owner and the arguments, and adds it to a live list capped at 48. Each active bolt's Update
 * sweeps a sphere along this frame's movement. On the nearest valid hit it applies damage,
 * knockback and the optional callback, then flashes and returns itself to the pool. All bolts
 * share the hits buffer, and each Step reads it right after its own cast.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PriviTix.Ultron
{
    // Swept-sphere projectile. Bounded pool, self-recycling.
    internal sealed class UltronBolt : MonoBehaviour
    {
        private static readonly Stack<UltronBolt> pool = new Stack<UltronBolt>();
        private static readonly List<UltronBolt> live = new List<UltronBolt>();
        private static readonly RaycastHit[] hits = new RaycastHit[16];
        private const int Cap = 48;

        internal static int Live { get { return live.Count; } }

        private string dmgTag;
        private UUnit owner;
        private Vector3 pos, vel;
        private float until, damage, push, radius;
        private int team;
        private LineRenderer trail;
        private Transform orb;
        private Action<UUnit, Vector3> onHit;

        internal static void Fire(UUnit owner, Vector3 from, Vector3 dir, float speed, float range,
            float damage, float push, float size, Action<UUnit, Vector3> onHit = null)
        {
            if (owner == null || live.Count >= Cap) return;
            if (!UltronFx.Ready()) return;
            // Destroyed pooled bolts compare equal to null under Unity's equality, so the loop
            // keeps popping until it finds a usable bolt or the pool is empty.
            UltronBolt b = null;
            while (pool.Count > 0 && b == null) b = pool.Pop();
            if (b == null)
            {
                GameObject go = UltronFx.Orb(size, UltronFx.Hot);
                if (go == null) return;
                go.name = "Marvel_Ultron_Bolt";
                b = go.AddComponent<UltronBolt>();
                b.trail = UltronFx.Line(2, size * 0.7f, UltronFx.Hot, new Color(1f, 0.1f, 0.05f, 0f));
                b.trail.transform.SetParent(go.transform, true);
                b.orb = go.transform;
            }
            b.owner = owner;
            b.team = owner.Team;
            b.dmgTag = owner.Body && owner.Body.Primary ? "palm" : "d.palm";
            b.pos = from;
            b.vel = dir.normalized * speed;
            // Lifetime is range over speed: range 30 at speed 60 gives 0.5 s before Step recycles
            // the bolt.
            b.until = Time.time + range / speed;
            b.damage = damage;
            b.push = push;
            // size is a diameter: the orb is scaled to it, and the sweep uses half of it as the
            // radius.
            b.radius = size * 0.5f;
            b.onHit = onHit;
            b.orb.localScale = Vector3.one * size;
            b.trail.startWidth = size * 0.7f;
            b.gameObject.SetActive(true);
            b.orb.position = from;
            // Both trail points start at the launch point, so a reused bolt does not draw a line
            // from where it last ended.
            b.trail.SetPosition(0, from);
            b.trail.SetPosition(1, from);
            live.Add(b);
            Diag.Count("bolt");
        }

        private void Update()
        {
            Prof.Begin(4);
            try { Step(); } finally { Prof.End(4); }
        }

        private void Step()
        {
            // Expiry, a lost owner or the end of battle each recycle the bolt before it moves.
            if (Time.time >= until || owner == null || !UWorld.InBattle)
            {
                Recycle();
                return;
            }
            float dt = Time.deltaTime;
            Vector3 delta = vel * dt;
            float dist = delta.magnitude;
            // Dividing by at least 1e-5 keeps the direction finite when deltaTime is zero, which
            // leaves a zero-length sweep. The cast covers all layers and ignores triggers.
            int n = Physics.SphereCastNonAlloc(pos, radius, delta / Mathf.Max(dist, 1e-5f), hits,
                dist, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            int bi = -1;
            UUnit target = null;
            // Keeps the closest hit that is scenery or a living unit of another team; the owner,
            // allies, dead units and any other colliders are passed through.
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = hits[i];
                Collider c = h.collider;
                if (c == null) continue;
                UUnit t = UWorld.Get(c);
                if (t != null)
                {
                    if (t == owner || t.Team == team) continue;
                    if (!t.Alive) continue;
                }
                else if (!UWorld.IsScenery(c)) continue;
                // A sweep that starts inside a collider reports distance 0, so such overlaps beat
                // anything further ahead.
                float d2 = h.distance <= 0f ? 0f : h.distance;
                if (d2 < best)
                {
                    best = d2;
                    bi = i;
                    target = t;
                }
            }
            if (bi >= 0)
            {
                // For those starting overlaps Unity leaves the hit point at zero, so the bolt's
                // own position serves as the impact point.
                Vector3 hp = hits[bi].distance <= 0f ? pos : hits[bi].point;
                if (target != null)
                {
                    // Knockback scales with RefMass over the target's mass, with masses under 60
                    // treated as 60 and the ratio held to 0.15–1.2, so a ratio of 2 becomes 1.2.
                    // Most of the push runs along the flight direction, with a quarter of it added
                    // upward.
                    float r = Mathf.Clamp(UltronBody.RefMass / Mathf.Max(60f, target.Mass), 0.15f, 1.2f);
                    target.Damage(damage, vel.normalized, owner, 0, dmgTag);
                    target.Push(vel.normalized * push * r + Vector3.up * push * 0.25f * r, 9f);
                    if (onHit != null) onHit(target, hp);
                    Diag.Count("bolthit");
                }
                // Scenery hits skip damage but still flash and end the bolt.
                UltronFx.Flash(hp, radius * 5f, UltronFx.Hot, 0.18f);
                Recycle();
                return;
            }
            Vector3 prev = pos - vel.normalized * 0.9f;
            pos += delta;
            orb.position = pos;
            trail.SetPosition(0, pos);
            // The tail sits 0.9 units behind the pre-move position, so the trail spans this frame's
            // travel plus 0.9.
            trail.SetPosition(1, prev);
        }

        /// <summary>
        /// Clears the owner and callback so pooled bolts hold no references. Only a bolt whose
        /// object still exists goes back to the pool.
        /// </summary>
        private void Recycle()
        {
            live.Remove(this);
            owner = null;
            onHit = null;
            if (this)
            {
                gameObject.SetActive(false);
                pool.Push(this);
            }
        }

        /// <summary>
        /// Empties both static lists without touching their GameObjects.
        /// </summary>
        internal static void Clear()
        {
            live.Clear();
            pool.Clear();
        }
    }
}
