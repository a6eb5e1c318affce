/*
 * Stand-in for the game's own types, not the game: only the members that HearthShare, the example
 * and the add-on stand-in call. Prefabs are inactive objects in ZNetScene; a container's drop
 * table rolls item copies from them; the player has an inventory; MaterialMan records the values
 * set on each object. The routed RPC is a local game that hosts its own world: server and client
 * share one process and one peer id, and ZNet delivers the queued calls once a frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
        }
    }
}

public sealed class Inventory
{
    readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
    public bool AddItem(ItemDrop.ItemData item) { items.Add(item); return true; }
    public bool RemoveItem(ItemDrop.ItemData item) { return items.Remove(item); }
    public List<ItemDrop.ItemData> GetAllItems() { return items; }
}

public sealed class DropTable
{
    static readonly System.Random random = new System.Random();
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1, m_dropMax = 1;

    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin, m_stackMax;
        public float m_weight;
    }

    /// <summary>Rolls m_dropMin to m_dropMax picks by weight, each a copy of its item prefab's data.</summary>
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var result = new List<ItemDrop.ItemData>();
        float total = m_drops.Sum(d => d.m_weight);
        for (int n = random.Next(m_dropMin, m_dropMax + 1); n > 0 && total > 0; n--)
        {
            float pick = (float)random.NextDouble() * total;
            DropData drop = m_drops.First(d => (pick -= d.m_weight) < 0 || d.Equals(m_drops.Last()));
            ItemDrop.ItemData item = drop.m_item.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = drop.m_item;
            item.m_stack = random.Next(drop.m_stackMin, drop.m_stackMax + 1);
            result.Add(item);
        }
        return result;
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 3, m_height = 2;
    public DropTable m_defaultItems = new DropTable();
    /// <summary>Set when the game's own shared chest window is opened on this container.</summary>
    public bool m_inUse;
    Inventory m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { m_inventory = new Inventory(); }

    public Inventory GetInventory() { return m_inventory; }

    /// <summary>Opens the game's shared chest window.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Player user, bool hold, bool alt)
    {
        m_inUse = true;
        return true;
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    readonly Inventory m_inventory = new Inventory();

    void Awake() { m_localPlayer = this; }
    public Inventory GetInventory() { return m_inventory; }
}

/// <summary>The game's input block, held while a mod's window is open.</summary>
public static class GameInput
{
    public static bool Blocked;
}

public sealed class MaterialMan
{
    public static MaterialMan instance = new MaterialMan();
    public readonly Dictionary<GameObject, Dictionary<int, Color>> values = new Dictionary<GameObject, Dictionary<int, Color>>();

    public void SetValue(GameObject go, int property, Color value)
    {
        if (!values.ContainsKey(go)) values[go] = new Dictionary<int, Color>();
        values[go][property] = value;
    }

    public void ResetValue(GameObject go, int property)
    {
        if (values.ContainsKey(go)) values[go].Remove(property);
    }
}

public static class ShaderProps
{
    public static readonly int _Color = 1, _EmissionColor = 2;
}

public sealed class ZNetScene
{
    public static ZNetScene instance = new ZNetScene();
    readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

    public void AddPrefab(GameObject prefab) { prefabs[prefab.name] = prefab; }

    public GameObject GetPrefab(string name)
    {
        GameObject prefab;
        return prefabs.TryGetValue(name, out prefab) ? prefab : null;
    }
}

/// <summary>The world's global keys, such as a killed boss's.</summary>
public sealed class ZoneSystem
{
    public static ZoneSystem instance = new ZoneSystem();
    readonly HashSet<string> keys = new HashSet<string>();
    public void SetGlobalKey(string name) { keys.Add(name); }
    public bool GetGlobalKey(string name) { return keys.Contains(name); }
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public string m_worldName = "world", m_playerId = "player";

    void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public string GetWorldName() { return m_worldName; }

    /// <summary>The stable id of the player behind a peer.</summary>
    public string GetPlayerId(long peer) { return m_playerId; }

    void Update() { ZRoutedRpc.instance.Deliver(); }
}

public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public readonly long m_id = 1;
    readonly Dictionary<string, Action<long, string>> handlers = new Dictionary<string, Action<long, string>>();
    readonly Queue<KeyValuePair<string, string>> queue = new Queue<KeyValuePair<string, string>>();
    string lose;

    public long GetServerPeerID() { return m_id; }

    /// <summary>A later registration under the same name replaces the earlier one.</summary>
    public void Register(string method, Action<long, string> handler) { handlers[method] = handler; }

    public void InvokeRoutedRPC(long target, string method, string arg)
    {
        queue.Enqueue(new KeyValuePair<string, string>(method, arg));
    }

    /// <summary>The next message delivered (of that method, when one is named) is dropped.</summary>
    public void Lose(string method) { lose = method; }

    /// <summary>Delivers the calls queued before this frame; their answers wait for the next.</summary>
    public void Deliver()
    {
        for (int n = queue.Count; n > 0; n--)
        {
            KeyValuePair<string, string> call = queue.Dequeue();
            if (lose != null && (lose == "" || lose == call.Key)) { lose = null; continue; }
            Action<long, string> handler;
            if (handlers.TryGetValue(call.Key, out handler)) handler(m_id, call.Value);
        }
    }
}
