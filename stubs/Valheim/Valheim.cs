// Stand-in for the Valheim game classes, which can't be had here: only the members the mod calls.
// Global keys are a set of strings; the inventory counts items by name; the HUD and the console
// print to standard output.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZoneSystem
{
    public static ZoneSystem instance;
    internal readonly SortedSet<string> globalKeys = new SortedSet<string>(StringComparer.Ordinal);

    public List<string> GetGlobalKeys() => globalKeys.ToList();
    public bool GetGlobalKey(string name) => globalKeys.Contains(name);
    public void SetGlobalKey(string name) => globalKeys.Add(name);
    public void RemoveGlobalKey(string name) => globalKeys.Remove(name);
}

public class Player
{
    public static Player m_localPlayer;
    internal static readonly List<Player> s_players = new List<Player>();
    private readonly Inventory m_inventory = new Inventory();
    public readonly SortedSet<string> m_knownRecipes = new SortedSet<string>(StringComparer.Ordinal);

    public static List<Player> GetAllPlayers() => s_players;
    public Inventory GetInventory() => m_inventory;
}

public class Inventory
{
    internal readonly SortedDictionary<string, int> items = new SortedDictionary<string, int>(StringComparer.Ordinal);

    public int CountItems(string name) => items.TryGetValue(name, out var count) ? count : 0;
    public void AddItem(string name, int stack) => items[name] = CountItems(name) + stack;
}

public class MessageHud
{
    public static MessageHud instance;

    public enum MessageType { Center }

    /// <summary>
    /// Here amount, icon, showIcon and playSound are all ignored, while the game's own HUD uses
    /// them when it shows the message.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount, Sprite icon, bool showIcon, bool playSound) =>
        Console.WriteLine("[HUD " + type + "] " + text);
}

public class Terminal
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public void AddString(string text) => Console.WriteLine(text);

    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string[] args, Terminal context) { Args = args; Context = context; }
        public string[] Args { get; }
        public Terminal Context { get; }
    }

    public class ConsoleCommand
    {
        public readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            this.action = action;
            commands[command] = this;
        }
    }
}
