/*
 * Keeps one player's chest loot, claim receipts and deposit records in a single state object, and
 * changes it only through copy-on-write commits. Open, Take and Put each look for a stored result
 * first, so a repeated chest id or transaction id returns the earlier answer instead of rolling or
 * moving items again. Every change copies the state, edits the copy, validates it, hands a further
 * copy to the persist callback and only then swaps it in, so a failed validation or persist leaves
 * the live state untouched. Sync pages unconfirmed receipts to the client and records
 * confirmations, while Fit and Size bound how much chest content is sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace HearthShare
{
    /// <summary>
    /// Deterministic, transport-agnostic core. It does not know Valheim, BepInEx,
    /// network RPCs, storage paths, or a server instance. Reissuing the same receipt
    /// returns the same decision. Network, disk, and Unity belong around this object.
    /// </summary>
    public sealed class LootLedger
    {
        /// <summary>
        /// New states carry this schema; the constructor upgrades a schema-1 state in memory, and
        /// Validate rejects anything above this value.
        /// </summary>
        public const int CurrentSchema = 2;

        /// <summary>
        /// Most delivery refs one Sync page returns, and also the most confirmation ids one Sync
        /// request may carry.
        /// </summary>
        public const int PageRefs = 200;
        /// <summary>
        /// Put refuses deposits once a chest holds this many entries, while Validate and Open allow
        /// up to 64 per chest.
        /// </summary>
        public const int ChestSlots = 32;
        /// <summary>
        /// Put rejects a deposit when the chest's encoded items plus the new item, measured with
        /// Size and a 2-character header, would exceed this count.
        /// </summary>
        public const int ShareChars = 300000;

        /// <summary>
        /// Live state, replaced only by Commit after the new copy has validated and persisted.
        /// </summary>
        PlayerLedgerState state;
        /// <summary>
        /// Receives a copy of each committed state; if it throws, Commit leaves the live state
        /// unchanged.
        /// </summary>
        readonly Action<PlayerLedgerState> persist;

        /// <summary>Encoded size of one entry (JSON character count + stream gap byte).</summary>
        public static int Size(LootStack x) { return Codec.Json(x).Length + 1; }

        /// <summary>Longest prefix of <paramref name="items"/> whose encoded stream
        /// (2-byte count header + entries each followed by a gap byte) fits in
        /// <paramref name="budget"/> characters. The first entry always sends, even
        /// alone over budget, so a non-empty chest always shows something. Order is
        /// preserved. Hidden counts omitted-by-budget entries.</summary>
        public static List<LootStack> Fit(List<LootStack> items, int budget, out int hidden)
        {
            // used starts at 2 for the count header.
            var r = new List<LootStack>(); int used = 2; hidden = 0;
            foreach (var x in items)
            {
                // For example, with budget 10 and sizes 5, 5, 3: the first entry is kept (used 7),
                // the second would reach 12 and is hidden, and the third reaches exactly 10 and is
                // kept, so a later, smaller entry can still follow a skipped one.
                int n = Size(x);
                // The r.Count > 0 test lets the first entry through whatever its size.
                if (r.Count > 0 && used + n > budget) hidden++;
                else { used += n; r.Add(x); }
            }
            return r;
        }

        public LootLedger(PlayerLedgerState initial, Action<PlayerLedgerState> persist)
        {
            // Validate runs on the caller's object before any copy, so a null or malformed state
            // throws here and no ledger is built.
            Validate(initial);
            // The ledger keeps its own copy, so later changes to the caller's object cannot reach
            // it.
            this.state = Codec.Copy(initial);
            this.persist = persist;
            // Validate accepts a null Deposits list, so it is created here for Put to read; this
            // is stored only with the next commit.
            if (state.Deposits == null) state.Deposits = new List<Deposit>();
            // Receipts written before the two-phase confirm protocol were already delivered,
            // so schema 1 -> 2 marks them confirmed instead of wiping them.
            if (state.Schema == CurrentSchema - 1)
            {
                // The upgrade happens only in memory and is persisted with the next Commit.
                foreach (var r in state.Receipts) r.Confirmed = true;
                state.Schema = CurrentSchema;
            }
        }

        /// <summary>Ledger layout version, for presence declarations and compatibility checks.</summary>
        public int Schema { get { return state.Schema; } }
        /// <summary>
        /// Rises by exactly one on each commit, counting from the loaded value.
        /// </summary>
        public long Revision { get { return state.Revision; } }

        /// <summary>Returns a chest's contents without creating or rolling anything.</summary>
        public ChestRecord Peek(string chest)
        {
            // Validate keeps chest ids unique, so the first match is the only one.
            var c = state.Chests.FirstOrDefault(x => x.Id == chest);
            // A copy is returned, so callers cannot edit stored items.
            return c == null ? null : Codec.Copy(c);
        }

        /// <summary>Returns a receipt's stored transaction, so a caller can tell "was ours
        /// already" from "someone else's" once its own result has been lost (a timeout, say).</summary>
        public Receipt Existing(string id)
        {
            // Validate keeps receipt ids unique, so at most one receipt matches.
            var r = state.Receipts.FirstOrDefault(x => x.Id == id);
            return r == null ? null : Codec.Copy(r);
        }

        /// <summary>Selects a chest's stored contents atomically. Existing and zero-loot chests
        /// are idempotent, so retries, stale opens, and reloads cannot reroll.</summary>
        public ChestRecord Open(string chest, string prefab, Func<List<LootStack>> roll,
            string rules = "vanilla-only-v1")
        {
            RequireToken(chest); RequireToken(prefab);
            var existing = Peek(chest);
            // An opened chest returns its stored contents, even an empty list, and roll is not
            // called again.
            if (existing != null) return existing;

            var original = roll();
            // A null result is refused here, and so is a result with more than 64 entries, the
            // same per-chest limit Validate applies.
            if (original == null || original.Count > 64)
                throw new InvalidDataException("Invalid loot result.");
            RequireToken(rules);

            var rec = new ChestRecord { Id = chest, Prefab = prefab, Rules = rules, Items = Codec.Copy(original) };
            for (int i = 0; i < rec.Items.Count; i++)
            {
                ValidateStack(rec.Items[i]);
                // Rolled entries get their list positions as ids, "0", "1" and so on; deposited
                // items take 32-digit transaction ids, so the two kinds never clash.
                rec.Items[i].Id = i.ToString();
            }
            // The change is made on a copy, so a throw from Commit leaves the chest unopened and a
            // later Open rolls again.
            var next = Codec.Copy(state);
            next.Chests.Add(rec);
            Commit(next);
            return Codec.Copy(rec);
        }

        /// <summary>Claims one chest entry under a transaction id. A repeated id returns the stored
        /// receipt; an entry that is already gone yields a confirmed receipt without an item.</summary>
        public Receipt Take(TakeRequest r)
        {
            Guid parsed;
            // Transaction ids must be 32 hex digits with no hyphens ("N" format), the same form
            // Validate requires of stored receipts.
            if (r == null || !Guid.TryParseExact(r.Id, "N", out parsed))
                throw new InvalidDataException("Invalid transaction.");
            RequireToken(r.Chest); RequireToken(r.Entry);
            var existing = Existing(r.Id);
            if (existing != null)
            {
                // The same id with a different chest or entry throws instead of returning the
                // other claim.
                if (existing.Chest != r.Chest || existing.Entry != r.Entry)
                    throw new InvalidDataException("Transaction reused with different contents.");
                return existing;
            }
            var next = Codec.Copy(state);
            var c = next.Chests.FirstOrDefault(x => x.Id == r.Chest);
            // Taking from an unopened chest throws and stores nothing.
            if (c == null) throw new InvalidDataException("Open this chest first.");
            var item = c.Items.FirstOrDefault(x => x.Id == r.Entry);
            // A missing entry, already claimed under another id or never present, still gets a
            // stored receipt with no item, marked confirmed, so Sync never delivers it and a retry
            // gets the same empty answer.
            var receipt = new Receipt { Id = r.Id, Chest = r.Chest, Entry = r.Entry, Item = item, Confirmed = item == null };
            // Removing the entry is what makes a second transaction for the same entry get the
            // empty receipt.
            if (item != null) c.Items.Remove(item);
            // Receipts are only ever appended, so each keeps its index, which the From and Next
            // positions in Sync rely on.
            next.Receipts.Add(receipt);
            Commit(next);
            return Codec.Copy(receipt);
        }

        /// <summary>
        /// Bounded page of receipts. <c>From</c> is the scan position the client has
        /// reached, <c>Next</c> the position it should ask for next, <c>More</c> whether
        /// any remain.
        /// </summary>
        public SyncPage Sync(SyncRequest r)
        {
            if (r == null || r.From < 0 || r.Confirm == null || r.Confirm.Count > PageRefs)
                throw new InvalidDataException("Invalid sync.");
            var p = new SyncPage { From = r.From };
            // Confirming marks a receipt delivered; ids that are not stored are ignored.
            var confirm = new HashSet<string>(r.Confirm);
            if (confirm.Count > 0)
            {
                var next = Codec.Copy(state);
                bool changed = false;
                foreach (var x in next.Receipts)
                    if (confirm.Contains(x.Id))
                    {
                        // Ids that were already confirmed are still listed in p.Confirmed, so a
                        // repeated confirm gets the same answer without a write.
                        if (!x.Confirmed) { x.Confirmed = true; changed = true; }
                        p.Confirmed.Add(x.Id);
                    }
                // Nothing is committed unless a flag changed, so a pure repeat neither raises
                // Revision nor calls persist.
                if (changed) Commit(next);
            }
            // The scan reads state after any commit above, so receipts confirmed in this same
            // request are not returned as refs; a From past the end gives an empty page with More
            // false.
            int i = Math.Min(r.From, state.Receipts.Count);
            // The limit counts returned refs, not scanned receipts, so a long run of confirmed or
            // empty receipts is passed over in one call; for example, From 0 over 500 receipts
            // with 3 outstanding returns 3 refs, Next 500 and More false.
            while (i < state.Receipts.Count && p.Refs.Count < PageRefs)
            {
                var x = state.Receipts[i];
                if (!x.Confirmed && x.Item != null)
                    p.Refs.Add(new DeliveryRef { Id = x.Id, Chest = x.Chest, Entry = x.Entry });
                i++;
            }
            // Next is one past the last receipt scanned, so the following request resumes exactly
            // there.
            p.Next = i;
            // More is true only when the scan stopped on the ref limit with receipts still ahead.
            p.More = i < state.Receipts.Count;
            return p;
        }

        /// <summary>
        /// Validate and atomically store a deposited item under a per-chest size ceiling.
        /// A rejected item carries a reason and is RECORDED so a retry cannot accept it later.
        /// </summary>
        public Deposit Put(PutRequest r, Func<LootStack, string> verify = null)
        {
            Guid parsed;
            if (r == null || !Guid.TryParseExact(r.Id, "N", out parsed))
                throw new InvalidDataException("Invalid deposit.");
            RequireToken(r.Chest);
            // Deposit ids are checked only against earlier deposits, apart from receipt ids.
            var existing = state.Deposits.FirstOrDefault(x => x.Id == r.Id);
            if (existing != null)
            {
                // The same deposit id with a different chest throws, while a match returns the
                // stored decision, accepted or rejected.
                if (existing.Chest != r.Chest) throw new InvalidDataException("Deposit reused with a different chest.");
                return Codec.Copy(existing);
            }
            var next = Codec.Copy(state);
            var c = next.Chests.FirstOrDefault(x => x.Id == r.Chest);
            // A null reason means accepted; the checks run in order and the first one that fails
            // sets the reason.
            string reason = null;
            // Unlike Take, an unopened chest does not throw: the deposit is stored as rejected
            // with this reason.
            if (c == null) reason = "Open this chest first.";
            else
            {
                // A validation failure turns into a rejection reason instead of escaping.
                try { ValidateStack(r.Item); }
                catch (InvalidDataException) { reason = "That item cannot be stored."; }
                if (reason == null && c.Items.Count >= ChestSlots) reason = "This chest is full.";
                // Bound the saved chest JSON below a fixed size, counting the stored item with its id.
                if (reason == null)
                {
                    var stored = Codec.Copy(r.Item);
                    stored.Id = r.Id;
                    // The item is measured with the transaction id it will be stored under, and
                    // the 2 matches Fit's count header.
                    int size = 2 + c.Items.Sum(Size), item = Size(stored);
                    if (size + item > ShareChars) reason = "That is more than this chest can hold.";
                }
                // verify runs last, only after every built-in check has passed, and any non-null
                // string it returns becomes the rejection reason.
                if (reason == null && verify != null) reason = verify(r.Item);
            }
            // Reason is stored as an empty string on acceptance because Validate requires it to be
            // non-null.
            var d = new Deposit { Id = r.Id, Chest = r.Chest, Accepted = reason == null, Reason = reason ?? "" };
            if (d.Accepted)
            {
                var item = Codec.Copy(r.Item);
                item.Id = r.Id;
                c.Items.Add(item);
            }
            // Accepted and rejected deposits are both recorded and committed, so a retry with the
            // same id gets this decision back.
            next.Deposits.Add(d);
            Commit(next);
            return Codec.Copy(d);
        }

        /// <summary>Confirmed receipts are a permanent idempotency cache, not per-player inventory.</summary>
        public int Outstanding { get { return state.Receipts.Count(x => !x.Confirmed && x.Item != null); } }

        void Commit(PlayerLedgerState next)
        {
            // checked makes a Revision at long.MaxValue throw instead of wrapping.
            next.Revision = checked(state.Revision + 1);
            // Validating the candidate before persisting keeps an invalid state, such as a receipt
            // for a missing chest, from ever being written or adopted.
            Validate(next);
            // persist gets its own copy, and if it throws, the live state is not replaced.
            persist(Codec.Copy(next));
            state = next;
        }

        static void RequireToken(string s)
        {
            // Keys must be 1 to 256 characters long.
            if (string.IsNullOrEmpty(s) || s.Length > 256) throw new InvalidDataException("Invalid key.");
        }

        public static void ValidateStack(LootStack x)
        {
            if (x == null) throw new InvalidDataException("Null item.");
            RequireToken(x.Prefab);
            if (x.Name == null || x.Name.Length > 512 || x.Count < 1 || x.Count > 1000000
                || x.Quality < 1 || string.IsNullOrEmpty(x.Payload) || x.Payload.Length > 131072)
                throw new InvalidDataException("Invalid item.");
        }

        public static void Validate(PlayerLedgerState s)
        {
            // Schema must be from 1 to CurrentSchema, and Revision must not be negative.
            if (s == null || s.Schema < 1 || s.Schema > CurrentSchema || s.Chests == null
                || s.Receipts == null || s.Revision < 0)
                throw new InvalidDataException("Unsupported ledger.");
            RequireToken(s.World);
            RequireToken(s.Actor);
            var chests = new HashSet<string>();
            foreach (var c in s.Chests)
            {
                if (c == null) throw new InvalidDataException("Null chest.");
                RequireToken(c.Id); RequireToken(c.Prefab);
                // A repeated chest id, a null item list or more than 64 items rejects the whole
                // state.
                if (!chests.Add(c.Id) || c.Items == null || c.Items.Count > 64)
                    throw new InvalidDataException("Invalid chest.");
                var stacks = new HashSet<string>();
                foreach (var x in c.Items)
                {
                    ValidateStack(x);
                    RequireToken(x.Id);
                    // Item ids must be unique within one chest; two different chests may reuse the
                    // same id.
                    if (!stacks.Add(x.Id)) throw new InvalidDataException("Duplicate item.");
                }
            }
            // The set is reused to catch repeated receipt ids.
            chests.Clear();
            Guid ignored;
            foreach (var r in s.Receipts)
            {
                if (r == null || !Guid.TryParseExact(r.Id, "N", out ignored) || !chests.Add(r.Id))
                    throw new InvalidDataException("Invalid receipt.");
                RequireToken(r.Chest); RequireToken(r.Entry);
                // Every receipt must name a stored chest.
                if (!s.Chests.Any(c => c.Id == r.Chest)) throw new InvalidDataException("Orphan receipt.");
                // Empty receipts have a null item and skip the item checks.
                if (r.Item != null) ValidateStack(r.Item);
            }
            // A null Deposits list passes here, and the constructor then creates it.
            if (s.Deposits != null)
            {
                chests.Clear();
                foreach (var d in s.Deposits)
                {
                    if (d == null || !Guid.TryParseExact(d.Id, "N", out ignored) || !chests.Add(d.Id)
                        || d.Reason == null)
                        throw new InvalidDataException("Invalid deposit record.");
                    RequireToken(d.Chest);
                }
            }
        }
    }
}
