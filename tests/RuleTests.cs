/*
 * The rule tests call the ValheimApLogic helpers with plain values and fake callbacks, while
 * SlotDataTests goes through a World whose login data is edited before Connect. Pump takes a
 * callback, a count budget and a time budget in milliseconds, and returns how many items it
 * applied. Theory rows pair each input with its expected error text or flag, where null means the
 * row is accepted.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using ValheimApLogic;
using Xunit;

public class ReceivedItemInboxTests
{
    /// <summary>
    /// Builds a pump callback that logs each item's name and returns the same outcome for every
    /// item, so the logged list shows the order in which items were applied.
    /// </summary>
    private static Func<QueuedApItem, ReceivedItemOutcome> Record(List<string> names, ReceivedItemOutcome outcome) =>
        item =>
        {
            names.Add(item.Name);
            return outcome;
        };

    [Fact]
    public void OneOldestRetryComesBeforeNewItemsAndTheOtherRetriesAfterThem()
    {
        var inbox = new ReceivedItemInbox();
        var names = new List<string>();
        inbox.Mirror(new[] { "a", "b" });
        inbox.Pump(Record(names, ReceivedItemOutcome.Retry), 10, 1000);
        inbox.Mirror(new[] { "a", "b", "c", "d" });
        names.Clear();
        inbox.Pump(Record(names, ReceivedItemOutcome.Granted), 10, 1000);
        // Trace: a, the oldest retry, goes first, then the new c and d, and the other retry, b,
        // comes last.
        Assert.Equal(new[] { "a", "c", "d", "b" }, names);
        Assert.Equal(0, inbox.Pending);
    }

    [Fact]
    public void BudgetsLeaveTheRestInOrderForTheNextPump()
    {
        var inbox = new ReceivedItemInbox();
        var names = new List<string>();
        inbox.Mirror(new[] { "a", "b", "c", "d" });
        // A count budget of 3 applies a, b and c and leaves d pending.
        Assert.Equal(3, inbox.Pump(Record(names, ReceivedItemOutcome.Granted), 3, 1000));
        Assert.Equal(1, inbox.Pending);
        // Past the time budget the unapplied rest of the batch goes back to the front.
        var slow = Record(names, ReceivedItemOutcome.Granted);
        inbox.Mirror(new[] { "a", "b", "c", "d", "e", "f" });
        // With a 1 ms budget and a 5 ms sleep per item, only d is applied before time runs out, so
        // e and f stay pending and the count is 2.
        Assert.Equal(1, inbox.Pump(item => { System.Threading.Thread.Sleep(5); return slow(item); }, 10, 1));
        Assert.Equal(2, inbox.Pending);
        inbox.Pump(Record(names, ReceivedItemOutcome.Granted), 10, 1000);
        Assert.Equal(new[] { "a", "b", "c", "d", "e", "f" }, names);
    }

    [Fact]
    public void FinishedIndexesAreSkippedWhenAShorterListRestartsTheMirror()
    {
        var inbox = new ReceivedItemInbox();
        var names = new List<string>();
        inbox.Mirror(new[] { "a", "b" });
        inbox.Pump(Record(names, ReceivedItemOutcome.Unrecognized), 10, 1000);
        // The shorter list restarts the mirror, but a and b were finished as Unrecognized and are
        // remembered, so only c is new.
        inbox.Mirror(new[] { "a" });
        inbox.Mirror(new[] { "a", "b", "c" });
        names.Clear();
        inbox.Pump(Record(names, ReceivedItemOutcome.Granted), 10, 1000);
        Assert.Equal(new[] { "c" }, names);
    }

    [Fact]
    public void AResetDuringAPumpDropsTheRestOfThatBatch()
    {
        var inbox = new ReceivedItemInbox();
        inbox.Mirror(new[] { "a", "b", "c" });
        Assert.Equal(0, inbox.Pump(item =>
        {
            // Resetting from inside the callback ends the pump: nothing counts as applied and the
            // rest of the batch is dropped.
            inbox.ResetSession();
            return ReceivedItemOutcome.Retry;
        }, 10, 1000));
        Assert.Equal(0, inbox.Pending);
        // Nothing from before the reset is kept, so mirroring the same three items lists all of
        // them as pending again.
        inbox.Mirror(new[] { "a", "b", "c" });
        Assert.Equal(3, inbox.Pending);
    }
}

public class TableRowTests
{
    /// <summary>
    /// Research rows need 7 tab-separated columns, and a name made only of whitespace counts as
    /// missing.
    /// </summary>
    [Theory]
    [InlineData("1\tclub\tResearch: Club\tRecipe_Club\tWood\t4\tnote", null)]
    [InlineData("1\tclub\tResearch: Club\tRecipe_Club\tWood\t4", "needs 7 columns")]
    [InlineData("1\tclub\t \tRecipe_Club\tWood\t4\tnote", "missing id or name")]
    public void ResearchRows(string line, string error) =>
        Assert.Equal(error, TsvValidation.ResearchError(line.Split('\t')));

    /// <summary>
    /// Drop rows need 4 columns, and the amount may have surrounding spaces but must be a whole
    /// number above 0. A row whose fifth column is boss needs 9 columns.
    /// </summary>
    [Theory]
    [InlineData("Wood\tGather: Wood\tnote\t 10", null)]
    [InlineData("Wood\tGather: Wood\tnote", "needs 4 columns")]
    [InlineData("\tGather: Wood\tnote\t10", "missing item id or name")]
    [InlineData("Wood\tGather: Wood\tnote\t0", "amount must be a positive integer")]
    [InlineData("Wood\tGather: Wood\tnote\t1.5", "amount must be a positive integer")]
    [InlineData("HardAntler\tBoss: Eikthyr\tnote\t3\tboss\tdefeated_eikthyr\t3\t4", "boss row needs 9 columns")]
    [InlineData("HardAntler\tBoss: Eikthyr\tnote\t3\tboss\tdefeated_eikthyr\t3\t4\tfalse", null)]
    public void DropRows(string line, string error) =>
        Assert.Equal(error, TsvValidation.DropError(line.Split('\t')));

    /// <summary>
    /// A # marks a comment only as the first non-blank character of the line, and a line of only
    /// spaces and tabs counts as blank.
    /// </summary>
    [Theory]
    [InlineData("   # a comment", true)]
    [InlineData(" \t", true)]
    [InlineData("Wood\t# not a comment", false)]
    public void CommentsAndBlankLines(string line, bool skipped) =>
        Assert.Equal(skipped, TsvValidation.IsCommentOrBlank(line));
}

public class RewardAndKeyTests
{
    [Fact]
    public void TheBossRollUsesTheExclusiveRangeUnlessItHoldsOneValue()
    {
        // For 3 to 6 the result is whatever the roll returns. The throwing roll shows that 3 to 3,
        // and the inverted 5 to 2, return the minimum without rolling.
        Assert.Equal(4, BossRewardMath.RollExclusive(3, 6, (min, max) => min + max - 5));
        Func<int, int, int> never = (min, max) => throw new InvalidOperationException("rolled");
        Assert.Equal(3, BossRewardMath.RollExclusive(3, 3, never));
        Assert.Equal(5, BossRewardMath.RollExclusive(5, 2, never));
    }

    [Fact]
    public void TheBossTotalIsOnePerPlayerOrTheRollCappedAtOneHundred()
    {
        // With the flag set, the total is the player count, 4, whatever the roll. Without it a
        // roll of 7 stands, and a roll of 150 is capped at 100.
        Assert.Equal(4, BossRewardMath.VanillaTotal(50, true, 4));
        Assert.Equal(7, BossRewardMath.VanillaTotal(7, false, 4));
        Assert.Equal(100, BossRewardMath.VanillaTotal(150, false, 1));
    }

    [Fact]
    public void AGatherCheckFiresOnlyWhenTheCountRisesAboveTheHighestSeen()
    {
        var seen = new Dictionary<string, int>();
        // Wood rising from none to 2 fires the check, while 1 and then 2 again do not exceed 2.
        // With the last flag true, 3 fires nothing but still becomes the highest seen.
        Assert.True(GatherChecks.NoteIncrease(seen, "Wood", 2, false));
        Assert.False(GatherChecks.NoteIncrease(seen, "Wood", 1, false));
        Assert.False(GatherChecks.NoteIncrease(seen, "Wood", 2, false));
        Assert.False(GatherChecks.NoteIncrease(seen, "Wood", 3, true));
        Assert.Equal(3, seen["Wood"]);
    }

    [Fact]
    public void KeysNameTeamSlotAndIndex() =>
        Assert.Equal("ap_0_3_recv_12", ApKeys.Received(0, 3, 12));
}

/// <summary>How ArchipelagoConnection reads the slot data it is handed at login.</summary>
public class SlotDataTests
{
    private static World ConnectWithSlotData(string key, string json)
    {
        var world = new World(multiworld => multiworld["slot_data"][key] = JToken.Parse(json));
        world.Connect();
        return world;
    }

    /// <summary>
    /// true, yes, the string 2 and 1.0 all turn sequential tiers on, and no turns them off.
    /// </summary>
    [Theory]
    [InlineData("true", true)]
    [InlineData("\"yes\"", true)]
    [InlineData("\"2\"", true)]
    [InlineData("1.0", true)]
    [InlineData("\"no\"", false)]
    public void SequentialTiersHoldBackAHigherTierUntilTheLowerOnesAreUnlocked(string value, bool sequential)
    {
        using var world = ConnectWithSlotData("sequential_tiers", value);
        // With sequential tiers on, unlocking pickaxe_antler by itself does not teach its recipe,
        // because the lower tiers are still locked.
        ValheimRandomizer.DoUnlockResearch("pickaxe_antler");
        Assert.Equal(!sequential, Player.m_localPlayer.m_knownRecipes.Contains("Recipe_PickaxeAntler"));
    }

    /// <summary>
    /// natural, the string 3 and 2.7 all select natural access, and mats or unknown text do not.
    /// </summary>
    [Theory]
    [InlineData("\"natural\"", true)]
    [InlineData("\"3\"", true)]
    [InlineData("2.7", true)]
    [InlineData("\"mats\"", false)]
    [InlineData("\"bogus\"", false)]
    public void NaturalResearchAccessRevealsEveryRecipe(string value, bool natural)
    {
        using var world = ConnectWithSlotData("research_access", value);
        ValheimRandomizer.RevealEligibleRecipes();
        Assert.Equal(natural, Player.m_localPlayer.m_knownRecipes.Contains("Recipe_SledgeIron"));
    }

    /// <summary>
    /// A capitalized key or a blank location rejects the whole pair, so the goal stays Defeat Kall
    /// (defeated_frozenking_p3).
    /// </summary>
    [Theory]
    [InlineData("Defeated_Bonemass", "Defeat Bonemass")]
    [InlineData("defeated_bonemass", " ")]
    public void AGoalIsTakenOnlyAsAWellFormedPair(string key, string location)
    {
        using var world = new World(multiworld =>
        {
            multiworld["slot_data"]["goal_key"] = key;
            multiworld["slot_data"]["goal_location"] = location;
        });
        world.Connect();
        Assert.Contains("Goal is Defeat Kall (defeated_frozenking_p3).", world.Output);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void WithoutSlotDataDropAndBossChecksFollowTheSeedsLocations(bool seedHasThem)
    {
        // Once drop_checks and boss_drops are removed from slot_data, both flags follow the seed.
        // The true case keeps the gather and boss locations, and the false case removes their
        // placements and location ids.
        using var world = new World(multiworld =>
        {
            ((JObject)multiworld["slot_data"]).Remove("drop_checks");
            ((JObject)multiworld["slot_data"]).Remove("boss_drops");
            if (seedHasThem) return;
            foreach (var name in new[] { "Gather: Wood", "Gather: Flint", "Gather: Resin", "Boss: Eikthyr", "Boss: The Elder" })
                ((JObject)multiworld["placements"]).Remove(name);
            ((JObject)multiworld["location_name_to_id"]).Remove("Boss: Moder");
            ((JObject)multiworld["location_name_to_id"]).Remove("Boss: The Elder");
        });
        world.Connect();
        Assert.Equal(seedHasThem, ArchipelagoConnection.DropChecksEnabled);
        Assert.Equal(seedHasThem, ArchipelagoConnection.BossDropsEnabled);
    }
}
