// D1 and U1: both plug-ins load through the stand-in loader, bind their settings and keep them.
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using PriviTix.Donate;
using PriviTix.Ultron;
using UnityEngine;
using Xunit;

public class LoadTests
{
    [Fact]
    public void DonateBindsItsSettingsAndKeepsThemToTheNextLaunch()
    {
        // Launches with a new config folder, so the file read below holds only what the plug-in
        // itself wrote on this first launch.
        Host.Launch();
        Assert.True(Chainloader.PluginInfos.ContainsKey("gallevia.privitix.donate"));
        string file = Host.ConfigFile("gallevia.privitix.donate");
        string text = File.ReadAllText(file);
        // Each expected pair must appear exactly as "Key = value" in the written file.
        foreach (string key in new[] { "Url = https://www.donationalerts.com/r/valterio", "ShowOnStartup = true", "DontShowAgain = false", "OpenNow = false" })
            Assert.Contains(key, text);

        // Editing the file and relaunching into the same folder checks that the next launch reads
        // the saved false rather than binding the default true again.
        File.WriteAllText(file, text.Replace("ShowOnStartup = true", "ShowOnStartup = false"));
        Host.Launch(Paths());
        Assert.False(DonatePlugin.Show.Value);
    }

    [Fact]
    public void DonateResetsAStaleOpenNowWithoutOpeningTheCard()
    {
        string folder = Host.NewConfigFolder();
        // The file has OpenNow left on and ShowOnStartup off, so a card seen here could only come
        // from OpenNow.
        File.WriteAllText(Path.Combine(folder, "gallevia.privitix.donate.cfg"), "[DonationAlerts]\nOpenNow = true\nShowOnStartup = false\n");
        Host.Launch(folder);
        Host.Run(0.5f);
        // Half a second later the flag is false both in memory and on disk, and neither the card
        // object nor its log line exists.
        Assert.False(DonatePlugin.OpenNow.Value);
        Assert.Contains("OpenNow = false", File.ReadAllText(Host.ConfigFile("gallevia.privitix.donate")));
        Assert.False(GameObject.Find("PriviTix DonationAlerts"));
        Assert.DoesNotContain("card shown", Host.Log);
    }

    [Fact]
    public void UltronBindsEverySettingAndLogsItsLoadLine()
    {
        Host.Launch();
        Assert.Contains("Age of Ultron 3.1.4 loaded: Ultron HP=9000 cost=9000 drones 3/6/12 transfers=3.", Host.Log);
        string text = File.ReadAllText(Host.ConfigFile("gallevia.privitix.ultron"));
        // A key is matched with a leading newline and a trailing " = ", so "Health" cannot be
        // satisfied by the NewBodyHealthFraction line.
        foreach (string key in new[] { "Cost", "Health", "Height", "RunSpeed", "MeleeDamage", "StartingDrones", "MaxAliveDrones",
            "TotalDronesPerBattle", "SceneDroneCap", "MaxTransfers", "NewBodyHealthFraction", "AdaptationMax", "DebrisBudget", "Verbose" })
            Assert.Contains("\n" + key + " = ", text);
    }

    [Fact]
    public void UltronMigratesUntouchedOldDefaultsKeepsCustomValuesAndClampsRanges()
    {
        string folder = Host.NewConfigFolder(), file = Path.Combine(folder, "gallevia.privitix.ultron.cfg");
        File.WriteAllText(file, "[Ultron]\nHealth = 6000\nCost = 100\nMeleeDamage = 300\n");
        Host.Launch(folder);
        Assert.Equal(9000f, Cfg.Health.Value);
        // Cost ends at 1000, not its 9000 default, so it is raised to a bound, while Health 6000
        // moves to 9000 and the custom MeleeDamage 300 stays.
        Assert.Equal(1000, Cfg.Cost.Value);
        Assert.Equal(300f, Cfg.MeleeDamage.Value);
        Assert.Contains("untouched 3.1.x balance defaults moved", Host.Log);
        // The move is logged and written back, so the file on disk now reads Health = 9000.
        Assert.Contains("\nHealth = 9000", File.ReadAllText(file));

        // 7000 is not an old default, so the second launch keeps it and logs no migration.
        File.WriteAllText(file, "[Ultron]\nHealth = 7000\n");
        Host.Launch(folder);
        Assert.Equal(7000f, Cfg.Health.Value);
        Assert.DoesNotContain("balance defaults moved", Host.Log);
    }

    [Fact]
    public void VerboseFollowsItsSettingWhileRunning()
    {
        Host.Launch();
        // Verbose starts off and follows the setting at once, with no relaunch in between.
        Assert.False(Log.Verbose);
        Cfg.Verbose.Value = true;
        Assert.True(Log.Verbose);
    }

    [Fact]
    public void TheLoaderSkipsUltronWithoutItsHardDependency()
    {
        // A fresh folder serves as the plug-in folder and receives only the Ultron assembly, so
        // its hard dependency is absent when the loader scans it.
        string plugins = Host.NewConfigFolder();
        File.Copy(typeof(UltronPlugin).Assembly.Location, Path.Combine(plugins, "PriviTix.Ultron.dll"));
        Host.Launch(null, plugins);
        Assert.False(Chainloader.PluginInfos.ContainsKey("gallevia.privitix.ultron"));
        Assert.Contains("Could not load [PriviTix: Age of Ultron 3.1.4] because it has missing dependencies: gallevia.privitix", Host.Log);
    }

    /// <summary>
    /// Evaluated as an argument, it runs before Launch replaces the config path, so it yields the
    /// previous launch's folder.
    /// </summary>
    static string Paths() { return BepInEx.Paths.ConfigPath; }
}
