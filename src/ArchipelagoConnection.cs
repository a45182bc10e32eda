/*
 * Connects the game to an Archipelago multiworld server, sends completed location checks, and
 * grants the items the server delivers. Connect logs in a slot and reads its slot data to decide
 * drop checks, boss drops, the goal and the seed rules. Received items are mirrored into an inbox
 * from the library's callback, and Pump grants them later on the game side under a per-frame
 * budget. Each check is recorded as a world global key: a "pending" key when it is queued, which
 * becomes a "sent" key only after the background send task completes. Only one send runs at a
 * time; ReadyToSend polls it and runs its success callback. ReleaseSession resets all
 * session-derived static state, and a generation counter stops a send from a released session from
 * marking checks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Archipelago.MultiClient.Net;
using Archipelago.MultiClient.Net.Enums;
using Archipelago.MultiClient.Net.Exceptions;
using Archipelago.MultiClient.Net.Helpers;
using Archipelago.MultiClient.Net.Models;
using Newtonsoft.Json.Linq;
using UnityEngine;

internal static class ArchipelagoConnection
{
    /// <summary>
    /// These are the fallbacks when slot data gives no valid goal; ApplyGoal and ReleaseSession
    /// restore them.
    /// </summary>
    public const string DefaultGoalDefeatKey = "defeated_frozenking_p3";
    public const string DefaultGoalLocationName = "Defeat Kall";
    /// <summary>
    /// A received item with this name only marks its index as granted, with no other effect.
    /// </summary>
    public const string GoalItemName = "Victory";

    private static ArchipelagoSession session;
    private static bool connected;
    /// <summary>
    /// True once DropChecksEnabled has been decided from slot data or from a known location list.
    /// Until then EnsureDropChecksResolved retries at every flush.
    /// </summary>
    private static bool dropChecksResolved;
    private static string goalDefeatKey = DefaultGoalDefeatKey;
    private static string goalLocationName = DefaultGoalLocationName;
    /// <summary>
    /// A 0/1 latch swapped with Interlocked, so only the first failure of a session reports its
    /// message. Disconnect re-arms it.
    /// </summary>
    private static int lost;
    /// <summary>
    /// Incremented on every release. A success callback captures this value and does nothing if it
    /// has changed by the time it runs.
    /// </summary>
    private static int sendGeneration;
    /// <summary>
    /// The one outstanding send task, when it started, and the bookkeeping to apply once it
    /// finishes without fault. ReadyToSend consumes all three together.
    /// </summary>
    private static Task inflight;
    private static DateTime inflightStartedUtc;
    private static Action inflightSuccess;
    /// <summary>
    /// Holds a lost-connection message until Pump can show it on the HUD. It is guarded by
    /// noticeLock because LoseConnection can run from socket callbacks.
    /// </summary>
    private static string pendingNotice;
    private static readonly object noticeLock = new object();
    private static readonly ValheimApLogic.ReceivedItemInbox inbox =
        new ValheimApLogic.ReceivedItemInbox();
    /// <summary>
    /// Holds the received-item indices whose grant exception has already been logged, so a retried
    /// failure is not logged again every frame.
    /// </summary>
    private static readonly HashSet<int> faultLogged = new HashSet<int>();
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(8);
    private static bool legacyMigrated;
    /// <summary>
    /// Holds the location names already warned about as missing from the seed. It also stores one
    /// sentinel entry for the spaced-key cleanup warning. Connect clears it.
    /// </summary>
    private static readonly HashSet<string> warnedMissingLocations = new HashSet<string>();
    /// <summary>
    /// These are the unscoped key prefixes that MigrateLegacyBookkeeping rewrites. Dropping the
    /// leading "ap_" gives the suffix that Book expects.
    /// </summary>
    private static readonly string[] LegacyPrefixes =
    {
        "ap_loc_sent_", "ap_loc_pending_",
        "ap_boss_sent_", "ap_boss_pending_", "ap_boss_got_",
        "ap_gather_got_", "ap_drop_sent_", "ap_drop_pending_"
    };

    /// <summary>
    /// Both the flag and a live session are required; ReleaseSession clears both together.
    /// </summary>
    public static bool IsConnected => connected && session != null;
    public static string DisconnectMessage { get; private set; }
    public static bool DropChecksEnabled { get; private set; }
    public static bool BossDropsEnabled { get; private set; }

    public static void Connect(string host, int port, string slot, string password)
    {
        // Any previous session is released first, so its handlers, pending send and seed rules
        // cannot leak into this one.
        Disconnect();
        session = ArchipelagoSessionFactory.CreateSession(host, port);
        // The item handler is attached before login; OnApItemReceived ignores events whose helper
        // is not the current session's.
        session.Items.ItemReceived += OnApItemReceived;
        try
        {
            var result = session.TryConnectAndLogin("Valheim", slot, ItemsHandlingFlags.AllItems,
                password: password, requestSlotData: true);
            if (!result.Successful)
            {
                // An unsuccessful result is a LoginFailure. Its error list, or an empty message
                // when the list is null, becomes the thrown exception.
                var failure = (LoginFailure)result;
                throw new Exception(string.Join("; ", failure.Errors ?? Array.Empty<string>()));
            }
            // Clearing this lets a new seed warn again about locations that are absent from it.
            warnedMissingLocations.Clear();
            ResolveDropChecks(result);
            ResolveBossDrops(result);
            ApplyGoal(result);
            // ReadSlotInt passes null when research_access is absent or unreadable, so
            // ApplySeedRules must accept a missing value.
            ValheimRandomizer.ApplySeedRules(
                ReadSlotInt(result, "research_access"),
                ReadSlotBool(result, "sequential_tiers"));
            DisconnectMessage = null;
            // Socket handlers are attached only after a successful login, so a failed attempt
            // leaves no live close or error callbacks.
            session.Socket.SocketClosed += OnSocketClosed;
            session.Socket.ErrorReceived += OnSocketError;
            connected = true;
            // PublishResearchCosts checks IsConnected, so it has to follow connected = true.
            // MirrorReceived then queues everything the server has already delivered.
            PublishResearchCosts();
            MirrorReceived(session.Items);
            if (TryGetSlotData(result, out var slotData))
                ValheimRandomizer.Log?.LogInfo("Slot data keys: " + string.Join(", ", slotData.Keys));
        }
        catch
        {
            // Any failure during login or slot-data handling tears the half-built session down
            // before rethrowing to the caller.
            Disconnect();
            throw;
        }
    }

    public static void Disconnect()
    {
        // This is the only caller that asks the socket to close. Resetting lost afterwards lets
        // the next session's first failure be reported.
        ReleaseSession(closeSocket: true);
        DisconnectMessage = null;
        Interlocked.Exchange(ref lost, 0);
    }

    private static void LoseConnection(string message)
    {
        // Exchange returns the previous value, so a second failure in the same session returns
        // here without overwriting the first message.
        if (Interlocked.Exchange(ref lost, 1) != 0) return;
        DisconnectMessage = message;
        // The notice is stored for Pump to show later, because the HUD may not be available from
        // this thread or at this moment.
        lock (noticeLock) pendingNotice = message;
        ValheimRandomizer.Log?.LogError(message);
        // The session is unhooked and reset without asking its socket to disconnect.
        ReleaseSession(closeSocket: false);
    }

    private static void ReleaseSession(bool closeSocket)
    {
        var current = session;
        // The session is cleared before anything else, so callbacks that read it during teardown
        // see null and return early.
        session = null;
        connected = false;
        // Bumping the generation makes any success callback captured by an earlier flush a no-op.
        sendGeneration++;
        var pending = inflight;
        inflight = null;
        inflightSuccess = null;
        // An unfinished send is abandoned. The fault-only continuation reads its Exception so that
        // a later failure is observed rather than left unobserved.
        if (pending != null && !pending.IsCompleted)
            pending.ContinueWith(t => { _ = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
        // Every value derived from slot data, the inbox, migration state and the seed rules
        // returns to its default, so the next Connect starts clean.
        DropChecksEnabled = false;
        BossDropsEnabled = false;
        dropChecksResolved = false;
        inbox.ResetSession();
        lock (faultLogged) faultLogged.Clear();
        legacyMigrated = false;
        goalDefeatKey = DefaultGoalDefeatKey;
        goalLocationName = DefaultGoalLocationName;
        ValheimRandomizer.ClearSeedRules();
        if (current == null) return;
        try { current.Items.ItemReceived -= OnApItemReceived; }
        catch (Exception ex) { ValheimRandomizer.Log?.LogWarning("Disconnect unhook failed: " + ex.Message); }
        try
        {
            if (current.Socket != null)
            {
                current.Socket.SocketClosed -= OnSocketClosed;
                current.Socket.ErrorReceived -= OnSocketError;
            }
        }
        catch (Exception ex)
        {
            ValheimRandomizer.Log?.LogWarning("Disconnect unhook failed: " + ex.Message);
        }
        // A lost connection skips the close, as does a socket that is missing or already
        // disconnected. DisconnectAsync is not awaited, and its faults are only logged by the
        // continuation.
        if (!closeSocket || current.Socket == null || !current.Socket.Connected) return;
        try
        {
            current.Socket.DisconnectAsync().ContinueWith(t =>
                    ValheimRandomizer.Log?.LogWarning("Disconnect failed: " +
                        t.Exception.GetBaseException().Message),
                TaskContinuationOptions.OnlyOnFaulted);
        }
        catch (Exception ex)
        {
            ValheimRandomizer.Log?.LogWarning("Disconnect failed: " + ex.Message);
        }
    }

    /// <summary>
    /// When a reason is given it is trimmed and embedded in the message; a blank reason gets the
    /// generic text.
    /// </summary>
    private static void OnSocketClosed(string reason) =>
        LoseConnection(string.IsNullOrWhiteSpace(reason)
            ? "Archipelago server closed the connection. Reconnect to send checks."
            : "Archipelago server closed the connection: " + reason.Trim() +
              ". Reconnect to send checks.");

    /// <summary>
    /// A closed-socket or WebSocketException anywhere in the chain ends the session. Any other
    /// error only logs while the socket still reports open, and otherwise ends the session too.
    /// </summary>
    private static void OnSocketError(Exception exception, string message)
    {
        if (IsDeadSocket(exception))
        {
            LoseConnection("Archipelago connection lost. Reconnect to send checks.");
            return;
        }
        if (SocketIsUsable(session?.Socket))
        {
            ValheimRandomizer.Log?.LogWarning("Archipelago error: " +
                (string.IsNullOrEmpty(message) ? exception?.Message : message));
            return;
        }
        LoseConnection("Archipelago connection lost. Reconnect to send checks.");
    }

    private static bool IsDeadSocket(Exception exception)
    {
        // The loop walks the InnerException chain, so a dead-socket cause wrapped inside another
        // exception is still detected.
        for (var cause = exception; cause != null; cause = cause.InnerException)
            if (cause is ArchipelagoSocketClosedException ||
                cause is WebSocketException)
                return true;
        return false;
    }

    /// <summary>
    /// Caches the reflected field after the first lookup. The lookup is only retried while the
    /// cached value is still null.
    /// </summary>
    private static FieldInfo socketField;

    /// <summary>
    /// The helper's field named "Socket" is read by reflection. When it holds a WebSocket, only the
    /// Open state counts as usable. If the field is missing, holds something else or reflection
    /// throws, the result falls back to the helper's own Connected flag.
    /// </summary>
    private static bool SocketIsUsable(IArchipelagoSocketHelper socket)
    {
        if (socket == null) return false;
        try
        {
            if (socketField == null) socketField = FindSocketField(socket.GetType());
            if (socketField?.GetValue(socket) is WebSocket inner)
                return inner.State == WebSocketState.Open;
        }
        catch (Exception ex)
        {
            ValheimRandomizer.Log?.LogWarning("Socket state check failed: " + ex.Message);
        }
        return socket.Connected;
    }

    private static FieldInfo FindSocketField(Type type)
    {
        // Each base type is searched in turn, because GetField on a derived type does not return
        // private instance fields declared in its base classes.
        for (; type != null; type = type.BaseType)
        {
            var field = type.GetField("Socket",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null) return field;
        }
        return null;
    }

    public static void PublishResearchCosts()
    {
        if (!IsConnected || session == null) return;
        var info = session.ConnectionInfo;
        // The key is built with invariant culture, so team 0 and slot 3 give "valheim_costs_0_3".
        // The stored value is "halved" or "default".
        var key = "valheim_costs_" +
            info.Team.ToString(System.Globalization.CultureInfo.InvariantCulture) + "_" +
            info.Slot.ToString(System.Globalization.CultureInfo.InvariantCulture);
        session.DataStorage[key] = ValheimRandomizer.ActiveResearchCosts ==
            ValheimRandomizer.ResearchCostMode.Halved ? "halved" : "default";
    }

    public static void PublishPity(JObject payload)
    {
        if (!IsConnected || session == null || payload == null) return;
        var info = session.ConnectionInfo;
        var key = "valheim_pity_" +
            info.Team.ToString(System.Globalization.CultureInfo.InvariantCulture) + "_" +
            info.Slot.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The payload is stored as compact JSON under a per-team, per-slot key; a null payload or
        // no connection stores nothing.
        session.DataStorage[key] = payload.ToString(Newtonsoft.Json.Formatting.None);
    }

    public static void Pump()
    {
        string notice = null;
        // The notice is taken only once the HUD exists. Until then it stays queued, and a later
        // LoseConnection can replace it.
        lock (noticeLock)
        {
            if (pendingNotice != null && MessageHud.instance != null)
            {
                notice = pendingNotice;
                pendingNotice = null;
            }
        }
        if (notice != null)
        {
            // The message is shown outside the lock. Recipes are then re-revealed, and received
            // items are granted whether or not there was a notice.
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, notice, 0, null, false, true);
            ValheimRandomizer.RevealEligibleRecipes();
        }
        PumpReceivedItems();
    }

    public static void RequeueReceivedItems()
    {
        // The inbox and its logged faults are reset and the full received list is mirrored again,
        // so every index is pumped once more. Indices that already have a grant key come back as
        // AlreadyGranted from ApplyQueued.
        inbox.ResetSession();
        lock (faultLogged) faultLogged.Clear();
        legacyMigrated = false;
        if (session?.Items == null) return;
        MirrorReceived(session.Items);
    }

    // AP replays the entire inventory on every connect; granting is
    // idempotent behind a per-index key, so the replay is a no-op.
    private static void PumpReceivedItems()
    {
        // Granting waits until progression is ready, a world and local player exist, and a session
        // is live. Until then items stay queued in the inbox.
        if (!ValheimRandomizer.ProgressionReady) return;
        if (!WorldLoaded()) return;
        if (!IsConnected) return;
        // The inbox hands queued items to this callback, bounded by a per-frame item count and a
        // per-frame time budget.
        inbox.Pump(item =>
        {
            try { return ApplyQueued(item); }
            catch (Exception ex)
            {
                // A failing item is retried on every pump, but its error is logged once per index
                // until the session resets. The set is locked because a socket callback may clear it.
                lock (faultLogged)
                    if (faultLogged.Add(item.Index))
                        ValheimRandomizer.Log?.LogError("Granting '" + item.Name +
                            "' (index " + item.Index + ") threw: " + ex);
                return ValheimApLogic.ReceivedItemOutcome.Retry;
            }
        }, ValheimApLogic.ApBudgets.MaxItemsPerFrame, ValheimApLogic.ApBudgets.MaxMillisecondsPerFrame);
    }

    private static void ResolveDropChecks(LoginResult result)
    {
        // Drop checks turn on from either the slot flag or any "Gather: " location in the seed.
        // They turn off only when the location list is known and non-empty; otherwise the decision
        // is left open for EnsureDropChecksResolved.
        var slotOptIn = ReadSlotBool(result, "drop_checks");
        var hasGatherLocations = SeedHasGatherLocations();
        if (slotOptIn || hasGatherLocations)
        {
            DropChecksEnabled = true;
            dropChecksResolved = true;
            ValheimRandomizer.Log?.LogInfo(slotOptIn
                ? "Drop checks on from slot data."
                : "Drop checks on because this seed has Gather locations.");
            return;
        }
        if (session?.Locations?.AllLocations != null &&
            session.Locations.AllLocations.Count > 0)
        {
            DropChecksEnabled = false;
            dropChecksResolved = true;
            ValheimRandomizer.Log?.LogInfo("Drop checks off.");
        }
    }

    private static void ResolveBossDrops(LoginResult result)
    {
        // There is no unresolved state here: boss drops are decided once at connect, on or off.
        var slotOptIn = ReadSlotBool(result, "boss_drops");
        if (slotOptIn || SeedHasBossLocations())
        {
            BossDropsEnabled = true;
            ValheimRandomizer.Log?.LogInfo(slotOptIn
                ? "Boss drops on from slot data."
                : "Boss drops on because this seed has more than one boss location.");
        }
        else
        {
            BossDropsEnabled = false;
            ValheimRandomizer.Log?.LogInfo(
                "Boss drops off. This seed still drops them from the boss.");
        }
    }

    private static bool SeedHasBossLocations()
    {
        // At least two boss-drop locations must resolve to an id above zero. For example, a seed
        // with only one such location leaves boss drops off. The first lookup that throws also
        // gives false.
        var found = 0;
        foreach (var drop in ValheimRandomizer.BossDrops)
        {
            try
            {
                if (session.Locations.GetLocationIdFromName("Valheim", drop.locationName) > 0)
                    found++;
            }
            catch
            {
                return false;
            }
            if (found >= 2) return true;
        }
        return false;
    }
    public static void EnsureDropChecksResolved()
    {
        // This repeats the location-based half of ResolveDropChecks at flush time, for when the
        // location list was empty or missing at login. Slot data is no longer available here.
        if (dropChecksResolved || session == null) return;
        if (SeedHasGatherLocations())
        {
            DropChecksEnabled = true;
            dropChecksResolved = true;
            ValheimRandomizer.Log?.LogInfo(
                "Drop checks on because this seed has Gather locations.");
            return;
        }
        if (session.Locations?.AllLocations != null &&
            session.Locations.AllLocations.Count > 0)
        {
            DropChecksEnabled = false;
            dropChecksResolved = true;
            ValheimRandomizer.Log?.LogInfo("Drop checks off.");
        }
    }
    private static bool SeedHasGatherLocations()
    {
        // Each location id is resolved to its name, and the first name with the ordinal "Gather: "
        // prefix ends the scan. A missing list gives false.
        var locations = session?.Locations?.AllLocations;
        if (locations == null) return false;
        foreach (var id in locations)
        {
            var name = session.Locations.GetLocationNameFromId(id, "Valheim");
            if (!string.IsNullOrEmpty(name) && name.StartsWith("Gather: ", StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    private static bool TryGetSlotData(LoginResult result, out Dictionary<string, object> slotData)
    {
        slotData = null;
        // Only a LoginSuccessful with non-null slot data yields a dictionary; on any other result
        // the method returns false with slotData left null.
        if (result is not LoginSuccessful success || success.SlotData == null) return false;
        slotData = success.SlotData;
        return true;
    }

    private static bool ReadSlotBool(LoginResult result, string key)
    {
        // A missing key quietly reads as off. A present but unreadable value also reads as off,
        // but is logged with its type.
        if (!TrySlotValue(result, key, out var raw)) return false;
        if (TryCoerceBool(raw, out var flag)) return flag;
        ValheimRandomizer.Log?.LogWarning(
            $"Slot data '{key}' was {raw.GetType().Name} '{raw}' and was not read as on.");
        return false;
    }

    private static bool TryCoerceBool(object raw, out bool flag)
    {
        // For strings, bool.TryParse is tried, then an invariant integer, then "yes" in any case.
        // For example, "True" gives true, "0" false, "2" true and "YES" true, while "no" fails to
        // parse and leaves flag false.
        flag = false;
        if (raw == null) return false;
        if (raw is bool b) { flag = b; return true; }
        if (raw is string s)
        {
            if (bool.TryParse(s, out flag)) return true;
            if (int.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var n))
            { flag = n != 0; return true; }
            if (s.Equals("yes", StringComparison.OrdinalIgnoreCase)) { flag = true; return true; }
            return false;
        }
        // A wrapped value exposes its content through a Value property.
        var value = raw.GetType().GetProperty("Value");
        // Only a property named Value declared as object is unwrapped. The reference check stops a
        // value that returns itself from recursing without end.
        if (value != null && value.PropertyType == typeof(object))
        {
            var inner = value.GetValue(raw);
            if (inner != null && !ReferenceEquals(inner, raw)) return TryCoerceBool(inner, out flag);
        }
        // As a last resort, anything Convert.ToInt64 accepts counts as on when nonzero, such as a
        // long 1 or a double 0.0; a conversion exception means the value could not be read.
        try { flag = Convert.ToInt64(raw,
            System.Globalization.CultureInfo.InvariantCulture) != 0; return true; }
        catch { return false; }
    }

    private static void ApplyGoal(LoginResult result)
    {
        // The defaults are restored first. The slot pair replaces them only when both the key and
        // the location pass validation, so a half-valid pair keeps the defaults.
        goalDefeatKey = DefaultGoalDefeatKey;
        goalLocationName = DefaultGoalLocationName;
        var key = ReadSlotString(result, "goal_key");
        var location = ReadSlotString(result, "goal_location");
        if (IsGoalKey(key) && IsGoalLocation(location))
        {
            goalDefeatKey = key;
            goalLocationName = location;
        }
        ValheimRandomizer.Log?.LogInfo("Goal is " + goalLocationName +
            " (" + goalDefeatKey + ").");
    }

    private static string ReadSlotString(LoginResult result, string key)
    {
        if (!TrySlotValue(result, key, out var raw)) return null;
        // Strings are trimmed. Other values go through invariant Convert.ToString, and a
        // conversion that throws reads as absent.
        if (raw is string text) return text.Trim();
        try { return Convert.ToString(raw,
            System.Globalization.CultureInfo.InvariantCulture)?.Trim(); }
        catch { return null; }
    }

    // Goal values must fit a strict key shape before they become Valheim
    // global-key strings.
    private static bool IsGoalKey(string key)
    {
        // A valid key is 1 to 64 characters of lowercase ASCII letters, digits and underscores;
        // "Defeated_x" fails because of its capital letter.
        if (string.IsNullOrEmpty(key) || key.Length > 64) return false;
        foreach (var letter in key)
            if ((letter < 'a' || letter > 'z') && (letter < '0' || letter > '9') && letter != '_')
                return false;
        return true;
    }

    private static bool IsGoalLocation(string name)
    {
        // A valid location name is non-blank, at most 80 characters, and free of line breaks.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 80) return false;
        return name.IndexOf('\n') < 0 && name.IndexOf('\r') < 0;
    }

    private static int? ReadSlotInt(LoginResult result, string key)
    {
        if (!TrySlotValue(result, key, out var raw)) return null;
        // Numeric text parses directly. The named words map to 0 to 3 case-insensitively after
        // trimming, so " Mats " gives 2 and any other word gives null.
        if (raw is string text)
        {
            text = text.Trim();
            if (int.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var number))
                return number;
            if (text.Equals("default", StringComparison.OrdinalIgnoreCase)) return 0;
            if (text.Equals("tier", StringComparison.OrdinalIgnoreCase)) return 1;
            if (text.Equals("materials", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("mats", StringComparison.OrdinalIgnoreCase)) return 2;
            if (text.Equals("natural", StringComparison.OrdinalIgnoreCase)) return 3;
            return null;
        }
        // Non-string values such as boxed numbers go through invariant Convert.ToInt32; overflow
        // or an unconvertible type reads as null.
        try { return Convert.ToInt32(raw,
            System.Globalization.CultureInfo.InvariantCulture); } catch { return null; }
    }

    private static bool TrySlotValue(LoginResult result, string key, out object raw)
    {
        raw = null;
        if (result is not LoginSuccessful success || success.SlotData == null) return false;
        // A key whose stored value is null counts as absent.
        return success.SlotData.TryGetValue(key, out raw) && raw != null;
    }

    public static void SendLocation(string researchId)
    {
        if (!ValheimRandomizer.randomized.Value) return;
        if (!WorldLoaded()) return;
        if (string.IsNullOrWhiteSpace(researchId)) return;
        // A research id containing a space is rejected before any key is built from it.
        if (researchId.IndexOf(' ') >= 0)
        {
            ValheimRandomizer.Log.LogWarning("Refusing location key with a space: " + researchId);
            return;
        }
        // Research without a mapped location name is logged and dropped; nothing is marked
        // pending.
        if (!ValheimRandomizer.researchToArchipelago.TryGetValue(researchId, out var locationName))
        {
            ValheimRandomizer.Log.LogWarning("No Archipelago name for research " + researchId);
            return;
        }
        ValheimRandomizer.Log.LogInfo("Queue location " + locationName);
        // A check already pending or sent, in scoped or unscoped form, is not queued twice, though
        // the queue line above is still logged.
        if (AlreadyMarked("loc_sent_" + researchId, "loc_pending_" + researchId)) return;
        MarkPending("loc_pending_" + researchId);
        TryFlushPendingLocations();
    }

    public static void SendGoal()
    {
        // This path requires a live connection. The automatic goal path through
        // QueueGoalIfBossDown does not.
        if (!connected || session == null) return;
        if (!ValheimRandomizer.randomized.Value) return;
        if (!WorldLoaded()) return;
        if (AlreadyMarked("goal_sent", "goal_pending")) return;
        ValheimRandomizer.Log.LogInfo("Queue goal " + goalLocationName);
        MarkPending("goal_pending");
        TryFlushPendingLocations();
    }

    public static void SendDropLocation(string itemID, string locationName)
    {
        // Drop checks are bookkept by item id. The location name is used here only for the log
        // line; the flush looks up the real location through dropByItemID.
        if (!DropChecksEnabled || !ValheimRandomizer.randomized.Value) return;
        if (!WorldLoaded()) return;
        if (string.IsNullOrWhiteSpace(itemID)) return;
        if (AlreadyMarked("drop_sent_" + itemID, "drop_pending_" + itemID)) return;
        ValheimRandomizer.Log.LogInfo("Queue drop location " + locationName);
        MarkPending("drop_pending_" + itemID);
        TryFlushPendingLocations();
    }

    /// <summary>Raised on Archipelago's own thread; only mirror the received
    /// list here. Granting happens in Pump and is idempotent behind a
    /// per-index key.</summary>
    private static void OnApItemReceived(ReceivedItemsHelper helper)
    {
        var current = session;
        // An event from a helper that does not belong to the current session, such as one already
        // released, is ignored.
        if (current == null || !ReferenceEquals(helper, current.Items)) return;
        MirrorReceived(helper);
    }

    private static void MirrorReceived(IReceivedItemsHelper helper)
    {
        if (helper == null) return;
        try
        {
            // The whole received list is mirrored on every call, indexed by position. A null entry
            // becomes an empty name, which ApplyQueued reports as Unrecognized.
            ReadOnlyCollection<ItemInfo> items = helper.AllItemsReceived;
            if (items == null) return;
            var count = items.Count;
            var names = new string[count];
            for (var i = 0; i < count; i++)
            {
                var item = items[i];
                names[i] = item != null ? item.ItemName : "";
            }
            inbox.Mirror(names);
        }
        catch (Exception ex)
        {
            // A failed read is logged and skipped. The next event or RequeueReceivedItems mirrors
            // the full list again.
            ValheimRandomizer.Log?.LogWarning("Received-item sync skipped: " + ex.Message);
        }
    }

    private static ValheimApLogic.ReceivedItemOutcome ApplyQueued(ValheimApLogic.QueuedApItem item)
    {
        // Without a team and slot there is no grant key, so the item is retried on a later pump.
        if (!TrySlot(out var team, out var slot))
            return ValheimApLogic.ReceivedItemOutcome.Retry;
        // Each received index has its own global key for this team and slot. Once that key is set,
        // a replay of the same index reports AlreadyGranted without granting again.
        var idKey = ValheimApLogic.ApKeys.Received(team, slot, item.Index);
        if (HasGlobal(idKey)) return ValheimApLogic.ReceivedItemOutcome.AlreadyGranted;
        var itemName = item.Name;
        if (string.IsNullOrEmpty(itemName))
        {
            ValheimRandomizer.Log?.LogWarning("Received an Archipelago item with no name at index " + item.Index + ".");
            return ValheimApLogic.ReceivedItemOutcome.Unrecognized;
        }
        // Research unlocks run first, then the goal item, Gather bundles, boss rewards, and
        // finally the unknown case. The grant key is written only after the grant itself succeeds.
        if (ValheimRandomizer.archipelagoToResearch.TryGetValue(itemName, out var researchID))
        {
            ValheimRandomizer.DoUnlockResearch(researchID);
            SetGlobal(idKey);
            return ValheimApLogic.ReceivedItemOutcome.Granted;
        }
        if (itemName == GoalItemName)
        {
            SetGlobal(idKey);
            return ValheimApLogic.ReceivedItemOutcome.Granted;
        }
        if (itemName.StartsWith("Gather: ", StringComparison.Ordinal))
        {
            if (!ValheimRandomizer.dropByLocationName.TryGetValue(itemName, out var drop))
            {
                ValheimRandomizer.Log?.LogWarning("Received gather item '" + itemName + "' with no drop mapping.");
                return ValheimApLogic.ReceivedItemOutcome.Unrecognized;
            }
            // A grant recorded under the older per-item key is adopted for this index rather than
            // granting the bundle a second time.
            if (ConsumeLegacyGrant("gather_got_" + drop.itemID, idKey))
                return ValheimApLogic.ReceivedItemOutcome.AlreadyGranted;
            // A refused bundle grant returns Retry without writing the key, so the next pump tries
            // it again.
            if (!ValheimRandomizer.GrantDropBundle(drop.itemID, drop.amount))
                return ValheimApLogic.ReceivedItemOutcome.Retry;
            SetGlobal(idKey);
            return ValheimApLogic.ReceivedItemOutcome.Granted;
        }
        if (ValheimRandomizer.bossByItemName.TryGetValue(itemName, out var boss))
        {
            // With boss drops off, the reward is terminal and never granted from the server.
            if (!BossDropsEnabled)
            {
                ValheimRandomizer.Log?.LogInfo("Boss reward '" + itemName + "' is not randomized in this seed.");
                return ValheimApLogic.ReceivedItemOutcome.Unrecognized;
            }
            if (ConsumeLegacyGrant("boss_got_" + boss.itemID, idKey))
                return ValheimApLogic.ReceivedItemOutcome.AlreadyGranted;
            var bossAmount = ValheimRandomizer.BossGrantAmount(boss);
            // An amount below one is retried rather than marked, so it can be granted once
            // BossGrantAmount yields a positive amount.
            if (bossAmount < 1) return ValheimApLogic.ReceivedItemOutcome.Retry;
            if (!ValheimRandomizer.GrantDropBundle(boss.itemID, bossAmount))
                return ValheimApLogic.ReceivedItemOutcome.Retry;
            SetGlobal(idKey);
            return ValheimApLogic.ReceivedItemOutcome.Granted;
        }
        // Unknown is terminal: retrying cannot change the answer.
        ValheimRandomizer.Log?.LogWarning("Received AP item '" + itemName + "' (index " + item.Index + ") but no research mapping was found.");
        return ValheimApLogic.ReceivedItemOutcome.Unrecognized;
    }

    // Adopt a legacy grant key only if it still exists, then consume it.
    private static bool ConsumeLegacyGrant(string legacySuffix, string indexKey)
    {
        // Both the slot-scoped form and the bare form, such as "ap_gather_got_<itemID>", are
        // checked. The index key is written before either legacy key is removed.
        var legacy = Book(legacySuffix);
        var legacyBare = "ap_" + legacySuffix;
        var hadBook = legacy != null && HasGlobal(legacy);
        var hadBare = HasGlobal(legacyBare);
        if (!hadBook && !hadBare) return false;
        SetGlobal(indexKey);
        if (hadBook) RemoveGlobal(legacy);
        if (hadBare) RemoveGlobal(legacyBare);
        return true;
    }

    public static void TryFlushPendingLocations()
    {
        // ReadyToSend also settles the previous send, so pending keys from a finished send are
        // already marked sent before this scan begins.
        if (!ReadyToSend()) return;
        var target = session;
        if (target == null) return;
        // A socket that is no longer usable ends the session here instead of starting a send that
        // would stall.
        if (!SocketIsUsable(target.Socket))
        {
            LoseConnection("Archipelago connection lost. Reconnect to send checks.");
            return;
        }
        if (!WorldLoaded()) return;
        // These steps run before the key snapshot is taken. They settle the drop-check flag,
        // convert unscoped keys, and add new boss and goal pending keys so this scan sees them.
        EnsureDropChecksResolved();
        MigrateLegacyBookkeeping();
        QueueBossKills();
        QueueGoalIfBossDown();
        var researchLocationIds = new List<long>();
        var researchKeys = new List<string>();
        var goalId = 0L;
        var dropLocationIds = new List<long>();
        var dropKeys = new List<string>();
        var bossLocationIds = new List<long>();
        var bossKeys = new List<string>();
        string[] keys;
        // The keys are copied to an array so that removing keys during the loops does not disturb
        // the enumeration.
        try { keys = ZoneSystem.instance.GetGlobalKeys().ToArray(); }
        catch (Exception ex)
        {
            ValheimRandomizer.Log?.LogWarning("Pending location scan failed: " + ex.Message);
            return;
        }
        foreach (var keyName in keys)
        {
            // Space-keyed bookkeeping could never be resent after reload.
            if (keyName.StartsWith("ap_pending:", StringComparison.Ordinal) ||
                keyName.StartsWith("ap_sent:", StringComparison.Ordinal))
            {
                // The old spaced key is deleted, and the warning is written once per connection
                // through the sentinel entry.
                RemoveGlobal(keyName);
                if (warnedMissingLocations.Add("legacy-spaced-keys"))
                    ValheimRandomizer.Log.LogWarning("Cleared old spaced Archipelago keys. Those checks were not reliable and will not be resent.");
                continue;
            }
            var locPend = Book("loc_pending_");
            if (locPend != null && keyName.StartsWith(locPend, StringComparison.Ordinal))
            {
                // The research id is whatever follows the scoped pending prefix. Ids that are
                // blank, already sent, unmapped or missing from the seed are skipped but keep
                // their pending key for a later flush.
                var researchID = keyName.Substring(locPend.Length);
                if (string.IsNullOrWhiteSpace(researchID)) continue;
                if (HasBook("loc_sent_" + researchID)) continue;
                if (!ValheimRandomizer.researchToArchipelago.TryGetValue(researchID, out var locationName)) continue;
                var locationId = LookupLocationId(locationName);
                if (locationId <= 0) continue;
                researchLocationIds.Add(locationId);
                researchKeys.Add(researchID);
            }
        }
        // The goal is still sent when its location is not in the seed: goalId stays 0, and
        // SendPending then only reports goal achieved.
        var sendGoal = HasBook("goal_pending") && !HasBook("goal_sent");
        if (sendGoal)
            goalId = LookupLocationId(goalLocationName,
                "Goal location '" + goalLocationName + "' is not in this seed. Sending goal status anyway.");
        foreach (var keyName in keys)
        {
            var dropPend = Book("drop_pending_");
            if (dropPend == null || !keyName.StartsWith(dropPend, StringComparison.Ordinal)) continue;
            var itemID = keyName.Substring(dropPend.Length);
            // A drop pending key is turned back into an item id, and only ids known to
            // dropByItemID with a location in the seed are sent.
            if (!ValheimRandomizer.dropByItemID.TryGetValue(itemID, out var drop)) continue;
            if (HasBook("drop_sent_" + itemID)) continue;
            var dropId = LookupLocationId(drop.locationName);
            if (dropId <= 0) continue;
            dropLocationIds.Add(dropId);
            dropKeys.Add(itemID);
        }
        // While boss drops are off, boss pending keys are left untouched and unsent.
        if (BossDropsEnabled)
            foreach (var keyName in keys)
            {
                var bossPend = Book("boss_pending_");
                if (bossPend == null || !keyName.StartsWith(bossPend, StringComparison.Ordinal)) continue;
                var defeatKey = keyName.Substring(bossPend.Length);
                if (!ValheimRandomizer.bossByDefeatKey.TryGetValue(defeatKey, out var bossDrop)) continue;
                if (HasBook("boss_sent_" + defeatKey)) continue;
                var bossId = LookupLocationId(bossDrop.locationName);
                if (bossId <= 0) continue;
                bossLocationIds.Add(bossId);
                bossKeys.Add(defeatKey);
            }
        // Nothing to send leaves inflight empty, so the next flush starts fresh.
        if (researchLocationIds.Count == 0 && dropLocationIds.Count == 0 && bossLocationIds.Count == 0 && !sendGoal) return;
        // The keys, counts and goal name are copied into locals, so the callback marks exactly
        // what this send carried even if the static state changes meanwhile.
        var researchToMark = researchKeys.ToArray();
        var dropsToMark = dropKeys.ToArray();
        var bossesToMark = bossKeys.ToArray();
        var researchCount = researchLocationIds.Count;
        var dropCount = dropLocationIds.Count;
        var bossCount = bossLocationIds.Count;
        var goalName = goalLocationName;
        // All location ids go in one batch, in research, drop, then boss order.
        var locationIds = researchLocationIds.Concat(dropLocationIds).Concat(bossLocationIds).ToArray();
        var generation = sendGeneration;
        inflightStartedUtc = DateTime.UtcNow;
        // The callback runs later inside ReadyToSend, on the thread that calls the flush, after
        // the task has finished without fault. For each item it sets the sent key before removing
        // the pending key.
        inflightSuccess = () =>
        {
            if (generation != sendGeneration) return;
            for (var i = 0; i < researchToMark.Length; i++)
            {
                SetBook("loc_sent_" + researchToMark[i]);
                RemoveBook("loc_pending_" + researchToMark[i]);
            }
            if (researchCount > 0) ValheimRandomizer.Log?.LogInfo("Unlocked " + researchCount + " location(s).");
            for (var i = 0; i < dropsToMark.Length; i++)
            {
                SetBook("drop_sent_" + dropsToMark[i]);
                RemoveBook("drop_pending_" + dropsToMark[i]);
            }
            if (dropCount > 0) ValheimRandomizer.Log?.LogInfo("Unlocked " + dropCount + " drop location(s).");
            for (var i = 0; i < bossesToMark.Length; i++)
            {
                SetBook("boss_sent_" + bossesToMark[i]);
                RemoveBook("boss_pending_" + bossesToMark[i]);
            }
            if (bossCount > 0) ValheimRandomizer.Log?.LogInfo("Unlocked " + bossCount + " boss location(s).");
            if (sendGoal)
            {
                SetBook("goal_sent");
                RemoveBook("goal_pending");
                ValheimRandomizer.Log?.LogInfo("Goal sent: " + goalName);
            }
        };
        // The start time and callback are set before the task is published, so ReadyToSend never
        // sees a task without its deadline.
        inflight = Task.Run(() => SendPending(target, locationIds, sendGoal, goalId));
    }

    private static long LookupLocationId(string locationName, string missingWarning = null)
    {
        try
        {
            // An id above zero is returned; a missing location gives 0 and one warning per name
            // per connection.
            var id = session.Locations.GetLocationIdFromName("Valheim", locationName);
            if (id > 0) return id;
            if (warnedMissingLocations.Add(locationName))
                ValheimRandomizer.Log.LogWarning(missingWarning ??
                    "Location '" + locationName + "' is not in this seed.");
        }
        catch (Exception ex)
        {
            // Lookup exceptions are logged on every attempt and also return 0, so the caller skips
            // that location for this flush.
            ValheimRandomizer.Log.LogWarning("AP location lookup failed for '" + locationName + "'. Error: " + ex.Message);
        }
        return 0;
    }

    private static void SendPending(ArchipelagoSession target, long[] locationIds,
        bool sendGoal, long goalId)
    {
        // Runs on the thread pool. Any exception faults the task, and ReadyToSend treats that as a
        // lost connection.
        if (locationIds.Length > 0) target.Locations.CompleteLocationChecks(locationIds);
        if (!sendGoal) return;
        // The goal location is checked only if it exists in the seed; goal achieved is reported
        // regardless.
        if (goalId > 0) target.Locations.CompleteLocationChecks(goalId);
        target.SetGoalAchieved();
    }

    /// <summary>One send in flight at a time. The stall deadline is what
    /// makes a hung websocket recoverable instead of dropping every new
    /// check.</summary>
    private static bool ReadyToSend()
    {
        // With no task, readiness is just the connection. A running task blocks new sends and,
        // once older than eight seconds, ends the session.
        var pending = inflight;
        if (pending == null) return connected && session != null;
        if (!pending.IsCompleted)
        {
            if (DateTime.UtcNow - inflightStartedUtc > SendTimeout)
                LoseConnection("Archipelago stopped answering. Reconnect to send checks.");
            return false;
        }
        // If the task was cleared or replaced since it was read, its callback is not run here.
        if (!ReferenceEquals(inflight, pending)) return connected && session != null;
        var success = inflightSuccess;
        // The task and callback are cleared before the fault check and the invoke, so a failing
        // callback cannot be run twice.
        inflight = null;
        inflightSuccess = null;
        // A faulted or cancelled send ends the session and leaves its pending keys in place for
        // the next connection.
        if (pending.IsFaulted || pending.IsCanceled)
        {
            var problem = pending.Exception?.GetBaseException()?.Message;
            LoseConnection(string.IsNullOrEmpty(problem)
                ? "Archipelago connection lost. Reconnect to send checks."
                : "Archipelago connection lost. Reconnect to send checks. " + problem);
            return false;
        }
        // Exceptions from the bookkeeping are logged, and the method still reports readiness from
        // the current connection.
        try { success?.Invoke(); }
        catch (Exception ex) { ValheimRandomizer.Log?.LogWarning("Saving sent checks failed: " + ex.Message); }
        return connected && session != null;
    }

    private static bool WorldLoaded()
    {
        // Requires both a loaded world and a local player.
        return ZoneSystem.instance != null && Player.m_localPlayer != null;
    }

    private static bool HasGlobal(string k)
    {
        // These wrappers make global-key reads false and writes no-ops when no world is loaded.
        return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(k);
    }

    private static void SetGlobal(string k)
    {
        if (ZoneSystem.instance == null) return;
        ZoneSystem.instance.SetGlobalKey(k);
    }

    private static void RemoveGlobal(string k)
    {
        if (ZoneSystem.instance == null) return;
        ZoneSystem.instance.RemoveGlobalKey(k);
    }

    /// <summary>Boss drops on: a standing boss key still queues its check.</summary>
    private static void QueueBossKills()
    {
        // Every boss drop is checked, and a set defeat key queues its check once. A kill recorded
        // before connecting is therefore picked up at the next flush.
        if (!BossDropsEnabled || !ValheimRandomizer.randomized.Value) return;
        foreach (var drop in ValheimRandomizer.BossDrops)
        {
            if (!HasGlobal(drop.defeatKey)) continue;
            if (AlreadyMarked("boss_sent_" + drop.defeatKey, "boss_pending_" + drop.defeatKey)) continue;
            ValheimRandomizer.Log?.LogInfo("Queue boss location " + drop.locationName);
            MarkPending("boss_pending_" + drop.defeatKey);
        }
    }

    private static void QueueGoalIfBossDown()
    {
        // Queues the goal once the configured defeat key exists in the world, unless it is already
        // pending or sent.
        if (!ValheimRandomizer.randomized.Value) return;
        if (AlreadyMarked("goal_sent", "goal_pending")) return;
        if (!HasGlobal(goalDefeatKey)) return;
        MarkPending("goal_pending");
    }

    public static void NotifyValhallaEnding()
    {
        // The marker key and the goal's pending key are written even without a connection; the
        // flush then does nothing until one exists.
        if (!ValheimRandomizer.randomized.Value) return;
        SetGlobal("ap_ending_valhalla");
        QueueGoalIfBossDown();
        TryFlushPendingLocations();
    }

    public static void CompleteGame()
    {
        if (!connected || session == null) return;
        // Forces the goal pending without needing the defeat key, then tries to send it at once.
        if (!AlreadyMarked("goal_sent", "goal_pending")) MarkPending("goal_pending");
        TryFlushPendingLocations();
    }

    private static bool TrySlot(out int team, out int slot)
    {
        team = 0;
        slot = 0;
        // Team and slot are returned only while connected; otherwise both stay 0 and the result is
        // false.
        var info = session != null ? session.ConnectionInfo : null;
        if (!connected || info == null) return false;
        team = info.Team;
        slot = info.Slot;
        return true;
    }

    private static string Book(string suffix) =>
        TrySlot(out var team, out var slot)
            ? ValheimApLogic.ApKeys.Book(team, slot, suffix) : null;

    private static bool HasBook(string suffix) =>
        Book(suffix) is string key && HasGlobal(key);

    private static void SetBook(string suffix)
    {
        if (Book(suffix) is string key) SetGlobal(key);
    }

    private static void RemoveBook(string suffix)
    {
        if (Book(suffix) is string key) RemoveGlobal(key);
    }

    private static bool AlreadyMarked(string sentSuffix, string pendingSuffix)
    {
        // Both the scoped form and the unscoped "ap_" form are checked, so a key written while
        // offline still blocks a duplicate queue.
        return HasBook(sentSuffix) || HasBook(pendingSuffix) ||
            HasGlobal("ap_" + sentSuffix) || HasGlobal("ap_" + pendingSuffix);
    }

    private static void MarkPending(string pendingSuffix)
    {
        // Offline, "loc_pending_R1" is stored as "ap_loc_pending_R1"; MigrateLegacyBookkeeping
        // later moves it to the scoped key.
        if (Book(pendingSuffix) != null) SetBook(pendingSuffix);
        else SetGlobal("ap_" + pendingSuffix);
    }

    private static string LegacySuffix(string key)
    {
        // Strips the three-character "ap_" prefix from the goal keys and from any listed prefix.
        // For example, "ap_drop_sent_X" gives "drop_sent_X", and any other key gives null.
        if (key == "ap_goal_sent") return "goal_sent";
        if (key == "ap_goal_pending") return "goal_pending";
        for (var i = 0; i < LegacyPrefixes.Length; i++)
            if (key.StartsWith(LegacyPrefixes[i], StringComparison.Ordinal))
                return key.Substring(3);
        return null;
    }

    // Runs once per connection, on the first flush: a legacy key may have
    // been written while the slot was still unknown.
    private static void MigrateLegacyBookkeeping()
    {
        // The migration stays pending until a slot is known. A failed key read leaves the flag
        // false, so the next flush retries it.
        if (legacyMigrated) return;
        if (!TrySlot(out var team, out var slot)) return;
        string[] keys;
        try { keys = ZoneSystem.instance.GetGlobalKeys().ToArray(); }
        catch (Exception ex)
        {
            ValheimRandomizer.Log?.LogWarning("Archipelago key migration failed: " + ex.Message);
            return;
        }
        foreach (var key in keys)
        {
            var suffix = LegacySuffix(key);
            if (suffix == null) continue;
            var book = ValheimApLogic.ApKeys.Book(team, slot, suffix);
            // The scoped key is set if it is missing. The legacy key is removed unless Book
            // produced the same string, which would otherwise delete the key just written.
            if (!HasGlobal(book)) SetGlobal(book);
            if (!string.Equals(book, key, StringComparison.Ordinal)) RemoveGlobal(key);
        }
        legacyMigrated = true;
    }
}
