/*
 * Connects the server's personal chest loot to the loot add-on entirely through reflection.
 * EpicLootContract.Resolve finds the add-on's loot-table, rolling and gating methods, and throws
 * MissingMethodException on any signature mismatch. EpicLootAdapter.Initialize runs it once,
 * hashes the add-on's assembly, and adds Harmony prefixes to the gating check and the
 * pending-chest methods, removing them again if any step fails. Block gives a go/no-go answer for
 * a configured setting, and Roll performs one personal roll. While that roll runs, a static flag
 * lets ServerGate answer gating queries. All of this state lives in static fields with no locking.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace HearthShare
{
    public sealed class EpicLootContract
    {
        /// <summary>
        /// Each name must match exactly one method declared on PendingChestLoot, take a Container
        /// first and have a method body; each one gets the AllowSharedRoll prefix.
        /// </summary>
        public static readonly string[] PendingNames = { "Register", "TryRoll", "RequestRoll", "RequestDirectRoll", "Roll" };
        /// <summary>
        /// The add-on's mode enum must define all three names or Resolve fails; ServerGate and
        /// Block accept only these modes.
        /// </summary>
        public static readonly string[] SupportedModes = { "Unlimited", "BossKillUnlocksCurrentBiomeItems", "BossKillUnlocksNextBiomeItems" };
        private const BindingFlags Static = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        public MethodInfo GetTables, Roll, GetMode, BossGate, NeedsGate;
        public Type Mode;
        public List<MethodInfo> Pending = new List<MethodInfo>();

        /// <summary>
        /// Every contract check goes through here, so any mismatch becomes a single
        /// MissingMethodException whose message names the missing piece.
        /// </summary>
        private static void Require(bool ok, string what) { if (!ok) { throw new MissingMethodException("EpicLoot adapter API changed: " + what + "."); } }
        private static Type TypeOf(Assembly a, string name) { Type t = a.GetType(name, false); Require(t != null, "type " + name); return t; }

        /// <summary>
        /// The game types arrive as parameters, so each signature is compared against the exact
        /// Container, item list and Vector3 types the caller uses.
        /// </summary>
        public static EpicLootContract Resolve(Assembly epicLoot, Type container, Type items, Type vector3)
        {
            EpicLootContract c = new EpicLootContract();
            Type roller = TypeOf(epicLoot, "EpicLoot.LootRoller");
            c.GetTables = roller.GetMethod("GetLootTable", Static, null, new[] { typeof(string) }, null);
            Require(c.GetTables != null && c.GetTables.IsStatic, "static LootRoller.GetLootTable(string)");
            Require(typeof(ICollection).IsAssignableFrom(c.GetTables.ReturnType), "GetLootTable returns a collection");
            List<MethodInfo> rolls = roller.GetMethods(Static).Where(m =>
            {
                ParameterInfo[] p = m.GetParameters();
                return m.Name == "RollLootTable" && p.Length == 4 && p[0].ParameterType.IsGenericType && p[1].ParameterType == typeof(int)
                    && p[2].ParameterType == typeof(string) && p[3].ParameterType == vector3 && m.ReturnType == items;
            }).ToList();
            // Requiring exactly one match means an added overload fails the check instead of being
            // silently chosen.
            Require(rolls.Count == 1, "exactly one static RollLootTable(tables, int, string, Vector3) returning List<ItemData>");
            c.Roll = rolls[0];
            // This guarantees the tables object Roll passes from GetTables to this method has a
            // type it accepts.
            Require(c.Roll.GetParameters()[0].ParameterType.IsAssignableFrom(c.GetTables.ReturnType), "GetLootTable's result fits RollLootTable");

            c.Mode = TypeOf(epicLoot, "EpicLoot.GatedItemType.GatedItemTypeMode");
            Require(c.Mode.IsEnum && SupportedModes.All(n => Enum.GetNames(c.Mode).Contains(n)), "GatedItemTypeMode values");
            c.GetMode = TypeOf(epicLoot, "EpicLoot.EpicLoot").GetMethod("GetGatedItemTypeMode", Static, null, Type.EmptyTypes, null);
            Require(c.GetMode != null && c.GetMode.ReturnType == c.Mode, "static EpicLoot.GetGatedItemTypeMode() returning the mode");
            Type helper = TypeOf(epicLoot, "EpicLoot.GatedItemType.GatedItemTypeHelper");
            c.BossGate = helper.GetMethod("CheckGateBossKill", Static, null, new[] { typeof(string), c.Mode }, null);
            Require(c.BossGate != null && c.BossGate.ReturnType == typeof(bool), "static CheckGateBossKill(string, mode) returning bool");
            c.NeedsGate = helper.GetMethod("CheckIfItemNeedsGate", Static, null, new[] { c.Mode, typeof(string) }, null);
            Require(c.NeedsGate != null && c.NeedsGate.ReturnType == typeof(bool), "static CheckIfItemNeedsGate(mode, string) returning bool");

            Type pending = TypeOf(epicLoot, "EpicLoot.PendingChestLoot");
            foreach (string name in PendingNames)
            {
                // Instance and static methods are both searched, but inherited ones are excluded
                // by the DeclaringType test.
                List<MethodInfo> ms = pending.GetMethods(Any).Where(m => m.Name == name && m.DeclaringType == pending).ToList();
                Require(ms.Count == 1, "one PendingChestLoot." + name + " overload");
                ParameterInfo[] p = ms[0].GetParameters();
                // A method with no IL body, such as an abstract one, cannot take a Harmony prefix,
                // so it is rejected here.
                Require(p.Length >= 1 && p[0].ParameterType == container && ms[0].GetMethodBody() != null, "PendingChestLoot." + name + "(Container, ...)");
                c.Pending.Add(ms[0]);
            }
            return c;
        }
    }

    internal static class EpicLootAdapter
    {
        internal static bool Present;
        internal static string Error = "", Version = "", Hash = "";
        private const string ReviewedHash = "3628F07145282B2FB5BC0CB050D8CA15CD1A60388777E5607D4ED06581B8F48B";
        private static EpicLootContract api;
        /// <summary>
        /// True only while Roll is invoking the add-on's roller; ServerGate reads it.
        /// </summary>
        private static bool rolling;

        internal static string Describe()
        {
            if (!Present) { return "not installed"; }
            // A hash equal to the constant gets a fixed label; otherwise only its first 12 hex
            // characters are shown, and any error is appended after a comma.
            return Version + (Hash == ReviewedHash ? " (reviewed patched build)" : " (sha256 " + Hash.Substring(0, Math.Min(12, Hash.Length)) + ")") + (Error != "" ? ", " + Error : "");
        }

        internal static void Initialize(Harmony harmony)
        {
            PluginInfo info = Chainloader.PluginInfos.Values.FirstOrDefault(x => x.Metadata.GUID == "randyknapp.mods.epicloot");
            Present = info != null;
            if (!Present) { return; }
            // Records each patch as it is applied, so the catch block can remove exactly those
            // that succeeded.
            List<KeyValuePair<MethodBase, MethodInfo>> patched = new List<KeyValuePair<MethodBase, MethodInfo>>();
            try
            {
                Assembly assembly = info.Instance.GetType().Assembly;
                Version = info.Metadata.Version.ToString();
                using (FileStream stream = File.OpenRead(assembly.Location))
                using (SHA256 sha = SHA256.Create()) { Hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); }
                EpicLootContract c = EpicLootContract.Resolve(assembly, typeof(Container), typeof(List<ItemDrop.ItemData>), typeof(UnityEngine.Vector3));
                MethodInfo gate = AccessTools.Method(typeof(EpicLootAdapter), "ServerGate");
                harmony.Patch(c.NeedsGate, prefix: new HarmonyMethod(gate));
                patched.Add(new KeyValuePair<MethodBase, MethodInfo>(c.NeedsGate, gate));
                MethodInfo shared = AccessTools.Method(typeof(EpicLootAdapter), "AllowSharedRoll");
                foreach (MethodInfo m in c.Pending)
                {
                    harmony.Patch(m, prefix: new HarmonyMethod(shared));
                    patched.Add(new KeyValuePair<MethodBase, MethodInfo>(m, shared));
                }
                // api is set only after every patch succeeds, so after a failure Block reports the
                // error and the adapter is not used.
                api = c;
            }
            catch (Exception e)
            {
                api = null;
                Error = "EpicLoot adapter unavailable: " + e.GetBaseException().Message;
                // If removing one patch fails, its message is appended to Error and the loop
                // continues with the remaining patches.
                foreach (KeyValuePair<MethodBase, MethodInfo> p in patched)
                {
                    try { harmony.Unpatch(p.Key, p.Value); }
                    catch (Exception u) { Error += " (could not remove a patch: " + u.GetBaseException().Message + ")"; }
                }
            }
        }

        /// <summary>
        /// Returning false from a Harmony prefix skips the add-on's own pending-chest handling,
        /// which happens for every container Plugin.Managed reports true for.
        /// </summary>
        private static bool AllowSharedRoll(Container __0) { return !Plugin.Managed(__0); }

        private static bool ServerGate(object __0, string __1, ref bool __result)
        {
            // Outside a personal roll, the add-on's own gating check runs unchanged.
            if (!rolling) { return true; }
            string mode = __0.ToString();
            // Unlimited means no item needs a gate, so the original method is skipped and the
            // answer is false.
            if (mode == "Unlimited") { __result = false; return false; }
            // CheckGateBossKill takes its arguments in the reverse order of the patched method, so
            // the item string comes first and the mode second.
            if (mode == "BossKillUnlocksCurrentBiomeItems" || mode == "BossKillUnlocksNextBiomeItems") { __result = (bool)api.BossGate.Invoke(null, new[] { __1, __0 }); return false; }
            // Any other mode aborts the roll. Block already refuses such settings, so this is
            // reached only if the mode changes after that check.
            throw new InvalidOperationException("Personal recipe gating is not supported by this server adapter.");
        }

        internal static string Block(string mode)
        {
            if (mode == "Disabled") { return ""; }
            if (mode != "Auto" && mode != "Enabled") { return "Invalid EpicLootIntegration setting."; }
            // For example, "Auto" without the add-on returns an empty string and the server
            // proceeds, while "Enabled" returns an error message.
            if (!Present) { return mode == "Enabled" ? "EpicLoot is required but not loaded." : ""; }
            if (Error != "") { return Error; }
            if (api == null) { return "EpicLoot adapter unavailable."; }
            // The mode is read live on each call, because the add-on can change its setting at
            // runtime.
            string value = api.GetMode.Invoke(null, null).ToString();
            return value == "Unlimited" || value == "BossKillUnlocksCurrentBiomeItems" || value == "BossKillUnlocksNextBiomeItems"
                ? ""
                : "This EpicLoot adapter supports world boss gating or Unlimited; personal recipe/crafted gating is not implemented.";
        }

        internal static List<ItemDrop.ItemData> Roll(string chest, UnityEngine.Vector3 position)
        {
            // A roll that re-enters Roll is refused; otherwise its finally block would clear the
            // flag while the outer roll is still running.
            if (rolling) { throw new InvalidOperationException("Recursive personal EpicLoot roll refused."); }
            object tables = api.GetTables.Invoke(null, new object[] { chest });
            // Resolve ensured the return type implements ICollection, so the cast holds. A null or
            // empty table yields an empty list without rolling.
            if (tables == null || ((ICollection)tables).Count == 0) { return new List<ItemDrop.ItemData>(); }
            rolling = true;
            // Asks for one roll of the chest's tables at the given position; the finally block
            // clears the flag even if the roller throws.
            try { return (List<ItemDrop.ItemData>)api.Roll.Invoke(null, new object[] { tables, 1, chest, position }); }
            finally { rolling = false; }
        }
    }
}
