using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

// The plug-in, the connection and the worlds are static, as in the game: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A fresh stand-in world with the plug-in loaded as the game loads it, and the server stand-in
/// in-process on a free loopback port. What both print is kept for the test to read.
/// </summary>
public sealed class World : IDisposable
{
    private static readonly StringWriter printed = new StringWriter();
    private static readonly TextWriter output = TextWriter.Synchronized(printed);

    static World()
    {
        Console.SetOut(output);
        Game.Load(typeof(ValheimRandomizer).Assembly);
    }

    public ApServer Server;

    public World(Action<JObject> editMultiworld = null)
    {
        lock (output) printed.GetStringBuilder().Clear();
        Game.NewWorld();
        Server = StartServer(editMultiworld);
    }

    public string Output { get { lock (output) return printed.ToString(); } }

    public static ApServer StartServer(Action<JObject> editMultiworld = null)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "multiworld.json");
        if (editMultiworld != null)
        {
            var multiworld = JObject.Parse(File.ReadAllText(path));
            editMultiworld(multiworld);
            path = Path.GetTempFileName();
            File.WriteAllText(path, multiworld.ToString());
        }
        var server = new ApServer(path, 0);
        // The server reads its file once, so an edited copy is no longer needed.
        if (editMultiworld != null) File.Delete(path);
        server.Start();
        return server;
    }

    public void Run(string line) => Game.Run(line);

    public void Connect(string password = "mead") =>
        Run("ap connect 127.0.0.1:" + Server.Port + " Viking " + password);

    public void Frames(int count)
    {
        for (var i = 0; i < count; i++)
        {
            Game.Frame();
            Thread.Sleep(20);
        }
    }

    /// <summary>Runs frames until the output holds the text, for ten seconds at the most.</summary>
    public void FramesUntil(string text)
    {
        var clock = Stopwatch.StartNew();
        while (!Output.Contains(text))
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "No '" + text + "' in:\n" + Output);
            Frames(1);
        }
    }

    public void Dispose()
    {
        Game.Quit();
        Server.Stop();
    }
}
