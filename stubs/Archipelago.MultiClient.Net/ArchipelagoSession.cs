// Stand-in for the Archipelago.MultiClient.Net library, which no registry here serves. It holds only
// the members that ArchipelagoConnection calls, written from those callers: a real websocket client
// that speaks the Archipelago JSON packets (RoomInfo, GetDataPackage, Connect, ReceivedItems,
// LocationChecks, StatusUpdate, Set).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Archipelago.MultiClient.Net.Enums;
using Archipelago.MultiClient.Net.Exceptions;
using Archipelago.MultiClient.Net.Helpers;
using Archipelago.MultiClient.Net.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Archipelago.MultiClient.Net.Enums
{
    /// <summary>
    /// Only AllItems is defined here. The library also defines the separate remote, own-item and
    /// starting-inventory flags that AllItems combines.
    /// </summary>
    public enum ItemsHandlingFlags { AllItems = 7 }
}

namespace Archipelago.MultiClient.Net.Exceptions
{
    public class ArchipelagoSocketClosedException : Exception
    {
        public ArchipelagoSocketClosedException(string message) : base(message) { }
    }
}

namespace Archipelago.MultiClient.Net.Models
{
    public class ItemInfo
    {
        /// <summary>
        /// Only the name is held. The library's ItemInfo also carries the item ID, location, player
        /// and flags. Here an ID missing from the data package gives a null name.
        /// </summary>
        public ItemInfo(string itemName) { ItemName = itemName; }
        public string ItemName { get; }
    }
}

namespace Archipelago.MultiClient.Net.Helpers
{
    public interface IReceivedItemsHelper
    {
        ReadOnlyCollection<ItemInfo> AllItemsReceived { get; }
        event Action<ReceivedItemsHelper> ItemReceived;
    }

    public class ReceivedItemsHelper : IReceivedItemsHelper
    {
        private readonly List<ItemInfo> items = new List<ItemInfo>();
        public event Action<ReceivedItemsHelper> ItemReceived;

        // A snapshot, so the caller may read it while the receive loop adds to the list.
        public ReadOnlyCollection<ItemInfo> AllItemsReceived
        {
            get { lock (items) return items.ToList().AsReadOnly(); }
        }

        // The server sends the list from `index` on; a resent tail replaces what the list held there.
        internal void Receive(int index, IEnumerable<ItemInfo> received)
        {
            lock (items)
            {
                if (index < items.Count) items.RemoveRange(index, items.Count - index);
                items.AddRange(received);
            }
            ItemReceived?.Invoke(this);
        }
    }

    public interface IArchipelagoSocketHelper
    {
        bool Connected { get; }
        event Action<string> SocketClosed;
        event Action<Exception, string> ErrorReceived;
        Task DisconnectAsync();
    }

    public class ArchipelagoSocketHelper : IArchipelagoSocketHelper
    {
        // The field keeps this name: ArchipelagoConnection.SocketIsUsable reads it by reflection.
        private readonly ClientWebSocket Socket = new ClientWebSocket();
        private readonly object sendLock = new object();

        public event Action<string> SocketClosed;
        public event Action<Exception, string> ErrorReceived;
        public bool Connected => Socket.State == WebSocketState.Open;

        public Task DisconnectAsync() =>
            Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);

        internal void Open(Uri uri, CancellationToken token) =>
            Socket.ConnectAsync(uri, token).GetAwaiter().GetResult();

        internal void Send(JObject packet)
        {
            if (!Connected) throw new ArchipelagoSocketClosedException("The socket is not open.");
            var bytes = Encoding.UTF8.GetBytes(new JArray(packet).ToString(Formatting.None));
            lock (sendLock)
                Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true,
                    CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>One whole message, which may span frames; null once the server closes.</summary>
        internal JArray Receive(CancellationToken token)
        {
            var buffer = new byte[8192];
            var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = Socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).GetAwaiter().GetResult();
                if (result.MessageType == WebSocketMessageType.Close) return null;
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            return JArray.Parse(Encoding.UTF8.GetString(message.ToArray()));
        }

        internal void Listen(Action<JObject> handle) => Task.Run(() =>
        {
            try
            {
                for (JArray packets; (packets = Receive(CancellationToken.None)) != null;)
                    foreach (var packet in packets.OfType<JObject>())
                        try { handle(packet); }
                        catch (Exception e) { ErrorReceived?.Invoke(e, e.Message); }
                var reason = Socket.CloseStatusDescription;
                if (Socket.State == WebSocketState.CloseReceived)
                    Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
                SocketClosed?.Invoke(reason);
            }
            catch (Exception e) { ErrorReceived?.Invoke(e, e.Message); }
        });
    }

    public class LocationCheckHelper
    {
        private readonly ArchipelagoSocketHelper socket;
        private readonly Dictionary<string, long> ids = new Dictionary<string, long>();
        private readonly Dictionary<long, string> names = new Dictionary<long, string>();
        private string game;

        internal LocationCheckHelper(ArchipelagoSocketHelper socket) { this.socket = socket; }

        /// <summary>This slot's locations: the missing ones and the checked ones.</summary>
        public ReadOnlyCollection<long> AllLocations { get; internal set; } = new List<long>().AsReadOnly();

        internal void Load(string game, JToken table)
        {
            this.game = game;
            foreach (var pair in table.ToObject<Dictionary<string, long>>())
            {
                ids[pair.Key] = pair.Value;
                names[pair.Value] = pair.Key;
            }
        }

        public long GetLocationIdFromName(string game, string name) =>
            game == this.game && name != null && ids.TryGetValue(name, out var id) ? id : -1;

        public string GetLocationNameFromId(long id, string game) =>
            game == this.game && names.TryGetValue(id, out var name) ? name : null;

        /// <summary>
        /// This only sends the packet. The library also records the checked locations on the
        /// helper.
        /// </summary>
        public void CompleteLocationChecks(params long[] ids) =>
            socket.Send(new JObject { ["cmd"] = "LocationChecks", ["locations"] = new JArray(ids) });
    }

    public class ConnectionInfoHelper
    {
        public int Team { get; internal set; }
        public int Slot { get; internal set; }
    }

    public class DataStorageHelper
    {
        private readonly ArchipelagoSocketHelper socket;
        internal DataStorageHelper(ArchipelagoSocketHelper socket) { this.socket = socket; }

        /// <summary>
        /// Only a string setter exists here, with no getter. The library's indexer works with
        /// DataStorageElement values that can be read and combined with other operations.
        /// </summary>
        public string this[string key]
        {
            set => socket.Send(new JObject
            {
                ["cmd"] = "Set", ["key"] = key, ["default"] = null, ["want_reply"] = false,
                ["operations"] = new JArray(new JObject { ["operation"] = "replace", ["value"] = value })
            });
        }
    }
}

namespace Archipelago.MultiClient.Net
{
    public abstract class LoginResult
    {
        public abstract bool Successful { get; }
    }

    public class LoginSuccessful : LoginResult
    {
        public LoginSuccessful(Dictionary<string, object> slotData) { SlotData = slotData; }
        public override bool Successful => true;
        public Dictionary<string, object> SlotData { get; }
    }

    public class LoginFailure : LoginResult
    {
        public LoginFailure(string[] errors) { Errors = errors; }
        public override bool Successful => false;
        public string[] Errors { get; }
    }

    public static class ArchipelagoSessionFactory
    {
        public static ArchipelagoSession CreateSession(string host, int port) =>
            new ArchipelagoSession(new Uri("ws://" + host + ":" + port + "/"));
    }

    public class ArchipelagoSession
    {
        private static readonly TimeSpan LoginTimeout = TimeSpan.FromSeconds(10);
        private readonly Uri uri;
        private readonly ArchipelagoSocketHelper socket = new ArchipelagoSocketHelper();
        private readonly ReceivedItemsHelper items = new ReceivedItemsHelper();
        private readonly Dictionary<long, string> itemNames = new Dictionary<long, string>();

        internal ArchipelagoSession(Uri uri)
        {
            this.uri = uri;
            Locations = new LocationCheckHelper(socket);
            DataStorage = new DataStorageHelper(socket);
        }

        public IReceivedItemsHelper Items => items;
        public IArchipelagoSocketHelper Socket => socket;
        public LocationCheckHelper Locations { get; }
        public ConnectionInfoHelper ConnectionInfo { get; } = new ConnectionInfoHelper();
        public DataStorageHelper DataStorage { get; }

        public LoginResult TryConnectAndLogin(string game, string name, ItemsHandlingFlags itemsHandlingFlags,
            string password = null, bool requestSlotData = true)
        {
            try
            {
                using var timeout = new CancellationTokenSource(LoginTimeout);
                socket.Open(uri, timeout.Token);
                Expect(timeout.Token, "RoomInfo");
                socket.Send(new JObject { ["cmd"] = "GetDataPackage", ["games"] = new JArray(game) });
                var package = Expect(timeout.Token, "DataPackage")["data"]["games"][game];
                Locations.Load(game, package["location_name_to_id"]);
                foreach (var pair in package["item_name_to_id"].ToObject<Dictionary<string, long>>())
                    itemNames[pair.Value] = pair.Key;
                socket.Send(new JObject
                {
                    ["cmd"] = "Connect", ["password"] = password, ["game"] = game, ["name"] = name,
                    ["uuid"] = Guid.NewGuid().ToString(),
                    ["version"] = new JObject { ["major"] = 0, ["minor"] = 6, ["build"] = 0, ["class"] = "Version" },
                    ["items_handling"] = (int)itemsHandlingFlags, ["tags"] = new JArray(),
                    ["slot_data"] = requestSlotData
                });
                var reply = Expect(timeout.Token, "Connected", "ConnectionRefused");
                if ((string)reply["cmd"] == "ConnectionRefused")
                    return new LoginFailure(reply["errors"]?.ToObject<string[]>() ?? new[] { "Connection refused." });
                ConnectionInfo.Team = (int)reply["team"];
                ConnectionInfo.Slot = (int)reply["slot"];
                Locations.AllLocations = reply["missing_locations"].Concat(reply["checked_locations"])
                    .Select(id => (long)id).ToList().AsReadOnly();
                // Packets after Connected (the received items first) go to the background loop.
                socket.Listen(Handle);
                return new LoginSuccessful(reply["slot_data"]?.ToObject<Dictionary<string, object>>());
            }
            catch (Exception e)
            {
                return new LoginFailure(new[] { e.Message });
            }
        }

        public void SetGoalAchieved() =>
            socket.Send(new JObject { ["cmd"] = "StatusUpdate", ["status"] = 30 });

        private JObject Expect(CancellationToken token, params string[] commands)
        {
            while (true)
            {
                var packets = socket.Receive(token) ??
                    throw new ArchipelagoSocketClosedException("The server closed the connection.");
                JObject found = null;
                foreach (var packet in packets.OfType<JObject>())
                    if (found == null && commands.Contains((string)packet["cmd"])) found = packet;
                    else Handle(packet);
                if (found != null) return found;
            }
        }

        private void Handle(JObject packet)
        {
            // Every packet other than ReceivedItems is dropped here. The library raises events for
            // the other kinds as well.
            if ((string)packet["cmd"] != "ReceivedItems") return;
            items.Receive((int)packet["index"], packet["items"].Select(item =>
                new ItemInfo(itemNames.TryGetValue((long)item["item"], out var itemName) ? itemName : null)));
        }
    }
}
