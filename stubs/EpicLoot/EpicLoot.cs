/*
 * Stand-in for the EpicLoot add-on, not the add-on: only what EpicLootContract.Resolve checks,
 * doing that work plainly. Its own loot tables are kept per chest name; a roll picks from them by
 * weight and leaves out each pick that CheckIfItemNeedsGate gates. Gating follows the world's
 * killed bosses (global keys "defeated_<boss>"): an item of a biome unlocks when that biome's boss
 * is killed, or the boss before it in BossKillUnlocksNextBiomeItems mode. The add-on's own patch
 * on the game's Container does its shared roll into each waking container's inventory through
 * PendingChestLoot. The gating mode is its setting Balance.ItemDropLimits.
 */
using BepInEx;
using BepInEx.Configuration;
using EpicLoot.GatedItemType;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "EpicLoot", "0.11.4")]
    public sealed class EpicLoot : BaseUnityPlugin
    {
        static ConfigEntry<GatedItemTypeMode> limits;
        Harmony harmony;

        void Awake()
        {
            limits = Config.Bind("Balance", "ItemDropLimits", GatedItemTypeMode.BossKillUnlocksNextBiomeItems, "How boss kills gate loot.");
            harmony = new Harmony("randyknapp.mods.epicloot");
            harmony.Patch(AccessTools.Method(typeof(Container), "Awake"), postfix: new HarmonyMethod(typeof(EpicLoot), nameof(Woke)));
        }

        void OnDestroy() { harmony.UnpatchAll("randyknapp.mods.epicloot"); }

        static void Woke(Container __instance) { PendingChestLoot.Register(__instance); }

        public static GatedItemTypeMode GetGatedItemTypeMode() { return limits.Value; }
    }

    public sealed class LootDrop
    {
        public string Item;
        public int Weight, Min, Max;
    }

    public sealed class LootTable
    {
        public int Drops;
        public List<LootDrop> Loot;
    }

    public static class LootRoller
    {
        static readonly System.Random random = new System.Random();
        static readonly Dictionary<string, LootTable> tables = new Dictionary<string, LootTable>
        {
            ["TreasureChest_meadows"] = new LootTable { Drops = 3, Loot = new List<LootDrop> {
                new LootDrop { Item = "Coins", Weight = 3, Min = 5, Max = 15 }, new LootDrop { Item = "Amber", Weight = 2, Min = 1, Max = 2 },
                new LootDrop { Item = "SwordBronze", Weight = 2, Min = 1, Max = 1 } } },
            ["TreasureChest_blackforest"] = new LootTable { Drops = 2, Loot = new List<LootDrop> {
                new LootDrop { Item = "Coins", Weight = 2, Min = 10, Max = 30 }, new LootDrop { Item = "SwordIron", Weight = 1, Min = 1, Max = 1 } } },
        };

        public static List<LootTable> GetLootTable(string objectName)
        {
            LootTable t;
            return tables.TryGetValue(objectName, out t) ? new List<LootTable> { t } : new List<LootTable>();
        }

        public static List<ItemDrop.ItemData> RollLootTable(List<LootTable> lootTables, int count, string objectName, Vector3 dropPoint)
        {
            var items = new List<ItemDrop.ItemData>();
            foreach (LootTable t in lootTables)
                for (int n = count * t.Drops; n > 0; n--)
                {
                    int pick = random.Next(t.Loot.Sum(d => d.Weight));
                    LootDrop drop = t.Loot.First(d => (pick -= d.Weight) < 0);
                    GameObject prefab = ZNetScene.instance.GetPrefab(drop.Item);
                    if (prefab == null || GatedItemTypeHelper.CheckIfItemNeedsGate(global::EpicLoot.EpicLoot.GetGatedItemTypeMode(), drop.Item)) continue;
                    ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    item.m_dropPrefab = prefab;
                    item.m_stack = random.Next(drop.Min, drop.Max + 1);
                    items.Add(item);
                }
            return items;
        }
    }

    /// <summary>The add-on's shared roll of a container, in the steps its own patch goes through.</summary>
    public static class PendingChestLoot
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Register(Container container) { TryRoll(container); }

        /// <summary>A container that already holds items is not rolled again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryRoll(Container container)
        {
            if (container.GetInventory().GetAllItems().Count > 0) return false;
            RequestRoll(container);
            return true;
        }

        /// <summary>In a game that hosts its own world the request is served directly.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RequestRoll(Container container) { RequestDirectRoll(container); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RequestDirectRoll(Container container) { Roll(container); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Roll(Container container)
        {
            string name = container.gameObject.name.Replace("(Clone)", "").Trim();
            foreach (ItemDrop.ItemData item in LootRoller.RollLootTable(LootRoller.GetLootTable(name), 1, name, container.transform.position))
                container.GetInventory().AddItem(item);
        }
    }
}

namespace EpicLoot.GatedItemType
{
    public enum GatedItemTypeMode { Unlimited, BossKillUnlocksCurrentBiomeItems, BossKillUnlocksNextBiomeItems, PlayerMustKnowRecipe }

    public static class GatedItemTypeHelper
    {
        /// <summary>The bosses in biome order, and the biome of each gated item.</summary>
        static readonly string[] bosses = { "eikthyr", "gdking", "bonemass", "dragon", "goblinking" };
        static readonly Dictionary<string, int> biomes = new Dictionary<string, int> { ["SwordBronze"] = 1, ["SwordIron"] = 2 };

        /// <summary>True while the boss that unlocks the item is not recorded as killed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CheckGateBossKill(string itemName, GatedItemTypeMode mode)
        {
            int biome;
            if (!biomes.TryGetValue(itemName, out biome)) return false;
            int boss = mode == GatedItemTypeMode.BossKillUnlocksNextBiomeItems ? biome - 1 : biome;
            return boss >= 0 && !ZoneSystem.instance.GetGlobalKey("defeated_" + bosses[boss]);
        }

        /// <summary>The add-on's own check; PlayerMustKnowRecipe gates like the current biome, as the stand-in knows no recipes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CheckIfItemNeedsGate(GatedItemTypeMode mode, string itemName)
        {
            return mode != GatedItemTypeMode.Unlimited && CheckGateBossKill(itemName, mode);
        }
    }
}
