/*
 * Runs the behaviour of one Ultron unit, either the primary or one of its drones, through a fixed
 * chain of checks in Update: death, battle state, shutdown, reservation and freeze or web
 * statuses, then a target refresh, then either ticking the current Act or choosing a new one. Each
 * Act is a nested class that writes pose, facing and velocity fields on the UltronBody every
 * frame. Melee damage flows through OnSweep, which the body's AfterPose event feeds with fist and
 * foot positions from consecutive frames. Incoming damage enters through OnDamaged, and ForHealth
 * maps a health object back to its controller. The primary shares cooldowns and drone bookkeeping
 * with an UltronMind, while each drone keeps private timers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PriviTix.Ultron
{
    /// <summary>
    /// One instance per Ultron unit. Drones are extra units of the same
    /// class. They reuse the host's AI wholesale; only their damage scale
    /// and lifecycle differ, and those are the <see cref="IsPrimary"/>
    /// branches.
    /// </summary>
    public sealed class UltronController : MonoBehaviour
    {
        /// <summary>
        /// The unit this controller drives; UpdateAI does nothing while it is null, so InitPrimary
        /// or InitDrone must run first.
        /// </summary>
        internal UUnit Self;
        internal UltronBody Body;
        internal UltronMind Mind;
        /// <summary>
        /// Selects the shared or private cooldown table, the damage scale, the stagger and
        /// knockdown thresholds, and what happens on death.
        /// </summary>
        internal bool IsPrimary;
        /// <summary>
        /// Set by Reserve and cleared by ReleaseReservation, PromoteToPrimary or Die; while it is
        /// set, UpdateAI only holds the drone still in a crouch and OnDamaged skips reactions.
        /// </summary>
        internal bool Reserved;
        /// <summary>
        /// Only HostAvailable reads this, so an excluded drone still fights normally and is merely
        /// never offered as a promotion host.
        /// </summary>
        internal bool Excluded;
        /// <summary>
        /// Set once by Shutdown and never cleared; UpdateAI then stops the drone and kills it at
        /// shutdownAt, and Die skips the drone's own blast.
        /// </summary>
        internal bool ShuttingDown;
        float shutdownAt;

        /// <summary>
        /// Time spent in each state by the primary. A plain index, so the
        /// accounting costs a write and an add.
        /// </summary>
        internal static readonly float[] StateTime = new float[16];
        /// <summary>
        /// Changed only through Enter, which also restarts stateSince.
        /// </summary>
        public UltronState State { get; private set; }

        /// <summary>
        /// dead is set once by Die and never cleared; deathTime starts the 8 s countdown after
        /// which a dead drone is removed.
        /// </summary>
        bool dead; float deathTime;

        /// <summary>
        /// Shared by every controller. Register adds the unit's health object as the key, OnDestroy
        /// removes the entry only if it still points at this controller, and ClearRegistry empties
        /// it.
        /// </summary>
        static readonly Dictionary<object, UltronController> byHealth =
            new Dictionary<object, UltronController>();
        /// <summary>
        /// Shared output list that HitAlong and BeamAct pass to UWorld.UnitsAlong and read straight
        /// afterwards; its contents are only meaningful until the next such call.
        /// </summary>
        static readonly List<UUnit> scratch = new List<UUnit>();

        UUnit target;
        /// <summary>
        /// Absolute Time.time values: the next retarget, the next decision, the next status poll,
        /// and when the current State was entered.
        /// </summary>
        float nextTarget, nextDecision, nextStatus, stateSince;
        /// <summary>
        /// While true, the ranged choices skip their random roll and strafing is not picked. It is
        /// set on a target change and after flights, hops, staggers and knockdowns, and cleared
        /// when an attack is chosen.
        /// </summary>
        bool mustAttack;
        /// <summary>
        /// At most one Act runs at a time; it is replaced through Start, ended through Cancel, or
        /// overwritten by the stagger and knockdown reactions after a Cancel.
        /// </summary>
        Act act;
        /// <summary>
        /// Refreshed by Statuses at most every 0.2 s; either one freezes the AI in Staggered until
        /// it clears.
        /// </summary>
        bool frozenNative, heldNative;
        /// <summary>
        /// Time.time at which a strafe started by DecidePrimary ends; Move strafes only before it.
        /// </summary>
        float strafeUntil;
        // The same blow can arrive through several health components in one
        // frame; a repeat from the same damager inside a short window only
        // counts for whatever exceeds the first.
        object lastDamager;
        /// <summary>
        /// lastDamagerTime is stamped only on the first hit of a burst, so the duplicate window
        /// runs 0.10 s from that hit, not from the latest repeat.
        /// </summary>
        float lastDamagerTime, lastDamagerAmount;

        /// <summary>
        /// Absolute times before which OnDamaged will not start another stagger or knockdown; a
        /// knockdown also pushes the stagger time out.
        /// </summary>
        float nextStaggerOk, nextKnockdownOk;
        /// <summary>
        /// Copied from UltronBoom.Active on every hit and read by Die to decide whether a dying
        /// drone gets its own blast.
        /// </summary>
        bool blastHit;

        /// <summary>
        /// Fist and foot positions from the previous AfterPose; sweepReady stays false until the
        /// first call, so the first sweep never runs from zero vectors.
        /// </summary>
        Vector3 prevL, prevR, prevFoot;
        bool sweepReady;
        /// <summary>
        /// Installed by the StrikeAct constructor and set to null by Act.End, so only a running
        /// strike receives sweeps.
        /// </summary>
        internal Action<Vector3, Vector3, Vector3, Vector3, Vector3, Vector3, float> OnSweep;

        float S => Body.S;

        /// <summary>
        /// A drone's melee, blast, laser, beam and pulse damage is multiplied by Cfg.DroneScale;
        /// the primary's is not scaled.
        /// </summary>
        float DamageK => IsPrimary ? 1f : Cfg.DroneScale;

        // ================= BUILD =================

        internal void InitPrimary(UUnit u, UltronBody b)
        {
            Self = u; Body = b; IsPrimary = true;
            // The primary creates the mind, while InitDrone receives an existing one, so a squad
            // shares one mind.
            Mind = UltronMind.Create(this);
            Register();
            // Subscribing to AfterPose starts the melee sweeps; OnDestroy and PromoteToPrimary
            // unsubscribe from the body they leave.
            Body.AfterPose += AfterPose;
            State = UltronState.Idle;
        }

        internal void InitDrone(UUnit u, UltronBody b, UltronMind mind)
        {
            Self = u; Body = b; IsPrimary = false; Mind = mind;
            Register();
            Body.AfterPose += AfterPose;
            // Drones start in Approach rather than Idle; the first decision follows within one
            // frame.
            State = UltronState.Approach;
            // Drones turn faster than the primary.
            Body.TurnRate = 380f;
        }

        void Register()
        {
            // Without a health object no entry is added, so ForHealth cannot find this controller.
            if (Self.Health != null) byHealth[Self.Health] = this;
        }

        internal static UltronController ForHealth(object health)
        {
            UltronController c;
            // The final test uses Unity's bool conversion, so an entry whose controller was
            // destroyed answers null rather than a dead object.
            return health != null && byHealth.TryGetValue(health, out c) && c ? c : null;
        }

        // ================= QUERIED BY THE MASTER =================

        internal bool HostAvailable
        {
            // Only a live, built, non-limp drone that is not reserved, excluded, shutting down or
            // dead can be chosen as a host; the primary is never one.
            get { return !IsPrimary && !Reserved && !Excluded && !ShuttingDown
                         && !dead && Self.Alive && Body && Body.Built && !Body.Limp; }
        }

        /// Test hook: excludes a drone from being chosen as a host.
        public static bool SetHostExclusion(Component unit, bool excluded)
        {
            // Returns false when the component maps to no unit, the unit has no UltronController,
            // or the controller is the primary; otherwise the flag is stored and true returned.
            UUnit u = UWorld.Get(unit);
            UltronController c = u != null && u.Unit ? u.Unit.GetComponent<UltronController>() : null;
            if (!c || c.IsPrimary) return false;
            c.Excluded = excluded;
            return true;
        }

        // ================= PROMOTION =================

        /// <summary>
        /// Holds a drone still while it is being considered for promotion.
        /// </summary>
        internal void Reserve()
        {
            Reserved = true;
            // The running Act is ended first so its End hook runs before the state switches to
            // Transferring.
            Cancel();
            Enter(UltronState.Transferring);
            // Zero velocity and zero altitude bring a flying drone down and hold it where it
            // stands.
            Body.DesiredVelocity = Vector3.zero;
            Body.FlightAltitude = 0f;
        }

        internal void ReleaseReservation()
        {
            // A no-op when not reserved; a drone that died while reserved stays Dead because Die
            // already cleared the flag.
            if (!Reserved) return;
            Reserved = false;
            if (Self.Alive) Enter(UltronState.Idle);
        }

        internal bool PromoteToPrimary()
        {
            try
            {
                // Rebuilds the drone as the primary: the old body is disposed and replaced by a
                // new UltronBody built at primary height, at the drone's ground position and
                // heading, and health is reset to primary values.
                Cancel();
                Vector3 at = Body.Position; float h = Body.Heading;
                // The rebuild uses the ground height rather than the current position, so a drone
                // promoted in mid-air starts standing on the ground.
                at.y = Body.GroundY;
                // Unsubscribing before the old body is disposed keeps AfterPose from reaching this
                // controller from a body that is going away.
                Body.AfterPose -= AfterPose;
                Body.Dispose(false);
                // Unity's Destroy takes effect at the end of the frame, so the old body and the
                // new one added on the next line coexist briefly.
                UnityEngine.Object.Destroy(Body);
                Body = gameObject.AddComponent<UltronBody>();
                Body.Build(Self, true, Cfg.Height.Value, at, h);
                Body.AfterPose += AfterPose;
                Self.MaxHealth = Cfg.Health.Value;
                // For example, with Cfg.Health at 5000 and Cfg.TransferHealth at 0.5, the promoted
                // unit starts at 2500 of 5000.
                Self.HealthValue = Cfg.Health.Value * Cfg.TransferHealth.Value;
                IsPrimary = true; Reserved = false; Excluded = false;
                // mustAttack makes the first ranged decision after recovery skip its random roll.
                target = null; nextDecision = 0; mustAttack = true;
                Body.SetGlow(2.8f); Body.Pulse(3.5f, 0.6f);
                // A 0.35 s RecoverAct crouch plays first, so the new primary makes no decision
                // until it finishes.
                Enter(UltronState.Recovery);
                act = new RecoverAct(this, 0.35f);
                return true;
            }
            catch (Exception e) { Log.Error("Ultron promotion failed: " + e); return false; }
        }

        /// <summary>
        /// Winds a drone down and kills it once <paramref name="delay"/> has
        /// passed. A drone that dies while shutting down does not queue its
        /// own blast.
        /// </summary>
        internal void Shutdown(float delay)
        {
            // The primary and repeat calls are ignored, so the first delay passed wins.
            if (IsPrimary || ShuttingDown) return;
            ShuttingDown = true;
            // UpdateAI compares Time.time against this and calls UltronNative.Kill once it is
            // reached.
            shutdownAt = Time.time + delay;
            Cancel();
            // Dimmed glow, zero altitude and zero velocity land the drone and hold it still until
            // the kill.
            Body.SetGlow(0.25f);
            Body.FlightAltitude = 0f;
            Body.DesiredVelocity = Vector3.zero;
        }

        internal void Remove()
        {
            // Only retires the unit while its game object still exists.
            if (Self != null && Self.Unit) UltronNative.Retire(Self);
        }

        // ================= TIMERS =================

        // Primary cooldowns live on the mind, one set for the whole squad. A
        // drone keeps its own private timers.
        readonly Dictionary<string, float> ownCd = new Dictionary<string, float>();

        /// <summary>
        /// Returns an absolute expiry time; a key that was never set reads 0, so it counts as
        /// ready. The primary falls back to private timers if it has no mind.
        /// </summary>
        float Cd(string k) { return IsPrimary && Mind != null ? Mind.Cd(k) : (ownCd.TryGetValue(k, out float t) ? t : 0f); }
        /// <summary>
        /// For example, SetCd("blast", 1.3f) at Time.time 10 makes Ready("blast") false until 11.3.
        /// </summary>
        bool Ready(string k) { return Time.time >= Cd(k); }
        void SetCd(string k, float s)
        {
            if (IsPrimary && Mind != null) Mind.Cooldowns[k] = Time.time + s;
            else ownCd[k] = Time.time + s;
        }

        void Enter(UltronState s)
        {
            // Only a real change logs and restarts stateSince; entering the current state again
            // keeps the old timer.
            if (State != s) { Log.Debug("ULTRON " + (IsPrimary ? "primary " : "drone ") + Self.Id + " " + State + " -> " + s); State = s; stateSince = Time.time; }
        }

        // ================= REACTIONS =================

        int strafeSide = 1;

        /// <summary>
        /// Applies resistances and picks a knockdown or stagger reaction.
        /// Returns the damage that should actually be taken.
        /// </summary>
        internal float OnDamaged(float damage, Vector3 dir, int type, object damager = null)
        {
            // A dead unit gets the damage back untouched, with no resistance and no reaction.
            if (dead || !Self.Alive) return damage;

            // Sampled first, so a death on this hit sees the same answer.
            blastHit = UltronBoom.Active;

            if (damager != null)
            {
                // Example: a damager hits for 40, then for 55 within 0.10 s, so only 15 counts and
                // the stored amount becomes 55; a third hit of 50 inside the same window counts 0
                // and the method returns 0.
                if (damager == lastDamager && Time.time - lastDamagerTime < 0.10f)
                {
                    float extra = Mathf.Max(0f, damage - lastDamagerAmount);
                    Diag.Add("dupcut", damage - extra);
                    Diag.Count("duphit");
                    lastDamagerAmount = Mathf.Max(lastDamagerAmount, damage);
                    damage = extra;
                    if (damage <= 0f) return 0f;
                }
                else { lastDamager = damager; lastDamagerTime = Time.time; lastDamagerAmount = damage; }
            }
            if (IsPrimary) Diag.Add("dmgin", damage);

            if (IsPrimary && Mind != null)
            {
                // Resistance applies only to the primary and only to types 0 to 3; with
                // Resist[type] at 0.25, a 100 hit becomes 75. Other types pass through at full
                // strength but are still recorded as the last hit.
                if (type >= 0 && type < 4) damage *= 1f - Mind.Resist[type];
                Mind.LastHitType = type;
                Mind.LastHitTime = Time.time;
            }

            // Damage as a fraction of max health, with max health floored at 1 so zero health
            // never divides by zero. For a primary at 5000, a 900 hit gives 0.18, which can knock
            // down past 0.16, and a 400 hit gives 0.08, which can stagger past 0.06.
            float frac = damage / Mathf.Max(1f, Self.MaxHealth);
            // A reserved or transferring drone still takes the damage but never reacts, so a
            // promotion candidate cannot be ragdolled.
            if (Reserved || State == UltronState.Transferring) return damage;

            Vector3 away = UWorld.Flat(dir).normalized;
            // A knockdown is never started during a grab or while already Staggered, and it
            // consumes both cooldowns, so no stagger follows for 2.5 s.
            if (frac > (IsPrimary ? 0.16f : 0.28f) && Time.time >= nextKnockdownOk
                && !(act is GrabAct) && State != UltronState.Staggered)
            {
                Cancel();
                nextKnockdownOk = Time.time + (IsPrimary ? 6f : 3f);
                nextStaggerOk = Time.time + 2.5f;
                // The body is ragdolled with a push away from the hit plus a lift; KnockdownAct
                // then waits for the body to stop being limp.
                Body.BecomeRagdoll(away * 5f + Vector3.up * 2f, IsPrimary ? 0.6f : 1.3f);
                Enter(UltronState.Staggered);
                act = new KnockdownAct(this);
            }
            else if (frac > (IsPrimary ? 0.06f : 0.12f) && Time.time >= nextStaggerOk)
            {
                // A stagger only replaces an interruptible act; against a stagger, a knockdown or
                // a firing beam nothing happens, and the stagger cooldown is not spent.
                if (act == null || act.Interruptible)
                {
                    Cancel();
                    nextStaggerOk = Time.time + (IsPrimary ? 2.5f : 1.2f);
                    Body.Knock(away * (IsPrimary ? 3f : 6f));
                    Enter(UltronState.Staggered);
                    act = new StaggerAct(this, IsPrimary ? 0.28f : 0.45f);
                }
            }
            // The value returned is after duplicate trimming and resistance; the caller applies
            // it.
            return damage;
        }

        void Statuses()
        {
            // Polls at most five times a second, since both checks search components by type name.
            if (Time.time < nextStatus) return;
            nextStatus = Time.time + 0.2f;

            bool frozen = false, held = false;
            // Both status types are looked up by name through R, so when a type is absent its
            // status simply never applies.
            Type fx = R.Type("Effect_IceArrow");
            // Frozen when any enabled Behaviour of that type sits on the unit or its children,
            // inactive ones included.
            if (fx != null)
                foreach (Component c in Self.Unit.GetComponentsInChildren(fx, true))
                    if (c is Behaviour b && b.enabled) { frozen = true; break; }

            Type ws = R.Type("PriviTix.WebStatus");
            Component web = ws != null ? Self.Unit.GetComponent(ws) : null;
            // Held when the web status component reports either Shock or Held.
            if (web) held = R.Get<bool>(web, "Shock") || R.Get<bool>(web, "Held");

            frozenNative = frozen; heldNative = held;
            Body.Frozen = frozen;
            // A freeze or hold ends any act except a knockdown, so the knockdown still plays out
            // its recovery.
            if ((frozen | held) && act != null && !(act is KnockdownAct))
                Cancel();
        }

        internal void CheckDeath()
        {
            // Invalidate runs before Alive is read, so the liveness check uses fresh data.
            if (Self != null) Self.Invalidate();
            // Die runs only once, and only while the unit object still exists.
            if (!dead && Self != null && Self.Unit && !Self.Alive) Die();
        }

        /// <summary>
        /// Stops all behaviour, then either hides the body (outside battle)
        /// or queues the death blast and the debris.
        /// </summary>
        void Die()
        {
            // Repeat calls return here, so the blast and debris are queued at most once per
            // controller.
            if (dead) return;
            dead = true; deathTime = Time.time;
            Cancel();
            Enter(UltronState.Dead);
            Body.FlightAltitude = 0f;
            Body.DesiredVelocity = Vector3.zero;
            Body.SetGlow(0f);
            // Clearing the reservation keeps the master from holding a dead drone as a promotion
            // candidate.
            if (Reserved) Reserved = false;

            // Chest point and break velocity are read before the body is hidden or broken up.
            Vector3 chest = Body.ChestPoint;
            Vector3 breakVel = Body.BreakVelocity;
            // A death during cleanup counts as outside battle, so it hides the body instead of
            // exploding.
            bool inBattle = UWorld.InBattle && !UltronPlugin.Cleaning;

            // The mind hears of the primary's death before the battle check, so it is told even
            // when no blast follows.
            if (IsPrimary && Mind != null) Mind.OnPrimaryDeath(this, chest);

            if (!inBattle)
            {
                Body.HideBody();
                return;
            }

            // A drone that was shutting down, or was killed by a blast, gets
            // no blast of its own.
            if (IsPrimary || (!ShuttingDown && !blastHit))
                UltronBoom.Queue(Self, Self.Team, chest, IsPrimary, Body.S);
            // Every death in battle requests debris, whether or not a blast was queued.
            UltronDebris.Request(Body, breakVel);
        }

        // ================= MAIN LOOP =================

        void Update()
        {
            // While AI is paused, no decisions run and no state time accrues.
            if (Prof.PauseAI) return;
            Prof.Begin(0);
            // State time is added after UpdateAI, so it is charged to the state the primary ends
            // the frame in; the cast as an index means every UltronState value must be below 16.
            try { UpdateAI(); if (IsPrimary && !dead) StateTime[(int)State] += Time.deltaTime; }
            finally { Prof.End(0); }
        }
        void UpdateAI()
        {
            if (Self == null || !Self.Unit || !Body) return;

            // Catches deaths that were never reported through CheckDeath.
            if (!dead && !Self.Alive) Die();

            if (dead)
            {
                // A dead drone is removed from the battle after a while; the
                // primary stays.
                if (!IsPrimary && Time.time > deathTime + 8f && UWorld.InBattle)
                {
                    Remove();
                    enabled = false;
                }
                return;
            }

            // Outside battle the unit stands still and relaxes its pose, but keeps its state and
            // act.
            if (!UWorld.InBattle)
            {
                Body.DesiredVelocity = Vector3.zero;
                Body.FlightAltitude = 0f;
                ClearOverlay();
                return;
            }

            // The primary makes a new mind if it has none or its mind is no longer listed in
            // UltronMind.All.
            if (IsPrimary && (Mind == null || !UltronMind.All.Contains(Mind))) Mind = UltronMind.Create(this);
            if (ShuttingDown)
            {
                ClearOverlay();
                Body.DesiredVelocity = Vector3.zero;
                // Kill only ends the unit; the death itself is then handled through Die on a later
                // frame.
                if (Time.time >= shutdownAt) UltronNative.Kill(Self);
                return;
            }
            if (Reserved)
            {
                ClearOverlay();
                Body.DesiredVelocity = Vector3.zero;
                // A reserved drone stays crouched and still until it is promoted or released.
                Body.Crouch = 0.25f;
                return;
            }

            Statuses();
            // Statuses has already cancelled any act other than a knockdown, so this only holds
            // the unit in Staggered.
            if (frozenNative || heldNative)
            {
                Enter(UltronState.Staggered);
                Body.DesiredVelocity = Vector3.zero;
                Body.FlightAltitude = 0f;
                return;
            }

            // Retargets every 0.4 s even while an act runs; acts that stored their own target keep
            // using it.
            if (Time.time >= nextTarget) { nextTarget = Time.time + 0.4f; PickTarget(); }

            if (act != null)
            {
                bool fin;
                // An exception inside an act counts as finished, so End still runs and the unit
                // goes back to choosing.
                try { fin = act.Tick(Time.deltaTime); }
                catch (Exception e) { Log.Error("Ultron action failed: " + e); fin = true; }
                // When an act ends, nextDecision is zeroed so the next frame decides at once, and
                // the state falls back to Idle.
                if (fin) { act.End(); act = null; ClearOverlay(); nextDecision = 0; if (State != UltronState.Dead) Enter(UltronState.Idle); }
                // The frame an act ends makes no decision and no move.
                return;
            }

            // With no act running, overlay weights ease back to neutral every frame.
            ClearOverlay();
            if (target == null) { Idle(); return; }

            // Decisions are made at most every 0.15 s; a decision that starts no act leaves Move
            // to walk or strafe on this frame and the frames between.
            if (Time.time >= nextDecision)
            {
                nextDecision = Time.time + 0.15f;
                if (IsPrimary) DecidePrimary();
                else DecideDrone();
            }
            if (act == null) Move();
        }

        void ClearOverlay()
        {
            // Arm weights fall at 4 per second, so a full weight fades out in 0.25 s; kick weight
            // and leg tuck are cut at once.
            Body.ArmWL = Mathf.MoveTowards(Body.ArmWL, 0f, Time.deltaTime * 4f);
            Body.ArmWR = Mathf.MoveTowards(Body.ArmWR, 0f, Time.deltaTime * 4f);
            Body.KickW = 0f;
            Body.PointW = Mathf.MoveTowards(Body.PointW, 0f, 5f * Time.deltaTime);
            Body.Twist = Mathf.MoveTowards(Body.Twist, 0f, 120f * Time.deltaTime);
            Body.Lean  = Mathf.MoveTowards(Body.Lean,  0f, 80f * Time.deltaTime);
            Body.Crouch = Mathf.MoveTowards(Body.Crouch, 0f, 2f * Time.deltaTime);
            Body.LegTuck = 0f;
            Body.LookAt = target != null ? (Vector3?)target.Chest : null;
            // While either arm still has weight, its IK targets are set to the guard pose without
            // touching the fading weights, so the arm settles into guard as it fades.
            if (Body.ArmWL > 0f || Body.ArmWR > 0f) Guard(Body.ArmWL, Body.ArmWR, false);
        }

        void Idle()
        {
            Enter(UltronState.Idle);
            Body.DesiredVelocity = Vector3.zero;
            Body.FlightAltitude = 0f;
        }

        // ================= TARGETING =================

        void PickTarget()
        {
            // Picks the nearest hostile by squared distance; units on teams below zero are never
            // targets.
            UUnit best = null; float bd = float.MaxValue;
            Vector3 p = Body.Position;
            foreach (UUnit u in UWorld.Units)
            {
                // Skipping u == Self before the team test also covers units whose team matches
                // ours.
                if (u == Self || !u.Alive || u.Team == Self.Team || u.Team < 0) continue;
                // Squared distances are compared throughout, so the 0.7 stickiness factor works on
                // d². A current target at 10 m scores 70 and keeps its place against a newcomer at
                // 9 m (81); a newcomer wins only when it is nearer than about 0.84 of the current
                // distance.
                float d = (u.Position - p).sqrMagnitude;
                // A little stickiness so two near-equal targets do not
                // make the squad oscillate.
                if (u == target) d *= 0.7f;
                if (d < bd) { bd = d; best = u; }
            }
            // Switching to a new target sets mustAttack; losing every target leaves it unchanged.
            if (best != target) { target = best; mustAttack = mustAttack || best != null; }
        }

        bool TargetOk => target != null && target.Alive && target.Unit;
        /// <summary>
        /// Horizontal distance only. Without a target it reads 999, which is beyond every range
        /// test.
        /// </summary>
        float Dist => target != null ? UWorld.Flat(target.Position - Body.Position).magnitude : 999f;
        /// <summary>
        /// Falls back to the body's forward when the target is almost directly above or below, so
        /// the result is never a zero vector.
        /// </summary>
        Vector3 ToTarget => UWorld.Flat(target.Position - Body.Position) is Vector3 v && v.sqrMagnitude > 1e-4f ? v.normalized : Body.Forward;

        /// <summary>
        /// Melee reach grows with the target's own size, bounded both ways.
        /// </summary>
        float MeleeRange =>
            1.25f * S + 0.35f * Mathf.Clamp(target != null ? target.Height / 1.7f : 1f, 0.6f, 2f);

        bool LineClear
        {
            get
            {
                // Chest to chest.
                RaycastHit d;
                // A swept test with radius 0.1 between the two chest points; with no target, the
                // line is never clear.
                return target != null && !UWorld.Blocked(Body.ChestPoint, target.Chest, 0.1f, out d);
            }
        }

        int EnemiesNear(Vector3 c, float r)
        {
            // Counts living hostiles within r of c by squared distance; units on negative teams
            // are not counted.
            int n = 0;
            foreach (UUnit u in UWorld.Units)
                if (u.Alive && u.Team != Self.Team && u.Team >= 0 && (u.Position - c).sqrMagnitude < r * r) n++;
            return n;
        }

        /// <summary>
        /// Any one test is enough: max or current health of at least 2500, mass over 220 or height
        /// over 2.6.
        /// </summary>
        bool Strong => target != null && (target.MaxHealth >= 2500f || target.HealthValue >= 2500f || target.Mass > 220f || target.Height > 2.6f);

        /// <summary>
        /// Chest well off the ground.
        /// </summary>
        bool TargetAirborne
        {
            get { if (target == null) return false;
                  Vector3 c = target.Chest; RaycastHit h;
                  // True only when UWorld.Ground finds ground from the chest probe and the chest
                  // is more than 2.4 above it; when no ground is found, the target counts as not
                  // airborne.
                  return UWorld.Ground(c, 0.2f, 12f, out h) && c.y - h.point.y > 2.4f; }
        }

        /// <summary>
        /// Leads a moving target by its main body's velocity, for at most
        /// 0.6 s of flight.
        /// </summary>
        internal static Vector3 Lead(UUnit t, Vector3 from, float speed)
        {
            Vector3 c = t.Chest;
            // A target with Body set or without a main rigidbody is aimed at its chest unchanged.
            if (t.Body || !t.Main) return c;
            Vector3 v = Vector3.ClampMagnitude(t.Main.velocity, 15f);
            // Flight time is distance over projectile speed, capped at 0.6 s. At 20 m and 40 m/s
            // it is 0.5 s, so a target moving at 10 m/s is led by 5 m; velocity is capped at 15
            // m/s first.
            float tf = Mathf.Min(0.6f, (c - from).magnitude / speed);
            return c + v * tf;
        }

        // ================= DECISIONS (PRIMARY) =================

        void Move()
        {
            float d = Dist;
            Vector3 face = ToTarget;
            Body.DesiredFacing = face;
            // Drones use a fixed 4.6 m/s; the primary uses the configured speed.
            float spd = IsPrimary ? Cfg.Speed.Value : 4.6f;

            if (State == UltronState.RangedCombat && Time.time < strafeUntil)
            {
                // Strafes sideways at 55% speed on the chosen side, and closes in at 40% speed
                // only beyond 12 m.
                Body.DesiredVelocity = Vector3.Cross(Vector3.up, face) * strafeSide * spd * 0.55f
                    + face * (d > 12f ? spd * 0.4f : 0f);
                return;
            }
            // When a strafe runs out, the next ranged choice attacks without its random roll.
            if (State == UltronState.RangedCombat && Time.time >= strafeUntil) mustAttack = true;

            // MeleeRange is 1.25 S plus 0.35 times the target height over 1.7, clamped to 0.6 to
            // 2. With S 1, a 1.7 m target gives 1.6 m, a 5 m target 1.95 m, and a 0.5 m target
            // 1.46 m.
            Enter(d > MeleeRange ? UltronState.Approach : UltronState.GroundCombat);
            // Example with melee range 1.6 and speed 5: at 4.6 m the ramp is 3/6, so the walk is
            // 3.75; between 1.36 and 1.6 m it is the floor of 2.5; below 1.36 m it stops.
            float walk = d > MeleeRange * 0.85f ? Mathf.Lerp(spd * 0.5f, spd, Mathf.Clamp01((d - MeleeRange) / 6f)) : 0f;
            Body.DesiredVelocity = face * walk;
        }

        /// <summary>
        /// Tries choices in a fixed priority: summon, pulse, beam, melee at point-blank, the
        /// airborne responses, the ranged laser, then short-range or long-range options; the first
        /// that fires starts an act and returns.
        /// </summary>
        void DecidePrimary()
        {
            if (!TargetOk) return;
            float d = Dist;
            bool clear = LineClear;
            // Enemies crowding the primary count within 4.5 S of itself; enemies massed around the
            // target count within a flat 6 around the target.
            int near = EnemiesNear(Body.Position, 4.5f * S);
            int dense = EnemiesNear(target.Position, 6f);

            // Reinforcements, when the mind allows them and there are few
            // drones left (or a few more against a strong target).
            bool wants = Mind != null && Mind.CanReinforce
                      && (Mind.AliveDrones < 2 || (Strong && Mind.AliveDrones < Cfg.MaxDrones.Value - 1));
            // Summoning is gated by the mind. With Cfg.MaxDrones at 6, a strong target keeps
            // summoning while fewer than 5 drones live; otherwise only while fewer than 2 do. The
            // 4 s cooldown only spaces out the calls.
            if (wants && Ready("summon"))
            {
                Start(new SummonAct(this), UltronState.SummonDrones);
                SetCd("summon", 4.0f);
                return;
            }
            // Three or more enemies close by trigger the ground pulse ahead of anything else.
            if (near >= 3 && Ready("pulse")) { Start(new PulseAct(this), UltronState.GroundPulse); SetCd("pulse", Cfg.PulseCooldown.Value); return; }
            // The beam needs a clear line between 5 and 24 m and either a strong target or three
            // or more enemies near it.
            if (Ready("beam") && d > 5f && d < 24f && clear && (Strong || dense >= 3))
            {
                Start(new BeamAct(this, target), UltronState.HeavyBeam); SetCd("beam", Cfg.BeamCooldown.Value); return;
            }

            bool airborne = TargetAirborne;

            // Melee first at point-blank range, unless the target is in the air.
            if (d <= MeleeRange && !airborne) { MeleeChoice(); return; }

            // Against an airborne target, the order is laser up to 32 m, burst up to 24 m, flight
            // if there is headroom, then a single blast at any range.
            if (airborne && clear && Ready("laser") && d <= 32f)
            {
                Start(new LaserAct(this, target), UltronState.RangedCombat);
                SetCd("laser", Cfg.LaserCooldown.Value);
                mustAttack = false;
                return;
            }
            if (airborne && clear && Ready("burst") && d <= 24f)
            {
                Start(new BlastAct(this, target, 6), UltronState.RangedCombat);
                SetCd("burst", Cfg.BurstCooldown.Value);
                // A burst also pushes the single blast cooldown out, so a lone shot cannot follow
                // straight after it.
                SetCd("blast", 1.2f);
                return;
            }
            if (airborne && Ready("flight") && Space())
            {
                Start(new FlightAct(this, target), UltronState.FlightCombat);
                SetCd("flight", Cfg.FlightCooldown.Value);
                return;
            }

            // The airborne single blast has no range limit; Dist is only used by the earlier
            // airborne options.
            if (airborne && clear && Ready("blast"))
            {
                Start(new BlastAct(this, target, 1), UltronState.RangedCombat);
                SetCd("blast", 1.3f);
                return;
            }

            // Ranged.
            if (d >= 5f && d <= 30f && clear && Ready("laser") && (mustAttack || UnityEngine.Random.value < 0.80f))
            {
                // The grounded laser fires between 5 and 30 m with a clear line, on 80% of
                // decisions unless mustAttack forces it.
                Start(new LaserAct(this, target), UltronState.RangedCombat);
                SetCd("laser", Cfg.LaserCooldown.Value);
                mustAttack = false;
                return;
            }

            // Within 16 m, the burst, single blast, flight hop and strafe are tried in that order;
            // if none fires, nothing is started and Move approaches.
            if (d <= 16f)
            {
                if (clear && Ready("burst") && (mustAttack || UnityEngine.Random.value < 0.45f))
                {
                    Start(new BlastAct(this, target, 6), UltronState.RangedCombat);
                    SetCd("burst", Cfg.BurstCooldown.Value);
                    SetCd("blast", 1.6f);
                    mustAttack = false;
                    return;
                }
                if (clear && Ready("blast") && (mustAttack || UnityEngine.Random.value < 0.5f))
                {
                    Start(new BlastAct(this, target, 1), UltronState.RangedCombat);
                    SetCd("blast", 2.2f);
                    mustAttack = false;
                    return;
                }
                if (Ready("flight") && UnityEngine.Random.value < 0.12f && Space())
                {
                    Start(new FlightAct(this, target), UltronState.FlightCombat);
                    SetCd("flight", Cfg.FlightCooldown.Value);
                    return;
                }
                // Strafing is only picked when no attack is owed, and it starts no act: it sets
                // RangedCombat and a deadline so Move does the sidestep.
                if (!mustAttack && Ready("strafe") && UnityEngine.Random.value < 0.25f)
                {
                    Enter(UltronState.RangedCombat);
                    strafeSide = UnityEngine.Random.value < 0.5f ? -1 : 1;
                    strafeUntil = Time.time + UnityEngine.Random.Range(0.6f, 1.1f);
                    SetCd("strafe", 4f);
                    return;
                }
                return;
            }
            // Beyond 16 m, flight is tried on 30% of decisions and a single blast on 30% under 30
            // m; otherwise Move keeps closing.
            if (Ready("flight") && UnityEngine.Random.value < 0.30f && Space())
            {
                Start(new FlightAct(this, target), UltronState.FlightCombat);
                SetCd("flight", Cfg.FlightCooldown.Value);
                return;
            }
            if (clear && Ready("blast") && UnityEngine.Random.value < 0.30f && d < 30f)
            {
                Start(new BlastAct(this, target, 1), UltronState.RangedCombat);
                SetCd("blast", 2.5f);
            }
        }

        void DecideDrone()
        {
            if (!TargetOk) return;
            float d = Dist;
            bool clear = LineClear;

            // Drone melee has no cooldown: a random pick of jab (50%), right straight (30%) or
            // left hook (20%).
            if (d <= MeleeRange)
            {
                float r = UnityEngine.Random.value;
                Start(new StrikeAct(this, r < 0.5f ? Strikes.Jab : r < 0.8f ? Strikes.StraightR : Strikes.HookL),
                      UltronState.GroundCombat);
                return;
            }

            // A single blast at close range.
            if (d <= 14f && clear && Ready("blast") && UnityEngine.Random.value < 0.60f)
            {
                Start(new BlastAct(this, target, 1), UltronState.RangedCombat);
                // The drone's blast cooldown is rolled between 2.2 and 3.4 s and kept in its own
                // timer table, which staggers the drones' shots.
                SetCd("blast", UnityEngine.Random.Range(2.2f, 3.4f));
                return;
            }

            // The brief aerial hop.
            if (Ready("hop") && d > 6f && UnityEngine.Random.value < 0.08f && Space())
            {
                // The hop is only tried beyond 6 m, on 8% of decisions, with headroom, and then
                // waits 10 s.
                Start(new HopAct(this, target), UltronState.FlightCombat);
                SetCd("hop", 10f);
            }
        }

        /// <summary>
        /// Draws one roll shared by the grab, combo and kick tests, so each later test also catches
        /// rolls that an earlier option on cooldown let through.
        /// </summary>
        void MeleeChoice()
        {
            mustAttack = false;
            float r = UnityEngine.Random.value;
            // Grab takes rolls under 0.20 when ready and the target is eligible.
            if (Ready("grab") && r < 0.20f && GrabAct.Eligible(target))
            {
                Start(new GrabAct(this, target), UltronState.GrabThrow);
                SetCd("grab", 9f);
                return;
            }
            // The combo catches rolls under 0.55, including those the grab passed over. Rolls
            // under 0.3 end in a left uppercut, the rest in a right hook, so r 0.25 with an
            // ineligible target plays jab, straight, uppercut.
            if (Ready("combo") && r < 0.55f)
            {
                Start(new StrikeAct(this, Strikes.Jab, Strikes.StraightR, r < 0.3f ? Strikes.UppercutL : Strikes.HookR),
                      UltronState.GroundCombat);
                SetCd("combo", 3.5f);
                return;
            }
            // The kick catches rolls under 0.6 that reach it, which is mostly when the combo is on
            // cooldown.
            if (Ready("kick") && r < 0.6f)
            {
                Start(new StrikeAct(this, Strikes.Kick),
                      UltronState.GroundCombat);
                SetCd("kick", 4.0f);
                return;
            }
            // The fallback uses a fresh roll: straight 22%, left hook 20%, right hook 20%,
            // uppercut 18%, overhead 20%.
            float pick = UnityEngine.Random.value;
            Strike s = pick < 0.22f ? Strikes.StraightR : pick < 0.42f ? Strikes.HookL : pick < 0.62f ? Strikes.HookR
                : pick < 0.80f ? Strikes.UppercutL : Strikes.Overhead;
            Start(new StrikeAct(this, s), UltronState.GroundCombat);
        }

        bool Space()
        {
            RaycastHit h;
            // Headroom check: a sphere of radius 0.4 S swept from 2 S to 6 S above the feet must
            // hit nothing before flight or a hop.
            return !UWorld.Blocked(Body.Position + Vector3.up * 2f * S, Body.Position + Vector3.up * 6f * S, 0.4f * S, out h);
        }

        void Start(Act a, UltronState s)
        {
            // The previous act is ended before the new one takes the field, so its End cleanup
            // runs first.
            Cancel();
            act = a;
            Enter(s);
            // Counts each act start by class name, with separate keys for primary and drones.
            Diag.Count((IsPrimary ? "act:" : "droneact:") + a.GetType().Name);
        }
        /// <summary>
        /// The field is cleared before End is called, so anything End triggers does not see the old
        /// act as still current.
        /// </summary>
        void Cancel() { if (act != null) { Act a = act; act = null; a.End(); } }

        // ================= ACT HELPERS =================

        internal void Guard(float wl, float wr, bool set = true)
        {
            // With set false the weights are left as they are and only the guard targets are
            // written.
            if (set) { Body.ArmWL = wl; Body.ArmWR = wr; }
            // Fists at chest height just in front, with elbow poles out and behind; Body.Local
            // turns these body-local offsets into the world points the arm targets take.
            Body.ArmTL = Body.Local(new Vector3(-0.20f, 1.32f, 0.32f));
            Body.ArmTR = Body.Local(new Vector3(0.20f, 1.32f, 0.32f));
            Body.PoleL = Body.Local(new Vector3(-0.75f, 0.7f, -0.2f));
            Body.PoleR = Body.Local(new Vector3(0.75f, 0.7f, -0.2f));
        }

        /// <summary>Drive only arm L or R from the current guard pose.</summary>
        internal void Aim(bool left, Vector3 world, float w)
        {
            // Only the chosen arm's weight, target and pole are written; the other arm keeps
            // whatever targets were set before.
            if (left) { Body.ArmWL = w; Body.ArmTL = world; Body.PoleL = Body.Local(new Vector3(-0.8f, 0.8f, -0.3f)); }
            else      { Body.ArmWR = w; Body.ArmTR = world; Body.PoleR = Body.Local(new Vector3(0.8f, 0.8f, -0.3f)); }
        }

        // ================= STRIKES =================

        /// <summary>
        /// The sweep is computed after the pose so it sees where the fist
        /// actually ended up, once per rendered frame.
        /// </summary>
        void AfterPose()
        {
            // Runs after the body has posed, so the positions are where fist and foot really are
            // this frame.
            Vector3 l = Body.Fist(true), r = Body.Fist(false), f = Body.FootPoint(true);
            // The sweep gets the segment each limb travelled since the last pose; frames with zero
            // delta time, such as while paused, are skipped, which also keeps the speed test in
            // Sweep from dividing by zero.
            if (sweepReady && OnSweep != null && Time.deltaTime > 0f)
                OnSweep(prevL, l, prevR, r, prevFoot, f, Time.deltaTime);
            prevL = l; prevR = r; prevFoot = f; sweepReady = true;
        }

        /// <summary>
        /// Damages and pushes every enemy along the segment that has not
        /// been hit by this swing yet. Heavier units are pushed less.
        /// </summary>
        internal int HitAlong(Vector3 a, Vector3 b, float radius, HashSet<int> already,
                              float damage, Vector3 push, float pushCap, int type)
        {
            int hits = 0;
            // Fills the shared scratch list with the units touching the segment within radius.
            UWorld.UnitsAlong(a, b, radius, scratch);
            foreach (UUnit u in scratch)
            {
                // already.Add returns false for an id seen before, so each unit takes at most one
                // hit per swing, however many frames the sweep overlaps it.
                if (u == Self || !u.Alive || u.Team == Self.Team || !already.Add(u.Id)) continue;
                // Push scale is the reference mass over the unit's mass, with masses under 60
                // treated as 60, clamped to 0.12 to 1.3, so a very heavy unit still moves a
                // little.
                float imp = Mathf.Clamp(UltronBody.RefMass / Mathf.Max(60f, u.Mass), 0.12f, 1.3f);
                // Damage uses the push direction only; the push itself is scaled and then capped
                // by pushCap.
                u.Damage(damage, push.normalized, Self, type, IsPrimary ? "melee" : "d.melee");
                u.Push(push * imp, pushCap);
                hits++;
                UltronFx.Flash(b, 0.35f * S, UltronFx.Hot, 0.14f);
            }
            return hits;
        }

        /// <summary>
        /// For example, with Cfg.MeleeDamage at 100, a left hook (1.15) from the primary deals 115;
        /// a drone's is further multiplied by Cfg.DroneScale.
        /// </summary>
        internal float Melee(float mul) { return Cfg.MeleeDamage.Value * mul * DamageK; }

        internal void Stop() { Body.DesiredVelocity = Vector3.zero; }

        void OnDestroy()
        {
            // Cancel first so the act's cleanup still has a live body to reset.
            Cancel();
            if (Body) Body.AfterPose -= AfterPose;
            UltronController c;
            // The entry is removed only if it still points at this controller, so a newer
            // controller registered on the same health object keeps its entry.
            if (Self != null && Self.Health != null && byHealth.TryGetValue(Self.Health, out c) && c == this)
                byHealth.Remove(Self.Health);
            if (Mind != null)
            {
                // The mind drops its primary reference only if it still names this controller; the
                // drone list is always cleaned.
                if (IsPrimary && Mind.Primary == this) Mind.Primary = null;
                Mind.Drones.Remove(this);
            }
        }

        /// <summary>
        /// Empties the shared health registry for every controller at once.
        /// </summary>
        internal static void ClearRegistry() { byHealth.Clear(); }

        // ================= ACTS =================

        internal abstract class Act
        {
            /// <summary>
            /// The controller whose body this act drives; acts read its target, cooldowns and
            /// helpers directly.
            /// </summary>
            protected readonly UltronController C;
            /// <summary>
            /// Seconds since the act started, advanced by Tick before each Step.
            /// </summary>
            protected float T;

            protected Act(UltronController c) { C = c; }

            /// <summary>
            /// Returns true when the act is finished; UpdateAI then calls End and clears it.
            /// </summary>
            protected abstract bool Step(float dt);
            /// <summary>
            /// Only the stagger reaction in OnDamaged reads this; knockdowns ignore it except for
            /// grabs.
            /// </summary>
            internal virtual bool Interruptible => true;

            /// <summary>
            /// Time is added before Step runs, so T is already past zero on the first step.
            /// </summary>
            internal bool Tick(float dt) { T += dt; return Step(dt); }

            /// Any sweep handler the act installed goes with it.
            internal virtual void End() { C.OnSweep = null; }

            protected UltronBody B => C.Body;
            protected float S => C.Body.S;

            /// <summary>
            /// Smoothstep: 0.25 maps to 0.156 and 0.5 to 0.5, with zero slope at both ends; input
            /// is clamped to 0..1.
            /// </summary>
            protected static float Ease(float k) { k = Mathf.Clamp01(k); return k * k * (3f - 2f * k); }
            /// <summary>
            /// Quadratic ease-in that starts slow and ends fast, for motions that accelerate into
            /// contact.
            /// </summary>
            protected static float EaseIn(float k) { k = Mathf.Clamp01(k); return k * k; }
        }

        /// <summary>
        /// One strike in body-local space: wind, mid, hit and follow-through
        /// poses, with the duration of each phase.
        /// </summary>
        internal sealed class Strike
        {
            /// <summary>
            /// Used in diagnostic counter names for landed hits.
            /// </summary>
            internal string Name;
            /// <summary>
            /// Chooses which arm strikes; ignored when Kick is set.
            /// </summary>
            internal bool Left;
            /// <summary>
            /// Drives the foot target instead of an arm and uses the foot sweep.
            /// </summary>
            internal bool Kick;
            /// <summary>
            /// Body-local positions of the striking fist or foot at the end of wind-up, the
            /// midpoint of the hit path, contact and follow-through.
            /// </summary>
            internal Vector3 Wind, Mid, Hit, Follow;
            /// <summary>
            /// Twist and lean at full wind-up (W) and at contact (H), and crouch at full wind-up.
            /// </summary>
            internal float TwW, TwH, LeanW, LeanH, CrouchW;
            /// <summary>
            /// Phase durations in seconds: wind-up, hit travel, follow-through and return; by
            /// default a strike lasts 0.65 s.
            /// </summary>
            internal float TW = 0.26f, TH = 0.11f, TF = 0.12f, TR = 0.16f;
            /// <summary>
            /// Multiplier on Cfg.MeleeDamage through Melee.
            /// </summary>
            internal float Dmg = 1f;
            /// <summary>
            /// Horizontal push along the sweep direction; Up adds the vertical part.
            /// </summary>
            internal float Push = 6f;
            internal float Up = 1f;
            /// <summary>
            /// Damage type index passed to the target's Damage call.
            /// </summary>
            internal int Type = 2;
        }

        /// <summary>
        /// Shared static strike definitions. StrikeAct copies Hit and Mid into its own fields
        /// before bending them, so these instances stay unchanged.
        /// </summary>
        internal static class Strikes
        {
            /// <summary>
            /// The fastest strike: 0.16 + 0.09 + 0.08 + 0.16 = 0.49 s, at 60% damage.
            /// </summary>
            internal static readonly Strike Jab = new Strike
            {
                Name = "Jab", Left = true,
                Wind = new Vector3(-0.26f, 1.34f, 0.02f), Mid = new Vector3(-0.16f, 1.42f, 0.5f),
                Hit = new Vector3(-0.08f, 1.43f, 0.88f), Follow = new Vector3(-0.06f, 1.4f, 0.92f),
                TwW = -12f, TwH = 22f, LeanH = 6f,
                TW = 0.16f, TH = 0.09f, TF = 0.08f, TR = 0.16f, Dmg = 0.6f, Push = 3.5f
            };
            internal static readonly Strike StraightR = new Strike
            {
                Name = "Straight",
                Wind = new Vector3(0.32f, 1.36f, -0.1f), Mid = new Vector3(0.2f, 1.42f, 0.45f),
                Hit = new Vector3(0.06f, 1.43f, 0.92f), Follow = new Vector3(0.02f, 1.4f, 1f),
                TwW = 26f, TwH = -30f, LeanW = -4f, LeanH = 10f,
                Dmg = 1f, Push = 6.5f
            };
            internal static readonly Strike HookL = new Strike
            {
                Name = "LeftHook", Left = true,
                Wind = new Vector3(-0.64f, 1.4f, 0.05f), Mid = new Vector3(-0.42f, 1.46f, 0.74f),
                Hit = new Vector3(-0.02f, 1.44f, 0.8f), Follow = new Vector3(0.3f, 1.38f, 0.55f),
                TwW = -34f, TwH = 42f, LeanH = 6f,
                TW = 0.3f, TH = 0.13f, TF = 0.14f, Dmg = 1.15f, Push = 7f
            };
            internal static readonly Strike HookR = new Strike
            {
                Name = "RightHook",
                Wind = new Vector3(0.64f, 1.4f, 0.05f), Mid = new Vector3(0.42f, 1.46f, 0.74f),
                Hit = new Vector3(0.02f, 1.44f, 0.8f), Follow = new Vector3(-0.3f, 1.38f, 0.55f),
                TwW = 34f, TwH = -42f, LeanH = 6f,
                TW = 0.3f, TH = 0.13f, TF = 0.14f, Dmg = 1.15f, Push = 7f
            };
            /// <summary>
            /// The deep crouch at wind-up and an upward push of 6 make this a launcher.
            /// </summary>
            internal static readonly Strike UppercutL = new Strike
            {
                Name = "Uppercut", Left = true,
                Wind = new Vector3(-0.26f, 0.95f, 0.18f), Mid = new Vector3(-0.16f, 1.3f, 0.5f),
                Hit = new Vector3(-0.08f, 1.8f, 0.58f), Follow = new Vector3(-0.05f, 1.95f, 0.42f),
                TwW = -18f, TwH = 20f, LeanW = 8f, LeanH = -8f, CrouchW = 0.55f,
                TW = 0.28f, TH = 0.12f, Dmg = 1.25f, Push = 4f, Up = 6f
            };
            /// <summary>
            /// The slowest strike: 0.38 + 0.13 + 0.14 + 0.3 = 0.95 s, with the heaviest damage and
            /// a downward push.
            /// </summary>
            internal static readonly Strike Overhead = new Strike
            {
                Name = "Overhead",
                Wind = new Vector3(0.24f, 2.12f, -0.18f), Mid = new Vector3(0.16f, 1.95f, 0.55f),
                Hit = new Vector3(0.05f, 1.05f, 0.82f), Follow = new Vector3(0.02f, 0.8f, 0.78f),
                TwW = 14f, TwH = -18f, LeanW = -12f, LeanH = 26f, CrouchW = 0f,
                TW = 0.38f, TH = 0.13f, TF = 0.14f, TR = 0.3f, Dmg = 1.6f, Push = 5f, Up = -1.5f
            };
            /// <summary>
            /// Its body-local targets go to the kick foot, and its contact height is bent
            /// differently in AimStrike.
            /// </summary>
            internal static readonly Strike Kick = new Strike
            {
                Name = "Kick", Kick = true,
                Wind = new Vector3(0.12f, 0.62f, 0.28f), Mid = new Vector3(0.1f, 0.85f, 0.7f),
                Hit = new Vector3(0.08f, 1f, 1.08f), Follow = new Vector3(0.08f, 0.95f, 1.12f),
                TwW = 10f, TwH = -12f, LeanW = -6f, LeanH = -16f,
                TW = 0.24f, TH = 0.12f, TF = 0.12f, TR = 0.28f, Dmg = 1.2f, Push = 8f, Up = 1.5f
            };
        }

        /// <summary>
        /// Plays a sequence of strikes. Each strike's hit point is bent
        /// towards the target's chest when it starts; damage is dealt by the
        /// per-frame sweep of the striking fist or foot.
        /// </summary>
        sealed class StrikeAct : Act
        {
            readonly Strike[] seq;
            /// <summary>
            /// Index of the strike now playing in seq.
            /// </summary>
            int i;
            /// <summary>
            /// Act time at which the current strike began, so each strike's phases start from zero.
            /// </summary>
            float t0;
            Vector3 hitLocal, midLocal;
            /// <summary>
            /// Cleared between strikes so each strike re-aims when it begins.
            /// </summary>
            bool aimed;
            /// <summary>
            /// Ids already hit by the current strike; cleared between strikes, so a combo can hit
            /// the same target once per strike.
            /// </summary>
            readonly HashSet<int> hit = new HashSet<int>();

            public StrikeAct(UltronController c, params Strike[] s) : base(c)
            {
                seq = s;
                // The sweep handler is installed at construction, and Act.End removes it.
                c.OnSweep = Sweep;
            }

            Strike Cur => seq[i];
            float Phase => T - t0;

            void AimStrike()
            {
                Strike s = Cur;
                hitLocal = s.Hit;
                midLocal = s.Mid;
                aimed = true;
                if (!C.TargetOk) return;
                // Target chest in body-local units: rotated into the body's facing and divided by
                // scale, matching the strike tables.
                Vector3 local = Quaternion.Inverse(B.Facing) * (C.target.Chest - B.Position) / S;
                if (!s.Kick)
                {
                    // A punch bends its contact height 70% toward the target chest, clamped to
                    // 0.45..1.95, and its sideways offset halfway toward the target, clamped to
                    // ±0.35.
                    hitLocal.y = Mathf.Clamp(Mathf.Lerp(s.Hit.y, local.y, 0.7f), 0.45f, 1.95f);
                    hitLocal.x = Mathf.Lerp(s.Hit.x, Mathf.Clamp(local.x, -0.35f, 0.35f), 0.5f);
                }
                else hitLocal.y = Mathf.Clamp(Mathf.Lerp(s.Hit.y, local.y - 0.2f, 0.5f), 0.35f, 1.3f);
                // Reach becomes the target's depth plus 0.12, at least 0.5 and at most 0.08 past
                // the table value. For the jab (0.88), a target at depth 0.5 gives 0.62, and a
                // distant one caps at 0.96.
                hitLocal.z = Mathf.Clamp(local.z + 0.12f, 0.5f, s.Hit.z + 0.08f);
            }

            protected override bool Step(float dt)
            {
                Strike s = Cur;
                float ph = Phase;
                // Aiming happens on the first step of each strike, so it uses the target's
                // position at that moment.
                if (!aimed) AimStrike();
                if (C.TargetOk)
                {
                    B.DesiredFacing = C.ToTarget;
                    B.LookAt = C.target.Chest;
                }
                // Close the gap during the wind-up only.
                B.DesiredVelocity = ph < s.TW && C.TargetOk && C.Dist > C.MeleeRange * 0.7f
                    ? C.ToTarget * 2.2f * S : Vector3.zero;

                // The fist's guard position, or the foot near the ground for a kick; the wind-up
                // starts and the return ends here.
                Vector3 rest = s.Kick ? new Vector3(0.12f, 0.1f, 0.05f)
                    : s.Left ? new Vector3(-0.2f, 1.32f, 0.32f) : new Vector3(0.2f, 1.32f, 0.32f);
                Vector3 pos;
                float twist, lean, crouch;

                if (ph < s.TW)
                {
                    // Wind-up: eased from rest to the wind pose while twist, lean and crouch build
                    // to their wind values.
                    float k = Ease(ph / s.TW);
                    pos = Vector3.Lerp(rest, s.Wind, k);
                    twist = s.TwW * k; lean = s.LeanW * k; crouch = s.CrouchW * k;
                }
                else if (ph < s.TW + s.TH)
                {
                    float k = EaseIn((ph - s.TW) / s.TH);
                    Vector3 first = Vector3.Lerp(s.Wind, midLocal, k);
                    Vector3 second = Vector3.Lerp(midLocal, hitLocal, k);
                    // Hit phase: a quadratic Bezier from the wind pose, pulled toward the aimed
                    // midpoint and ending at the aimed contact point, eased in so the limb
                    // accelerates into contact.
                    pos = Vector3.Lerp(first, second, k);
                    twist = Mathf.Lerp(s.TwW, s.TwH, k);
                    lean = Mathf.Lerp(s.LeanW, s.LeanH, k);
                    crouch = s.CrouchW * (1f - k);
                }
                else if (ph < s.TW + s.TH + s.TF)
                {
                    // Follow-through: from contact to the follow pose, holding the contact twist
                    // and lean.
                    float k = Ease((ph - s.TW - s.TH) / s.TF);
                    pos = Vector3.Lerp(hitLocal, s.Follow, k);
                    twist = s.TwH; lean = s.LeanH; crouch = 0f;
                }
                else if (ph < s.TW + s.TH + s.TF + s.TR)
                {
                    // Return: back to rest while twist and lean unwind.
                    float k = Ease((ph - s.TW - s.TH - s.TF) / s.TR);
                    pos = Vector3.Lerp(s.Follow, rest, k);
                    twist = Mathf.Lerp(s.TwH, 0f, k);
                    lean = Mathf.Lerp(s.LeanH, 0f, k);
                    crouch = 0f;
                }
                else
                {
                    // After the return, advance to the next strike; the act ends once the last one
                    // finishes.
                    i++;
                    if (i >= seq.Length) return true;
                    t0 = T;
                    aimed = false;
                    hit.Clear();
                    // The frame that switches strikes writes no pose; the next strike's wind-up
                    // starts on the following step.
                    return false;
                }

                B.Twist = twist;
                B.Lean = lean;
                B.Crouch = crouch;
                if (s.Kick)
                {
                    B.KickW = 1f;
                    B.KickT = B.Local(pos);
                    // During a kick both arms stay in guard at full weight.
                    C.Guard(1f, 1f);
                }
                else
                {
                    // Full guard first, then only the striking arm's target and elbow pole are
                    // replaced.
                    C.Guard(1f, 1f);
                    if (s.Left) { B.ArmTL = B.Local(pos); B.PoleL = B.Local(new Vector3(-0.7f, 0.9f, -0.25f)); }
                    else        { B.ArmTR = B.Local(pos); B.PoleR = B.Local(new Vector3(0.7f, 0.9f, -0.25f)); }
                }
                return false;
            }

            void Sweep(Vector3 l0, Vector3 l1, Vector3 r0, Vector3 r1, Vector3 f0, Vector3 f1, float dt)
            {
                Strike s = Cur;
                float ph = Phase;
                // Damage counts only from 35% into the hit phase to the end of follow-through;
                // with the default timings that is 0.2985 s to 0.49 s into the strike.
                if (ph < s.TW + s.TH * 0.35f || ph > s.TW + s.TH + s.TF) return;
                Vector3 from = s.Kick ? f0 : s.Left ? l0 : r0;
                Vector3 to = s.Kick ? f1 : s.Left ? l1 : r1;
                // Too slow to count as a blow.
                if ((to - from).magnitude / dt < 3.2f * S) return;
                Vector3 dir = UWorld.Flat(to - from).normalized;
                // A near-vertical swing has almost no flat direction, so the push uses the body's
                // forward instead.
                if (dir.sqrMagnitude < 0.1f) dir = B.Forward;
                // The sweep radius is 0.17 S for a kick and 0.14 S for a punch, and the push is
                // capped at 11.
                if (C.HitAlong(from, to, (s.Kick ? 0.17f : 0.14f) * S, hit, C.Melee(s.Dmg),
                               dir * s.Push + Vector3.up * s.Up, 11f, s.Type) > 0)
                    Diag.Count("hit:" + s.Name);
            }
        }

        // ================= BLAST =================

        sealed class BlastAct : Act
        {
            readonly UUnit tgt;
            readonly int shots;
            int fired;
            float next;
            bool left;
            UltronCharge orb;
            readonly float charge;
            /// <summary>
            /// A single shot charges 0.38 s, a burst 0.30 s; the first shot fires once T reaches
            /// the charge time, from a randomly chosen hand.
            /// </summary>
            public BlastAct(UltronController c, UUnit t, int n) : base(c) { tgt = t; shots = n; charge = n == 1 ? 0.38f : 0.30f; next = charge; left = UnityEngine.Random.value < 0.5f; }

            protected override bool Step(float dt)
            {
                // The unit stands still for the whole act; only facing and arms move.
                C.Stop();
                if (tgt == null || !tgt.Alive) return true;

                // Moving bodies are led.
                Vector3 aim = Lead(tgt, B.ChestPoint, C.IsPrimary ? 40f : 34f);
                B.DesiredFacing = UWorld.Flat(aim - B.Position);
                B.LookAt = aim;
                bool l = left;
                Vector3 sh = B.Shoulder(l);
                Vector3 dir = (aim - sh).normalized;
                // The shooting arm rises over 0.15 s; in a burst the other arm also rises, at 85%
                // weight.
                C.Aim(l, sh + dir * 0.82f * S, Mathf.Clamp01(T / 0.15f));
                if (shots > 1)
                {
                    C.Aim(!l, B.Shoulder(!l) + (aim - B.Shoulder(!l)).normalized * 0.7f * S,
                          Mathf.Clamp01(T / 0.15f) * 0.85f);
                }
                B.Twist = l ? 14f : -14f;
                // The charge orb gathers at the fist before the first shot.
                if (fired == 0 && !orb)
                {
                    // The orb is made once, before the first shot, and follows the fist through
                    // the closure, which reads zero if the body is gone.
                    orb = UltronCharge.Make(() => B ? B.Fist(l) : Vector3.zero,
                                            0.16f * S, charge);
                }
                // Shots are 0.14 s apart. A six-shot burst fires at 0.30, 0.44 and so on to 1.00 s
                // and ends at 1.26 s; a single shot fires at 0.38 and ends at 0.64.
                if (T >= next && fired < shots)
                {
                    if (orb) { orb.End(); orb = null; }
                    Vector3 muzzle = B.Fist(l);
                    RaycastHit blk;
                    UWorld.Blocked(muzzle, aim, 0.05f, out blk);
                    // Bursts deal less per shot.
                    float dmg = Cfg.BlastDamage.Value * C.DamageK * (shots > 1 ? 0.55f : 1f);
                    // Primary and drone bolts differ in every tuning argument; the speed passed
                    // matches the one used by Lead, so the lead fits the bolt. A burst shot deals
                    // 55% of a single, so six shots total 3.3 times one.
                    UltronBolt.Fire(C.Self, muzzle, (aim - muzzle).normalized,
                                    C.IsPrimary ? 40f : 34f, C.IsPrimary ? 45f : 30f,
                                    dmg, C.IsPrimary ? 5f : 3f, C.IsPrimary ? 0.20f : 0.14f);
                    UltronFx.Flash(muzzle, 0.22f * S, UltronFx.Hot, 0.10f);
                    fired++;
                    next = T + 0.14f;
                    // Bursts alternate hands; a single shot stays on the chosen hand.
                    if (shots > 1) left = !left;
                }
                return fired >= shots && T >= next + 0.12f;
            }

            /// <summary>
            /// Ending early also removes a charge orb that never fired.
            /// </summary>
            internal override void End() { base.End(); if (orb) orb.End(); }
        }

        // ================= LASER =================

        /// <summary>
        /// One aimed ray from the right fingertip. Kept separate from
        /// <see cref="LaserAct"/> so that flight can use it too.
        /// </summary>
        internal sealed class LaserShot
        {
            readonly UltronController C;
            readonly UUnit tgt;
            float t;
            bool fired;
            UltronCharge dot;
            UltronBody B => C.Body;

            /// fingertip, ray end, shoulder and aim point of the last fired
            /// ray, in world space, for the debug renderer
            internal static Vector3[] LastShot;

            public LaserShot(UltronController c, UUnit target) { C = c; tgt = target; }

            internal bool Step(float dt)
            {
                // Timeline: the right arm rises and points over 0.35 s, a charge dot shows at the
                // fingertip from 0.35 s, the ray fires at 0.57 s, and the shot ends at 0.85 s. It
                // aims at the chest without lead.
                t += dt;
                if (tgt == null || !tgt.Alive) return true;
                Vector3 aim = tgt.Chest;
                Vector3 shoulder = B.Shoulder(false);   // right arm

                // Smoothstep of the raise progress, written out in place because this class does
                // not derive from Act.
                float k = Mathf.Clamp01(t / 0.35f); k = k * k * (3f - 2f * k);
                C.Aim(false, shoulder + (aim - shoulder).normalized * 0.86f * B.S, k);
                B.PointW = k;
                B.PointAt = aim;
                B.LookAt = aim;

                // The dot is created once; fired and the null check keep it from being remade.
                if (t >= 0.35f && !fired && !dot)
                {
                    UltronBody b = B;
                    dot = UltronCharge.Make(() => b ? b.FingerTip : Vector3.zero,
                                            0.075f * b.S, 0.22f);
                }
                if (t >= 0.57f && !fired) { fired = true; if (dot) dot.End(); dot = null; Fire(aim); }
                return t >= 0.85f;
            }

            void Fire(Vector3 aim)
            {
                Vector3 p0 = B.FingerTip;
                Vector3 dir = B.FingerDir;
                Vector3 want = (aim - p0).normalized;
                // The ray snaps to the exact aim direction only when the posed finger already
                // points within 10 degrees of it; otherwise it fires where the finger points.
                if (Vector3.Angle(dir, want) < 10f) dir = want;
                float range = 34f;
                Vector3 p1 = p0 + dir * range;
                UUnit rayHit = null;

                // The ray stops at the first enemy or piece of scenery it
                // meets, nearest first.
                RaycastHit[] ray = Physics.SphereCastAll(p0, 0.05f, dir, range, -1,
                                                         QueryTriggerInteraction.Ignore);
                // SphereCastAll gives hits in no set order, so they are sorted by distance before
                // the first blocker is chosen.
                Array.Sort(ray, (x, y) => x.distance.CompareTo(y.distance));
                foreach (RaycastHit rh in ray)
                {
                    Collider c = rh.collider;
                    // Own colliders are skipped. Self, dead units and allies are passed through,
                    // as is any collider that is neither a unit nor scenery.
                    if (!c || B.IsOwn(c)) continue;
                    UUnit hu = UWorld.Get(c);
                    if (hu != null)
                    {
                        if (hu == C.Self || !hu.Alive || hu.Team == C.Self.Team) continue;
                        rayHit = hu;
                        // A hit at distance 0 began inside the collider and has no usable point,
                        // so the impact is placed at the fingertip.
                        p1 = rh.distance > 0f ? rh.point : p0;
                        break;
                    }
                    if (UWorld.IsScenery(c)) { p1 = rh.distance > 0f ? rh.point : p0; break; }
                }

                UltronFx.Streak(p0, p1, 0.035f * B.S, 0.16f);
                UltronFx.Flash(p0, 0.12f * B.S, UltronFx.Hot, 0.10f);
                // Sparks at the impact point.
                for (int i = 0; i < 5; i++)
                {
                    // Sparks spray back toward the shooter, since the ray direction is subtracted
                    // from each random direction.
                    Vector3 rnd = (UnityEngine.Random.onUnitSphere - dir).normalized;
                    UltronFx.Streak(p1, p1 + rnd * UnityEngine.Random.Range(0.15f, 0.4f), 0.015f, 0.18f);
                }
                UltronFx.Flash(p1, 0.14f, new Color(0.55f, 0.03f, 0.02f, 0.9f), 0.6f);

                if (rayHit != null)
                {
                    // Only a unit hit takes damage, with type 0; a blocked ray just shows the
                    // effects.
                    rayHit.Damage(Cfg.LaserDamage.Value * C.DamageK, dir, C.Self, 0, "laser");
                    rayHit.Push(dir * 1.5f, 3f);
                    Diag.Count("laserhit");
                }
                else Diag.Count("laserblocked");

                Diag.Count("laser");
                Diag.Count(B.Flying ? "laser:air" : (B.Velocity.magnitude > 0.5f ? "laser:walking" : "laser:standing"));
                // Stored for the debug renderer and overwritten by every shot.
                LastShot = new[] { p0, p1, B.Shoulder(false), aim };
            }

            internal void End()
            {
                if (dot) dot.End();
                dot = null;
                // Pointing is released only while the body still exists.
                if (B) B.PointW = 0f;
            }
        }

        // ================= LASER (grounded) =================

        sealed class LaserAct : Act
        {
            readonly LaserShot shot;
            readonly UUnit tgt;
            public LaserAct(UltronController c, UUnit t) : base(c) { tgt = t; shot = new LaserShot(c, t); }

            protected override bool Step(float dt)
            {
                // Walks slowly closer while the target is more than 10m away.
                if (tgt == null || !tgt.Alive) return true;
                Vector3 dv = UWorld.Flat(tgt.Position - B.Position);
                B.DesiredFacing = dv;
                // Beyond 10 m the unit walks in at 1.6 S; closer it stands still while the shot
                // plays.
                B.DesiredVelocity = dv.magnitude > 10f ? dv.normalized * 1.6f * S : Vector3.zero;
                B.Twist = -12f;
                // The act ends with the shot after 0.85 s, or at once if the target is lost.
                return shot.Step(dt);
            }

            internal override void End() { base.End(); shot.End(); }
        }

        // ================= HEAVY BEAM =================

        /// <summary>
        /// Crouched charge, then a sustained two-handed beam that slowly
        /// tracks the target and ticks damage along its length, then a short
        /// recovery. Only the charge can be interrupted.
        /// </summary>
        sealed class BeamAct : Act
        {
            readonly UUnit tgt;
            Vector3 aim; LineRenderer line; UltronCharge orb;
            float nextTick;
            /// <summary>
            /// Phase lengths in seconds; the whole act runs 3.8 s.
            /// </summary>
            const float Charge = 1.0f, Fire = 2f, Recover = 0.8f;
            const float Range = 26f;
            /// <summary>
            /// OnDamaged can only stagger the beam during its first second.
            /// </summary>
            internal override bool Interruptible => T < Charge;
            /// <summary>
            /// Ticks landed per unit id during this beam, capping each unit at 10.
            /// </summary>
            readonly Dictionary<int, int> ticks = new Dictionary<int, int>();

            /// <summary>
            /// The starting aim needs a target at construction; DecidePrimary only starts the beam
            /// after TargetOk passes.
            /// </summary>
            public BeamAct(UltronController c, UUnit t) : base(c) { tgt = t; aim = (t.Chest - c.Body.ChestPoint).normalized; }

            Vector3 Hands => (B.Fist(true) + B.Fist(false)) * 0.5f;

            protected override bool Step(float dt)
            {
                C.Stop();
                B.Crouch = 0.25f;
                B.Lean = 6f;

                Vector3 want = tgt != null && tgt.Alive
                    ? (tgt.Chest - B.ChestPoint).normalized : aim;
                // The beam turns toward the target at up to 35 degrees a second, so a fast-moving
                // target can slip out of it; once the target is gone the aim holds still.
                aim = Vector3.RotateTowards(aim, want, 35f * Mathf.Deg2Rad * dt, 0f);
                B.DesiredFacing = UWorld.Flat(aim);
                Vector3 eye = B.ChestPoint;

                // Both hands together in front of the chest, along the aim.
                Vector3 mid = eye + aim * 0.62f * S;
                // Hands sit 0.62 S ahead of the chest along the aim and 0.09 S to either side of
                // it.
                Vector3 side = B.Right * 0.09f * S;
                C.Aim(true, mid - side, 1f);
                C.Aim(false, mid + side, 1f);

                if (T < Charge)
                {
                    // A single orb between the fists grows during the one-second charge.
                    if (!orb)
                        orb = UltronCharge.Make(() => B ? (B.Fist(true) + B.Fist(false)) * 0.5f : Vector3.zero,
                                                0.30f * S, 1f);
                    B.Pulse(0.8f, 0.1f);
                    return false;
                }
                if (orb) { orb.End(); orb = null; }
                if (T < Charge + Fire)
                {
                    Vector3 muzzle = Hands;
                    Vector3 end = muzzle + aim * Range;
                    RaycastHit h;
                    // The beam stops at the first blocking surface, up to 26 m.
                    if (UWorld.Blocked(muzzle, end, 0.05f, out h)) end = h.point;

                    // The two-point line is created once and updated every frame; its width
                    // flickers between about 0.12 S and 0.22 S, tapering to 70% at the far end.
                    if (!line)
                        line = UltronFx.Line(2, 0.2f * S,
                                             new Color(1f, 0.30f, 0.18f, 1f), UltronFx.Red);
                    if (line)
                    {
                        line.SetPosition(0, muzzle);
                        line.SetPosition(1, end);
                        line.startWidth = (0.17f + 0.05f * Mathf.Sin(T * 60f)) * S;
                        line.endWidth = line.startWidth * 0.7f;
                    }

                    // Damage ticks every 0.2 s, about ten ticks over the 2 s of firing.
                    if (T >= nextTick)
                    {
                        nextTick = T + 0.20f;
                        int n = 0;
                        UWorld.UnitsAlong(muzzle, end, 0.35f * S, scratch);
                        foreach (UUnit u in scratch)
                        {
                            // At most three units take damage per tick, in the order UnitsAlong
                            // returned them.
                            if (n >= 3) break;
                            if (u == C.Self || !u.Alive || u.Team == C.Self.Team) continue;
                            int c;
                            ticks.TryGetValue(u.Id, out c);
                            // A unit that already took ten ticks from this beam is skipped and
                            // does not use up one of the three slots.
                            if (c >= 10) continue;
                            ticks[u.Id] = c + 1;
                            n++;
                            u.Damage(Cfg.BeamTickDamage.Value * C.DamageK, aim, C.Self, 0, "beam");
                            u.Push(aim * 1.2f, 3f);
                            Diag.Count("beamtick");
                        }
                        UltronFx.Flash(end, 0.35f, UltronFx.Hot, 0.12f);
                    }
                    return false;
                }

                // Recovery removes the beam line and eases the arms back to a partial guard.
                if (line) { UnityEngine.Object.Destroy(line.gameObject); line = null; }
                C.Guard(0.6f, 0.6f);
                B.Crouch = 0.15f;
                return T >= Charge + Fire + Recover;
            }

            internal override void End()
            {
                base.End();
                // Clears the line and orb when the beam is cut short.
                if (line) UnityEngine.Object.Destroy(line.gameObject);
                if (orb) orb.End();
                line = null; orb = null;
            }
        }

        // ================= PULSE =================

        /// <summary>
        /// Wind-up, then a downward two-fist slam. The damage sphere is
        /// centred on the ground in front of him, and falls off with
        /// distance to a 30% floor.
        /// </summary>
        sealed class PulseAct : Act
        {
            bool done;
            /// <summary>
            /// Seconds for the wind-up, the planned slam and the recovery.
            /// </summary>
            const float Wind = 0.45f, Slam = 0.16f, Rec = 0.5f;
            readonly List<UUnit> near = new List<UUnit>();
            public PulseAct(UltronController c) : base(c) { }

            protected override bool Step(float dt)
            {
                C.Stop();
                // Wind-up: both fists go overhead while the body leans back.
                if (T < Wind)
                {
                    float k = Ease(T / Wind);
                    C.Aim(true, B.Local(new Vector3(-0.18f, 2.10f, 0.15f)), 1f);
                    C.Aim(false, B.Local(new Vector3(0.18f, 2.10f, 0.15f)), 1f);
                    B.Lean = -10f * k;
                    B.Pulse(1f, 0.1f);
                    return false;
                }
                // The slam lasts until the impact, which is forced at 0.8 s if the fists have not
                // reached the ground by then.
                if (!done)
                {
                    float k = EaseIn((T - Wind) / Slam);
                    C.Aim(true, B.Local(Vector3.Lerp(new Vector3(-0.18f, 2.10f, 0.15f), new Vector3(-0.20f, 0.12f, 0.60f), k)), 1f);
                    C.Aim(false, B.Local(Vector3.Lerp(new Vector3(0.18f, 2.10f, 0.15f), new Vector3(0.20f, 0.12f, 0.60f), k)), 1f);
                    B.Lean = Mathf.Lerp(-10f, 32f, k);
                    B.Crouch = 0.75f * k;
                    // Impact fires as soon as the lower fist comes within 0.3 S of the ground, or
                    // at T 0.8 at the latest.
                    if (Mathf.Min(B.Fist(true).y, B.Fist(false).y) <= B.GroundY + 0.3f * S || T >= 0.8f)
                        Impact();
                    return false;
                }
                // Recovery weights count down from the planned end of the slam, and the act ends
                // at T 1.11 at the earliest.
                C.Aim(true, B.Local(new Vector3(-0.20f, 0.15f, 0.60f)), Mathf.Clamp01(1f - (T - Wind - Slam) / Rec));
                C.Aim(false, B.Local(new Vector3(0.20f, 0.15f, 0.60f)), Mathf.Clamp01(1f - (T - Wind - Slam) / Rec));
                B.Crouch = Mathf.MoveTowards(B.Crouch, 0f, dt * 1.5f);
                B.Lean = Mathf.MoveTowards(B.Lean, 0f, dt * 60f);
                return done && T >= Wind + Slam + Rec;
            }

            void Impact()
            {
                done = true;
                Diag.Count("pulse");
                // The slam centre is 0.6 body units ahead, dropped to ground level, with a 5 S
                // radius.
                Vector3 c = B.Local(new Vector3(0f, 0f, 0.6f));
                c.y = B.GroundY;
                float r = 5f * S;

                UltronFx.Ring(c, r, Wind);
                UltronFx.Flash(c + Vector3.up * 0.2f, 0.7f * S, UltronFx.Red, 0.20f);

                // The query sphere sits 0.8 above the ground centre; seen keeps a unit listed
                // twice from being hit twice.
                UWorld.UnitsIn(c + Vector3.up * 0.8f, r, near);
                var seen = new HashSet<int>();
                foreach (UUnit u in near)
                {
                    if (u == C.Self || !u.Alive || u.Team == C.Self.Team || !seen.Add(u.Id)) continue;
                    Vector3 diff = UWorld.Flat(u.Position - c);
                    // Falloff over flat distance: 1.0 at the centre, 0.3 at the edge. With r 5, a
                    // unit 2.5 m out gets 0.5 × 0.7 + 0.3 = 0.65.
                    float falloff = Mathf.Clamp01(1f - diff.magnitude / r) * 0.7f + 0.3f;
                    // Not through walls.
                    RaycastHit h;
                    // Units with a wall between the ground and their chest take nothing.
                    if (UWorld.Blocked(c + Vector3.up * 0.5f, u.Chest, 0.05f, out h)) continue;
                    float imp = Mathf.Clamp(UltronBody.RefMass / Mathf.Max(60f, u.Mass), 0.12f, 1.3f);
                    u.Damage(Cfg.PulseDamage.Value * C.DamageK * falloff, diff.normalized, C.Self, 2, "pulse");
                    // The push is outward and up, scaled by falloff and by the same mass factor as
                    // melee, and capped at 10.
                    u.Push((diff.normalized * 7f + Vector3.up * 4f) * falloff * imp, 10f);
                }
            }
        }

        // ================= GRAB & THROW =================

        /// <summary>
        /// Lifts a small hostile unit forward of Ultron and throws it.
        /// </summary>
        internal sealed class GrabAct : Act
        {
            readonly UUnit tgt;
            bool holding;
            float holdStart;
            bool thrown;

            /// <summary>
            /// OnDamaged never knocks down during a grab, but a stagger can still end it.
            /// </summary>
            internal override bool Interruptible => true;

            public GrabAct(UltronController c, UUnit t) : base(c) { tgt = t; }

            internal static bool Eligible(UUnit u)
            {
                // Targets with Body set, colossal units, units above the configured mass and units
                // taller than 2.6 are never grabbed.
                if (u == null || !u.Alive || u.Body || u.Colossal) return false;
                if (u.Mass > Cfg.GrabMaxMass.Value || u.Height > 2.6f) return false;
                // Enough of the body must be physically simulated to carry it.
                int live = 0;
                foreach (Rigidbody rb in u.Bodies)
                    if (rb && !rb.isKinematic) live++;
                // At least half the rigidbodies, and never fewer than three, must be
                // non-kinematic; 11 bodies need 5, and 4 bodies need 3.
                return live >= Mathf.Max(3, u.Bodies.Length / 2);
            }

            protected override bool Step(float dt)
            {
                // A target that died or stopped qualifying mid-grab is given up on.
                if (tgt == null || !tgt.Alive || !tgt.Unit || !Eligible(tgt)) return true;
                B.DesiredFacing = UWorld.Flat(tgt.Position - B.Position);
                B.LookAt = tgt.Chest;

                if (!holding)
                {
                    // Step in, arms out.
                    float k = Mathf.Clamp01(T / 0.3f);
                    // Reach phase: over 0.3 s the hands close on either side of the target's chest
                    // while the unit steps in at 2 S until within 60% of the grab distance.
                    Vector3 chest = tgt.Chest;
                    C.Aim(true, Vector3.Lerp(B.Local(new Vector3(-0.25f, 1.30f, 0.30f)), chest - B.Right * 0.15f * S, k), 1f);
                    C.Aim(false, Vector3.Lerp(B.Local(new Vector3(0.25f, 1.30f, 0.30f)), chest + B.Right * 0.15f * S, k), 1f);
                    Vector3 to = UWorld.Flat(tgt.Position - B.Position);
                    float d = to.magnitude;
                    // The same formula as MeleeRange, computed for this act's own target.
                    float close = 1.25f * S + 0.35f * Mathf.Clamp(tgt.Height / 1.7f, 0.6f, 2f);
                    B.Lean = 14f * k;
                    B.DesiredVelocity = d > close * 0.6f && d > 0.01f ? to / d * 2f * S : Vector3.zero;
                    if (T >= 0.3f)
                    {
                        Vector3 hand = B.Fist(false) - chest;
                        // At 0.3 s the grip takes hold if the right fist is within 0.55 S of the
                        // chest or the target is within the grab distance; if neither is true by
                        // 0.6 s the grab is abandoned.
                        if (hand.magnitude < 0.55f * S || d < close) { holding = true; holdStart = T; }
                        else if (T >= 0.6f) return true;
                    }
                    return false;
                }

                C.Stop();
                // Hold timeline: lifted overhead over 0.55 s, swung forward over 0.2 s, thrown at
                // 0.75 s, and the act ends at 1.05 s.
                float age = T - holdStart;
                // Held in front of the chest, then brought up and over for the launch.
                Vector3 grip = age < 0.55f
                    ? B.Local(Vector3.Lerp(new Vector3(0f, 1.4f, 0.7f), new Vector3(0f, 2.25f, 0.45f), Ease(age / 0.55f)))
                    : B.Local(Vector3.Lerp(new Vector3(0f, 2.25f, 0.45f), new Vector3(0f, 1.6f, 1f), Ease((age - 0.55f) / 0.2f)));
                C.Aim(true, grip - B.Right * 0.12f * S, 1f);
                C.Aim(false, grip + B.Right * 0.12f * S, 1f);
                B.Lean = age < 0.55f ? -8f : 18f;

                // Pull the target's bodies towards the hands.
                Rigidbody main = tgt.Main;
                if (main)
                {
                    Vector3 want = grip - main.position;
                    foreach (Rigidbody rb in tgt.Bodies)
                        if (rb && !rb.isKinematic)
                        {
                            Vector3 v = Vector3.ClampMagnitude(want * 9f, 9f);
                            // Each frame, every free rigidbody's velocity blends 35% toward a pull
                            // of 9 per unit of distance to the grip, capped at 9.
                            rb.velocity = Vector3.Lerp(rb.velocity, v, 0.35f);
                        }
                }

                if (age >= 0.75f && !thrown)
                {
                    thrown = true;
                    // Throw speed scales with the mass factor clamped to 0.35..1.2; the raw vector
                    // (12, 5) has length 13, so at full factor it reaches 15.6 and is capped to
                    // 14.
                    float lift = Mathf.Clamp(UltronBody.RefMass / Mathf.Max(60f, tgt.Mass), 0.35f, 1.2f);
                    Vector3 v = (B.Forward * 12f + Vector3.up * 5f) * lift;
                    foreach (Rigidbody rb in tgt.Bodies)
                        if (rb && !rb.isKinematic)
                            rb.velocity = Vector3.ClampMagnitude(v, 14f);
                    // The throw deals 1.3 times melee damage once; thrown keeps it from repeating
                    // on later frames.
                    tgt.Damage(C.Melee(1.3f), B.Forward, C.Self, 2, "throw");
                    Diag.Count("throw");
                    UltronFx.Flash(grip, 0.4f * S, UltronFx.Hot, 0.15f);
                }
                return age >= 1.05f;
            }
        }

        // ================= SUMMON DRONES =================

        /// <summary>
        /// Raises an arm and calls for drones.
        /// </summary>
        sealed class SummonAct : Act
        {
            bool called;
            GameObject beacon;
            public SummonAct(UltronController c) : base(c) { }

            protected override bool Step(float dt)
            {
                C.Stop();
                // The right arm rises over 0.35 s to call; the left keeps a fixed 0.7 guard
                // weight.
                float k = Ease(T / 0.35f);
                C.Aim(false, B.Local(new Vector3(0.22f, 2.25f, 0.10f)), k);
                // With set false the guard only places the targets; the left weight is written on
                // the next line.
                C.Guard(0.7f, 0f, false);
                B.ArmWL = 0.7f;
                B.Lean = -6f * k;
                if (T > 0.2f) B.Pulse(1.6f, 0.15f);

                // The call fires once, at 0.55 s, and the act ends at 0.9 s.
                if (!called && T >= 0.55f)
                {
                    called = true;
                    UltronFx.Flash(B.Fist(false), 0.5f * S, UltronFx.Red, 0.30f);
                    // The first call brings the starting drones, later ones
                    // the reinforcement count.
                    if (C.Mind != null)
                        C.Mind.RequestDrones(C.Mind.Created == 0 && Cfg.StartDrones.Value > 0
                            ? Cfg.StartDrones.Value : Cfg.ReinforceCount.Value);
                }
                return T >= 0.9f;
            }

            internal override void End()
            {
                base.End();
                if (beacon) UnityEngine.Object.Destroy(beacon);
            }
        }

        // ================= FLIGHT =================

        sealed class FlightAct : Act
        {
            /// <summary>
            /// Phases run TakeOff, Hover, then either Ram or Land; Ram always ends in Land.
            /// </summary>
            enum P { TakeOff, Hover, Ram, Land }
            P p; float since;
            UUnit tgt;
            float nextShot;
            int side;
            bool rammed;
            /// <summary>
            /// Cap on total flight time; once passed, the act switches to Land.
            /// </summary>
            float maxT;
            LaserShot laser;

            readonly HashSet<int> hit = new HashSet<int>();

            public FlightAct(UltronController c, UUnit t) : base(c)
            {
                tgt = t;
                side = UnityEngine.Random.value < 0.5f ? -1 : 1;
                maxT = Cfg.FlightMaxTime.Value;
                // Flight starts at a lower acceleration than on foot; End puts it back to 14.
                c.Body.Accel = 10f;
            }

            /// <summary>
            /// Records when the phase began so each phase can time itself.
            /// </summary>
            void Go(P n) { p = n; since = T; }

            protected override bool Step(float dt)
            {
                bool lost = tgt == null || !tgt.Alive;
                // A lost target or a timeout forces Land once; while already landing, its phase
                // timer is not reset.
                if (lost || T > maxT) { if (p != P.Land) Go(P.Land); }

                float age = T - since;
                Vector3 to = lost ? B.Forward : UWorld.Flat(tgt.Position - B.Position);
                float d = to.magnitude;
                Vector3 face = d > 0.01f ? to / d : B.Forward;
                B.DesiredFacing = face;
                if (!lost) B.LookAt = tgt.Chest;
                B.LegTuck = 0.3f;

                switch (p)
                {
                    case P.TakeOff:
                        B.FlightAltitude = 4f * S;
                        B.DesiredVelocity = face * 1.5f;
                        B.Crouch = age < 0.2f ? 0.4f : 0f;
                        C.Guard(0.5f, 0.5f);
                        // TakeOff climbs toward 4 S and moves to Hover once above 3 S or after 1.2
                        // s.
                        if (B.Altitude > 3f * S || age > 1.2f) Go(P.Hover);
                        return false;

                    case P.Hover:
                    {
                        B.FlightAltitude = 4f * S;
                        Vector3 stray = Vector3.Cross(Vector3.up, face) * side * 4.5f;
                        // Hover circles sideways at 4.5 while holding about 10 m: at 20 m the
                        // closing term is capped at 5, and at 8 m it is −1.6, backing off.
                        Vector3 zoom = face * Mathf.Clamp((d - 10f) * 0.8f, -3f, 5f);
                        B.DesiredVelocity = Vector3.ClampMagnitude(stray + zoom, 9f);

                        if (laser != null)
                        {
                            // After a laser shot, the next bolt or shot waits 0.4 s.
                            if (lost || laser.Step(dt)) { laser.End(); laser = null; nextShot = T + 0.4f; }
                        }
                        else if (!lost && C.Ready("laser") && T >= nextShot)
                        {
                            laser = new LaserShot(C, tgt);
                            // The primary's shared laser cooldown is spent, so the grounded laser
                            // also waits.
                            C.SetCd("laser", Cfg.LaserCooldown.Value);
                        }
                        else if (T >= nextShot && !lost)
                        {
                            // Without the laser, a led bolt from a random fist fires every 0.7 s
                            // at 80% blast damage.
                            nextShot = T + 0.7f;
                            bool l = UnityEngine.Random.value < 0.5f;
                            Vector3 m = B.Fist(l);
                            UltronBolt.Fire(C.Self, m, (Lead(tgt, m, 40f) - m).normalized,
                                            40f, 45f, Cfg.BlastDamage.Value * C.DamageK * 0.8f, 4f, 0.20f);
                            UltronFx.Flash(m, 0.2f * S, UltronFx.Hot, 0.10f);
                        }
                        if (!lost)
                            C.Aim(true, B.Shoulder(true) + (tgt.Chest - B.Shoulder(true)).normalized * 0.8f * S, 0.8f);

                        // After 1.8 s of hovering, and never mid-shot, the unit rams if the target
                        // is under 18 m, otherwise it lands.
                        if (age > 1.8f && laser == null)
                            Go(!lost && d < 18f ? P.Ram : P.Land);
                        return false;
                    }

                    case P.Ram:
                    {
                        if (lost) { Go(P.Land); return false; }
                        B.Accel = 22f;
                        // Ram dives toward the target's chest height minus 1 S, never below 0.6 S,
                        // at 15 speed with raised acceleration.
                        float h = tgt.Chest.y - B.GroundY - 1f * S;
                        B.FlightAltitude = Mathf.Max(0.6f * S, h);
                        B.DesiredVelocity = face * 15f;
                        B.Lean = 30f;
                        C.Aim(false, B.Local(new Vector3(0.12f, 1.45f, 1.0f)), 1f);
                        C.Aim(true, B.Local(new Vector3(-0.15f, 1.30f, 0.7f)), 1f);
                        // Contact counts once, within 1.25 S chest to chest: 1.5 times melee
                        // damage, a mass-scaled push, a knockback on the rammer, then Land.
                        if (!rammed && (tgt.Chest - B.ChestPoint).magnitude < 1.25f * S)
                        {
                            rammed = true;
                            hit.Add(tgt.Id);
                            Diag.Count("ram");
                            float imp = Mathf.Clamp(UltronBody.RefMass / Mathf.Max(60f, tgt.Mass), 0.12f, 1.3f);
                            tgt.Damage(C.Melee(1.5f), face, C.Self, 2, "ram");
                            tgt.Push((face * 10f + Vector3.up * 3f) * imp, 12f);
                            UltronFx.Flash(tgt.Chest, 0.45f * S, UltronFx.Hot, 0.15f);
                            B.Knock(-face * 3f);
                            Go(P.Land);
                            return false;
                        }
                        // A ram that has not connected after 1.1 s turns into a landing.
                        if (age > 1.1f) Go(P.Land);
                        return false;
                    }

                    default:
                        if (laser != null) { laser.End(); laser = null; }
                        B.Accel = 14f;
                        B.FlightAltitude = 0f;
                        // Landing drifts toward the target at up to 3, stopping 3 m away, and the
                        // act ends once grounded or after 2.5 s.
                        B.DesiredVelocity = face * Mathf.Clamp(d - 3f, 0f, 3f);
                        B.Lean = 0f;
                        C.Guard(0.4f, 0.4f);
                        return !B.Flying || age > 2.5f;
                }
            }

            /// <summary>
            /// Runs however the flight ends, so altitude, acceleration and leg tuck are always put
            /// back.
            /// </summary>
            internal override void End()
            {
                base.End();
                if (laser != null) laser.End();
                laser = null;
                if (C.Body)
                {
                    C.Body.FlightAltitude = 0f;
                    C.Body.Accel = 14f;
                    C.Body.LegTuck = 0f;
                }
                // The next ranged choice after a flight skips its random roll.
                C.mustAttack = true;
            }
        }

        // ================= FLIGHT (drone brief hop) =================

        sealed class HopAct : Act
        {
            readonly UUnit tgt;
            readonly int side;
            public HopAct(UltronController c, UUnit t) : base(c) { tgt = t; side = UnityEngine.Random.value < 0.5f ? -1 : 1; }

            protected override bool Step(float dt)
            {
                Vector3 face = tgt != null && tgt.Alive
                    ? UWorld.Flat(tgt.Position - B.Position).normalized : B.Forward;
                B.DesiredFacing = face;
                // For 1.3 s the drone rises toward 2.2 S while drifting sideways at 3.5 and
                // forward at 3; then it drops and walks forward until grounded, giving up at 3.5
                // s.
                if (T < 1.3f)
                {
                    B.FlightAltitude = 2.2f * S;
                    B.DesiredVelocity = Vector3.Cross(Vector3.up, face) * side * 3.5f + face * 3f;
                    B.LegTuck = 0.4f;
                    return false;
                }
                B.FlightAltitude = 0f;
                B.DesiredVelocity = face * 2f;
                return !B.Flying || T > 3.5f;
            }

            internal override void End()
            {
                base.End();
                if (C.Body) C.Body.FlightAltitude = 0f;
                C.mustAttack = true;
            }
        }

        // ================= REACTIONS =================

        sealed class StaggerAct : Act
        {
            readonly float dur;
            internal override bool Interruptible => false;
            public StaggerAct(UltronController c, float d) : base(c) { dur = d; }
            protected override bool Step(float dt)
            {
                C.Stop();
                // Leans back with hands up, easing out over the stagger.
                B.Lean = -14f * (1f - T / dur);
                C.Guard(0.5f, 0.5f);
                return T >= dur;
            }
            /// <summary>
            /// The next ranged choice after a stagger skips its random roll.
            /// </summary>
            internal override void End() { base.End(); C.mustAttack = true; }
        }

        sealed class KnockdownAct : Act
        {
            float since;
            internal override bool Interruptible => false;
            public KnockdownAct(UltronController c) : base(c) { }
            protected override bool Step(float dt)
            {
                C.Stop();
                // Wait while the body is limp, at most four seconds.
                if (B.Limp && T < 4f) return false;
                // Recovery is entered once, when the body stops being limp or after 4 s; since
                // marks that moment.
                if (C.State != UltronState.Recovery) { C.Enter(UltronState.Recovery); since = T; }
                // Crouch rises from 0.8 to 0 over 0.3 s after recovery begins, and the act ends
                // when that finishes.
                B.Crouch = Mathf.Lerp(0.8f, 0f, (T - since) / 0.3f);
                return T - since >= 0.3f;
            }
            internal override void End() { base.End(); C.mustAttack = true; }
        }

        sealed class RecoverAct : Act
        {
            readonly float dur;
            public RecoverAct(UltronController c, float d) : base(c) { dur = d; }
            protected override bool Step(float dt)
            {
                C.Stop();
                // A plain crouch from 0.4 to 0 over the given time; it has no End override, so
                // mustAttack is left as it is.
                B.Crouch = Mathf.Lerp(0.4f, 0f, T / dur);
                return T >= dur;
            }
        }
    }
}
