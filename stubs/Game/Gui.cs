// Stand-in for the game's interface (not the game's code): the minimap's markers and player pins, the
// unified popup stack with real buttons and an input field, the console that runs registered commands,
// the message HUD and the camera's mouse capture. The pause menu, text prompt and inventory window are
// not part of the stand-in world and are never open.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Player }

    public class PinNameData
    {
        public TMP_Text PinNameText { get; set; }
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    public static Minimap instance;
    public RectTransform m_smallMarker, m_largeMarker;
    private readonly List<PinData> m_pins = new List<PinData>();
    private readonly List<PinData> m_playerPins = new List<PinData>();
    private readonly List<ZNet.PlayerInfo> m_tempPlayerInfo = new List<ZNet.PlayerInfo>();
    private bool m_pinUpdateRequired;

    private void Awake()
    {
        instance = this;
        m_smallMarker = Marker("SmallMarker");
        m_largeMarker = Marker("LargeMarker");
    }

    private RectTransform Marker(string name)
    {
        GameObject marker = new GameObject(name, typeof(RectTransform));
        marker.transform.SetParent(transform, false);
        new GameObject("Icon", typeof(RectTransform), typeof(Image)).transform.SetParent(marker.transform, false);
        return (RectTransform)marker.transform;
    }

    private void Start() => m_pinUpdateRequired = true;

    private void Update()
    {
        UpdatePlayerPins();
        if (!m_pinUpdateRequired) return;
        m_pinUpdateRequired = false;
        UpdatePins();
    }

    /// <summary>One pin per other public player, reused by index; a change asks for UpdatePins.</summary>
    private void UpdatePlayerPins()
    {
        m_tempPlayerInfo.Clear();
        ZNet.instance?.GetOtherPublicPlayers(m_tempPlayerInfo);
        while (m_playerPins.Count > m_tempPlayerInfo.Count)
        {
            PinData pin = m_playerPins[m_playerPins.Count - 1];
            m_playerPins.Remove(pin);
            m_pins.Remove(pin);
            Destroy(pin.m_iconElement.gameObject);
            m_pinUpdateRequired = true;
        }
        while (m_playerPins.Count < m_tempPlayerInfo.Count)
        {
            GameObject icon = new GameObject("PlayerPin", typeof(RectTransform), typeof(Image));
            icon.transform.SetParent(transform, false);
            TMP_Text label = new GameObject("Name", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            label.transform.SetParent(icon.transform, false);
            PinData pin = new PinData { m_type = PinType.Player, m_iconElement = icon.GetComponent<Image>(), m_NamePinData = new PinNameData { PinNameText = label } };
            m_playerPins.Add(pin);
            m_pins.Add(pin);
        }
        for (int i = 0; i < m_playerPins.Count; i++)
        {
            PinData pin = m_playerPins[i];
            pin.m_pos = m_tempPlayerInfo[i].m_position;
            if (pin.m_name == m_tempPlayerInfo[i].m_name) continue;
            pin.m_name = pin.m_NamePinData.PinNameText.text = m_tempPlayerInfo[i].m_name;
            m_pinUpdateRequired = true;
        }
    }

    /// <summary>
    /// Each icon is placed at the world x and z as they are. The game's minimap maps them onto the
    /// map's size and zoom.
    /// </summary>
    private void UpdatePins()
    {
        foreach (PinData pin in m_pins)
            ((RectTransform)pin.m_iconElement.transform).anchoredPosition = new Vector2(pin.m_pos.x, pin.m_pos.z);
    }

    public List<PinData> GetPlayerPins() => m_playerPins;
    /// <summary>
    /// This is always false in this stub. In the game it is true while the large map is open.
    /// </summary>
    public static bool IsOpen() => false;
    /// <summary>
    /// This is always false in this stub. In the game it is true while a pin's name is being typed.
    /// </summary>
    public static bool InTextInput() => false;
}

public delegate void PopupButtonCallback();

public abstract class PopupBase
{
    public readonly string header, text;
    protected PopupBase(string header, string text) { this.header = header; this.text = text; }
}

public class YesNoPopup : PopupBase
{
    public readonly PopupButtonCallback yesCallback, noCallback;
    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback) : base(header, text)
    {
        this.yesCallback = yesCallback;
        this.noCallback = noCallback;
    }
}

public class WarningPopup : PopupBase
{
    public readonly PopupButtonCallback okCallback;
    public WarningPopup(string header, string text, PopupButtonCallback okCallback) : base(header, text) => this.okCallback = okCallback;
}

public class TextEntryPopup : PopupBase
{
    public readonly string defaultText;
    public readonly PopupButtonCallback cancelCallback;
    public readonly Func<string, bool> validator;
    public readonly Action<string> okCallback;

    public TextEntryPopup(string header, string text, string defaultText, PopupButtonCallback cancelCallback,
        Func<string, bool> validator, Action<string> okCallback) : base(header, text)
    {
        this.defaultText = defaultText;
        this.cancelCallback = cancelCallback;
        this.validator = validator;
        this.okCallback = okCallback;
    }
}

/// <summary>A stack of popups; the topmost is shown. OK is enabled only while the entry passes its validator.</summary>
public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup instance;
    private readonly Stack<PopupBase> popupStack = new Stack<PopupBase>();
    private GameObject popupUIParent;
    private TMP_Text headerText, bodyText, buttonLeftText, buttonCenterText, buttonRightText;
    private Button buttonLeft, buttonCenter, buttonRight;
    private TMP_InputField inputField;

    private void Awake()
    {
        instance = this;
        popupUIParent = new GameObject("Popup", typeof(RectTransform));
        popupUIParent.transform.SetParent(transform, false);
        headerText = Part<TextMeshProUGUI>("Header", popupUIParent);
        bodyText = Part<TextMeshProUGUI>("Body", popupUIParent);
        inputField = Part<TMP_InputField>("Input", popupUIParent);
        buttonLeft = Part<Button>("ButtonLeft", popupUIParent);
        buttonCenter = Part<Button>("ButtonCenter", popupUIParent);
        buttonRight = Part<Button>("ButtonRight", popupUIParent);
        buttonLeftText = Part<TextMeshProUGUI>("Text", buttonLeft.gameObject);
        buttonCenterText = Part<TextMeshProUGUI>("Text", buttonCenter.gameObject);
        buttonRightText = Part<TextMeshProUGUI>("Text", buttonRight.gameObject);
        popupUIParent.SetActive(false);
    }

    private static T Part<T>(string name, GameObject parent) where T : Component
    {
        GameObject part = new GameObject(name, typeof(RectTransform), typeof(T));
        part.transform.SetParent(parent.transform, false);
        return part.GetComponent<T>();
    }

    private void Update()
    {
        if (IsVisible() && popupStack.Peek() is TextEntryPopup entry)
            buttonCenter.interactable = entry.validator(inputField.text);
    }

    public static bool IsAvailable() => instance != null;
    public static bool IsVisible() => IsAvailable() && instance.popupUIParent.activeSelf;

    public static void Push(PopupBase popup)
    {
        instance.popupStack.Push(popup);
        instance.ShowTopmost();
    }

    public static void Pop()
    {
        if (!IsAvailable() || instance.popupStack.Count == 0) return;
        instance.popupStack.Pop();
        if (instance.popupStack.Count == 0) instance.Hide();
        else instance.ShowTopmost();
    }

    private void ShowTopmost()
    {
        ResetUI();
        PopupBase popup = popupStack.Peek();
        headerText.text = popup.header;
        bodyText.text = popup.text;
        popupUIParent.SetActive(true);
        if (popup is YesNoPopup yesNo) ShowYesNo(yesNo);
        else if (popup is TextEntryPopup entry) ShowTextEntry(entry);
        else if (popup is WarningPopup warning) ShowWarning(warning);
        Update();
    }

    private void ResetUI()
    {
        foreach (Button button in new[] { buttonLeft, buttonCenter, buttonRight })
        {
            button.gameObject.SetActive(false);
            button.interactable = true;
            button.onClick.RemoveAllListeners();
        }
        inputField.gameObject.SetActive(false);
    }

    private static void Show(Button button, TMP_Text label, string text, PopupButtonCallback callback)
    {
        label.text = text;
        button.onClick.AddListener(() => callback());
        button.gameObject.SetActive(true);
    }

    private void ShowYesNo(YesNoPopup popup)
    {
        Show(buttonRight, buttonRightText, "Да", popup.yesCallback);
        Show(buttonLeft, buttonLeftText, "Нет", popup.noCallback);
    }

    private void ShowWarning(WarningPopup popup) => Show(buttonCenter, buttonCenterText, "OK", popup.okCallback);

    private void ShowTextEntry(TextEntryPopup popup)
    {
        inputField.text = popup.defaultText;
        inputField.gameObject.SetActive(true);
        Show(buttonCenter, buttonCenterText, "OK", () => popup.okCallback(inputField.text));
        Show(buttonLeft, buttonLeftText, "Отмена", popup.cancelCallback);
    }

    private void Hide() => popupUIParent.SetActive(false);
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        private readonly ConsoleEvent m_action;

        /// <summary>Registers the command under its name, replacing one of the same name.</summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public TMP_InputField m_input;
    public readonly List<string> m_chatBuffer = new List<string>();

    public bool HasFocus() => m_input != null && m_input.isFocused;

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine("[" + GetType().Name + "] " + text);
    }

    /// <summary>Runs a typed line: the first word names the command, the rest are its arguments.</summary>
    public void TryRunCommand(string text)
    {
        string[] args = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
            command.RunAction(new ConsoleEventArgs { Args = args, Context = this });
        else AddString("Unknown command: " + args[0]);
    }
}

public class Console : Terminal
{
    public static Console instance;
    private void Awake() => instance = this;
    /// <summary>The host types lines straight in; the console window itself is never shown.</summary>
    public static bool IsVisible() => false;
}

public class Chat : Terminal
{
    public static Chat instance;
}

public class Menu : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public class TextInput : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public static bool IsVisible() => false;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }

    public static MessageHud instance;
    public string m_lastMessage;

    private void Awake() => instance = this;

    /// <summary>
    /// The text is written to standard output and kept in m_lastMessage. Nothing is shown on screen
    /// as the game's HUD would show it.
    /// </summary>
    public void ShowMessage(MessageType type, string text)
    {
        m_lastMessage = text;
        System.Console.WriteLine("[" + type + "] " + text);
    }
}

public class GameCamera : MonoBehaviour
{
    private void Update() => UpdateMouseCapture();

    /// <summary>The camera takes the cursor unless a popup wants it.</summary>
    private void UpdateMouseCapture()
    {
        bool free = UnifiedPopup.IsVisible() || Console.IsVisible() || Menu.IsVisible() || Minimap.IsOpen();
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}
