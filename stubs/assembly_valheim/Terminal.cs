// Stand-in of the game's text and menu front: Terminal (console commands over a text input), Chat and Console (its two terminals), Menu, TextInput (the "enter a text" box with TextReceiver), GameCamera (mouse capture) and PlayerController (whether the player takes input), written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool m_terminalInitialized;

    protected TMP_InputField m_input;
    protected readonly List<string> m_chatBuffer = new List<string>();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public ConsoleEventArgs(string line, Terminal context) { FullLine = line; Args = line.Split(' '); Context = context; }
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        private readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command.ToLower();
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    protected virtual void Awake()
    {
        m_input = GetComponentInChildren<TMP_InputField>(true);
        InitTerminal();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Shows the commands", args => { foreach (var c in commands.Values) args.Context.AddString(c.Command + " - " + c.Description); });
    }

    public void AddString(string text) => m_chatBuffer.Add(text);
    public List<string> GetBuffer() => m_chatBuffer;

    /// <summary>Runs a typed line as a command.</summary>
    public void TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text, this);
        // Commands marked IsCheat run here like any other command, whereas the game's Terminal
        // refuses them while cheats are off.
        if (args.Args.Length > 0 && commands.TryGetValue(args.Args[0].ToLower(), out var cmd)) cmd.RunAction(args);
    }
}

public class Chat : Terminal
{
    public static Chat instance;
    protected override void Awake() { instance = this; base.Awake(); }
    public bool HasFocus() => m_input != null && m_input.isFocused;
}

public class Console : Terminal
{
    public static Console instance;
    protected override void Awake() { instance = this; base.Awake(); }
    public static bool IsVisible() => instance != null && instance.gameObject.activeInHierarchy && instance.m_input != null && instance.m_input.gameObject.activeInHierarchy;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root;
    private void Awake() { instance = this; }
    public static bool IsVisible() => instance != null && instance.m_root != null && instance.m_root.activeInHierarchy;
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    public TMP_Text m_topic;
    public TMP_InputField m_inputField;
    private TextReceiver m_queuedSign;
    private bool m_visible;

    private void Awake() { instance = this; if (m_panel != null) m_panel.SetActive(false); }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_visible = true;
        if (m_panel != null) m_panel.SetActive(true);
        if (m_topic != null) m_topic.text = topic;
        if (m_inputField != null) { m_inputField.characterLimit = charLimit; m_inputField.text = sign.GetText(); m_inputField.ActivateInputField(); }
    }

    /// <summary>Enter hands the text to the receiver, Escape drops it.</summary>
    private void Update()
    {
        if (!m_visible) return;
        if (Input.GetKeyDown(KeyCode.Escape)) Hide();
        else if (Input.GetKeyDown(KeyCode.Return)) { var s = m_queuedSign; var t = m_inputField != null ? m_inputField.text : ""; Hide(); s?.SetText(t); }
    }

    public void Hide()
    {
        m_visible = false;
        m_queuedSign = null;
        if (m_panel != null) m_panel.SetActive(false);
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public bool m_mouseCapture;
    private void Awake() { instance = this; }
    private void LateUpdate() { UpdateMouseCapture(); }

    /// <summary>The mouse is captured while no menu is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        // The stub only records the flag; the game's GameCamera also locks and hides the cursor
        // from it.
        m_mouseCapture = !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen() && !TextInput.IsVisible() && !Console.IsVisible();
    }
}

public class PlayerController : MonoBehaviour
{
    private bool TakeInput(bool look = false) =>
        !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen() && !TextInput.IsVisible() && !Console.IsVisible()
        && (Chat.instance == null || !Chat.instance.HasFocus()) && !Hud.InRadial();
}
