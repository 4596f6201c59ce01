// The start: plays the host's part and no more. It sets up a BepInEx folder in the working
// directory, loads the plug-ins from its own output folder with the stand-in loader, shows the main
// menu for a few seconds, then a battle map with Ultron against Boxers, then ends the battle and
// changes the scene.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Landfall.TABS;
using Landfall.TABS.GameState;
using ModdingForDummies.TABSSimp;
using PriviTix.Ultron;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

static class Program
{
    /// <summary>
    /// Fixed frame step of 1/60 s; Run advances time in these steps, so one simulated second is 60
    /// calls to StandIn.Frame.
    /// </summary>
    const float Dt = 1f / 60f;

    static int Main(string[] args)
    {
        // Defaults are 20 seconds, 3 enemies and seed 1; the int casts truncate, so "--enemies
        // 2.9" gives 2, and seeding Random makes runs with the same seed draw the same values.
        float seconds = Arg(args, "--seconds", 20);
        int enemies = (int)Arg(args, "--enemies", 3), seed = (int)Arg(args, "--seed", 1);
        UnityEngine.Random.InitState(seed);
        // The config folder is created before Chainloader.Start, so it already exists when the
        // plug-ins load.
        Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        Localizer.m_font = new TMP_FontAsset(" !\"'(),-.:;?0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz—"
            + "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдеёжзийклмнопрстуфхцчшщъыьэюя");

        Chainloader.Start(AppContext.BaseDirectory);
        MainMenu();
        Battle(seconds, enemies);
        return 0;
    }

    /// <summary>
    /// Finds the flag and parses the argument after it with the invariant culture, so "2.5" reads
    /// the same in every locale; a flag that is absent or last yields the fallback, and a
    /// non-numeric value makes float.Parse throw.
    /// </summary>
    static float Arg(string[] args, string name, float fallback)
    {
        int i = Array.IndexOf(args, name);
        return i >= 0 && i + 1 < args.Length ? float.Parse(args[i + 1], System.Globalization.CultureInfo.InvariantCulture) : fallback;
    }

    static void Run(float seconds)
    {
        // The 1e-4 margin absorbs float rounding in the summed steps, so Run(1f) makes 60 frames
        // rather than a stray 61st, and Run(0.5f) makes 30.
        for (float t = 0f; t < seconds - 1e-4f; t += Dt) StandIn.Frame(Dt);
    }

    static void MainMenu()
    {
        SceneManager.LoadScene(TABSSceneManager.MainMenu);
        new GameObject("Main menu").AddComponent<MainMenuButtons>();
        Run(3f);
        // The card is looked up by name after 180 frames; if it is missing, the Escape check is
        // skipped.
        GameObject card = GameObject.Find("PriviTix DonationAlerts");
        if (!card) { Console.WriteLine("[Host] no donation card in the main menu"); return; }
        // First throws if no child text has the given name.
        Func<string, string> text = n => card.GetComponentsInChildren<TextMeshProUGUI>().First(t => t.name == n).text;
        Console.WriteLine("[Host] card title: " + text("Title"));
        Console.WriteLine("[Host] card text: " + text("Description"));
        Console.WriteLine("[Host] card link: " + text("Link"));
        Console.WriteLine("[Host] Donate enabled: " + card.GetComponentsInChildren<Button>().First(b => b.name == "Donate").interactable);
        // Half a second runs after the key press so the card can react before the second lookup
        // reports it open or closed.
        StandIn.PressKey(KeyCode.Escape);
        Run(0.5f);
        Console.WriteLine("[Host] card after Escape: " + (GameObject.Find("PriviTix DonationAlerts") ? "open" : "closed"));
    }

    static void Battle(float seconds, int enemies)
    {
        SceneManager.LoadScene("Battle");
        var ground = new GameObject("Ground");
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        // The box is centred at y = -0.5 with height 1, so its top face is at y = 0, where the
        // units are spawned.
        ground.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.transform.position = new Vector3(0f, 12f, -20f);
        camera.AddComponent<Camera>();

        Faction marvel = Mod.GetFaction("Marvel");
        UnitTemplate ultron = marvel?.Units.FirstOrDefault(u => u.Name == "Ultron");
        // A missing faction or a missing unit both end up here, because of the null-conditional
        // lookup.
        if (ultron == null) { Console.WriteLine("[Host] Ultron is not in the Marvel faction"); return; }
        Unit primary;
        ultron.internalObject.Spawn(Vector3.zero, Quaternion.identity, Team.Red, out primary);
        var boxers = Enumerable.Range(0, enemies).Select(i =>
        {
            Unit u;
            // Boxers stand in a row at z = 15, turned 180° to face Ultron and spaced 1.5 apart
            // around x = 0: with 3 enemies, x is -1.5, 0 and 1.5.
            UnitBlueprint.GetBase("Boxer").Spawn(new Vector3((i - (enemies - 1) * 0.5f) * 1.5f, 0f, 15f), Quaternion.Euler(0f, 180f, 0f), Team.Blue, out u);
            return u;
        }).ToList();
        object drones = Mod.GetFaction("Marvel Ultron Drones")?.Units.FirstOrDefault()?.internalObject;

        var state = ServiceLocator.GetService<GameStateManager>();
        state.EnterBattleState();
        Console.WriteLine("[Host] battle starts: Ultron against " + enemies + " Boxers");
        // One status line per whole second, so "--seconds 2.5" prints two lines.
        for (int s = 1; s <= seconds; s++)
        {
            Run(1f);
            // Unity's bool test on a destroyed object is false, so a destroyed Ultron prints
            // "gone" and "-".
            var controller = primary ? primary.GetComponent<UltronController>() : null;
            int alive = UnityEngine.Object.FindObjectsOfType<Unit>().Count(u => !u.dead && u.unitBlueprint == drones);
            Console.WriteLine("[Host] t=" + s + "s Ultron " + (controller ? controller.State.ToString() : "gone")
                + " HP " + (primary ? primary.data.health.ToString("0") + "/" + primary.data.maxHealth.ToString("0") : "-")
                + " | drones alive " + alive + " | enemies alive " + boxers.Count(b => b && !b.dead) + "/" + enemies
                + " (HP " + string.Join(", ", boxers.Select(b => b ? Mathf.Max(0f, b.data.health).ToString("0") : "-")) + ")");
        }
        // Leaving the battle state comes first; then the scene change gets half a second to run.
        state.EnterPlacementState();
        Console.WriteLine("[Host] battle ends");
        Run(0.5f);
        SceneManager.LoadScene(TABSSceneManager.MainMenu);
        Console.WriteLine("[Host] scene changed to the main menu");
        Run(0.5f);
    }
}
