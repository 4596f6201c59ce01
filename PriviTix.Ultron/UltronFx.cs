/*
 * Breaks dying Ultron bodies into pooled physics debris, runs their death blasts, and draws pooled
 * red flashes, streaks, rings and smoke under one persistent holder object. Callers queue work
 * with UltronDebris.Request and UltronBoom.Queue; each class's Tick then applies it later.
 * UltronDebris.Tick handles at most two breaks per call before advancing live pieces, and
 * UltronBoom.Tick handles every queued blast. Both draw their visuals from UltronFx. UltronFx caps
 * transient effects with a shared counter, and UltronFxLife and UltronFxRing hand their slots back
 * when they expire or are destroyed. UltronFx.Clear tears everything down and resets the debris
 * and blast queues with it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PriviTix.Ultron
{
    // -----------------------------------------------------------------------
    // Debris with gravity.
    //
    //  * each fragment mesh becomes one small debris piece: MeshFilter+MeshRenderer
    //    + rigidbody + box collider, all under one managed parent
    //  * instances are pooled with a hard cap (Cfg.DebrisBudget, default 80);
    //    beyond it the oldest pieces ease out, then only core pieces or
    //    sparks are spawned
    //  * the layer is chosen from live Unity ignore-matrix probes against the
    //    dying body and the ground; when no layer fits, pieces ignore the
    //    colliders of units near the break
    // -----------------------------------------------------------------------

    // Piece lifecycle: launched from its bone pose, glowing briefly, then
    // dark, then eased out when its time is up or the pool needs the slot.
    sealed class UltronPiece
    {
        /// <summary>
        /// Go and its components are created once by Init and reused across launches; Park only
        /// deactivates them.
        /// </summary>
        internal GameObject Go;
        internal Transform T;
        internal Rigidbody Body;
        internal BoxCollider Box;
        internal MeshRenderer Renderer;
        MeshFilter mf;
        /// <summary>
        /// Born is the launch time, Until the removal time, and Scale the launch scale that the
        /// shrink-out multiplies down.
        /// </summary>
        internal float Born, Until, Scale;
        /// <summary>
        /// Leaving marks a piece chosen by eviction, which Active no longer counts; Dark records
        /// that the glow block has already been cleared.
        /// </summary>
        internal bool Leaving, Dark;

        /// <summary>
        /// Builds the reusable object under the shared holder, which starts active. Launch sets the
        /// layer, mesh, material and pose on every use, so Init fixes only settings that never
        /// change.
        /// </summary>
        internal void Init(Transform parent)
        {
            Go = new GameObject("Marvel_Ultron_Piece");
            T = Go.transform;
            T.SetParent(parent, false);
            Go.AddComponent<UltronFxTag>();
            mf = Go.AddComponent<MeshFilter>();
            Renderer = Go.AddComponent<MeshRenderer>();
            Box = Go.AddComponent<BoxCollider>();
            Body = Go.AddComponent<Rigidbody>();
            // Low velocity caps, some drag and a high sleep threshold let many small pieces settle
            // and sleep quickly rather than jitter.
            Body.interpolation = RigidbodyInterpolation.None;
            Body.maxAngularVelocity = 12f;
            Body.maxDepenetrationVelocity = 2.5f;
            Body.drag = 0.2f;
            Body.angularDrag = 0.6f;
            Body.sleepThreshold = 0.25f;
            Body.collisionDetectionMode = CollisionDetectionMode.Discrete;
            Renderer.receiveShadows = false;
        }

        /// <summary>
        /// Places one fragment at its bone pose and throws it. The scale s multiplies both the
        /// visual size and the volume used for mass, so a piece twice as large is eight times
        /// heavier before clamping.
        /// </summary>
        internal void Launch(UltronAssets.Fragment f, bool primary, float s,
            Vector3 pos, Quaternion rot, int layer, Vector3 inherit, Vector3 center)
        {
            Go.layer = layer;
            mf.sharedMesh = f.Mesh;
            Renderer.sharedMaterial = primary ? UltronAssets.Primary : UltronAssets.Drone;
            // Largest scaled box extent. Only pieces over 0.45 cast shadows; for example, a 0.5
            // box at s = 1 does and a 0.3 box does not.
            float size = Mathf.Max(f.Box.size.x,
                           Mathf.Max(f.Box.size.y, f.Box.size.z)) * s;
            Renderer.shadowCastingMode = size > 0.45f ? UnityEngine.Rendering.ShadowCastingMode.On
                : UnityEngine.Rendering.ShadowCastingMode.Off;
            T.SetPositionAndRotation(pos, rot);
            Scale = s;
            T.localScale = Vector3.one * s;
            Box.center = f.Box.center;
            // The collider keeps at least 0.06 per axis in local space, so flat fragments still
            // get a usable box.
            Box.size = Vector3.Max(f.Box.size, Vector3.one * 0.06f);
            Go.SetActive(true);
            Body.isKinematic = false;
            float vol = f.Box.size.x * f.Box.size.y * f.Box.size.z * s * s * s;
            // Mass is proportional to the box volume and clamped to 1.5 to 10. A 0.3 x 0.2 x 0.2
            // box at s = 1 has volume 0.012, giving 0.72, so it is raised to 1.5.
            Body.mass = Mathf.Clamp(vol * 60f, 1.5f, 10f);
            // Direction from the break center to the fragment's world box center; within about
            // 0.01 of the center a random direction is used instead.
            Vector3 outward = T.TransformPoint(f.Box.center) - center;
            outward = outward.sqrMagnitude > 1e-4f ? outward.normalized : UnityEngine.Random.onUnitSphere;
            // Outward burst plus an upward pop, with the body's own momentum inherited.
            Vector3 throwV = inherit + outward * UnityEngine.Random.Range(2f, 4f)
                * (primary ? 1f : 0.8f) + Vector3.up * UnityEngine.Random.Range(1f, 2.5f);
            // The speed is capped at 9 m/s regardless of the inherited velocity.
            Body.velocity = Vector3.ClampMagnitude(throwV, 9f);
            Body.angularVelocity = UnityEngine.Random.insideUnitSphere * 7f;
            Born = Time.time;
            // Each piece lives 6 to 10 seconds; Update starts shrinking it in the last half
            // second.
            Until = Time.time + UnityEngine.Random.Range(6f, 10f);
            Leaving = false;
            Dark = false;
        }

        /// <summary>
        /// Returns a piece to rest for pooling. The Go check covers objects destroyed with the
        /// holder, and clearing the property block drops any leftover glow before the next launch.
        /// </summary>
        internal void Park()
        {
            if (!Go) return;
            Body.velocity = Vector3.zero;
            Body.angularVelocity = Vector3.zero;
            Renderer.SetPropertyBlock(null);
            Go.SetActive(false);
        }
    }

    /// <summary>
    /// Owns the break queue, the pool and the list of live pieces, plus counters read for
    /// diagnostics.
    /// </summary>
    static class UltronDebris
    {
        // Body-break requests queue here instead of mutating state inside the
        // damage chain; Tick applies a small slice per frame.
        struct Job { internal UltronBody Body; internal Vector3 Velocity; }
        /// <summary>
        /// Pending breaks, consumed by Tick in order.
        /// </summary>
        static readonly Queue<Job> queue = new Queue<Job>();
        static readonly Stack<UltronPiece> pool = new Stack<UltronPiece>();
        /// <summary>
        /// Every launched piece that has not yet been parked, including those marked Leaving.
        /// </summary>
        internal static readonly List<UltronPiece> Live = new List<UltronPiece>();
        /// <summary>
        /// Pieces launched by the current Break call, reused as scratch so their mutual collision
        /// ignores stay within one break.
        /// </summary>
        static readonly List<UltronPiece> fresh = new List<UltronPiece>(12);
        static readonly List<UUnit> nearUnits = new List<UUnit>();
        static readonly List<Collider> nearCols = new List<Collider>(128);
        static readonly int emission = Shader.PropertyToID("_EmissionColor");
        static MaterialPropertyBlock mpb;
        internal static int Shattered;
        internal static int PiecesSpawned;
        internal static int SparkOnly;
        internal static int Evicted;
        internal static int Created;
        // Debris layer: -2 = not yet decided, -1 = no suitable layer found,
        // >= 0 = the chosen layer.
        static int layer = -2;
        static readonly string[] coreNames = { "Head", "Chest", "Pelvis", "Torso" };

        internal static int Budget => Cfg.DebrisBudget == null ? 80 : Cfg.DebrisBudget.Value;

        /// <summary>
        /// Bodies that are missing, unbuilt or already shattered are ignored. The body is marked
        /// pending before it is queued, and Tick checks it again when dequeued.
        /// </summary>
        internal static void Request(UltronBody body, Vector3 velocity)
        {
            if (!body || !body.Built || body.Shattered) return;
            body.MarkShatterPending();
            queue.Enqueue(new Job { Body = body, Velocity = velocity });
        }

        internal static void Tick()
        {
            // At most two breaks run per call. A stale job gives its quota back, so two valid
            // breaks can still run in the same frame.
            int quota = 2;
            while (quota-- > 0 && queue.Count > 0)
            {
                var j = queue.Dequeue();
                if (!j.Body || !j.Body.Built || j.Body.Shattered) { quota++; continue; }
                // An exception in Break still hides the body, so a failed break never leaves the
                // intact body standing.
                try { Break(j.Body, j.Velocity); }
                catch (Exception e)
                {
                    // Fall back to simply hiding the body. Never a gameplay failure.
                    Log.WarnOnce("shatter", "Ultron break-apart failed (body hidden instead): "
                        + e.GetBaseException().Message);
                    j.Body.HideBody();
                }
            }
            // Live pieces advance on every Tick, even when the queue is empty.
            Update();
        }

        /// <summary>
        /// Picks the debris layer once and caches it in the static field. The first body to break
        /// decides for all later breaks until Clear resets it.
        /// </summary>
        static int Layer(UltronBody b)
        {
            if (layer != -2) return layer;
            // Probes use the body's main unit layer and the layer of the ground found under its
            // position; either falls back to 0 when missing.
            var cm = b.Self.Main ? b.Self.Main.gameObject.layer : 0;
            bool ground = UWorld.Ground(b.Position, 2f, 6f, out var h);
            int hit = ground ? h.collider.gameObject.layer : 0;
            // Setting -1 before the search caches a failed search too, so the probe does not run
            // again.
            layer = -1;
            // Prefer a layer that hits scenery but ignores units.
            for (int l = 0; l < 32; l++)
            {
                // The first of the 32 layers that ignores the unit layer but still collides with
                // the ground layer wins.
                if (Physics.GetIgnoreLayerCollision(l, cm)
                    && !Physics.GetIgnoreLayerCollision(l, hit)) { layer = l; break; }
            }
            Log.Throttled("debris_layer", 3600f, "Ultron debris: "
                + (layer >= 0
                    ? "layer " + layer + " hits scenery, not units"
                    : "units and ground share layer " + cm
                        + "; pieces ignore nearby unit colliders and stay light") + ".");
            return layer;
        }

        // Camera distance is the LOD signal.
        static float CamDistance(Vector3 p)
        {
            var cam = Camera.main;
            // With no main camera the distance is 0, which counts as close: Far is false and
            // breaks spawn full debris.
            return cam ? Vector3.Distance(cam.transform.position, p) : 0f;
        }

        /// <summary>
        /// Beyond 45 m, blast sparks and smoke are skipped.
        /// </summary>
        internal static bool Far(Vector3 p) => CamDistance(p) > 45f;

        /// <summary>
        /// Chooses how many fragments to spawn from camera distance and the free budget, launches
        /// them, and hides the body.
        /// </summary>
        static void Break(UltronBody b, Vector3 vel)
        {
            var frags = b.Primary ? UltronAssets.Fragments : UltronAssets.DroneFragments;
            int layer = Layer(b);
            Vector3 center = b.Center;
            float camDist = CamDistance(center);
            // The primary body gets wider distance bands than drones: all fragments under 60 m,
            // core only under 120 m, sparks beyond; drones use 35 m and 70 m.
            bool closeUp = camDist < (b.Primary ? 60f : 35f);
            bool nearUp = camDist < (b.Primary ? 120f : 70f);
            int total = frags.Length;
            int coreTotal = 0;
            foreach (var f in frags) if (Array.IndexOf(coreNames, f.Name) >= 0) coreTotal++;
            // Example: a primary at 80 m is not close up but is near, so wanted equals the number
            // of fragments named in coreNames.
            int wanted = closeUp ? total : (nearUp ? coreTotal : 0);
            int room = Budget - Active();
            // Evict only marks pieces as Leaving, which frees room at once in the Active count,
            // though those objects stay live while they shrink. New pieces may therefore briefly
            // push the object count over Budget.
            if (wanted > room) { Evict(wanted - room); room = Budget - Active(); }
            // If room is still short, fall back to core only when all core pieces fit and the body
            // is near; otherwise spawn nothing. Example: Budget 80, 79 active, all of them young
            // so none can be evicted; room 1 is below a core count of 4, so wanted becomes 0.
            if (wanted > room) wanted = room >= coreTotal && nearUp ? coreTotal : 0;
            // coreOnly is true only when some but not all fragments are spawned. If the fragment
            // set has no core names, a near break gets wanted 0 and goes to sparks.
            bool coreOnly = wanted > 0 && wanted < total;
            fresh.Clear();
            // The inherited throw is capped at 6 m/s before Launch adds its burst.
            Vector3 shove = Vector3.ClampMagnitude(vel, 6f);
            // Close up, at most three skipped fragments leave a streak.
            int streaks = 0;
            foreach (var f in frags)
            {
                b.BonePose(f.Bone, out Vector3 fp, out Quaternion fr);
                bool core = Array.IndexOf(coreNames, f.Name) >= 0;
                // Skipped fragments still read their bone pose so the streak starts where that
                // part was.
                if (wanted == 0 || (coreOnly && !core))
                {
                    if (camDist < 60f && streaks++ < 3)
                        UltronFx.Streak(fp, fp + UnityEngine.Random.onUnitSphere * 0.3f * b.S, 0.03f, 0.22f);
                    continue;
                }
                var p = Get();
                // A null from Get means the FX holder could not be made. The loop stops, and
                // whatever pieces were already launched stay.
                if (p == null) break;
                // In fallback mode (layer -1) pieces take the body's own layer.
                p.Launch(f, b.Primary, b.S, fp, fr, layer >= 0 ? layer
                    : b.gameObject.layer, shove, center);
                fresh.Add(p);
                PiecesSpawned++;
            }
            // Pieces of the same break never collide with each other.
            for (int i = 0; i < fresh.Count; i++)
                for (int j = i + 1; j < fresh.Count; j++)
                    Physics.IgnoreCollision(fresh[i].Box, fresh[j].Box, true);
            // Fallback layer mode: pieces ignore unit colliders near the
            // break, so this takes one overlap query at birth.
            if (layer < 0 && fresh.Count > 0) IgnoreNearbyUnits(center, b);
            // Counts breaks that launched no piece, whether by distance, budget or a failed Get.
            if (fresh.Count == 0) SparkOnly++;
            // The body is hidden only after its bone poses were read for every fragment.
            b.HideBody();
            Shattered++;
            Diag.Count("shatter:" + (b.Primary ? "primary" : "drone")
                + (wanted == 0 ? ":sparks" : coreOnly ? ":core" : ""));
        }

        // Ignore collision with up to ten live units near the break.
        static void IgnoreNearbyUnits(Vector3 c, UltronBody self)
        {
            // Units within 4.5 m of the break center are collected into a reused list.
            UWorld.UnitsIn(c, 4.5f, nearUnits);
            nearCols.Clear();
            int counted = 0;
            foreach (var u in nearUnits)
            {
                // Dead units and units whose own body has already shattered are skipped.
                if (!u.Alive) continue;
                if (u.Body && u.Body.Shattered) continue;
                // The post-increment lets ten units through and stops at the eleventh.
                if (counted++ >= 10) break;
                nearCols.AddRange(u.Colliders);
            }
            foreach (var p in fresh)
                foreach (var col in nearCols)
                    if (col) Physics.IgnoreCollision(p.Box, col, true);
        }

        // Live pieces that are not already easing out.
        static int Active()
        {
            // Used for the budget, so pieces already easing out do not block new spawns.
            int n = 0;
            for (int i = 0; i < Live.Count; i++) if (!Live[i].Leaving) n++;
            return n;
        }

        // Slot policy: past the budget the oldest live pieces ease out over
        // ~0.4s rather than popping. Pieces younger than 0.8s are spared.
        static void Evict(int count)
        {
            // Scans Live from the front, which holds the oldest additions, so the
            // earliest-launched eligible pieces go first.
            float now = Time.time;
            for (int i = 0; i < Live.Count && count > 0; i++)
            {
                var p = Live[i];
                // A piece under 0.8 s old is still glowing and is never evicted, so a request can
                // end with fewer slots freed than asked.
                if (p.Leaving || now - p.Born < 0.8f) continue;
                p.Leaving = true;
                // Min keeps a piece that was already due sooner on its own schedule.
                p.Until = Mathf.Min(p.Until, now + 0.4f);
                count--;
                Evicted++;
            }
        }

        /// <summary>
        /// Reuses a pooled piece when one is still intact, otherwise creates one under the shared
        /// holder. Either way the piece is added to Live.
        /// </summary>
        static UltronPiece Get()
        {
            UltronPiece p = null;
            while (pool.Count > 0 && p == null)
            {
                p = pool.Pop();
                // Pooled entries whose object was destroyed are dropped and the loop tries the
                // next one.
                if (!p.Go) p = null; // destroyed along with the holder
            }
            if (p == null)
            {
                // Returns null only when UltronFx cannot set up its holder.
                if (!UltronFx.Ready()) return null;
                p = new UltronPiece();
                p.Init(UltronFx.Holder);
                Created++;
            }
            Live.Add(p);
            return p;
        }

        // Per-frame life of live pieces: a brief glow after launch and an
        // eased shrink-out before the pool reclaims the slot.
        static void Update()
        {
            if (Live.Count == 0) return;
            // One property block is shared by all pieces; each SetPropertyBlock call copies the
            // current color onto that renderer.
            if (mpb == null) mpb = new MaterialPropertyBlock();
            float now = Time.time;
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                var p = Live[i];
                if (!p.Go) { Live.RemoveAt(i); continue; } // object destroyed
                float age = now - p.Born;
                const float hot = 0.8f;
                if (age < hot)
                {
                    // Emission flickers while it fades; afterwards the piece
                    // goes dark.
                    float pulse = 1.2f + Mathf.Sin(age * 55f);
                    float k = (1f - age / hot) * pulse;
                    mpb.SetColor(emission, new Color(1f, 0.08f, 0.04f) * Mathf.Max(0f, k));
                    p.Renderer.SetPropertyBlock(mpb);
                    // Clamp flight speed to 10 m/s so overlapping debris is
                    // not ejected.
                    if (p.Body.velocity.sqrMagnitude > 100f)
                        p.Body.velocity = Vector3.ClampMagnitude(p.Body.velocity, 10f);
                }
                else if (!p.Dark)
                {
                    // Clearing the block once, tracked by Dark, avoids a per-frame
                    // SetPropertyBlock for cold pieces.
                    p.Renderer.SetPropertyBlock(null); // cold black from here
                    p.Dark = true;
                }
                float rem = p.Until - now;
                if (rem < 0.5f) // ease out instead of popping
                {
                    // Scale follows the remaining time with a 5% floor: 0.25 s left gives half
                    // scale, and an evicted piece with 0.4 s left is at 80%.
                    p.T.localScale = Vector3.one * p.Scale * Mathf.Max(0.05f, rem / 0.5f);
                    // Wake sleeping pieces so the shrink takes effect.
                    if (p.Body.IsSleeping()) p.Body.WakeUp();
                }
                if (rem <= 0f)
                {
                    // A piece at rem <= 0 leaves Live, is parked, and returns to the pool in the
                    // same pass.
                    Live.RemoveAt(i);
                    p.Park();
                    pool.Push(p);
                }
            }
        }

        // Diagnostics only: pieces that are not sleeping.
        internal static int Awake()
        {
            // Destroyed pieces are not counted.
            int n = 0;
            foreach (var p in Live)
                if (p.Go && !p.Body.IsSleeping()) n++;
            return n;
        }

        /// <summary>
        /// The lists are emptied without touching the objects and the layer goes back to undecided.
        /// UltronFx.Clear calls this after destroying the holder, which takes every piece with it.
        /// </summary>
        internal static void Clear()
        {
            queue.Clear();
            Live.Clear();
            pool.Clear();
            layer = -2;
        }
    }

    // Death blast: queued, then applied on Tick with a flash, sparks and
    // radial damage and push against enemy units in line of sight.
    static class UltronBoom
    {
        /// <summary>
        /// One queued death blast: the source unit and team for damage, the position, primary or
        /// drone, and the scale that sets the primary radius.
        /// </summary>
        struct Blast
        {
            internal UUnit Source;
            internal int Team;
            internal Vector3 At;
            internal bool Primary;
            internal float S;
        }
        /// <summary>
        /// Blasts queued since the last Tick.
        /// </summary>
        static readonly List<Blast> pending = new List<Blast>();
        /// <summary>
        /// Snapshot of pending taken by Tick. Anything queued while these explode lands in pending
        /// and waits for the next Tick.
        /// </summary>
        static readonly List<Blast> work = new List<Blast>();
        static readonly List<UUnit> near = new List<UUnit>();
        /// <summary>
        /// Unit ids already hit by the current blast, so a unit listed twice is damaged once.
        /// </summary>
        static readonly HashSet<int> done = new HashSet<int>();
        internal static int Count;
        /// <summary>
        /// True only while a blast's damage loop runs, and reset in finally even if damage throws.
        /// </summary>
        internal static bool Active { get; private set; }

        internal static void Queue(UUnit source, int team, Vector3 at, bool primary, float s)
        {
            pending.Add(new Blast { Source = source, Team = team, At = at, Primary = primary, S = s });
        }

        internal static void Tick()
        {
            // Tick copies and empties pending before exploding, so one failing blast is logged and
            // the rest still run.
            if (pending.Count == 0) return;
            work.Clear();
            work.AddRange(pending);
            pending.Clear();
            foreach (var b in work)
            {
                try { Explode(b); }
                catch (Exception e)
                {
                    Log.WarnOnce("blast", "Ultron blast failed: " + e.GetBaseException().Message);
                }
            }
        }

        static void Explode(Blast b)
        {
            // Blasts dequeued outside a battle are dropped without effect.
            if (!UWorld.InBattle) return; // only during a battle
            Count++;
            // The primary radius scales with S, so at S = 1 it is 3.6 m; drones always use 2.2 m.
            float r = b.Primary ? 3.6f * b.S : 2.2f;
            float dmg = b.Primary ? Cfg.BlastRadiusDamage.Value : Cfg.DroneBlastDamage.Value;
            UltronFx.Flash(b.At, b.Primary ? 0.95f : 0.45f, UltronFx.BlastRed, 0.22f);
            if (!UltronDebris.Far(b.At))
            {
                // Short streaks burst upward; the primary adds smoke.
                int sparks = b.Primary ? 6 : 3;
                for (int i = 0; i < sparks; i++)
                {
                    var d = UnityEngine.Random.onUnitSphere;
                    // Mirroring negative y keeps every spark in the upper hemisphere.
                    if (d.y < 0f) d.y = -d.y;
                    UltronFx.Streak(b.At, b.At + d * UnityEngine.Random.Range(0.6f, 1.6f)
                        * (b.Primary ? 1.4f : 1f), 0.03f, 0.22f);
                }
                if (b.Primary) UltronFx.Smoke(b.At, 1.2f, 1.1f);
            }
            Active = true;
            try
            {
                UWorld.UnitsIn(b.At, r, near);
                done.Clear();
                foreach (var u in near)
                {
                    // Skips the dead, the source team, units with a negative team, and repeated
                    // ids.
                    if (!u.Alive || u.Team == b.Team || u.Team < 0 || !done.Add(u.Id)) continue;
                    // The line-of-sight test runs from 0.2 m above the blast point to the unit's
                    // chest; units behind cover take nothing.
                    if (UWorld.Blocked(b.At + Vector3.up * 0.2f, u.Chest, 0.05f, out _)) continue;
                    Vector3 off = u.Position - b.At;
                    // Falloff runs from 1.0 at the center to 0.3 at the edge, measured from the
                    // unit's position. With r = 3.6 and a unit 1.8 m away, f = 0.5 * 0.7 + 0.3 =
                    // 0.65.
                    float f = Mathf.Clamp01(1 - off.magnitude / r) * 0.7f + 0.3f;
                    // Direction is flattened, so the vertical kick comes only from the fixed 2.5
                    // upward term.
                    Vector3 dir = UWorld.Flat(off).normalized;
                    // Lighter units fly farther: the ratio of RefMass to the unit's mass, floored
                    // at 60 for the divisor, is clamped to 0.12 to 1.2.
                    float push = Mathf.Clamp(UltronBody.RefMass / Mathf.Max(60f, u.Mass), 0.12f, 1.2f);
                    u.Damage(dmg * f, dir, b.Source, 0, "deathblast");
                    u.Push((dir * (b.Primary ? 6f : 3.5f) + Vector3.up * 2.5f) * f * push, 9f);
                }
            }
            finally { Active = false; }
            Diag.Count(b.Primary ? "blast:primary" : "blast:drone");
        }

        internal static void Clear()
        {
            // Clearing pending drops blasts that were queued but not yet exploded.
            pending.Clear();
            work.Clear();
            Active = false;
        }
    }

    // Ultron's red world FX: pooled orbs and lines under one holder.
    static class UltronFx
    {
        internal static readonly Color Red = new Color(1f, 0.12f, 0.06f, 1f);
        internal static readonly Color Hot = new Color(1f, 0.55f, 0.4f, 1f);
        internal static readonly Color BlastRed = new Color(1f, 0.15f, 0.06f, 0.45f);
        internal static readonly Color BlastHot = new Color(1f, 0.6f, 0.4f, 0.55f);
        internal static readonly Color Dim = new Color(0.9f, 0.05f, 0.03f, 0.55f);
        /// <summary>
        /// Inactive reusable orb and streak objects; Take pops them and Return pushes them.
        /// </summary>
        static readonly Stack<UltronFxLife> orbPool = new Stack<UltronFxLife>();
        static readonly Stack<UltronFxLife> linePool = new Stack<UltronFxLife>();
        static Material line, solid;
        static Mesh sphere;
        /// <summary>
        /// Parent of every effect object and debris piece; Clear destroys it, and with it all of
        /// them.
        /// </summary>
        static Transform holder;
        // Transient effects share a capped budget so bursts of deaths never
        // stack without bound.
        internal static int PooledCreated;

        // Effect materials and objects share one persistent holder.
        internal static bool Ready()
        {
            // Each piece is created lazily and recreated if a Unity object was destroyed. Clear
            // destroys only the holder, so later calls rebuild just that.
            if (line && solid && sphere && holder) return true;
            if (!line || !solid)
            {
                // Both materials share the Sprites/Default shader; if it cannot be found, every
                // effect creator returns nothing.
                var sh = Shader.Find("Sprites/Default");
                if (!sh)
                {
                    Log.WarnOnce("fx_shader", "Sprites/Default shader missing: Ultron effects disabled (damage unaffected).");
                    return false;
                }
                if (!line) line = new Material(sh) { name = "Marvel_Ultron_Line" };
                if (!solid) solid = new Material(sh) { name = "Marvel_Ultron_Glow", color = Color.white };
            }
            if (!sphere)
            {
                // The built-in sphere mesh is taken from a temporary primitive, which is then
                // destroyed; the mesh reference is kept.
                var tmp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                sphere = tmp.GetComponent<MeshFilter>().sharedMesh;
                UnityEngine.Object.Destroy(tmp);
            }
            if (!holder)
            {
                holder = new GameObject("Marvel_Ultron_Fx").transform;
                holder.gameObject.AddComponent<UltronFxTag>();
                // The holder survives scene loads and is removed only through Clear.
                UnityEngine.Object.DontDestroyOnLoad(holder.gameObject);
            }
            return true;
        }

        /// <summary>
        /// Creates an unpooled sphere on the shared material. Its color lives in a per-renderer
        /// property block, so the material stays shared.
        /// </summary>
        internal static GameObject Orb(float size, Color c)
        {
            if (!Ready()) return null;
            var go = new GameObject("Marvel_Ultron_Orb");
            go.transform.SetParent(holder, false);
            go.AddComponent<UltronFxTag>();
            go.AddComponent<MeshFilter>().sharedMesh = sphere;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = solid;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            var mpb = new MaterialPropertyBlock();
            mpb.SetColor("_Color", c);
            mr.SetPropertyBlock(mpb);
            go.transform.localScale = Vector3.one * size;
            return go;
        }

        /// <summary>
        /// Creates an unpooled world-space line with the given point count, width and end colors on
        /// the shared line material.
        /// </summary>
        internal static LineRenderer Line(int points, float width, Color a, Color b)
        {
            if (!Ready()) return null;
            var go = new GameObject("Marvel_Ultron_Line");
            go.transform.SetParent(holder, false);
            go.AddComponent<UltronFxTag>();
            var l = go.AddComponent<LineRenderer>();
            l.sharedMaterial = line;
            l.positionCount = points;
            l.useWorldSpace = true;
            l.startWidth = width;
            l.endWidth = width;
            l.startColor = a;
            l.endColor = b;
            l.numCapVertices = 2;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            l.receiveShadows = false;
            return l;
        }

        static int transient;
        /// <summary>
        /// At most 64 transient effects exist at once. Every Budget call that succeeds must be
        /// matched by exactly one Released.
        /// </summary>
        const int MaxTransient = 64;

        static bool Budget()
        {
            if (transient >= MaxTransient) return false;
            transient++;
            return true;
        }

        // The caller decides which "release" path applies (time up -> Return;
        // destroy in OnDestroy -> ring needs it too).
        internal static void Released() => transient = Mathf.Max(0, transient - 1);

        /// <summary>
        /// Releases the slot first, then deactivates the object and stacks it in the pool for its
        /// kind. An inactive pooled object does not release again in OnDestroy.
        /// </summary>
        internal static void Return(UltronFxLife f)
        {
            Released();
            if (!f) return;
            f.gameObject.SetActive(false);
            (f.IsLine ? linePool : orbPool).Push(f);
        }

        /// <summary>
        /// Pops until it finds an object that still exists; Unity null skips entries destroyed with
        /// the holder. New objects are tagged Pooled, so expiry returns them instead of destroying
        /// them.
        /// </summary>
        static UltronFxLife Take(bool line)
        {
            var pool = line ? linePool : orbPool;
            UltronFxLife l = null;
            while (pool.Count > 0 && !l) l = pool.Pop();
            if (!l)
            {
                GameObject go;
                if (line)
                {
                    var lr = Line(2, 0.03f, Hot, Red);
                    go = lr ? lr.gameObject : null;
                }
                else go = Orb(0.1f, Red);
                if (!go) return null;
                l = go.AddComponent<UltronFxLife>();
                l.IsLine = line;
                l.Pooled = true;
                PooledCreated++;
            }
            l.gameObject.SetActive(true);
            return l;
        }

        // Quick shrinking orb that fades. Reused orbs are red, so callers pass
        // explicit colors.
        internal static void Flash(Vector3 at, float size, Color c, float life)
        {
            // Every path that fails after Budget succeeds calls Released, so no slot leaks.
            if (!Budget()) return;
            var l = Take(false);
            if (!l) { Released(); return; }
            l.transform.position = at;
            // The color must be set before Init, because Init reads the current block color as the
            // base for the fade. Reused orbs would otherwise keep their last color.
            l.SetOrbColor(c);
            // The orb shrinks to 20% of its size while fading.
            l.Init(life, size, size * 0.2f, true);
        }

        // Expanding ring on the ground (own line, not pooled)
        internal static void Ring(Vector3 center, float radius, float life)
        {
            if (!Budget()) return;
            // 33 points: the last repeats the first angle, closing the circle without loop mode.
            var l = Line(33, 0.12f, Red, Red);
            if (!l) { Released(); return; }
            l.loop = false;
            // The ring component drives the shape and destroys the line when done; its OnDestroy
            // frees the slot.
            l.gameObject.AddComponent<UltronFxRing>().Init(center, radius, life);
        }

        // Flat streak between two points (line pool)
        internal static void Streak(Vector3 a, Vector3 b, float width, float life)
        {
            if (!Budget()) return;
            var l = Take(true);
            if (!l) { Released(); return; }
            var lr = l.Line;
            // A reused line may have carried other widths and colors, so all are reset here before
            // Init captures them as the fade base.
            lr.startWidth = lr.endWidth = width;
            lr.startColor = Hot;
            lr.endColor = Red;
            lr.SetPosition(0, a);
            lr.SetPosition(1, b);
            // Passing 1 to 1 with scaling off leaves the line's transform scale untouched.
            l.Init(life, 1f, 1f, false);
        }

        // Every internal renderer's parent.
        internal static Transform Holder { get { Ready(); return holder; } }

        // Grey sphere that grows and fades (not pooled).
        internal static void Smoke(Vector3 at, float size, float life)
        {
            if (!Budget()) return;
            // Smoke starts at 40% of size and grows to full size while fading; being unpooled, it
            // is destroyed at the end and releases its slot in OnDestroy.
            var g = Orb(size * 0.4f, new Color(0.32f, 0.3f, 0.3f, 0.45f));
            if (!g) { Released(); return; }
            g.transform.position = at;
            var l = g.AddComponent<UltronFxLife>();
            l.Init(life, size * 0.4f, size, true);
        }

        internal static void Clear()
        {
            // Destroying the holder removes every effect, piece and pooled object beneath it.
            if (holder) UnityEngine.Object.Destroy(holder.gameObject);
            holder = null;
            // The counter is zeroed now, while releases from effects destroyed in this same call
            // are floored at zero.
            transient = 0;
            orbPool.Clear();  // holder gone = objects gone; pooled ones too
            linePool.Clear();
            UltronBolt.Clear();
            UltronDebris.Clear();
            UltronBoom.Clear();
        }

        // Plugin teardown only: battle rebuilds must keep the shared material
        // and mesh pointed at live objects.
        internal static void Release()
        {
            // Clear runs first so no object is left pointing at the destroyed materials. The
            // sphere is only dereferenced, not destroyed.
            Clear();
            if (line) UnityEngine.Object.Destroy(line);
            if (solid) UnityEngine.Object.Destroy(solid);
            solid = null;
            line = null;
            sphere = null;
        }
    }

    // Tiny fixed-life FX companion: fades lines and orbs and optionally
    // scales orbs; streaks pass 1 -> 1 with scaling off.
    sealed class UltronFxLife : MonoBehaviour
    {
        /// <summary>
        /// Fade timing (start, life), scale endpoints (s0, s1), and base colors captured by Init
        /// for lines (c0, c1) and orbs (oc).
        /// </summary>
        float start, life, s0, s1;
        bool scale;
        LineRenderer l;
        Color c0, c1;
        MeshRenderer mr;
        MaterialPropertyBlock mpb;
        Color oc;
        internal bool IsLine;   // pool kind
        internal bool Pooled;   // returned to a pool instead of destroyed

        internal LineRenderer Line
        {
            get
            {
                // Cached lookup, refreshed if the cached renderer is missing.
                if (!l) l = GetComponent<LineRenderer>();
                return l;
            }
        }

        internal void SetOrbColor(Color c)
        {
            // The renderer is fetched on every call because this can run before Init has cached
            // it.
            mr = GetComponent<MeshRenderer>();
            if (mpb == null) mpb = new MaterialPropertyBlock();
            mpb.SetColor("_Color", c);
            mr.SetPropertyBlock(mpb);
        }

        /// <summary>
        /// Restarts the fade. Life is at least 0.02 s so u stays finite. Whatever colors the line
        /// or orb shows now become the fade base, and for scaled orbs the scale jumps to the start
        /// value.
        /// </summary>
        internal void Init(float seconds, float from, float to, bool scaleOrb)
        {
            start = Time.time;
            life = Mathf.Max(0.02f, seconds);
            s0 = from; s1 = to; scale = scaleOrb;
            l = GetComponent<LineRenderer>();
            if (l) { c0 = l.startColor; c1 = l.endColor; }
            mr = GetComponent<MeshRenderer>();
            if (mr)
            {
                if (mpb == null) mpb = new MaterialPropertyBlock();
                mr.GetPropertyBlock(mpb);
                oc = mpb.GetColor("_Color");
            }
            if (scale) transform.localScale = Vector3.one * s0;
        }

        void Update()
        {
            // u runs from 0 at Init to 1 at expiry.
            float u = (Time.time - start) / life;
            if (u >= 1f)
            {
                // Pooled FX return instead of destroying; OnDestroy keeps the
                // budget honest for anything that is destroyed instead.
                if (Pooled) UltronFx.Return(this);
                else Destroy(gameObject);
                return;
            }
            if (scale) transform.localScale = Vector3.one * Mathf.Lerp(s0, s1, u);
            if (l)
            {
                // Only alpha changes: both line ends fade linearly with u.
                Color a = c0; a.a *= 1f - u;
                Color b = c1; b.a *= 1f - u;
                l.startColor = a; l.endColor = b;
            }
            if (mr)
            {
                // The orb keeps its captured RGB and fades alpha through its own property block.
                Color a = oc;
                a.a *= 1f - u;
                mpb.SetColor("_Color", a);
                mr.SetPropertyBlock(mpb);
            }
        }

        // Release the budget slot if something else makes this go away
        // (pool reset, plugin Release); normal timeouts Return first.
        void OnDestroy()
        {
            // Pooled effects released through Return are inactive, so the check prevents a second
            // release. Unpooled and still-active objects have not released yet and do so here.
            if (!Pooled || gameObject.activeSelf) UltronFx.Released();
        }
    }

    // Ground ring that expands and fades
    sealed class UltronFxRing : MonoBehaviour
    {
        /// <summary>
        /// c is the ring center, lifted 0.08 m above the given point; r is the final radius.
        /// </summary>
        LineRenderer l;
        Vector3 c;
        float r, start, life;

        internal void Init(Vector3 center, float radius, float seconds)
        {
            l = GetComponent<LineRenderer>();
            c = center + Vector3.up * 0.08f;
            r = radius;
            start = Time.time;
            life = seconds;
            // Updating once in Init lays out the points before the ring first renders.
            Update();
        }

        void Update()
        {
            float u = (Time.time - start) / life;
            if (u >= 1f) { Destroy(gameObject); return; }
            // The square root front-loads growth: at u = 0.25 the radius is halfway between 0.3
            // and r.
            float rad = Mathf.Lerp(0.3f, r, Mathf.Sqrt(u));
            for (int i = 0; i < 33; i++)
            {
                // The angle steps by one 32nd of a turn, so point 32 lands back on point 0.
                float t = i / 32f * Mathf.PI * 2f;
                l.SetPosition(i, c + new Vector3(Mathf.Cos(t) * rad, 0f, Mathf.Sin(t) * rad));
            }
            var col = UltronFx.Red;
            col.a = 1f - u;
            l.startColor = l.endColor = col;
            // The width thins from 0.22 to 0.05 as the ring expands.
            l.startWidth = l.endWidth = Mathf.Lerp(0.22f, 0.05f, u);
        }

        /// <summary>
        /// Rings are never pooled, so destruction is the only place their budget slot is released.
        /// </summary>
        void OnDestroy() => UltronFx.Released();
    }
}
