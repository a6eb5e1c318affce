/*
 * The plugin's jobs, run through the example's host as the game would join them: start, markers,
 * personal open and take, the window's guard, deposits, a lost take delivered after a restart, and
 * personal rolls through the EpicLoot add-on stand-in. The plugin and its Harmony patches are
 * process-wide, so no test runs in parallel.
 */
using HearthShare;
using HearthShare.Example;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit makes a new instance for every test, so each test gets its own temporary data folder, with
/// its own settings file and ledgers.
/// </summary>
public class PluginTests
{
    readonly string data = Directory.CreateTempSubdirectory("hearthshare").FullName;

    /// <summary>A game with the plugin loaded from these settings, its items and a fixed chest.</summary>
    Game Start(string settings = "", bool epicLoot = false, params string[] lines)
    {
        // The settings file has to exist before the Game is built, because the plugin reads its
        // settings when it is created; an empty string leaves every setting at its default.
        File.WriteAllText(Path.Combine(data, Plugin.Guid + ".cfg"), settings);
        var game = new Game(data, epicLoot);
        // The items and chest types are defined before the caller's lines so that those lines can
        // spawn and give them; TreasureChest_meadows is managed by default and piece_chest_wood is
        // not.
        foreach (string line in new[] { "item Coins 999", "item Amber 20", "item Bag 1", "item SwordBronze 1", "item SwordIron 1",
            "chest TreasureChest_meadows 4 2 3-3 Coins:10-10 Amber:2-2", "chest piece_chest_wood 4 2 1-1 Coins:1-1" }.Concat(lines))
            game.Run(line);
        return game;
    }

    /// <summary>The one ledger the plugin saved, as it stands on disk.</summary>
    LootLedger Ledger()
    {
        string path = Directory.GetFiles(Path.Combine(data, "HearthShare", "ledgers"), "*.ledger").Single();
        // The world and player names match the host's defaults, and the ledger is read fresh from
        // disk rather than from the running plugin.
        return new LootLedger(new LedgerFile(path, "world", "player").Load(), s => { });
    }

    static List<string> Inventory(Game game)
    {
        // Each item reads as its name and stack, for example "Amber x5", in inventory order, so
        // the assertions also check where a returned item lands.
        return game.Player.GetInventory().GetAllItems().Select(i => i.m_shared.m_name + " x" + i.m_stack).ToList();
    }

    [Fact]
    public void StartBuildsTheManagedSetFromTheSettingsAndLogsRefusedQuestChests()
    {
        Game game = Start("[Chests]\nAdditionalChests = MyChest, TreasureMapChest_01\nExcludedChests = TreasureChest_blackforest",
            false, "chest MyChest 2 2 1-1 Coins:1-1", "chest TreasureChest_blackforest 2 2 1-1 Coins:1-1",
            "spawn MyChest 0 0 0", "spawn TreasureChest_blackforest 0 0 0", "spawn TreasureChest_meadows 0 0 0");
        // Chests are listed in spawn order: AdditionalChests adds MyChest, ExcludedChests removes
        // TreasureChest_blackforest, and TreasureChest_meadows stays managed.
        Assert.Equal(new[] { true, false, true }, game.Chests.Select(Plugin.Managed));
        Assert.Single(BepInEx.Logging.Logger.Lines, l => l == "[Warning:HearthShare] Quest chest TreasureMapChest_01 stays shared.");
    }

    /// <summary>
    /// Only the managed chest three units away gets a marker; the unmanaged wood chest and the
    /// managed chest forty units away get none, and an OutlineBrightness of zero still leaves a dim
    /// outline rather than none.
    /// </summary>
    [Theory]
    [InlineData("", "tint lid (1.00, 0.88, 0.55); outline (1.00, 0.78, 0.25)")]
    [InlineData("[Markers]\nGlow = false", "no marker")]
    [InlineData("[Markers]\nMarker = Tint", "tint lid (1.00, 0.88, 0.55)")]
    [InlineData("[Markers]\nMarker = Outline\nOutlineBrightness = 0", "outline (0.10, 0.08, 0.03)")]
    public void AnUnopenedManagedChestNearThePlayerIsMarkedAmber(string settings, string marker)
    {
        Game game = Start(settings, false, "spawn TreasureChest_meadows 3 0 0", "spawn piece_chest_wood -3 0 0",
            "spawn TreasureChest_meadows 40 0 0", "frames 20");
        Assert.Equal(new[] { marker, "no marker", "no marker" }, game.Chests.Select(Game.Marker));
    }

    [Fact]
    public void UsingAChestOpensItsRollOnceAndATakeLandsInTheInventoryOnce()
    {
        // The unmanaged wood chest opens the game's own window, which sets m_inUse and leaves
        // input free, while the managed chest opens the plugin's window and blocks input.
        Game game = Start("", false, "spawn TreasureChest_meadows 3 0 0", "spawn piece_chest_wood -3 0 0", "use 1");
        Assert.True(game.Chests[1].m_inUse);
        Assert.False(GameInput.Blocked);

        game.Run("use 0");
        Assert.False(game.Chests[0].m_inUse);
        Assert.True(GameInput.Blocked);
        string first = Engine.Drawn.First(l => l.StartsWith("[Take"));
        // Counting the closing brackets counts the buttons in the first Take row: three before the
        // take and two after it.
        Assert.Equal(3, first.Split(']').Length - 1);
        // A label such as "Take Amber x2" loses its "Take " prefix through Substring(5) and
        // becomes "Amber x2", the same form that Inventory returns.
        string label = first.Split(']')[0].TrimStart('[');
        // A second click on the same entry, before its answer arrives, gets nothing more.
        Engine.Click(label);
        Engine.Step();
        Engine.Click(label);
        Engine.Step();
        // Routed calls are delivered once a frame and their answers wait for the next one, so a
        // few frames let the take's round trip finish.
        game.Frames(5);
        Assert.Equal(new[] { label.Substring(5) }, Inventory(game));
        List<string> left = Engine.Drawn.Where(l => l.StartsWith("[Take")).ToList();
        Assert.Equal(2, left[0].Split(']').Length - 1);

        // After a restart the window is gone, input is free and the chest opens to what was left.
        game.Restart();
        game.Frames(2);
        Assert.False(GameInput.Blocked);
        game.Run("use 0");
        // The rows after the restart match those from before it, so the take was saved and the
        // chest is not rolled again.
        Assert.Equal(left, Engine.Drawn.Where(l => l.StartsWith("[Take")).ToList());
        Assert.Equal(new[] { label.Substring(5) }, Inventory(game));
        game.Run("click Close");
        Assert.False(GameInput.Blocked);
    }

    [Fact]
    public void AFaultInTheWindowClosesItForGoodAndReleasesInput()
    {
        Game game = Start("", false, "spawn TreasureChest_meadows 3 0 0", "use 0");
        Assert.True(GameInput.Blocked);
        Player.m_localPlayer = null;
        game.Run("frames 1");
        Assert.False(GameInput.Blocked);
        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.StartsWith("[Error  :HearthShare] HearthShare window closed after a fault"));
        Player.m_localPlayer = game.Player;
        // With the player restored, using the chest again draws nothing and leaves input free, so
        // the window stays closed after a fault.
        game.Run("use 0");
        Assert.False(GameInput.Blocked);
        Assert.Empty(Engine.Drawn);
    }

    [Fact]
    public void ARefusedLedgerIsAnsweredAsAnErrorAndNeverRolledAnew()
    {
        Game game = Start("", false, "spawn TreasureChest_meadows 3 0 0", "use 0");
        string path = Directory.GetFiles(Path.Combine(data, "HearthShare", "ledgers"), "*.ledger").Single();
        // One appended space changes the file's bytes, so the saved checksum no longer matches.
        File.AppendAllText(path, " ");
        string changed = File.ReadAllText(path);
        game.Restart();
        game.Run("use 0");
        Assert.Contains("Ledger checksum mismatch; restore matched backups.", Engine.Drawn);
        Assert.DoesNotContain(Engine.Drawn, l => l.StartsWith("[Take"));
        Assert.Single(BepInEx.Logging.Logger.Lines, l => l.StartsWith("[Error  :HearthShare] Ledger of player in world refused: Ledger checksum"));
        // The refused file is left exactly as it was, neither rewritten nor replaced by a new
        // roll.
        Assert.Equal(changed, File.ReadAllText(path));
    }

    [Fact]
    public void ADepositIsStoredAndTakenBackOrRefundedWithItsReason()
    {
        // TreasureChest_swamp is set up so that its own roll leaves no room, and the Bag carries
        // custom data under MyBackpackData.
        Game game = Start("", false, "chest TreasureChest_swamp 4 2 32-32 Coins:1-1", "spawn TreasureChest_meadows 3 0 0",
            "spawn TreasureChest_swamp 3 0 3", "give Amber 5", "give Bag 1 MyBackpackData x", "use 0", "click Put Amber x5");
        Assert.Equal(new[] { "Bag x1" }, Inventory(game));
        Assert.Contains(Engine.Drawn, l => l.Contains("[Take Amber x5]"));
        game.Run("click Take Amber x5");
        Assert.Equal(new[] { "Bag x1", "Amber x5" }, Inventory(game));

        game.Run("click Put Bag x1");
        // The refused Bag comes back at the end of the inventory with its custom data intact, so
        // Amber now comes first.
        Assert.Equal(new[] { "Amber x5", "Bag x1" }, Inventory(game));
        Assert.Equal("x", game.Player.GetInventory().GetAllItems()[1].m_customData["MyBackpackData"]);
        Assert.Contains("Refused: Items that hold an inventory cannot be stored.", Engine.Drawn);

        game.Run("use 1");
        game.Run("click Put Amber x5");
        Assert.Equal(new[] { "Bag x1", "Amber x5" }, Inventory(game));
        Assert.Contains("Refused: This chest is full.", Engine.Drawn);
    }

    [Fact]
    public void ATakeWhoseReceiptIsLostIsDeliveredOnceAfterARestartAndConfirmed()
    {
        Game game = Start("", false, "spawn TreasureChest_meadows 3 0 0", "use 0", "move 40 0 0");
        string label = Engine.Drawn.First(l => l.StartsWith("[Take")).Split(']')[0].TrimStart('[');
        Engine.Click(label);
        Engine.Step();
        Engine.Step();
        // After two frames the take request has already been delivered, so the routed message that
        // Lose("") drops is the one coming back with the item.
        ZRoutedRpc.instance.Lose("");
        game.Frames(5);
        Assert.Empty(Inventory(game));
        // The ledger still counts one take as outstanding, and the next start delivers it.
        Assert.Equal(1, Ledger().Outstanding);

        game.Restart();
        game.Frames(10);
        Assert.Equal(new[] { label.Substring(5) }, Inventory(game));
        Assert.Equal(0, Ledger().Outstanding);
        // A second restart must not deliver the take again, so the inventory still holds a single
        // item.
        game.Restart();
        game.Frames(10);
        Assert.Single(Inventory(game));
    }

    [Fact]
    public void WithTheAddOnPersonalRollsComeFromItsTablesGatedByKilledBosses()
    {
        Game game = Start("[Chests]\nExcludedChests = TreasureChest_blackforest", true, "chest TreasureChest_blackforest 2 2 1-1 Amber:1-1");
        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.StartsWith("[Info   :HearthShare] EpicLoot: 0.11.4 (sha256 "));
        // Chests 0 to 9 are opened before eikthyr is killed and chests 10 to 19 after, so only the
        // later ones may roll SwordBronze.
        for (int i = 0; i < 20; i++)
        {
            if (i == 10) game.Run("kill eikthyr");
            game.Run("spawn TreasureChest_meadows " + i + " 0 10");
            game.Run("use " + i);
        }
        LootLedger ledger = Ledger();
        List<ChestRecord> chests = game.Chests.Select(c => ledger.Peek(ChestKey.Make("TreasureChest_meadows", c.transform.position.x, 0, 10))).ToList();
        Assert.All(chests, c => Assert.Equal("epicloot-personal-v1", c.Rules));
        Assert.All(chests.Take(10).SelectMany(c => c.Items), x => Assert.Contains(x.Prefab, new[] { "Coins", "Amber" }));
        Assert.Contains(chests.Skip(10).SelectMany(c => c.Items), x => x.Prefab == "SwordBronze");

        // The add-on's shared roll fills an unmanaged chest and skips a managed one.
        game.Run("kill gdking");
        // TreasureChest_blackforest is excluded, so the add-on's own roll fills it, while the
        // managed TreasureChest_meadows is left empty for personal rolls.
        Container shared = game.Spawn("TreasureChest_blackforest", new Vector3(0, 0, 20)), personal = game.Spawn("TreasureChest_meadows", new Vector3(0, 0, 30));
        Assert.Equal(2, shared.GetInventory().GetAllItems().Count);
        Assert.Empty(personal.GetInventory().GetAllItems());
    }

    [Theory]
    [InlineData("[General]\nEpicLootIntegration = Enabled", false, "EpicLoot is required but not loaded.")]
    [InlineData("", true, "This EpicLoot adapter supports world boss gating or Unlimited; personal recipe/crafted gating is not implemented.")]
    public void ABlockedAddOnRefusesTheOpenAndRollsNothing(string settings, bool epicLoot, string error)
    {
        // EpicLoot's settings ask for recipe gating in both cases: one has the integration forced
        // on with the add-on absent, the other has the add-on loaded in a mode the adapter does
        // not support.
        File.WriteAllText(Path.Combine(data, "randyknapp.mods.epicloot.cfg"), "[Balance]\nItemDropLimits = PlayerMustKnowRecipe");
        Game game = Start(settings, epicLoot, "spawn TreasureChest_meadows 3 0 0", "use 0");
        Assert.Contains(error, Engine.Drawn);
        // No ledgers folder means nothing was rolled or saved for the refused open.
        Assert.False(Directory.Exists(Path.Combine(data, "HearthShare", "ledgers")));
    }
}
