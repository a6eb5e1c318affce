/*
 * Holds the data contracts that carry per-player chest loot between client and server, along with
 * the small rules that shape them: chest keys built from a prefab and a rounded position, grid
 * sizing, brightness clamping and the natural-chest list. ClientLoot tracks the takes the client
 * has asked for and the deposits it has sent. It works through a ClientJournal that the caller
 * persists, so a receipt is inserted at most once and a refused deposit is refunded. Plan and
 * Confirmed reconcile the delivery refs in a sync page with that journal. Codec provides JSON
 * round-trips and SHA-256 hashing, and LedgerFile stores the ledger with a checksum line, a temp
 * file and a backup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace HearthShare
{
    /// <summary>
    /// One item stack, as held in a chest record or carried in a receipt. ClientLoot only ever
    /// passes out copies made with Codec.Copy, never the instance it holds.
    /// </summary>
    [DataContract]
    public sealed class LootStack
    {
        [DataMember] public string Id = "";
        [DataMember] public string Prefab = "";
        [DataMember] public string Name = "";
        [DataMember] public int Count;
        [DataMember] public string Payload = "";
        [DataMember] public int Quality = 1;
    }

    [DataContract]
    public sealed class ChestRecord
    {
        [DataMember] public string Id = "";
        [DataMember] public string Prefab = "";
        [DataMember] public string Rules = "vanilla-only-v1";
        [DataMember] public List<LootStack> Items = new List<LootStack>();
    }

    [DataContract]
    public sealed class TakeRequest
    {
        [DataMember] public string Id = "";
        [DataMember] public string Chest = "";
        [DataMember] public string Entry = "";
        /// <summary>
        /// Left out of the JSON when null, because EmitDefaultValue is false.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public string At;
    }

    public static class ItemRules
    {
        /// <summary>
        /// Returns true when any key contains "inventory" or "backpack", ignoring case, so a key
        /// such as MyBackpackData matches. Null keys are skipped, and a null sequence gives false.
        /// </summary>
        public static bool InventoryKey(IEnumerable<string> customDataKeys)
        {
            return customDataKeys != null && customDataKeys.Any(
                k => k != null && (k.IndexOf("inventory", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    k.IndexOf("backpack", StringComparison.OrdinalIgnoreCase) >= 0));
        }
    }

    public static class ChestGrid
    {
        public const int MaxWidth = 8;
        public const int FallbackWidth = 8;
        public const int FallbackHeight = 4;

        /// <summary>
        /// Width is capped at MaxWidth, and height grows until every item fits. For a 10x2 chest
        /// holding 20 items, width is 8 and height is max(2, (20+7)/8) = 3. If either dimension is
        /// below 1, the 8x4 fallback replaces both. A negative count is treated as zero.
        /// </summary>
        public static void Size(int chestWidth, int chestHeight, int count, out int width, out int height)
        {
            bool valid = chestWidth >= 1 && chestHeight >= 1;
            width = valid ? Math.Min(MaxWidth, chestWidth) : FallbackWidth;
            int authoredHeight = valid ? chestHeight : FallbackHeight;
            height = Math.Max(authoredHeight, (Math.Max(0, count) + width - 1) / width);
        }
    }

    public static class MarkerRules
    {
        public const float MinBrightness = .1f;

        public static float Brightness(float value)
        {
            // NaN maps to full brightness 1. Any other value is clamped to the range 0.1 to 1, so
            // 0 becomes 0.1 and 2.5 becomes 1.
            return float.IsNaN(value) ? 1 : Math.Max(MinBrightness, Math.Min(1, value));
        }
    }

    public static class PickRules
    {
        public static int Count(int rolled, int maxStack)
        {
            // Only a stack limit of exactly one changes the roll. A roll of 3 with maxStack 1
            // gives 1, while a roll of 3 with maxStack 20 stays 3.
            return maxStack == 1 && rolled > 1 ? 1 : rolled;
        }
    }

    public static class ChestKey
    {
        public static string ViewCache(string world, string actor, string chest, long revision)
        {
            // The parts are joined with "|" and are not escaped.
            return world + "|" + actor + "|" + chest + "|" + revision;
        }

        /// <summary>
        /// The key has the form prefab@x,y,z, with each coordinate given to two decimals in
        /// invariant culture. An empty prefab, or one that contains "@", returns an empty string,
        /// so a valid key always has exactly one "@" to split on.
        /// </summary>
        public static string Make(string prefab, float x, float y, float z)
        {
            if (string.IsNullOrEmpty(prefab) || prefab.Contains("@")) return "";
            return prefab + "@" + F(x) + "," + F(y) + "," + F(z);
        }

        /// <summary>
        /// Rounds half away from zero. A result of "-0.00" is rewritten as "0.00", so tiny negative
        /// and tiny positive values near zero produce the same key.
        /// </summary>
        static string F(float v)
        {
            string text = Math.Round(v, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);
            return text == "-0.00" ? "0.00" : text;
        }

        public static bool TryParse(string key, out string prefab, out float x, out float y, out float z)
        {
            prefab = "";
            x = y = z = 0;
            if (string.IsNullOrEmpty(key) || key.Length > 256) return false;
            int split = key.IndexOf('@');
            if (split < 1 || split != key.LastIndexOf('@')) return false;
            string[] p = key.Substring(split + 1).Split(',');
            const NumberStyles style = NumberStyles.Float;
            if (p.Length != 3 || !float.TryParse(p[0], style, CultureInfo.InvariantCulture, out x) ||
                !float.TryParse(p[1], style, CultureInfo.InvariantCulture, out y) ||
                !float.TryParse(p[2], style, CultureInfo.InvariantCulture, out z)) return false;
            prefab = key.Substring(0, split);
            return Make(prefab, x, y, z) == key;
        }
    }

    /// <summary>
    /// The answer to one TakeRequest, matched on Id, Chest and Entry. When Item is null, Accept
    /// inserts nothing but still clears the request.
    /// </summary>
    [DataContract]
    public sealed class Receipt
    {
        [DataMember] public string Id = "";
        [DataMember] public string Chest = "";
        [DataMember] public string Entry = "";
        [DataMember] public LootStack Item;
        /// <summary>
        /// Left out of the JSON when false.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public bool Confirmed;
    }

    [DataContract]
    public sealed class PutRequest
    {
        [DataMember] public string Id = "";
        [DataMember] public string Chest = "";
        [DataMember] public LootStack Item;
    }

    /// <summary>
    /// The outcome of the PutRequest with the same Id. When Accepted is false, Settle hands the
    /// stored item back through refund.
    /// </summary>
    [DataContract]
    public sealed class Deposit
    {
        [DataMember] public string Id = "";
        [DataMember] public string Chest = "";
        [DataMember] public bool Accepted;
        [DataMember] public string Reason = "";
    }

    [DataContract]
    public sealed class DeliveryRef
    {
        [DataMember] public string Id = "";
        [DataMember] public string Chest = "";
        [DataMember] public string Entry = "";
    }

    [DataContract]
    public sealed class SyncRequest
    {
        [DataMember] public int From;
        [DataMember] public List<string> Confirm = new List<string>();
    }

    [DataContract]
    public sealed class SyncPage
    {
        [DataMember] public int Protocol = 2;
        [DataMember] public string World = "";
        [DataMember] public string Actor = "";
        [DataMember] public int From;
        [DataMember] public int Next;
        [DataMember] public bool More;
        [DataMember] public string Error = "";
        [DataMember] public List<DeliveryRef> Refs = new List<DeliveryRef>();
        [DataMember] public List<string> Confirmed = new List<string>();
    }

    /// <summary>
    /// Everything saved for one world and actor. LedgerFile rejects the state on both load and save
    /// if World or Actor differ from its own.
    /// </summary>
    [DataContract]
    public sealed class PlayerLedgerState
    {
        [DataMember] public int Schema = LootLedger.CurrentSchema;
        [DataMember] public string World = "";
        [DataMember] public string Actor = "";
        [DataMember] public long Revision;
        [DataMember] public List<ChestRecord> Chests = new List<ChestRecord>();
        [DataMember] public List<Receipt> Receipts = new List<Receipt>();
        /// <summary>
        /// Left out of the JSON when null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public List<Deposit> Deposits = new List<Deposit>();
    }

    [DataContract]
    public sealed class Response
    {
        [DataMember] public int Protocol = 1;
        [DataMember] public string World = "";
        [DataMember] public string Actor = "";
        [DataMember] public string Chest = "";
        [DataMember] public long Revision;
        [DataMember] public bool Opened;
        [DataMember] public bool Show;
        [DataMember] public Receipt Receipt;
        [DataMember] public string Error = "";
        /// <summary>
        /// Failed, Deposit and Hidden are all left out of the JSON when they hold default values.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public string Failed;
        [DataMember] public List<LootStack> Items = new List<LootStack>();
        [DataMember(EmitDefaultValue = false)] public Deposit Deposit;
        [DataMember(EmitDefaultValue = false)] public int Hidden;
    }

    /// <summary>
    /// Client state that the caller persists: the ids already inserted, at most one take that
    /// survives a restart, and deposits not yet settled.
    /// </summary>
    [DataContract]
    public sealed class ClientJournal
    {
        [DataMember] public List<string> Applied = new List<string>();
        [DataMember] public TakeRequest Pending;

        [DataMember(EmitDefaultValue = false)]
        public List<PutRequest> Outbox = new List<PutRequest>();
    }

    public sealed class ClientLoot
    {
        /// <summary>
        /// Holds the ids that were already in Applied when the journal was loaded. Plan reports
        /// these back as deliveries that were inserted before the restart.
        /// </summary>
        private readonly HashSet<string> loaded = new HashSet<string>();
        /// <summary>
        /// Takes still waiting for a receipt, keyed by request id. Only Pending is restored from
        /// the journal; other entries reappear after a restart only if a sync page lists them for
        /// Plan.
        /// </summary>
        private readonly Dictionary<string, TakeRequest> inFlight =
            new Dictionary<string, TakeRequest>();

        public ClientLoot(ClientJournal journal)
        {
            // A null Applied list is rejected as invalid data, while a missing Outbox is simply
            // recreated.
            if (journal == null || journal.Applied == null)
                throw new InvalidDataException("Invalid client delivery journal.");
            if (journal.Outbox == null) journal.Outbox = new List<PutRequest>();
            Journal = journal;
            foreach (string id in journal.Applied) loaded.Add(id);
            // A pending take whose id is already in Applied was completed before the journal was
            // saved, so it is dropped rather than requested again.
            if (journal.Pending != null && !journal.Applied.Contains(journal.Pending.Id))
                inFlight[journal.Pending.Id] = Codec.Copy(journal.Pending);
            else journal.Pending = null;
        }

        public ClientJournal Journal { get; private set; }
        public int InFlight { get { return inFlight.Count; } }
        /// <summary>
        /// Returns copies, so callers cannot alter the tracked requests.
        /// </summary>
        public List<TakeRequest> Requests() { return inFlight.Values.Select(Codec.Copy).ToList(); }

        public bool Requested(string chest, string entry)
        {
            return inFlight.Values.Any(x => x.Chest == chest && x.Entry == entry);
        }

        /// <summary>
        /// Does not set Journal.Pending; recording the request there is left to the caller.
        /// </summary>
        public TakeRequest Begin(string chest, string entry)
        {
            var r = new TakeRequest { Id = Guid.NewGuid().ToString("N"), Chest = chest, Entry = entry };
            inFlight.Add(r.Id, r);
            return Codec.Copy(r);
        }

        /// <summary>
        /// A receipt counts only when its id is in flight and its chest and entry match that
        /// request. A receipt with a known id but a different entry is ignored.
        /// </summary>
        public bool Expecting(Receipt r)
        {
            TakeRequest req;
            return r != null && inFlight.TryGetValue(r.Id, out req) &&
                req.Chest == r.Chest && req.Entry == r.Entry;
        }

        /// <summary>
        /// Inserts a copy of the item and adds the id to Applied before persisting, so a repeated
        /// receipt for the same id finds it in Applied and inserts nothing. The request leaves
        /// inFlight and Pending in both cases. Returns true only when an item was actually
        /// inserted.
        /// </summary>
        public bool Accept(Receipt r, Action<LootStack> insert, Action persist)
        {
            if (!Expecting(r)) return false;
            bool inserted = false;
            if (r.Item != null && !Journal.Applied.Contains(r.Id))
            {
                insert(Codec.Copy(r.Item));
                Journal.Applied.Add(r.Id);
                inserted = true;
            }
            inFlight.Remove(r.Id);
            if (Journal.Pending != null && Journal.Pending.Id == r.Id) Journal.Pending = null;
            // Persist runs even when nothing was inserted, so the cleared Pending is saved as
            // well.
            persist();
            return inserted;
        }

        /// <summary>
        /// Returns false for an empty id or one that is not in flight. Unlike Accept it takes no
        /// persist callback, so saving the cleared Pending is left to the caller.
        /// </summary>
        public bool Abandon(string id)
        {
            if (string.IsNullOrEmpty(id) || !inFlight.Remove(id)) return false;
            if (Journal.Pending != null && Journal.Pending.Id == id) Journal.Pending = null;
            return true;
        }

        /// <summary>
        /// Sorts each server ref into one of three cases. Ids loaded from the journal at startup
        /// are returned for the caller to confirm. Ids that are neither applied nor in flight
        /// become new in-flight requests, so their receipts will be accepted. Ids applied during
        /// this session, or already in flight, are left alone.
        /// </summary>
        public List<string> Plan(SyncPage page)
        {
            var loadedIds = new List<string>();
            foreach (DeliveryRef r in page.Refs)
            {
                if (loaded.Contains(r.Id)) loadedIds.Add(r.Id);
                else if (!Journal.Applied.Contains(r.Id) && !inFlight.ContainsKey(r.Id))
                    inFlight[r.Id] = new TakeRequest { Id = r.Id, Chest = r.Chest, Entry = r.Entry };
            }
            return loadedIds;
        }

        /// <summary>
        /// Removes confirmed ids from both Applied and loaded. Returns true only if Applied
        /// changed, which tells the caller whether the journal differs.
        /// </summary>
        public bool Confirmed(IEnumerable<string> ids)
        {
            bool changed = false;
            foreach (string id in ids)
            {
                changed |= Journal.Applied.Remove(id);
                loaded.Remove(id);
            }
            return changed;
        }

        /// <summary>
        /// The outbox entry is added in memory only. It holds a copy of the item, so later changes
        /// to the caller's stack cannot alter what is sent or refunded.
        /// </summary>
        public PutRequest BeginPut(string chest, LootStack item)
        {
            if (string.IsNullOrEmpty(chest) || item == null) throw new InvalidDataException("Invalid deposit.");
            var r = new PutRequest { Id = Guid.NewGuid().ToString("N"), Chest = chest, Item = Codec.Copy(item) };
            Journal.Outbox.Add(r);
            return Codec.Copy(r);
        }

        public List<PutRequest> Puts() { return Journal.Outbox.Select(Codec.Copy).ToList(); }

        /// <summary>
        /// Removes the entry without any refund.
        /// </summary>
        public bool CancelPut(string id)
        {
            PutRequest r = Journal.Outbox.FirstOrDefault(x => x.Id == id);
            return r != null && Journal.Outbox.Remove(r);
        }

        public int Putting(string chest)
        {
            return Journal.Outbox.Count(x => x.Chest == chest);
        }

        /// <summary>
        /// Matches on both id and chest. On refusal, a copy of the stored item goes to refund
        /// before the entry is removed and persisted. Because the entry is gone afterwards, a
        /// second Deposit with the same id returns false and cannot refund twice.
        /// </summary>
        public bool Settle(Deposit d, Action<LootStack> refund, Action persist)
        {
            if (d == null) return false;
            PutRequest r = Journal.Outbox.FirstOrDefault(x => x.Id == d.Id);
            if (r == null || r.Chest != d.Chest) return false;
            if (!d.Accepted) refund(Codec.Copy(r.Item));
            Journal.Outbox.Remove(r);
            persist();
            return true;
        }
    }

    /// <summary>
    /// Starts full. Each Take adds elapsed seconds times perSecond, capped at capacity, then spends
    /// one token. With capacity 3 and a rate of 1 per second, three calls at time 0 succeed and a
    /// fourth fails. A call at 0.5 then finds only 0.5 tokens and fails, and a call at 1.0 reaches
    /// 1 token and succeeds.
    /// </summary>
    public sealed class TokenBucket
    {
        readonly float capacity, perSecond;
        float tokens, last;
        bool started;

        public TokenBucket(float capacity, float perSecond)
        {
            this.capacity = capacity;
            this.perSecond = perSecond;
            tokens = capacity;
        }

        public bool Take(float now)
        {
            // The first call only starts the clock. If now moves backwards, nothing is added
            // rather than tokens being removed.
            if (started) tokens = Math.Min(capacity, tokens + Math.Max(0, now - last) * perSecond);
            started = true;
            last = now;
            if (tokens < 1) return false;
            --tokens;
            return true;
        }
    }

    public static class ChestCatalog
    {
        public static readonly string[] Natural = new[]
        {
            "TreasureChest_meadows", "TreasureChest_meadows_01", "TreasureChest_meadows_02",
            "TreasureChest_meadows_buried", "TreasureChest_meadows_combat", "TreasureChest_memorial_buried",
            "TreasureChest_blackforest", "TreasureChest_forestcrypt", "TreasureChest_fCrypt",
            "TreasureChest_trollcave", "TreasureChest_swamp", "TreasureChest_sunkencrypt",
            "TreasureChest_mountains", "TreasureChest_mountaincave", "TreasureChest_heath",
            "TreasureChest_plains_stone", "TreasureChest_dvergrtown", "TreasureChest_dvergrtower",
            "TreasureChest_dvergr_loose_stone", "TreasureChest_ashland_stone", "TreasureChest_charredfortress",
            "TreasureChest_deepnorth_village", "TreasureChest_morkhalla", "Morkhalla_ChestAncient",
            "shipwreck_karve_chest", "shipwreck_vikingship_chest"
        };

        public static bool IsQuest(string name)
        {
            return name.EndsWith("_hildir", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("TreasureMapChest_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits on commas, semicolons or newlines and drops blank entries, so "a, ;b\n" yields a
        /// and b.
        /// </summary>
        public static IEnumerable<string> Split(string list)
        {
            return (list ?? "").Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0);
        }

        /// <summary>
        /// Starts from Natural and adds the extra names, except quest chests, which go to refused
        /// when a list is given. Excluded names are removed last, so an exclusion overrides even
        /// the built-in list. All matching ignores case.
        /// </summary>
        public static HashSet<string> Build(string additional, string excluded, List<string> refused)
        {
            var set = new HashSet<string>(Natural, StringComparer.OrdinalIgnoreCase);
            foreach (string name in Split(additional))
            {
                if (IsQuest(name)) refused?.Add(name);
                else set.Add(name);
            }
            foreach (string name in Split(excluded)) set.Remove(name);
            return set;
        }
    }

    public static class Codec
    {
        public static string Json<T>(T value)
        {
            using (var m = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(m, value);
                return Encoding.UTF8.GetString(m.ToArray());
            }
        }

        public static T Read<T>(string text)
        {
            using (var m = new MemoryStream(Encoding.UTF8.GetBytes(text)))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(m);
        }

        /// <summary>
        /// Makes a deep copy by a JSON round-trip, so only DataMember fields carry over.
        /// </summary>
        public static T Copy<T>(T value) { return Read<T>(Json<T>(value)); }

        /// <summary>
        /// Produces a 64-character uppercase hex SHA-256 of the UTF-8 bytes, with the dashes
        /// removed.
        /// </summary>
        public static string Hash(string text)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }
    }

    public sealed class LedgerFile
    {
        readonly string path, world, actor;

        public LedgerFile(string path, string world, string actor)
        {
            this.path = path;
            this.world = world;
            this.actor = actor;
        }

        public PlayerLedgerState Load()
        {
            // If the ledger is missing but a .bak or .tmp file exists, loading fails rather than
            // returning an empty state, so the chests are not rolled afresh.
            if (!File.Exists(path))
            {
                if (File.Exists(path + ".bak") || File.Exists(path + ".tmp"))
                    throw new IOException("Ledger missing with recovery files present; refusing to reroll.");
                return new PlayerLedgerState { World = world, Actor = actor };
            }
            string text = File.ReadAllText(path);
            int split = text.IndexOf('\n');
            // The first line must equal the hash of everything after the first newline. Any change
            // to the body, or a file with no newline, fails the load. Trim strips a trailing
            // carriage return from the hash line.
            if (split < 0 || text.Substring(0, split).Trim() != Codec.Hash(text.Substring(split + 1)))
                throw new IOException("Ledger checksum mismatch; restore matched backups.");
            var state = Codec.Read<PlayerLedgerState>(text.Substring(split + 1));
            LootLedger.Validate(state);
            if (state.World != world || state.Actor != actor) throw new IOException("Wrong ledger identity.");
            return state;
        }

        public void Save(PlayerLedgerState s)
        {
            LootLedger.Validate(s);
            if (s.World != world || s.Actor != actor) throw new IOException("Wrong ledger identity.");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string body = Codec.Json(s);
            // The file is written as the hash line, then a newline, then the JSON body; Load
            // expects this exact layout.
            byte[] outBytes = Encoding.UTF8.GetBytes(Codec.Hash(body) + "\n" + body);
            // The full content is written to .tmp and flushed to disk before it replaces the
            // ledger, so an interrupted save leaves the old ledger in place beside a .tmp file.
            using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(outBytes, 0, outBytes.Length);
                stream.Flush(true);
            }
            // File.Replace keeps the previous ledger as .bak. On the first save there is nothing
            // to back up, so the temp file is simply moved into place.
            if (File.Exists(path)) File.Replace(path + ".tmp", path, path + ".bak");
            else File.Move(path + ".tmp", path);
        }
    }
}
