// U4 and U5: Ultron and its drones fight in battle, and the rules the fight rests on.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using PriviTix;
using PriviTix.Ultron;
using UnityEngine;
using Xunit;

/// <summary>
/// Checks Ultron's fight in battle and the world queries it relies on. Setup writes an Ultron
/// config file, launches the host, lets start-up run for a frame, loads the battle map and clears
/// Diag. Most tests then spawn Ultron and Boxer units through Map and idle 2.5 s before
/// Map.Battle(true). They judge the fight from unit health, the Diag counter keys ("hits:", "act:",
/// "pulse"), the controller's State and the mind's drone counters. TargetField reads the
/// controller's private target by reflection.
/// </summary>
public class FightTests
{
    /// <summary>
    /// Reflection on the private field; if that field is renamed this becomes null and GetValue
    /// throws.
    /// </summary>
    static readonly FieldInfo TargetField = typeof(UltronController).GetField("target", BindingFlags.NonPublic | BindingFlags.Instance);

    // A launch with the given Ultron settings, the plug-in registered and the battle map loaded.
    internal static void Setup(string settings = "")
    {
        string folder = Host.NewConfigFolder();
        File.WriteAllText(Path.Combine(folder, "gallevia.privitix.ultron.cfg"), settings);
        Host.Launch(folder);
        Host.Run(0.1f);
        Map.Load();
        // Clears the counters so only keys made after setup are seen by the assertions.
        Diag.Reset();
    }

    /// <summary>
    /// Negative health is clamped to zero so overkill does not lower the total; three untouched
    /// Boxers give 3000.
    /// </summary>
    static float Hp(IEnumerable<Unit> units) { return units.Sum(u => Mathf.Max(0f, u.data.health)); }

    [Fact]
    public void UltronFightsTheEnemiesInBattleAndStandsStillOutsideIt()
    {
        // Drones are turned off so every hit key comes from Ultron. The test below shows the
        // "hits:d." keys appear once drones fight, so their absence here is expected.
        Setup("[Drones]\nStartingDrones = 0\nTotalDronesPerBattle = 0\n");
        Unit ultron = Map.Ultron(Vector3.zero);
        var enemies = new[] { Map.Boxer(new Vector3(-1f, 0f, 5f)), Map.Boxer(new Vector3(1f, 0f, 5f)), Map.Boxer(new Vector3(0f, 0f, 9f)) };
        Host.Run(2.5f);
        var body = ultron.GetComponent<UltronBody>();
        Assert.Equal(Vector3.zero, body.Position);
        Assert.Equal(3000f, Hp(enemies));

        Map.Battle(true);
        Host.Run(20f);
        Assert.Contains(enemies, e => e.dead);
        Assert.True(Hp(enemies) < 2000f);
        Assert.True(Diag.Counts.Keys.Count(k => k.StartsWith("hits:")) >= 2);
        Assert.DoesNotContain(Diag.Counts.Keys, k => k.StartsWith("hits:d."));
    }

    [Fact]
    public void TheGroundPulseLandsAndEndsEvenWhenAFrameStepsPastItsForcedImpact()
    {
        Setup("[Drones]\nStartingDrones = 0\nTotalDronesPerBattle = 0\n");
        Unit ultron = Map.Ultron(Vector3.zero);
        foreach (float x in new[] { -1.5f, 0f, 1.5f }) Map.Boxer(new Vector3(x, 0f, 2.5f));
        Host.Run(2.5f);
        Map.Battle(true);
        Assert.True(Host.RunUntil(() => Diag.Counts.ContainsKey("act:PulseAct"), 3f));
        Host.Run(1.5f);
        Assert.True(Diag.Counts.ContainsKey("pulse"));
        Assert.NotEqual(UltronState.GroundPulse, ultron.GetComponent<UltronController>().State);
    }

    [Theory]
    [InlineData(typeof(Effect_IceArrow), null)]
    [InlineData(typeof(WebStatus), "Held")]
    [InlineData(typeof(WebStatus), "Shock")]
    public void FrozenOrHeldUltronWaits(System.Type status, string flag)
    {
        Setup("[Drones]\nStartingDrones = 0\nTotalDronesPerBattle = 0\n");
        Unit ultron = Map.Ultron(Vector3.zero);
        Unit enemy = Map.Boxer(new Vector3(0f, 0f, 6f));
        // The status is added before battle. For WebStatus the named public bool is set by
        // reflection, so a renamed field breaks the test.
        Component c = ultron.gameObject.AddComponent(status);
        if (flag != null) status.GetField(flag).SetValue(c, true);
        Host.Run(2.5f);
        Map.Battle(true);
        Host.Run(3f);
        Assert.Equal(UltronState.Staggered, ultron.GetComponent<UltronController>().State);
        Assert.Equal(Vector3.zero, ultron.GetComponent<UltronBody>().Position);
        Assert.Equal(1000f, enemy.data.health);
    }

    [Fact]
    public void TheStartingDronesDeployAfterOnePointTwoSecondsAndReinforcementsFollowTheSummon()
    {
        Setup("[Drones]\nReinforcementCooldown = 5\n");
        Unit ultron = Map.Ultron(Vector3.zero);
        var enemies = Enumerable.Range(0, 4).Select(i => Map.Boxer(new Vector3(i * 2f - 3f, 0f, 12f))).ToList();
        // Enemies get 20000 health so they outlast the whole test and the drones keep fighting.
        foreach (Unit e in enemies) e.data.health = e.data.maxHealth = 20000f;
        Host.Run(2.5f);
        UltronMind mind = ultron.GetComponent<UltronController>().Mind;
        object droneBlueprint = Map.Blueprint("Marvel Ultron Drones", "Ultron Drone (summon)");

        Map.Battle(true);
        // No drone made at 1.1 s and three by 1.6 s pins the deploy between the two.
        Host.Run(1.1f);
        Assert.Equal(0, mind.Created);
        Host.Run(0.5f);
        Assert.Equal(3, mind.Created);
        var drones = Object.FindObjectsOfType<Unit>().Where(u => u.unitBlueprint == droneBlueprint).ToList();
        Assert.Equal(3, drones.Count);
        Assert.All(drones, d => Assert.True(d.GetComponent<UltronBody>().Altitude > 4f));
        Assert.All(drones, d => Assert.True(d.GetComponent<StrangeImmunity>()));

        Host.Run(6f);
        Assert.Contains(Diag.Counts.Keys, k => k.StartsWith("hits:d."));
        // 5000 damage each takes out two drones. Created reaching 5 within 15 s means both were
        // replaced by a summon.
        foreach (Unit d in drones.Take(2)) d.data.healthHandler.TakeDamage(5000f, Vector3.forward, null, DamageType.Default);
        Assert.True(Host.RunUntil(() => mind.Created == 5, 15f));
        Assert.True(Diag.Counts.ContainsKey("act:SummonAct"));
    }

    [Fact]
    public void TheTargetIsTheNearestLivingEnemyNeverATeammateOrANegativeTeam()
    {
        Setup("[Drones]\nStartingDrones = 0\nTotalDronesPerBattle = 0\n");
        Unit ultron = Map.Ultron(Vector3.zero);
        Map.Boxer(new Vector3(0f, 0f, 6f), Team.Red);
        Map.Boxer(new Vector3(0f, 0f, 7f), (Team)(-1));
        Unit dead = Map.Boxer(new Vector3(0f, 0f, 8f));
        dead.data.healthHandler.Die(null);
        Unit nearest = Map.Boxer(new Vector3(0f, 0f, 20f));
        Map.Boxer(new Vector3(0f, 0f, 25f));
        Host.Run(2.5f);
        Map.Battle(true);
        Host.Run(0.1f);
        var target = (UUnit)TargetField.GetValue(ultron.GetComponent<UltronController>());
        Assert.Same(nearest, target.Unit);
    }

    [Fact]
    public void ADroneRequestTakesTheSmallestOfStockMindRoomAndSceneRoom()
    {
        Setup("[Drones]\nStartingDrones = 4\n");
        Unit ultron = Map.Ultron(Vector3.zero);
        Map.Boxer(new Vector3(0f, 0f, 40f)).data.health = 1e6f;
        Host.Run(2.5f);
        UltronMind mind = ultron.GetComponent<UltronController>().Mind;
        Map.Battle(true);
        Host.Run(2f);
        Assert.Equal(4, mind.AliveDrones);

        // Each request lowers a different bound below the others. A scene cap of 4 with four
        // drones alive leaves no room. MaxDrones 5 admits only one of three, and then no
        // reinforcement is allowed. With the mind cap raised, a stock of 6 limits the request for
        // 4 to 2.
        Cfg.SceneDroneCap.Value = 4;
        mind.RequestDrones(2);
        Assert.Equal(0, mind.PendingSpawns);
        Cfg.SceneDroneCap.Value = 30;
        Cfg.MaxDrones.Value = 5;
        mind.RequestDrones(3);
        Assert.Equal(1, mind.PendingSpawns);
        Assert.False(mind.CanReinforce);
        Cfg.MaxDrones.Value = 10;
        Cfg.DroneStock.Value = 6;
        mind.RequestDrones(4);
        Assert.Equal(2, mind.PendingSpawns);
    }

    [Fact]
    public void OnlySmallLightLooseLivingUnitsCanBeGrabbed()
    {
        Setup();
        Unit boxer = Map.Boxer(new Vector3(0f, 0f, 5f));
        // Each clone fails one rule: eight times the mass, or 1.5 times the size with the random
        // size pinned to 1. The other refusals are a unit with three kinematic bodies, a dead unit
        // and Ultron itself.
        UnitBlueprint heavy = UnitBlueprint.GetBase("Boxer").Clone("Heavy"), tall = UnitBlueprint.GetBase("Boxer").Clone("Tall");
        heavy.massMultiplier = 8f;
        tall.sizeMultiplier = 1.5f;
        tall.minSizeRandom = tall.maxSizeRandom = 1f;
        Unit stiff = Map.Boxer(new Vector3(3f, 0f, 5f));
        foreach (Rigidbody rb in stiff.GetComponentsInChildren<Rigidbody>().Take(3)) rb.isKinematic = true;
        Unit dead = Map.Boxer(new Vector3(6f, 0f, 5f));
        dead.data.healthHandler.Die(null);
        Unit ultron = Map.Ultron(new Vector3(0f, 0f, -5f));
        Host.Run(0.1f);

        Assert.True(UltronController.GrabAct.Eligible(UWorld.Get(boxer)));
        foreach (Unit u in new[] { Map.Spawn(heavy, new Vector3(9f, 0f, 5f), Team.Blue), Map.Spawn(tall, new Vector3(12f, 0f, 5f), Team.Blue), stiff, dead, ultron })
            Assert.False(UltronController.GrabAct.Eligible(UWorld.Get(u)));
    }

    /// <summary>
    /// A named object with a box collider of the given size centred at the position, used as
    /// scenery.
    /// </summary>
    static GameObject Box(string name, Vector3 at, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    [Fact]
    public void GroundAndSightSeeSceneryButNotUnitsOrEffects()
    {
        Setup();
        Unit boxer = Map.Boxer(new Vector3(0f, 0f, 5f));
        Host.Run(0.1f);
        RaycastHit hit;
        // Probes downward from the head and must find the floor at height 0 to three decimals.
        Assert.True(UWorld.Ground(boxer.data.head.position, 1f, 5f, out hit));
        Assert.Equal(0f, hit.point.y, 3);

        Vector3 a = new Vector3(0f, 1.4f, 0f), b = new Vector3(0f, 1.4f, 10f);
        Assert.False(UWorld.Blocked(a, b, 0.05f, out hit));
        GameObject fx = Box("Effect", new Vector3(0f, 1.4f, 3f), Vector3.one);
        fx.AddComponent<UltronFxTag>();
        GameObject crate = Box("Crate", new Vector3(0f, 1.4f, 7f), Vector3.one);
        Rigidbody rb = crate.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.mass = 50f;
        // The tagged effect and a kinematic crate of mass 50 are both ignored; at mass 60 the
        // crate blocks. The crate's near face is at 7 - 0.5 = 6.5, and a 0.05 probe radius meets
        // it at 6.45.
        Assert.False(UWorld.Blocked(a, b, 0.05f, out hit));
        rb.mass = 60f;
        Assert.True(UWorld.Blocked(a, b, 0.05f, out hit));
        Assert.Equal(6.45f, hit.distance, 2);
    }

    [Fact]
    public void BoltsPassTeammatesHitEnemiesAndStopAtScenery()
    {
        Setup();
        Unit shooter = Map.Boxer(Vector3.zero, Team.Red), friend = Map.Boxer(new Vector3(0f, 0f, 3f), Team.Red), enemy = Map.Boxer(new Vector3(0f, 0f, 8f));
        Host.Run(0.1f);
        Map.Battle(true);
        Vector3 from = new Vector3(0f, 1.4f, 0.5f);
        // The friend at 3 stands between shooter and enemy yet keeps all 1000 health, while the
        // enemy at 8 drops to 900.
        UltronBolt.Fire(UWorld.Get(shooter), from, Vector3.forward, 40f, 45f, 100f, 1f, 0.2f);
        Host.Run(0.5f);
        Assert.Equal(1000f, friend.data.health);
        Assert.Equal(900f, enemy.data.health);

        // A thin wall at 5 now stands between shooter and enemy. The enemy staying at 900 and no
        // bolt left alive show the bolt stopped there.
        Box("Wall", new Vector3(0f, 1f, 5f), new Vector3(4f, 3f, 0.3f));
        UltronBolt.Fire(UWorld.Get(shooter), from, Vector3.forward, 40f, 45f, 100f, 1f, 0.2f);
        Host.Run(0.5f);
        Assert.Equal(900f, enemy.data.health);
        Assert.Equal(0, UltronBolt.Live);
    }
}
