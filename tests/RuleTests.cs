/*
 * Rules the jobs rest on where a fault would break them: LedgerFile's refusals, which keep a lost
 * or foreign ledger from being rolled anew, and the add-on contract check.
 */
using HearthShare;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test runs against its own temporary directory or an add-on assembly loaded from the test
/// output directory.
/// </summary>
public class RuleTests
{
    [Fact]
    public void LedgerFileRefusesAMissingLedgerBesideItsRecoveryFilesAndAnotherWorldOrPlayer()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("hearthshare").FullName, "a.ledger");
        var file = new LedgerFile(path, "world", "player");
        // The ledger saves through file.Save, so every Open below is written to disk and the
        // reload sees both chests.
        var ledger = new LootLedger(file.Load(), file.Save);
        foreach (string chest in new[] { "a@0.00,0.00,0.00", "b@0.00,0.00,0.00" })
            ledger.Open(chest, chest.Substring(0, 1), () => new List<LootStack> { new LootStack { Prefab = "Coins", Name = "Coins", Count = 1, Payload = "[]" } });
        Assert.Equal(2, file.Load().Chests.Count);
        // A ledger written for one world and player must be refused under any other pairing.
        Assert.Throws<IOException>(() => new LedgerFile(path, "world", "other").Load());
        Assert.Throws<IOException>(() => new LedgerFile(path, "other", "player").Load());

        File.Delete(path);
        // With the main file gone but its .bak still beside it, Load throws rather than starting
        // an empty ledger.
        Assert.Throws<IOException>(() => file.Load());
        // Renaming the backup to .tmp checks that a leftover temp file also blocks a fresh ledger.
        File.Move(path + ".bak", path + ".tmp");
        Assert.Throws<IOException>(() => file.Load());
    }

    [Fact]
    public void ResolveRefusesAnAddOnWhoseContractDiffers()
    {
        Assembly addOn = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "EpicLoot.dll"));
        // With Container as the chest type, Resolve binds and reports five pending entries.
        Assert.Equal(5, EpicLootContract.Resolve(addOn, typeof(Container), typeof(List<ItemDrop.ItemData>), typeof(Vector3)).Pending.Count);
        // Swapping Player in for Container makes the signature differ, so Resolve throws instead
        // of binding.
        var e = Assert.Throws<MissingMethodException>(() => EpicLootContract.Resolve(addOn, typeof(Player), typeof(List<ItemDrop.ItemData>), typeof(Vector3)));
        Assert.Equal("EpicLoot adapter API changed: PendingChestLoot.Register(Container, ...).", e.Message);
    }
}
