// Stand-in for Unity UI, EventSystems and TextMeshPro: the components and fields the donation card
// sets, kept as values. Buttons invoke their listeners; no layout maths, nothing drawn.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// Holds the card's UI, event-system and TextMeshPro settings as plain values that tests read
    /// back.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay = 0 }
    public enum TextAnchor { UpperCenter = 1, MiddleLeft = 3, MiddleCenter = 4 }

    public sealed class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public sealed class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();

        // The most recently enabled event system is the current one.
        public static EventSystem current
        {
            get { for (int i = systems.Count - 1; i >= 0; i--) if (systems[i]) return systems[i]; return null; }
        }

        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }

        void OnEnable() { systems.Add(this); }
        void OnDisable() { systems.Remove(this); }
    }

    public sealed class StandaloneInputModule : UIBehaviour { }
}

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1 }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public sealed class GraphicRaycaster : EventSystems.UIBehaviour { }

    public abstract class Graphic : EventSystems.UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public sealed class Image : Graphic
    {
        public enum Type { Simple = 0, Sliced = 1 }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float fadeDuration { get; set; }
    }

    public class Selectable : EventSystems.UIBehaviour
    {
        public Graphic targetGraphic { get; set; }
        /// <summary>
        /// A new Selectable here starts with an all-zero ColorBlock (transparent colours, no fade),
        /// unlike Unity, which starts it with ColorBlock.defaultColorBlock.
        /// </summary>
        public ColorBlock colors { get; set; }
        public bool interactable { get; set; } = true;
    }

    public sealed class Button : Selectable
    {
        public sealed class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public sealed class Toggle : Selectable
    {
        public Graphic graphic { get; set; }
        public bool isOn { get; set; }
    }

    public abstract class LayoutGroup : EventSystems.UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; }
        public bool childForceExpandHeight { get; set; }
    }

    public sealed class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public sealed class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public sealed class LayoutElement : EventSystems.UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; }
        public float minHeight { get; set; }
        public float preferredWidth { get; set; }
        public float preferredHeight { get; set; }
        public float flexibleWidth { get; set; }
    }

    public sealed class ContentSizeFitter : EventSystems.UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, PreferredSize = 2 }

        public FitMode verticalFit { get; set; }
    }

    public class Shadow : EventSystems.UIBehaviour
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; }
    }

    public sealed class Outline : Shadow { }

    public static class LayoutRebuilder
    {
        // No layout maths in the stand-in.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum FontStyles { Normal = 0, Bold = 1 }
    public enum TextAlignmentOptions { Left = 513, Center = 514 }
    public enum TextOverflowModes { Overflow = 0 }

    // Stand-in only: a font is made from the set of characters it can draw.
    public sealed class TMP_FontAsset : Object
    {
        readonly HashSet<char> characters;

        public TMP_FontAsset(string characterSet) { characters = new HashSet<char>(characterSet); }

        /// <summary>
        /// Only the stored set is searched: searchFallbacks and tryAddCharacter are ignored here,
        /// unlike TextMeshPro, which can look through fallback fonts and add missing glyphs to a
        /// dynamic font.
        /// </summary>
        public bool HasCharacter(char c, bool searchFallbacks = false, bool tryAddCharacter = false) { return characters.Contains(c); }
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public sealed class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text { get; set; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; }
        public TextOverflowModes overflowMode { get; set; }
    }
}
