// D2-D6: the DonationAlerts card in the main menu, as the loader starts the plug-in.
using System.IO;
using System.Linq;
using PriviTix.Donate;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class DonateTests
{
    /// <summary>
    /// Name of the card's root object, used with GameObject.Find to tell whether the card is up.
    /// </summary>
    const string Card = "PriviTix DonationAlerts";
    const string Cyrillic = "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдеёжзийклмнопрстуфхцчшщъыьэюя";
    const string Latin = " !\"'(),-.:;?0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz—";

    /// <summary>
    /// Loading the menu scene first removes root objects left from an earlier test. The returned
    /// object, which carries MainMenuButtons, is the one a test hides to interrupt the wait.
    /// </summary>
    static GameObject Menu()
    {
        SceneManager.LoadScene(TABSSceneManager.MainMenu);
        return new GameObject("Main menu", typeof(MainMenuButtons));
    }

    /// <summary>
    /// No frame runs between setting OpenNow and the lookup, so these tests expect the card to
    /// exist as soon as the setting is set.
    /// </summary>
    static GameObject Open()
    {
        DonatePlugin.OpenNow.Value = true;
        return GameObject.Find(Card);
    }

    /// <summary>
    /// First throws when no child has that name, so a renamed control fails the test at this
    /// lookup.
    /// </summary>
    static string Text(GameObject card, string name) { return card.GetComponentsInChildren<TextMeshProUGUI>().First(t => t.name == name).text; }
    static Button Button(GameObject card, string name) { return card.GetComponentsInChildren<Button>().First(b => b.name == name); }

    [Fact]
    public void TheCardShowsAfterOneAndAHalfSecondsOfMainMenuOncePerLaunch()
    {
        Host.Launch();
        Menu();
        Host.Run(1.2f);
        Assert.False(GameObject.Find(Card));
        Host.Run(0.6f);
        Assert.True(GameObject.Find(Card));
        Assert.Contains("DonationAlerts card shown (main menu, once per launch).", Host.Log);

        StandIn.PressKey(KeyCode.Escape);
        Host.Run(0.1f);
        Host.Run(3f);
        Assert.False(GameObject.Find(Card));
    }

    [Fact]
    public void AnyBreakRestartsTheWait()
    {
        Host.Launch();
        GameObject menu = Menu();
        Host.Run(1f);
        var invite = new GameObject("PriviTix Discord invite");
        Host.Run(0.5f);
        Object.Destroy(invite);
        Host.Run(1.2f);
        Assert.False(GameObject.Find(Card));
        menu.SetActive(false);
        Host.Run(0.5f);
        menu.SetActive(true);
        Host.Run(1.2f);
        Assert.False(GameObject.Find(Card));
        Host.Run(0.6f);
        Assert.True(GameObject.Find(Card));
    }

    [Theory]
    [InlineData("ShowOnStartup = false")]
    [InlineData("DontShowAgain = true")]
    public void TheCardNeverShowsByItselfWhenTurnedOff(string setting)
    {
        string folder = Host.NewConfigFolder();
        // Written before Launch so the plug-in reads the setting at start-up. It is placed under
        // the DonationAlerts section.
        File.WriteAllText(Path.Combine(folder, "gallevia.privitix.donate.cfg"), "[DonationAlerts]\n" + setting + "\n");
        Host.Launch(folder);
        Menu();
        Host.Run(4f);
        Assert.False(GameObject.Find(Card));
    }

    [Fact]
    public void OpenNowOpensTheCardAtOnceEvenWithDontShowAgainAndResetsItself()
    {
        Host.Launch();
        Menu();
        DonatePlugin.DontShow.Value = true;
        GameObject card = Open();
        Assert.True(card);
        Assert.False(DonatePlugin.OpenNow.Value);
        Assert.Contains("OpenNow = false", File.ReadAllText(Host.ConfigFile("gallevia.privitix.donate")));
        // The same object again, and a single Canvas, show that a second request reuses the open
        // card.
        Assert.Same(card, Open());
        Assert.Single(Object.FindObjectsOfType<Canvas>());
    }

    [Fact]
    public void TheCardIsInEnglishWithTheTrimmedLinkAndAnEnabledDonate()
    {
        Host.Launch();
        Menu();
        DonatePlugin.Url.Value = "  https://example.org/x  ";
        GameObject card = Open();
        Assert.Equal("Support PriviTix", Text(card, "Title"));
        Assert.Equal("https://example.org/x", Text(card, "Link"));
        Assert.True(Button(card, "Donate").interactable);
    }

    /// <summary>
    /// The second case drops Ж and ж from the font, so one missing glyph is enough to fall back to
    /// English.
    /// </summary>
    [Theory]
    [InlineData("ru-RU", Latin + Cyrillic, "Поддержать PriviTix")]
    [InlineData("ru-RU", Latin + "АБВГДЕЁЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдеёзийклмнопрстуфхцчшщъыьэюя", "Support PriviTix")]
    [InlineData("de-DE", Latin + Cyrillic, "Support PriviTix")]
    public void RussianNeedsARussianLocaleAndEveryGlyph(string locale, string glyphs, string title)
    {
        Host.Launch();
        Menu();
        Localizer.m_locale = locale;
        Localizer.m_font = new TMP_FontAsset(glyphs);
        Assert.Equal(title, Text(Open(), "Title"));
    }

    [Fact]
    public void DonateOpensTheTrimmedUrlLogsAndClosesTheCard()
    {
        Host.Launch();
        Menu();
        DonatePlugin.Url.Value = "  https://example.org/x  ";
        Button(Open(), "Donate").onClick.Invoke();
        Assert.Equal("https://example.org/x", StandIn.OpenedUrls.Single());
        Assert.Contains("DonationAlerts page opened by the player.", Host.Log);
        // Destruction takes place at the end of a frame, so a short run is needed before the card
        // is gone.
        Host.Run(0.1f);
        Assert.False(GameObject.Find(Card));
    }

    [Theory]
    [InlineData("http://example.org")]
    [InlineData("example.org/x")]
    [InlineData("")]
    public void AnInvalidUrlDisablesDonateAndOpensNothing(string url)
    {
        Host.Launch();
        Menu();
        DonatePlugin.Url.Value = url;
        GameObject card = Open();
        Assert.False(Button(card, "Donate").interactable);
        Button(card, "Donate").onClick.Invoke();
        Host.Run(0.1f);
        Assert.Empty(StandIn.OpenedUrls);
        Assert.True(GameObject.Find(Card));
    }

    [Theory]
    [InlineData("Close")]
    [InlineData("Close cross")]
    [InlineData("Escape")]
    [InlineData("scene")]
    public void TheCardCloses(string how)
    {
        Host.Launch();
        Menu();
        GameObject card = Open();
        if (how == "Escape") StandIn.PressKey(KeyCode.Escape);
        else if (how == "scene") SceneManager.LoadScene("Battle");
        else Button(card, how).onClick.Invoke();
        Host.Run(0.5f);
        Assert.False(GameObject.Find(Card));
        // A destroyed Unity object tests false, so this also checks that the card object itself
        // was destroyed and not just hidden or renamed.
        Assert.False(card);
    }

    [Fact]
    public void DontShowAgainIsWrittenOnlyWhenTheChoiceChanged()
    {
        Host.Launch();
        Menu();
        string file = Host.ConfigFile("gallevia.privitix.donate");
        GameObject card = Open();
        // An old write time marks the file, so a later write would show. Closing with the toggle
        // unchanged must leave that time as it was.
        File.SetLastWriteTimeUtc(file, new System.DateTime(2000, 1, 1));
        Button(card, "Close").onClick.Invoke();
        Host.Run(0.1f);
        Assert.Equal(new System.DateTime(2000, 1, 1), File.GetLastWriteTimeUtc(file));

        card = Open();
        card.GetComponentInChildren<Toggle>().isOn = true;
        Button(card, "Close").onClick.Invoke();
        Assert.True(DonatePlugin.DontShow.Value);
        Assert.Contains("DontShowAgain = true", File.ReadAllText(file));
    }
}
