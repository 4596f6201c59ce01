/*
 * Binds the Ultron, drone, consciousness, effects and diagnostics settings to a BepInEx ConfigFile
 * and keeps the entries in static fields that the rest of the mod reads. Bind must run before any
 * field is used, because until then every entry field is null. After binding, it copies the
 * Verbose flag into Log.Verbose and keeps the two in step. It then moves float entries that still
 * hold older balance values onto their current defaults, and saves the file only when at least one
 * value was moved.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace PriviTix.Ultron
{
    internal static class Cfg
    {
        // ---------- Ultron ----------
        internal static ConfigEntry<int> Cost, StartDrones, MaxDrones, ReinforceCount, DroneStock,
            MaxTransfers, SceneDroneCap;
        /// <summary>
        /// Each entry below is bound with an AcceptableValueRange, so BepInEx clamps any value read
        /// from the file or set later into that range.
        /// </summary>
        internal static ConfigEntry<float> Health, Height, DroneHealth, DroneHeight, ReinforceCooldown,
            TransferHealth, TransferTimeout, MeleeDamage, BlastDamage, BeamTickDamage, PulseDamage,
            DroneDamage, AdaptStep, AdaptMax, GrabMaxMass, FlightMaxTime, FlightCooldown, BeamCooldown,
            PulseCooldown, BurstCooldown, Speed, LaserDamage, LaserCooldown, BlastRadiusDamage,
            DroneBlastDamage;
        internal static ConfigEntry<int> DebrisBudget;
        internal static ConfigEntry<bool> Verbose;

        /// <summary>
        /// Where an entry lands in the file depends on its section and key strings, not on where it
        /// sits in this method. Renaming a key leaves values already saved under the old key
        /// unread, and the entry starts again from its default.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            // ---------- Ultron ----------
            Cost = c.Bind("Ultron", "Cost", 9000,
                new ConfigDescription("Placement cost. Covers the whole army: drones, reinforcements and consciousness transfers.",
                    new AcceptableValueRange<int>(1000, ushort.MaxValue)));
            Health = c.Bind("Ultron", "Health", 9000f,
                new ConfigDescription("HP of the primary body.", new AcceptableValueRange<float>(500f, 60000f)));
            Height = c.Bind("Ultron", "Height", 3.5f,
                new ConfigDescription("Primary body height in metres (Rhino is 3.3 m).", new AcceptableValueRange<float>(1.6f, 4.5f)));
            // The key "RunSpeed" differs from the field name Speed, and it is the key that is
            // stored in the file.
            Speed = c.Bind("Ultron", "RunSpeed", 5.2f,
                new ConfigDescription("Top ground speed of the primary body (m/s).", new AcceptableValueRange<float>(2f, 9f)));
            MeleeDamage = c.Bind("Ultron", "MeleeDamage", 365f,
                new ConfigDescription("Base melee hit damage (straight). Hooks/uppercut/overhead/kick scale from it.",
                    new AcceptableValueRange<float>(20f, 2000f)));
            // Field BlastDamage is stored under the key "PalmBlastDamage", and BurstCooldown under
            // "AlternatingBlastsCooldown".
            BlastDamage = c.Bind("Ultron", "PalmBlastDamage", 195f,
                new ConfigDescription("Palm Blast hit damage.", new AcceptableValueRange<float>(10f, 1500f)));
            BurstCooldown = c.Bind("Ultron", "AlternatingBlastsCooldown", 5.2f,
                new ConfigDescription("Cooldown of the alternating two-hand burst.", new AcceptableValueRange<float>(2f, 30f)));
            BeamTickDamage = c.Bind("Ultron", "HeavyBeamTickDamage", 70f,
                new ConfigDescription("Heavy Beam damage per tick (10 ticks max per beam, per target).", new AcceptableValueRange<float>(5f, 500f)));
            BeamCooldown = c.Bind("Ultron", "HeavyBeamCooldown", 12f,
                new ConfigDescription("Heavy Beam cooldown.", new AcceptableValueRange<float>(6f, 60f)));
            PulseDamage = c.Bind("Ultron", "GroundPulseDamage", 220f,
                new ConfigDescription("Ground Pulse damage at the centre (falls off with distance).", new AcceptableValueRange<float>(10f, 1500f)));
            PulseCooldown = c.Bind("Ultron", "GroundPulseCooldown", 8.5f,
                new ConfigDescription("Ground Pulse cooldown.", new AcceptableValueRange<float>(4f, 60f)));
            GrabMaxMass = c.Bind("Ultron", "GrabMaxTargetMass", 700f,
                new ConfigDescription("Heaviest target (sum of TABS rigidbody masses; a Knight is about 590) Ultron can grab and throw.",
                    new AcceptableValueRange<float>(50f, 2000f)));
            FlightMaxTime = c.Bind("Ultron", "FlightMaxSeconds", 6f,
                new ConfigDescription("Longest single combat-flight manoeuvre.", new AcceptableValueRange<float>(2f, 12f)));
            FlightCooldown = c.Bind("Ultron", "FlightCooldown", 7f,
                new ConfigDescription("Pause between flight manoeuvres.", new AcceptableValueRange<float>(3f, 40f)));

            // ---------- drones ----------
            StartDrones = c.Bind("Drones", "StartingDrones", 3,
                new ConfigDescription("Drones deployed shortly after the battle starts.", new AcceptableValueRange<int>(0, 6)));
            MaxDrones = c.Bind("Drones", "MaxAliveDrones", 6,
                new ConfigDescription("Most drones alive at once for one Ultron.", new AcceptableValueRange<int>(0, 10)));
            ReinforceCount = c.Bind("Drones", "ReinforcementSize", 2,
                new ConfigDescription("Drones per reinforcement call.", new AcceptableValueRange<int>(1, 4)));
            ReinforceCooldown = c.Bind("Drones", "ReinforcementCooldown", 14f,
                new ConfigDescription("Seconds between reinforcement calls.", new AcceptableValueRange<float>(5f, 60f)));
            DroneStock = c.Bind("Drones", "TotalDronesPerBattle", 12,
                new ConfigDescription("All drones one Ultron may create in a battle, including the starting group.", new AcceptableValueRange<int>(0, 30)));
            SceneDroneCap = c.Bind("Drones", "SceneDroneCap", 30,
                new ConfigDescription("Performance cap: summoned drones alive on the whole battlefield.", new AcceptableValueRange<int>(4, 60)));
            // The key "Health" is also used in the Ultron section. The section string keeps the
            // two settings apart, so DroneHealth and Health never overwrite each other.
            DroneHealth = c.Bind("Drones", "Health", 650f,
                new ConfigDescription("Drone HP.", new AcceptableValueRange<float>(50f, 5000f)));
            DroneHeight = c.Bind("Drones", "Height", 1.8f,
                new ConfigDescription("Drone height in metres.", new AcceptableValueRange<float>(1.2f, 2.4f)));
            DroneDamage = c.Bind("Drones", "DamageMultiplier", 0.3f,
                new ConfigDescription("Drone damage relative to the primary body.", new AcceptableValueRange<float>(0.05f, 1f)));

            // ---------- consciousness ----------
            MaxTransfers = c.Bind("Consciousness", "MaxTransfers", 3,
                new ConfigDescription("Successful consciousness transfers per battle.", new AcceptableValueRange<int>(0, 6)));
            TransferHealth = c.Bind("Consciousness", "NewBodyHealthFraction", 0.65f,
                new ConfigDescription("HP of the new primary body as a fraction of the primary Health.", new AcceptableValueRange<float>(0.2f, 1f)));
            // The default of 2.5 is also the top of the allowed range, so a user can only shorten
            // this limit, down to 1.2 seconds.
            TransferTimeout = c.Bind("Consciousness", "TransferTimeout", 2.5f,
                new ConfigDescription("Hard limit for one transfer (one re-selection included).", new AcceptableValueRange<float>(1.2f, 2.5f)));
            AdaptStep = c.Bind("Consciousness", "AdaptationPerTransfer", 0.1f,
                new ConfigDescription("Resistance gained against the damage type that destroyed the previous body.", new AcceptableValueRange<float>(0f, 0.2f)));
            AdaptMax = c.Bind("Consciousness", "AdaptationMax", 0.3f,
                new ConfigDescription("Resistance cap per damage type (never immunity).", new AcceptableValueRange<float>(0f, 0.5f)));
            // ---------- canon attacks ----------
            LaserDamage = c.Bind("Ultron", "FingerLaserDamage", 570f,
                new ConfigDescription("Finger Laser damage to the one target it actually hits.", new AcceptableValueRange<float>(20f, 3000f)));
            // This entry and LaserDamage are bound under the "Ultron" section even though they
            // follow the Consciousness entries here.
            LaserCooldown = c.Bind("Ultron", "FingerLaserCooldown", 3.8f,
                new ConfigDescription("Finger Laser cooldown.", new AcceptableValueRange<float>(2f, 30f)));
            // Field BlastRadiusDamage is stored under the key "DeathBlastDamage". DroneBlastDamage
            // uses the same key in the Drones section. Both ranges start at 0.
            BlastRadiusDamage = c.Bind("Ultron", "DeathBlastDamage", 260f,
                new ConfigDescription("Blast of a destroyed primary body at the centre (enemies only, falls off with distance).",
                    new AcceptableValueRange<float>(0f, 2000f)));
            DroneBlastDamage = c.Bind("Drones", "DeathBlastDamage", 60f,
                new ConfigDescription("Blast of a destroyed drone (enemies only; drones shut down by Ultron's final death never blast).",
                    new AcceptableValueRange<float>(0f, 500f)));

            // The range starts at 0, and this one budget is shared by all Ultrons and drones on
            // the field rather than given to each.
            DebrisBudget = c.Bind("Effects", "DebrisBudget", 80,
                new ConfigDescription("Physical break-apart pieces allowed on the whole battlefield (all Ultrons and drones "
                    + "together). When it is reached, old pieces shrink away and new deaths use fewer pieces.",
                    new AcceptableValueRange<int>(0, 300)));

            // This overload takes a plain description string and no value range.
            Verbose = c.Bind("Diagnostics", "Verbose", false, "Detailed Ultron state/transfer/drone diagnostics in the BepInEx log.");
            // SettingChanged fires only when the value changes later, so the value loaded at
            // startup has to be copied across once here.
            Log.Verbose = Verbose.Value;
            // Any later change to Verbose, for example at runtime, updates Log.Verbose through
            // this handler.
            Verbose.SettingChanged += (s, e) => Log.Verbose = Verbose.Value;

            // Values still equal to an earlier release's balance defaults are moved onto the current
            // defaults; custom changes are kept.
            bool moved = false;
            // The closure sets the shared flag moved, which the save step below reads once all
            // calls have run.
            System.Action<ConfigEntry<float>, float> mig = (e, old) =>
            {
                // Mathf.Approximately allows for small float differences after a value is written
                // to text and read back. DefaultValue is an object, so it is cast back to float.
                // Example: a saved Health of 6000 becomes 9000, while 6500 is left unchanged.
                if (Mathf.Approximately(e.Value, old)) { e.Value = (float)e.DefaultValue; moved = true; }
            };
            // Each pair gives an entry and the old value that counts as untouched. A value a user
            // set by hand to exactly that old number is also moved, on every load.
            mig(Health, 6000f);   mig(MeleeDamage, 260f);   mig(BlastDamage, 150f);
            mig(BurstCooldown, 7f);   mig(BeamCooldown, 16f);   mig(PulseCooldown, 11f);
            mig(FlightCooldown, 9f);  mig(LaserDamage, 380f);   mig(LaserCooldown, 5f);
            // Only float entries go through this step. Integer settings such as Cost or the drone
            // counts are never moved.
            mig(Height, 2.3f);
            // Saving only when a value changed leaves an unchanged file alone. After the save, the
            // moved entries hold the current defaults, so they no longer match the old values on
            // later loads.
            if (moved) { c.Save(); Log.Info("Ultron config: untouched 3.1.x balance defaults moved to the 3.1.3 values."); }
        }

        /// <summary>Drone damage relative to the primary body.</summary>
        internal static float DroneScale => DroneDamage.Value;
    }
}
