// U2 and U3: Ultron registers in the Marvel faction and takes over the Ultron units spawned through
// the patched Spawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using ModdingForDummies.TABSSimp;
using PriviTix.Ultron;
using UnityEngine;
using Xunit;

public class RegisterTests
{
    /// <summary>
    /// Writes the text as the plug-in's config file in a new folder and returns that folder for
    /// Launch.
    /// </summary>
    static string Config(string text)
    {
        string folder = Host.NewConfigFolder();
        File.WriteAllText(Path.Combine(folder, "gallevia.privitix.ultron.cfg"), text);
        return folder;
    }

    [Fact]
    public void UltronJoinsMarvelWithTheConfiguredValuesAndPatchesBothHooks()
    {
        Host.Launch(Config("[Ultron]\nHealth = 4000\nCost = 5000\n"));
        Host.Run(0.1f);
        UnitTemplate ultron = Mod.GetFaction("Marvel").Units.Single(u => u.Name == "Ultron");
        Assert.Equal(4000f, ultron.Health);
        Assert.Equal(5000, ultron.Cost);
        // Speed, mass, size and balance are fixed; size randomisation is pinned at 1 and no props
        // are attached, so every spawn has the same scale.
        Assert.Equal(new[] { 1.2f, 2.2f, 1f, 2f }, new[] { ultron.Speed, ultron.Mass, ultron.Size, ultron.Balance });
        Assert.True(ultron.Icon);
        Assert.Empty(ultron.internalObject.m_props);
        Assert.Equal(1f, ultron.internalObject.minSizeRandom);
        Assert.Equal(1f, ultron.internalObject.maxSizeRandom);

        // The drone sits in a hidden faction of its own, as its single zero-cost unit with 650
        // health.
        Faction drones = Mod.GetFaction("Marvel Ultron Drones");
        Assert.False(drones.Visible);
        UnitTemplate drone = drones.Units.Single();
        Assert.Equal(new object[] { "Ultron Drone (summon)", 0, 650f }, new object[] { drone.Name, drone.Cost, drone.Health });

        // Both the six-parameter Spawn overload and TakeDamage must carry a patch under the
        // plug-in's id.
        foreach (MethodBase m in new MethodBase[] { typeof(UnitBlueprint).GetMethods().Single(x => x.Name == "Spawn" && x.GetParameters().Length == 6), typeof(HealthHandler).GetMethod("TakeDamage") })
            Assert.Contains("gallevia.privitix.ultron", Harmony.GetPatchInfo(m).Owners);
        Assert.Contains("Ultron added to faction Marvel: HP=4000, cost=5000, height 3.5 m; drone HP 650, height 1.8 m; hooks 2/2.", Host.Log);
        // The assets line must come before the faction line, so assets are loaded before the unit
        // is registered.
        Assert.True(Host.Log.IndexOf("Ultron assets: ") < Host.Log.IndexOf("Ultron added to faction Marvel"));
    }

    // A host script that spawns in its Update, after the plug-in's own Update has run.
    sealed class LateSpawner : MonoBehaviour
    {
        /// <summary>
        /// Set once by the test and cleared after use, so the spawn happens in exactly one Update.
        /// </summary>
        internal Func<Unit> Spawn;
        internal Unit Spawned;
        void Update() { if (Spawn != null) { Spawned = Spawn(); Spawn = null; } }
    }

    [Fact]
    public void ASpawnedUltronGetsItsBodyBeforeTheFrameRendersAndABoxerDoesNot()
    {
        Host.Launch();
        Host.Run(0.1f);
        Map.Load();
        var spawner = new GameObject("Spawner").AddComponent<LateSpawner>();
        var seen = new List<bool>();
        // Records at each camera cull whether the spawned unit already has its body; a single true
        // means the one render of the frame saw it ready, while a missing spawn would record
        // false.
        Camera.CameraCallback look = c => seen.Add(spawner.Spawned && spawner.Spawned.GetComponent<UltronBody>());
        // The blueprint's health is lowered to 1500, yet the spawned unit has 9000, so the spawn
        // applies the configured health over it.
        Map.Blueprint("Marvel", "Ultron").health = 1500f;
        spawner.Spawn = () => Map.Ultron(Vector3.zero);
        Unit boxer = Map.Boxer(new Vector3(0f, 0f, 10f));
        Camera.onPreCull += look;
        Host.Run(Host.Dt);
        Camera.onPreCull -= look;

        Unit ultron = spawner.Spawned;
        Assert.Equal(new[] { true }, seen);
        Assert.True(ultron.GetComponent<UltronController>());
        Assert.True(ultron.GetComponent<PriviTix.StrangeImmunity>());
        Assert.Equal(9000f, ultron.data.maxHealth);
        Assert.Equal(9000f, ultron.data.health);
        // The boxer passes through the same patched Spawn and is left without body or controller.
        Assert.False(boxer.GetComponent<UltronBody>());
        Assert.False(boxer.GetComponent<UltronController>());
        Assert.Contains("Ultron ready: Meshy model 3.5 m, unit=" + ultron.GetInstanceID() + ", team=0, mind=", Host.Log);
    }

    [Fact]
    public void WithoutModdingForDummiesThePluginStopsWithItsError()
    {
        // Puts a null entry under the type's full name in the private types dictionary; the
        // finally removes it so later tests run without it.
        var types = (Dictionary<string, Type>)typeof(R).GetField("types", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        types["ModdingForDummies.TABSSimp.Mod"] = null;
        try
        {
            Host.Launch();
            // Three seconds of frames give any retry time to run; the error must still appear on
            // just one line and the faction stays empty.
            Host.Run(3f);
        }
        finally { types.Remove("ModdingForDummies.TABSSimp.Mod"); }
        Assert.Single(Host.Log.Split('\n'), l => l.Contains("Ultron initialization failed: System.InvalidOperationException: ModdingForDummies TABSSimp.Mod not found."));
        Assert.Empty(Mod.GetFaction("Marvel").Units);
    }

    [Fact]
    public void WithoutTheMarvelFactionItWarnsOnceAndRetries()
    {
        Host.Launch();
        PriviTix.Launcher.Instance.initialized = true;
        // 2.5 s of retries produce one warning line, not one per attempt; once the faction exists,
        // 1.1 s is enough for the unit to join it.
        Host.Run(2.5f);
        Assert.Single(Host.Log.Split('\n'), l => l.Contains("[Warning:PriviTix: Age of Ultron] Marvel faction not found yet; retrying."));
        Mod.CreateFaction("Marvel", null);
        Host.Run(1.1f);
        Assert.Single(Mod.GetFaction("Marvel").Units);
    }

    /// <summary>
    /// As a Harmony prefix it lets any other resource run the real method, while the rig gets an
    /// eight-byte buffer with a header the loader rejects, and returning false skips the original.
    /// </summary>
    static bool BadHeader(string name, ref byte[] __result)
    {
        if (name != "UltronRig.bin") return true;
        __result = System.Text.Encoding.ASCII.GetBytes("ULT9\0\0\0\0");
        return false;
    }

    [Fact]
    public void ARigWithABadHeaderFailsTheAssetLoadOnce()
    {
        var harmony = new Harmony("tests.badrig");
        // The prefix is removed by its own id in the finally, so the real Bytes serves every later
        // test.
        harmony.Patch(typeof(UltronAssets).GetMethod("Bytes", BindingFlags.Static | BindingFlags.NonPublic),
            new HarmonyMethod(typeof(RegisterTests).GetMethod(nameof(BadHeader), BindingFlags.Static | BindingFlags.NonPublic)));
        try
        {
            Host.Launch();
            Host.Run(0.1f);
            // Ensure fails again on a direct call, yet the failure is logged only once, and
            // initialization reports it as its own error.
            Assert.False(UltronAssets.Ensure());
        }
        finally { harmony.UnpatchAll(harmony.Id); }
        Assert.Single(Host.Log.Split('\n'), l => l.Contains("Ultron assets failed to load: System.IO.InvalidDataException: ULT3 header"));
        Assert.Contains("Ultron initialization failed: System.InvalidOperationException: Ultron assets failed to load.", Host.Log);
    }
}
