// Plays the host for the tests: each launch starts the plug-ins afresh, as a new game process would,
// in a config folder of the test's own, with the log captured.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Landfall.TABS.GameState;
using ModdingForDummies.TABSSimp;
using PriviTix.Donate;
using PriviTix.Ultron;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    internal const float Dt = 1f / 60f;
    internal static StringWriter Output = new StringWriter();

    internal static string NewConfigFolder() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "privitix-" + Guid.NewGuid().ToString("N"))).FullName; }

    internal static string ConfigFile(string guid) { return Path.Combine(Paths.ConfigPath, guid + ".cfg"); }

    // Loads the plug-ins in the given folder (the tests' own output by default) with the given
    // config folder (a new one by default).
    internal static void Launch(string configFolder = null, string pluginFolder = null)
    {
        StandIn.Reset();
        Chainloader.PluginInfos.Clear();
        Mod.Factions.Clear();
        // Static state that a new process would start without.
        Static(typeof(DonatePlugin), "shownThisLaunch", false);
        ((HashSet<string>)typeof(Log).GetField("warned", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
        ServiceLocator.GetService<GameStateManager>().EnterPlacementState();
        Localizer.m_locale = "en";
        Localizer.m_font = null;
        TMP_Settings.defaultFontAsset = null;
        Output = new StringWriter();
        Console.SetOut(Output);
        Paths.ConfigPath = configFolder ?? NewConfigFolder();
        Chainloader.Start(pluginFolder ?? AppContext.BaseDirectory);
    }

    static void Static(Type t, string field, object value) { t.GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value); }

    internal static void Run(float seconds)
    {
        for (float t = 0f; t < seconds - 1e-4f; t += Dt) StandIn.Frame(Dt);
    }

    // Frames until the condition holds, for at most the given time.
    internal static bool RunUntil(Func<bool> done, float seconds)
    {
        for (float t = 0f; t < seconds; t += Dt)
        {
            if (done()) return true;
            StandIn.Frame(Dt);
        }
        return done();
    }

    internal static string Log { get { return Output.ToString(); } }
}

// The battle map: ground, a main camera, units spawned through their blueprints, the game state.
static class Map
{
    internal static void Load()
    {
        UnityEngine.SceneManagement.SceneManager.LoadScene("Battle");
        var ground = new GameObject("Ground");
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        ground.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.transform.position = new Vector3(0f, 12f, -20f);
        camera.AddComponent<Camera>();
    }

    internal static Landfall.TABS.UnitBlueprint Blueprint(string faction, string unit)
    {
        foreach (UnitTemplate t in Mod.GetFaction(faction).Units) if (t.Name == unit) return t.internalObject;
        return null;
    }

    internal static Landfall.TABS.Unit Spawn(Landfall.TABS.UnitBlueprint blueprint, Vector3 at, Team team)
    {
        Landfall.TABS.Unit u;
        blueprint.Spawn(at, Quaternion.LookRotation(team == Team.Red ? Vector3.forward : Vector3.back), team, out u);
        return u;
    }

    internal static Landfall.TABS.Unit Ultron(Vector3 at) { return Spawn(Blueprint("Marvel", "Ultron"), at, Team.Red); }
    internal static Landfall.TABS.Unit Boxer(Vector3 at, Team team = Team.Blue) { return Spawn(Landfall.TABS.UnitBlueprint.GetBase("Boxer"), at, team); }

    internal static void Battle(bool on)
    {
        var state = ServiceLocator.GetService<GameStateManager>();
        if (on) state.EnterBattleState();
        else state.EnterPlacementState();
    }
}
