/*
 * Each test builds a fresh World, logs in with Connect, then drives play through console commands
 * given to Run or items sent by its Server. Lines that appear over later frames are awaited with
 * FramesUntil, and lines printed at once are read from Output. Static connection flags, global
 * keys and the local player's inventory and recipes are checked directly. The one test that
 * changes a static setting puts it back in a finally block.
 */
using Xunit;

/// <summary>One test a job, through the plug-in and the connection as the game joins them.</summary>
public class JobTests
{
    [Fact]
    public void ConnectReadsSlotDataAndPublishesResearchCosts()
    {
        using var world = new World();
        world.Connect();
        Assert.True(ArchipelagoConnection.IsConnected);
        Assert.True(ArchipelagoConnection.DropChecksEnabled);
        Assert.True(ArchipelagoConnection.BossDropsEnabled);
        Assert.Contains("Goal is Defeat Bonemass (defeated_bonemass).", world.Output);
        // The cost mode is stored under a key ending in the same team-and-slot suffix, 0_1, that
        // the other stored keys carry, with its value quoted as a JSON string.
        world.FramesUntil("stored: valheim_costs_0_1 = \"default\"");
    }

    [Fact]
    public void RefusedLoginPrintsTheErrorAndLeavesItDisconnected()
    {
        using var world = new World();
        world.Connect("wrong");
        Assert.Contains("Connect failed: InvalidPassword", world.Output);
        Assert.False(ArchipelagoConnection.IsConnected);
    }

    [Fact]
    public void ResearchNeedsItsCostThenSendsItsCheck()
    {
        using var world = new World();
        world.Connect();
        world.Run("ap research axe_flint");
        // By default axe_flint costs 3 Flint, so with none held the command refuses and prints
        // both the need and the current count.
        Assert.Contains("Research axe_flint needs 3 Flint; you have 0.", world.Output);
        world.Run("give Flint 3");
        world.Run("ap research axe_flint");
        world.FramesUntil("checked: Research: Flint Axe -> Research: Antler Pickaxe");
    }

    [Fact]
    public void HalvedResearchCostsRoundUpAndArePublished()
    {
        // researchCosts is static and outlives this world, so the finally block must restore
        // Default or later tests would see halved costs.
        ValheimRandomizer.researchCosts.Value = ValheimRandomizer.ResearchCostMode.Halved;
        try
        {
            using var world = new World();
            world.Connect();
            world.Run("give Flint 1");
            world.Run("ap research axe_flint");
            // Halving 3 Flint gives 1.5, rounded up to 2, so holding 1 is still one short, and the
            // second Flint completes the research.
            Assert.Contains("Research axe_flint needs 2 Flint; you have 1.", world.Output);
            world.Run("give Flint 1");
            world.Run("ap research axe_flint");
            world.FramesUntil("checked: Research: Flint Axe");
            Assert.Contains("stored: valheim_costs_0_1 = \"halved\"", world.Output);
        }
        finally
        {
            ValheimRandomizer.researchCosts.Value = ValheimRandomizer.ResearchCostMode.Default;
        }
    }

    [Fact]
    public void PickingUpAGatherItemSendsItsCheck()
    {
        using var world = new World();
        world.Connect();
        world.Run("give Wood 1");
        world.FramesUntil("checked: Gather: Wood -> Research: Flint Axe");
    }

    [Fact]
    public void ABossDefeatKeySendsItsCheck()
    {
        using var world = new World();
        world.Connect();
        world.Run("key defeated_eikthyr");
        world.FramesUntil("checked: Boss: Eikthyr -> Gather: Flint");
    }

    [Fact]
    public void TheGoalKeySendsTheGoal()
    {
        using var world = new World();
        world.Connect();
        world.Run("key defeated_bonemass");
        // defeated_bonemass is the goal key this seed reports at connect, so setting it both sends
        // the Defeat Bonemass location and reaches the goal.
        world.FramesUntil("goal reached");
        Assert.Contains("checked: Defeat Bonemass -> Victory", world.Output);
    }

    [Fact]
    public void ReceivedItemsAreGrantedOnceEachAlsoAfterResync()
    {
        using var world = new World();
        world.Connect();
        world.Server.Give("Research: Flint Axe");
        world.Server.Give("Gather: Resin");
        world.Server.Give("Boss: The Elder");
        // Waiting for the grant of the last item sent ensures all three were applied before resync
        // replays the list.
        world.FramesUntil("Granted 1 CryptKey.");
        world.Run("ap resync");
        world.Frames(10);
        var inventory = Player.m_localPlayer.GetInventory();
        // Resync does not double anything: there are still 5 Resin and 1 CryptKey.
        Assert.Equal(5, inventory.CountItems("Resin"));
        Assert.Equal(1, inventory.CountItems("CryptKey"));
        Assert.Contains("Recipe_Club", Player.m_localPlayer.m_knownRecipes);
        Assert.Contains("Recipe_AxeFlint", Player.m_localPlayer.m_knownRecipes);
    }

    [Fact]
    public void ALostConnectionShowsItsNoticeAndChecksQueuedMeanwhileGoOutAfterReconnecting()
    {
        using var world = new World();
        world.Connect();
        world.Server.Stop();
        world.FramesUntil("[HUD Center] Archipelago");
        Assert.False(ArchipelagoConnection.IsConnected);
        world.Run("give Flint 3");
        // This research happens while disconnected, so its check is held until the new server is
        // connected, and only then sent.
        world.Run("ap research axe_flint");
        world.Server = World.StartServer();
        world.Connect();
        world.FramesUntil("checked: Research: Flint Axe -> Research: Antler Pickaxe");
    }

    [Fact]
    public void PityIsPublished()
    {
        using var world = new World();
        world.Connect();
        world.Run("ap pity {\"Wood\":2}");
        // The pity text is stored as a JSON string, so its own quotes appear escaped in the
        // printed value.
        world.FramesUntil("stored: valheim_pity_0_1 = \"{\\\"Wood\\\":2}\"");
    }

    [Fact]
    public void OldBareKeysMoveToTheSlotsKeysAndPendingChecksAreSent()
    {
        using var world = new World();
        world.Run("key ap_drop_pending_Wood");
        world.Run("key ap_loc_sent_club");
        world.Connect();
        world.FramesUntil("checked: Gather: Wood -> Research: Flint Axe");
        world.Frames(2);
        // Keys set in the old bare form before login are renamed under the slot's ap_0_1 prefix:
        // the pending drop becomes sent, the sent location keeps its suffix, and neither bare key
        // remains.
        var keys = ZoneSystem.instance.GetGlobalKeys();
        Assert.Contains("ap_0_1_drop_sent_Wood", keys);
        Assert.Contains("ap_0_1_loc_sent_club", keys);
        Assert.DoesNotContain("ap_drop_pending_Wood", keys);
        Assert.DoesNotContain("ap_loc_sent_club", keys);
    }
}
