/*
 * A BepInEx plugin that registers a custom unit and a hidden drone unit with a modding library
 * once the game and the required plugins are ready, then installs spawn and damage hooks. Update
 * retries initialization at most once per second until it succeeds or throws. After that it drives
 * the per-frame work: flushing pending spawns, ticking the world wrapper, running minds every
 * frame, and running effects only during battle. Spawned units whose blueprint matches get a body
 * and a controller through Attach. Leaving a battle or changing scene clears minds and effects;
 * unloading also removes patches and releases assets.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PriviTix.Ultron
{
    /// <summary>
    /// The first dependency must be present; the second is optional, and if it is installed, setup
    /// waits up to 40 seconds for it.
    /// </summary>
    [BepInPlugin(GUID, "PriviTix: Age of Ultron", Version)]
    [BepInDependency("gallevia.privitix", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("gallevia.privitix.greengoblin", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class UltronPlugin : BaseUnityPlugin
    {
        internal const string GUID = "gallevia.privitix.ultron";
        internal const string Version = "3.1.4";
        internal const string UnitName = "Ultron";
        internal const string DroneName = "Ultron Drone (summon)";
        /// <summary>
        /// Set once by Initialize; Attach and the spawn hook compare units against Blueprint by
        /// reference.
        /// </summary>
        internal static object Blueprint, DroneBlueprint;
        internal static UltronPlugin Instance;

        private Harmony harmony;
        /// <summary>
        /// failed stops all further work after an initialization exception; wasBattle holds the
        /// previous frame's battle flag so the end of a battle can be detected.
        /// </summary>
        private bool initialized, failed, wasBattle;
        /// <summary>
        /// retry and nextSweep are deadlines in unscaled time; villainsWaitUntil stays at -1 until
        /// the optional plugin is first found not ready.
        /// </summary>
        private float retry, nextSweep, villainsWaitUntil = -1f;
        /// <summary>
        /// True only while Cleanup is clearing minds.
        /// </summary>
        internal static bool Cleaning;

        private void Awake()
        {
            Instance = this; Log.Source = Logger; Cfg.Bind(Config);
            SceneManager.activeSceneChanged += SceneChanged;
            Logger.LogInfo("Age of Ultron " + Version + " loaded: Ultron HP=" + Cfg.Health.Value + " cost=" + Cfg.Cost.Value
                + " drones " + Cfg.StartDrones.Value + "/" + Cfg.MaxDrones.Value + "/" + Cfg.DroneStock.Value
                + " transfers=" + Cfg.MaxTransfers.Value + ".");
        }

        private void Update()
        {
            // End is in finally so the profiling section stays paired with Begin even if the
            // update throws.
            Prof.Begin(3);
            try { UpdatePlugin(); }
            finally { Prof.End(3); }
        }

        private void UpdatePlugin()
        {
            if (failed) return;
            if (!initialized)
            {
                if (Time.unscaledTime < retry) return;
                // A retry is scheduled one second of real time ahead, so an attempt at t=5.2 is
                // followed by one at t=6.2 at the earliest.
                retry = Time.unscaledTime + 1f;
                // Only an exception marks the plugin as failed for good; an early return inside
                // Initialize leaves it uninitialized for the next retry.
                try { Initialize(); }
                catch (Exception e) { Logger.LogError("Ultron initialization failed: " + e); failed = true; }
                return;
            }
            // Units queued by the spawn hook are attached before the world tick.
            UltronSpawn.Flush();
            UWorld.Tick();
            bool battle = UWorld.InBattle;
            // Cleanup runs once, on the frame where battle goes from true to false.
            if (wasBattle && !battle) Cleanup("battle ended");
            wasBattle = battle;
            UltronMind.TickAll();
            // Boom and debris tick only during battle, while minds tick every initialized frame.
            if (battle) { Prof.Begin(5); UltronBoom.Tick(); UltronDebris.Tick(); Prof.End(5); }
            // Sweep runs at most once every two seconds of unscaled time.
            if (Time.unscaledTime >= nextSweep) { nextSweep = Time.unscaledTime + 2f; UltronMind.Sweep(); }
        }

        private void LateUpdate()
        {
            // Catches units queued after this plugin's Update in the same frame.
            if (initialized) UltronSpawn.Flush();
        }

        /// <summary>
        /// A plugin that is not installed counts as ready; an installed one is ready once its
        /// Instance exists and its initialized field reads true, with false used if the field can't
        /// be read.
        /// </summary>
        private static bool PluginReady(string guid, string typeName)
        {
            if (!Chainloader.PluginInfos.ContainsKey(guid)) return true;
            object inst = R.Get(R.Type(typeName), "Instance");
            return inst != null && R.Get<bool>(inst, "initialized", false);
        }

        private void Initialize()
        {
            // Each early return leaves initialized false, so Update tries again a second later.
            if (!UWorld.Ready()) return;
            if (!PluginReady("gallevia.privitix", "PriviTix.Launcher")) return;
            if (!PluginReady("gallevia.privitix.greengoblin", "PriviTix.GreenGoblin.GoblinPlugin"))
            {
                // The 40-second grace period starts at the first check that finds the optional
                // plugin not ready; once it has passed, setup continues with a warning.
                if (villainsWaitUntil < 0f) villainsWaitUntil = Time.unscaledTime + 40f;
                if (Time.unscaledTime < villainsWaitUntil) return;
                Log.WarnOnce("villains_wait", "Villains plugin not initialised after 40 s; Ultron registers anyway.");
            }
            Type mod = R.Type("ModdingForDummies.TABSSimp.Mod");
            // A missing library type throws, which marks the plugin failed and ends retrying.
            if (mod == null) throw new InvalidOperationException("ModdingForDummies TABSSimp.Mod not found.");
            object faction = Faction(mod);
            // A missing faction is not fatal and is looked up again on the next retry.
            if (faction == null) { Log.WarnOnce("faction", "Marvel faction not found yet; retrying."); return; }
            if (!UltronAssets.Ensure()) throw new InvalidOperationException("Ultron assets failed to load.");

            // Both units are created from a Boxer template, and the template's stats are then
            // overwritten.
            object template = R.Call(faction, "NewUnit", UnitName, "Boxer");
            if (template == null) throw new InvalidOperationException("MFD Boxer template was not found.");
            R.Set(template, "Health", Cfg.Health.Value);
            R.Set(template, "Speed", 1.2f); R.Set(template, "Mass", 2.2f); R.Set(template, "Size", 1f);
            R.Set(template, "Cost", Cfg.Cost.Value);
            R.Set(template, "Balance", 2f);
            // internalObject is the blueprint that Attach and the spawn hook compare against.
            Blueprint = R.Get(template, "internalObject");
            if (Blueprint == null) throw new InvalidOperationException("Ultron blueprint missing.");
            Strip(Blueprint);
            try { Sprite icon = UltronAssets.Icon(); if (icon && !R.Set(template, "Icon", icon)) Log.WarnOnce("icon", "Menu icon setter unavailable."); }
            catch (Exception e) { Log.WarnOnce("icon_e", "Ultron icon skipped: " + e.GetBaseException().Message); }

            // Drones get their own faction, set not visible, and are given zero cost below.
            object droneFaction = R.Call(mod, "CreateFaction", "Marvel Ultron Drones", null);
            if (droneFaction == null) throw new InvalidOperationException("Hidden drone faction could not be created.");
            R.Set(droneFaction, "Visible", false);
            object droneTemplate = R.Call(droneFaction, "NewUnit", DroneName, "Boxer");
            if (droneTemplate == null) throw new InvalidOperationException("Drone template missing.");
            R.Set(droneTemplate, "Health", Cfg.DroneHealth.Value);
            R.Set(droneTemplate, "Size", 1f); R.Set(droneTemplate, "Mass", 1.4f); R.Set(droneTemplate, "Cost", 0);
            DroneBlueprint = R.Get(droneTemplate, "internalObject");
            if (DroneBlueprint == null) throw new InvalidOperationException("Drone blueprint missing.");
            Strip(DroneBlueprint);

            // A failure in the spawn hook propagates and fails setup, while a failure in the
            // damage hook is logged and setup continues.
            harmony = new Harmony(GUID);
            int hooks = UltronSpawn.Install(harmony);
            try { hooks += UltronHooks.Install(harmony); }
            catch (Exception e) { Log.Error("Ultron damage hook unavailable (no adaptation/stagger; everything else works): " + e.GetBaseException()); }
            initialized = true;
            Logger.LogInfo("Ultron added to faction Marvel: HP=" + Cfg.Health.Value + ", cost=" + Cfg.Cost.Value
                + ", height " + Cfg.Height.Value + " m; drone HP " + Cfg.DroneHealth.Value + ", height " + Cfg.DroneHeight.Value + " m; hooks " + hooks + "/2.");
        }

        /// <summary>
        /// Removes props and fixes the random size range at exactly 1, so every spawn has the same
        /// scale.
        /// </summary>
        private static void Strip(object bp)
        {
            R.Set(bp, "m_props", new GameObject[0]);
            R.Set(bp, "minSizeRandom", 1f); R.Set(bp, "maxSizeRandom", 1f);
        }

        /// <summary>
        /// Returns null on a missing faction or on an exception, so the caller retries.
        /// </summary>
        private static object Faction(Type mod)
        {
            try { object f = R.Call(mod, "GetFaction", "Marvel"); if (f != null) return f; }
            catch (Exception e) { Log.WarnOnce("getfaction", "Mod.GetFaction failed: " + e.GetBaseException().Message); }
            return null;
        }

        /// <summary>
        /// Skips units that already have a body or whose blueprint is not Ultron's, so drones and
        /// repeated calls change nothing.
        /// </summary>
        internal static void Attach(UUnit u)
        {
            if (u == null || !u.Unit || Blueprint == null || u.Unit.GetComponent<UltronBody>()) return;
            if (u.Blueprint != Blueprint) return;
            UltronBody body = null; UltronController controller = null;
            try
            {
                // Refills health when the maximum is below half the configured value: with 5000
                // configured, a maximum of 2000 becomes 5000 with full health, while 3000 is left
                // alone.
                if (u.MaxHealth < Cfg.Health.Value * 0.5f) { u.MaxHealth = Cfg.Health.Value; u.HealthValue = Cfg.Health.Value; }
                UltronNative.MarkSynthetic(u.Unit);
                body = u.Unit.gameObject.AddComponent<UltronBody>();
                body.Build(u, true, Cfg.Height.Value);
                controller = u.Unit.gameObject.AddComponent<UltronController>();
                // The controller is added after the body and initialised with it.
                controller.InitPrimary(u, body);
                Log.Info("Ultron ready: Meshy model " + Cfg.Height.Value + " m, unit=" + u.Id + ", team=" + u.Team
                    + ", mind=" + controller.Mind.Id);
            }
            catch (Exception e)
            {
                // On failure, both components are removed so the unit is not left partly set up.
                if (controller) Destroy(controller);
                if (body) Destroy(body);
                Log.Error("Ultron setup failed once: " + e);
            }
        }

        /// <summary>
        /// Clears minds and effects first, then the world cache.
        /// </summary>
        private void SceneChanged(Scene a, Scene b) { Cleanup("scene change"); UWorld.Clear(); }

        private static void Cleanup(string why)
        {
            // The count is read before clearing so the log can report it.
            int minds = UltronMind.All.Count;
            // The flag is reset in finally even if ClearAll throws.
            Cleaning = true;
            try { UltronMind.ClearAll(); }
            catch (Exception e) { Log.Error("Ultron cleanup (minds) failed: " + e); }
            finally { Cleaning = false; }
            try { UltronFx.Clear(); }
            catch (Exception e) { Log.Error("Ultron cleanup (fx) failed: " + e); }
            // Logs only when there were minds to clear.
            if (minds > 0) Log.Info("Ultron cleanup (" + why + "): " + minds + " minds, drones retired, effects cleared.");
        }

        private void OnDestroy()
        {
            // Unsubscribes first so no scene handler runs during teardown.
            SceneManager.activeSceneChanged -= SceneChanged;
            Cleanup("plugin unload");
            UltronBody.DisposeAll();
            UltronController.ClearRegistry();
            UltronSpawn.Clear();
            // Unpatches only this plugin's Harmony id, leaving other plugins' patches in place.
            if (harmony != null) harmony.UnpatchAll(harmony.Id);
            UltronFx.Release(); UltronAssets.Release(); UWorld.Clear(); Instance = null;
        }
    }
}
