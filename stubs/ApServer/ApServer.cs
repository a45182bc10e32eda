// Stand-in for an Archipelago multiworld server, which can't be had here. It serves the one slot of
// a JSON multiworld file (see multiworld.json) over a websocket on 127.0.0.1, speaking the part of
// the Archipelago protocol that the mod's client uses, and keeps the slot's checked locations and
// received items while it runs. Every answer is worked out from the file and from what came in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public sealed class ApServer
{
    private readonly JObject world;
    private readonly string game;
    private readonly Dictionary<string, long> locationIds;
    private readonly Dictionary<long, string> locationNames;
    private readonly Dictionary<string, long> itemIds;
    private readonly TcpListener listener;
    private readonly object gate = new object();
    private readonly List<WebSocket> sockets = new List<WebSocket>();
    private readonly List<WebSocket> loggedIn = new List<WebSocket>();
    private readonly HashSet<long> checkedIds = new HashSet<long>();
    private readonly JArray received = new JArray();
    private readonly Dictionary<string, JToken> storage = new Dictionary<string, JToken>();

    public ApServer(string multiworldPath, int port)
    {
        world = JObject.Parse(File.ReadAllText(multiworldPath));
        game = (string)world["game"];
        locationIds = world["location_name_to_id"].ToObject<Dictionary<string, long>>();
        locationNames = locationIds.ToDictionary(pair => pair.Value, pair => pair.Key);
        itemIds = world["item_name_to_id"].ToObject<Dictionary<string, long>>();
        // Starting items come from no location (-2) and no player (0), as in Archipelago.
        foreach (var name in world["starting_items"]) received.Add(Item((string)name, -2, 0));
        listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public static void Main(string[] args)
    {
        var server = new ApServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 38281);
        server.Start();
        Console.WriteLine("Archipelago server stand-in: slot " + server.world["name"] + " (" + server.game +
            ") on ws://127.0.0.1:" + server.Port + "/. Type 'send <item name>' to hand the slot an item.");
        for (string line; (line = Console.ReadLine()) != null;)
            if (line.StartsWith("send ", StringComparison.Ordinal)) server.Give(line.Substring(5).Trim());
        // Without standard input it serves until it is stopped.
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        listener.Start();
        Task.Run(() =>
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    Task.Run(() => Serve(client));
                }
            }
            catch (Exception) { } // Stop ends the accept loop.
        });
    }

    /// <summary>Stops listening and closes every connection, as a server that shuts down does.</summary>
    public void Stop()
    {
        listener.Stop();
        lock (gate)
            foreach (var socket in sockets)
                try
                {
                    socket.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "server stopped",
                        CancellationToken.None).Wait(1000);
                }
                catch (Exception) { } // A socket that is already gone needs no close.
    }

    /// <summary>Another world found this slot's item.</summary>
    public void Give(string itemName)
    {
        lock (gate)
        {
            if (!itemIds.ContainsKey(itemName))
            {
                Console.WriteLine("unknown item: " + itemName);
                return;
            }
            var before = received.Count;
            received.Add(Item(itemName, -1, 0));
            Console.WriteLine("sent: " + itemName);
            Push(before);
        }
    }

    private void Serve(TcpClient client)
    {
        WebSocket socket = null;
        try
        {
            socket = Upgrade(client.GetStream());
            lock (gate) sockets.Add(socket);
            Send(socket, new JObject
            {
                ["cmd"] = "RoomInfo",
                ["version"] = new JObject { ["major"] = 0, ["minor"] = 6, ["build"] = 0, ["class"] = "Version" },
                ["tags"] = new JArray(), ["password"] = !string.IsNullOrEmpty((string)world["password"]),
                ["games"] = new JArray(game), ["seed_name"] = (string)world["seed_name"]
            });
            for (JArray packets; (packets = Receive(socket)) != null;)
                foreach (var packet in packets.OfType<JObject>())
                    lock (gate) Handle(socket, packet);
            socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
        }
        catch (Exception) { } // A client that drops its connection ends here.
        finally
        {
            lock (gate)
            {
                sockets.Remove(socket);
                loggedIn.Remove(socket);
            }
            client.Dispose();
        }
    }

    private void Handle(WebSocket socket, JObject packet)
    {
        switch ((string)packet["cmd"])
        {
            case "GetDataPackage":
                // Unlike an Archipelago server, this ignores the games list in the request and
                // always sends only this slot's game.
                Send(socket, new JObject
                {
                    ["cmd"] = "DataPackage",
                    ["data"] = new JObject
                    {
                        ["games"] = new JObject
                        {
                            [game] = new JObject
                            {
                                ["item_name_to_id"] = world["item_name_to_id"],
                                ["location_name_to_id"] = world["location_name_to_id"]
                            }
                        }
                    }
                });
                break;
            case "Connect":
                Connect(socket, packet);
                break;
            // Unlike an Archipelago server, this sends no RoomUpdate with the newly checked
            // locations. The only answer is the pushed items.
            case "LocationChecks":
                var before = received.Count;
                foreach (var id in packet["locations"].Select(id => (long)id))
                {
                    // Only this slot's locations count, each once.
                    if (!locationNames.TryGetValue(id, out var name) || world["placements"][name] == null ||
                        !checkedIds.Add(id)) continue;
                    var itemName = (string)world["placements"][name];
                    Console.WriteLine("checked: " + name + " -> " + itemName);
                    received.Add(Item(itemName, id, (int)world["slot"]));
                }
                Push(before);
                break;
            case "StatusUpdate":
                if ((int)packet["status"] == 30) Console.WriteLine("goal reached");
                break;
            // Only "replace" operations are applied and all others are skipped. No SetReply is
            // sent even when want_reply is true, unlike Archipelago, which applies every operation
            // and replies on request.
            case "Set":
                var key = (string)packet["key"];
                var value = storage.TryGetValue(key, out var stored) ? stored : packet["default"];
                foreach (var operation in packet["operations"])
                    if ((string)operation["operation"] == "replace") value = operation["value"];
                storage[key] = value;
                Console.WriteLine("stored: " + key + " = " + value?.ToString(Formatting.None));
                break;
        }
    }

    private void Connect(WebSocket socket, JObject packet)
    {
        var errors = new JArray();
        if ((string)packet["name"] != (string)world["name"]) errors.Add("InvalidSlot");
        if ((string)packet["game"] != game) errors.Add("InvalidGame");
        var password = (string)world["password"];
        if (!string.IsNullOrEmpty(password) && (string)packet["password"] != password) errors.Add("InvalidPassword");
        if (errors.Count > 0)
        {
            Console.WriteLine("refused " + packet["name"] + ": " + string.Join(", ", errors));
            Send(socket, new JObject { ["cmd"] = "ConnectionRefused", ["errors"] = errors });
            return;
        }
        var slotLocations = ((JObject)world["placements"]).Properties().Select(p => locationIds[p.Name]).ToList();
        Send(socket, new JObject
        {
            ["cmd"] = "Connected", ["team"] = world["team"], ["slot"] = world["slot"],
            ["players"] = new JArray(new JObject
            {
                ["team"] = world["team"], ["slot"] = world["slot"], ["alias"] = world["name"], ["name"] = world["name"]
            }),
            ["missing_locations"] = new JArray(slotLocations.Where(id => !checkedIds.Contains(id))),
            ["checked_locations"] = new JArray(slotLocations.Where(checkedIds.Contains)),
            ["slot_data"] = (bool?)packet["slot_data"] == false ? new JObject() : world["slot_data"],
            ["slot_info"] = new JObject()
        });
        loggedIn.Add(socket);
        Console.WriteLine("login: " + world["name"] + " (team " + world["team"] + ", slot " + world["slot"] + ")");
        // All received items are sent right after Connected, whatever items_handling the client
        // asked for. An Archipelago server sends items only when those flags request them.
        Send(socket, new JObject { ["cmd"] = "ReceivedItems", ["index"] = 0, ["items"] = received });
    }

    /// <summary>Hands every logged-in client of the slot the items from index `from` on.</summary>
    private void Push(int from)
    {
        if (received.Count <= from) return;
        var items = new JArray(received.Skip(from));
        foreach (var socket in loggedIn)
            try { Send(socket, new JObject { ["cmd"] = "ReceivedItems", ["index"] = from, ["items"] = items }); }
            catch (Exception) { } // A client that dropped is removed when its own loop ends.
    }

    private JObject Item(string name, long location, int player) => new JObject
    {
        ["item"] = itemIds[name], ["location"] = location, ["player"] = player, ["flags"] = 0
    };

    private static WebSocket Upgrade(NetworkStream stream)
    {
        var request = new StringBuilder();
        while (!request.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            var next = stream.ReadByte();
            if (next < 0) throw new IOException("The client left during the handshake.");
            request.Append((char)next);
        }
        var key = Regex.Match(request.ToString(), @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
        // The accept value is the one RFC 6455 prescribes.
        var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\n" +
            "Connection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"));
        return WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
    }

    private static void Send(WebSocket socket, JObject packet) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(new JArray(packet).ToString(Formatting.None)),
            WebSocketMessageType.Text, true, CancellationToken.None).Wait();

    /// <summary>One whole message; null once the client closes.</summary>
    private static JArray Receive(WebSocket socket)
    {
        var message = new MemoryStream();
        var buffer = new byte[8192];
        while (true)
        {
            var result = socket.ReceiveAsync(buffer, CancellationToken.None).Result;
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return JArray.Parse(Encoding.UTF8.GetString(message.ToArray()));
        }
    }
}
