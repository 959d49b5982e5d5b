// Stand-in for the game's console and chat: Terminal with its command table shared by every terminal, Console and Chat.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    private static bool m_terminalInitialized;
    /// What this terminal has printed, oldest first.
    public readonly List<string> m_chatBuffer = new List<string>();

    public class ConsoleEventArgs
    {
        public Terminal Context;
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Description = description;
            m_action = action;
            commands[command] = this;
        }

        public string Description { get; }
        public void RunAction(ConsoleEventArgs args) { m_action(args); }
    }

    protected virtual void Awake() { InitTerminal(); }

    /// Registers the game's own commands, once for all terminals.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "help - list the commands", args =>
        {
            foreach (var command in commands.Values) args.Context.AddString(command.Description);
        });
    }

    public void AddString(string text) { m_chatBuffer.Add(text); }

    /// Runs a typed line; its first word names the command.
    public void TryRunCommand(string text)
    {
        var args = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        // Only the first word is used, and the handler's arguments carry just the terminal,
        // whereas the game's ConsoleEventArgs also gives the split words and the full line.
        if (commands.TryGetValue(args[0], out var command)) command.RunAction(new ConsoleEventArgs { Context = this });
        else AddString("Unknown command: " + args[0]);
    }
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    public static bool IsVisible() { return instance != null && instance.m_visible; }
    protected override void Awake() { instance = this; base.Awake(); }
}

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_focused;

    public bool HasFocus() { return m_focused; }
    protected override void Awake() { instance = this; base.Awake(); }
}
