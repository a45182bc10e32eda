/*
 * Loads the research and drop tables that ship beside the plugin DLL into shared static maps, and
 * registers an "ap" console command for connecting to Archipelago, sending research checks and
 * passing other requests to ArchipelagoConnection. Each frame it pumps the connection, watches the
 * local inventory for gather items whose count went up and sends their drop checks, then flushes
 * pending locations. Research unlocks are stored as world global keys, so they outlast the
 * connection, and a recipe is revealed only when Eligible allows it under the seed rules from
 * ApplySeedRules. Boss rows are kept apart from gather rows, and their grant amount is rolled when
 * BossGrantAmount is called. The public maps are filled once in Awake and only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Newtonsoft.Json.Linq;
using ValheimApLogic;

[BepInPlugin("valheim.randomizer", "ValheimRandomizer", "0.1.0")]
public class ValheimRandomizer : BaseUnityPlugin
{
    /// <summary>
    /// Halved makes the research command require half the cost item count, rounded up, instead of
    /// the full count.
    /// </summary>
    public enum ResearchCostMode { Default, Halved }

    /// <summary>
    /// One research.tsv line. The columns are read in order as tier, researchID, locationName,
    /// recipe, costItem and costAmount, and a tier or cost that is not an integer becomes 0 through
    /// ToInt.
    /// </summary>
    public sealed class ResearchRow
    {
        public int tier;
        public string researchID;
        public string locationName;
        public string recipe;
        public string costItem;
        public int costAmount;
    }

    /// <summary>A gather row, or with defeatKey set a boss row, whose amount is rolled instead.</summary>
    public sealed class DropRow
    {
        public string itemID;
        public string locationName;
        /// <summary>
        /// Read from the fourth column of drops.tsv.
        /// </summary>
        public int amount;
        public string defeatKey;
        /// <summary>
        /// The min and max bounds are handed to BossRewardMath.RollExclusive together with
        /// random.Next.
        /// </summary>
        public int amountMin;
        public int amountMax;
        /// <summary>
        /// Parsed from the ninth column with bool.TryParse, so any text other than a form of "true"
        /// gives false.
        /// </summary>
        public bool onePerPlayer;
    }

    /// <summary>
    /// When researchAccess equals this value, Eligible treats every research as open, whether or
    /// not it is unlocked or what its tier is.
    /// </summary>
    private const int NaturalAccess = 3;
    private const string Usage = "ap connect <host[:port]> <slot> [password] | ap disconnect | " +
        "ap research <researchID> | ap resync | ap goal | ap complete | ap valhalla | ap pity <json object>";

    public static ManualLogSource Log;
    public static ConfigEntry<bool> randomized;
    public static ConfigEntry<ResearchCostMode> researchCosts;
    /// <summary>
    /// This map and archipelagoToResearch are filled together from each research row, so each is
    /// the reverse of the other.
    /// </summary>
    public static readonly Dictionary<string, string> researchToArchipelago = new Dictionary<string, string>();
    public static readonly Dictionary<string, string> archipelagoToResearch = new Dictionary<string, string>();
    /// <summary>
    /// These hold gather rows only, keyed two ways. Update scans dropByItemID every frame.
    /// </summary>
    public static readonly Dictionary<string, DropRow> dropByItemID = new Dictionary<string, DropRow>();
    public static readonly Dictionary<string, DropRow> dropByLocationName = new Dictionary<string, DropRow>();
    public static readonly List<DropRow> BossDrops = new List<DropRow>();
    /// <summary>
    /// Boss rows are kept out of the gather maps, so inventory counts never trigger them.
    /// </summary>
    public static readonly Dictionary<string, DropRow> bossByDefeatKey = new Dictionary<string, DropRow>();
    public static readonly Dictionary<string, DropRow> bossByItemName = new Dictionary<string, DropRow>();
    private static readonly Dictionary<string, ResearchRow> research = new Dictionary<string, ResearchRow>();
    /// <summary>
    /// Holds the last inventory count per gather item ID, as given to GatherChecks.NoteIncrease,
    /// for the character in gatherPlayer.
    /// </summary>
    private static readonly Dictionary<string, int> gatherSeen = new Dictionary<string, int>();
    private static readonly Random random = new Random();
    private static Player gatherPlayer;
    /// <summary>
    /// Both stay 0 and false until ApplySeedRules runs. Until then a research must be unlocked to
    /// be eligible, and tiers impose no order.
    /// </summary>
    private static int researchAccess;
    private static bool sequentialTiers;

    /// <summary>
    /// This is set only if LoadTables finishes without throwing. A load that fails part way leaves
    /// whatever rows were already added.
    /// </summary>
    public static bool ProgressionReady { get; private set; }

    // The cost setting is the player's own choice, so PublishResearchCosts tells the server.
    public static ResearchCostMode ActiveResearchCosts => researchCosts.Value;

    private void Awake()
    {
        Log = Logger;
        randomized = Config.Bind("General", "Randomized", true,
            "Send checks to and take items from Archipelago.");
        researchCosts = Config.Bind("General", "ResearchCosts", ResearchCostMode.Default,
            "Default, or Halved: research needs half its cost item, rounded up.");
        // A missing table file throws out of LoadTables and is logged here. The console command is
        // still registered below.
        try
        {
            LoadTables(Path.GetDirectoryName(typeof(ValheimRandomizer).Assembly.Location));
            ProgressionReady = true;
            Log.LogInfo("Loaded " + research.Count + " research, " + dropByItemID.Count + " gather and " +
                BossDrops.Count + " boss rows.");
        }
        catch (Exception ex)
        {
            Log.LogError("Loading the tables failed: " + ex.Message);
        }
        // RunCommand receives the whole line: Args[0] is "ap" and Args[1] is the subcommand.
        new Terminal.ConsoleCommand("ap", "Archipelago: " + Usage, RunCommand);
    }

    private void Update()
    {
        // Incoming messages are handled first. Gather checks and the flush of pending locations
        // follow in that order.
        ArchipelagoConnection.Pump();
        var player = Player.m_localPlayer;
        // Remembered counts belong to one character; another starts from nothing.
        if (!ReferenceEquals(player, gatherPlayer))
        {
            gatherSeen.Clear();
            gatherPlayer = player;
        }
        if (ArchipelagoConnection.DropChecksEnabled && player != null)
            foreach (var drop in dropByItemID.Values)
                // SendDropLocation itself skips a check that the world's keys mark as sent.
                if (GatherChecks.NoteIncrease(gatherSeen, drop.itemID,
                        player.GetInventory().CountItems(drop.itemID), false))
                    ArchipelagoConnection.SendDropLocation(drop.itemID, drop.locationName);
        // This runs every frame, even when drop checks are off or there is no player.
        ArchipelagoConnection.TryFlushPendingLocations();
    }

    private void OnDestroy() => ArchipelagoConnection.Disconnect();

    private static void LoadTables(string folder)
    {
        // Research rows are loaded before drop rows. A duplicate researchID replaces the earlier
        // row, but the earlier row's locationName stays in archipelagoToResearch.
        foreach (var cols in ReadTable(folder, "research.tsv", TsvValidation.ResearchError))
        {
            var row = new ResearchRow
            {
                tier = ToInt(cols[0]), researchID = cols[1], locationName = cols[2], recipe = cols[3],
                costItem = cols[4], costAmount = ToInt(cols[5])
            };
            research[row.researchID] = row;
            researchToArchipelago[row.researchID] = row.locationName;
            archipelagoToResearch[row.locationName] = row.researchID;
        }
        foreach (var cols in ReadTable(folder, "drops.tsv", TsvValidation.DropError))
        {
            var row = new DropRow { itemID = cols[0], locationName = cols[1], amount = ToInt(cols[3]) };
            // A row counts as a boss row only when its fifth column is exactly "boss". Boss rows
            // then read the defeat key and roll settings from the columns after it.
            if (cols.Length >= 5 && cols[4] == "boss")
            {
                row.defeatKey = cols[5];
                row.amountMin = ToInt(cols[6]);
                row.amountMax = ToInt(cols[7]);
                row.onePerPlayer = bool.TryParse(cols[8], out var onePerPlayer) && onePerPlayer;
                BossDrops.Add(row);
                bossByDefeatKey[row.defeatKey] = row;
                // This map is keyed by the row's locationName.
                bossByItemName[row.locationName] = row;
            }
            else
            {
                dropByItemID[row.itemID] = row;
                dropByLocationName[row.locationName] = row;
            }
        }
    }

    /// <summary>The tables ship beside the DLL; a row that fails its check is logged and skipped.</summary>
    private static IEnumerable<string[]> ReadTable(string folder, string file, Func<string[], string> check)
    {
        // ReadTable is an iterator, so this read happens only when LoadTables starts enumerating
        // its results.
        var lines = File.ReadAllLines(Path.Combine(folder, file));
        for (var i = 0; i < lines.Length; i++)
        {
            if (TsvValidation.IsCommentOrBlank(lines[i])) continue;
            var cols = lines[i].Split('\t');
            var error = check(cols);
            if (error != null)
            {
                Log.LogWarning(file + " line " + (i + 1).ToString(CultureInfo.InvariantCulture) + " skipped: " + error);
                continue;
            }
            yield return cols;
        }
    }

    /// <summary>
    /// Blank or non-integer text gives 0. For example, "12a" gives 0 and "-3" gives -3.
    /// </summary>
    private static int ToInt(string text) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : 0;

    public static void ApplySeedRules(int? access, bool sequential)
    {
        // A null access becomes 0. Recipes are not revealed again here, so the new rules take
        // effect the next time RevealEligibleRecipes runs.
        researchAccess = access ?? 0;
        sequentialTiers = sequential;
    }

    public static void ClearSeedRules()
    {
        researchAccess = 0;
        sequentialTiers = false;
    }

    // The unlock is kept in the world, so it outlives the connection.
    private static string UnlockKey(string researchID) => "ap_research_" + researchID;

    public static void DoUnlockResearch(string researchID)
    {
        // The key is set before RevealEligibleRecipes runs, so that Unlocked already sees this
        // research as unlocked.
        ZoneSystem.instance.SetGlobalKey(UnlockKey(researchID));
        Log.LogInfo("Research unlocked: " + researchID);
        RevealEligibleRecipes();
    }

    public static void RevealEligibleRecipes()
    {
        var player = Player.m_localPlayer;
        // Without a character or a loaded world there is nothing to reveal. Recipes are only ever
        // added, never removed.
        if (player == null || ZoneSystem.instance == null) return;
        foreach (var row in research.Values)
            if (Eligible(row) && player.m_knownRecipes.Add(row.recipe))
                Log.LogInfo("Recipe revealed: " + row.recipe);
    }

    private static bool Unlocked(ResearchRow row) => ZoneSystem.instance.GetGlobalKey(UnlockKey(row.researchID));

    /// <summary>
    /// Natural access leaves every research open. Otherwise a research must be unlocked, and with
    /// sequential tiers every research of a lower tier must be unlocked too.
    /// </summary>
    private static bool Eligible(ResearchRow row) =>
        researchAccess == NaturalAccess || Unlocked(row) &&
        (!sequentialTiers || research.Values.All(other => other.tier >= row.tier || Unlocked(other)));

    /// <summary>
    /// Returns false when there is no local character. Once AddItem has been called it returns
    /// true.
    /// </summary>
    public static bool GrantDropBundle(string itemID, int amount)
    {
        var player = Player.m_localPlayer;
        if (player == null) return false;
        player.GetInventory().AddItem(itemID, amount);
        Log.LogInfo("Granted " + amount.ToString(CultureInfo.InvariantCulture) + " " + itemID + ".");
        return true;
    }

    /// <summary>
    /// One amount is rolled from the row's bounds with the shared random. VanillaTotal then
    /// combines it with onePerPlayer and the current player count.
    /// </summary>
    public static int BossGrantAmount(DropRow boss) =>
        BossRewardMath.VanillaTotal(BossRewardMath.RollExclusive(boss.amountMin, boss.amountMax, random.Next),
            boss.onePerPlayer, Player.GetAllPlayers().Count);

    private static void RunCommand(Terminal.ConsoleEventArgs args)
    {
        var a = args.Args;
        // A subcommand without enough arguments falls to the default case. For example, "ap
        // connect host" has only three args and gets the usage text.
        switch (a.Length > 1 ? a[1] : "")
        {
            case "connect" when a.Length >= 4:
                Connect(a[2], a[3], a.Length > 4 ? a[4] : null, args.Context);
                break;
            case "disconnect":
                ArchipelagoConnection.Disconnect();
                break;
            case "research" when a.Length >= 3:
                Research(a[2], args.Context);
                break;
            case "resync":
                ArchipelagoConnection.RequeueReceivedItems();
                break;
            case "goal":
                ArchipelagoConnection.SendGoal();
                break;
            case "complete":
                ArchipelagoConnection.CompleteGame();
                break;
            case "valhalla":
                ArchipelagoConnection.NotifyValhallaEnding();
                break;
            case "pity" when a.Length >= 3:
                // Everything after "pity" is joined with single spaces and parsed as one JSON
                // object. A parse error is not caught here.
                ArchipelagoConnection.PublishPity(JObject.Parse(string.Join(" ", a.Skip(2))));
                break;
            default:
                args.Context.AddString("Usage: " + Usage);
                break;
        }
    }

    private static void Connect(string address, string slot, string password, Terminal console)
    {
        try
        {
            // The Archipelago port is 38281 unless the address names another.
            var colon = address.LastIndexOf(':');
            var host = colon < 0 ? address : address.Substring(0, colon);
            var port = colon < 0 ? 38281 : int.Parse(address.Substring(colon + 1), CultureInfo.InvariantCulture);
            ArchipelagoConnection.Connect(host, port, slot, password);
            // This message is printed only when ArchipelagoConnection.Connect returns without
            // throwing. A bad port number or a failed connect reaches the catch instead.
            console.AddString("Connected to " + host + ":" + port.ToString(CultureInfo.InvariantCulture) + " as " + slot + ".");
        }
        catch (Exception ex)
        {
            console.AddString("Connect failed: " + ex.Message);
        }
    }

    private static void Research(string researchID, Terminal console)
    {
        if (!research.TryGetValue(researchID, out var row))
        {
            console.AddString("Unknown research " + researchID + ".");
            return;
        }
        // Halved costs round up, so a cost of 3 needs 2. The items are shown, not consumed.
        var need = ActiveResearchCosts == ResearchCostMode.Halved ? (row.costAmount + 1) / 2 : row.costAmount;
        // With no local character, the count is taken as 0. A cost of 0 always passes.
        var have = Player.m_localPlayer?.GetInventory().CountItems(row.costItem) ?? 0;
        if (have < need)
        {
            console.AddString("Research " + researchID + " needs " + need.ToString(CultureInfo.InvariantCulture) +
                " " + row.costItem + "; you have " + have.ToString(CultureInfo.InvariantCulture) + ".");
            return;
        }
        // The research ID is sent, not the location name. ArchipelagoConnection is given the ID as
        // is.
        ArchipelagoConnection.SendLocation(researchID);
    }
}
