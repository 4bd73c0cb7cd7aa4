// The host's part: does what the loader does to start the plugin, makes a small world in the
// stand-in of the game (stubs/), and drives it as the player and the frame loop would.
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

// The loader: each plugin class of the plugin's assembly goes on a GameObject of its own, and its
// Awake runs at once.
Assembly assembly = Assembly.Load("ChestReach");
foreach (System.Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null))
{
    new GameObject(type.Name).AddComponent(type);
}

// The world: the game, the network session, the crafting panel and the console.
new GameObject("_GameMain").AddComponent<Game>();
new GameObject("ZNet").AddComponent<ZNet>();
new GameObject("InventoryGui").AddComponent<InventoryGui>();
new GameObject("Console").AddComponent<Console>();
Localization words = new GameObject("Localization").AddComponent<Localization>();
words.m_words["$item_wood"] = "Wood";
words.m_words["$item_resin"] = "Resin";
words.m_words["$item_torch"] = "Torch";

ItemDrop Item(string name)
{
    ItemDrop drop = new GameObject(name).AddComponent<ItemDrop>();
    drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
    return drop;
}

ItemDrop.ItemData Stack(ItemDrop drop, int count)
{
    ItemDrop.ItemData item = drop.m_itemData.Clone();
    item.m_stack = count;
    return item;
}

ItemDrop wood = Item("Wood"), resin = Item("Resin"), torch = Item("Torch");

GameObject benchObject = new GameObject("piece_workbench(Clone)");
benchObject.AddComponent<ZNetView>();
CraftingStation bench = benchObject.AddComponent<CraftingStation>();

// The local player at the workbench, with one wood and no resin.
Player player = new GameObject("Player").AddComponent<Player>();
player.transform.position = new Vector3(2f, 0f, 0f);
Player.m_localPlayer = player;
player.m_currentStation = bench;
player.GetInventory().AddItem(Stack(wood, 1));

// A chest 12 m from the workbench, built by the player, holding resin.
GameObject chestObject = new GameObject("piece_chest_wood(Clone)");
chestObject.transform.position = new Vector3(12f, 0f, 0f);
chestObject.AddComponent<ZNetView>();
chestObject.AddComponent<Piece>().m_creator = Game.instance.GetPlayerProfile().GetPlayerID();
Container chest = chestObject.AddComponent<Container>();
chest.GetInventory().AddItem(Stack(resin, 5));

Recipe recipe = new Recipe
{
    m_item = torch,
    m_resources = new[]
    {
        new Piece.Requirement { m_resItem = wood, m_amount = 1 },
        new Piece.Requirement { m_resItem = resin, m_amount = 2 }
    }
};

Frames.Run(0.5f);

Console.instance.TryRunCommand("chestreach status");
System.Console.WriteLine("> " + string.Join("\n", Console.instance.m_lines));

string Counts() => "player: wood " + player.GetInventory().CountItems("$item_wood") + ", resin " + player.GetInventory().CountItems("$item_resin")
    + ", torch " + player.GetInventory().CountItems("$item_torch") + "; chest: resin " + chest.GetInventory().CountItems("$item_resin");

System.Console.WriteLine("Before the craft: " + Counts());
InventoryGui.instance.Show();
InventoryGui.instance.m_selectedRecipe = recipe;
InventoryGui.instance.OnCraftPressed();
for (int frame = 0; frame < 100 && player.GetInventory().CountItems("$item_torch") == 0; frame++)
{
    Frames.Step();
}
System.Console.WriteLine("Messages: " + string.Join(" | ", player.m_messages));
System.Console.WriteLine("After the craft: " + Counts());
