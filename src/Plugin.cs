/*
 * The mod's BepInEx plugin: joins the ledger, the client's journal, the window and the chest
 * markers to the game. Awake binds the settings, builds the managed chest set, patches the game's
 * Container (each managed one gets a ChestVisual when it wakes, and using one opens the player's
 * own roll in a window instead of the shared chest), starts the EpicLoot adapter and registers the
 * network calls. The server keeps one LootLedger per world and player, saved through LedgerFile;
 * it answers views, opens, takes, deposits and syncs. The client keeps the newest view of each
 * chest, a ClientLoot whose journal it saves, and the window.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace HearthShare
{
    [BepInPlugin(Guid, "HearthShare", "1.0.0")]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "hearthshare.personalloot";
        /// <summary>The routed calls: requests the client sends to the server, then the answers.</summary>
        public const string PeekRpc = "HearthShare_Peek", OpenRpc = "HearthShare_Open", TakeRpc = "HearthShare_Take",
            PutRpc = "HearthShare_Put", SyncRpc = "HearthShare_Sync", ResponseRpc = "HearthShare_Response", PageRpc = "HearthShare_Page";

        public static Plugin Instance;
        /// <summary>Chest prefab names whose loot is personal, matched ignoring case.</summary>
        static HashSet<string> managed = new HashSet<string>();

        ConfigEntry<string> epicLoot, marker, additional, excluded;
        ConfigEntry<bool> glow;
        ConfigEntry<float> outlineBrightness;
        Harmony harmony;
        /// <summary>The plugin's folder under BepInEx's config path: ledgers and journals.</summary>
        string folder;

        /// <summary>Server: the loaded ledgers, and the load failures, by world and player.</summary>
        readonly Dictionary<string, LootLedger> ledgers = new Dictionary<string, LootLedger>();
        readonly Dictionary<string, string> refused = new Dictionary<string, string>();

        /// <summary>Client: marker queries are limited to a few a second.</summary>
        readonly TokenBucket queries = new TokenBucket(8, 4);
        readonly Dictionary<string, Response> views = new Dictionary<string, Response>();
        string world = "", actor = "", journal;
        /// <summary>The newest ledger revision the client has seen, and how far its Sync has read.</summary>
        long revision;
        int reached;
        ClientLoot client;
        WindowSession window;
        /// <summary>The chest the window shows, once a use of it has been sent, and the last refusal for it.</summary>
        Container windowChest;
        string notice = "";

        public bool Glow { get { return glow.Value; } }
        public string Marker { get { return marker.Value; } }
        public float OutlineBrightness { get { return MarkerRules.Brightness(outlineBrightness.Value); } }

        void Awake()
        {
            Instance = this;
            epicLoot = Config.Bind("General", "EpicLootIntegration", "Auto", "Auto, Enabled or Disabled: roll personal loot through EpicLoot when it is loaded.");
            glow = Config.Bind("Markers", "Glow", true, "Mark managed chests that have loot waiting.");
            marker = Config.Bind("Markers", "Marker", "Both", "Tint, Outline or Both.");
            outlineBrightness = Config.Bind("Markers", "OutlineBrightness", 1f, "Outline brightness, from 0.1 to 1.");
            additional = Config.Bind("Chests", "AdditionalChests", "", "More chest prefabs whose loot is personal.");
            excluded = Config.Bind("Chests", "ExcludedChests", "", "Chest prefabs whose loot stays shared.");
            var quests = new List<string>();
            managed = ChestCatalog.Build(additional.Value, excluded.Value, quests);
            foreach (string name in quests) Logger.LogWarning("Quest chest " + name + " stays shared.");
            folder = Path.Combine(Paths.ConfigPath, "HearthShare");
            window = new WindowSession(block => GameInput.Blocked = block);

            harmony = new Harmony(Guid);
            harmony.Patch(AccessTools.Method(typeof(Container), "Awake"), postfix: new HarmonyMethod(typeof(Plugin), nameof(Woke)));
            harmony.Patch(AccessTools.Method(typeof(Container), "Interact"), prefix: new HarmonyMethod(typeof(Plugin), nameof(Used)));
            if (epicLoot.Value != "Disabled") EpicLootAdapter.Initialize(harmony);
            Logger.LogInfo("EpicLoot: " + EpicLootAdapter.Describe());

            ZRoutedRpc rpc = ZRoutedRpc.instance;
            rpc.Register(PeekRpc, (sender, json) => Reply(sender, ResponseRpc, View(sender, Codec.Read<string>(json), false)));
            rpc.Register(OpenRpc, (sender, json) => Reply(sender, ResponseRpc, View(sender, Codec.Read<string>(json), true)));
            rpc.Register(TakeRpc, (sender, json) => Reply(sender, ResponseRpc, Take(sender, Codec.Read<TakeRequest>(json))));
            rpc.Register(PutRpc, (sender, json) => Reply(sender, ResponseRpc, Put(sender, Codec.Read<PutRequest>(json))));
            rpc.Register(SyncRpc, (sender, json) => Reply(sender, PageRpc, Sync(sender, Codec.Read<SyncRequest>(json))));
            rpc.Register(ResponseRpc, (sender, json) => Receive(Codec.Read<Response>(json)));
            rpc.Register(PageRpc, (sender, json) => Receive(Codec.Read<SyncPage>(json)));
            Logger.LogInfo("HearthShare started: " + managed.Count + " chest kinds are personal.");
        }

        void OnDisable() { window.Disable(); }

        void OnDestroy() { harmony.UnpatchAll(Guid); }

        public static bool Managed(Container c) { return c != null && managed.Contains(Prefab(c)); }

        public static void Diagnostic(string text)
        {
            if (Instance != null) Instance.Logger.LogInfo(text);
        }

        static string Prefab(Container c) { return c.gameObject.name.Replace("(Clone)", "").Trim(); }

        static string Key(Container c)
        {
            Vector3 p = c.transform.position;
            return ChestKey.Make(Prefab(c), p.x, p.y, p.z);
        }

        /// <summary>Adds the lid marker to each managed container as it wakes.</summary>
        static void Woke(Container __instance)
        {
            if (Managed(__instance)) __instance.gameObject.AddComponent<ChestVisual>();
        }

        /// <summary>Using a managed container asks the server to open it; the shared chest is skipped.</summary>
        static bool Used(Container __instance, ref bool __result)
        {
            if (Instance == null || !Managed(__instance)) return true;
            Instance.windowChest = __instance;
            Instance.Send(OpenRpc, Key(__instance));
            __result = true;
            return false;
        }

        void Send<T>(string rpc, T value) { Reply(ZRoutedRpc.instance.GetServerPeerID(), rpc, value); }

        void Reply<T>(long peer, string rpc, T value) { ZRoutedRpc.instance.InvokeRoutedRPC(peer, rpc, Codec.Json(value)); }

        // ---- Server ----

        /// <summary>
        /// The player's ledger, loaded once. A load that LedgerFile refuses is logged once, and each
        /// later request of that player throws its message, so nothing is ever rolled anew.
        /// </summary>
        LootLedger Ledger(string w, string a)
        {
            string id = w + "\n" + a, error;
            LootLedger ledger;
            if (ledgers.TryGetValue(id, out ledger)) return ledger;
            if (refused.TryGetValue(id, out error)) throw new InvalidDataException(error);
            var file = new LedgerFile(Path.Combine(folder, "ledgers", Codec.Hash(id) + ".ledger"), w, a);
            try { ledger = new LootLedger(file.Load(), file.Save); }
            catch (Exception e)
            {
                refused[id] = e.Message;
                Logger.LogError("Ledger of " + a + " in " + w + " refused: " + e.Message);
                throw new InvalidDataException(e.Message);
            }
            return ledgers[id] = ledger;
        }

        /// <summary>
        /// Runs one request on the sender's ledger and answers with the chest's view; a throw
        /// becomes the answer's Error, with Failed naming the refused request.
        /// </summary>
        Response Serve(long sender, string chest, string failed, Action<LootLedger, Response> act)
        {
            var r = new Response { World = ZNet.instance.GetWorldName(), Actor = ZNet.instance.GetPlayerId(sender), Chest = chest };
            LootLedger ledger = null;
            try
            {
                ledger = Ledger(r.World, r.Actor);
                act(ledger, r);
            }
            catch (Exception e)
            {
                r.Error = e.Message;
                r.Failed = failed;
            }
            if (ledger == null) return r;
            ChestRecord record = ledger.Peek(chest);
            int hidden = 0;
            r.Revision = ledger.Revision;
            r.Opened = record != null;
            if (record != null) r.Items = LootLedger.Fit(record.Items, LootLedger.ShareChars, out hidden);
            r.Hidden = hidden;
            return r;
        }

        /// <summary>A query peeks and never rolls; an open rolls the chest once and shows it.</summary>
        Response View(long sender, string chest, bool open)
        {
            Response answer = Serve(sender, chest, null, (ledger, r) =>
            {
                string prefab;
                float x, y, z;
                if (!ChestKey.TryParse(chest, out prefab, out x, out y, out z) || !managed.Contains(prefab))
                    throw new InvalidDataException("Not a personal chest.");
                if (!open) return;
                // The add-on rolls when the adapter is up; Block's answer refuses the roll first.
                bool addon = EpicLootAdapter.Present && epicLoot.Value != "Disabled";
                ledger.Open(chest, prefab, () =>
                {
                    string block = EpicLootAdapter.Block(epicLoot.Value);
                    if (block != "") throw new InvalidDataException(block);
                    return (addon ? EpicLootAdapter.Roll(prefab, new Vector3(x, y, z))
                        : ZNetScene.instance.GetPrefab(prefab).GetComponent<Container>().m_defaultItems.GetDropListItems()).Select(Stack).ToList();
                }, addon ? "epicloot-personal-v1" : "vanilla-only-v1");
            });
            // An open always shows the window, with the contents or the reason there are none.
            answer.Show = open;
            return answer;
        }

        Response Take(long sender, TakeRequest q)
        {
            return Serve(sender, q.Chest, q.Id, (ledger, r) => r.Receipt = ledger.Take(q));
        }

        /// <summary>A deposit is refused when its custom data holds an inventory.</summary>
        Response Put(long sender, PutRequest q)
        {
            return Serve(sender, q.Chest, q.Id, (ledger, r) => r.Deposit = ledger.Put(q,
                item => ItemRules.InventoryKey(Codec.Read<Dictionary<string, string>>(item.Payload).Keys) ? "Items that hold an inventory cannot be stored." : null));
        }

        SyncPage Sync(long sender, SyncRequest q)
        {
            var page = new SyncPage();
            string w = ZNet.instance.GetWorldName(), a = ZNet.instance.GetPlayerId(sender);
            try { page = Ledger(w, a).Sync(q); }
            catch (Exception e) { page.Error = e.Message; }
            page.World = w;
            page.Actor = a;
            return page;
        }

        /// <summary>A rolled or deposited item as the ledger keeps it; Payload is its custom data.</summary>
        static LootStack Stack(ItemDrop.ItemData d)
        {
            return new LootStack
            {
                Prefab = d.m_dropPrefab.name, Name = d.m_shared.m_name, Count = PickRules.Count(d.m_stack, d.m_shared.m_maxStackSize),
                Quality = d.m_quality, Payload = Codec.Json(d.m_customData)
            };
        }

        // ---- Client ----

        /// <summary>Sends a view query for the chest, unless the client has no token for one.</summary>
        public bool Query(Container c)
        {
            if (!queries.Take(Time.unscaledTime)) return false;
            Send(PeekRpc, Key(c));
            return true;
        }

        /// <summary>The newest view of the chest at the newest revision the client has seen.</summary>
        public Response View(Container c) { return Current(Key(c)); }

        Response Current(string chest)
        {
            Response r;
            return views.TryGetValue(ChestKey.ViewCache(world, actor, chest, revision), out r) ? r : null;
        }

        /// <summary>
        /// Starts the client once the network is up: its journal is loaded, a first Sync asks for
        /// undelivered receipts, and unsettled deposits are sent again.
        /// </summary>
        void Update()
        {
            if (client != null || ZNet.instance == null) return;
            world = ZNet.instance.GetWorldName();
            actor = ZNet.instance.GetPlayerId(ZRoutedRpc.instance.m_id);
            journal = Path.Combine(folder, "journal-" + Codec.Hash(world + "\n" + actor) + ".json");
            client = new ClientLoot(File.Exists(journal) ? Codec.Read<ClientJournal>(File.ReadAllText(journal)) : new ClientJournal());
            SendSync(client.Journal.Applied);
            foreach (PutRequest p in client.Puts()) Send(PutRpc, p);
        }

        void SaveJournal()
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(journal, Codec.Json(client.Journal));
        }

        void SendSync(List<string> confirm)
        {
            Send(SyncRpc, new SyncRequest { From = reached, Confirm = confirm.Take(LootLedger.PageRefs).ToList() });
        }

        /// <summary>Recreates an item from its prefab and Payload and puts it into the inventory.</summary>
        static void Give(LootStack s)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(s.Prefab);
            ItemDrop.ItemData d = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            d.m_dropPrefab = prefab;
            d.m_stack = s.Count;
            d.m_quality = s.Quality;
            d.m_customData = Codec.Read<Dictionary<string, string>>(s.Payload);
            Player.m_localPlayer.GetInventory().AddItem(d);
        }

        void Receive(Response r)
        {
            revision = Math.Max(revision, r.Revision);
            views[ChestKey.ViewCache(r.World, r.Actor, r.Chest, r.Revision)] = r;
            if (client == null) return;
            // A delivered receipt is confirmed with the next Sync.
            if (r.Receipt != null && client.Accept(r.Receipt, Give, SaveJournal)) SendSync(client.Journal.Applied);
            if (client.Abandon(r.Failed)) SaveJournal();
            client.Settle(r.Deposit, Give, SaveJournal);
            if (windowChest == null || Key(windowChest) != r.Chest) return;
            // The window keeps an answer's Error, or a refused deposit's reason, until its next action.
            if (r.Show || r.Receipt != null || r.Deposit != null) notice = "";
            if (r.Error != "") notice = r.Error;
            else if (r.Deposit != null && !r.Deposit.Accepted) notice = "Refused: " + r.Deposit.Reason;
            if (r.Show) window.TryOpen(delegate { });
        }

        void Receive(SyncPage p)
        {
            if (p.Error != "") Logger.LogError("Sync refused: " + p.Error);
            if (client == null || p.World != world || p.Actor != actor) return;
            if (client.Confirmed(p.Confirmed)) SaveJournal();
            List<string> confirm = client.Plan(p);
            // Each request in flight is sent again; the server answers its stored receipt.
            foreach (TakeRequest q in client.Requests()) Send(TakeRpc, q);
            reached = p.Next;
            if (p.More || confirm.Count > 0) SendSync(confirm);
        }

        void OnGUI()
        {
            if (window.IsOpen)
                window.GuardGui(DrawWindow, e => e is ExitGUIException, e => Logger.LogError("HearthShare window closed after a fault: " + e.Message));
        }

        /// <summary>
        /// The personal chest window: the chest's entries on its grid, each a button that takes
        /// it, then the player's items, each a button that deposits it. A click ends the GUI pass.
        /// </summary>
        void DrawWindow()
        {
            string chest = Key(windowChest);
            Response view = Current(chest);
            GUILayout.Label(windowChest.m_name + " (personal)");
            if (notice != "") GUILayout.Label(notice);
            if (view == null) GUILayout.Label("Loading...");
            else
            {
                int width, height;
                ChestGrid.Size(windowChest.m_width, windowChest.m_height, view.Items.Count, out width, out height);
                for (int row = 0; row < height; row++)
                {
                    GUILayout.BeginHorizontal();
                    for (int i = row * width; i < row * width + width; i++)
                    {
                        if (i >= view.Items.Count) GUILayout.Label(".");
                        else if (GUILayout.Button("Take " + view.Items[i].Name + " x" + view.Items[i].Count))
                        {
                            TakeEntry(chest, view.Items[i].Id);
                            GUIUtility.ExitGUI();
                        }
                    }
                    GUILayout.EndHorizontal();
                }
                if (view.Hidden > 0) GUILayout.Label(view.Hidden + " more entries are hidden.");
            }
            foreach (ItemDrop.ItemData item in Player.m_localPlayer.GetInventory().GetAllItems().ToList())
                if (GUILayout.Button("Put " + item.m_shared.m_name + " x" + item.m_stack))
                {
                    Deposit(chest, item);
                    GUIUtility.ExitGUI();
                }
            if (client.Putting(chest) > 0) GUILayout.Label(client.Putting(chest) + " deposits pending.");
            if (GUILayout.Button("Close")) window.Close();
        }

        void TakeEntry(string chest, string entry)
        {
            if (client.Requested(chest, entry)) return;
            TakeRequest q = client.Begin(chest, entry);
            client.Journal.Pending = q;
            SaveJournal();
            Send(TakeRpc, q);
        }

        void Deposit(string chest, ItemDrop.ItemData item)
        {
            PutRequest q = client.BeginPut(chest, Stack(item));
            if (!Player.m_localPlayer.GetInventory().RemoveItem(item))
            {
                client.CancelPut(q.Id);
                return;
            }
            SaveJournal();
            Send(PutRpc, q);
        }
    }
}
