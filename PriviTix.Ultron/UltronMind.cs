/*
 * Tracks one primary unit's group: its drones, their deployment, and the handover of the primary
 * role to a drone when the primary dies. TickAll runs each mind's Tick, which times the first
 * drone group, prunes destroyed drones, then serves pending spawns and any transfer in progress.
 * OnPrimaryDeath moves an Active mind to Transferring and picks and reserves a drone.
 * ServeTransfer waits for the beam's travel and a 0.4 s reform, then Promote makes that drone
 * primary and raises resistance to the damage type that killed the old one. A failure at any stage
 * goes to FinalDeath, which shuts down every linked drone. All minds share a static list, which
 * Sweep prunes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PriviTix.Ultron
{
    // One mind per primary unit: the primary, its drones and the state of a transfer to a drone
    // when the primary dies.
    internal sealed class UltronMind
    {
        /// <summary>
        /// Ids come from one static counter shared by all minds, and ClearAll does not reset it.
        /// </summary>
        private static int nextId;
        internal readonly int Id = ++nextId;
        internal int Team;
        internal UltronController Primary;
        internal readonly List<UltronController> Drones = new List<UltronController>();
        internal MindState State;
        internal float BattleStart = -1f;
        internal int Created, TransfersUsed, PendingSpawns;
        internal float NextReinforce;
        private bool firstGroup;
        private float spawnRetryUntil, nextSpawnTry;
        internal readonly Dictionary<string, float> Cooldowns = new Dictionary<string, float>();
        /// <summary>
        /// Resistance per damage type, indexed 0 to 3 the same way DamageName names them.
        /// </summary>
        internal readonly float[] Resist = new float[4];
        /// <summary>
        /// -1 means no known type. LastHitTime starts 10 s in the past, so no hit counts as recent
        /// at startup.
        /// </summary>
        internal int LastHitType = -1;
        internal float LastHitTime = -10f;
        /// <summary>
        /// Ids of drones lost during the current transfer, so a retry does not pick them again.
        /// </summary>
        private readonly HashSet<int> lostIds = new HashSet<int>();
        private UltronController target, origin;
        private float transferStart, arriveAt, reformUntil;
        private bool retried, reforming;
        private int lethalType = -1;
        private UltronTransferPulse pulse;
        private Vector3 lastOriginChest;

        private static readonly List<UltronMind> all = new List<UltronMind>();
        internal static IList<UltronMind> All { get { return all; } }
        private static readonly Collider[] probe = new Collider[8];

        internal static UltronMind Create(UltronController primary)
        {
            UltronMind m = new UltronMind { Primary = primary, Team = primary.Self.Team };
            all.Add(m);
            return m;
        }

        // Drones currently alive and usable.
        internal int AliveDrones
        {
            // Reserved and shutting-down drones are left out, so a drone being taken over does not
            // count toward MaxDrones.
            get
            {
                int n = 0;
                for (int i = 0; i < Drones.Count; i++)
                    if (Drones[i] && Drones[i].Self.Alive && !Drones[i].Reserved && !Drones[i].ShuttingDown)
                        n++;
                return n;
            }
        }

        /// <summary>
        /// Created rises only on a successful spawn, so failed or timed-out spawns leave stock
        /// untouched; the value never drops below zero.
        /// </summary>
        internal int Stock { get { return Mathf.Max(0, Cfg.DroneStock.Value - Created); } }

        internal bool CanReinforce
        {
            get
            {
                // PendingSpawns must be zero, so a new request waits until the previous one is
                // served or dropped.
                return State == MindState.Active && Stock > 0 &&
                    Time.time >= NextReinforce &&
                    AliveDrones < Cfg.MaxDrones.Value && PendingSpawns == 0 &&
                    SceneDrones() < Cfg.SceneDroneCap.Value;
            }
        }

        // Living drones across every mind.
        internal static int SceneDrones()
        {
            // Unlike AliveDrones, this count includes reserved and shutting-down drones, and they
            // count toward the scene cap.
            int n = 0;
            foreach (UltronMind m in all)
                for (int i = 0; i < m.Drones.Count; i++)
                    if (m.Drones[i] && m.Drones[i].Self.Alive) n++;
            return n;
        }

        internal float Cd(string key)
        {
            float t;
            // Keys that were never set return 0.
            return Cooldowns.TryGetValue(key, out t) ? t : 0f;
        }

        internal void RequestDrones(int count)
        {
            if (State != MindState.Active) return;
            // The request is cut to the smallest of the count asked for, the remaining stock, the
            // free MaxDrones slots and the free scene slots. Asking for 3 with stock 2, 3 free
            // slots and 1 scene slot left gives 1.
            int n = Mathf.Min(new[] { count, Stock, Cfg.MaxDrones.Value - AliveDrones,
                Cfg.SceneDroneCap.Value - SceneDrones() });
            if (n <= 0) return;
            PendingSpawns = n;
            // Spawning gets a 3 s window, and nextSpawnTry 0 lets the next ServeSpawns try at
            // once.
            spawnRetryUntil = Time.time + 3f;
            nextSpawnTry = 0f;
            // The reinforce cooldown starts now, whether or not the drones later deploy.
            NextReinforce = Time.time + Cfg.ReinforceCooldown.Value;
            Log.Debug("ULTRON mind " + Id + " requests " + n + " drones (stock " + Stock + ", alive " + AliveDrones + ")");
        }

        // Drones are spawned with the native factory and adopted; nothing is hidden from the match,
        // they are ordinary registered Units that happen to be driven by this controller.
        private void ServeSpawns()
        {
            if (PendingSpawns <= 0 || Time.time < nextSpawnTry) return;
            // Pending spawns are dropped once the mind is not Active or the primary is gone, since
            // drones are placed and faced relative to the primary's body.
            if (State != MindState.Active || !Primary || !Primary.Self.Alive)
            {
                PendingSpawns = 0;
                return;
            }
            if (Time.time > spawnRetryUntil)
            {
                Log.Debug("ULTRON mind " + Id + " drone deployment timed out: no safe landing zone; " +
                    PendingSpawns + " drones not created, stock kept.");
                PendingSpawns = 0;
                return;
            }
            // Tries repeat every 0.5 s. Each pass places as many drones as it finds spots for, and
            // a pass that finds no spot leaves the rest pending for the next try.
            nextSpawnTry = Time.time + 0.5f;
            while (PendingSpawns > 0)
            {
                Vector3 spot;
                if (!SafeSpot(out spot)) return;
                // A failed spawn cancels everything still pending instead of retrying.
                if (!SpawnDrone(spot)) { PendingSpawns = 0; return; }
                PendingSpawns--;
            }
        }

        private bool SafeSpot(out Vector3 spot)
        {
            spot = Vector3.zero;
            UltronBody b = Primary.Body;
            if (!b) return false;
            // The capsule radius scales 0.34 m at 1.8 m height to the drone height, so a 2.7 m
            // drone gets 0.51 m.
            float r = 0.34f * Cfg.DroneHeight.Value / 1.8f;
            // Up to 14 random points on a ring 3.5 to 7.5 m around the primary. A point needs
            // ground whose normal has y of at least 0.75 (slopes up to about 41 degrees), within
            // 2.5 m of the primary's ground height.
            for (int i = 0; i < 14; i++)
            {
                Vector3 a = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) *
                    Vector3.forward * UnityEngine.Random.Range(3.5f, 7.5f);
                RaycastHit rh;
                if (!UWorld.Ground(b.Position + a, 4f, 10f, out rh) || rh.normal.y < 0.75f ||
                    Mathf.Abs(rh.point.y - b.GroundY) > 2.5f) continue;
                Vector3 c = rh.point;
                // The drone's capsule, lifted 0.12 m off the ground, must overlap no non-trigger
                // collider.
                if (Physics.OverlapCapsuleNonAlloc(c + Vector3.up * (r + 0.12f),
                        c + Vector3.up * (Cfg.DroneHeight.Value - r), r, probe, ~0,
                        QueryTriggerInteraction.Ignore) > 0) continue;
                RaycastHit wh;
                // The column from 7 m above down to just over the drone's top must be
                // unobstructed, since the drone arrives airborne and its arrival flash is drawn 6
                // m up.
                if (UWorld.Blocked(c + Vector3.up * 7f, c + Vector3.up * (Cfg.DroneHeight.Value + 0.2f), r,
                        out wh)) continue;
                // A thin sweep from the primary's chest to 1.2 m above the spot needs a clear line
                // of sight, so drones do not land behind walls.
                if (UWorld.Blocked(b.ChestPoint, c + Vector3.up * 1.2f, 0.05f, out wh))
                    continue;
                spot = c;
                return true;
            }
            return false;
        }

        private bool SpawnDrone(Vector3 at)
        {
            object bp = UltronPlugin.DroneBlueprint;
            // Without a blueprint nothing spawns, and ServeSpawns then drops every pending drone.
            if (bp == null) return false;
            Component c = null;
            try
            {
                // The drone faces the primary. Its yaw is Atan2 of the flattened direction in
                // degrees, so a primary along +z gives 0 and one along +x gives 90.
                Vector3 face = UWorld.Flat(Primary.Body.Position - at);
                c = UltronNative.Spawn(bp, at + Vector3.up * 1.1f, face, Team);
                if (!c) throw new InvalidOperationException("native spawn returned no Unit");
                UUnit u = UWorld.Register(c);
                if (u == null) throw new InvalidOperationException("spawned unit has no DataHandler");
                float hp = Cfg.DroneHealth.Value;
                u.MaxHealth = hp;
                u.HealthValue = hp;
                UltronNative.MarkSynthetic(c);
                UltronBody body = c.gameObject.AddComponent<UltronBody>();
                body.Build(u, false, Cfg.DroneHeight.Value, at,
                    Mathf.Atan2(face.x, face.z) * Mathf.Rad2Deg);
                body.StartAirborne(6f);
                UltronController d = c.gameObject.AddComponent<UltronController>();
                d.InitDrone(u, body, this);
                Drones.Add(d);
                // Created counts only here, after the drone is built and added to Drones.
                Created++;
                UltronFx.Flash(at + Vector3.up * 6f, 0.5f, UltronFx.Red, 0.25f);
                Log.Debug("ULTRON mind " + Id + " drone " + u.Id + " deployed (" + Created + "/" +
                    Cfg.DroneStock.Value + ")");
                return true;
            }
            catch (Exception e)
            {
                Log.WarnOnce("drone_spawn", "Ultron drone spawn failed (deployment skipped): " + e);
                // On failure a registered unit is retired and an unregistered object destroyed,
                // and the drone never reaches Drones, so a partly built drone is not left behind.
                if (c)
                {
                    UUnit u = UWorld.Get(c);
                    if (u != null) UltronNative.Retire(u);
                    else UnityEngine.Object.Destroy(c.gameObject);
                }
                return false;
            }
        }

        internal void OnPrimaryDeath(UltronController dying, Vector3 chest)
        {
            // Only the current primary's death while Active starts a transfer; repeated or stale
            // calls are ignored.
            if (State != MindState.Active || dying != Primary) return;
            // The lethal damage type is only credited to a hit taken within the last 0.35 s.
            lethalType = Time.time - LastHitTime < 0.35f ? LastHitType : -1;
            // The dead controller is kept as origin, so Sweep does not drop the mind while that
            // body still exists.
            origin = dying;
            Primary = null;
            PendingSpawns = 0;
            // The chest position is where the beam starts and the point Select measures distances
            // from.
            lastOriginChest = chest;
            // Checked before entering Transferring, so with MaxTransfers 2 the third primary death
            // is final.
            if (TransfersUsed >= Cfg.MaxTransfers.Value)
            {
                FinalDeath("transfer limit reached (" + TransfersUsed + ")");
                return;
            }
            State = MindState.Transferring;
            transferStart = Time.time;
            retried = false;
            reforming = false;
            // lostIds and the retry flag are per death, so each transfer gets its own single
            // retry.
            lostIds.Clear();
            if (!Select()) FinalDeath("no eligible drone");
        }

        // Nearest usable drone to the fallen body; travel time scales with distance, clamped to
        // 0.35-1 s. One retry if the chosen drone is lost.
        private bool Select()
        {
            Vector3 f = lastOriginChest;
            UltronController best = null;
            float bestD = float.MaxValue;
            for (int i = 0; i < Drones.Count; i++)
            {
                UltronController d = Drones[i];
                // Skips drones already lost in this transfer, unavailable hosts and inactive
                // objects, then finds the nearest by squared distance.
                if (!d || !d.HostAvailable || lostIds.Contains(d.Self.Id)) continue;
                if (!d.Self.Unit.gameObject.activeInHierarchy) continue;
                float dd = (d.Body.ChestPoint - f).sqrMagnitude;
                if (dd < bestD) { bestD = dd; best = d; }
            }
            if (best == null) return false;
            // At 30 m/s, a drone 6 m away gives 0.2 s, raised to 0.35. One 45 m away gives 1.5 s,
            // cut to 1.
            float travel = Mathf.Clamp(Mathf.Sqrt(bestD) / 30f, 0.35f, 1f);
            // The 0.45 s margin covers the 0.4 s reform after arrival. If the nearest drone could
            // not finish before the timeout, no drone is chosen.
            if (Time.time + travel + 0.45f > transferStart + Cfg.TransferTimeout.Value) return false;
            target = best;
            target.Reserve();
            arriveAt = Time.time + travel;
            reforming = false;
            // Any beam from an earlier choice is destroyed before a new one is drawn.
            if (pulse) UnityEngine.Object.Destroy(pulse.gameObject);
            // The beam's lambdas capture the local chest copy and this host, so a later
            // reselection does not redirect this beam. The beam falls back to the chest if the
            // host or its body is gone.
            UltronController host = target;
            pulse = UltronTransferPulse.Make(
                () => f,
                () => host && host.Body ? host.Body.ChestPoint : f,
                travel);
            Log.Info("ULTRON mind " + Id + " transfer " + (TransfersUsed + 1) + "/" + Cfg.MaxTransfers.Value +
                " -> drone " + target.Self.Id + " (" + Mathf.Sqrt(bestD).ToString("0.0") + " m, retry=" + retried + ")");
            return true;
        }

        private void ServeTransfer()
        {
            if (State != MindState.Transferring) return;
            // The timeout runs from the primary's death, not from the latest selection, so a retry
            // gets only the time that is left.
            if (Time.time > transferStart + Cfg.TransferTimeout.Value)
            {
                if (target) target.ReleaseReservation();
                target = null;
                FinalDeath("transfer timeout");
                return;
            }
            // The target counts as lost when it is destroyed or dead, its object is inactive, or
            // its body is missing or not built.
            bool dead = !target || !target.Self.Alive || !target.Self.Unit.gameObject.activeInHierarchy ||
                !target.Body || !target.Body.Built;
            if (dead)
            {
                if (target) { lostIds.Add(target.Self.Id); target.ReleaseReservation(); }
                target = null;
                if (pulse) UnityEngine.Object.Destroy(pulse.gameObject);
                pulse = null;
                // Only one retry per death. Reselect marks it used.
                if (!retried && Reselect()) return;
                FinalDeath("selected drone destroyed during transfer");
                return;
            }
            if (Time.time > transferStart + Cfg.TransferTimeout.Value)
            {
                target.ReleaseReservation();
                FinalDeath("transfer timeout");
                return;
            }
            // On arrival the beam is removed and the host pulses and flashes; Promote runs 0.4 s
            // later.
            if (!reforming && Time.time >= arriveAt)
            {
                reforming = true;
                reformUntil = Time.time + 0.4f;
                if (pulse) UnityEngine.Object.Destroy(pulse.gameObject);
                pulse = null;
                target.Body.Pulse(3f, 0.45f);
                UltronFx.Flash(target.Body.ChestPoint, 0.9f, UltronFx.Red, 0.3f);
            }
            if (reforming && Time.time >= reformUntil) Promote();
        }

        private bool Reselect()
        {
            retried = true;
            return Select();
        }

        // Promotes the reserved drone to primary and adapts to the lethal damage type when known.
        private void Promote()
        {
            UltronController d = target;
            target = null;
            // Removed before promotion, so the new primary is never counted as a drone. It goes
            // back if promotion fails, so the final death shuts it down with the others.
            Drones.Remove(d);
            if (!d.PromoteToPrimary())
            {
                Drones.Add(d);
                FinalDeath("promotion failed");
                return;
            }
            Primary = d;
            State = MindState.Active;
            TransfersUsed++;
            string adaptation = "none";
            if (lethalType >= 0)
            {
                // Resistance to the lethal type rises by AdaptStep up to AdaptMax. With 0.2, a
                // step of 0.15 and a cap of 0.6 it becomes 0.35, logged as 20% -> 35%.
                float cur = Resist[lethalType];
                Resist[lethalType] = Mathf.Min(Cfg.AdaptMax.Value, cur + Cfg.AdaptStep.Value);
                adaptation = DamageName(lethalType) + " " + Mathf.RoundToInt(cur * 100f) + "% -> " +
                    Mathf.RoundToInt(Resist[lethalType] * 100f) + "%";
                d.Body.Pulse(2.5f, 1.1f);
            }
            else
            {
                Log.Throttled("adapt_unknown_" + Id, 30f,
                    "ULTRON mind " + Id + " adaptation skipped: the lethal damage source could not be identified reliably.");
            }
            Log.Info("ULTRON mind " + Id + " transfer complete: new primary unit " + d.Self.Id +
                ", HP " + Mathf.RoundToInt(d.Self.HealthValue) + "/" + Mathf.RoundToInt(d.Self.MaxHealth) +
                ", transfers " + TransfersUsed + "/" + Cfg.MaxTransfers.Value + ", stock " + Stock +
                ", adaptation " + adaptation + ", drones " + AliveDrones);
            // Clearing origin lets Sweep drop the mind later if it loses everything.
            origin = null;
        }

        internal static string DamageName(int t)
        {
            // Type 0 and any unlisted value are named Default.
            switch (t)
            {
                case 1: return "Piercing";
                case 2: return "Blunt";
                case 3: return "Magic";
                default: return "Default";
            }
        }

        private void FinalDeath(string why)
        {
            // Later calls do nothing once the mind is Dead.
            if (State == MindState.Dead) return;
            State = MindState.Dead;
            PendingSpawns = 0;
            Primary = null;
            if (pulse) UnityEngine.Object.Destroy(pulse.gameObject);
            pulse = null;
            if (target) target.ReleaseReservation();
            target = null;
            // Each drone shuts down after its own random delay of 0.4 to 1.8 s, so they end
            // staggered; they stay in Drones until destroyed.
            for (int i = 0; i < Drones.Count; i++)
                if (Drones[i]) Drones[i].Shutdown(UnityEngine.Random.Range(0.4f, 1.8f));
            Log.Info("ULTRON mind " + Id + " final death: " + why + "; " +
                Drones.Count(x => x && x.Self.Alive) + " linked drones shutting down.");
        }

        internal void Tick()
        {
            if (!UWorld.InBattle) return;
            // The first in-battle tick stamps the battle start and holds reinforcements back for
            // 1.2 s.
            if (BattleStart < 0f)
            {
                BattleStart = Time.time;
                NextReinforce = Time.time + 1.2f;
            }
            // The opening group is requested once, 1.2 s into battle, and only while the primary
            // lives; the request then restarts the reinforce cooldown.
            if (!firstGroup && State == MindState.Active &&
                Time.time >= BattleStart + 1.2f && Primary && Primary.Self.Alive)
            {
                firstGroup = true;
                if (Cfg.StartDrones.Value > 0)
                {
                    RequestDrones(Cfg.StartDrones.Value);
                    NextReinforce = Time.time + Cfg.ReinforceCooldown.Value;
                }
            }
            // Destroyed controllers are pruned every tick, before spawning and transfer code count
            // or search the list.
            Drones.RemoveAll(d => !d);
            // An Active mind whose primary controller or unit object has vanished without a death
            // call dies for good.
            if (State == MindState.Active && (!Primary || !Primary.Self.Unit)) FinalDeath("primary body removed");
            ServeSpawns();
            ServeTransfer();
        }

        internal void Dispose()
        {
            if (pulse) UnityEngine.Object.Destroy(pulse.gameObject);
            pulse = null;
            // Loops over a copy, so the loop is not disturbed if Remove changes Drones.
            foreach (UltronController d in Drones.ToArray())
                if (d) d.Remove();
            Drones.Clear();
            all.Remove(this);
        }

        internal static void TickAll()
        {
            for (int i = all.Count - 1; i >= 0; i--)
            {
                // A mind whose tick throws is logged and set to Dead directly. Later ticks then
                // skip its spawn and transfer work, while the other minds keep running.
                try { all[i].Tick(); }
                catch (Exception e)
                {
                    Log.Error("Ultron mind tick failed: " + e);
                    all[i].State = MindState.Dead;
                }
            }
        }

        internal static void ClearAll()
        {
            foreach (UltronMind m in all.ToArray()) m.Dispose();
            all.Clear();
        }

        internal static void Sweep()
        {
            foreach (UltronMind m in all.ToArray())
            {
                // A mind is dropped only when it has no primary, no origin object, no drones and
                // no transfer running. A death at the transfer limit keeps origin set, so such a
                // mind stays until that body is gone.
                if (!m.Primary && !m.origin && m.Drones.Count == 0 && m.State != MindState.Transferring)
                    all.Remove(m);
            }
        }
    }
}
