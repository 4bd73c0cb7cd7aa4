// Stand-in for the game (global namespace), which can't be had here: players, items, inventories,
// chests and their network objects, wards, world keys and the language. A plain replacement
// written from the plugin's calls (shared/standin.md).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;

    public PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake() { instance = this; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class PlayerProfile
{
    public long m_playerID = 1001;

    public long GetPlayerID() => m_playerID;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

public class Humanoid : MonoBehaviour
{
    /// <summary>What the character was told, as "TopLeft: text" or "Center: text", for the host to read.</summary>
    public readonly List<string> m_messages = new List<string>();

    protected Inventory m_inventory;

    private void Awake() { m_inventory = new Inventory("Inventory", 8, 4); }

    public Inventory GetInventory() => m_inventory;

    public void Message(MessageHud.MessageType type, string msg) => m_messages.Add(type + ": " + msg);
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_slots;

    public Action m_onChanged;

    public Inventory(string name, int w, int h) { m_slots = w * h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    // Quality -1 is any; with the world level matched an item below the world's level counts for nothing.
    private static bool Fits(ItemDrop.ItemData item, string name, int quality, bool matchWorldLevel)
    {
        return item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)
            && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel);
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (Fits(item, name, quality, matchWorldLevel)) { n += item.m_stack; }
        }
        return n;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name, -1, matchWorldLevel) > 0;

    /// <summary>Stacks the item onto stacks of its kind, then into free slots; false, and nothing added, without room.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = (m_slots - m_inventory.Count) * max;
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (Stacks(i, item)) { room += max - i.m_stack; }
        }
        if (room < item.m_stack) { return false; }
        int left = item.m_stack;
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (left <= 0 || !Stacks(i, item)) { continue; }
            int n = Math.Min(left, max - i.m_stack);
            i.m_stack += n;
            left -= n;
        }
        while (left > 0)
        {
            ItemDrop.ItemData stack = item.Clone();
            stack.m_stack = Math.Min(left, max);
            m_inventory.Add(stack);
            left -= stack.m_stack;
        }
        Changed();
        return true;
    }

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel
            && a.m_stack < a.m_shared.m_maxStackSize;
    }

    /// <summary>Removes up to the amount that is there.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) { break; }
            if (!Fits(item, name, itemQuality, worldLevelBased)) { continue; }
            int n = Math.Min(amount, item.m_stack);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack <= 0) { m_inventory.Remove(item); }
        }
        Changed();
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) { return false; }
        item.m_stack -= amount;
        if (item.m_stack <= 0) { m_inventory.Remove(item); }
        Changed();
        return true;
    }

    private void Changed() => m_onChanged?.Invoke();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    private void Awake() { m_itemData.m_dropPrefab = gameObject; }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public float m_durability = 100f;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 50;
        public float m_maxDurability = 100f;
        public bool m_canBeRepaired = true;
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public
    }

    public int m_width = 5;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public Vagon m_wagon;

    private ZNetView m_nview;
    private Inventory m_inventory;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_inventory = new Inventory("Chest", m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// Reads the contents anew after a change of owner. Every peer of the stand-in shares this one
    /// inventory, so there is nothing to read: its watchers are told that it may have changed.
    /// </summary>
    private void Load() => m_inventory.m_onChanged?.Invoke();

    /// <summary>A press asks the chest's owner to open it.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) { return false; }
        m_nview.InvokeRPC("RPC_RequestOpen", Game.instance.GetPlayerProfile().GetPlayerID());
        return true;
    }

    /// <summary>The owner's answer: a chest in use is refused, else its ownership moves to the asker.</summary>
    private void RPC_RequestOpen(long uid, long playerID)
    {
        bool granted = m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 0;
        if (granted) { m_nview.GetZDO().SetOwner(uid); }
        RPC_OpenResponse(uid, granted);
    }

    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (granted && InventoryGui.instance != null) { InventoryGui.instance.Show(this); }
        else if (!granted && Player.m_localPlayer != null) { Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse"); }
    }
}

public class Vagon : MonoBehaviour
{
    public bool m_inUse;

    public bool InUse() => m_inUse;
}

public class TombStone : MonoBehaviour
{
}

public class Ship : MonoBehaviour
{
}

public class ZNetView : MonoBehaviour
{
    private readonly ZDO m_zdo = new ZDO();

    // An object made here is owned here.
    private void Awake() { m_zdo.SetOwner(ZNet.s_uid); }

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => m_zdo.GetOwner() == ZNet.s_uid;

    public void ClaimOwnership() => m_zdo.SetOwner(ZNet.s_uid);

    /// <summary>
    /// A call to the object's owner. Owned here, or by nobody, it runs here at once: the component
    /// method of that name gets this peer's id and the parameters. Owned by another peer, it is kept
    /// in ZRoutedRpc.s_sent for the host to answer as that peer.
    /// </summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        long owner = m_zdo.GetOwner();
        if (owner != 0L && owner != ZNet.s_uid)
        {
            ZRoutedRpc.s_sent.Add(new ZRoutedRpc.RoutedCall { m_target = owner, m_view = this, m_method = method, m_args = parameters });
            return;
        }
        object[] args = new object[parameters.Length + 1];
        args[0] = ZNet.s_uid;
        parameters.CopyTo(args, 1);
        foreach (MonoBehaviour c in gameObject.GetComponents<MonoBehaviour>())
        {
            System.Reflection.MethodInfo m = c.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (m != null) { m.Invoke(c, args); }
        }
    }
}

public class ZDO
{
    private long m_owner;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();

    public long GetOwner() => m_owner;

    public void SetOwner(long uid) => m_owner = uid;

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;

    public void Set(int hash, int value) => m_ints[hash] = value;

    public void Set(int hash, float value) => m_floats[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_inUse = 1;
    public static readonly int s_health = 2;
    public static readonly int s_fuel = 3;
}

public struct ZDOID
{
}

/// <summary>A ward: inside its radius only the players it admits have access.</summary>
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;
    public List<long> m_permitted = new List<long>();

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
        foreach (PrivateArea area in FindObjectsOfType<PrivateArea>())
        {
            float r = area.m_radius + radius;
            if ((area.transform.position - point).sqrMagnitude <= r * r && !area.m_permitted.Contains(me)) { return false; }
        }
        return true;
    }
}

public enum GlobalKeys
{
    NoCraftCost,
    NoBuildCost,
    NoWorkbench
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    private void Awake() { instance = this; }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);

    internal static bool Key(GlobalKeys key) => instance != null && instance.GetGlobalKey(key);
}

public class DLCMan : MonoBehaviour
{
    public static DLCMan instance;

    public List<string> m_installed = new List<string>();

    private void Awake() { instance = this; }

    public bool IsDLCInstalled(string name) => m_installed.Contains(name);
}

public class Localization : MonoBehaviour
{
    public static Localization instance;

    public string m_language = "English";
    /// <summary>The words of the selected language, as "$item_wood" to "Wood".</summary>
    public Dictionary<string, string> m_words = new Dictionary<string, string>();

    private void Awake() { instance = this; }

    public string GetSelectedLanguage() => m_language;

    public string Localize(string text) => text != null && m_words.TryGetValue(text, out string word) ? word : text;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() { instance = this; }

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p != null && p.name == name);
}
