/*
 * Shows a small donation card on its own overlay canvas, once per game launch, after the game's
 * main menu has stayed up for a while, and persists the player's "don't show again" choice. The
 * plugin reads four config entries, finds the game's menu and localisation types by reflection,
 * and polls every quarter second from Update until its conditions hold. It then calls Open, which
 * builds a DonateWindow. Texts picks Russian or English strings, depending on whether the chosen
 * font has every glyph. The window closes itself on Escape, on leaving the menu or on either
 * button, and reports back through Closed, which clears the static window reference so Open may
 * build another.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PriviTix.Donate
{
    [BepInPlugin("gallevia.privitix.donate", "PriviTix: DonationAlerts", "3.5.0")]
    public class DonatePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Default for the Url setting. Once the config file has a saved value, Config.Bind returns
        /// that value instead.
        /// </summary>
        internal const string DefaultUrl = "https://www.donationalerts.com/r/valterio";

        /// <summary>
        /// Bound in Awake. Every other static member reads these entries, so none of them may be
        /// used before Awake has run.
        /// </summary>
        internal static ConfigEntry<string> Url;
        internal static ConfigEntry<bool> Show;
        internal static ConfigEntry<bool> DontShow;
        internal static ConfigEntry<bool> OpenNow;

        /// <summary>
        /// Static handle that lets Open, Closed and Log reach the plugin's logger and instance
        /// members. It is assigned in Awake.
        /// </summary>
        internal static DonatePlugin Instance;
        /// <summary>
        /// Set by Open, even when building the card fails, so Update stops trying for the rest of
        /// the process.
        /// </summary>
        static bool shownThisLaunch;
        /// <summary>
        /// Compared with Unity's overloaded truth test, so a destroyed window counts as absent.
        /// </summary>
        static DonateWindow window;
        /// <summary>
        /// Earliest unscaled time for the next menu check in Update. This limits the work to about
        /// four checks per second.
        /// </summary>
        float next;
        /// <summary>
        /// Time at which the menu was first seen ready in an unbroken run of checks. The value -1
        /// means no such run is in progress.
        /// </summary>
        float stableSince = -1;
        Type menuType;
        /// <summary>
        /// Cached reflection handle for the scene manager's static main-menu query.
        /// </summary>
        MethodInfo inMainMenu;

        void Awake()
        {
            Instance = this;
            Url = Config.Bind("DonationAlerts", "Url", DefaultUrl,
                "DonationAlerts page opened by the Donate button.");
            Show = Config.Bind("DonationAlerts", "ShowOnStartup", true,
                "Show the small DonationAlerts card once per game launch in the main menu.");
            DontShow = Config.Bind("DonationAlerts", "DontShowAgain", false,
                "Set by the card's \"Don't show again\" checkbox.");
            OpenNow = Config.Bind("DonationAlerts", "OpenNow", false,
                "Set to true (e.g. in a BepInEx configuration manager) to show the card again right now; it resets itself.");
            // Turning the entry on opens the card at once. Writing false inside the handler raises
            // SettingChanged again, but the value check stops a second Open.
            OpenNow.SettingChanged += delegate { if (OpenNow.Value) { OpenNow.Value = false; Open(true); } };
            // A true value saved in the file is cleared at load, so the card does not open from a
            // stale setting. The handler above already exists, but it ignores false.
            if (OpenNow.Value) OpenNow.Value = false;
        }

        internal static bool ValidUrl(string u)
        {
            Uri uri;
            // Accepts only absolute https addresses, after trimming. An https address padded with
            // spaces passes, while an http address, a relative path, an empty string or null
            // fails.
            return !String.IsNullOrEmpty(u) && Uri.TryCreate(u.Trim(), UriKind.Absolute, out uri)
                   && uri.Scheme == Uri.UriSchemeHttps;
        }

        internal bool InMainMenu()
        {
            // The lookup is cached only once it succeeds. While the type is not loaded, each call
            // searches the assemblies again.
            if (inMainMenu == null)
            {
                Type t = Type("TABSSceneManager");
                inMainMenu = t != null
                    ? t.GetMethod("IsInMainMenuScene", BindingFlags.Static | BindingFlags.Public)
                    : null;
            }

            try
            {
                // Any exception, including a non-bool result failing the cast, counts as not being
                // in the menu.
                return inMainMenu != null && (bool)inMainMenu.Invoke(null, null);
            }
            catch
            {
                return false;
            }
        }

        internal static Type Type(string name)
        {
            // Returns the first assembly in load order that defines the exact type name, or null
            // when none does. Namespaces must be part of the name.
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = a.GetType(name, false);
                if (t != null) return t;
            }
            return null;
        }

        void Update()
        {
            // The cheap checks come first. Once the card has been shown this launch, or either
            // setting forbids it, Update costs almost nothing.
            if (shownThisLaunch || !Show.Value || DontShow.Value || Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.25f;

            // Leaving the menu breaks the stability run, so the 1.5-second wait starts over on the
            // next return.
            if (!InMainMenu()) { stableSince = -1; return; }
            if (menuType == null) menuType = Type("MainMenuButtons");
            if (menuType == null) return;

            // The menu component must exist and be active. Any game object with the looked-up
            // invite name also blocks the card and resets the run.
            Behaviour menu = UnityEngine.Object.FindObjectOfType(menuType) as Behaviour;
            bool discord = GameObject.Find("PriviTix Discord invite") != null;
            if (menu == null || !menu.isActiveAndEnabled || discord) { stableSince = -1; return; }

            if (stableSince < 0) stableSince = Time.unscaledTime;
            // The menu must stay ready through consecutive checks for 1.5 seconds. For example, if
            // the run starts at 10.0, the first check at or after 11.5 opens the card.
            if (Time.unscaledTime - stableSince < 1.5f) return;

            Open(false);
        }

        internal static void Open(bool manual)
        {
            // Set before the existence check, so even a manual open counts as this launch's
            // showing.
            shownThisLaunch = true;
            if (window) return;
            try
            {
                // Passes the saved checkbox state, so the toggle starts as the player last left
                // it.
                window = DonateWindow.Create(Url.Value, DontShow.Value);
                Instance.Logger.LogInfo("DonationAlerts card shown (" + (manual ? "opened from settings" : "main menu, once per launch") + ").");
            }
            catch (Exception e)
            {
                // A failure is only logged. Because shownThisLaunch is already true, Update will
                // not retry.
                Instance.Logger.LogError("DonationAlerts card failed: " + e);
            }
        }

        internal static void Closed(bool dontShowAgain)
        {
            // The config file is written only when the checkbox actually changed.
            if (DontShow.Value != dontShowAgain)
            {
                DontShow.Value = dontShowAgain;
                DontShow.ConfigFile.Save();
            }
            // Clearing the reference lets a later manual Open build a new card, even before Unity
            // has destroyed the old object.
            window = null;
        }

        internal static void Log(string s)
        {
            if (Instance) Instance.Logger.LogInfo(s);
        }
    }

    // ---------------------------------------------------------------- texts
    sealed class Texts
    {
        /// <summary>
        /// Russian strings. Build uses them only when the game's locale reads as Russian and the
        /// font passes Fits.
        /// </summary>
        internal static readonly Texts Ru = new Texts
        {
            Title = "Поддержать PriviTix",
            Body = "Мод бесплатный. Если он тебе нравится, можно поддержать автора донатом на DonationAlerts — это помогает делать новых героев.",
            Donate = "Задонатить",
            Close = "Закрыть",
            DontShow = "Больше не показывать"
        };

        internal static readonly Texts En = new Texts
        {
            Title = "Support PriviTix",
            Body = "The mod is free. If you enjoy it, you can support the author with a donation on DonationAlerts. It helps make new heroes.",
            Donate = "Donate",
            Close = "Close",
            DontShow = "Don't show again"
        };

        internal string Title, Body, Donate, Close, DontShow;

        // A text fits when the font has every non-whitespace glyph of it;
        // otherwise the card falls back to English.
        internal bool Fits(Func<char, bool> has)
        {
            // All five strings are scanned, and a single missing glyph rejects the whole set.
            foreach (string s in new[] { Title, Body, Donate, Close, DontShow })
                for (int i = 0; i < s.Length; i++)
                    if (!Char.IsWhiteSpace(s[i]) && !has(s[i])) return false;
            return true;
        }
    }

    // ------------------------------------------------------------------ UI
    sealed class DonateWindow : MonoBehaviour
    {
        /// <summary>
        /// Accent colour, used for the donate button, the icon plate and the checkbox mark.
        /// </summary>
        static readonly Color32 Brand = new Color32(245, 106, 0, 255);

        /// <summary>
        /// Procedural sprites shared by every card. They are built once per process and kept across
        /// scenes by their hide flags.
        /// </summary>
        static Sprite rounded, icon;
        string url;
        RectTransform panel;
        Toggle toggle;
        float nextCheck;

        internal static DonateWindow Create(string url, bool dontShowAgain)
        {
            var go = new GameObject("PriviTix DonationAlerts", typeof(RectTransform));
            // The card survives scene loads, so its own Update has to close it when the menu goes
            // away.
            DontDestroyOnLoad(go);

            Canvas c = go.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sort order, so this overlay draws above overlay canvases with lower orders.
            c.sortingOrder = 30002;
            CanvasScaler s = go.AddComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // UI sizes below are in 1920×1080 reference units. The 0.5 match scales them between
            // width and height.
            s.referenceResolution = new Vector2(1920, 1080);
            s.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();

            // Its own event system, only when none is current, living as long as the card.
            if (!EventSystem.current)
            {
                // Parented to the card, so this event system is destroyed together with it.
                var es = new GameObject("Marvel donate events");
                es.transform.SetParent(go.transform, false);
                es.AddComponent<EventSystem>();
                es.AddComponent<StandaloneInputModule>();
            }

            var window = go.AddComponent<DonateWindow>();
            window.url = url;
            // url must be set before Build, because Build shows the address and enables the donate
            // button from it.
            window.Build(dontShowAgain);
            return window;
        }

        // --- pictures, generated so the DLL stays self-contained ---
        // A white rounded rectangle with a sliceable border; the image colour tints it.
        static Sprite Rounded()
        {
            // The sprite is built on the first call and returned from cache afterwards.
            if (rounded) return rounded;
            const int n = 32, r = 10;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.name = "Marvel_Donate_Rounded";
            t.hideFlags = HideFlags.HideAndDontSave;
            t.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Distance past the nearest corner-circle centre, sampled at pixel centres,
                    // and zero along the straight edges. For example, pixel (0,0) gives dx = dy =
                    // 9.5, a distance of about 13.4 and alpha 0. Pixel (10,10) and every interior
                    // pixel give alpha 1.
                    float dx = Mathf.Max(r - x - 0.5f, x + 0.5f - (n - r), 0);
                    float dy = Mathf.Max(r - y - 0.5f, y + 0.5f - (n - r), 0);
                    // The half-pixel ramp gives the curved edge about one pixel of antialiasing.
                    float a = Mathf.Clamp01(r - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
                    px[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            t.SetPixels32(px);
            // The call makes no mipmaps and drops the CPU copy, because the pixels are never read
            // back.
            t.Apply(false, true);
            // Borders of r pixels on every side keep the corners at a fixed size when Box
            // stretches the image as sliced.
            rounded = Sprite.Create(t, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(r, r, r, r));
            rounded.hideFlags = HideFlags.HideAndDontSave;
            return rounded;
        }

        // A white heart (one implicit curve) on a rounded brand-orange plate, transparent around it.
        static Sprite Icon()
        {
            if (icon) return icon;
            const int n = 96;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.name = "Marvel_Donate_Icon";
            t.hideFlags = HideFlags.HideAndDontSave;
            t.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Rounded-square plate.
                    int r = 22;
                    // The same corner-distance test as Rounded, with corner radius 22 on a
                    // 96-pixel square, sampled at whole pixel coordinates.
                    float dx = Mathf.Max(r - x, x - (n - 1 - r), 0);
                    float dy = Mathf.Max(r - y, y - (n - 1 - r), 0);
                    float plate = Mathf.Clamp01(r - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);

                    Color32 col = Brand;
                    col.a = (byte)(plate * 255);

                    // Heart: (x^2+y^2-1)^3 - x^2 y^3 <= 0.
                    float u = (x - 48) / 26f;
                    // Maps the pixel into heart space, centred at (48,44) with 26 pixels per unit.
                    // Texture rows grow upward, so the heart's point is at the bottom. The centre
                    // pixel gives f = -1 and is painted white.
                    float v = (y - 44) / 26f;
                    float f = Mathf.Pow(u * u + v * v - 1f, 3f) - u * u * v * v * v;
                    // The heart is painted only where the plate is visible, and it keeps the
                    // plate's alpha, so the plate's rounded corners also clip the heart.
                    if (plate > 0f && f <= 0f) col = new Color32(255, 255, 255, col.a);

                    px[y * n + x] = col;
                }
            t.SetPixels32(px);
            t.Apply(false, true);
            icon = Sprite.Create(t, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
            icon.hideFlags = HideFlags.HideAndDontSave;
            return icon;
        }

        static RectTransform Child(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // The false argument keeps the child's local layout instead of its world position.
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        static Image Box(RectTransform t, Color c)
        {
            Image img = t.gameObject.AddComponent<Image>();
            img.sprite = Rounded();
            // Sliced mode stretches the shared rounded sprite to any size while keeping its
            // corners. The colour tints the white pixels.
            img.type = Image.Type.Sliced;
            img.color = c;
            return img;
        }

        static TextMeshProUGUI Label(string name, Transform parent, float size, Color c, FontStyles style, TextAlignmentOptions align, TMP_FontAsset font)
        {
            var l = Child(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            if (font) l.font = font;
            l.fontSize = size;
            l.color = c;
            l.fontStyle = style;
            l.alignment = align;
            l.enableWordWrapping = true;
            // With overflow mode and no raycast target, labels never clip their text and never
            // take clicks from the buttons under them.
            l.overflowMode = TextOverflowModes.Overflow;
            l.raycastTarget = false;
            return l;
        }

        static Button MakeButton(string name, Transform parent, Color colour, string text, TMP_FontAsset font, Action click)
        {
            RectTransform go = Child(name, parent);
            Image img = Box(go, colour);
            var b = go.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            ColorBlock col = b.colors;
            // Tint multipliers applied over the image's own colour. The resting state is slightly
            // darker than the hover state.
            col.normalColor = new Color(0.92f, 0.92f, 0.92f);
            col.highlightedColor = Color.white;
            col.pressedColor = new Color(0.75f, 0.75f, 0.75f);
            col.selectedColor = col.highlightedColor;
            col.disabledColor = new Color(0.45f, 0.45f, 0.45f, 0.6f);
            col.fadeDuration = 0.08f;
            b.colors = col;
            b.onClick.AddListener(() => click());

            var layout = go.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(14, 14, 10, 10);
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            var le = go.gameObject.AddComponent<LayoutElement>();
            le.minHeight = 46;
            // Every button has the same small preferred width and equal flex, so the button row
            // splits its width evenly.
            le.preferredWidth = 10; // our own definite width, so a wrapping text child has a width too
            le.flexibleWidth = 1;

            TextMeshProUGUI l = Label("Label", go, 20, Color.white, FontStyles.Bold, TextAlignmentOptions.Center, font);
            l.text = text;

            return b;
        }

        // The game's current font; failing that, the default TMP font or any loaded one.
        static TMP_FontAsset Font()
        {
            TMP_FontAsset f = null;
            try
            {
                Type loc = DonatePlugin.Type("Localizer");
                MethodInfo get = loc != null ? loc.GetMethods(BindingFlags.Static | BindingFlags.Public)
                    .FirstOrDefault(x => x.Name == "GetCurrentFont") : null;
                if (get != null)
                {
                    ParameterInfo[] ps = get.GetParameters();
                    // A one-parameter overload receives a boxed 0. A mismatched call throws, and
                    // the catch below falls back to another font.
                    f = get.Invoke(null, ps.Length == 1 ? new object[] { 0 } : new object[0]) as TMP_FontAsset;
                }
            }
            catch { }
            // The fallback order is the game font, then the TextMeshPro default, then any loaded
            // font asset. The result may still be null, and Label and Fits both accept that.
            if (!f) f = TMP_Settings.defaultFontAsset
                ?? Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault();
            return f;
        }

        static bool Russian()
        {
            try
            {
                Type loc = DonatePlugin.Type("Localizer");
                FieldInfo f = loc != null ? loc.GetField("m_locale", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) : null;
                object v = f != null ? f.GetValue(null) : null;
                // Any locale value whose text contains "RU", in any case, selects Russian. A
                // missing field or any exception selects English.
                return (v != null ? v.ToString().ToUpperInvariant() : "").Contains("RU");
            }
            catch { return false; }
        }

        void Build(bool dontShowAgain)
        {
            TMP_FontAsset font = Font();
            // With no font at all, every glyph counts as present. HasCharacter may also search
            // fallback fonts and add glyphs to the atlas.
            Texts txt = Russian() && Texts.Ru.Fits(c => !font || font.HasCharacter(c, true, true)) ? Texts.Ru : Texts.En;

            panel = Child("Card", transform);
            panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
            panel.anchoredPosition = new Vector2(0, -40);
            // The 560 width is fixed. The 200 height is replaced by the ContentSizeFitter, which
            // sizes the card to its content.
            panel.sizeDelta = new Vector2(560, 200);
            Image bg = Box(panel, new Color(0.10f, 0.11f, 0.13f, 0.97f));
            // A one-pixel light line plus a soft dark shadow.
            var line = panel.gameObject.AddComponent<Outline>();
            line.effectColor = new Color(1, 1, 1, 0.14f);
            line.effectDistance = new Vector2(1.5f, -1.5f);
            var shadow = panel.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0, 0, 0, 0.5f);
            shadow.effectDistance = new Vector2(0, -6);
            var stack = panel.gameObject.AddComponent<VerticalLayoutGroup>();
            stack.padding = new RectOffset(26, 26, 22, 20);
            stack.spacing = 10;
            stack.childAlignment = TextAnchor.UpperCenter;
            stack.childControlWidth = stack.childControlHeight = true;
            stack.childForceExpandWidth = true;
            stack.childForceExpandHeight = false;
            panel.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Icon + title.
            RectTransform head = Child("Header", panel);
            var headLayout = head.gameObject.AddComponent<HorizontalLayoutGroup>();
            headLayout.spacing = 14;
            headLayout.childAlignment = TextAnchor.MiddleLeft;
            headLayout.childControlWidth = headLayout.childControlHeight = true;
            headLayout.childForceExpandWidth = false;
            headLayout.childForceExpandHeight = false;
            // The 34-unit right padding matches the close cross's width, so the title never runs
            // under it.
            headLayout.padding = new RectOffset(0, 34, 0, 0); // room for the close cross

            Component ic = Child("Icon", head);
            Image iconImage = ic.gameObject.AddComponent<Image>();
            iconImage.sprite = Icon();
            iconImage.preserveAspect = true;
            LayoutElement ile = ic.gameObject.AddComponent<LayoutElement>();
            ile.minWidth = ile.minHeight = ile.preferredHeight = ile.preferredWidth = 48;

            TextMeshProUGUI title = Label("Title", head, 26, Color.white, FontStyles.Bold, TextAlignmentOptions.Left, font);
            title.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
            title.text = txt.Title;

            TextMeshProUGUI desc = Label("Description", panel, 19, new Color(0.86f, 0.88f, 0.92f), FontStyles.Normal, TextAlignmentOptions.Left, font);
            desc.text = txt.Body;

            TextMeshProUGUI link = Label("Link", panel, 16, new Color(1f, 0.72f, 0.45f), FontStyles.Normal, TextAlignmentOptions.Left, font);
            link.text = (url ?? "").Trim();

            // "Don't show again" checkbox.
            RectTransform row = Child("DontShow", panel);
            var rowLayout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            rowLayout.spacing = 10;
            rowLayout.childAlignment = TextAnchor.MiddleLeft;
            rowLayout.childControlWidth = rowLayout.childControlHeight = true;
            rowLayout.childForceExpandWidth = false;
            rowLayout.childForceExpandHeight = false;

            RectTransform tg = Child("Box", row);
            Image box = Box(tg, new Color(0.22f, 0.24f, 0.28f));
            LayoutElement tle = tg.gameObject.AddComponent<LayoutElement>();
            tle.minWidth = tle.preferredWidth = tle.minHeight = tle.preferredHeight = 22;

            RectTransform tk = Child("Check", tg);
            tk.anchorMin = new Vector2(0.2f, 0.2f);
            tk.anchorMax = new Vector2(0.8f, 0.8f);
            tk.offsetMin = tk.offsetMax = Vector2.zero;
            Image check = Box(tk, Brand);

            toggle = row.gameObject.AddComponent<Toggle>();
            toggle.targetGraphic = box;
            toggle.graphic = check;
            // The toggle's graphic is the inner orange mark, which is shown while the toggle is
            // on. The saved setting gives the initial state.
            toggle.isOn = dontShowAgain;

            TextMeshProUGUI rowText = Label("Label", row, 16, new Color(0.74f, 0.77f, 0.82f), FontStyles.Normal, TextAlignmentOptions.Left, font);
            rowText.text = txt.DontShow;

            // Buttons.
            RectTransform buttons = Child("Buttons", panel);
            var bl = buttons.gameObject.AddComponent<HorizontalLayoutGroup>();
            bl.spacing = 12;
            bl.padding = new RectOffset(0, 0, 4, 0);
            bl.childControlWidth = bl.childControlHeight = true;
            bl.childForceExpandWidth = bl.childForceExpandHeight = true;

            Button donate = MakeButton("Donate", buttons, Brand, txt.Donate, font, OpenLink);
            MakeButton("Close", buttons, new Color(0.26f, 0.28f, 0.32f), txt.Close, font, Close);
            // The button is disabled unless the address is absolute https. OpenLink checks the
            // same rule again.
            donate.interactable = DonatePlugin.ValidUrl(url);

            // Top-right corner close cross: two plain lines, no system symbol or font glyph.
            RectTransform closeTf = Child("Close cross", panel); // outside the layout group
            // Ignoring the layout lets the cross sit on its own anchors in the top-right corner
            // while the vertical stack runs as normal.
            closeTf.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            closeTf.anchorMin = closeTf.anchorMax = closeTf.pivot = new Vector2(1, 1);
            closeTf.anchoredPosition = new Vector2(-10, -10);
            closeTf.sizeDelta = new Vector2(34, 34);
            // The image is fully transparent but still catches clicks across the whole 34-unit
            // square.
            Image closeBg = Box(closeTf, new Color(1, 1, 1, 0f));
            Button closeBtn = closeTf.gameObject.AddComponent<Button>();
            closeBtn.targetGraphic = closeBg;
            ColorBlock cc = closeBtn.colors;
            cc.normalColor = new Color(1, 1, 1, 0f);
            cc.highlightedColor = new Color(1, 1, 1, 0.14f);
            cc.pressedColor = new Color(1, 1, 1, 0.24f);
            cc.selectedColor = cc.normalColor;
            closeBtn.colors = cc;
            closeBtn.onClick.AddListener(Close);

            foreach (float angle in new[] { 45f, -45f })
            {
                RectTransform stroke = Child("Line", closeTf);
                stroke.sizeDelta = new Vector2(18, 2.5f);
                stroke.localRotation = Quaternion.Euler(0, 0, angle);
                Image li = stroke.gameObject.AddComponent<Image>();
                li.color = new Color(0.8f, 0.82f, 0.86f);
                li.raycastTarget = false;
            }

            // Forcing the rebuild sizes the card correctly in the very first frame it is drawn.
            LayoutRebuilder.ForceRebuildLayoutImmediate(panel);
        }

        void Update()
        {
            // Escape closes the card in every scene.
            if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
            // If the main menu went away, the card is no longer needed.
            if (Time.unscaledTime >= nextCheck)
            {
                nextCheck = Time.unscaledTime + 0.25f;
                // Rechecked four times a second, the same rate the plugin uses for its own menu
                // checks.
                if (DonatePlugin.Instance && !DonatePlugin.Instance.InMainMenu()) Close();
            }
        }

        void OpenLink()
        {
            if (!DonatePlugin.ValidUrl(url)) return;
            // The address is trimmed before opening, matching what ValidUrl accepted and what the
            // link label shows.
            Application.OpenURL(url.Trim());
            DonatePlugin.Log("DonationAlerts page opened by the player.");
            Close();
        }

        bool closing;

        internal void Close()
        {
            // Destroy takes effect only at the end of the frame, so this flag stops a second close
            // in the same frame, for example from Escape and a click together. It also stops
            // OpenLink and a button from calling Closed twice.
            if (closing) return;
            closing = true;

            // A missing toggle counts as unchecked.
            DonatePlugin.Closed(toggle && toggle.isOn);
            var es = EventSystem.current;
            // Deselects any card element first, so the event system is not left holding a
            // destroyed object.
            if (es && es.currentSelectedGameObject && es.currentSelectedGameObject.transform.IsChildOf(transform))
                es.SetSelectedGameObject(null);
            Destroy(gameObject);
        }
    }
}
