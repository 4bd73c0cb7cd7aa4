// Stand-in for the game (global namespace), which can't be had here: the player's crafting and
// building, the crafting panel and the build HUD with their requirement rows, the console and the
// windows that take typing. A plain replacement written from the plugin's calls (shared/standin.md).
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class Player : Humanoid
{
    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild
    }

    public static Player m_localPlayer;

    public Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public CraftingStation m_currentStation;
    public bool m_noPlacementCost;
    /// <summary>A building tool in hand: the selected piece is placed with the Mouse0 key.</summary>
    public bool m_placeMode;
    public Piece m_selectedPiece;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public bool NoCostCheat() => m_noPlacementCost;

    public bool InPlaceMode() => m_placeMode;

    public bool InRepairMode() => m_placeMode && m_selectedPiece != null && m_selectedPiece.m_repairPiece;

    public Piece GetSelectedPiece() => m_selectedPiece;

    private static string Name(Piece.Requirement req) => req.m_resItem.m_itemData.m_shared.m_name;

    // Upgrade-only materials count only at a station that upgrades, the others only where it does not;
    // by hand, upgrade-only materials never count.
    private bool Counts(Piece.Requirement req) => req.m_resItem != null
        && (m_currentStation != null ? m_currentStation.m_upgrader == req.m_upgraderResource : !req.m_upgraderResource);

    /// <summary>
    /// IsKnown: every material is known. CanAlmostBuild: the piece's station is known and some of each
    /// material is carried. CanBuild: the station is in range (unless NoWorkbench), and all materials are
    /// carried unless the build is free. A DLC piece needs its DLC.
    /// </summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode == RequirementMode.IsKnown)
        {
            foreach (Piece.Requirement req in piece.m_resources)
            {
                if (req.m_resItem != null && !m_knownMaterial.Contains(Name(req))) { return false; }
            }
            return true;
        }
        if (piece.m_craftingStation != null)
        {
            string station = piece.m_craftingStation.m_name;
            if (mode == RequirementMode.CanAlmostBuild ? !m_knownStations.ContainsKey(station)
                : CraftingStation.HaveBuildStationInRange(station, transform.position) == null && !ZoneSystem.Key(GlobalKeys.NoWorkbench))
            {
                return false;
            }
        }
        if (piece.m_dlc.Length > 0 && (DLCMan.instance == null || !DLCMan.instance.IsDLCInstalled(piece.m_dlc))) { return false; }
        if (mode == RequirementMode.CanBuild && FreeBuild(piece)) { return true; }
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null || req.m_amount <= 0) { continue; }
            if (mode == RequirementMode.CanAlmostBuild ? !m_inventory.HaveItem(Name(req)) : m_inventory.CountItems(Name(req)) < req.m_amount)
            {
                return false;
            }
        }
        return true;
    }

    private bool FreeBuild(Piece piece) => NoCostCheat() || ZoneSystem.Key(piece.FreeBuildKey());

    private void Update() => UpdatePlacement(true, Time.deltaTime);

    /// <summary>The frame's placement input: the Mouse0 key places the selected piece.</summary>
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (takeInput && InPlaceMode() && m_selectedPiece != null && !InRepairMode() && Input.GetKeyDown(KeyCode.Mouse0))
        {
            TryPlacePiece(m_selectedPiece);
        }
    }

    /// <summary>Checks the requirements, places a copy of the piece where the player stands, and consumes the materials.</summary>
    public bool TryPlacePiece(Piece piece)
    {
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        GameObject go = new GameObject(piece.gameObject.name + "(Clone)");
        go.transform.position = transform.position;
        Piece placed = go.AddComponent<Piece>();
        placed.m_resources = piece.m_resources;
        placed.m_craftingStation = piece.m_craftingStation;
        placed.m_creator = Game.instance.GetPlayerProfile().GetPlayerID();
        if (!FreeBuild(piece)) { ConsumeResources(piece.m_resources, 0, -1, 1); }
        return true;
    }

    /// <summary>
    /// Whether the inventory holds each material that counts here for the quality level and the amount,
    /// or with discover whether each is known. A recipe that needs only one ingredient needs one of them.
    /// </summary>
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount)
    {
        bool any = false;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (!Counts(req)) { continue; }
            bool have = discover ? m_knownMaterial.Contains(Name(req))
                : m_inventory.CountItems(Name(req)) >= req.GetAmount(qualityLevel) * amount;
            if (have) { any = true; }
            else if (!piece.m_requireOnlyOneIngredient) { return false; }
        }
        return !piece.m_requireOnlyOneIngredient || any;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (!Counts(req)) { continue; }
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) { m_inventory.RemoveItem(Name(req), amount, itemQuality); }
        }
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;

        /// <summary>Quality 1 (or none) costs m_amount; each later level m_amountPerLevel per level above the first.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public string m_dlc = "";
    public bool m_repairPiece;
    public bool m_removePiece;
    public EffectList m_placeEffect = new EffectList();
    /// <summary>The player id of the builder; 0 for a piece the world placed.</summary>
    public long m_creator;

    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;

    public bool IsPlacedByPlayer() => m_creator != 0L;

    public long GetCreator() => m_creator;
}

/// <summary>Visual and sound effects; not rebuilt, so making one does nothing.</summary>
public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID spawnData = default(ZDOID))
    {
        return new GameObject[0];
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public bool m_requireOnlyOneIngredient;
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "$piece_workbench";
    public bool m_upgrader;
    public float m_rangeBuild = 20f;

    /// <summary>A station of that name whose build range reaches the point.</summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation s in FindObjectsOfType<CraftingStation>())
        {
            if (s.m_name == name && (s.transform.position - point).sqrMagnitude <= s.m_rangeBuild * s.m_rangeBuild) { return s; }
        }
        return null;
    }
}

public class UITooltip : MonoBehaviour
{
    public string m_text = "";
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public int m_multiCraftAmount = 1;
    public float m_craftDuration = 1f;
    /// <summary>What the player chose in the panel: the recipe, the item to upgrade, the multi-craft toggle.</summary>
    public Recipe m_selectedRecipe;
    public ItemDrop.ItemData m_selectedUpgradeItem;
    public bool m_multiCraft;
    public Transform[] m_recipeRequirementList;
    public Container m_currentContainer;

    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private bool m_multiCrafting;
    private float m_craftTimer = -1f;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        m_recipeRequirementList = RequirementRows(4);
    }

    /// <summary>Rows of a requirement list: each with a tooltip and a 'res_amount' text.</summary>
    public static Transform[] RequirementRows(int count)
    {
        Transform[] rows = new Transform[count];
        for (int i = 0; i < count; i++)
        {
            GameObject row = new GameObject("res");
            row.AddComponent<UITooltip>();
            GameObject amount = new GameObject("res_amount");
            amount.AddComponent<TMP_Text>();
            amount.transform.parent = row.transform;
            rows[i] = row.transform;
        }
        return rows;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container = null)
    {
        m_visible = true;
        m_currentContainer = container;
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
        m_craftTimer = -1f;
    }

    private void Update()
    {
        if (m_visible && Player.m_localPlayer != null) { UpdateRecipe(Player.m_localPlayer, Time.deltaTime); }
    }

    private int Quality(ItemDrop.ItemData upgrade) => upgrade == null ? 1 : upgrade.m_quality + 1;

    private int Amount(bool multiCraft) => multiCraft ? m_multiCraftAmount : 1;

    private static bool FreeCraft(Player player) => player.NoCostCheat() || ZoneSystem.Key(GlobalKeys.NoCraftCost);

    /// <summary>The craft button: starts the craft timer, when the player has what the recipe needs.</summary>
    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        if (m_selectedRecipe == null || player == null) { return; }
        int amount = Amount(m_multiCraft);
        if (!FreeCraft(player) && !player.HaveRequirementItems(m_selectedRecipe, false, Quality(m_selectedUpgradeItem), amount)) { return; }
        m_craftRecipe = m_selectedRecipe;
        m_craftUpgradeItem = m_selectedUpgradeItem;
        m_multiCrafting = m_multiCraft;
        m_craftTimer = 0f;
    }

    /// <summary>Sets up the selected recipe's rows, and runs the craft timer: when it is over, DoCrafting.</summary>
    public void UpdateRecipe(Player player, float dt)
    {
        if (m_selectedRecipe != null)
        {
            for (int i = 0; i < m_recipeRequirementList.Length; i++)
            {
                Piece.Requirement req = i < m_selectedRecipe.m_resources.Length ? m_selectedRecipe.m_resources[i] : null;
                SetupRequirement(m_recipeRequirementList[i], req, player, true, Quality(m_selectedUpgradeItem), Amount(m_multiCraft));
            }
        }
        if (m_craftTimer < 0f || m_craftRecipe == null) { return; }
        m_craftTimer += dt;
        if (m_craftTimer < m_craftDuration) { return; }
        m_craftTimer = -1f;
        DoCrafting(player);
    }

    /// <summary>Checks the requirements, makes or upgrades the item, then consumes the materials.</summary>
    private void DoCrafting(Player player)
    {
        int quality = Quality(m_craftUpgradeItem);
        int amount = Amount(m_multiCrafting);
        bool free = FreeCraft(player);
        if (!free && !player.HaveRequirementItems(m_craftRecipe, false, quality, amount))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        if (m_craftUpgradeItem != null)
        {
            m_craftUpgradeItem.m_quality = quality;
        }
        else
        {
            ItemDrop.ItemData made = m_craftRecipe.m_item.m_itemData.Clone();
            made.m_stack = m_craftRecipe.m_amount * amount;
            player.GetInventory().AddItem(made);
        }
        if (!free) { player.ConsumeResources(m_craftRecipe.m_resources, quality, -1, amount); }
    }

    /// <summary>The repair button.</summary>
    public void OnRepairPressed() => RepairOneItem();

    // A worn item that can be repaired, while the player is at a crafting station.
    private static ItemDrop.ItemData Repairable()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.GetCurrentCraftingStation() == null) { return null; }
        return player.GetInventory().GetAllItems().Find(i => i.m_shared.m_canBeRepaired && i.m_durability < i.m_shared.m_maxDurability);
    }

    private bool HaveRepairableItems() => Repairable() != null;

    private void RepairOneItem()
    {
        ItemDrop.ItemData item = Repairable();
        if (item == null)
        {
            if (Player.m_localPlayer != null) { Player.m_localPlayer.Message(MessageHud.MessageType.Center, "No more items to repair"); }
            return;
        }
        item.m_durability = item.m_shared.m_maxDurability;
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Repaired " + item.m_shared.m_name);
    }

    /// <summary>
    /// Fills a requirement row: the amount needed in 'res_amount' (red when the inventory lacks it)
    /// and the material's name in the tooltip. False for a row that is not shown.
    /// </summary>
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        TMP_Text amount = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        UITooltip tooltip = elementRoot.GetComponent<UITooltip>();
        amount.text = "";
        tooltip.m_text = "";
        if (req == null || req.m_resItem == null) { return false; }
        int need = req.GetAmount(quality) * craftMultiplier;
        if (need <= 0) { return false; }
        string name = req.m_resItem.m_itemData.m_shared.m_name;
        tooltip.m_text = Localization.instance != null ? Localization.instance.Localize(name) : name;
        amount.text = need.ToString();
        amount.color = player.GetInventory().CountItems(name) < need ? new Color(1f, 0f, 0f) : new Color(1f, 1f, 1f);
        return true;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public BuildUi m_buildUi = new BuildUi();
    public Transform[] m_requirementItems;

    public class BuildUi
    {
        public bool SearchFieldFocused;
    }

    private void Awake()
    {
        instance = this;
        m_requirementItems = InventoryGui.RequirementRows(4);
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null && player.InPlaceMode()) { SetupPieceInfo(player.GetSelectedPiece()); }
    }

    /// <summary>Sets up the requirement rows of the selected piece.</summary>
    public void SetupPieceInfo(Piece piece)
    {
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            Piece.Requirement req = piece != null && i < piece.m_resources.Length ? piece.m_resources[i] : null;
            InventoryGui.SetupRequirement(m_requirementItems[i], req, Player.m_localPlayer, false, 0, 1);
        }
    }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    private static readonly Dictionary<string, ConsoleCommand> s_commands = new Dictionary<string, ConsoleCommand>();

    /// <summary>What the terminal shows, for the host to read.</summary>
    public readonly List<string> m_lines = new List<string>();

    public class ConsoleCommand
    {
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            m_action = action;
            s_commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Args = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }
    }

    public void AddString(string text) => m_lines.Add(text);

    /// <summary>A typed line runs the command that its first word names.</summary>
    public void TryRunCommand(string text)
    {
        AddString(text);
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (args.Args.Length > 0 && s_commands.TryGetValue(args.Args[0], out ConsoleCommand command)) { command.RunAction(args); }
        else { AddString("Unknown command"); }
    }
}

public class Console : Terminal
{
    public static Console instance;

    public bool m_visible;

    private void Awake() { instance = this; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Chat : Terminal
{
    public static Chat instance;

    public bool m_focused;

    private void Awake() { instance = this; }

    public bool HasFocus() => m_focused;
}

/// <summary>A window that takes the keys while it is open; one instance of each kind.</summary>
public abstract class Window<T> : MonoBehaviour where T : Window<T>
{
    public static T instance;

    public bool m_visible;

    protected void Awake() { instance = (T)this; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Menu : Window<Menu>
{
}

public class TextInput : Window<TextInput>
{
}

public class StoreGui : Window<StoreGui>
{
}

public class Minimap : Window<Minimap>
{
    public static bool InTextInput() => IsVisible();
}
