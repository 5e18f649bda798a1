// Stand-in for Unity UI, its event system and TextMeshPro (not those packages): the components keep
// their state; nothing is drawn. A host clicks a Button by invoking its onClick.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public sealed class CanvasRenderer
    {
        public float alpha = 1f;
        public void SetAlpha(float value) => alpha = value;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> m_listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_listeners.Add(call);
        public void RemoveAllListeners() => m_listeners.Clear();

        public void Invoke()
        {
            foreach (UnityAction listener in m_listeners.ToArray()) listener();
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        private CanvasRenderer m_canvasRenderer;
        public Color color { get; set; } = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
        /// <summary>
        /// Made on first use as a plain object, where Unity's Graphic reads the CanvasRenderer
        /// component on its GameObject.
        /// </summary>
        public CanvasRenderer canvasRenderer => m_canvasRenderer ?? (m_canvasRenderer = new CanvasRenderer());
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public Sprite overrideSprite;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class InputField : Selectable
    {
        public bool isFocused;
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        /// <summary>
        /// A plain field that nothing here sets, so it stays null until assigned; Unity sets it to
        /// the active EventSystem.
        /// </summary>
        public static EventSystem current;
        public GameObject currentSelectedGameObject;
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { Left, Center }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : Object { }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public TextAlignmentOptions alignment;
        public Vector4 margin;
        public bool richText = true;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode;
        public float fontSize = 36f, fontSizeMin, fontSizeMax;
        public bool enableAutoSizing;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public string text = "";
        public bool isFocused;
    }
}
