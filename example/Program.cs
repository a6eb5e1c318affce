/*
 * The host's part and no more: sets up the stand-in game (network, player, prefabs), loads the
 * plugins through the stand-in chainloader as BepInEx would, and reads the player's actions from
 * standard input, one a line. Each line runs a few frames, then prints what changed: new log
 * lines, each chest's marker, the personal window's text and whether input is blocked.
 * Usage: Example DATA_FOLDER [--epicloot]   (settings, ledgers and journals live in DATA_FOLDER)
 */
using BepInEx.Bootstrap;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace HearthShare.Example
{
    public sealed class Game
    {
        /// <summary>
        /// Each command line is followed by this many frames. "frames N" steps N minus this first,
        /// so "frames 20" runs 15 frames and then 5, 20 in all; any N below 5 still gives 5, as
        /// Frames does nothing for zero or less.
        /// </summary>
        public const int FramesPerLine = 5;
        readonly List<string> plugins = new List<string>();
        public readonly List<Container> Chests = new List<Container>();
        /// <summary>
        /// Holds the last text printed under each label ("chest #i", "window", "input"), so that
        /// Show prints a label only when its text changes.
        /// </summary>
        readonly Dictionary<string, string> shown = new Dictionary<string, string>();
        /// <summary>
        /// Counts the Logger lines already printed; Run prints only the lines added after this
        /// count.
        /// </summary>
        int logged;
        public Player Player;

        public Game(string data, bool epicLoot)
        {
            // Unloads plugins and resets the engine, the log and the scene singletons before
            // anything new is created.
            Chainloader.Unload();
            Engine.Reset();
            Logger.Lines.Clear();
            ZNetScene.instance = new ZNetScene();
            ZoneSystem.instance = new ZoneSystem();
            MaterialMan.instance = new MaterialMan();
            GameInput.Blocked = false;
            // The plugins take their settings folder from this path; HearthShare keeps its ledgers
            // and journals under its own subfolder of it.
            BepInEx.Paths.ConfigPath = Path.GetFullPath(data);
            Player = new GameObject("Player").AddComponent<Player>();
            // EpicLoot's path is added before HearthShare's when it is asked for.
            if (epicLoot) plugins.Add(Path.Combine(AppContext.BaseDirectory, "EpicLoot.dll"));
            plugins.Add(Path.Combine(AppContext.BaseDirectory, "HearthShare.dll"));
            Start();
        }

        /// <summary>
        /// A new ZNet is made before the plugins load. HearthShare's Update starts its client only
        /// once ZNet.instance is set.
        /// </summary>
        void Start()
        {
            new GameObject("ZNet").AddComponent<ZNet>();
            Chainloader.Load(plugins);
        }

        /// <summary>Unloads the plugins and loads them again, with a new network, as the next start would.</summary>
        public void Restart()
        {
            Chainloader.Unload();
            // The old network object is destroyed, so Start always adds a fresh ZNet.
            UnityEngine.Object.Destroy(ZNet.instance.gameObject);
            Start();
        }

        public void Frames(int n) { for (int i = 0; i < n; i++) Engine.Step(); }

        /// <summary>An inactive prefab: the game copies from it, and it never wakes.</summary>
        static GameObject Prefab(string name)
        {
            // Prefabs are registered by name. Spawn, Give and the plugin's Give all look them up
            // through ZNetScene.GetPrefab.
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            ZNetScene.instance.AddPrefab(prefab);
            return prefab;
        }

        public void DefineItem(string name, int maxStack)
        {
            GameObject prefab = Prefab(name);
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = name;
            drop.m_itemData.m_shared.m_maxStackSize = maxStack;
            // The item points back at its own prefab, because Plugin.Stack reads the prefab name
            // from m_dropPrefab.
            drop.m_itemData.m_dropPrefab = prefab;
        }

        /// <summary>Drops are "item:min-max"; picks is "min-max", the number of drops rolled.</summary>
        public void DefineChest(string name, int width, int height, string picks, IEnumerable<string> drops)
        {
            Container c = Prefab(name).AddComponent<Container>();
            c.m_name = name;
            c.m_width = width;
            c.m_height = height;
            // For example, picks "1-3" gives m_dropMin 1 and m_dropMax 3, and "2" gives 2 for
            // both.
            c.m_defaultItems.m_dropMin = Range(picks)[0];
            c.m_defaultItems.m_dropMax = Range(picks)[1];
            foreach (string drop in drops)
            {
                // Each drop must be "item:range". A drop with no colon leaves part[1] out of range
                // and throws.
                string[] part = drop.Split(':');
                c.m_defaultItems.m_drops.Add(new DropTable.DropData
                {
                    m_item = ZNetScene.instance.GetPrefab(part[0]), m_stackMin = Range(part[1])[0], m_stackMax = Range(part[1])[1], m_weight = 1
                });
            }
        }

        /// <summary>
        /// Takes the first and last numbers of a dash-separated text: "5-15" gives {5, 15}, "4"
        /// gives {4, 4} and "1-2-3" gives {1, 3}.
        /// </summary>
        static int[] Range(string text)
        {
            int[] r = text.Split('-').Select(int.Parse).ToArray();
            return new[] { r[0], r[r.Length - 1] };
        }

        /// <summary>A chest from its prefab, with a body and a lid mesh, as the game spawns it.</summary>
        public Container Spawn(string name, Vector3 position)
        {
            Container prefab = ZNetScene.instance.GetPrefab(name).GetComponent<Container>();
            // The "(Clone)" suffix matches how spawned chests are named; HearthShare and EpicLoot
            // both strip it to find the prefab name.
            var chest = new GameObject(prefab.name + "(Clone)");
            chest.transform.position = position;
            // Marker later lists the tint of these two children by their names, "body" and "lid".
            Part(chest, "body", new Bounds(new Vector3(0, 0.3f, 0), new Vector3(1, 0.6f, 0.6f)));
            Part(chest, "lid", new Bounds(new Vector3(0, 0.7f, 0), new Vector3(1, 0.2f, 0.6f)));
            Container c = chest.AddComponent<Container>();
            c.m_name = prefab.m_name;
            c.m_width = prefab.m_width;
            c.m_height = prefab.m_height;
            c.m_defaultItems = prefab.m_defaultItems;
            // A chest's index in Chests is the number that "use" takes and that "chest #" prints.
            Chests.Add(c);
            return c;
        }

        static void Part(GameObject chest, string name, Bounds bounds)
        {
            var part = new GameObject(name);
            part.transform.SetParent(chest.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "chest_" + name, bounds = bounds };
            part.AddComponent<MeshRenderer>();
        }

        /// <summary>
        /// With a null key the item gets no custom data. "give" passes an empty value when only a
        /// key is given.
        /// </summary>
        public void Give(string name, int count, string key, string value)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = count;
            if (key != null) item.m_customData[key] = value;
            Player.GetInventory().AddItem(item);
        }

        /// <summary>Runs one input line and returns what changed.</summary>
        public string Run(string line)
        {
            string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # return nothing and run no frames.
            if (w.Length == 0 || w[0].StartsWith("#")) return "";
            // Coordinates are parsed with the invariant culture, so "1.5" reads the same under any
            // locale.
            Func<int, float> f = i => float.Parse(w[i], CultureInfo.InvariantCulture);
            var said = new List<string>();
            switch (w[0])
            {
                case "item": DefineItem(w[1], int.Parse(w[2])); break;
                case "chest": DefineChest(w[1], int.Parse(w[2]), int.Parse(w[3]), w[4], w.Skip(5)); break;
                // Chests.Count is read before Spawn adds the chest, so the printed number is the
                // new chest's index, for example "chest #0 TreasureChest_meadows(Clone)".
                case "spawn": said.Add("chest #" + Chests.Count + " " + Spawn(w[1], new Vector3(f(2), f(3), f(4))).name); break;
                case "move": Player.transform.position = new Vector3(f(1), f(2), f(3)); break;
                case "frames": Frames(int.Parse(w[1]) - FramesPerLine); break;
                case "use":
                    Container used = Chests[int.Parse(w[1])];
                    // For a managed chest, HearthShare's Interact prefix sends an open request and
                    // skips the game's Interact. The line below is printed only when m_inUse ends
                    // up set.
                    used.Interact(Player, false, false);
                    if (used.m_inUse) said.Add("the game's shared chest opened: " + used.GetInventory().GetAllItems().Count + " items");
                    break;
                case "click": Engine.Click(string.Join(" ", w.Skip(1))); break;
                case "give": Give(w[1], int.Parse(w[2]), w.Length > 3 ? w[3] : null, w.Length > 4 ? w[4] : ""); break;
                case "inventory": said.Add("inventory: " + string.Join(", ", Player.GetInventory().GetAllItems().Select(i => i.m_shared.m_name + " x" + i.m_stack))); break;
                case "restart": Restart(); break;
                case "lose": ZRoutedRpc.instance.Lose(w.Length > 1 ? w[1] : ""); break;
                // For example, "kill Eikthyr" sets the key defeated_eikthyr, which the EpicLoot
                // gate check reads.
                case "kill": ZoneSystem.instance.SetGlobalKey("defeated_" + w[1].ToLowerInvariant()); break;
                // An unknown command returns at once, with no frames run and no state printed.
                default: return "unknown command: " + w[0] + "\n";
            }
            // Frames run after every command, so the report below includes what the plugins did
            // during them.
            Frames(FramesPerLine);
            said.AddRange(Logger.Lines.Skip(logged));
            logged = Logger.Lines.Count;
            for (int i = 0; i < Chests.Count; i++) Show(said, "chest #" + i, Marker(Chests[i]));
            // Each line the window drew is printed indented on its own line; a window that drew
            // nothing reads "closed".
            Show(said, "window", Engine.Drawn.Count == 0 ? "closed" : "\n  " + string.Join("\n  ", Engine.Drawn));
            Show(said, "input", GameInput.Blocked ? "blocked" : "free");
            return string.Concat(said.Select(s => s + "\n"));
        }

        void Show(List<string> said, string what, string now)
        {
            string before;
            // A label seen for the first time is always printed.
            if (shown.TryGetValue(what, out before) && before == now) return;
            shown[what] = now;
            said.Add(what + ": " + now);
        }

        /// <summary>The tint set on the chest's parts and its outline's colour, alpha left out as it pulses.</summary>
        public static string Marker(Container c)
        {
            // A child counts as tinted only if MaterialMan holds a _Color value for its game
            // object. The inactive children are searched too.
            var tint = c.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject)
                .Where(g => MaterialMan.instance.values.ContainsKey(g) && MaterialMan.instance.values[g].ContainsKey(ShaderProps._Color))
                .Select(g => g.name + " " + Rgb(MaterialMan.instance.values[g][ShaderProps._Color])).ToList();
            // Only the first enabled LineRenderer counts as the outline.
            LineRenderer line = c.GetComponentsInChildren<LineRenderer>(true).FirstOrDefault(l => l.enabled);
            // With a tint and an outline, this reads "tint lid (r, g, b); outline (r, g, b)". With
            // neither, the text is empty and becomes "no marker".
            string text = (tint.Count > 0 ? "tint " + string.Join(", ", tint) : "") + (tint.Count > 0 && line != null ? "; " : "")
                + (line != null ? "outline " + Rgb(line.startColor) : "");
            return text == "" ? "no marker" : text;
        }

        /// <summary>
        /// Two decimals with the invariant culture keep the output the same on every machine.
        /// </summary>
        static string Rgb(Color c) { return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", c.r, c.g, c.b); }

        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Example DATA_FOLDER [--epicloot]");
                // Exits with code 2 when no data folder is given.
                Environment.Exit(2);
            }
            var game = new Game(args[0], args.Contains("--epicloot"));
            // The first report is printed before any input is read. It includes the plugins' load
            // log and the first state of the window and input.
            Console.Write(game.Run("frames " + FramesPerLine));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Each input line is echoed before its report, so the output reads as a
                // transcript.
                Console.WriteLine("> " + line);
                Console.Write(game.Run(line));
            }
        }
    }
}
