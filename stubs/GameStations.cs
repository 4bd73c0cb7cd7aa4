// Stand-in for the game (global namespace), which can't be had here: the stations that take fuel,
// ore, food and ammo, and the building pieces that wear. A plain replacement written from the
// plugin's calls (shared/standin.md).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal static class StationUse
{
    public static List<string> Names(IEnumerable<ItemDrop> drops) => drops.Where(d => d != null).Select(d => d.m_itemData.m_shared.m_name).ToList();

    /// <summary>
    /// Takes one item that fits out of the user's inventory: the item given, or with none the first
    /// fitting one. Null, and the user is told, when nothing fits.
    /// </summary>
    public static string TakeOne(Humanoid user, ItemDrop.ItemData item, List<string> fits)
    {
        Inventory inv = user.GetInventory();
        string name = item != null ? (fits.Contains(item.m_shared.m_name) ? item.m_shared.m_name : null)
            : fits.FirstOrDefault(n => inv.HaveItem(n));
        if (name == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
            return null;
        }
        if (item != null) { inv.RemoveItem(item, 1); }
        else { inv.RemoveItem(name, 1); }
        return name;
    }

    public static bool Full(Humanoid user, int have, int max)
    {
        if (have < max) { return false; }
        user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
        return true;
    }
}

public class Switch : MonoBehaviour
{
}

public class Fireplace : MonoBehaviour
{
    public bool m_canRefill = true;
    public bool m_infiniteFuel;
    public bool m_canTurnOff;
    public float m_maxFuel = 10f;
    public ItemDrop m_fuelItem;
    public bool m_off;

    /// <summary>A fire that can be turned off is turned off or on (alt adds fuel instead); else one fuel item goes in.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) { return false; }
        ZDO zdo = GetComponent<ZNetView>().GetZDO();
        float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
        if (m_canTurnOff && !alt && fuel > 0f)
        {
            m_off = !m_off;
            return true;
        }
        if (!m_canRefill || m_infiniteFuel || StationUse.Full(user, Mathf.CeilToInt(fuel), (int)m_maxFuel)) { return false; }
        if (StationUse.TakeOne(user, null, StationUse.Names(new[] { m_fuelItem })) == null) { return false; }
        zdo.Set(ZDOVars.s_fuel, fuel + 1f);
        return true;
    }
}

public class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public ItemDrop m_fuelItem;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public int m_maxFuel = 10;
    public int m_maxOre = 10;
    public int m_fuel;
    /// <summary>The names of the items queued to be processed.</summary>
    public List<string> m_queue = new List<string>();

    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (StationUse.Full(user, m_fuel, m_maxFuel) || StationUse.TakeOne(user, item, StationUse.Names(new[] { m_fuelItem })) == null) { return false; }
        m_fuel++;
        return true;
    }

    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (StationUse.Full(user, m_queue.Count, m_maxOre)) { return false; }
        string name = StationUse.TakeOne(user, item, StationUse.Names(m_conversion.Select(c => c.m_from)));
        if (name == null) { return false; }
        m_queue.Add(name);
        return true;
    }
}

public class CookingStation : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_fuel;
    public int m_slots = 3;
    /// <summary>What cooks on it, with the time it went on.</summary>
    public List<KeyValuePair<ItemConversion, float>> m_cooking = new List<KeyValuePair<ItemConversion, float>>();

    public bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_useFuel || StationUse.Full(user, m_fuel, m_maxFuel)) { return false; }
        if (StationUse.TakeOne(user, item, StationUse.Names(new[] { m_fuelItem })) == null) { return false; }
        m_fuel++;
        return true;
    }

    /// <summary>Takes done food off; else puts the first food the user carries on a free slot.</summary>
    public bool OnInteract(Humanoid user)
    {
        if (HaveDoneItem())
        {
            KeyValuePair<ItemConversion, float> done = m_cooking.First(c => Time.time - c.Value >= c.Key.m_cookTime);
            m_cooking.Remove(done);
            user.GetInventory().AddItem(done.Key.m_to.m_itemData.Clone());
            return true;
        }
        if (StationUse.Full(user, m_cooking.Count, m_slots)) { return false; }
        string name = StationUse.TakeOne(user, null, StationUse.Names(m_conversion.Select(c => c.m_from)));
        if (name == null) { return false; }
        m_cooking.Add(new KeyValuePair<ItemConversion, float>(m_conversion.First(c => c.m_from.m_itemData.m_shared.m_name == name), Time.time));
        return true;
    }

    private bool HaveDoneItem() => m_cooking.Any(c => Time.time - c.Value >= c.Key.m_cookTime);
}

public class Fermenter : MonoBehaviour
{
    public enum Status
    {
        Empty,
        Fermenting,
        Ready
    }

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public float m_fermentationDuration = 2400f;
    /// <summary>The name of the base in it, "" when empty.</summary>
    public string m_content = "";
    private float m_start;

    private Status GetStatus() => m_content.Length == 0 ? Status.Empty
        : Time.time - m_start >= m_fermentationDuration ? Status.Ready : Status.Fermenting;

    /// <summary>An empty fermenter takes the first base the user carries.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || GetStatus() != Status.Empty) { return false; }
        string name = StationUse.TakeOne(user, null, StationUse.Names(m_conversion.Select(c => c.m_from)));
        if (name == null) { return false; }
        m_content = name;
        m_start = Time.time;
        return true;
    }
}

public class ShieldGenerator : MonoBehaviour
{
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public int m_maxFuel = 10;
    public int m_fuel;

    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (StationUse.Full(user, m_fuel, m_maxFuel) || StationUse.TakeOne(user, item, StationUse.Names(m_fuelItems)) == null) { return false; }
        m_fuel++;
        return true;
    }
}

public class Turret : MonoBehaviour
{
    public class AmmoType
    {
        public ItemDrop m_ammo;
    }

    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();
    public int m_maxAmmo = 40;
    private int m_ammo;
    private string m_ammoType = "";

    public int GetAmmo() => m_ammo;

    /// <summary>The name of the ammo prefab it holds.</summary>
    public string GetAmmoType() => m_ammoType;

    /// <summary>Loads one ammo item: a loaded turret only more of the ammo it holds, an empty one any it allows.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (StationUse.Full(user, m_ammo, m_maxAmmo)) { return false; }
        List<ItemDrop> fits = m_allowedAmmo.Select(a => a.m_ammo).Where(a => m_ammo == 0 || a.gameObject.name == m_ammoType).ToList();
        string name = StationUse.TakeOne(user, item, StationUse.Names(fits));
        if (name == null) { return false; }
        m_ammoType = fits.First(a => a.m_itemData.m_shared.m_name == name).gameObject.name;
        m_ammo++;
        return true;
    }
}

/// <summary>A building piece that wears: full health is m_health, the current health is in the ZDO.</summary>
public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;

    public static List<WearNTear> GetAllInstances() => FindObjectsOfType<WearNTear>().ToList();

    public bool Repair()
    {
        ZDO zdo = GetComponent<ZNetView>().GetZDO();
        if (zdo.GetFloat(ZDOVars.s_health, m_health) >= m_health) { return false; }
        zdo.Set(ZDOVars.s_health, m_health);
        return true;
    }
}
