// Stand-in for the game's main menu, localisation and status effect classes.
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class TABSSceneManager
{
    public const string MainMenu = "MainMenu";

    public static bool IsInMainMenuScene() { return SceneManager.GetActiveScene().name == MainMenu; }
}

// The main menu's button column; the main menu scene holds one.
public class MainMenuButtons : MonoBehaviour { }

public static class Localizer
{
    public static string m_locale = "en";
    // The font of the current language; the host picks it.
    public static TMP_FontAsset m_font;

    public static TMP_FontAsset GetCurrentFont() { return m_font; }
}

// Frozen by an ice arrow while this behaviour is enabled.
public class Effect_IceArrow : MonoBehaviour { }
