// U6-U10: damage reactions, consciousness transfer, death effects, cleanup and host exclusion.
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Landfall.TABS;
using PriviTix.Ultron;
using UnityEngine;
using Xunit;

public class ReactionTests
{
    /// <summary>
    /// No starting drones and none for the whole battle, which leaves nothing to transfer into.
    /// </summary>
    const string Alone = "[Drones]\nStartingDrones = 0\nTotalDronesPerBattle = 0\n";

    // Ultron in battle with its settings; its starting drones, if any, deployed and landed.
    static Unit Battle(string settings, params Vector3[] enemies)
    {
        FightTests.Setup(settings);
        Unit ultron = Map.Ultron(Vector3.zero);
        foreach (Vector3 at in enemies) Map.Boxer(at);
        Host.Run(2.5f);
        Map.Battle(true);
        // Only the exact text "StartingDrones = 0" picks the short wait; any other settings get 5
        // s.
        Host.Run(settings.Contains("StartingDrones = 0") ? 0.1f : 5f);
        return ultron;
    }

    static void Hit(Unit u, float damage, Unit damager = null, DamageType type = DamageType.Default)
    {
        u.data.healthHandler.TakeDamage(damage, Vector3.forward, damager, type);
    }

    /// <summary>
    /// Keeps live controllers that are not primary, so a reserved drone is included and the primary
    /// is not.
    /// </summary>
    static UltronController[] Drones() { return Object.FindObjectsOfType<UltronController>().Where(c => !c.IsPrimary && c.Self.Alive).ToArray(); }

    [Fact]
    public void OneBlowArrivingTwiceWithinATenthOfASecondCountsOnce()
    {
        Unit ultron = Battle(Alone);
        Unit boxer = Map.Boxer(new Vector3(0f, 0f, 30f));
        Hit(ultron, 30f, boxer);
        Hit(ultron, 50f, boxer);
        Hit(ultron, 40f, boxer);
        // Three hits from one boxer in the same instant leave 9000 − 50 = 8950: only the largest
        // counts, not the sum 120 or the first 30.
        Assert.Equal(8950f, ultron.data.health);
        Host.Run(0.15f);
        // After 0.15 s the window has passed, so the next 40 lands in full: 8950 − 40 = 8910.
        Hit(ultron, 40f, boxer);
        Assert.Equal(8910f, ultron.data.health);
    }

    [Fact]
    public void ResistanceCutsDamageOfItsTypeOnly()
    {
        Unit ultron = Battle(Alone);
        ultron.GetComponent<UltronController>().Mind.Resist[(int)DamageType.Blunt] = 0.25f;
        Hit(ultron, 40f, null, DamageType.Blunt);
        // A 0.25 Blunt resistance turns 40 into 30 (9000 − 30 = 8970); the Magic hit is not
        // reduced, 8970 − 40 = 8930.
        Assert.Equal(8970f, ultron.data.health);
        Hit(ultron, 40f, null, DamageType.Magic);
        Assert.Equal(8930f, ultron.data.health);
    }

    [Fact]
    public void BigHitsStaggerBiggerOnesKnockDownAndUltronStandsUpAgain()
    {
        Unit ultron = Battle(Alone);
        var c = ultron.GetComponent<UltronController>();
        Hit(ultron, 500f);
        // 500 does not stagger and 600 does, so the threshold lies between them; a stagger alone
        // does not make the body limp.
        Assert.NotEqual(UltronState.Staggered, c.State);
        Hit(ultron, 600f);
        Assert.Equal(UltronState.Staggered, c.State);
        Assert.False(c.Body.Limp);
        Host.Run(3f);

        // 2000 knocks the body limp; it stays limp for at least half a second, stands within four
        // more, passes through Recovery within one more and ends with y = 0 to two decimals.
        Hit(ultron, 2000f);
        Assert.True(c.Body.Limp);
        Host.Run(0.5f);
        Assert.True(c.Body.Limp);
        Assert.True(Host.RunUntil(() => !c.Body.Limp, 4f));
        Assert.Equal(UltronState.Recovery, c.State);
        Assert.True(Host.RunUntil(() => c.State != UltronState.Recovery, 1f));
        Assert.Equal(0f, c.Body.Position.y, 2);
    }

    [Fact]
    public void WhenThePrimaryDiesTheNearestDroneBecomesTheNewPrimary()
    {
        Unit ultron = Battle("[Consciousness]\nAdaptationMax = 0.3\n", new Vector3(0f, 0f, 40f));
        UltronMind mind = ultron.GetComponent<UltronController>().Mind;
        Assert.Equal(3, Drones().Length);
        // Blunt resistance 0.25 is set before the killing blow so the transfer log shows
        // adaptation rising to 30%, capped by AdaptationMax 0.3.
        mind.Resist[(int)DamageType.Blunt] = 0.25f;
        Hit(ultron, 20000f, null, DamageType.Blunt);
        Assert.True(ultron.dead);
        Assert.Contains("ULTRON mind " + mind.Id + " transfer 1/3 -> drone ", Host.Log);
        Assert.True(Host.RunUntil(() => mind.Primary, 2.5f));
        Unit host = (Unit)mind.Primary.Self.Unit;
        // 5850 is 65% of 9000; drones 2 is the three drones less the one that became the new host.
        Assert.Contains("transfer complete: new primary unit " + host.GetInstanceID() + ", HP 5850/9000, transfers 1/3, stock 9, adaptation Blunt 25% -> 30%, drones 2", Host.Log);
        Assert.Equal(5850f, host.data.health);
        Assert.True(mind.Primary.IsPrimary);
        // The new primary's body takes the configured full height, not the drone's.
        Assert.Equal(Cfg.Height.Value, mind.Primary.Body.Height);
    }

    [Fact]
    public void PastMaxTransfersUltronDiesForGoodAndItsDronesShutDownWithoutBlasts()
    {
        Unit ultron = Battle("[Consciousness]\nMaxTransfers = 0\n", new Vector3(0f, 0f, 40f));
        UltronController[] drones = Drones();
        Assert.Equal(3, drones.Length);
        // Counters are reset after the drones have landed, so the counts below cover only the
        // death.
        Diag.Reset();
        Hit(ultron, 20000f);
        Assert.Contains("final death: transfer limit reached (0); 3 linked drones shutting down.", Host.Log);
        Host.Run(2f);
        Assert.All(drones, d => Assert.False(d.Self.Alive));
        Assert.Equal(1, Diag.Counts["blast:primary"]);
        Assert.False(Diag.Counts.ContainsKey("blast:drone"));
    }

    [Fact]
    public void WithoutADroneUltronDiesForGood()
    {
        Unit ultron = Battle(Alone);
        Hit(ultron, 20000f);
        Assert.Contains("final death: no eligible drone; 0 linked drones shutting down.", Host.Log);
    }

    [Fact]
    public void ALostHostGetsOneRetryThenTheTransferFails()
    {
        Unit ultron = Battle("", new Vector3(0f, 0f, 40f));
        Hit(ultron, 20000f);
        // Exactly one drone is reserved as host; 5000 damage is far above the 650 drone health, so
        // it dies mid-transfer.
        UltronController first = Drones().Single(d => d.Reserved);
        Hit((Unit)first.Self.Unit, 5000f);
        Host.Run(Host.Dt);
        Assert.Contains("retry=True", Host.Log);
        // The retry reserves a different drone; losing that one too ends the transfer, so only one
        // retry is granted.
        UltronController second = Drones().Single(d => d.Reserved);
        Assert.NotSame(first, second);
        Hit((Unit)second.Self.Unit, 5000f);
        Host.Run(Host.Dt);
        Assert.Contains("final death: selected drone destroyed during transfer", Host.Log);
    }

    [Fact]
    public void ATransferPastItsTimeoutFails()
    {
        Unit ultron = Battle("", new Vector3(0f, 0f, 40f));
        Hit(ultron, 20000f);
        // A single 3 s frame carries the transfer past its timeout in one step, after which no
        // drone is left reserved.
        StandIn.Frame(3f);
        Assert.Contains("final death: transfer timeout", Host.Log);
        Assert.DoesNotContain(Drones(), d => d.Reserved);
    }

    [Fact]
    public void AnExcludedDroneIsNeverTheHost()
    {
        Unit ultron = Battle("", new Vector3(0f, 0f, 40f));
        UltronController[] drones = Drones();
        // Exclusion is refused for the primary and for a boxer and accepted for drones; excluding
        // all but the first leaves it the only candidate.
        Assert.False(UltronController.SetHostExclusion(ultron, true));
        Assert.False(UltronController.SetHostExclusion(Map.Boxer(new Vector3(5f, 0f, 40f)), true));
        foreach (UltronController d in drones.Skip(1)) Assert.True(UltronController.SetHostExclusion(d.Self.Unit, true));
        Hit(ultron, 20000f);
        Assert.True(drones[0].Reserved);
        Assert.True(Host.RunUntil(() => drones[0].IsPrimary, 2.5f));
    }

    static void Wall(Vector3 at)
    {
        // A 3 × 4 × 0.3 m box centred 2 m up, so it reaches from the ground to 4 m.
        var wall = new GameObject("Wall");
        wall.transform.position = at;
        wall.AddComponent<BoxCollider>().size = new Vector3(3f, 4f, 0.3f);
    }

    [Fact]
    public void ADyingUltronBlastsEnemiesInSightAndBreaksIntoPieces()
    {
        Unit ultron = Battle("[Consciousness]\nMaxTransfers = 0\n" + Alone);
        Unit open = Map.Boxer(new Vector3(-3f, 0f, 0f)), covered = Map.Boxer(new Vector3(3f, 0f, 0f));
        Wall(new Vector3(1.5f, 2f, 0f));
        // Turned 90° about y, the wall's 3 m side runs along z at x = 1.5, between Ultron at the
        // origin and the boxer at x = 3; the boxer at x = −3 stays in open sight.
        Object.FindObjectsOfType<GameObject>().Single(g => g.name == "Wall").transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Host.Run(Host.Dt);
        Hit(ultron, 20000f);
        Host.Run(0.1f);
        Assert.True(open.data.health < 1000f);
        Assert.Equal(1000f, covered.data.health);
        // The covered boxer keeps its full 1000; the death leaves 11 debris pieces and marks the
        // body shattered.
        Assert.Equal(11, UltronDebris.Live.Count);
        Assert.True(ultron.GetComponent<UltronBody>().Shattered);
    }

    [Fact]
    public void DebrisStaysWithinItsBudgetByEvictingOldPieces()
    {
        Unit ultron = Battle("[Effects]\nDebrisBudget = 12\n", new Vector3(0f, 0f, 40f));
        UltronController[] drones = Drones();
        Hit(ultron, 20000f);
        Host.Run(2f);
        // Evictions are counted from here, after the primary's pieces and the transfer.
        int evicted = UltronDebris.Evicted;
        foreach (UltronController d in drones.Where(d => d.Self.Alive))
        {
            Hit((Unit)d.Self.Unit, 5000f);
            for (int i = 0; i < 60; i++)
            {
                Host.Run(Host.Dt);
                // Pieces marked Leaving are left out, and the rest must stay within 12 on every
                // frame for a second after each drone dies.
                Assert.True(UltronDebris.Live.Count(p => !p.Leaving) <= 12);
            }
        }
        Assert.True(UltronDebris.Evicted > evicted);
    }

    [Fact]
    public void TheBattleEndClearsMindsAndRetiresEveryDrone()
    {
        Unit ultron = Battle("", new Vector3(0f, 0f, 40f));
        UltronController[] drones = Drones();
        // Leaving battle state triggers the cleanup; a destroyed drone then compares as false
        // through Unity's object check.
        Map.Battle(false);
        Host.Run(0.1f);
        Assert.Contains("Ultron cleanup (battle ended): 1 minds, drones retired, effects cleared.", Host.Log);
        Assert.Empty(UltronMind.All);
        Assert.All(drones, d => Assert.False(d));
        // Red's win-condition list holds only the original Ultron, with no drone left in it.
        Assert.Equal(new[] { ultron }, Unity.Entities.World.Active.GetOrCreateSystem<TeamSystem>().m_winConditionUnits[Team.Red]);
    }

    [Fact]
    public void ASceneChangeCleansUpAndUnloadRemovesThePatchesAndAssets()
    {
        Battle("", new Vector3(0f, 0f, 40f));
        UnityEngine.SceneManagement.SceneManager.LoadScene("Menu");
        Assert.Contains("Ultron cleanup (scene change): 1 minds", Host.Log);
        Assert.Empty(UltronMind.All);

        // Destroying the plug-in instance removes its patch from TakeDamage and unloads the mesh
        // after one frame.
        Object.Destroy(Chainloader.PluginInfos["gallevia.privitix.ultron"].Instance);
        Host.Run(Host.Dt);
        Assert.Null(Harmony.GetPatchInfo(typeof(HealthHandler).GetMethod("TakeDamage"))?.Owners.FirstOrDefault(o => o == "gallevia.privitix.ultron"));
        Assert.False(UltronAssets.Mesh);

        // Enabled again in the same process, it patches both hooks once more.
        Host.Launch();
        Host.Run(0.1f);
        Assert.Contains("hooks 2/2.", Host.Log);
    }
}
