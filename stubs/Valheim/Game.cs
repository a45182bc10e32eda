// The stand-in game, in place of Valheim running BepInEx, which can't be had here. It does the
// game's part and no more: loads the plug-in DLL as BepInEx would and calls its Awake, makes a world
// with a local player and a HUD, runs Update about every 20 ms and, between frames, runs the lines
// read from standard input: the plug-in's console commands, and give, key, wait, status and quit.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;

public static class Game
{
    private static readonly List<BaseUnityPlugin> plugins = new List<BaseUnityPlugin>();
    private static readonly Terminal console = new Terminal();
    private static DateTime waitUntil;

    public static void Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.WriteLine("usage: Valheim <path to the plug-in DLL>");
            return;
        }
        Load(Assembly.LoadFrom(Path.GetFullPath(args[0])));
        NewWorld();
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        while (true)
        {
            Frame();
            if (DateTime.UtcNow >= waitUntil)
            {
                if (lines.TryTake(out var line))
                {
                    if (!Run(line)) break;
                }
                else if (lines.IsCompleted) break;
            }
            Thread.Sleep(20);
        }
        Quit();
    }

    /// <summary>Creates each plug-in of the assembly and calls its Awake, as BepInEx does.</summary>
    public static void Load(Assembly assembly)
    {
        foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract))
        {
            var plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
            plugins.Add(plugin);
            Call(plugin, "Awake");
        }
    }

    public static void NewWorld()
    {
        ZoneSystem.instance = new ZoneSystem();
        MessageHud.instance = new MessageHud();
        Player.s_players.Clear();
        Player.m_localPlayer = new Player();
        Player.s_players.Add(Player.m_localPlayer);
    }

    public static void Frame() => plugins.ForEach(plugin => Call(plugin, "Update"));

    public static void Quit() => plugins.ForEach(plugin => Call(plugin, "OnDestroy"));

    /// <summary>Runs one line of input; false when it says quit.</summary>
    public static bool Run(string line)
    {
        var args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (args.FirstOrDefault())
            {
                case null:
                    break;
                case "quit":
                    return false;
                case "give" when args.Length == 3:
                    Player.m_localPlayer.GetInventory().AddItem(args[1], int.Parse(args[2], CultureInfo.InvariantCulture));
                    break;
                case "key" when args.Length == 2:
                    ZoneSystem.instance.SetGlobalKey(args[1]);
                    break;
                case "wait" when args.Length == 2:
                    waitUntil = DateTime.UtcNow.AddSeconds(double.Parse(args[1], CultureInfo.InvariantCulture));
                    break;
                case "status":
                    var inventory = Player.m_localPlayer.GetInventory().items;
                    console.AddString("inventory: " + string.Join(", ", inventory.Select(item => item.Key + " x" + item.Value)));
                    console.AddString("global keys: " + string.Join(", ", ZoneSystem.instance.globalKeys));
                    console.AddString("known recipes: " + string.Join(", ", Player.m_localPlayer.m_knownRecipes));
                    break;
                default:
                    if (Terminal.commands.TryGetValue(args[0], out var command))
                        command.action(new Terminal.ConsoleEventArgs(args, console));
                    else
                        console.AddString("unknown command: " + line + " (give <item> <amount>, key <globalkey>, wait <seconds>, status, quit)");
                    break;
            }
        }
        catch (Exception ex)
        {
            console.AddString("error: " + (ex.InnerException ?? ex).Message);
        }
        return true;
    }

    private static void Call(object target, string method) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?.Invoke(target, null);
}
