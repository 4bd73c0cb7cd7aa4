/*
 * Lets crafting, building, station filling and repair in the game draw materials from storage
 * containers near the player or the crafting station. Harmony patches on game methods hand off to
 * instance methods of the plugin singleton, and each patch passes its exceptions to Fail, which
 * makes the mod inert after MaxErrors of them. Containers index themselves as they wake.
 * Requirement checks read a cached Stock of eligible boxes in range. Before a craft or placement
 * spends, the plugin takes network ownership of each planned box, waiting across frames for remote
 * owners, and the ConsumeResources prefix then removes the missing amounts from the owned boxes.
 * Settings are config entries that a server can override on clients through a routed RPC, and they
 * are read through Eff.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ChestReach
{
    /// <summary>
    /// The Guid here also names the Harmony instance, so UnpatchSelf in OnDestroy removes only the
    /// patches made under this id.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class ChestReachPlugin : BaseUnityPlugin
    {
        public const string Guid = "velvalor.chestreach";
        public const string Name = "ChestReach";
        public const string Version = "0.1.0";

        /// <summary>
        /// Seconds between two runs of UpdateBuildPrefetch; the selected piece is checked at most
        /// this often.
        /// </summary>
        private const float PrefetchInterval = 0.5f;
        /// <summary>
        /// A chest the prefetch already asked for is not asked again for this many seconds.
        /// </summary>
        private const float PrefetchRepeat = 5f;
        /// <summary>
        /// Upper clamp, in meters, for the crafting, building and station ranges; also the default
        /// radius of the area repair, whose own clamp reaches 100.
        /// </summary>
        private const float MaxRange = 50f;
        /// <summary>
        /// Seconds a craft may be held while chest owners answer; after that BeforeDoCrafting gives
        /// up with the busy message.
        /// </summary>
        private const float CraftWait = 4f;
        /// <summary>
        /// Number of Fail calls after which the mod goes inert; the count is never reset while the
        /// game runs.
        /// </summary>
        private const int MaxErrors = 25;
        /// <summary>
        /// Seconds after which UpdateOwnership treats an unanswered ownership request as refused.
        /// </summary>
        private const float RequestTimeout = 3f;
        /// <summary>
        /// Seconds during which Acquire returns Failed for a chest that refused or did not answer,
        /// instead of asking again.
        /// </summary>
        private const float RefusedPause = 5f;
        /// <summary>
        /// Damaged pieces repaired per frame from the area repair queue, so a large repair is
        /// spread over several frames.
        /// </summary>
        private const int RepairsPerFrame = 3;

        // ---- translations --------------------------------------------

        private static readonly Dictionary<string, string[]> Texts =
            new Dictionary<string, string[]>
        {
            { "fetching", new[] { "Taking materials from the chests nearby... press again",
                                  "Беру материалы из сундуков рядом... нажмите ещё раз" } },
            { "waiting", new[] { "Waiting for the chests nearby...",
                                 "Жду сундуки рядом..." } },
            { "busy", new[] { "A chest nearby is in use or did not answer",
                              "Сундук рядом занят или не ответил" } },
            { "short", new[] { "Not enough in the chests nearby: {0}",
                               "Не хватает в сундуках рядом: {0}" } },
            { "invfull", new[] { "No room in the inventory for {0}",
                                 "Нет места в инвентаре для {0}" } },
            { "repaired", new[] { "Items repaired: {0}", "Починено предметов: {0}" } },
            { "area", new[] { "Pieces repaired: {0}", "Починено построек: {0}" } },
            { "area_none", new[] { "Nothing to repair nearby",
                                   "Рядом нечего чинить" } },
            { "area_station", new[] { "; {0} need a crafting station that reaches you",
                                      "; {0} требуют станцию, достающую до вас" } },
            { "taken", new[] { "From the chests: {0}", "Из сундуков: {0}" } },
            { "tooltip", new[] { "In inventory: {0} · In chests nearby: {1}",
                                 "В инвентаре: {0} · В сундуках рядом: {1}" } }
        };

        // ---- settings --------------------------------------------------

        private readonly List<ConfigEntryBase> _synced = new List<ConfigEntryBase>();
        /// <summary>
        /// Local list of excluded prefab names, compared ignoring case; ReadExcluded refills it
        /// each time the setting changes.
        /// </summary>
        private readonly HashSet<string> _excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each entry wrapped in Synced can be replaced by a server value through Eff; Debug, the
        /// area repair key, the display entries and SyncConfig are read only from the local file.
        /// </summary>
        private ConfigEntry<bool> _cfgEnabled;
        private ConfigEntry<bool> _cfgDebug;

        private ConfigEntry<bool> _cfgCraft;
        private ConfigEntry<float> _cfgCraftRange;

        private ConfigEntry<bool> _cfgBuild;
        private ConfigEntry<float> _cfgBuildRange;

        private ConfigEntry<bool> _cfgRefuel;
        private ConfigEntry<bool> _cfgLoad;
        private ConfigEntry<bool> _cfgCook;
        private ConfigEntry<float> _cfgStationRange;

        private ConfigEntry<bool> _cfgCarts;
        private ConfigEntry<bool> _cfgShips;
        private ConfigEntry<bool> _cfgWorldChests;
        private ConfigEntry<bool> _cfgWardAll;
        private ConfigEntry<string> _cfgExcluded;

        private ConfigEntry<bool> _cfgRepairAll;
        private ConfigEntry<bool> _cfgAreaRepair;
        private ConfigEntry<KeyboardShortcut> _cfgAreaRepairKey;
        private ConfigEntry<float> _cfgAreaRepairRadius;

        private ConfigEntry<bool> _cfgShowTotal;
        private ConfigEntry<bool> _cfgShowTaken;
        private ConfigEntry<bool> _cfgTooltip;
        private ConfigEntry<Color> _cfgCoveredColor;
        /// <summary>
        /// Colour used for an amount that only the chests make up; MigrateConfig writes it over a
        /// saved CoveredDefaultV1.
        /// </summary>
        private static readonly Color CoveredDefault = new Color(0.30f, 0.72f, 1.00f);
        /// <summary>
        /// Colour that MigrateConfig looks for in the file and replaces with CoveredDefault.
        /// </summary>
        private static readonly Color CoveredDefaultV1 = new Color(0.62f, 0.83f, 1.00f);

        private ConfigEntry<bool> _cfgSync;

        /// <summary>
        /// Effective ranges: the server value when one applies, otherwise the local one, clamped to
        /// 1..MaxRange. A server value is not checked by the config range, so the clamp matters: a
        /// server value of 80 gives 50.
        /// </summary>
        private float CraftRange { get { return Mathf.Clamp(Eff(_cfgCraftRange), 1f, MaxRange); } }
        private float BuildRange { get { return Mathf.Clamp(Eff(_cfgBuildRange), 1f, MaxRange); } }
        private float StationRange { get { return Mathf.Clamp(Eff(_cfgStationRange), 1f, MaxRange); } }

        /// <summary>
        /// A feature works only while the mod is Ready (not disabled by errors, master switch on)
        /// and its own switch is on, both read through Eff.
        /// </summary>
        private bool CraftOn { get { return Ready && Eff(_cfgCraft); } }
        private bool BuildOn { get { return Ready && Eff(_cfgBuild); } }

        // ---- server sync ----------------------------------------------------------------------------

        private const string RpcName = "velvalor.chestreach.config";
        /// <summary>
        /// First int of every settings packet; OnConfigPacket drops a packet whose version differs
        /// and keeps the local settings.
        /// </summary>
        private const int PacketVersion = 1;

        /// <summary>
        /// Values parsed from the last server packet, keyed by the local entry they override; an
        /// entry absent from here keeps its local value.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, object> _serverValues =
            new Dictionary<ConfigEntryBase, object>();
        /// <summary>
        /// Excluded prefab names parsed from the server's ExcludedPrefabs text.
        /// </summary>
        private readonly HashSet<string> _serverExcluded =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set once a valid packet from the server has been applied; ResetWorld clears it when the
        /// network object is destroyed.
        /// </summary>
        private bool _serverSynced;
        /// <summary>
        /// Set by any local setting change; the next Update calls FlushSync.
        /// </summary>
        private bool _syncDirty;

        /// <summary>
        /// The excluded list in effect, read by Eligible and the status text.
        /// </summary>
        private HashSet<string> Excluded
        {
            get
            {
                // The server list applies only when a packet was applied and carried
                // ExcludedPrefabs; otherwise the local list is used, even while other settings
                // come from the server.
                return _serverSynced && _serverValues.ContainsKey(_cfgExcluded)
                    ? _serverExcluded
                    : _excluded;
            }
        }

        /// <summary>
        /// Adds the entry to the synced list and returns it, so binding and registering fit in one
        /// expression. The order of _synced is the order in which BuildPacket writes the entries.
        /// </summary>
        private ConfigEntry<T> Synced<T>(ConfigEntry<T> e)
        {
            _synced.Add(e);
            return e;
        }

        /// <summary>
        /// Binds a RangeMeters entry in the given section with a 20 m default, limited by the
        /// config system to 1..MaxRange, and registers it for sync. Three sections call it, so the
        /// same key exists under each of them.
        /// </summary>
        private ConfigEntry<float> Range(string section, string what)
        {
            return Synced(Config.Bind(section, "RangeMeters", 20f,
                new ConfigDescription(what, new AcceptableValueRange<float>(1f, MaxRange))));
        }

        /// <summary>
        /// Awake calls this first: Eff, the properties and every patch read these fields, which
        /// stay null until they are bound here.
        /// </summary>
        private void BindConfig()
        {
            _cfgEnabled = Synced(Config.Bind("01 General", "Enabled", true,
                "Master switch. Off: crafting, building, stations and repair are vanilla."));
            // Not synced: Debug() reads this local value directly.
            _cfgDebug = Config.Bind("01 General", "Debug", false,
                "Log every chest request and every take.");

            _cfgCraft = Synced(Config.Bind("02 Crafting", "Enabled", true,
                "Craft and upgrade with materials from the chests around the crafting station (around you when crafting by hand). Your inventory is used first."));
            _cfgCraftRange = Range("02 Crafting", "Chests up to this far from the crafting station count.");

            _cfgBuild = Synced(Config.Bind("03 Building", "Enabled", true,
                "Build with materials from the chests around you: hammer, hoe, cultivator. Your inventory is used first."));
            _cfgBuildRange = Range("03 Building", "Chests up to this far from you count.");

            _cfgRefuel = Synced(Config.Bind("04 Stations", "Refuel", true,
                "With nothing to put in in your inventory, take one fuel item from a chest: fires, torches and lamps, smelter and oven fuel, the shield generator, ballista ammo."));
            _cfgLoad = Synced(Config.Bind("04 Stations", "LoadOre", true,
                "The same for what smelters process: ore into the smelter and furnace, wood into the charcoal kiln, flax and barley into the spinning wheel and windmill, sap into the eitr refinery."));
            _cfgCook = Synced(Config.Bind("04 Stations", "Cook", true,
                "The same for food: cooking stations, the oven, and mead bases into the fermenter."));
            _cfgStationRange = Range("04 Stations", "Chests up to this far from the station count.");

            _cfgCarts = Synced(Config.Bind("05 Chests", "IncludeCarts", true,
                "Take from carts."));
            _cfgShips = Synced(Config.Bind("05 Chests", "IncludeShips", true,
                "Take from the storage of ships."));
            _cfgWorldChests = Synced(Config.Bind("05 Chests", "IncludeWorldChests", true,
                "Take from chests the world placed (dungeons, villages), not only from those built by players."));
            _cfgWardAll = Synced(Config.Bind("05 Chests", "RequireWardAccess", false,
                "Require access to the ward for every chest. The game asks it only of the chests that check wards; those are always respected."));
            _cfgExcluded = Synced(Config.Bind("05 Chests", "ExcludedPrefabs", "",
                "Chest prefabs never taken from, comma separated. Example: piece_chest_private,piece_chest_blackmetal"));
            // Each change of the local value is parsed again, and ReadExcluded also bumps
            // _indexVersion so cached stocks are rebuilt with the new list; the call below fills
            // the set from the file at start.
            _cfgExcluded.SettingChanged += delegate { ReadExcluded(); };
            ReadExcluded();

            _cfgRepairAll = Synced(Config.Bind("06 Repair", "RepairAll", true,
                "One press of the repair button at a station repairs every item it can, not one."));
            _cfgAreaRepair = Synced(Config.Bind("06 Repair", "AreaRepair", true,
                "The key below repairs the damaged buildings around you, as the hammer would one by one: wards and the crafting station a piece needs are respected, nothing is spent."));
            // Not passed to Synced, so the key is always the local one.
            _cfgAreaRepairKey = Config.Bind("06 Repair", "AreaRepairKey",
                new KeyboardShortcut(KeyCode.Semicolon),
                "Key for the area repair. Ignored while typing or in a menu.");
            // The default is MaxRange (50), but this entry allows up to 100; StartAreaRepair
            // clamps to the same 1..100.
            _cfgAreaRepairRadius = Synced(Config.Bind("06 Repair", "AreaRepairRadius", MaxRange,
                new ConfigDescription("Radius of the area repair, meters.",
                    new AcceptableValueRange<float>(1f, 100f))));

            // Display entries are read with .Value, not Eff, so each player keeps their own.
            _cfgShowTotal = Config.Bind("07 Display", "ShowAvailableAmount", true,
                "A material in a recipe or a piece reads 'available/needed': what you carry plus what is in the chests nearby, over what it takes. Off: only the amount needed, as in vanilla.");
            _cfgShowTaken = Config.Bind("07 Display", "ShowTakenMessage", true,
                "After a craft or a placement, a line in the top-left message log says what was taken from the chests.");
            _cfgTooltip = Config.Bind("07 Display", "ShowCountsInTooltip", true,
                "The tooltip of a material in a recipe or a piece tells how many you carry and how many are in the chests nearby.");
            _cfgCoveredColor = Config.Bind("07 Display", "CoveredColor", CoveredDefault,
                "Colour of a material amount that your inventory alone does not cover but the chests nearby do.");

            // Read only on the server, in FlushSync, OnPeerInfo and SendConfigLater.
            _cfgSync = Config.Bind("08 Sync", "SyncConfig", true,
                "The server sends its settings of sections 01-06 (except the key) to every connecting client with the mod and again when they change; the client uses them while connected. Players without the mod are never affected. Off on the server: every client uses its own file. Has no effect on a client.");
            // Runs after every bind, since it reads and writes _cfgCoveredColor.
            MigrateConfig();
            // A change to any entry of the file, display entries included, marks sync dirty;
            // FlushSync then invalidates cached stocks and, on a server, resends the whole packet.
            Config.SettingChanged += delegate { _syncDirty = true; };
        }

        private void MigrateConfig()
        {
            // A file saved with the earlier default still holds the old colour.
            Color c = _cfgCoveredColor.Value;
            // Each colour channel is compared within 0.01 rather than exactly; alpha is not
            // compared.
            if (Mathf.Abs(c.r - CoveredDefaultV1.r) < 0.01f
                && Mathf.Abs(c.g - CoveredDefaultV1.g) < 0.01f
                && Mathf.Abs(c.b - CoveredDefaultV1.b) < 0.01f)
            {
                _cfgCoveredColor.Value = CoveredDefault;
            }
        }

        /// <summary>
        /// Refills the local excluded set and bumps _indexVersion, which makes every cached Stock
        /// stale because GetStock compares versions.
        /// </summary>
        private void ReadExcluded()
        {
            ReadList(_cfgExcluded.Value, _excluded);
            _indexVersion++;
        }

        /// <summary>
        /// Clears the set, then adds each trimmed, non-empty part split at commas or semicolons.
        /// Example: " a ,;b " splits into " a ", "" and "b ", giving {a, b}. Null or empty text
        /// leaves the set empty.
        /// </summary>
        private static void ReadList(string text, HashSet<string> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(text)) { return; }
            foreach (string part in text.Split(new[] { ',', ';' }))
            {
                string p = part.Trim();
                if (p.Length > 0) { into.Add(p); }
            }
        }

        /// <summary>
        /// Reads a setting as it is in effect on this peer.
        /// </summary>
        private T Eff<T>(ConfigEntry<T> e)
        {
            object v;
            // The server value is used only when synced and it holds a value of type T for this
            // entry; otherwise the local value. A server value that failed to parse is absent from
            // the table, so the local one applies.
            return _serverSynced && _serverValues.TryGetValue(e, out v) && v is T ? (T)v : e.Value;
        }

        // ---- state --------------------------------------------------------------------------------

        public static ChestReachPlugin Instance;

        /// <summary>
        /// Created in Awake and unpatched in OnDestroy.
        /// </summary>
        private Harmony _harmony;
        /// <summary>
        /// Counts every Fail call, repeats of an already logged error included; once
        /// _disabledByErrors is set, Update and most patches return at once.
        /// </summary>
        private int _errorCount;
        private bool _disabledByErrors;
        /// <summary>
        /// Keys of errors already written with a stack trace, so a repeating error is logged in
        /// full only once.
        /// </summary>
        private readonly HashSet<string> _loggedErrors = new HashSet<string>();

        /// <summary>
        /// Every registered container still alive, in registration order; _byContainer maps each
        /// container to its Box and Prune keeps both the same size.
        /// </summary>
        private readonly List<Box> _boxes = new List<Box>();
        private readonly Dictionary<Container, Box> _byContainer = new Dictionary<Container, Box>();
        /// <summary>
        /// Bumped by any change that can alter what a Stock should hold: inventory changes,
        /// registration, removal, reload and settings. GetStock rebuilds any cached stock with an
        /// older version.
        /// </summary>
        private int _indexVersion;

        /// <summary>
        /// Up to eight recently built stocks, oldest first; see GetStock.
        /// </summary>
        private readonly List<Stock> _stocks = new List<Stock>();

        /// <summary>
        /// Open ownership requests by container; Acquire adds them and UpdateOwnership closes them.
        /// </summary>
        private readonly Dictionary<Container, Request> _requests = new Dictionary<Container, Request>();
        /// <summary>
        /// Boxes that refused or timed out, with the time until which Acquire returns Failed
        /// without asking.
        /// </summary>
        private readonly Dictionary<Box, float> _refusedUntil = new Dictionary<Box, float>();
        /// <summary>
        /// When the player last pressed use on each container by hand; emptied as a whole once it
        /// passes 32 entries.
        /// </summary>
        private readonly Dictionary<Container, float> _manualAt = new Dictionary<Container, float>();

        /// <summary>
        /// Last centre message and when it was shown, so Tell drops the same text within a second.
        /// </summary>
        private string _lastMessage;
        private float _lastMessageTime;

        /// <summary>
        /// Plan of boxes set just before a craft or placement spends; BeforeConsume reads and
        /// clears it, and several patches clear it so it never outlives one call.
        /// </summary>
        private ConsumeContext _consume;
        /// <summary>
        /// True while a craft waits for chest owners, which makes the UpdateRecipe postfix keep the
        /// craft timer set; _craftHoldStart holds when the wait began, or -1 when there is none.
        /// </summary>
        private bool _craftHold;
        private float _craftHoldStart = -1f;

        /// <summary>
        /// Time of the next allowed prefetch run, and when the prefetch last asked for each box.
        /// </summary>
        private float _nextPrefetch;
        private readonly Dictionary<Box, float> _prefetched = new Dictionary<Box, float>();

        /// <summary>
        /// Guards BeforeRepairOne against the nested RepairOneItem calls it makes itself.
        /// </summary>
        private bool _repairingAll;
        /// <summary>
        /// Counters for the area repair message: pieces repaired, and pieces skipped because their
        /// crafting station is not in range.
        /// </summary>
        private int _repairDone;
        private int _repairNoStation;
        /// <summary>
        /// Pieces waiting for the area repair, nearest first.
        /// </summary>
        private readonly Queue<WearNTear> _repairQueue = new Queue<WearNTear>();

        /// <summary>
        /// A station use waiting for a chest's ownership; there is only one, and a newer one
        /// replaces it.
        /// </summary>
        private StationRetry _stationRetry;

        /// <summary>
        /// True only while Hud.SetupPieceInfo runs, so requirement rows built then use the build
        /// range around the player instead of the craft range around the station.
        /// </summary>
        private bool _rowsForBuild;

        // ---- reflection ---------------------------------------------------------------------------

        private static FieldInfo _containerView;
        /// <summary>
        /// _containerView reads a container's network view and _containerLoad runs its Load;
        /// FindReflection throws when either is missing, which leaves the mod inert.
        /// </summary>
        private static MethodInfo _containerLoad;

        /// <summary>
        /// Crafting panel state read in CraftJob, the craft timer written while a craft is held,
        /// and the player's known stations read for the CanAlmostBuild check.
        /// </summary>
        private static FieldInfo _craftRecipe;
        private static FieldInfo _craftUpgradeItem;
        private static FieldInfo _multiCrafting;
        private static FieldInfo _craftTimer;
        private static FieldInfo _knownStations;

        /// <summary>
        /// Used by BeforeRepairOne to loop the game's own single-item repair.
        /// </summary>
        private static MethodInfo _haveRepairable;
        private static MethodInfo _repairOne;

        /// <summary>
        /// Station handlers that a StationRetry calls again once its chest is owned, plus the
        /// cooking and fermenter state checks read by their prefixes.
        /// </summary>
        private static MethodInfo _smelterAddOre;
        private static MethodInfo _smelterAddFuel;
        private static MethodInfo _cookingInteract;
        private static MethodInfo _cookingAddFuel;
        private static MethodInfo _cookingHaveDone;
        private static MethodInfo _fermenterStatus;
        private static MethodInfo _shieldAddFuel;

        /// <summary>
        /// Looks members up by name with AccessTools, which gives null for a name it cannot find.
        /// Only the container pair stops Awake, since neither the index nor ownership can work
        /// without them; any other missing member shows up later as an exception that its patch
        /// passes to Fail.
        /// </summary>
        private void FindReflection()
        {
            _containerView = AccessTools.Field(typeof(Container), "m_nview");
            _containerLoad = AccessTools.Method(typeof(Container), "Load");

            _craftRecipe = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
            _craftUpgradeItem = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
            _multiCrafting = AccessTools.Field(typeof(InventoryGui), "m_multiCrafting");
            _craftTimer = AccessTools.Field(typeof(InventoryGui), "m_craftTimer");
            _knownStations = AccessTools.Field(typeof(Player), "m_knownStations");

            _haveRepairable = AccessTools.Method(typeof(InventoryGui), "HaveRepairableItems");
            _repairOne = AccessTools.Method(typeof(InventoryGui), "RepairOneItem");

            _smelterAddOre = AccessTools.Method(typeof(Smelter), "OnAddOre");
            _smelterAddFuel = AccessTools.Method(typeof(Smelter), "OnAddFuel");
            _cookingInteract = AccessTools.Method(typeof(CookingStation), "OnInteract");
            _cookingAddFuel = AccessTools.Method(typeof(CookingStation), "OnAddFuelSwitch");
            _cookingHaveDone = AccessTools.Method(typeof(CookingStation), "HaveDoneItem");
            _fermenterStatus = AccessTools.Method(typeof(Fermenter), "GetStatus");
            _shieldAddFuel = AccessTools.Method(typeof(ShieldGenerator), "OnAddFuel");

            if (_containerView == null || _containerLoad == null)
            {
                throw new MissingMemberException("Container.m_nview / Container.Load not found: the game has changed, ChestReach cannot work.");
            }
        }

        // ---- index --------------------------------------------------------------------------------

        /// <summary>One chest of the index, with its item counts kept until it changes.</summary>
        internal sealed class Box
        {
            /// <summary>
            /// Network view and inventory captured once in Register; Piece is null for a container
            /// without one.
            /// </summary>
            public Container C;
            public Inventory Inv;
            public ZNetView View;
            public Piece Piece;
            /// <summary>
            /// Prefab is the object name without "(Clone)", matched against the excluded list.
            /// Tomb, Cart, Ship and World sort the container for Eligible; World means neither cart
            /// nor ship and not placed by a player.
            /// </summary>
            public string Prefab;
            public bool Tomb;
            public bool Cart;
            public bool Ship;
            public bool World;

            /// <summary>
            /// Starts true so the first Count recounts; the inventory change hook set in Register
            /// sets it again on every change.
            /// </summary>
            public bool Dirty = true;
            /// <summary>
            /// World level the counts were made for; int.MinValue forces a recount on first use,
            /// and any later change of Game.m_worldLevel forces another.
            /// </summary>
            public int WorldLevel = int.MinValue;
            public readonly Dictionary<string, int> Counts = new Dictionary<string, int>();

            /// <summary>
            /// Holds when the container object still exists (Unity's null check) and its network
            /// view is valid; Prune drops boxes for which this is false.
            /// </summary>
            public bool Alive
            {
                get { return C != null && View != null && View.IsValid(); }
            }

            /// <summary>
            /// This client owns the chest's network object; Take, LiveCovers and BeforeStation read
            /// or change live contents only in owned chests.
            /// </summary>
            public bool Owned
            {
                get { return Alive && View.IsOwner(); }
            }

            public Vector3 Pos
            {
                get { return C.transform.position; }
            }

            /// <summary>
            /// Recounts only when stale; a name the chest does not hold counts 0.
            /// </summary>
            public int Count(string name)
            {
                if (Dirty || WorldLevel != Game.m_worldLevel)
                {
                    Recount();
                }
                int n;
                return Counts.TryGetValue(name, out n) ? n : 0;
            }

            /// <summary>
            /// Rebuilds Counts by item name, summing stacks. Example: stacks of 30 and 20 of one
            /// item at the current world level give 50, and a stack below the world level adds
            /// nothing. A null inventory leaves the counts empty but not dirty.
            /// </summary>
            public void Recount()
            {
                Counts.Clear();
                Dirty = false;
                WorldLevel = Game.m_worldLevel;
                if (Inv == null) { return; }
                foreach (ItemDrop.ItemData item in Inv.GetAllItems())
                {
                    if (item == null || item.m_shared == null) { continue; }
                    // The same rule as Inventory.HaveItem: an item below the
                    // world level counts for nothing.
                    if (item.m_worldLevel < Game.m_worldLevel) { continue; }
                    int n;
                    Counts.TryGetValue(item.m_shared.m_name, out n);
                    Counts[item.m_shared.m_name] = n + item.m_stack;
                }
            }
        }

        /// <summary>The usable chests around a point and what they hold together.</summary>
        internal sealed class Stock
        {
            /// <summary>
            /// Center, Range, Version and Time identify a cache entry in GetStock; Boxes are sorted
            /// nearest first, and Total sums the Counts of all Boxes by item name.
            /// </summary>
            public Vector3 Center;
            public float Range;
            public int Version;
            public float Time;
            public readonly List<Box> Boxes = new List<Box>();
            public readonly Dictionary<string, int> Total = new Dictionary<string, int>();

            public int Count(string name)
            {
                int n;
                return Total.TryGetValue(name, out n) ? n : 0;
            }
        }

        /// <summary>
        /// Result of Acquire and AcquireAll: Ready means this client owns the chest now, Pending
        /// means an answer or a hand-opening is awaited, Failed means the chest cannot be used at
        /// the moment.
        /// </summary>
        internal enum Own
        {
            Ready = 0,
            Pending = 1,
            Failed = 2
        }

        /// <summary>
        /// Adds the chestreach console command, which passes its arguments to RunCommand.
        /// </summary>
        private void RegisterCommands()
        {
            new Terminal.ConsoleCommand("chestreach",
                "ChestReach. 'chestreach status' shows the settings in effect and the chests around you",
                args => RunCommand(args));
        }

        /// <summary>
        /// Writes to the console that ran the command; does nothing without a context.
        /// </summary>
        private static void Say(Terminal.ConsoleEventArgs args, string text)
        {
            if (args != null && args.Context != null) { args.Context.AddString(text); }
        }

        /// <summary>
        /// Args[1] is the first word after the command; only "status", in any case, prints the
        /// status, and anything else or no word prints the usage.
        /// </summary>
        private void RunCommand(Terminal.ConsoleEventArgs args)
        {
            try
            {
                string sub = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "";
                if (sub == "status")
                {
                    Say(args, StatusText());
                    return;
                }
                Say(args, "chestreach status");
            }
            catch (Exception e)
            {
                Say(args, "chestreach: " + e.Message);
                Fail("command", e);
            }
        }

        private static string OnOff(bool v) { return v ? "on" : "off"; }

        /// <summary>
        /// One line of effective settings, server values when synced; also logged each time a
        /// server packet is applied.
        /// </summary>
        private string StatusValues()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("enabled ").Append(OnOff(Eff(_cfgEnabled)))
              .Append("; crafting ").Append(OnOff(Eff(_cfgCraft))).Append(" ").Append(F(CraftRange)).Append(" m")
              .Append("; building ").Append(OnOff(Eff(_cfgBuild))).Append(" ").Append(F(BuildRange)).Append(" m")
              .Append("; stations ").Append(F(StationRange)).Append(" m: refuel ").Append(OnOff(Eff(_cfgRefuel)))
              .Append(", ore ").Append(OnOff(Eff(_cfgLoad))).Append(", cook ").Append(OnOff(Eff(_cfgCook)))
              .Append("; carts ").Append(OnOff(Eff(_cfgCarts))).Append(", ships ").Append(OnOff(Eff(_cfgShips)))
              .Append(", world chests ").Append(OnOff(Eff(_cfgWorldChests))).Append(", ward for all ").Append(OnOff(Eff(_cfgWardAll)))
              .Append("; excluded ").Append(Excluded.Count)
              .Append("; repair all ").Append(OnOff(Eff(_cfgRepairAll)))
              .Append(", area repair ").Append(OnOff(Eff(_cfgAreaRepair))).Append(" ").Append(F(Eff(_cfgAreaRepairRadius))).Append(" m.");
            return sb.ToString();
        }

        /// <summary>
        /// Header with name, version and a disabled notice, then the settings, then live counts
        /// around the player: registered chests, eligible chests within the build range, how many
        /// of those this client owns, item kinds and open requests.
        /// </summary>
        private string StatusText()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Name).Append(" ").Append(Version)
              .Append(_disabledByErrors ? " - DISABLED after errors, see the log" : "")
              .Append('\n');
            sb.Append(_serverSynced ? "Settings from the server: " : "Local settings: ").Append(StatusValues()).Append('\n');

            Player p = Player.m_localPlayer;
            if (p != null)
            {
                // Pruned first so the loaded count leaves out dead chests; BuildStock, not
                // GetStock, so the numbers are current rather than cached.
                Prune();
                Stock s = BuildStock(p.transform.position, BuildRange);
                int mine = 0;
                foreach (Box b in s.Boxes)
                {
                    if (b.Owned) { mine++; }
                }
                sb.Append("Chests loaded: ").Append(_boxes.Count)
                  .Append("; within ").Append(F(BuildRange)).Append(" m of you and usable: ").Append(s.Boxes.Count)
                  .Append(" (yours now: ").Append(mine).Append("), ").Append(s.Total.Count)
                  .Append(" kinds of items")
                  .Append("; requests in flight: ").Append(PendingRequests).Append('.');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Every feature check goes through this: not disabled by errors and master switch on.
        /// </summary>
        private bool Ready { get { return !_disabledByErrors && Eff(_cfgEnabled); } }

        // ---- lifecycle ----------------------------------------------------------------------------

        private void Awake()
        {
            // Steps run in order because each needs the one before: settings exist before any
            // patched method runs, and PatchAll comes last. An exception sets _disabledByErrors,
            // which Update and most patches check first.
            try
            {
                Instance = this;
                BindConfig();
                FindReflection();
                RegisterCommands();
                _harmony = new Harmony(Guid);
                _harmony.PatchAll(typeof(ChestReachPlugin).Assembly);
                Logger.LogInfo(Name + " " + Version + " loaded.");
            }
            catch (Exception e)
            {
                Logger.LogError("Awake failed, mod is inert: " + e);
                _disabledByErrors = true;
            }
        }

        /// <summary>
        /// Each frame flushes pending settings, then, only when a local player exists, advances
        /// ownership requests, the station retry, the build prefetch and the area repair. An
        /// exception is counted by Fail, so a failure that repeats every frame ends in the inert
        /// state.
        /// </summary>
        private void Update()
        {
            if (_disabledByErrors) { return; }
            try
            {
                if (_syncDirty) { FlushSync(); }
                if (Player.m_localPlayer == null) { return; }
                UpdateOwnership();
                UpdateStationRetry();
                UpdateBuildPrefetch();
                UpdateAreaRepair();
            }
            catch (Exception e)
            {
                Fail("Update", e);
            }
        }

        /// <summary>
        /// Stops the config send coroutines and removes this plugin's patches; Instance is cleared
        /// only if it still points at this object.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                StopAllCoroutines();
                if (_harmony != null) { _harmony.UnpatchSelf(); }
            }
            catch (Exception e)
            {
                Logger.LogWarning("OnDestroy: " + e.Message);
            }
            if (Instance == this) { Instance = null; }
        }

        /// <summary>
        /// Called from the ZNet.OnDestroy postfix: drops the chest index and stock cache, open
        /// requests and pauses, server values (so local settings apply again), and any pending
        /// plan, craft hold, station retry or area repair.
        /// </summary>
        private void ResetWorld()
        {
            ClearIndex();
            ClearOwnership();
            ClearServerValues();
            _consume = null;
            _craftHold = false;
            _stationRetry = null;
            _repairQueue.Clear();
        }

        // ---- helpers ------------------------------------------------------------------------------

        private static bool IsLocal(Humanoid h)
        {
            // Only the local player's own actions are extended; other humanoids and null are left
            // to the game.
            return h != null && h == Player.m_localPlayer;
        }

        /// <summary>
        /// Player id of the local profile, or 0 without a game or profile; compared with a piece's
        /// creator for private chests and sent with the open request.
        /// </summary>
        private static long MyPlayerId()
        {
            Game g = Game.instance;
            return g != null && g.GetPlayerProfile() != null ? g.GetPlayerProfile().GetPlayerID() : 0;
        }

        /// <summary>
        /// Cuts the name at the first "(Clone)". Example: "piece_chest_private(Clone)" gives
        /// "piece_chest_private". A name that begins with "(Clone)", index 0, is kept whole.
        /// </summary>
        private static string PrefabName(GameObject go)
        {
            if (go == null) { return ""; }
            string n = go.name;
            int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
            return i > 0 ? n.Substring(0, i) : n;
        }

        /// <summary>
        /// Up to two decimals with invariant culture, so logs and status read the same in every
        /// locale. Example: 2.5 gives "2.5", 20 gives "20".
        /// </summary>
        private static string F(float v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static string Pos(Vector3 p)
        {
            return "(" + F(p.x) + ", " + F(p.y) + ", " + F(p.z) + ")";
        }

        // ---- requirements -------------------------------------------------------------------------

        private static bool Counts(Piece.Requirement req, CraftingStation station)
        {
            // Whether a requirement applies at the current station: at an upgrader station only
            // upgrader resources count, at a normal station only the others, and by hand (no
            // station) upgrader resources never count. A requirement without an item never counts.
            if (req == null || req.m_resItem == null) { return false; }
            if (station != null && station.m_upgrader != req.m_upgraderResource) { return false; }
            if (station == null && req.m_upgraderResource) { return false; }
            return true;
        }

        /// <summary>
        /// Sums, per item name, each counted requirement's amount at this quality times the
        /// multiplier. Example: two requirements for the same item taking 5 and 3 at multiplier 2
        /// give 16. Null requirements give an empty map.
        /// </summary>
        private static Dictionary<string, int> Needs(Player p, Piece.Requirement[] reqs, int quality, int multiplier)
        {
            Dictionary<string, int> need = new Dictionary<string, int>();
            if (reqs == null) { return need; }
            CraftingStation station = p.GetCurrentCraftingStation();
            foreach (Piece.Requirement req in reqs)
            {
                if (!Counts(req, station)) { continue; }
                int amount = req.GetAmount(quality) * multiplier;
                if (amount <= 0) { continue; }
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                int n;
                need.TryGetValue(name, out n);
                need[name] = n + amount;
            }
            return need;
        }

        /// <summary>
        /// The same for a building piece, but using m_amount as it stands, with no quality,
        /// multiplier or station filter.
        /// </summary>
        private static Dictionary<string, int> PieceNeeds(Piece piece)
        {
            Dictionary<string, int> need = new Dictionary<string, int>();
            if (piece == null || piece.m_resources == null) { return need; }
            foreach (Piece.Requirement req in piece.m_resources)
            {
                if (req == null || req.m_resItem == null || req.m_amount <= 0) { continue; }
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                int n;
                need.TryGetValue(name, out n);
                need[name] = n + req.m_amount;
            }
            return need;
        }

        /// <summary>
        /// Keeps only what the inventory does not cover. Example: need 10, carry 4 gives a deficit
        /// of 6; carry 12 gives no entry.
        /// </summary>
        private static Dictionary<string, int> Deficits(Player p, Dictionary<string, int> need)
        {
            Dictionary<string, int> deficits = new Dictionary<string, int>();
            Inventory inv = p.GetInventory();
            foreach (KeyValuePair<string, int> kv in need)
            {
                int missing = kv.Value - inv.CountItems(kv.Key, -1, true);
                if (missing > 0) { deficits[kv.Key] = missing; }
            }
            return deficits;
        }

        // ---- building -----------------------------------------------------------------------------

        private bool BuildFree(Player p, Piece piece)
        {
            // Free building (the no-cost cheat or the piece's free-build global key) spends
            // nothing, so no chest is touched.
            if (p.NoCostCheat()) { return true; }
            ZoneSystem zs = ZoneSystem.instance;
            return zs != null && zs.GetGlobalKey(piece.FreeBuildKey());
        }

        /// <summary>
        /// Postfix logic for Player.HaveRequirements(Piece): it can turn a false result into true
        /// but never the reverse. It returns early, leaving false, unless the station and DLC
        /// conditions below hold; only then may the chests make up the materials.
        /// </summary>
        private void AfterHavePieceRequirements(Player player, Piece piece, Player.RequirementMode mode, ref bool result)
        {
            // A true result needs nothing, and IsKnown mode is left as the game decided.
            if (result || piece == null || mode == Player.RequirementMode.IsKnown) { return; }
            if (!IsLocal(player) || !BuildOn) { return; }

            // CanAlmostBuild needs the station among the player's known stations; other modes need
            // a build station of that name in range, unless the NoWorkbench global key is set.
            if (piece.m_craftingStation != null)
            {
                if (mode == Player.RequirementMode.CanAlmostBuild)
                {
                    Dictionary<string, int> known = _knownStations.GetValue(player) as Dictionary<string, int>;
                    if (known == null || !known.ContainsKey(piece.m_craftingStation.m_name)) { return; }
                }
                else if (CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, player.transform.position) == null)
                {
                    if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) { return; }
                }
            }
            // A piece tied to DLC needs it installed.
            if (piece.m_dlc.Length > 0)
            {
                if (DLCMan.instance == null || !DLCMan.instance.IsDLCInstalled(piece.m_dlc)) { return; }
            }

            // No eligible chest in range: nothing to add, and the result stays false.
            Stock stock = GetStock(player.transform.position, BuildRange);
            if (stock.Boxes.Count == 0) { return; }
            Inventory inv = player.GetInventory();
            foreach (Piece.Requirement req in piece.m_resources)
            {
                if (req == null || req.m_resItem == null || req.m_amount <= 0) { continue; }
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                // CanAlmostBuild asks only whether each material is there at all, in the inventory
                // or the chests, not whether the full amount is.
                if (mode == Player.RequirementMode.CanAlmostBuild)
                {
                    if (inv.HaveItem(name, true) || stock.Count(name) > 0) { continue; }
                    return;
                }
                // Other modes need carried plus chests to reach the amount. Example: need 10,
                // carry 4, chests 5 gives 9, so the result stays false.
                if (inv.CountItems(name, -1, true) + stock.Count(name) < req.m_amount) { return; }
            }
            result = true;
        }

        /// <summary>
        /// Prefix logic before a placement spends: true lets the game place the piece, false stops
        /// it with a message. On success _consume holds the plan, so the ConsumeResources prefix
        /// takes the missing materials from those owned chests.
        /// </summary>
        private bool BeforeTryPlacePiece(Player p, Piece piece)
        {
            // A leftover plan is dropped first, so an early return never spends from chests.
            _consume = null;
            if (!IsLocal(p) || !BuildOn || piece == null || BuildFree(p, piece)) { return true; }

            Dictionary<string, int> deficits = Deficits(p, PieceNeeds(piece));
            if (deficits.Count == 0) { return true; }

            Stock stock = GetStock(p.transform.position, BuildRange);
            HashSet<Box> failed = new HashSet<Box>();
            // Up to three rounds: when a chest fails it is recorded and the next round plans
            // without it; when live contents fall short the stock is rebuilt from fresh counts and
            // planned again.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                List<Box> plan = Plan(stock, deficits, failed);
                if (plan == null)
                {
                    // No plan: busy when some chest was skipped for failing, otherwise the
                    // shortfall against the whole stock.
                    Tell(failed.Count > 0 ? T("busy") : T("short", Shortfall(deficits, stock)));
                    return false;
                }
                Own own = AcquireAll(plan, failed);
                if (own == Own.Failed) { continue; }
                // Pending: ownership requests are out, so this placement is refused; the next
                // attempt finds the chests owned once the owners have answered.
                if (own == Own.Pending)
                {
                    Tell(T("fetching"));
                    return false;
                }
                // Planning used cached counts; only the live inventories of owned chests decide
                // here.
                if (LiveCovers(plan, deficits))
                {
                    ConsumeContext ctx = new ConsumeContext();
                    ctx.Boxes = plan;
                    _consume = ctx;
                    return true;
                }
                stock = BuildStock(p.transform.position, BuildRange);
            }
            Tell(T("busy"));
            return false;
        }

        /// <summary>
        /// Asks ahead of time for ownership of the chests the selected piece would need, so a
        /// placement finds them owned. Runs at most every PrefetchInterval seconds, only in place
        /// mode with a piece that costs something and is not the repair or remove tool.
        /// </summary>
        private void UpdateBuildPrefetch()
        {
            if (Time.time < _nextPrefetch) { return; }
            _nextPrefetch = Time.time + PrefetchInterval;

            Player p = Player.m_localPlayer;
            if (p == null || !BuildOn || !p.InPlaceMode() || p.InRepairMode()) { return; }
            Piece piece = p.GetSelectedPiece();
            if (piece == null || piece.m_repairPiece || piece.m_removePiece || BuildFree(p, piece)) { return; }

            Dictionary<string, int> deficits = Deficits(p, PieceNeeds(piece));
            if (deficits.Count == 0) { return; }

            Stock stock = GetStock(p.transform.position, BuildRange);
            List<Box> plan = Plan(stock, deficits, null);
            if (plan == null) { return; }

            // Past 64 entries the table is emptied rather than pruned.
            if (_prefetched.Count > 64) { _prefetched.Clear(); }
            foreach (Box b in plan)
            {
                // Owned chests need nothing; any other chest not asked within PrefetchRepeat
                // seconds is asked. Acquire's result is not used here.
                if (b.Owned) { continue; }
                float at;
                if (_prefetched.TryGetValue(b, out at) && Time.time - at < PrefetchRepeat) { continue; }
                _prefetched[b] = Time.time;
                Acquire(b);
            }
        }

        // ---- crafting -----------------------------------------------------------------------------

        private static Vector3 CraftCenter(Player p)
        {
            // Chests are searched around the crafting station in use, or around the player when
            // crafting by hand.
            CraftingStation station = p.GetCurrentCraftingStation();
            return station != null ? station.transform.position : p.transform.position;
        }

        /// <summary>
        /// The no-cost cheat or the NoCraftCost global key: nothing is spent, so no chest is
        /// touched.
        /// </summary>
        private bool CraftFree(Player p)
        {
            return p.NoCostCheat()
                || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));
        }

        /// <summary>
        /// Reads the recipe, the upgrade item and the multi-craft state from the crafting panel.
        /// Quality is 1 for a new item, else the upgraded item's quality plus one: upgrading a
        /// quality 2 item gives 3. deficits stays null without a recipe or for a recipe that needs
        /// only one ingredient; callers then leave the craft to the game.
        /// </summary>
        private void CraftJob(InventoryGui gui, Player p, out Recipe recipe, out Dictionary<string, int> deficits)
        {
            recipe = _craftRecipe.GetValue(gui) as Recipe;
            deficits = null;
            if (recipe == null) { return; }
            ItemDrop.ItemData upgrade = _craftUpgradeItem.GetValue(gui) as ItemDrop.ItemData;
            int quality = upgrade == null ? 1 : upgrade.m_quality + 1;
            // With multi-crafting on, the panel's amount, at least 1; otherwise 1.
            int multiplier = (bool)_multiCrafting.GetValue(gui) ? Math.Max(1, gui.m_multiCraftAmount) : 1;
            if (recipe.m_requireOnlyOneIngredient) { return; }
            deficits = Deficits(p, Needs(p, recipe.m_resources, quality, multiplier));
        }

        /// <summary>
        /// Postfix logic for Player.HaveRequirementItems: turns false into true when the inventory
        /// plus the cached stock around the craft centre covers every counted requirement times
        /// amount. Discovery checks and one-ingredient recipes are left alone.
        /// </summary>
        private void AfterHaveRequirementItems(Player player, Recipe recipe, bool discover, int quality, int amount, ref bool result)
        {
            if (result || discover || recipe == null || recipe.m_requireOnlyOneIngredient) { return; }
            if (!IsLocal(player) || !CraftOn) { return; }

            Stock stock = GetStock(CraftCenter(player), CraftRange);
            if (stock.Boxes.Count == 0) { return; }
            Inventory inv = player.GetInventory();
            CraftingStation station = player.GetCurrentCraftingStation();
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                if (!Counts(req, station)) { continue; }
                int need = req.GetAmount(quality) * amount;
                if (need <= 0) { continue; }
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                if (inv.CountItems(name, -1, true) + stock.Count(name) < need) { return; }
            }
            result = true;
        }

        /// <summary>
        /// Right after the craft button: sends ownership requests for the chests that would cover
        /// the deficits, so they may be owned when DoCrafting runs. The result of AcquireAll is not
        /// used.
        /// </summary>
        private void AfterCraftPressed(InventoryGui gui)
        {
            Player p = Player.m_localPlayer;
            if (p == null || !CraftOn || CraftFree(p)) { return; }
            Recipe recipe;
            Dictionary<string, int> deficits;
            CraftJob(gui, p, out recipe, out deficits);
            if (deficits == null || deficits.Count == 0) { return; }
            Stock stock = GetStock(CraftCenter(p), CraftRange);
            List<Box> plan = Plan(stock, deficits, null);
            if (plan != null) { AcquireAll(plan, null); }
        }

        /// <summary>
        /// Prefix logic for DoCrafting, in the same rounds as BeforeTryPlacePiece. When owners have
        /// not answered, the craft is held: _craftHold makes the UpdateRecipe postfix keep the
        /// craft timer set, and once CraftWait seconds have passed since the first pending call the
        /// craft gives up with the busy message.
        /// </summary>
        private bool BeforeDoCrafting(InventoryGui gui, Player p)
        {
            // Both are reset on every call; a hold is set again only while chests are still
            // pending.
            _craftHold = false;
            _consume = null;
            if (!IsLocal(p) || !CraftOn || CraftFree(p)) { return true; }

            Recipe recipe;
            Dictionary<string, int> deficits;
            CraftJob(gui, p, out recipe, out deficits);
            if (deficits == null || deficits.Count == 0)
            {
                _craftHoldStart = -1f;
                return true;
            }

            Stock stock = GetStock(CraftCenter(p), CraftRange);
            HashSet<Box> failed = new HashSet<Box>();
            for (int attempt = 0; attempt < 3; attempt++)
            {
                List<Box> plan = Plan(stock, deficits, failed);
                if (plan == null)
                {
                    _craftHoldStart = -1f;
                    Tell(failed.Count > 0 ? T("busy") : T("short", Shortfall(deficits, stock)));
                    // A plain shortfall returns true and lets the original DoCrafting run; when a
                    // chest failed it returns false and stops it.
                    return failed.Count == 0;
                }
                Own own = AcquireAll(plan, failed);
                if (own == Own.Failed) { continue; }
                if (own == Own.Pending)
                {
                    // Example: the first pending call at t=10 sets the start; a pending call at
                    // t=14.5 is 4.5 s on, past CraftWait (4), and gives up.
                    if (_craftHoldStart < 0f) { _craftHoldStart = Time.time; }
                    if (Time.time - _craftHoldStart > CraftWait)
                    {
                        _craftHoldStart = -1f;
                        Tell(T("busy"));
                        return false;
                    }
                    _craftHold = true;
                    return false;
                }
                if (LiveCovers(plan, deficits))
                {
                    _craftHoldStart = -1f;
                    ConsumeContext ctx = new ConsumeContext();
                    ctx.Boxes = plan;
                    _consume = ctx;
                    return true;
                }
                stock = BuildStock(CraftCenter(p), CraftRange);
            }
            _craftHoldStart = -1f;
            Tell(T("busy"));
            return false;
        }

        /// <summary>
        /// Runs from the ConsumeResources prefix. For each counted requirement it works out what
        /// the inventory lacks at the given item quality and removes that amount from the planned
        /// chests; the original method still runs afterwards.
        /// </summary>
        private void BeforeConsume(Player p, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
        {
            ConsumeContext ctx = _consume;
            if (ctx == null || !IsLocal(p) || requirements == null) { return; }
            // Cleared before taking anything, so one plan serves at most one consumption.
            _consume = null;

            Inventory inv = p.GetInventory();
            CraftingStation station = p.GetCurrentCraftingStation();
            List<string> taken = new List<string>();
            foreach (Piece.Requirement req in requirements)
            {
                if (!Counts(req, station)) { continue; }
                int need = req.GetAmount(qualityLevel) * multiplier;
                if (need <= 0) { continue; }
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                // Counts at itemQuality here, while planning counted with -1.
                int missing = need - inv.CountItems(name, itemQuality, true);
                if (missing <= 0) { continue; }
                int got = Take(ctx.Boxes, name, missing);
                if (got > 0) { taken.Add(ItemName(name) + " x" + got); }
                // A chest emptied between planning and spending gives less; the gap is logged, not
                // made up from elsewhere.
                if (got < missing)
                {
                    Logger.LogWarning("Took " + got + " of " + missing + " " + name + " from the chests; the rest was not there any more.");
                }
            }
            if (taken.Count > 0 && _cfgShowTaken.Value)
            {
                p.Message(MessageHud.MessageType.TopLeft, T("taken", string.Join(", ", taken.ToArray())));
            }
        }

        // ---- discovery ----------------------------------------------------------------------------

        private void Register(Container c)
        {
            // Adds a container to the index once, from its Awake postfix; containers without an
            // inventory, a network view or network data are skipped. The inventory change hook
            // marks the box dirty and invalidates cached stocks, so counts are recomputed only
            // when next read.
            if (c == null || _byContainer.ContainsKey(c)) { return; }
            Inventory inv = c.GetInventory();
            ZNetView view = _containerView.GetValue(c) as ZNetView;
            if (inv == null || view == null || view.GetZDO() == null) { return; }

            Box b = new Box();
            b.C = c;
            b.Inv = inv;
            b.View = view;
            b.Piece = c.GetComponent<Piece>();
            b.Prefab = PrefabName(view.gameObject);
            b.Tomb = c.GetComponent<TombStone>() != null;
            // A cart is a container with a wagon or under a Vagon; a ship container sits under a
            // Ship.
            b.Cart = c.m_wagon != null || c.GetComponentInParent<Vagon>() != null;
            b.Ship = c.GetComponentInParent<Ship>() != null;
            // World: neither cart nor ship, and without a piece or with one not placed by a
            // player.
            b.World = !b.Cart && !b.Ship && (b.Piece == null || !b.Piece.IsPlacedByPlayer());
            inv.m_onChanged += delegate
            {
                b.Dirty = true;
                _indexVersion++;
            };
            _boxes.Add(b);
            _byContainer[c] = b;
            _indexVersion++;
        }

        private void Prune()
        {
            // Drops boxes that are no longer Alive, walking from the end so removal does not shift
            // the unvisited indexes.
            for (int i = _boxes.Count - 1; i >= 0; i--)
            {
                Box b = _boxes[i];
                if (b.Alive) { continue; }
                _boxes.RemoveAt(i);
                // ReferenceEquals because a destroyed Unity object compares equal to null, while
                // the reference can still be used as a dictionary key.
                if (!ReferenceEquals(b.C, null)) { _byContainer.Remove(b.C); }
                _indexVersion++;
            }
            // If the sizes still differ, an entry could not be removed by key, so the map is
            // rebuilt from the live list.
            if (_byContainer.Count != _boxes.Count)
            {
                _byContainer.Clear();
                foreach (Box b in _boxes) { _byContainer[b.C] = b; }
            }
        }

        private void ClearIndex()
        {
            _boxes.Clear();
            _byContainer.Clear();
            _stocks.Clear();
            _indexVersion++;
        }

        /// <summary>
        /// Whether a chest may be used now, checked in order: alive, not a tombstone, its kind
        /// allowed, not excluded, privacy, ward, and, when another peer owns it, not in use.
        /// </summary>
        private bool Eligible(Box b, long me)
        {
            if (!b.Alive) { return false; }
            if (b.Tomb) { return false; }
            if (b.Cart && !Eff(_cfgCarts)) { return false; }
            if (b.Ship && !Eff(_cfgShips)) { return false; }
            if (b.World && !Eff(_cfgWorldChests)) { return false; }
            if (Excluded.Contains(b.Prefab)) { return false; }

            Container c = b.C;
            // Private chests only for their creator; group chests never.
            if (c.m_privacy == Container.PrivacySetting.Private)
            {
                if (b.Piece == null || b.Piece.GetCreator() != me) { return false; }
            }
            if (c.m_privacy == Container.PrivacySetting.Group) { return false; }
            // The ward is checked for chests that ask for it, or for every chest with
            // RequireWardAccess on.
            if (c.m_checkGuardStone || Eff(_cfgWardAll))
            {
                if (!PrivateArea.CheckAccess(b.Pos, 0f, false, false)) { return false; }
            }
            // A chest this client owns skips the in-use check; for other chests missing network
            // data, the in-use flag set, or a cart in use excludes them.
            if (!b.View.IsOwner())
            {
                ZDO zdo = b.View.GetZDO();
                if (zdo == null || zdo.GetInt(ZDOVars.s_inUse, 0) == 1) { return false; }
                if (c.m_wagon != null && c.m_wagon.InUse()) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Returns a cached stock when its index version matches, the range is the same, it is
        /// under a second old and its centre lies within 0.5 m (0.25 squared). Otherwise it builds
        /// one and keeps at most eight, dropping the oldest. Example: a centre 0.6 m away gives
        /// 0.36 &gt; 0.25, so a new stock is built.
        /// </summary>
        private Stock GetStock(Vector3 center, float range)
        {
            float now = Time.time;
            for (int i = 0; i < _stocks.Count; i++)
            {
                Stock s = _stocks[i];
                if (s.Version == _indexVersion && s.Range == range && now - s.Time < 1f
                    && (s.Center - center).sqrMagnitude < 0.25f)
                {
                    return s;
                }
            }
            Stock built = BuildStock(center, range);
            if (_stocks.Count >= 8) { _stocks.RemoveAt(0); }
            _stocks.Add(built);
            return built;
        }

        /// <summary>
        /// Prunes, then gathers the eligible boxes within range and sums their counts; distances
        /// are compared squared.
        /// </summary>
        private Stock BuildStock(Vector3 center, float range)
        {
            Prune();
            Stock s = new Stock();
            s.Center = center;
            s.Range = range;
            s.Version = _indexVersion;
            s.Time = Time.time;

            long me = MyPlayerId();
            float maxSqr = range * range;
            List<KeyValuePair<float, Box>> near = new List<KeyValuePair<float, Box>>();
            foreach (Box b in _boxes)
            {
                float d = (b.Pos - center).sqrMagnitude;
                if (d > maxSqr || !Eligible(b, me)) { continue; }
                near.Add(new KeyValuePair<float, Box>(d, b));
            }
            // Nearest first: Plan and BeforeStation take from closer chests first within each
            // pass.
            near.Sort((x, y) => x.Key.CompareTo(y.Key));

            foreach (KeyValuePair<float, Box> kv in near)
            {
                Box b = kv.Value;
                s.Boxes.Add(b);
                // Only stale boxes are recounted; fresh ones keep their counts.
                if (b.Dirty || b.WorldLevel != Game.m_worldLevel) { b.Recount(); }
                foreach (KeyValuePair<string, int> count in b.Counts)
                {
                    int n;
                    s.Total.TryGetValue(count.Key, out n);
                    s.Total[count.Key] = n + count.Value;
                }
            }
            return s;
        }

        /// <summary>
        /// Greedy choice of chests for the deficits: owned chests first, then the others, each
        /// group in stock order (nearest first), taking from each chest what its cached count
        /// allows. Returns the chests used once everything is covered, an empty list when nothing
        /// is wanted, or null when the stock falls short. Example: need 10 of one item, an owned
        /// chest with 4 and an unowned one with 8 give both chests, 4 then 6.
        /// </summary>
        private static List<Box> Plan(Stock s, Dictionary<string, int> deficits, HashSet<Box> skip)
        {
            Dictionary<string, int> left = new Dictionary<string, int>(deficits);
            List<string> names = new List<string>(deficits.Keys);
            List<Box> plan = new List<Box>();

            // Sum of positive wants; zero gives an empty plan, which AcquireAll reports as Ready.
            int total = 0;
            foreach (int v in left.Values) { total += Math.Max(0, v); }
            if (total == 0) { return plan; }

            // Chests already ours first, then the others.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (Box b in s.Boxes)
                {
                    if (!b.Alive) { continue; }
                    if (skip != null && skip.Contains(b)) { continue; }
                    // Pass 0 keeps only owned chests, pass 1 only the rest.
                    if ((pass == 0) != b.Owned) { continue; }

                    bool used = false;
                    foreach (string name in names)
                    {
                        int want = left[name];
                        if (want <= 0) { continue; }
                        int have = b.Count(name);
                        if (have <= 0) { continue; }
                        int take = Math.Min(want, have);
                        left[name] = want - take;
                        total -= take;
                        used = true;
                    }
                    if (used) { plan.Add(b); }
                    // Stops as soon as everything is covered, so farther chests are not asked for.
                    if (total <= 0) { return plan; }
                }
            }
            return null;
        }

        /// <summary>
        /// Checks the live inventories of the owned chests in the plan rather than cached counts;
        /// chests not yet owned add nothing.
        /// </summary>
        private static bool LiveCovers(List<Box> plan, Dictionary<string, int> deficits)
        {
            foreach (KeyValuePair<string, int> kv in deficits)
            {
                if (kv.Value <= 0) { continue; }
                int have = 0;
                foreach (Box b in plan)
                {
                    if (!b.Owned) { continue; }
                    have += b.Inv.CountItems(kv.Key, -1, true);
                    if (have >= kv.Value) { break; }
                }
                if (have < kv.Value) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Removes up to amount from the owned chests in plan order and returns how many were
        /// removed.
        /// </summary>
        private int Take(List<Box> boxes, string name, int amount)
        {
            int taken = 0;
            foreach (Box b in boxes)
            {
                if (amount - taken <= 0) { break; }
                if (!b.Owned) { continue; }
                int have = b.Inv.CountItems(name, -1, true);
                if (have <= 0) { continue; }
                int n = Math.Min(have, amount - taken);
                b.Inv.RemoveItem(name, n, -1, true);
                taken += n;
                Debug("took " + n + " " + name + " from " + b.Prefab + " at " + Pos(b.Pos));
            }
            return taken;
        }

        /// <summary>
        /// What the whole stock cannot cover. Example: a deficit of 10 with 3 in the chests gives
        /// "name x7" with the localised name.
        /// </summary>
        private static string Shortfall(Dictionary<string, int> deficits, Stock s)
        {
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int> kv in deficits)
            {
                int missing = kv.Value - s.Count(kv.Key);
                if (missing > 0) { parts.Add(ItemName(kv.Key) + " x" + missing); }
            }
            return string.Join(", ", parts.ToArray());
        }

        // ---- ownership ----------------------------------------------------------------------------

        private bool OpenedByHand(Container c)
        {
            // True within 2 seconds of the player pressing use on the chest by hand.
            float at;
            return _manualAt.TryGetValue(c, out at) && Time.time - at < 2f;
        }

        /// <summary>
        /// Tries to make this client the chest's owner. Owned: closes any request, reloads and
        /// returns Ready. An open request gives Failed if denied, else Pending. A recent
        /// hand-opening gives Pending without sending a second request, and a recent refusal gives
        /// Failed. Unowned data is claimed directly; otherwise RPC_RequestOpen asks the current
        /// owner.
        /// </summary>
        private Own Acquire(Box b)
        {
            if (b == null || !b.Alive) { return Own.Failed; }

            Request r;
            _requests.TryGetValue(b.C, out r);
            if (b.View.IsOwner())
            {
                if (r != null)
                {
                    _requests.Remove(b.C);
                    // After ownership arrives, the container's Load runs and the counts are marked
                    // stale.
                    Reload(b);
                }
                return Own.Ready;
            }
            if (r != null) { return r.Denied ? Own.Failed : Own.Pending; }
            if (OpenedByHand(b.C)) { return Own.Pending; }

            float until;
            if (_refusedUntil.TryGetValue(b, out until))
            {
                if (Time.time < until) { return Own.Failed; }
                _refusedUntil.Remove(b);
            }

            ZDO zdo = b.View.GetZDO();
            if (zdo == null) { return Own.Failed; }
            // Owner 0: nobody owns the data, so it is claimed at once without waiting for an
            // answer.
            if (zdo.GetOwner() == 0L)
            {
                b.View.ClaimOwnership();
                if (b.View.IsOwner())
                {
                    Reload(b);
                    return Own.Ready;
                }
            }

            r = new Request();
            r.B = b;
            r.Sent = Time.time;
            _requests[b.C] = r;
            // The owner's answer comes back through RPC_OpenResponse, whose prefix marks it on the
            // request.
            b.View.InvokeRPC("RPC_RequestOpen", MyPlayerId());
            Debug("asked owner " + zdo.GetOwner() + " for " + b.Prefab + " at " + Pos(b.Pos));
            return Own.Pending;
        }

        /// <summary>
        /// Runs the container's Load through reflection, marks the box dirty and invalidates cached
        /// stocks; a failed Load is counted by Fail.
        /// </summary>
        private void Reload(Box b)
        {
            try
            {
                _containerLoad.Invoke(b.C, null);
            }
            catch (Exception e)
            {
                Fail("Container.Load", e);
            }
            b.Dirty = true;
            _indexVersion++;
        }

        /// <summary>
        /// Each frame closes finished requests: the chest is gone, ownership arrived (reloaded), or
        /// it was denied or timed out. Keys are collected and removed after the loop, since a
        /// dictionary cannot change while it is enumerated.
        /// </summary>
        private void UpdateOwnership()
        {
            // Past 32 entries the hand-open table is emptied as a whole.
            if (_manualAt.Count > 32) { _manualAt.Clear(); }
            if (_requests.Count == 0) { return; }

            List<Container> done = null;
            foreach (KeyValuePair<Container, Request> kv in _requests)
            {
                Request r = kv.Value;
                Box b = r.B;
                bool finished = false;
                if (!b.Alive)
                {
                    finished = true;
                }
                else if (b.View.IsOwner())
                {
                    Reload(b);
                    Debug("got " + b.Prefab + " at " + Pos(b.Pos) + " after " + F(Time.time - r.Sent) + " s");
                    finished = true;
                }
                else if (r.Denied || Time.time - r.Sent > RequestTimeout)
                {
                    // Refusals and timeouts alike pause the chest for RefusedPause seconds.
                    _refusedUntil[b] = Time.time + RefusedPause;
                    Debug((r.Denied ? "refused: " : "no answer: ") + b.Prefab + " at " + Pos(b.Pos));
                    finished = true;
                }
                if (finished)
                {
                    if (done == null) { done = new List<Container>(); }
                    done.Add(kv.Key);
                }
            }
            if (done != null)
            {
                foreach (Container c in done) { _requests.Remove(c); }
            }
        }

        private int PendingRequests { get { return _requests.Count; } }

        private void ClearOwnership()
        {
            _requests.Clear();
            _refusedUntil.Clear();
            _manualAt.Clear();
        }

        /// <summary>
        /// Acquires every chest in the plan, even after one fails. Failed outranks Pending and
        /// Pending outranks Ready; failed chests are recorded so the next Plan skips them.
        /// </summary>
        private Own AcquireAll(List<Box> plan, HashSet<Box> failed)
        {
            Own result = Own.Ready;
            foreach (Box b in plan)
            {
                Own own = Acquire(b);
                if (own == Own.Failed)
                {
                    if (failed != null) { failed.Add(b); }
                    result = Own.Failed;
                }
                else if (own == Own.Pending && result == Own.Ready)
                {
                    result = Own.Pending;
                }
            }
            return result;
        }

        // ---- repair -------------------------------------------------------------------------------

        private bool BeforeRepairOne(InventoryGui gui)
        {
            // Prefix logic of RepairOneItem: loops the game's own check and single repair until
            // nothing is left, then skips the original call. Nested calls see _repairingAll and
            // run the original; if nothing was repaired the original runs once.
            if (_repairingAll || !Ready || !Eff(_cfgRepairAll)) { return true; }

            int repaired = 0;
            _repairingAll = true;
            try
            {
                // At most 200 repairs per press, so the loop ends even if the check keeps
                // returning true.
                while (repaired < 200 && (bool)_haveRepairable.Invoke(gui, null))
                {
                    _repairOne.Invoke(gui, null);
                    repaired++;
                }
            }
            finally
            {
                _repairingAll = false;
            }
            if (repaired == 0) { return true; }
            // A message only when more than one item was repaired; with one or more repaired the
            // original is skipped.
            if (repaired > 1) { Tell(T("repaired", repaired)); }
            return false;
        }

        private static bool Typing()
        {
            // True while chat, the console, a text input, a menu, the inventory, map text input,
            // the store or the build search field is open or focused, so the repair key does not
            // fire while typing.
            if (Chat.instance != null && Chat.instance.HasFocus()) { return true; }
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()
                || Minimap.InTextInput() || StoreGui.IsVisible())
            {
                return true;
            }
            return Hud.instance != null && Hud.instance.m_buildUi != null && Hud.instance.m_buildUi.SearchFieldFocused;
        }

        private void UpdateAreaRepair()
        {
            // While the queue holds pieces, repairs up to RepairsPerFrame per frame and ignores
            // the key; the message comes on the frame the queue empties. Example: 10 queued pieces
            // take four frames: 3, 3, 3 and 1.
            if (_repairQueue.Count > 0)
            {
                for (int i = 0; i < RepairsPerFrame && _repairQueue.Count > 0; i++)
                {
                    WearNTear wnt = _repairQueue.Dequeue();
                    // Only pieces whose Repair returns true are counted and get the place effect.
                    if (wnt == null || !wnt.Repair()) { continue; }
                    _repairDone++;
                    Piece piece = wnt.GetComponent<Piece>();
                    if (piece != null && piece.m_placeEffect != null)
                    {
                        piece.m_placeEffect.Create(wnt.transform.position, wnt.transform.rotation, null, 1f, -1, default(ZDOID));
                    }
                }
                if (_repairQueue.Count == 0) { ReportAreaRepair(); }
                return;
            }
            if (!Ready || !Eff(_cfgAreaRepair) || Typing()) { return; }
            if (!_cfgAreaRepairKey.Value.IsDown()) { return; }
            StartAreaRepair();
        }

        private void StartAreaRepair()
        {
            // Queues the damaged player-built pieces within the radius that the ward allows and
            // whose crafting station is in range (not needed with NoWorkbench), nearest first.
            // Damage is the networked health below the piece's full health. Station lookups are
            // cached per station name for this call.
            Player p = Player.m_localPlayer;
            if (p == null) { return; }

            float radius = Mathf.Clamp(Eff(_cfgAreaRepairRadius), 1f, 100f);
            float maxSqr = radius * radius;
            Vector3 me = p.transform.position;
            bool noWorkbench = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench);
            _repairDone = 0;
            _repairNoStation = 0;

            List<KeyValuePair<float, WearNTear>> found = new List<KeyValuePair<float, WearNTear>>();
            Dictionary<string, bool> stationInRange = new Dictionary<string, bool>();
            foreach (WearNTear wnt in WearNTear.GetAllInstances())
            {
                if (wnt == null) { continue; }
                Vector3 pos = wnt.transform.position;
                if ((pos - me).sqrMagnitude > maxSqr) { continue; }
                Piece piece = wnt.GetComponent<Piece>();
                if (piece == null || !piece.IsPlacedByPlayer()) { continue; }
                ZNetView view = wnt.GetComponent<ZNetView>();
                if (view == null || view.GetZDO() == null) { continue; }
                // Health at or above full: not damaged.
                if (view.GetZDO().GetFloat(ZDOVars.s_health, wnt.m_health) >= wnt.m_health) { continue; }
                if (!PrivateArea.CheckAccess(pos, 0f, false, false)) { continue; }

                if (piece.m_craftingStation != null && !noWorkbench)
                {
                    string station = piece.m_craftingStation.m_name;
                    bool inRange;
                    if (!stationInRange.TryGetValue(station, out inRange))
                    {
                        inRange = CraftingStation.HaveBuildStationInRange(station, me) != null;
                        stationInRange[station] = inRange;
                    }
                    if (!inRange)
                    {
                        _repairNoStation++;
                        continue;
                    }
                }
                found.Add(new KeyValuePair<float, WearNTear>((pos - me).sqrMagnitude, wnt));
            }
            found.Sort((x, y) => x.Key.CompareTo(y.Key));
            foreach (KeyValuePair<float, WearNTear> kv in found) { _repairQueue.Enqueue(kv.Value); }
            // Nothing found: the message is shown at once, since no queue will empty later.
            if (_repairQueue.Count == 0) { ReportAreaRepair(); }
        }

        /// <summary>
        /// Repaired count or "nothing to repair", plus how many pieces were skipped for want of a
        /// station.
        /// </summary>
        private void ReportAreaRepair()
        {
            string text = _repairDone > 0 ? T("area", _repairDone) : T("area_none");
            if (_repairNoStation > 0) { text += T("area_station", _repairNoStation); }
            Tell(text);
        }

        // ---- stations -----------------------------------------------------------------------------

        private bool StationsOn(ConfigEntry<bool> kind)
        {
            // A station kind works when the mod is Ready and that kind's switch is on.
            return Ready && Eff(kind);
        }

        /// <summary>
        /// Shared prefix logic for the station patches. When the player carries none of the wanted
        /// items, it moves one of the first wanted item found in the chests near the station into
        /// the inventory, so the original interaction finds it there. True lets the original run;
        /// false stops it (waiting for ownership, refused, inventory full). fetched records what
        /// was added so AfterStation can return it.
        /// </summary>
        private bool BeforeStation(Humanoid user, Component station, List<string> wanted, Action retry, out Fetched fetched)
        {
            fetched = null;
            if (!IsLocal(user) || station == null || wanted == null || wanted.Count == 0) { return true; }
            Inventory inv = user.GetInventory();
            if (inv == null) { return true; }

            // An item already carried: the game uses it and no chest is needed.
            foreach (string name in wanted)
            {
                if (inv.HaveItem(name, true)) { return true; }
            }

            Stock stock = GetStock(station.transform.position, StationRange);
            if (stock.Boxes.Count == 0) { return true; }

            string pick = null;
            // The order of wanted decides which item is taken: the first one any chest holds.
            foreach (string name in wanted)
            {
                if (stock.Count(name) > 0)
                {
                    pick = name;
                    break;
                }
            }
            if (pick == null) { return true; }

            Box from = null;
            // An owned chest holding it is preferred over one that must be asked for.
            for (int pass = 0; pass < 2 && from == null; pass++)
            {
                foreach (Box b in stock.Boxes)
                {
                    if ((pass == 0) == b.Owned && b.Count(pick) > 0)
                    {
                        from = b;
                        break;
                    }
                }
            }
            if (from == null) { return true; }

            Own own = Acquire(from);
            // Pending: the use is kept in _stationRetry, and UpdateStationRetry repeats it once
            // the chest is owned, for up to RequestTimeout plus half a second.
            if (own == Own.Pending)
            {
                StationRetry r = new StationRetry();
                r.B = from;
                r.Run = retry;
                r.Until = Time.time + RequestTimeout + 0.5f;
                _stationRetry = r;
                return false;
            }
            if (own == Own.Failed)
            {
                Tell(T("busy"));
                return false;
            }

            ItemDrop.ItemData item = FirstUsable(from.Inv, pick);
            if (item == null) { return true; }
            // A one-item clone is added to the inventory before the chest loses its item, so with
            // a full inventory the chest keeps it.
            ItemDrop.ItemData one = item.Clone();
            one.m_stack = 1;
            if (!inv.AddItem(one))
            {
                Tell(T("invfull", ItemName(pick)));
                return false;
            }
            from.Inv.RemoveItem(item, 1);

            fetched = new Fetched();
            fetched.B = from;
            fetched.Name = pick;
            // Inventory count just after the add; if the count is still this or more after the
            // original ran, the station did not take the item.
            fetched.After = inv.CountItems(pick, -1, true);
            Debug("fetched 1 " + pick + " from " + from.Prefab + " for " + PrefabName(station.gameObject));
            return true;
        }

        /// <summary>
        /// Postfix logic: if the count did not drop, one item goes back to the chest, provided the
        /// chest is still owned and has room. Example: After 1, count still 1 gives it back; count
        /// 0 means the station took it.
        /// </summary>
        private void AfterStation(Humanoid user, Fetched f)
        {
            if (f == null || user == null) { return; }
            Inventory inv = user.GetInventory();
            // The station took the item: nothing to give back.
            if (inv == null || inv.CountItems(f.Name, -1, true) < f.After) { return; }
            if (!f.B.Owned) { return; }

            ItemDrop.ItemData item = FirstUsable(inv, f.Name);
            if (item == null) { return; }
            ItemDrop.ItemData one = item.Clone();
            one.m_stack = 1;
            if (f.B.Inv.AddItem(one))
            {
                inv.RemoveItem(item, 1);
                Debug("returned 1 " + f.Name + " to " + f.B.Prefab);
            }
        }

        /// <summary>
        /// First stack of that name at or above the world level with at least one item, or null.
        /// </summary>
        private static ItemDrop.ItemData FirstUsable(Inventory inv, string name)
        {
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item != null && item.m_shared.m_name == name && item.m_worldLevel >= Game.m_worldLevel && item.m_stack > 0)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Polls the pending station use: still pending and in time, it waits; owned, it runs the
        /// delegate, which repeats the station's handler so its prefix runs again with the chest
        /// owned; otherwise the busy message.
        /// </summary>
        private void UpdateStationRetry()
        {
            StationRetry r = _stationRetry;
            if (r == null) { return; }
            Own own = Acquire(r.B);
            if (own == Own.Pending && Time.time < r.Until) { return; }
            _stationRetry = null;
            if (own == Own.Ready)
            {
                try
                {
                    if (r.Run != null) { r.Run(); }
                }
                catch (Exception e)
                {
                    Fail("station retry", e);
                }
            }
            else
            {
                Tell(T("busy"));
            }
        }

        /// <summary>
        /// Name of one drop, or an empty list for null, which BeforeStation treats as nothing
        /// wanted.
        /// </summary>
        private static List<string> Names(ItemDrop single)
        {
            List<string> names = new List<string>();
            if (single != null) { names.Add(single.m_itemData.m_shared.m_name); }
            return names;
        }

        /// <summary>
        /// Distinct names of several drops, in order, skipping nulls.
        /// </summary>
        private static List<string> Names(IEnumerable<ItemDrop> items)
        {
            List<string> names = new List<string>();
            if (items == null) { return names; }
            foreach (ItemDrop item in items)
            {
                if (item != null && !names.Contains(item.m_itemData.m_shared.m_name))
                {
                    names.Add(item.m_itemData.m_shared.m_name);
                }
            }
            return names;
        }

        // ---- mod settings on other peers --------------------------------------------

        private void RegisterRpc()
        {
            // Registers the settings RPC, on server and client alike, from the ZNet.Awake postfix;
            // nothing without a routed RPC instance.
            if (ZRoutedRpc.instance == null) { return; }
            ZRoutedRpc.instance.Register<ZPackage>(RpcName, OnConfigPacket);
        }

        private void FlushSync()
        {
            // Flag and stock cache are reset on every peer; only a server with sync on and at
            // least one peer sends, to target 0, which reaches every peer.
            _syncDirty = false;
            _indexVersion++;

            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || !_cfgSync.Value || ZRoutedRpc.instance == null) { return; }
            if (net.GetPeers().Count == 0) { return; }   // nobody to send to

            SendConfig(0);
            Debug("settings sent to " + net.GetPeers().Count + " peers");
        }

        /// <summary>
        /// Layout: version, count, then each synced entry's "Section/Key" and its serialized value
        /// as text. OnConfigPacket matches entries by that key string, so both sides must bind the
        /// same section and key names.
        /// </summary>
        private ZPackage BuildPacket()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(PacketVersion);
            pkg.Write(_synced.Count);
            foreach (ConfigEntryBase e in _synced)
            {
                pkg.Write(e.Definition.Section + "/" + e.Definition.Key);
                pkg.Write(e.GetSerializedValue());
            }
            return pkg;
        }

        /// <summary>
        /// Sends the current settings packet to one peer, or to all with target 0.
        /// </summary>
        private void SendConfig(long target)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcName, BuildPacket());
        }

        /// <summary>
        /// On the server, after a peer's info arrives, finds that peer by its connection and sends
        /// it the settings one second later through SendConfigLater.
        /// </summary>
        private void OnPeerInfo(ZNet znet, ZRpc rpc)
        {
            if (!znet.IsServer() || !_cfgSync.Value || rpc == null) { return; }
            foreach (ZNetPeer p in znet.GetPeers())
            {
                if (p == null || p.m_rpc != rpc) { continue; }
                // A matching peer without a uid gets nothing; the search stops at the first match
                // either way.
                if (p.m_uid != 0) { StartCoroutine(SendConfigLater(p.m_uid)); }
                break;
            }
        }

        private System.Collections.IEnumerator SendConfigLater(long uid)
        {
            // Server, sync switch and peer are checked again after the wait, since any of them may
            // have changed.
            yield return new WaitForSeconds(1f);
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || ZRoutedRpc.instance == null || !_cfgSync.Value) { yield break; }

            ZNetPeer peer = net.GetPeer(uid);
            if (peer == null) { yield break; }   // left before the packet could be sent
            try
            {
                SendConfig(uid);
                Debug("settings sent to " + peer.m_playerName);
            }
            catch (Exception e) { Fail("send config", e); }
        }

        /// <summary>
        /// Client side. Accepts a packet only from the server peer with a matching version, maps
        /// each key back to a local synced entry, parses its text to the setting's type and
        /// replaces all server values at once. Unknown keys are skipped, a value that fails to
        /// parse leaves the local one in effect, and a count outside 0..1000 drops the packet.
        /// </summary>
        private void OnConfigPacket(long sender, ZPackage pkg)
        {
            try
            {
                ZNet net = ZNet.instance;
                // A server does not apply server values; it keeps using its own file.
                if (net == null || net.IsServer() || pkg == null) { return; }

                ZNetPeer serverPeer = net.GetServerPeer();
                if (serverPeer == null || sender != serverPeer.m_uid)
                {
                    Logger.LogWarning("Settings packet from peer " + sender + ", which is not the server; ignored.");
                    return;
                }

                int v = pkg.ReadInt();
                if (v != PacketVersion)
                {
                    Logger.LogWarning("The server runs a ChestReach with packet version " + v + ", this one understands " + PacketVersion + "; using the local settings.");
                    return;
                }

                Dictionary<string, ConfigEntryBase> synced =
                    new Dictionary<string, ConfigEntryBase>();
                foreach (ConfigEntryBase e in _synced) { synced[e.Definition.Section + "/" + e.Definition.Key] = e; }

                int count = pkg.ReadInt();
                if (count < 0 || count > 1000) { return; }

                // Parsed into a scratch table and swapped in whole once it is all
                // read: a packet cut short leaves the previous settings alone.
                Dictionary<ConfigEntryBase, object> next =
                    new Dictionary<ConfigEntryBase, object>();
                for (int i = 0; i < count; i++)
                {
                    string key = pkg.ReadString();
                    string text = pkg.ReadString();
                    ConfigEntryBase e;
                    if (!synced.TryGetValue(key, out e)) { continue; }
                    try { next[e] = TomlTypeConverter.ConvertToValue(text, e.SettingType); }
                    catch (Exception)
                    {
                        Logger.LogWarning("Server setting " + key + " = '" + text + "' could not be read; the local value applies.");
                    }
                }

                _serverValues.Clear();
                foreach (KeyValuePair<ConfigEntryBase, object> kv in next)
                {
                    _serverValues[kv.Key] = kv.Value;
                }
                object ex;
                // The server's excluded list is parsed from its text; when that key is absent the
                // server list is emptied, and Excluded then uses the local one.
                ReadList(_serverValues.TryGetValue(_cfgExcluded, out ex) ? ex as string : "", _serverExcluded);
                _serverSynced = true;
                // Bumped so cached stocks are rebuilt under the new settings.
                _indexVersion++;
                Logger.LogInfo("Settings from the server: " + StatusValues());
            }
            catch (Exception e) { Fail("config packet", e); }
        }

        /// <summary>
        /// Back to local settings: Eff and Excluded read the local entries once this has run.
        /// </summary>
        private void ClearServerValues()
        {
            _serverSynced = false;
            _serverValues.Clear();
            _serverExcluded.Clear();
        }

        /// <summary>
        /// Logs only while the local Debug setting is on.
        /// </summary>
        private void Debug(string text)
        {
            if (_cfgDebug.Value) { Logger.LogInfo(text); }
        }

        /// <summary>
        /// Centre message for the local player; the same text within a second of its last showing
        /// is dropped, so callers that run every frame do not flood the screen.
        /// </summary>
        private void Tell(string text)
        {
            Player p = Player.m_localPlayer;
            if (p == null || string.IsNullOrEmpty(text)) { return; }
            if (text == _lastMessage && Time.time - _lastMessageTime < 1f) { return; }
            _lastMessage = text;
            _lastMessageTime = Time.time;
            p.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// Error sink for every patch and update path: logs each distinct error once with its stack
        /// trace, counts every call, and on reaching MaxErrors sets _disabledByErrors and drops any
        /// pending plan.
        /// </summary>
        private void Fail(string where, Exception e)
        {
            string key = where + ": " + e.GetType().Name + ": " + e.Message;
            if (_loggedErrors.Add(key))
            {
                Logger.LogError(key + "\n" + e.StackTrace);
            }
            _errorCount++;
            if (_errorCount >= MaxErrors && !_disabledByErrors)
            {
                _disabledByErrors = true;
                _consume = null;
                Logger.LogError("Too many errors, ChestReach is now inert until the game restarts.");
            }
        }

        // ---- display ------------------------------------------------------------------------------

        private void AfterSetupRequirement(Transform root, Piece.Requirement req, Player player, int quality, int multiplier)
        {
            // Postfix logic for one requirement row: rows set up while _rowsForBuild is set belong
            // to building, others to crafting, and the stock uses the matching centre and range.
            // Writes "available/needed" when enabled, tints the amount when only the chests make
            // up the difference, and appends counts to the tooltip.
            if (root == null || req == null || req.m_resItem == null || !IsLocal(player)) { return; }
            bool build = _rowsForBuild;
            if (build ? !BuildOn : !CraftOn) { return; }

            int need = req.GetAmount(quality) * multiplier;
            if (need <= 0) { return; }

            string name = req.m_resItem.m_itemData.m_shared.m_name;
            int carried = player.GetInventory().CountItems(name, -1, true);
            Stock stock = build
                ? GetStock(player.transform.position, BuildRange)
                : GetStock(CraftCenter(player), CraftRange);
            int inChests = stock.Count(name);

            Transform amountTf = root.Find("res_amount");
            TMP_Text amount = amountTf != null ? amountTf.GetComponent<TMP_Text>() : null;
            if (amount != null)
            {
                if (_cfgShowTotal.Value)
                {
                    FitOnOneLine(amount);
                    amount.text = Short(carried + inChests) + "/" + need;
                }
                // Example: need 10, carry 4, chests 8: the inventory alone falls short, together
                // they cover it, so the amount is tinted; carrying 12 leaves the colour alone.
                if (carried < need && carried + inChests >= need)
                {
                    amount.color = _cfgCoveredColor.Value;
                }
            }

            if (_cfgTooltip.Value && inChests > 0)
            {
                UITooltip tooltip = root.GetComponent<UITooltip>();
                if (tooltip != null)
                {
                    // Appended to the tooltip text already set up on the row, and only when the
                    // chests hold some.
                    tooltip.m_text = (tooltip.m_text ?? "") + "\n" + T("tooltip", carried, inChests);
                }
            }
        }

        /// <summary>
        /// Turns on auto sizing between the current size and 60% of it (never below 6), without
        /// wrapping, so a long "available/needed" fits. Skipped when auto sizing is already on, so
        /// a label that already auto-sizes keeps its own limits.
        /// </summary>
        private static void FitOnOneLine(TMP_Text text)
        {
            if (text.enableAutoSizing) { return; }
            float size = text.fontSize;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.fontSizeMax = size;
            text.fontSizeMin = Mathf.Max(6f, size * 0.6f);
            text.enableAutoSizing = true;
        }

        /// <summary>
        /// Example: 9999 stays "9999", 12345 gives "12k", 2500000 gives "2M"; integer division
        /// drops the remainder.
        /// </summary>
        private static string Short(int n)
        {
            if (n < 10000) { return n.ToString(); }
            if (n < 1000000) { return (n / 1000) + "k"; }
            return (n / 1000000) + "M";
        }

        // ---- translations -------------------------------------------------------------------------

        private static bool Russian()
        {
            // Russian texts only when the selected language is exactly "Russian"; every other
            // language gets English.
            Localization l = Localization.instance;
            return l != null && l.GetSelectedLanguage() == "Russian";
        }

        /// <summary>
        /// An unknown key returns the key itself; the text is formatted only when arguments are
        /// given.
        /// </summary>
        private static string T(string key, params object[] args)
        {
            string[] pair;
            if (!Texts.TryGetValue(key, out pair)) { return key; }
            string s = Russian() ? pair[1] : pair[0];
            return args == null || args.Length == 0 ? s : string.Format(s, args);
        }

        /// <summary>
        /// Item names are localisation tokens; without a Localization instance the token itself is
        /// shown.
        /// </summary>
        private static string ItemName(string sharedName)
        {
            Localization l = Localization.instance;
            return l != null ? l.Localize(sharedName) : sharedName;
        }

        // ======================================================================
        // Building and crafting
        // ======================================================================

        /// <summary>The chests to take from for the craft or placement under way.</summary>
        private sealed class ConsumeContext
        {
            /// <summary>
            /// Chests in plan order, owned ones first as Plan placed them; Take walks them in this
            /// order.
            /// </summary>
            public List<Box> Boxes;
        }

        /// <summary>
        /// Postfix on the (Piece, RequirementMode) overload; on an exception the game's result is
        /// left as it was.
        /// </summary>
        [HarmonyPatch(typeof(Player), "HaveRequirements",
            new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class Player_HaveRequirements_Piece_Patch
        {
            static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode,
                ref bool __result)
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || plugin._disabledByErrors) { return; }
                try
                {
                    plugin.AfterHavePieceRequirements(__instance, piece, mode, ref __result);
                }
                catch (Exception e)
                {
                    plugin.Fail("Player.HaveRequirements(Piece)", e);
                }
            }
        }

        /// <summary>
        /// The prefix may cancel placement with a false result; the postfix drops the plan when
        /// placement did not succeed, so an unused plan is not spent by a later consumption.
        /// </summary>
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static class Player_TryPlacePiece_Patch
        {
            static bool Prefix(Player __instance, Piece piece, ref bool __result)
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || plugin._disabledByErrors) { return true; }
                try
                {
                    if (plugin.BeforeTryPlacePiece(__instance, piece)) { return true; }
                    __result = false;
                    return false;
                }
                catch (Exception e)
                {
                    // On an error the placement is cancelled rather than allowed to run without
                    // its chest plan.
                    plugin.Fail("Player.TryPlacePiece", e);
                    plugin._consume = null;
                    __result = false;
                    return false;
                }
            }

            static void Postfix(bool __result)
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin != null && !__result) { plugin._consume = null; }
            }
        }

        /// <summary>
        /// The prefix clears the plan on entry and the finalizer clears it on every exit, passing
        /// any exception on unchanged.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static class Player_UpdatePlacement_Patch
        {
            static void Prefix()
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin != null) { plugin._consume = null; }
            }

            // A leftover from one frame must not act on the next one's call.
            static Exception Finalizer(Exception __exception)
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin != null) { plugin._consume = null; }
                return __exception;
            }
        }

        /// <summary>
        /// Postfix on the recipe check; Harmony binds the arguments by name.
        /// </summary>
        [HarmonyPatch(typeof(Player), "HaveRequirementItems")]
        private static class Player_HaveRequirementItems_Patch
        {
            static void Postfix(Player __instance, Recipe piece, bool discover, int qualityLevel, int amount,
                ref bool __result)
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || plugin._disabledByErrors) { return; }
                try
                {
                    plugin.AfterHaveRequirementItems(__instance, piece, discover, qualityLevel, amount, ref __result);
                }
                catch (Exception e)
                {
                    plugin.Fail("Player.HaveRequirementItems", e);
                }
            }
        }

        /// <summary>
        /// Postfix on the craft button, so ownership requests start before DoCrafting runs.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
        private static class InventoryGui_OnCraftPressed_Patch
        {
            static void Postfix(InventoryGui __instance)
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || plugin._disabledByErrors) { return; }
                try
                {
                    plugin.AfterCraftPressed(__instance);
                }
                catch (Exception e)
                {
                    plugin.Fail("InventoryGui.OnCraftPressed", e);
                }
            }
        }

        /// <summary>
        /// The prefix decides whether the craft spends now; on an error it stops the craft and
        /// drops the hold. The finalizer clears the plan after every call.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class InventoryGui_DoCrafting_Patch
        {
            static bool Prefix(InventoryGui __instance, Player player)
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || plugin._disabledByErrors) { return true; }
                try
                {
                    return plugin.BeforeDoCrafting(__instance, player);
                }
                catch (Exception e)
                {
                    plugin.Fail("InventoryGui.DoCrafting", e);
                    plugin._consume = null;
                    plugin._craftHold = false;
                    return false;
                }
            }

            static Exception Finalizer(Exception __exception)
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin != null) { plugin._consume = null; }
                return __exception;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        private static class InventoryGui_UpdateRecipe_Patch
        {
            // While the craft waits for the chests, the timer is kept running.
            static void Postfix(InventoryGui __instance)
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || !plugin._craftHold) { return; }
                try
                {
                    // Written again on every UpdateRecipe call while the hold lasts.
                    ChestReachPlugin._craftTimer.SetValue(__instance, 1000f);
                }
                catch (Exception e)
                {
                    plugin.Fail("InventoryGui.UpdateRecipe", e);
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        private static class InventoryGui_Hide_Patch
        {
            // Hiding the inventory ends any wait a craft may still have running.
            static void Postfix()
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null) { return; }
                plugin._craftHold = false;
                plugin._craftHoldStart = -1f;
            }
        }

        /// <summary>
        /// Acts only while a plan is pending; other consumption by the game is untouched.
        /// </summary>
        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        private static class Player_ConsumeResources_Patch
        {
            static void Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality,
                int multiplier)
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || plugin._consume == null) { return; }
                try
                {
                    plugin.BeforeConsume(__instance, requirements, qualityLevel, itemQuality, multiplier);
                }
                catch (Exception e)
                {
                    plugin.Fail("Player.ConsumeResources", e);
                }
            }
        }

        // ======================================================================
        // Discovery and ownership
        // ======================================================================

        [HarmonyPatch(typeof(Container), "Awake")]
        private static class Container_Awake_Patch
        {
            /// <summary>
            /// Each container indexes itself as it wakes, so the index needs no scene scan.
            /// </summary>
            static void Postfix(Container __instance)
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || plugin._disabledByErrors) { return; }
                try
                {
                    plugin.Register(__instance);
                }
                catch (Exception e)
                {
                    plugin.Fail("Container.Awake", e);
                }
            }
        }

        /// <summary>One chest we asked for ownership of.</summary>
        private sealed class Request
        {
            /// <summary>
            /// The chest asked for and when, compared with RequestTimeout in UpdateOwnership.
            /// </summary>
            public Box B;
            public float Sent;
            /// <summary>The owner granted the request.</summary>
            public bool Granted;
            /// <summary>The owner refused the request.</summary>
            public bool Denied;
            /// <summary>The player opened the chest by hand while we waited.</summary>
            public bool Manual;
        }

        /// <summary>
        /// Answers for containers without an open request of this plugin go to the game unchanged.
        /// </summary>
        [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
        private static class Container_RPC_OpenResponse_Patch
        {
            // An answer to our own request is handled here alone, unless the
            // player reached for the chest by hand: then the game takes it.
            static bool Prefix(Container __instance, bool granted)
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null) { return true; }
                try
                {
                    Request r;
                    // No open request for this container: the game handles the answer.
                    if (!plugin._requests.TryGetValue(__instance, out r)) { return true; }
                    if (granted) { r.Granted = true; }
                    else { r.Denied = true; }
                    return r.Manual || plugin.OpenedByHand(__instance);
                }
                catch (Exception e)
                {
                    plugin.Fail("Container.RPC_OpenResponse", e);
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(Container), "Interact")]
        private static class Container_Interact_Patch
        {
            // Note when the player reaches for the chest by hand. Press only:
            // holding E does not count.
            static void Prefix(Container __instance, bool hold)
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || hold) { return; }
                // Recorded even with no request open, so Acquire waits on the hand-opening instead
                // of sending a second request.
                plugin._manualAt[__instance] = Time.time;
                Request r;
                if (plugin._requests.TryGetValue(__instance, out r)) { r.Manual = true; }
            }
        }

        // ======================================================================
        // Repair
        // ======================================================================

        [HarmonyPatch(typeof(InventoryGui), "RepairOneItem")]
        private static class InventoryGui_RepairOneItem_Patch
        {
            /// <summary>
            /// On an error the nested-call guard is reset and the original repair runs.
            /// </summary>
            static bool Prefix(InventoryGui __instance)
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || plugin._disabledByErrors) { return true; }
                try
                {
                    return plugin.BeforeRepairOne(__instance);
                }
                catch (Exception e)
                {
                    plugin.Fail("InventoryGui.RepairOneItem", e);
                    plugin._repairingAll = false;
                    return true;
                }
            }
        }

        // ======================================================================
        // Stations: fires, smelters, cooking, fermenter, shield, ballista
        // ======================================================================

        /// <summary>What was put into the inventory for a station, so it can go
        /// back when the station did not take it.</summary>
        private sealed class Fetched
        {
            /// <summary>
            /// Chest the item came from, the item name, and the inventory count right after adding
            /// it.
            /// </summary>
            public Box B;
            public string Name;
            public int After;
        }

        /// <summary>A station use to repeat once the chest is ours.</summary>
        private sealed class StationRetry
        {
            /// <summary>
            /// The delegate that repeats the interaction, and the last time to wait for the chest.
            /// </summary>
            public Box B;
            public Action Run;
            public float Until;
        }

        /// <summary>
        /// The prefix takes one fuel item before the game's Interact, and __state carries it to the
        /// postfix, which gives it back if unused. Holds of the key are left alone.
        /// </summary>
        [HarmonyPatch(typeof(Fireplace), "Interact")]
        private static class Fireplace_Interact_Patch
        {
            static bool Prefix(Fireplace __instance, Humanoid user, bool hold, bool alt, ref bool __result,
                out Fetched __state)
            {
                __state = null;
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || hold || !plugin.StationsOn(plugin._cfgRefuel)) { return true; }

                try
                {
                    if (!__instance.m_canRefill || __instance.m_infiniteFuel || __instance.m_fuelItem == null) { return true; }
                    ZNetView view = __instance.GetComponent<ZNetView>();
                    if (view == null || view.GetZDO() == null) { return true; }

                    float fuel = view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                    // Turning off, or burning
                    if (__instance.m_canTurnOff && !alt && fuel > 0f) { return true; }
                    // Full, the game's own check
                    if (Mathf.CeilToInt(fuel) >= __instance.m_maxFuel) { return true; }

                    // The retry repeats a plain press with the same alt flag.
                    if (plugin.BeforeStation(user, __instance,
                            ChestReachPlugin.Names(__instance.m_fuelItem),
                            delegate { __instance.Interact(user, false, alt); }, out __state))
                    {
                        return true;
                    }
                    __result = false;
                    return false;
                }
                catch (Exception e)
                {
                    plugin.Fail("Fireplace.Interact", e);
                    return true;
                }
            }

            static void Postfix(Humanoid user, Fetched __state)
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || __state == null) { return; }
                try { plugin.AfterStation(user, __state); }
                catch (Exception e) { plugin.Fail("Fireplace.Interact", e); }
            }
        }

        /// <summary>
        /// Only a press with nothing in hand (item null) fetches; using a held item is left to the
        /// game.
        /// </summary>
        [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
        private static class Smelter_OnAddFuel_Patch
        {
            static bool Prefix(Smelter __instance, Switch sw, Humanoid user, ItemDrop.ItemData item, ref bool __result,
                out Fetched __state)
            {
                __state = null;
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || item != null || !plugin.StationsOn(plugin._cfgRefuel)) { return true; }
                try
                {
                    if (plugin.BeforeStation(user, __instance,
                            ChestReachPlugin.Names(__instance.m_fuelItem),
                            delegate { ChestReachPlugin._smelterAddFuel.Invoke(__instance, new object[] { sw, user, null }); }, out __state))
                    {
                        return true;
                    }
                    __result = false;
                    return false;
                }
                catch (Exception e)
                {
                    plugin.Fail("Smelter.OnAddFuel", e);
                    return true;
                }
            }

            static void Postfix(Humanoid user, Fetched __state)
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || __state == null) { return; }
                try { plugin.AfterStation(user, __state); }
                catch (Exception e) { plugin.Fail("Smelter.OnAddFuel", e); }
            }
        }

        /// <summary>
        /// Any input of the conversion table may be fetched: the first one some chest holds.
        /// </summary>
        [HarmonyPatch(typeof(Smelter), "OnAddOre")]
        private static class Smelter_OnAddOre_Patch
        {
            static bool Prefix(Smelter __instance, Switch sw, Humanoid user, ItemDrop.ItemData item, ref bool __result,
                out Fetched __state)
            {
                __state = null;
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || item != null || !plugin.StationsOn(plugin._cfgLoad)) { return true; }
                try
                {
                    List<string> names = new List<string>();
                    foreach (Smelter.ItemConversion c in __instance.m_conversion)
                    {
                        if (c != null && c.m_from != null && !names.Contains(c.m_from.m_itemData.m_shared.m_name))
                        {
                            names.Add(c.m_from.m_itemData.m_shared.m_name);
                        }
                    }
                    if (plugin.BeforeStation(user, __instance, names,
                            delegate { ChestReachPlugin._smelterAddOre.Invoke(__instance, new object[] { sw, user, null }); }, out __state))
                    {
                        return true;
                    }
                    __result = false;
                    return false;
                }
                catch (Exception e)
                {
                    plugin.Fail("Smelter.OnAddOre", e);
                    return true;
                }
            }

            static void Postfix(Humanoid user, Fetched __state)
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || __state == null) { return; }
                try { plugin.AfterStation(user, __state); }
                catch (Exception e) { plugin.Fail("Smelter.OnAddOre", e); }
            }
        }

        [HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch")]
        private static class CookingStation_OnAddFuelSwitch_Patch
        {
            // m_useFuel: stations without fuel are left alone.
            static bool Prefix(CookingStation __instance, Switch sw, Humanoid user, ItemDrop.ItemData item,
                ref bool __result, out Fetched __state)
            {
                __state = null;
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || item != null || !plugin.StationsOn(plugin._cfgRefuel) || !__instance.m_useFuel) { return true; }
                try
                {
                    if (plugin.BeforeStation(user, __instance,
                            ChestReachPlugin.Names(__instance.m_fuelItem),
                            delegate { ChestReachPlugin._cookingAddFuel.Invoke(__instance, new object[] { sw, user, null }); }, out __state))
                    {
                        return true;
                    }
                    __result = false;
                    return false;
                }
                catch (Exception e)
                {
                    plugin.Fail("CookingStation.OnAddFuelSwitch", e);
                    return true;
                }
            }

            static void Postfix(Humanoid user, Fetched __state)
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || __state == null) { return; }
                try { plugin.AfterStation(user, __state); }
                catch (Exception e) { plugin.Fail("CookingStation.OnAddFuelSwitch", e); }
            }
        }

        /// <summary>
        /// Skipped while HaveDoneItem reports true, leaving that press to the game.
        /// </summary>
        [HarmonyPatch(typeof(CookingStation), "OnInteract")]
        private static class CookingStation_OnInteract_Patch
        {
            static bool Prefix(CookingStation __instance, Humanoid user, ref bool __result, out Fetched __state)
            {
                __state = null;
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || !plugin.StationsOn(plugin._cfgCook)) { return true; }
                List<string> names;
                try
                {
                    // HaveDoneItem is called through reflection and its result unboxed.
                    if ((bool)ChestReachPlugin._cookingHaveDone.Invoke(__instance, null)) { return true; }
                    names = new List<string>();
                    foreach (CookingStation.ItemConversion c in __instance.m_conversion)
                    {
                        if (c != null && c.m_from != null && !names.Contains(c.m_from.m_itemData.m_shared.m_name))
                        {
                            names.Add(c.m_from.m_itemData.m_shared.m_name);
                        }
                    }
                    if (plugin.BeforeStation(user, __instance, names,
                            delegate { ChestReachPlugin._cookingInteract.Invoke(__instance, new object[] { user }); }, out __state))
                    {
                        return true;
                    }
                    __result = false;
                    return false;
                }
                catch (Exception e)
                {
                    plugin.Fail("CookingStation.OnInteract", e);
                    return true;
                }
            }

            static void Postfix(Humanoid user, Fetched __state)
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || __state == null) { return; }
                try { plugin.AfterStation(user, __state); }
                catch (Exception e) { plugin.Fail("CookingStation.OnInteract", e); }
            }
        }

        [HarmonyPatch(typeof(Fermenter), "Interact")]
        private static class Fermenter_Interact_Patch
        {
            // Only an empty fermenter (status 0) takes a base.
            static bool Prefix(Fermenter __instance, Humanoid user, bool hold, ref bool __result, out Fetched __state)
            {
                __state = null;
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || hold || !plugin.StationsOn(plugin._cfgCook)) { return true; }
                try
                {
                    // Status is read through reflection and compared as an int.
                    if (Convert.ToInt32(ChestReachPlugin._fermenterStatus.Invoke(__instance, null)) != 0) { return true; }

                    List<string> names = new List<string>();
                    foreach (Fermenter.ItemConversion c in __instance.m_conversion)
                    {
                        if (c != null && c.m_from != null && !names.Contains(c.m_from.m_itemData.m_shared.m_name))
                        {
                            names.Add(c.m_from.m_itemData.m_shared.m_name);
                        }
                    }
                    if (plugin.BeforeStation(user, __instance, names,
                            delegate { __instance.Interact(user, false, false); }, out __state))
                    {
                        return true;
                    }
                    __result = false;
                    return false;
                }
                catch (Exception e)
                {
                    plugin.Fail("Fermenter.Interact", e);
                    return true;
                }
            }

            static void Postfix(Humanoid user, Fetched __state)
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || __state == null) { return; }
                try { plugin.AfterStation(user, __state); }
                catch (Exception e) { plugin.Fail("Fermenter.Interact", e); }
            }
        }

        /// <summary>
        /// Any of the generator's fuel items may be fetched.
        /// </summary>
        [HarmonyPatch(typeof(ShieldGenerator), "OnAddFuel")]
        private static class ShieldGenerator_OnAddFuel_Patch
        {
            static bool Prefix(ShieldGenerator __instance, Switch sw, Humanoid user, ItemDrop.ItemData item,
                ref bool __result, out Fetched __state)
            {
                __state = null;
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || item != null || !plugin.StationsOn(plugin._cfgRefuel)) { return true; }
                try
                {
                    if (plugin.BeforeStation(user, __instance,
                            ChestReachPlugin.Names(__instance.m_fuelItems),
                            delegate { ChestReachPlugin._shieldAddFuel.Invoke(__instance, new object[] { sw, user, null }); }, out __state))
                    {
                        return true;
                    }
                    __result = false;
                    return false;
                }
                catch (Exception e)
                {
                    plugin.Fail("ShieldGenerator.OnAddFuel", e);
                    return true;
                }
            }

            static void Postfix(Humanoid user, Fetched __state)
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || __state == null) { return; }
                try { plugin.AfterStation(user, __state); }
                catch (Exception e) { plugin.Fail("ShieldGenerator.OnAddFuel", e); }
            }
        }

        [HarmonyPatch(typeof(Turret), "UseItem")]
        private static class Turret_UseItem_Patch
        {
            static bool Prefix(Turret __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result,
                out Fetched __state)
            {
                __state = null;
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || item != null || !plugin.StationsOn(plugin._cfgRefuel)) { return true; }
                try
                {
                    // A loaded turret takes more of the ammo it holds; an empty
                    // one any ammo it allows.
                    List<string> names = new List<string>();
                    if (__instance.GetAmmo() > 0 && ZNetScene.instance != null)
                    {
                        // The loaded ammo type is a prefab name, looked up in the scene to find
                        // its item.
                        GameObject prefab = ZNetScene.instance.GetPrefab(__instance.GetAmmoType());
                        ItemDrop selected = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                        if (selected != null) { names.Add(selected.m_itemData.m_shared.m_name); }
                    }
                    else
                    {
                        foreach (Turret.AmmoType a in __instance.m_allowedAmmo)
                        {
                            if (a.m_ammo != null && !names.Contains(a.m_ammo.m_itemData.m_shared.m_name))
                            {
                                names.Add(a.m_ammo.m_itemData.m_shared.m_name);
                            }
                        }
                    }

                    if (plugin.BeforeStation(user, __instance, names,
                            delegate { __instance.UseItem(user, null); }, out __state))
                    {
                        return true;
                    }
                    __result = false;
                    return false;
                }
                catch (Exception e)
                {
                    plugin.Fail("Turret.UseItem", e);
                    return true;
                }
            }

            static void Postfix(Humanoid user, Fetched __state)
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || __state == null) { return; }
                try { plugin.AfterStation(user, __state); }
                catch (Exception e) { plugin.Fail("Turret.UseItem", e); }
            }
        }

        // ======================================================================
        // Network
        // ======================================================================

        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class ZNet_Awake_Patch
        {
            /// <summary>
            /// Registers the settings RPC each time a network object wakes, on server and client.
            /// </summary>
            static void Postfix()
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null) { return; }
                try
                {
                    plugin.RegisterRpc();
                }
                catch (Exception e)
                {
                    plugin.Fail("ZNet.Awake", e);
                }
            }
        }

        /// <summary>
        /// The point at which the server sends a newly joined peer its settings.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static class ZNet_RPC_PeerInfo_Patch
        {
            static void Postfix(ZNet __instance, ZRpc rpc)
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || plugin._disabledByErrors) { return; }
                try
                {
                    plugin.OnPeerInfo(__instance, rpc);
                }
                catch (Exception e)
                {
                    plugin.Fail("ZNet.RPC_PeerInfo", e);
                }
            }
        }

        /// <summary>
        /// When the network object is destroyed, send coroutines stop and all per-world state is
        /// dropped, so local settings apply again.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        private static class ZNet_OnDestroy_Patch
        {
            static void Postfix()
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null) { return; }
                try
                {
                    plugin.StopAllCoroutines();
                    plugin.ResetWorld();
                }
                catch (Exception e)
                {
                    plugin.Fail("ZNet.OnDestroy", e);
                }
            }
        }

        // ======================================================================
        // Display
        // ======================================================================

        [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
        private static class InventoryGui_SetupRequirement_Patch
        {
            /// <summary>
            /// Only rows the game actually set up (__result true) are changed.
            /// </summary>
            static void Postfix(Transform elementRoot, Piece.Requirement req, Player player, int quality,
                int craftMultiplier, bool __result)
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin == null || plugin._disabledByErrors || !__result) { return; }
                try
                {
                    plugin.AfterSetupRequirement(elementRoot, req, player, quality, craftMultiplier);
                }
                catch (Exception e)
                {
                    plugin.Fail("InventoryGui.SetupRequirement", e);
                }
            }
        }

        [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
        private static class Hud_SetupPieceInfo_Patch
        {
            // The requirement rows set up in between belong to a piece, not a recipe.
            static void Prefix()
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin != null) { plugin._rowsForBuild = true; }
            }

            /// <summary>
            /// Cleared on every exit, even with an exception, so later crafting rows are not read
            /// as building rows.
            /// </summary>
            static Exception Finalizer(Exception __exception)
            {
                ChestReachPlugin plugin = ChestReachPlugin.Instance;
                if (plugin != null) { plugin._rowsForBuild = false; }
                return __exception;
            }
        }
    }
}
