using System;
using System.IO;
using System.Linq;
using BepInEx;
using ChestReach;
using UnityEngine;
using Xunit;

// The game's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChestReach.Tests
{
    /// <summary>
    /// A small world in the stand-in, with the plugin started first as the loader starts it: the
    /// local player 2 m from a workbench at the origin.
    /// </summary>
    public abstract class World : IDisposable
    {
        protected const long Me = 1001;
        protected const long Other = 7;

        protected BaseUnityPlugin plugin;
        protected readonly Player player;
        protected readonly CraftingStation bench;

        protected World()
        {
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            Load();
            new GameObject("_GameMain").AddComponent<Game>();
            new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
            new GameObject("DLCMan").AddComponent<DLCMan>();
            new GameObject("ZNet").AddComponent<ZNet>();
            new GameObject("ZNetScene").AddComponent<ZNetScene>();
            new GameObject("InventoryGui").AddComponent<InventoryGui>();
            new GameObject("Hud").AddComponent<Hud>();
            new GameObject("Console").AddComponent<Console>();
            new GameObject("Localization").AddComponent<Localization>();
            bench = Piece<CraftingStation>("piece_workbench", 0f);
            player = new GameObject("Player").AddComponent<Player>();
            player.transform.position = new Vector3(2f, 0f, 0f);
            Player.m_localPlayer = player;
        }

        /// <summary>The loader's part: the plugin goes on a GameObject and its Awake runs.</summary>
        protected void Load()
        {
            plugin = (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(typeof(ChestReachPlugin));
        }

        public void Dispose()
        {
            Frames.Clear();
            ZRoutedRpc.s_sent.Clear();
            ManualLogSource.Lines.Clear();
            Game.m_worldLevel = 0;
        }

        protected static ItemDrop Item(string name)
        {
            ItemDrop drop = new GameObject(name).AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            Localization.instance.m_words[drop.m_itemData.m_shared.m_name] = name;
            ZNetScene.instance.m_prefabs.Add(drop.gameObject);
            return drop;
        }

        protected static ItemDrop.ItemData Stack(ItemDrop drop, int count)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_stack = count;
            return item;
        }

        protected void Give(ItemDrop drop, int count) => player.GetInventory().AddItem(Stack(drop, count));

        protected int Has(ItemDrop drop) => player.GetInventory().CountItems(drop.m_itemData.m_shared.m_name);

        protected static int Count(Container chest, ItemDrop drop) => chest.GetInventory().CountItems(drop.m_itemData.m_shared.m_name);

        /// <summary>A player-built component with its network object, at x metres along the x axis.</summary>
        protected static T Piece<T>(string prefab, float x, long creator = Me) where T : Component
        {
            GameObject go = new GameObject(prefab + "(Clone)");
            go.transform.position = new Vector3(x, 0f, 0f);
            go.AddComponent<ZNetView>();
            go.AddComponent<Piece>().m_creator = creator;
            return go.AddComponent<T>();
        }

        protected static Container Chest(float x, params (ItemDrop item, int count)[] items) => Chest("piece_chest_wood", x, items);

        protected static Container Chest(string prefab, float x, params (ItemDrop item, int count)[] items)
        {
            Container chest = Piece<Container>(prefab, x);
            foreach ((ItemDrop item, int count) in items) { chest.GetInventory().AddItem(Stack(item, count)); }
            return chest;
        }

        protected static void OwnedByOther(Container chest) => chest.GetComponent<ZNetView>().GetZDO().SetOwner(Other);

        /// <summary>Answers the open requests sent to the other peer, as that peer; a grant gives the chest away first.</summary>
        protected static int Answer(bool granted)
        {
            ZRoutedRpc.RoutedCall[] calls = ZRoutedRpc.s_sent.Where(c => c.m_method == "RPC_RequestOpen").ToArray();
            foreach (ZRoutedRpc.RoutedCall call in calls)
            {
                ZRoutedRpc.s_sent.Remove(call);
                if (granted) { call.m_view.GetZDO().SetOwner(ZNet.s_uid); }
                call.m_view.GetComponent<Container>().RPC_OpenResponse(Other, granted);
            }
            return calls.Length;
        }

        protected static Recipe Recipe(ItemDrop makes, params (ItemDrop item, int amount)[] needs) => new Recipe
        {
            m_item = makes,
            m_resources = needs.Select(n => new Piece.Requirement { m_resItem = n.item, m_amount = n.amount, m_amountPerLevel = n.amount }).ToArray()
        };

        /// <summary>The player presses craft at the panel; the frames run for the given seconds.</summary>
        protected static void Craft(Recipe recipe, float seconds = 1.5f)
        {
            InventoryGui.instance.Show();
            InventoryGui.instance.m_selectedRecipe = recipe;
            InventoryGui.instance.OnCraftPressed();
            Frames.Run(seconds);
        }

        /// <summary>Sets a setting as a user would, from its text in the file.</summary>
        protected void Set(string section, string key, string text) => plugin.Config[section, key].SetSerializedValue(text);

        /// <summary>Types 'chestreach status' into the console and returns the reply.</summary>
        protected static string Status()
        {
            Console.instance.TryRunCommand("chestreach status");
            return Console.instance.m_lines.Last();
        }

        protected string LastMessage => player.m_messages.LastOrDefault() ?? "";
    }
}
