// A TABS unit, reached through reflection.
using System;
using System.Reflection;
using UnityEngine;

namespace PriviTix.Ultron
{
    /// <summary>
    /// Wraps one game unit. Its data object and health handler are read by member name once, in the
    /// constructor. Alive is cached per frame and Team per half second, and a built UltronBody
    /// takes over position, mass, height and chest.
    /// </summary>
    internal sealed class UUnit
    {
        internal readonly Component Unit;
        internal readonly object Data;
        internal readonly object Health;
        internal readonly Rigidbody[] Bodies;
        internal readonly Rigidbody Main;
        internal UltronBody Body;

        private Collider[] cols;
        /// <summary>
        /// Collected lazily, including inactive children, and then kept. If the unit is gone before
        /// the first read, an empty array is returned.
        /// </summary>
        internal Collider[] Colliders { get { if (cols == null && Unit) cols = Unit.GetComponentsInChildren<Collider>(true); return cols ?? new Collider[0]; } }
        /// <summary>
        /// -1 marks these caches as not yet computed. Once filled, they are never recomputed.
        /// </summary>
        private float massCache = -1f;
        private float heightCache = -1f;

        private int aliveFrame = -1;
        private bool aliveCached;
        private float teamUntil;
        private int teamCached;

        internal UUnit(Component unit)
        {
            Unit = unit;
            Data = R.Get(unit, "data");
            Health = R.Get(Data, "healthHandler");
            Bodies = unit.GetComponentsInChildren<Rigidbody>(true);
            // Falls back to the hip rigidbody when the data object has no mainRig.
            Main = R.Get<Rigidbody>(Data, "mainRig", null) ?? R.Get<Rigidbody>(Data, "hip", null);
        }

        internal int Id { get { return Unit ? Unit.GetInstanceID() : 0; } }

        // Cached once per frame: it takes two reflection reads.
        internal bool Alive
        {
            get
            {
                if (!Unit) return false;
                int frame = Time.frameCount;
                if (frame != aliveFrame)
                {
                    // An inactive object, the unit's dead flag or the data's Dead flag each make
                    // the unit dead.
                    aliveCached = Unit.gameObject.activeInHierarchy && !R.Get<bool>(Unit, "dead") && !R.Get<bool>(Data, "Dead");
                    aliveFrame = frame;
                }
                return aliveCached;
            }
        }

        /// <summary>
        /// Forces the next Alive read to query again. Damage calls it so that a kill shows up
        /// within the same frame.
        /// </summary>
        internal void Invalidate() { aliveFrame = -1; }

        internal int Team
        {
            get
            {
                // Scaled time stands still while the game is paused, so the cached team keeps
                // being returned. -1 means no value was read.
                if (Time.time < teamUntil) return teamCached;
                var v = R.Get(Unit, "Team");
                teamCached = v == null ? -1 : Convert.ToInt32(v);
                teamUntil = Time.time + 0.5f;
                return teamCached;
            }
        }

        internal object Blueprint { get { return R.Get(Unit, "unitBlueprint"); } }

        internal Vector3 Position
        {
            get
            {
                if (Body && Body.Built) return Body.Center;
                return Main ? Main.position : Unit.transform.position;
            }
        }

        internal float HealthValue { get { return R.Get<float>(Data, "health"); } set { R.Set(Data, "health", value); } }
        /// <summary>
        /// Never below 1. A missing maxHealth reads as 100.
        /// </summary>
        internal float MaxHealth { get { return Mathf.Max(1f, R.Get<float>(Data, "maxHealth", 100f)); } set { R.Set(Data, "maxHealth", value); } }

        internal Transform HeadT { get { return R.Get<Transform>(Data, "head"); } }
        internal Transform TorsoT { get { return R.Get<Transform>(Data, "torso"); } }

        internal float Mass
        {
            get
            {
                if (Body && Body.Built) return Body.TotalMass;
                if (massCache < 0f)
                {
                    float m = 0f;
                    foreach (var b in Bodies) if (b) m += b.mass;
                    // Floored at 1, even for a unit with no rigidbodies.
                    massCache = Mathf.Max(1f, m);
                }
                return massCache;
            }
        }

        internal float Height
        {
            get
            {
                if (Body && Body.Built) return Body.Height;
                if (heightCache < 0f)
                {
                    Transform h = HeadT, fl = R.Get<Transform>(Data, "footLeft"), fr = R.Get<Transform>(Data, "footRight");
                    if (h && (fl || fr))
                    {
                        float feet = Mathf.Min(fl ? fl.position.y : float.MaxValue, fr ? fr.position.y : float.MaxValue);
                        // Head height above the lower foot, plus 0.25: a head at y 1.6 with feet
                        // at 0.1 and 0.05 gives 1.6 - 0.05 + 0.25 = 1.8. A missing foot
                        // contributes float.MaxValue, so it never wins the min.
                        heightCache = Mathf.Clamp(h.position.y - feet + 0.25f, 0.3f, 200f);
                        return heightCache;
                    }
                    float lo = float.MaxValue, hi = float.MinValue;
                    foreach (var c in Unit.GetComponentsInChildren<Collider>(true))
                    {
                        if (!c || !c.enabled) continue;
                        var b = c.bounds;
                        lo = Mathf.Min(lo, b.min.y);
                        hi = Mathf.Max(hi, b.max.y);
                    }
                    // Otherwise the vertical spread of the enabled collider bounds is used, or 1.7
                    // when there are none.
                    heightCache = hi > lo ? Mathf.Clamp(hi - lo, 0.3f, 200f) : 1.7f;
                }
                return heightCache;
            }
        }

        internal Vector3 Chest
        {
            get
            {
                if (Body && Body.Built) return Body.ChestPoint;
                Transform t = TorsoT;
                // Without a torso transform, the chest is taken as 0.4 above Position.
                return t ? t.position : Position + Vector3.up * 0.4f;
            }
        }

        internal bool Colossal
        {
            get
            {
                foreach (var m in Unit.GetComponents<MonoBehaviour>())
                {
                    string n = m ? m.GetType().Name : "";
                    // These component type names mark a unit as colossal whatever its size;
                    // otherwise only a height above 4.5 does.
                    if (n == "GalactusBody" || n == "GalactusController" || n == "GalactusSetup") return true;
                }
                return Height > 4.5f;
            }
        }

        // A tagged hit is counted in Diag together with the health it actually took.
        internal void Damage(float amount, Vector3 direction, UUnit source, int damageType, string tag = null)
        {
            if (!Alive || amount <= 0f || Health == null) return;
            if (tag != null)
            {
                // Reading health before and after makes the recorded amount the drop in the health
                // field, never negative: health going from 80 to 55 adds 25.
                float before = HealthValue;
                Diag.Count("hits:" + tag);
                DamageNative(amount, direction, source, damageType);
                Diag.Add("dmg:" + tag, Mathf.Max(0f, before - HealthValue));
            }
            else DamageNative(amount, direction, source, damageType);
        }

        private void DamageNative(float amount, Vector3 direction, UUnit source, int damageType)
        {
            if (takeDamage == null)
            {
                // Stored statically, so the health handler type of the first unit damaged decides
                // the method for every unit.
                takeDamage = R.Method(Health.GetType(), "TakeDamage", 4);
                if (takeDamage == null) { Log.WarnOnce("damage", "TABS HealthHandler.TakeDamage(float,Vector3,Unit,DamageType) not found."); return; }
                var t = takeDamage.GetParameters()[3].ParameterType;
                kinds = new object[4];
                // The enum type of the fourth parameter gives values 0 to 3, once. damageType is
                // clamped into that range, so 7 becomes 3 and -1 becomes 0.
                for (int i = 0; i < 4; i++) kinds[i] = Enum.ToObject(t, i);
            }
            try
            {
                takeDamage.Invoke(Health, new object[] { amount, direction, source != null ? source.Unit : null, kinds[Mathf.Clamp(damageType, 0, 3)] });
                Invalidate();
            }
            catch (Exception e) { Log.WarnOnce("damage_throw", "TakeDamage threw: " + e.GetBaseException().Message); }
        }

        private static MethodInfo takeDamage;
        private static object[] kinds;

        internal void Push(Vector3 velocity, float cap)
        {
            // ClampMagnitude keeps the direction: (30,0,40) with cap 10 becomes (6,0,8).
            velocity = Vector3.ClampMagnitude(velocity, cap);
            if (Body && Body.Built) { Body.Knock(velocity); return; }
            foreach (var b in Bodies)
                if (b && !b.isKinematic) b.AddForce(velocity, ForceMode.VelocityChange);
        }
    }
}
