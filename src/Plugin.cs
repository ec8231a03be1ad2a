/*
 * Loads a BepInEx plugin for the game that binds its own settings, initializes a set of feature
 * classes against the same ConfigFile, and applies every Harmony patch in the assembly, while
 * Update and OnDestroy pass per-frame and teardown calls on to those features. Portal travel
 * becomes a map picker: the server reads portal data from the world, directly on a host or through
 * a routed RPC round trip for clients, and the results are kept as minimap pins that a left click
 * turns into a teleport. On each connection a client sends a mod manifest, the server replies with
 * every config value and, when version matching is on, removes peers whose manifest or peer info
 * fails the check. Server values overwrite local ones for the length of the connection and are put
 * back when it ends, while the remaining patches scale item data, drops, radii, capacities and
 * speeds from the settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace quadeto;

/// <summary>
/// The GUID also names the Harmony instance, and it is the entry ValidateClientMods looks for in a
/// client manifest, matched without regard to case.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.modvalheim.quadeto";
    public const string PluginName = "quadeto";
    public const string PluginVersion = "2.2.0";
    /// <summary>
    /// Routed RPC names for the portal list round trip, registered on every ZRoutedRpc by
    /// PortalRpcRegistrationPatch.
    /// </summary>
    private const string PortalRequestRpc = "quadeto_RequestPortals";
    private const string PortalResponseRpc = "quadeto_PortalList";
    /// <summary>
    /// Per-connection RPC names, registered on each peer's ZRpc in ModHandshakeConnectionPatch;
    /// client and server must use the same strings.
    /// </summary>
    private const string ModManifestRpc = "quadeto_ModManifest";
    private const string ModRejectedRpc = "quadeto_ModRejected";
    private const string ConfigSyncRpc = "quadeto_ConfigSync";
    /// <summary>
    /// Console command a client sends to the server through RemoteCommand; AdminSpawnServerPatch
    /// only recognizes it when a space follows.
    /// </summary>
    internal const string AdminSpawnInternalCommand = "quadeto_spawn";
    private const string AdminSpawnApprovedRpc = "quadeto_AdminSpawnApproved";

    /// <summary>
    /// Seconds of unscaled time between portal list requests while map pins are on.
    /// </summary>
    private const float PortalRefreshInterval = 2f;
    /// <summary>
    /// Sorting order for the override Canvas on each portal pin; it is the largest value a short
    /// holds, so these pins sort above other canvases.
    /// </summary>
    private const int PortalPinSortingOrder = short.MaxValue;

    /// <summary>
    /// Bound in Awake before any patch is applied; the null! initializer only silences the nullable
    /// check, so reading one of these before Awake throws.
    /// </summary>
    internal static ConfigEntry<float> WeightMultiplier = null!;
    internal static ConfigEntry<float> FoodDurationMultiplier = null!;
    internal static ConfigEntry<int> ExtraInventoryRows = null!;
    internal static ConfigEntry<float> MaxCarryWeight = null!;
    internal static ConfigEntry<float> ExperienceMultiplier = null!;
    internal static ConfigEntry<float> SailingSpeedMultiplier = null!;
    internal static ConfigEntry<int> StackSizeMultiplier = null!;
    internal static ConfigEntry<bool> PortalMapPins = null!;
    internal static ConfigEntry<bool> AllowRestrictedPortalItems = null!;
    internal static ConfigEntry<float> ComfortRadiusMultiplier = null!;
    internal static ConfigEntry<float> ArrowSpeedMultiplier = null!;
    internal static ConfigEntry<float> BuildStationRadiusMultiplier = null!;
    internal static ConfigEntry<int> ProcessingCapacityMultiplier = null!;
    internal static ConfigEntry<bool> ShiftFillProcessingMachines = null!;
    internal static ConfigEntry<bool> InstantMonsterDrops = null!;
    internal static ConfigEntry<int> ResourceDropMultiplier = null!;
    internal static ConfigEntry<bool> RequireMatchingQuadetoVersion = null!;
    /// <summary>
    /// True only while a server's config sync is applied on this client and not yet undone by
    /// RestoreLocalConfig.
    /// </summary>
    internal static bool HasSynchronizedServerConfig => Instance != null && Instance._serverConfigApplied;

    /// <summary>
    /// Static log source, so the static patches and RPC handlers can log without going through
    /// Instance.
    /// </summary>
    internal static ManualLogSource Log { get; } = BepInEx.Logging.Logger.CreateLogSource(PluginName);

    /// <summary>
    /// One portal as a map target: its tag text or a fallback name, its world position, and the
    /// facing TeleportTo uses to place the player in front of it.
    /// </summary>
    private sealed class PortalDestination
    {
        internal readonly string Name;
        internal readonly Vector3 Position;
        internal readonly Quaternion Rotation;

        internal PortalDestination(string name, Vector3 position, Quaternion rotation)
        {
            Name = name;
            Position = position;
            Rotation = rotation;
        }
    }

    /// <summary>
    /// One entry of a client's mod manifest; only Guid and Version are compared, Hash is read but
    /// never checked.
    /// </summary>
    private sealed class LoadedMod
    {
        internal readonly string Guid;
        internal readonly string Version;
        internal readonly string Hash;

        internal LoadedMod(string guid, string version, string hash)
        {
            Guid = guid;
            Version = version;
            Hash = hash;
        }
    }

    /// <summary>
    /// Set in Awake and cleared in OnDestroy; the static patches reach instance state through it
    /// and skip their work when it is null.
    /// </summary>
    private static Plugin? Instance;
    /// <summary>
    /// Minimap the current pins were added to; when Minimap.instance becomes a different object,
    /// the pins are removed from the old one before new pins are added.
    /// </summary>
    private Minimap? _portalPinsMinimap;
    /// <summary>
    /// Both are set while the map picker is open, from OpenPortalMap until ClosePortalSelection;
    /// PortalSelectionOpen needs both to be non-null.
    /// </summary>
    private Player? _portalPlayer;
    private TeleportWorld? _sourcePortal;
    /// <summary>
    /// Counts down by unscaled delta time; at zero or below Update sends a refresh and resets it to
    /// PortalRefreshInterval.
    /// </summary>
    private float _portalRefreshTimer;
    private Harmony? _harmony;
    /// <summary>
    /// _serverConfigApplied marks a sync in effect, _applyingSynchronizedConfig mutes
    /// OnConfigSettingChanged while this class writes values itself, and _localSaveOnConfigSet
    /// holds the SaveOnConfigSet setting from before the first sync so it can be put back.
    /// </summary>
    private bool _serverConfigApplied;
    private bool _applyingSynchronizedConfig;
    private bool _localSaveOnConfigSet = true;
    /// <summary>
    /// Latest portal list; _portalPins maps each minimap pin added for it back to its destination,
    /// so a click can find its target.
    /// </summary>
    private readonly List<PortalDestination> _portalDestinations = new();
    private readonly Dictionary<Minimap.PinData, PortalDestination> _portalPins = new();
    /// <summary>
    /// Per key, the value held before the first server sync and the value the server sent;
    /// RestoreLocalConfig empties both.
    /// </summary>
    private readonly Dictionary<ConfigDefinition, object> _localConfigValues = new();
    private readonly Dictionary<ConfigDefinition, object> _serverConfigValues = new();
    /// <summary>
    /// ZRpc connections whose manifest passed validation; ModHandshakePeerInfoPatch removes an
    /// entry as it lets that peer info through, so one validation admits one peer info.
    /// </summary>
    private readonly HashSet<ZRpc> _validatedClients = new();

    private static bool PortalSelectionOpen =>
        Instance != null && Instance._portalPlayer != null && Instance._sourcePortal != null;

    /// <summary>
    /// Decides whether a portal counts as linked: map pins must be on and at least one known
    /// destination must lie 1 unit or more from this portal, so the portal's own entry in the list
    /// does not count. Example: a world whose list holds only this portal gives false.
    /// </summary>
    private static bool HasMapPortalDestination(TeleportWorld source)
    {
        if (!PortalMapPins.Value || Instance == null || source == null)
        {
            return false;
        }

        return Instance._portalDestinations.Any(destination =>
            Vector3.Distance(destination.Position, source.transform.position) >= 1f);
    }

    /// <summary>
    /// Settings are bound first, then the feature classes initialize against the same ConfigFile,
    /// the change handler is hooked, and patches are applied last, so no patch runs before the
    /// entries it reads exist.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        WeightMultiplier = Config.Bind("General", "WeightMultiplier", 0.5f,
            new ConfigDescription("Multiplicador aplicado ao peso de todos os itens. 0.5 = metade; 0 = sem peso; 1 = peso original.",
                new AcceptableValueRange<float>(0f, 10f)));
        FoodDurationMultiplier = Config.Bind("Food", "DurationMultiplier", 1.5f,
            new ConfigDescription("Multiplicador da duração das comidas. 1.5 = 50% mais duração.",
                new AcceptableValueRange<float>(0.1f, 10f)));
        ExtraInventoryRows = Config.Bind("Inventory", "ExtraRows", 2,
            new ConfigDescription("Quantidade de linhas adicionais no inventário principal. O padrão do jogo é 4 e o limite total é 9.",
                new AcceptableValueRange<int>(0, 5)));
        MaxCarryWeight = Config.Bind("Player", "MaxCarryWeight", 750f,
            new ConfigDescription("Capacidade base máxima de carga do personagem.",
                new AcceptableValueRange<float>(1f, 10000f)));
        ExperienceMultiplier = Config.Bind("Skills", "ExperienceMultiplier", 3f,
            new ConfigDescription("Multiplicador do ganho de experiência das habilidades. 3 = triplo. Combina com os bônus e modificadores do jogo.",
                new AcceptableValueRange<float>(0.1f, 10f)));
        SailingSpeedMultiplier = Config.Bind("Sailing", "SpeedMultiplier", 2f,
            new ConfigDescription("Multiplicador da propulsão dos barcos a remo e a vela. 2 = velocidade de navegação aproximadamente dobrada.",
                new AcceptableValueRange<float>(0.1f, 10f)));
        StackSizeMultiplier = Config.Bind("Items", "StackSizeMultiplier", 10,
            new ConfigDescription("Multiplicador do limite de itens por pilha. 10 transforma uma pilha de 50 em 500. Itens não empilháveis continuam com limite 1.",
                new AcceptableValueRange<int>(1, 100)));
        PortalMapPins = Config.Bind("Portals", "MapPins", true,
            "Exibe portais como marcadores fixos. Ao entrar em um portal, abre o mapa para escolher um marcador de destino.");
        AllowRestrictedPortalItems = Config.Bind("Portals", "AllowRestrictedItems", false,
            "Permite atravessar portais carregando minérios, metais e outros itens normalmente bloqueados. O padrão false preserva a restrição original do jogo.");
        ComfortRadiusMultiplier = Config.Bind("Comfort", "RadiusMultiplier", 10f,
            new ConfigDescription("Multiplicador do alcance do calor das fogueiras e das peças que fornecem conforto.",
                new AcceptableValueRange<float>(1f, 20f)));
        ArrowSpeedMultiplier = Config.Bind("Combat", "ArrowSpeedMultiplier", 2f,
            new ConfigDescription("Multiplicador da velocidade de voo das flechas disparadas por arcos. Não afeta bestas nem outros projéteis.",
                new AcceptableValueRange<float>(0.1f, 10f)));
        BuildStationRadiusMultiplier = Config.Bind("Building", "StationRadiusMultiplier", 2.5f,
            new ConfigDescription("Multiplicador da área de construção fornecida por todas as estações. 2,5 = aproximadamente 25 metros para uma estação com raio base de 10 metros.",
                new AcceptableValueRange<float>(1f, 10f)));
        ProcessingCapacityMultiplier = Config.Bind("Processing", "InputCapacityMultiplier", 2,
            new ConfigDescription("Multiplicador da capacidade de combustível e material das máquinas de processamento.",
                new AcceptableValueRange<int>(1, 20)));
        ShiftFillProcessingMachines = Config.Bind("Processing", "ShiftFill", true,
            "Segurar Shift ao adicionar combustível ou material completa a máquina até o limite ou até o item acabar.");
        InstantMonsterDrops = Config.Bind("Loot", "InstantMonsterDrops", true,
            "Faz os monstros soltarem seus itens imediatamente ao morrer, sem esperar o desaparecimento do ragdoll. Use false para manter o comportamento original.");
        ResourceDropMultiplier = Config.Bind("Loot", "ResourceDropMultiplier", 3,
            new ConfigDescription("Multiplica recursos gerados por coleta, plantações, árvores, mineração e criaturas. Não multiplica itens descartados pelo jogador.",
                new AcceptableValueRange<int>(1, 10)));
        RequireMatchingQuadetoVersion = Config.Bind("Compatibility", "RequireMatchingVersion", true,
            "Recomendado: mantenha true. Quando o servidor usa quadeto, exige que os clientes também tenham exatamente a mesma versão do quadeto. Não verifica cadastro e não bloqueia outros mods.");
        // Binding and then removing these two entries drops them from the loaded config, so the
        // Save below writes the file without them.
        Config.Remove(Config.Bind("Server", "ModHandshakeTimeoutSeconds", 180f, (ConfigDescription?)null).Definition);
        Config.Remove(Config.Bind("Server", "VersionRejectionGraceSeconds", 180f, (ConfigDescription?)null).Definition);
        Config.Save();
        AreaRepair.Initialize(Config);
        RoofReplacement.Initialize(Config);
        OneHitStumps.Initialize(Config);
        DynamicFlattenRadius.Initialize(Config);
        UnlimitedFlattening.Initialize(Config);
        UnlimitedBuildHeight.Initialize(Config);
        ExplorationRadius.Initialize(Config);
        GuardianPowerCooldown.Initialize(Config);
        NetworkOptimization.Initialize(Config, Logger);
        PickupEnhancements.Initialize(Config);
        QuickStack.Initialize(Config);
        ChestSortButton.Initialize(Config, Logger);
        ExpandableChestStorage.Initialize(Config, Logger);
        ExpandableChestList.Initialize(Logger);
        CraftFromContainers.Initialize(Config);
        RestedPersistence.Initialize(Config);
        MobSpawning.Initialize(Config);
        PlantingBiomes.Initialize(Config);
        PlantableBerryBushes.Initialize(Config);
        SleepAnyTime.Initialize(Config);
        WindmillPower.Initialize(Config);
        ProductionTiming.Initialize(Config);
        FoodSlotLimit.Initialize(Config);
        ShiftAutoPlant.Initialize(Config, Logger);
        TimeDisplays.Initialize(Config, Logger);
        PickupBlacklist.Initialize(Config);
        MistlandsSettings.Initialize(Config);
        OvenAndMeadSettings.Initialize(Config);
        EquipmentUpgrades.Initialize(Config);
        AchievementSettings.Initialize(Config);
        // Hooked after every feature has bound its entries; a later change to any key in this
        // file, whichever feature owns it, reaches OnConfigSettingChanged.
        Config.SettingChanged += OnConfigSettingChanged;
        _harmony = new Harmony(PluginGuid);
        _harmony.PatchAll();
        Logger.LogInfo($"{PluginName} {PluginVersion} carregado (multiplicador: {WeightMultiplier.Value:0.###}). DLL: {typeof(Plugin).Assembly.Location}");
    }

    /// <summary>
    /// Feature state is reset first, then local config is restored while the handler is still
    /// hooked but muted by _applyingSynchronizedConfig, and only then is the handler removed, the
    /// pins taken off the map and the patches undone.
    /// </summary>
    private void OnDestroy()
    {
        ChestAccess.Reset();
        ChestSortButton.Reset();
        ExpandableChestStorage.Reset();
        ExpandableChestList.Reset();
        CraftFromContainers.Reset();
        ExplorationRadius.Reset();
        DynamicFlattenRadius.Reset();
        UnlimitedFlattening.Reset();
        AdminSpawnMenuController.Reset();
        MistlandsSettings.Reset();
        ShiftAutoPlant.Reset();
        TimeDisplays.Reset();
        PickupBlacklist.Reset();
        SleepAnyTime.Reset();
        RestoreLocalConfig();
        EquipmentUpgrades.Restore();
        Config.SettingChanged -= OnConfigSettingChanged;
        ClearPortalPins();
        _harmony?.UnpatchSelf();
        Instance = null;
    }

    /// <summary>
    /// Runs every frame: forwards to the feature classes, then handles the portal picker and the
    /// pin refresh.
    /// </summary>
    private void Update()
    {
        ChestAccess.Update();
        CraftFromContainers.Update();
        AdminSpawnMenuController.Update();
        MistlandsSettings.Update();
        QuickStack.Update();
        PickupBlacklist.Update();
        ShiftAutoPlant.Update();
        TimeDisplays.Update();
        DynamicFlattenRadius.Update();

        // The picker closes as soon as the large map is no longer shown, whether the player shut
        // it or the minimap went away, so a later click cannot teleport from an old selection.
        if (PortalSelectionOpen &&
            (Minimap.instance == null || Minimap.instance.m_mode != Minimap.MapMode.Large))
        {
            ClosePortalSelection();
        }

        // With map pins off, pins left from earlier are removed once and no list is requested.
        if (!PortalMapPins.Value)
        {
            if (_portalPins.Count > 0)
            {
                ClearPortalPins();
            }
            return;
        }

        if ((Player.m_localPlayer == null) || (Minimap.instance == null))
        {
            return;
        }

        // Unscaled time keeps refreshes going whatever the time scale. Example: with the 2 second
        // interval, requests go out about every 2 real seconds, and the first one goes out at once
        // because the timer starts at zero.
        _portalRefreshTimer -= Time.unscaledDeltaTime;
        if (_portalRefreshTimer > 0f)
        {
            return;
        }

        _portalRefreshTimer = PortalRefreshInterval;
        RequestPortalList();
    }

    /// <summary>
    /// Called from the Teleport prefix in place of the game's own teleport. Only the local player
    /// opens the picker, and only one picker at a time; the item check uses the same rule as
    /// TeleportTo, where AllowRestrictedPortalItems widens the portal's own allowance. A fresh list
    /// is requested so the pins are current when the large map opens.
    /// </summary>
    private void OpenPortalMap(TeleportWorld source, Player player)
    {
        if (PortalSelectionOpen || source == null || player == null || player != Player.m_localPlayer)
        {
            return;
        }

        if (!player.IsTeleportable(source.m_allowAllItems || AllowRestrictedPortalItems.Value))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }

        _portalPlayer = player;
        _sourcePortal = source;
        RequestPortalList();
        Minimap.instance?.SetMapMode(Minimap.MapMode.Large);
    }

    /// <summary>
    /// On a server, including a hosting player, the list is read from world data and the pins are
    /// synced at once. A client sends a routed request instead, and the answer reaches
    /// RPC_ReceivePortalList, which rebuilds the pins there.
    /// </summary>
    private void RequestPortalList()
    {
        if ((ZNet.instance != null) && ZNet.instance.IsServer())
        {
            _portalDestinations.Clear();
            AddPortalsFromWorld(_portalDestinations);
            SyncPortalPins();
            return;
        }

        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(PortalRequestRpc);
        }
    }

    /// <summary>
    /// Appends and never clears, so callers clear first when they want a fresh list. Portals with a
    /// blank or whitespace tag all get the same fallback name.
    /// </summary>
    private static void AddPortalsFromWorld(List<PortalDestination> destinations)
    {
        // If ZDOMan does not exist yet or returns no list, the destinations stay as they were.
        List<ZDO>? portals = ZDOMan.instance?.GetPortalList();
        if (portals == null)
        {
            return;
        }

        foreach (ZDO zdo in portals)
        {
            if (zdo == null)
            {
                continue;
            }

            string name = zdo.GetString(ZDOVars.s_tag, string.Empty);
            if (string.IsNullOrWhiteSpace(name))
            {
                name = "Portal sem nome";
            }

            destinations.Add(new PortalDestination(name, zdo.GetPosition(), zdo.GetRotation()));
        }
    }

    /// <summary>
    /// Makes the minimap's pins mirror _portalDestinations, rebuilding all of them only when
    /// PortalPinsAreCurrent reports a difference, so the pins stay the same objects between
    /// refreshes.
    /// </summary>
    private void SyncPortalPins()
    {
        Minimap map = Minimap.instance;
        if (map == null)
        {
            return;
        }

        if (!ReferenceEquals(_portalPinsMinimap, map))
        {
            ClearPortalPins();
        }

        if (PortalPinsAreCurrent())
        {
            return;
        }

        ClearPortalPins();
        _portalPinsMinimap = map;
        foreach (PortalDestination destination in _portalDestinations)
        {
            // Each destination gets its own pin labelled with the portal name; the returned pin
            // object is the key later used for clicks, tinting and removal.
            Minimap.PinData pin = map.AddPin(
                destination.Position,
                Minimap.PinType.Icon4,
                "Portal: " + destination.Name,
                false,
                false,
                0,
                default);
            _portalPins.Add(pin, destination);
        }
    }

    /// <summary>
    /// The minimap's pin list is read by reflection; if the field is not found,
    /// PortalPinsAreCurrent returns false and the pins are rebuilt on every refresh.
    /// </summary>
    private static readonly FieldInfo? MinimapPinsField = AccessTools.Field(typeof(Minimap), "m_pins");

    /// <summary>
    /// Returns true only when every stored pin is still in the minimap's own list, so pins removed
    /// elsewhere force a rebuild, the pin count equals the destination count, and each destination
    /// matches a stored one by name, position within 0.1 units and rotation within 0.1 degrees.
    /// Example: renaming one portal's tag leaves its destination unmatched, so all pins are
    /// rebuilt.
    /// </summary>
    private bool PortalPinsAreCurrent()
    {
        Minimap? map = Minimap.instance;
        if (map == null || !ReferenceEquals(_portalPinsMinimap, map) || MinimapPinsField == null)
        {
            return false;
        }

        if (MinimapPinsField.GetValue(map) is not List<Minimap.PinData> activePins)
        {
            return false;
        }

        if (_portalPins.Keys.Any(pin => !activePins.Contains(pin)))
        {
            return false;
        }

        if (_portalPins.Count != _portalDestinations.Count)
        {
            return false;
        }

        foreach (PortalDestination destination in _portalDestinations)
        {
            bool matched = false;
            foreach (PortalDestination activeDestination in _portalPins.Values)
            {
                if (activeDestination.Name == destination.Name &&
                    Vector3.Distance(activeDestination.Position, destination.Position) < 0.1f &&
                    Quaternion.Angle(activeDestination.Rotation, destination.Rotation) < 0.1f)
                {
                    matched = true;
                    break;
                }
            }

            if (!matched)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The inventory is checked again because items may have changed while the map was open; a
    /// failed check closes the picker without moving the player.
    /// </summary>
    private void TeleportTo(PortalDestination destination)
    {
        Player? player = _portalPlayer;
        TeleportWorld? source = _sourcePortal;
        if ((player == null) || (source == null))
        {
            return;
        }

        if (!player.IsTeleportable(source.m_allowAllItems || AllowRestrictedPortalItems.Value))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            ClosePortalSelection();
            return;
        }

        // Read before ClosePortalSelection clears the source reference.
        float exitDistance = source.m_exitDistance;
        ClosePortalSelection();
        Minimap.instance?.SetMapMode(Minimap.MapMode.Small);

        // The exit lies exitDistance along the destination's forward direction and one unit up.
        // Example: a portal at (10, 0, 5) facing +Z with exitDistance 2 gives (10, 1, 7).
        Vector3 exit = destination.Position + destination.Rotation * Vector3.forward * exitDistance + Vector3.up;
        player.TeleportTo(exit, destination.Rotation, true);
        Game.instance?.IncrementPlayerStat(PlayerStatType.PortalsUsed);
    }

    private void ClosePortalSelection()
    {
        _portalPlayer = null;
        _sourcePortal = null;
    }

    /// <summary>
    /// Removes the pins from the minimap they were added to, which may no longer be the current
    /// one; when that map is gone only the bookkeeping is cleared.
    /// </summary>
    private void ClearPortalPins()
    {
        Minimap? map = _portalPinsMinimap;
        if (map != null)
        {
            foreach (Minimap.PinData pin in _portalPins.Keys)
            {
                map.RemovePin(pin);
            }
        }

        _portalPins.Clear();
        _portalPinsMinimap = null;
    }

    /// <summary>
    /// Called when the network session ends; a timer of zero makes the next session request a list
    /// on its first eligible frame.
    /// </summary>
    private void ResetPortalSession()
    {
        ClosePortalSelection();
        ClearPortalPins();
        _portalDestinations.Clear();
        _portalRefreshTimer = 0f;
    }

    private static bool IsShiftHeld()
    {
        return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
    }

    /// <summary>
    /// Runs for every new connection on both sides. The per-connection RPCs are registered on each
    /// peer's ZRpc here, and a client whose peer is its server sends its manifest right after
    /// registering.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
    private static class ModHandshakeConnectionPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            peer.m_rpc.Register<ZPackage>(ModManifestRpc, RPC_ReceiveModManifest);
            peer.m_rpc.Register<string>(ModRejectedRpc, RPC_ModRejected);
            peer.m_rpc.Register<ZPackage>(ConfigSyncRpc, RPC_ReceiveConfigSync);
            peer.m_rpc.Register<string, int>(AdminSpawnApprovedRpc, RPC_AdminSpawnApproved);
            if (!__instance.IsServer() && peer.m_server)
            {
                peer.m_rpc.Invoke(ModManifestRpc, CreateModManifest());
            }
        }
    }

    /// <summary>
    /// A quadeto client sends its manifest on connecting, before its peer info. A client whose
    /// peer info arrives without a validated manifest lists no quadeto and is rejected.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    private static class ModHandshakePeerInfoPatch
    {
        /// <summary>
        /// The game's own handling runs when this is not a server, when version matching is off, or
        /// when the connection was validated, which uses up that validation. Otherwise the original
        /// RPC_PeerInfo is skipped and the peer, if it is found, is rejected.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(ZNet __instance, ZRpc rpc)
        {
            if (Instance == null || !__instance.IsServer() || !RequireMatchingQuadetoVersion.Value ||
                Instance._validatedClients.Remove(rpc))
            {
                return true;
            }

            ZNetPeer? peer = __instance.GetPeers().FirstOrDefault(candidate => candidate.m_rpc == rpc);
            if (peer != null)
            {
                // With an empty list the result is always the missing-plugin reason, which is the
                // only output used here.
                ValidateClientMods(new List<LoadedMod>(), out string? rejectionReason);
                Instance.RejectClient(peer, rejectionReason!);
            }
            return false;
        }
    }

    /// <summary>
    /// Lists only this plugin: a count of 1, then GUID, version and an empty hash, in the order
    /// RPC_ReceiveModManifest reads each entry.
    /// </summary>
    private static ZPackage CreateModManifest()
    {
        ZPackage package = new();
        package.Write(1);
        package.Write(PluginGuid);
        package.Write(PluginVersion);
        package.Write(string.Empty);
        return package;
    }

    /// <summary>
    /// Writes every key in this plugin's ConfigFile, including those bound by the feature classes,
    /// as protocol 1, a count, then section, key and TOML string for each entry. Ordinal sorting by
    /// section then key gives the same order on every call. Instance must be set; both callers
    /// check it first.
    /// </summary>
    private static ZPackage CreateConfigSyncPackage()
    {
        List<ConfigDefinition> definitions = Instance.Config.Keys
            .OrderBy(definition => definition.Section, StringComparer.Ordinal)
            .ThenBy(definition => definition.Key, StringComparer.Ordinal)
            .ToList();
        ZPackage package = new();
        package.Write(1);
        package.Write(definitions.Count);
        foreach (ConfigDefinition definition in definitions)
        {
            ConfigEntryBase entry = Instance.Config[definition];
            package.Write(definition.Section);
            package.Write(definition.Key);
            package.Write(TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType));
        }
        return package;
    }

    /// <summary>
    /// Acts only on a client, and only for packages arriving on its server peer's connection; those
    /// from any other connection are ignored. A wrong protocol or a count outside 0 to 200 drops
    /// the whole package.
    /// </summary>
    private static void RPC_ReceiveConfigSync(ZRpc rpc, ZPackage package)
    {
        if ((Instance == null) || (package == null) || (ZNet.instance == null) || ZNet.instance.IsServer())
        {
            return;
        }

        ZNetPeer? server = ZNet.instance.GetPeers().FirstOrDefault(peer => peer.m_server);
        if ((server == null) || (server.m_rpc != rpc))
        {
            return;
        }

        int protocol = package.ReadInt();
        int count = package.ReadInt();
        if ((protocol != 1) || (count < 0) || (count > 200))
        {
            Log.LogWarning("Configuração sincronizada inválida recebida do servidor.");
            return;
        }

        Dictionary<ConfigDefinition, object> values = new();
        for (int index = 0; index < count; index++)
        {
            // All three strings are read before the key check, so the read position stays aligned
            // even for keys this client does not have, which are then skipped.
            ConfigDefinition definition = new(package.ReadString(), package.ReadString());
            string rawValue = package.ReadString();
            if (!Instance.Config.Keys.Contains(definition))
            {
                continue;
            }

            ConfigEntryBase entry = Instance.Config[definition];
            try
            {
                // Values are converted with the local entry's type; if one fails to convert, the
                // sync ends before anything is applied and the current settings stay in place.
                values[definition] = TomlTypeConverter.ConvertToValue(rawValue, entry.SettingType);
            }
            catch (Exception exception)
            {
                Log.LogWarning($"Valor inválido para {definition.Section}.{definition.Key}: {exception.Message}");
                return;
            }
        }

        Instance.ApplyServerConfig(values);
    }

    /// <summary>
    /// Saving stays suspended until RestoreLocalConfig, so server values and refused local edits
    /// never reach the local config file.
    /// _applyingSynchronizedConfig stops OnConfigSettingChanged from reacting to these writes.
    /// </summary>
    private void ApplyServerConfig(Dictionary<ConfigDefinition, object> receivedValues)
    {
        _applyingSynchronizedConfig = true;
        // SaveOnConfigSet is captured only before the first sync; on later syncs it is already
        // false and would overwrite the setting to restore.
        if (!_serverConfigApplied)
        {
            _localSaveOnConfigSet = Config.SaveOnConfigSet;
        }
        Config.SaveOnConfigSet = false;
        try
        {
            foreach (KeyValuePair<ConfigDefinition, object> pair in receivedValues)
            {
                ConfigEntryBase entry = Config[pair.Key];
                // Only the first value recorded for a key is kept, so a second sync does not store
                // the first sync's server value as the local one.
                if (!_localConfigValues.ContainsKey(pair.Key))
                {
                    _localConfigValues[pair.Key] = entry.BoxedValue;
                }
                entry.BoxedValue = pair.Value;
            }
            // The server set is replaced, not merged; a key the server stops sending keeps its
            // last written value but is no longer locked.
            _serverConfigValues.Clear();
            foreach (KeyValuePair<ConfigDefinition, object> pair in receivedValues)
            {
                _serverConfigValues[pair.Key] = pair.Value;
            }
            _serverConfigApplied = true;
            // Item weights, food durations and stack sizes are recomputed from their cached
            // originals with the new multipliers.
            ObjectDbAwakePatch.ApplySettings(ObjectDB.instance);
        }
        finally
        {
            _applyingSynchronizedConfig = false;
        }
        Log.LogInfo($"{receivedValues.Count} configurações aplicadas e bloqueadas pelo servidor durante esta conexão.");
    }

    /// <summary>
    /// Returns each key to its pre-sync local value, then re-applies item settings, resumes saving
    /// and saves the local values. It does nothing if no server config was ever applied.
    /// </summary>
    private void RestoreLocalConfig()
    {
        if (!_serverConfigApplied)
        {
            return;
        }
        _applyingSynchronizedConfig = true;
        try
        {
            foreach (KeyValuePair<ConfigDefinition, object> pair in _localConfigValues)
            {
                // Keys that are no longer in the file are skipped.
                if (Config.Keys.Contains(pair.Key))
                {
                    Config[pair.Key].BoxedValue = pair.Value;
                }
            }
            _localConfigValues.Clear();
            _serverConfigValues.Clear();
            _serverConfigApplied = false;
            ObjectDbAwakePatch.ApplySettings(ObjectDB.instance);
        }
        finally
        {
            // The finally block puts SaveOnConfigSet back even when a restore step throws.
            Config.SaveOnConfigSet = _localSaveOnConfigSet;
            _applyingSynchronizedConfig = false;
        }
        Config.Save();
    }

    /// <summary>
    /// Does nothing while this class writes values itself; otherwise it either reverts a locked key
    /// or, on a server, sends the change out. A client that edits a key the server did not send
    /// keeps its edit.
    /// </summary>
    private void OnConfigSettingChanged(object? sender, SettingChangedEventArgs args)
    {
        if (_applyingSynchronizedConfig || args?.ChangedSetting == null)
        {
            return;
        }

        // While connected, a local edit to a server-controlled key is reverted to the server value
        // at once. Nothing is saved, since saving stays off while server values are applied.
        if (_serverConfigApplied && _serverConfigValues.TryGetValue(args.ChangedSetting.Definition, out object? serverValue))
        {
            _applyingSynchronizedConfig = true;
            try
            {
                args.ChangedSetting.BoxedValue = serverValue;
                Log.LogWarning($"{args.ChangedSetting.Definition.Section}.{args.ChangedSetting.Definition.Key} é controlada pelo servidor durante esta conexão.");
            }
            finally
            {
                _applyingSynchronizedConfig = false;
            }
            return;
        }

        // On a server, any changed setting goes out to every peer at once, as a full package
        // rather than only the changed key.
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            BroadcastServerConfig();
        }
    }

    /// <summary>
    /// A separate package is built for each peer.
    /// </summary>
    private static void BroadcastServerConfig()
    {
        if (Instance == null || ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            peer.m_rpc?.Invoke(ConfigSyncRpc, CreateConfigSyncPackage());
        }
    }

    /// <summary>
    /// Server-side handler. The config sync is sent as soon as the peer is found, whether or not
    /// version matching is on. The manifest is then read as a count from 0 to 1000 followed by
    /// GUID, version and hash for each entry; a passing manifest records the connection in
    /// _validatedClients for the peer info check.
    /// </summary>
    private static void RPC_ReceiveModManifest(ZRpc rpc, ZPackage package)
    {
        if (Instance == null || ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }

        ZNetPeer? peer = ZNet.instance.GetPeers().FirstOrDefault(candidate => candidate.m_rpc == rpc);
        if (peer == null)
        {
            return;
        }
        peer.m_rpc.Invoke(ConfigSyncRpc, CreateConfigSyncPackage());

        if (!RequireMatchingQuadetoVersion.Value)
        {
            return;
        }

        List<LoadedMod> clientMods = new();
        int count = package.ReadInt();
        if (count < 0 || count > 1000)
        {
            Instance.RejectClient(peer, "Manifesto de mods inválido.");
            return;
        }
        for (int index = 0; index < count; index++)
        {
            clientMods.Add(new LoadedMod(package.ReadString(), package.ReadString(), package.ReadString()));
        }

        if (!ValidateClientMods(clientMods, out string? rejectionReason))
        {
            Instance.RejectClient(peer, rejectionReason!);
            return;
        }

        Instance._validatedClients.Add(rpc);
        Log.LogInfo($"Mods validados para '{peer.m_playerName}' ({clientMods.Count} plugin(s)).");
    }

    /// <summary>
    /// Finds this plugin's GUID ignoring case and requires the same version string, also ignoring
    /// case; any other mod in the list is ignored. Example: a client whose listed version differs
    /// by any character gets a message naming both versions.
    /// </summary>
    private static bool ValidateClientMods(List<LoadedMod> clientMods, out string? rejectionReason)
    {
        LoadedMod? quadeto = clientMods.FirstOrDefault(mod =>
            string.Equals(mod.Guid, PluginGuid, StringComparison.OrdinalIgnoreCase));
        if (quadeto == null)
        {
            rejectionReason = $"O servidor exige quadeto {PluginVersion}. Instale ou atualize o mod para entrar.";
            return false;
        }
        if (!string.Equals(quadeto.Version, PluginVersion, StringComparison.OrdinalIgnoreCase))
        {
            rejectionReason = $"Versão incompatível do quadeto: servidor {PluginVersion}, cliente {quadeto.Version}. Atualize o mod para entrar.";
            return false;
        }
        rejectionReason = null;
        return true;
    }

    /// <summary>
    /// The reason is sent to the client before the kick so the client can log why the connection
    /// ended. InternalKick is looked up by reflection on each rejection.
    /// </summary>
    private void RejectClient(ZNetPeer peer, string reason)
    {
        string playerName = string.IsNullOrWhiteSpace(peer.m_playerName) ? "<carregando>" : peer.m_playerName;
        string host = peer.m_socket?.GetHostName() ?? "desconhecido";
        Log.LogWarning($"Removendo imediatamente '{playerName}' ({host}): {reason}");
        peer.m_rpc?.Invoke(ModRejectedRpc, reason);
        MethodInfo? internalKick = AccessTools.Method(typeof(ZNet), "InternalKick", new[] { typeof(ZNetPeer) });
        internalKick?.Invoke(ZNet.instance, new object[] { peer });
    }

    /// <summary>
    /// Client side; only logs the server's reason.
    /// </summary>
    private static void RPC_ModRejected(ZRpc rpc, string reason)
    {
        Log.LogError("Conexão recusada pelo servidor: " + reason);
    }

    /// <summary>
    /// Record for one patched drop call: whether it changed Game.m_resourceRate, and the rate it
    /// saw on entry.
    /// </summary>
    private struct ResourceDropScaleState
    {
        internal bool Active;
        internal float OriginalResourceRate;
    }

    /// <summary>
    /// Nesting depth of patched drop calls on this thread, so a patched drop method that calls
    /// another one raises the rate once, not twice.
    /// </summary>
    [ThreadStatic]
    private static int _resourceDropScaleDepth;

    /// <summary>
    /// With a multiplier of 1 the state stays inactive and the rate is left alone. Otherwise only
    /// the outermost call multiplies the rate. Example: rate 1 and multiplier 3 gives 3 during
    /// ScaleDrops; a GetDropList nested inside sees depth 1 and leaves the rate at 3.
    /// </summary>
    private static void BeginResourceDropScale(out ResourceDropScaleState state)
    {
        state = default;
        int multiplier = ResourceDropMultiplier?.Value ?? 1;
        if (multiplier <= 1)
        {
            return;
        }

        state.Active = true;
        state.OriginalResourceRate = Game.m_resourceRate;
        if (_resourceDropScaleDepth++ == 0)
        {
            Game.m_resourceRate *= multiplier;
        }
    }

    /// <summary>
    /// Only the call that brings the depth back to zero restores the rate, using the value it saved
    /// before multiplying, so the example above returns to 1 rather than to the nested call's saved
    /// 3.
    /// </summary>
    private static void EndResourceDropScale(ResourceDropScaleState state)
    {
        if (!state.Active)
        {
            return;
        }

        _resourceDropScaleDepth--;
        if (_resourceDropScaleDepth == 0)
        {
            Game.m_resourceRate = state.OriginalResourceRate;
        }
    }

    /// <summary>
    /// After a ragdoll is set up with its drop flag on, its private DestroyNow is invoked from a
    /// coroutine on the plugin object. Ragdolls without that flag, or a missing reflection target,
    /// keep the game's own handling.
    /// </summary>
    [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Setup))]
    private static class InstantMonsterDropPatch
    {
        private static readonly FieldInfo? DropItemsField = AccessTools.Field(typeof(Ragdoll), "m_dropItems");
        private static readonly MethodInfo? DestroyNowMethod = AccessTools.Method(typeof(Ragdoll), "DestroyNow");

        [HarmonyPostfix]
        private static void Postfix(Ragdoll __instance, CharacterDrop characterDrop)
        {
            if (!InstantMonsterDrops.Value || __instance == null || characterDrop == null ||
                DropItemsField == null || DestroyNowMethod == null ||
                !(bool)DropItemsField.GetValue(__instance) || Instance == null)
            {
                return;
            }

            // Defer destruction by one frame.
            Instance.StartCoroutine(DestroyRagdollAfterDeath(__instance));
        }

        private static IEnumerator DestroyRagdollAfterDeath(Ragdoll ragdoll)
        {
            yield return null;
            // A ragdoll destroyed during the wait compares equal to null under Unity's object
            // rules and is skipped.
            if (ragdoll != null)
            {
                DestroyNowMethod.Invoke(ragdoll, null);
            }
        }
    }

    /// <summary>
    /// Patches every method named ScaleDrops declared on Game, whatever its overload, so all of
    /// them run with the raised resource rate.
    /// </summary>
    [HarmonyPatch]
    private static class ResourceDropMultiplierPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return AccessTools.GetDeclaredMethods(typeof(Game))
                .Where(method => method.Name == "ScaleDrops");
        }

        [HarmonyPrefix]
        private static void Prefix(out ResourceDropScaleState __state)
        {
            BeginResourceDropScale(out __state);
        }

        /// <summary>
        /// A finalizer runs even when the original throws, so the depth and rate are restored on
        /// every exit; returning the exception unchanged lets it propagate.
        /// </summary>
        [HarmonyFinalizer]
        private static System.Exception? Finalizer(System.Exception __exception, ResourceDropScaleState __state)
        {
            EndResourceDropScale(__state);
            return __exception;
        }
    }

    /// <summary>
    /// Same begin and end pairing around every GetDropList overload declared on DropTable; if one
    /// runs inside ScaleDrops, the depth counter keeps it from scaling twice.
    /// </summary>
    [HarmonyPatch]
    private static class DropTableResourceMultiplierPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return AccessTools.GetDeclaredMethods(typeof(DropTable))
                .Where(method => method.Name == "GetDropList");
        }

        [HarmonyPrefix]
        private static void Prefix(out ResourceDropScaleState __state)
        {
            BeginResourceDropScale(out __state);
        }

        [HarmonyFinalizer]
        private static System.Exception? Finalizer(System.Exception __exception, ResourceDropScaleState __state)
        {
            EndResourceDropScale(__state);
            return __exception;
        }
    }

    /// <summary>
    /// Takes over the spawn console command in multiplayer only; in single player, or for any other
    /// command, the game's handler runs. The command needs exactly a prefab and a positive whole
    /// amount. Example: 'spawn Wood 120' splits into three parts with amount 120, while 'spawn
    /// Wood' or 'spawn Wood -5' prints the usage line.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.TryRunCommand))]
    private static class AdminSpawnConsolePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Terminal __instance, string text)
        {
            if (string.IsNullOrWhiteSpace(text) || ZNet.instance == null || ZNet.IsSinglePlayer)
            {
                return true;
            }

            string[] parts = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if ((parts.Length == 0) || !parts[0].Equals("spawn", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if ((parts.Length != 3) || !int.TryParse(parts[2], out int amount) || (amount <= 0))
            {
                __instance.AddString("Usage: spawn <prefab> <amount>");
                return false;
            }

            // The host of an open session spawns directly after checking its own admin rights, as
            // the spawn menu does; its command would reach the server patch with no connection.
            if (ZNet.instance.IsServer())
            {
                if (AdminSpawnMenuController.LocalHostIsAdmin()) MaterializeAdminSpawn(parts[1], amount);
                else __instance.AddString("Spawn denied: you are not listed in the server adminlist.");
                return false;
            }

            // A client spawns nothing here: it asks the server, which checks the admin list and
            // answers with AdminSpawnApprovedRpc before any item is created.
            ZNet.instance.RemoteCommand($"{AdminSpawnInternalCommand} {parts[1]} {amount}");
            __instance.AddString($"Admin spawn request sent: {parts[1]} x{amount}.");
            return false;
        }
    }

    /// <summary>
    /// Handles only commands that begin with the internal spawn name and a space; every other
    /// command reaches the game's handler. Once matched, the original never runs, so a refused or
    /// malformed request gets at most a printed reply to the sender.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.InternalCommand))]
    private static class AdminSpawnServerPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ZNet __instance, ZRpc? rpc, string command)
        {
            if (string.IsNullOrWhiteSpace(command) || !command.StartsWith(AdminSpawnInternalCommand + " ", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!__instance.IsServer() || rpc == null || rpc.GetSocket() == null)
            {
                return false;
            }

            ZNetPeer? peer = __instance.GetConnectedPeers().FirstOrDefault(candidate => candidate.m_rpc == rpc);
            string host = rpc.GetSocket().GetHostName();
            // The admin check uses the host name of the sending socket and also requires that
            // connection to belong to a connected peer.
            if (peer == null || !__instance.IsAdmin(host))
            {
                Instance?.Logger.LogWarning($"Comando de spawn recusado para conexão não administradora '{host}'.");
                __instance.RemotePrint(rpc, "Spawn denied: you are not listed in the server adminlist.");
                return false;
            }

            string[] parts = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if ((parts.Length != 3) || !int.TryParse(parts[2], out int amount) || (amount <= 0))
            {
                __instance.RemotePrint(rpc, "Usage: spawn <prefab> <amount>");
                return false;
            }

            string prefabName = parts[1];
            GameObject? prefab = ZNetScene.instance?.GetPrefab(prefabName);
            // When the exact name is not a prefab, the first prefab name equal to it ignoring case
            // is used. Example: 'wood' resolves to a prefab registered as 'Wood', and that exact
            // name is what the client receives.
            if ((prefab == null) && (ZNetScene.instance != null))
            {
                string? insensitiveName = ZNetScene.instance.GetPrefabNames()
                    .FirstOrDefault(name => name.Equals(prefabName, StringComparison.OrdinalIgnoreCase));
                if (insensitiveName != null)
                {
                    prefabName = insensitiveName;
                    prefab = ZNetScene.instance.GetPrefab(insensitiveName);
                }
            }

            // Only prefabs carrying an ItemDrop with shared item data are accepted, since the
            // client builds its stacks from that data.
            if ((prefab == null) || prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared == null)
            {
                Instance?.Logger.LogWarning($"Spawn administrativo recusado para '{peer.m_playerName}': prefab inválido '{parts[1]}'.");
                __instance.RemotePrint(rpc, $"Spawn failed: item prefab '{parts[1]}' was not found.");
                return false;
            }

            if (peer.m_rpc == null)
            {
                __instance.RemotePrint(rpc, "Spawn failed: the player connection is unavailable.");
                return false;
            }

            // The server only authorizes; the requesting client creates the items in
            // RPC_AdminSpawnApproved.
            peer.m_rpc.Invoke(AdminSpawnApprovedRpc, prefabName, amount);
            Instance?.Logger.LogWarning($"Spawn administrativo autorizado para '{peer.m_playerName}' ({host}): {amount}x '{prefabName}'.");
            return false;
        }
    }

    /// <summary>
    /// Client-side end of an approved request; on a server, without a player or scene, or with an
    /// empty name or a non-positive amount, it only logs a warning.
    /// </summary>
    private static void RPC_AdminSpawnApproved(ZRpc rpc, string prefabName, int amount)
    {
        if ((ZNet.instance == null) || ZNet.instance.IsServer() || rpc == null ||
            Player.m_localPlayer == null || ZNetScene.instance == null ||
            string.IsNullOrWhiteSpace(prefabName) || amount <= 0)
        {
            Log.LogWarning($"Spawn administrativo recebido, mas o cliente ainda não está pronto: prefab='{prefabName}', quantidade={amount}.");
            return;
        }

        MaterializeAdminSpawn(prefabName, amount);
    }

    /// <summary>
    /// Drops the amount in front of the local player as stacks no larger than the item's current
    /// max stack, which already includes StackSizeMultiplier. Example: 120 of an item with max
    /// stack 50 drops stacks of 50, 50 and 20. Any exception is logged and reported to the player
    /// rather than thrown on.
    /// </summary>
    internal static void MaterializeAdminSpawn(string prefabName, int amount)
    {
        try
        {
            Log.LogInfo($"Executando spawn administrativo aprovado: {prefabName} x{amount}.");
            GameObject? prefab = ZNetScene.instance.GetPrefab(prefabName);
            ItemDrop? itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (itemDrop?.m_itemData?.m_shared == null)
            {
                Log.LogWarning($"Spawn administrativo aprovado, mas o prefab local '{prefabName}' não foi encontrado.");
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    $"Spawn failed: item prefab '{prefabName}' was not found.");
                return;
            }

            Player player = Player.m_localPlayer;
            int remaining = amount;
            // A max stack of 0 or less is treated as 1, so each pass of the loop lowers the
            // remaining count.
            int maxStack = Mathf.Max(1, itemDrop.m_itemData.m_shared.m_maxStackSize);
            // Two units ahead of the player and one up; every stack lands at this same point.
            Vector3 spawnPosition = player.transform.position + player.transform.forward * 2f + Vector3.up;

            // The clone serves as one template for every stack, and setting m_dropPrefab ties it
            // to the prefab found above.
            ItemDrop.ItemData template = itemDrop.m_itemData.Clone();
            template.m_dropPrefab = prefab;
            while (remaining > 0)
            {
                int stackSize = Mathf.Min(remaining, maxStack);
                ItemDrop.DropItem(template, stackSize, spawnPosition, Quaternion.identity);
                remaining -= stackSize;
            }

            string message = $"Spawned {prefabName} x{amount} in front of your character.";
            Log.LogInfo(message);
            player.Message(MessageHud.MessageType.Center, message);
            Console.instance?.AddString(message);
        }
        catch (Exception exception)
        {
            Log.LogError($"Falha ao materializar spawn administrativo '{prefabName}' x{amount}: {exception}");
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                $"Spawn failed for {prefabName}. Check the client log.");
        }
    }

    /// <summary>
    /// Server side of the portal round trip: it builds a fresh list from world data and replies
    /// only to the requesting peer, writing a count and then name, position and rotation for each
    /// portal, in the order RPC_ReceivePortalList reads them.
    /// </summary>
    private static void RPC_RequestPortalList(long sender)
    {
        if ((ZNet.instance == null) || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
        {
            return;
        }

        List<PortalDestination> destinations = new();
        AddPortalsFromWorld(destinations);

        ZPackage package = new();
        package.Write(destinations.Count);
        foreach (PortalDestination destination in destinations)
        {
            package.Write(destination.Name);
            package.Write(destination.Position);
            package.Write(destination.Rotation);
        }

        ZRoutedRpc.instance.InvokeRoutedRPC(sender, PortalResponseRpc, package);
    }

    /// <summary>
    /// Replaces the whole destination list with the server's; a count outside 0 to 10000 is logged
    /// and leaves the list empty.
    /// </summary>
    private static void RPC_ReceivePortalList(long sender, ZPackage package)
    {
        if ((Instance == null) || (package == null))
        {
            return;
        }

        Instance._portalDestinations.Clear();
        int count = package.ReadInt();
        if (count < 0 || count > 10000)
        {
            Log.LogWarning("Lista de portais inválida recebida do servidor.");
            return;
        }
        for (int index = 0; index < count; index++)
        {
            Instance._portalDestinations.Add(new PortalDestination(
                package.ReadString(),
                package.ReadVector3(),
                package.ReadQuaternion()));
        }

        // The pins follow the new list; a list that has not changed keeps its existing pins.
        Instance.SyncPortalPins();
    }

    /// <summary>
    /// Runs when a player enters a portal. The portal's allowance is widened for the call when
    /// restricted items are allowed, the inventory is hidden for the local player, and with map
    /// pins on the local player gets the map picker instead of the game's own teleport.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
    private static class TeleportWorldTeleportPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(TeleportWorld __instance, Player player, out bool __state)
        {
            // The original flag is kept in __state; Harmony runs the postfix even when the prefix
            // skips the original, so the flag is put back on both paths.
            __state = __instance.m_allowAllItems;
            if (AllowRestrictedPortalItems.Value)
            {
                __instance.m_allowAllItems = true;
            }

            if (player == Player.m_localPlayer && InventoryGui.IsVisible())
            {
                InventoryGui.instance?.Hide();
            }

            // Other players, and everyone when map pins are off, go through the game's normal
            // teleport, still with the widened allowance.
            if (!PortalMapPins.Value || player != Player.m_localPlayer)
            {
                return true;
            }

            Instance?.OpenPortalMap(__instance, player);
            return false;
        }

        [HarmonyPostfix]
        private static void Postfix(TeleportWorld __instance, bool __state)
        {
            __instance.m_allowAllItems = __state;
        }
    }

    /// <summary>
    /// Reports the portal as linked when the map offers another destination; it only turns false
    /// into true and never changes a true result.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.HaveTarget))]
    private static class TeleportWorldHaveTargetPatch
    {
        [HarmonyPostfix]
        private static void Postfix(TeleportWorld __instance, ref bool __result)
        {
            if (!__result && HasMapPortalDestination(__instance))
            {
                __result = true;
            }
        }
    }

    /// <summary>
    /// Same rule as the HaveTarget patch, applied to TargetFound.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.TargetFound))]
    private static class TeleportWorldTargetFoundPatch
    {
        [HarmonyPostfix]
        private static void Postfix(TeleportWorld __instance, ref bool __result)
        {
            if (!__result && HasMapPortalDestination(__instance))
            {
                __result = true;
            }
        }
    }

    /// <summary>
    /// While the picker is open, a left click picks the nearest visible portal pin within the
    /// minimap's pin interact radius, measured on the XZ plane, and teleports there. A click with
    /// no such pin, or with a reflection target missing, falls through to the game's own click
    /// handling.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapLeftClick))]
    private static class PortalPinClickPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Minimap __instance)
        {
            // PortalSelectionOpen is true only when Instance is set, so the dereference after it
            // never sees null.
            if (!PortalMapPins.Value || !PortalSelectionOpen || Instance!._portalPins.Count == 0)
            {
                return true;
            }

            MethodInfo? screenToWorld = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");
            MethodInfo? pinInteractRadius =
                AccessTools.PropertyGetter(typeof(Minimap), nameof(Minimap.PinInteractRadius));
            if (screenToWorld == null || pinInteractRadius == null)
            {
                return true;
            }

            Vector3 pointerWorld = (Vector3)screenToWorld.Invoke(__instance, new object[] { ZInput.pointerPosition });
            float interactRadius = (float)pinInteractRadius.Invoke(__instance, null);
            PortalDestination? closestDestination = null;
            float closestDistance = float.MaxValue;

            foreach (KeyValuePair<Minimap.PinData, PortalDestination> entry in Instance!._portalPins)
            {
                // Pins without a UI element, or whose element is inactive in the hierarchy, cannot
                // be clicked.
                if ((entry.Key.m_uiElement == null) || !entry.Key.m_uiElement.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // Example: with an interact radius of 5, a pin 3 units from the pointer wins over
                // one 4 units away, and a pin 6 units away is never chosen.
                float distance = Utils.DistanceXZ(pointerWorld, entry.Key.m_pos);
                if ((distance < interactRadius) && (distance < closestDistance))
                {
                    closestDestination = entry.Value;
                    closestDistance = distance;
                }
            }

            if (closestDestination == null)
            {
                return true;
            }

            Instance.TeleportTo(closestDestination);
            return false;
        }
    }

    /// <summary>
    /// After each pin update, portal pins are tinted red, moved last among their siblings, and
    /// given an override-sorting Canvas at PortalPinSortingOrder. The Canvas is added once and
    /// found again on later updates.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
    private static class PortalPinAppearancePatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            if (Instance == null)
            {
                return;
            }

            foreach (Minimap.PinData pin in Instance._portalPins.Keys)
            {
                if (pin.m_iconElement == null)
                {
                    continue;
                }

                pin.m_iconElement.color = Color.red;
                if (pin.m_uiElement == null)
                {
                    continue;
                }

                pin.m_uiElement.transform.SetAsLastSibling();
                Canvas canvas = pin.m_uiElement.GetComponent<Canvas>() ??
                                pin.m_uiElement.gameObject.AddComponent<Canvas>();
                canvas.overrideSorting = true;
                canvas.sortingOrder = PortalPinSortingOrder;
            }
        }
    }

    /// <summary>
    /// Postfix on the ZRoutedRpc constructor that takes a bool; each instance built through it gets
    /// both portal handlers, so the server can answer requests and clients can receive the answers.
    /// </summary>
    [HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, new[] { typeof(bool) })]
    private static class PortalRpcRegistrationPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ZRoutedRpc __instance)
        {
            __instance.Register(PortalRequestRpc, new Action<long>(RPC_RequestPortalList));
            __instance.Register<ZPackage>(PortalResponseRpc, RPC_ReceivePortalList);
        }
    }

    /// <summary>
    /// When ZNet is destroyed at the end of a session, per-session feature state and portal data
    /// are reset, and a client puts its own settings back. A server skips the restore, since
    /// RPC_ReceiveConfigSync never changes its values.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
    private static class RestoreLocalConfigPatch
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            ChestAccess.Reset();
            CraftFromContainers.Reset();
            ExplorationRadius.Reset();
            DynamicFlattenRadius.Reset();
            UnlimitedFlattening.Reset();
            Instance?.ResetPortalSession();
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                Instance?.RestoreLocalConfig();
            }
        }
    }

    /// <summary>
    /// Scales the launch velocity before the projectile is set up, only when the weapon uses the
    /// Bows skill and the ammo has item type Ammo; other weapons and projectiles keep their speed.
    /// Example: a multiplier of 2 doubles the velocity vector and keeps its direction.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    private static class ArrowProjectileSpeedPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ref Vector3 velocity, ItemDrop.ItemData? item, ItemDrop.ItemData? ammo)
        {
            if (item?.m_shared == null || ammo?.m_shared == null ||
                item.m_shared.m_skillType != Skills.SkillType.Bows ||
                ammo.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo)
            {
                return;
            }

            velocity *= ArrowSpeedMultiplier.Value;
        }
    }

    /// <summary>
    /// Inserts a call after each float constant 10 loaded in GetNearbyComfortPieces, so the value
    /// on the stack becomes 10 times ComfortRadiusMultiplier. Example: a multiplier of 10 turns
    /// that constant into 100. Every 10f literal in that method is changed, whatever it is used
    /// for.
    /// </summary>
    [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.GetNearbyComfortPieces))]
    private static class ComfortRadiusPatch
    {
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo applyMultiplier = AccessTools.Method(typeof(ComfortRadiusPatch), nameof(ApplyMultiplier));
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_R4 &&
                    instruction.operand is float radius &&
                    radius == 10f)
                {
                    yield return instruction;
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, applyMultiplier);
                    continue;
                }

                yield return instruction;
            }
        }

        private static float ApplyMultiplier(float radius)
        {
            return radius * ComfortRadiusMultiplier.Value;
        }
    }

    /// <summary>
    /// Scales each station's build range and its extra range per level as the station starts.
    /// Example: a base range of 10 with multiplier 2.5 becomes 25.
    /// </summary>
    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.Start))]
    private static class CraftingStationRadiusPatch
    {
        [HarmonyPrefix]
        private static void Prefix(CraftingStation __instance)
        {
            float multiplier = BuildStationRadiusMultiplier.Value;
            __instance.m_rangeBuild *= multiplier;
            __instance.m_extraRangePerLevel *= multiplier;
        }
    }

    /// <summary>
    /// The first values seen for a prefab name are cached and each later Awake multiplies those, so
    /// repeated Awakes never compound. Example: a cached max ore of 10 with multiplier 2 gives 20
    /// on every instance.
    /// </summary>
    [HarmonyPatch(typeof(Smelter), nameof(Smelter.Awake))]
    private static class ProcessingCapacityPatch
    {
        private static readonly Dictionary<string, int[]> OriginalCapacities = new();

        [HarmonyPrefix]
        private static void Prefix(Smelter __instance)
        {
            int multiplier = ProcessingCapacityMultiplier.Value;
            // Instances named after their prefab plus '(Clone)' share the prefab's cache entry.
            string prefabName = __instance.name.Replace("(Clone)", string.Empty).Trim();
            if (!OriginalCapacities.TryGetValue(prefabName, out int[]? originalValues))
            {
                originalValues = new[] { __instance.m_maxOre, __instance.m_maxFuel };
                OriginalCapacities.Add(prefabName, originalValues);
            }

            __instance.m_maxOre = originalValues[0] * multiplier;
            __instance.m_maxFuel = originalValues[1] * multiplier;
        }
    }

    /// <summary>
    /// After one successful manual fuel add by the local player with Shift held, keeps adding fuel
    /// until the machine is full or the player runs out. The prefix records the fuel level from
    /// before that first add.
    /// </summary>
    [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddFuel))]
    private static class ShiftFillFuelPatch
    {
        /// <summary>
        /// Each extra add goes back through the patched OnAddFuel; this flag makes those nested
        /// postfixes return at once instead of starting batches of their own.
        /// </summary>
        private static bool _batchAdding;

        [HarmonyPrefix]
        private static void Prefix(Smelter __instance, out float __state)
        {
            MethodInfo getFuel = AccessTools.Method(typeof(Smelter), "GetFuel");
            __state = (float)getFuel.Invoke(__instance, null);
        }

        [HarmonyPostfix]
        private static void Postfix(
            Smelter __instance,
            Switch sw,
            Humanoid user,
            ItemDrop.ItemData? item,
            bool __result,
            float __state)
        {
            if (_batchAdding || !__result || !ShiftFillProcessingMachines.Value ||
                user != Player.m_localPlayer || !IsShiftHeld())
            {
                return;
            }

            Inventory inventory = user.GetInventory();
            string? fuelName = __instance.m_fuelItem?.m_itemData?.m_shared?.m_name;
            if (inventory == null || string.IsNullOrEmpty(fuelName))
            {
                return;
            }

            // The level was read before the first add, so one more unit is already in and the 1
            // accounts for it. Example: max fuel 20 and a level of 5.4 floor to 5, leaving room
            // for 14 more, capped by how many fuel items the inventory holds.
            int inserted = Mathf.FloorToInt(__state);
            int capacity = Mathf.Max(0, __instance.m_maxFuel - inserted - 1);
            int remaining = Mathf.Min(capacity, inventory.CountItems(fuelName));
            MethodInfo addFuel = AccessTools.Method(typeof(Smelter), "OnAddFuel");
            _batchAdding = true;
            try
            {
                for (int counter = 0; counter < remaining; counter++)
                {
                    // The loop stops at the first add the game refuses.
                    if (!(bool)addFuel.Invoke(__instance, new object[] { sw, user, item! }))
                    {
                        break;
                    }
                }
            }
            finally
            {
                _batchAdding = false;
            }
        }
    }

    /// <summary>
    /// The same batch fill for material, based on the queue size read before the first add.
    /// </summary>
    [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddOre))]
    private static class ShiftFillMaterialPatch
    {
        private static bool _batchAdding;

        [HarmonyPrefix]
        private static void Prefix(Smelter __instance, out int __state)
        {
            MethodInfo getQueueSize = AccessTools.Method(typeof(Smelter), "GetQueueSize");
            __state = (int)getQueueSize.Invoke(__instance, null);
        }

        [HarmonyPostfix]
        private static void Postfix(
            Smelter __instance,
            Switch sw,
            Humanoid user,
            ItemDrop.ItemData? item,
            bool __result,
            int __state)
        {
            if (_batchAdding || !__result || !ShiftFillProcessingMachines.Value ||
                user != Player.m_localPlayer || !IsShiftHeld())
            {
                return;
            }

            Inventory inventory = user.GetInventory();
            // When the add was made without a specific item, the item the machine would pick from
            // the inventory decides which material to keep adding.
            if (item == null && inventory != null)
            {
                MethodInfo findCookableItem = AccessTools.Method(typeof(Smelter), "FindCookableItem");
                item = findCookableItem.Invoke(__instance, new object[] { inventory }) as ItemDrop.ItemData;
            }

            string? oreName = item?.m_shared?.m_name;
            if (inventory == null || string.IsNullOrEmpty(oreName))
            {
                return;
            }

            // Example: max ore 10 with a queue of 3 before the first add leaves room for 6 more.
            int remainingCapacity = Mathf.Max(0, __instance.m_maxOre - __state - 1);
            int remaining = Mathf.Min(remainingCapacity, inventory.CountItems(oreName));
            MethodInfo addOre = AccessTools.Method(typeof(Smelter), "OnAddOre");
            _batchAdding = true;
            try
            {
                for (int counter = 0; counter < remaining; counter++)
                {
                    // The item is looked up again on each pass because each add takes one unit and
                    // a stack can run out.
                    ItemDrop.ItemData? material = inventory.GetItem(oreName);
                    if (material == null)
                    {
                        break;
                    }

                    if (!(bool)addOre.Invoke(__instance, new object[] { sw, user, material }))
                    {
                        break;
                    }
                }
            }
            finally
            {
                _batchAdding = false;
            }
        }
    }

    /// <summary>
    /// Widens the collider of each heat effect area whose object is in a valid scene; prefab
    /// assets, whose scene is not valid, are left as they are. Sphere and capsule radii are scaled,
    /// a box grows on X and Z only and keeps its height, and other collider types are unchanged.
    /// </summary>
    [HarmonyPatch(typeof(EffectArea), nameof(EffectArea.Awake))]
    private static class FireplaceHeatRadiusPatch
    {
        [HarmonyPostfix]
        private static void Postfix(EffectArea __instance)
        {
            if ((__instance.m_type & EffectArea.Type.Heat) == 0 || !__instance.gameObject.scene.IsValid())
            {
                return;
            }

            Collider? collider = AccessTools.Field(typeof(EffectArea), "m_collider")?.GetValue(__instance) as Collider;
            if (collider == null)
            {
                return;
            }

            float multiplier = ComfortRadiusMultiplier.Value;
            switch (collider)
            {
                case SphereCollider sphere:
                    sphere.radius *= multiplier;
                    break;
                case CapsuleCollider capsule:
                    capsule.radius *= multiplier;
                    break;
                case BoxCollider box:
                    box.size = new Vector3(box.size.x * multiplier, box.size.y, box.size.z * multiplier);
                    break;
            }
        }
    }

    /// <summary>
    /// Objects whose name starts with piece_chest_wood, clones included, get an 8 by 4 grid of 32
    /// slots before the original Awake runs.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
    private static class ContainerAwakePatch
    {
        [HarmonyPrefix]
        private static void Prefix(Container __instance)
        {
            if (__instance?.gameObject == null || !__instance.gameObject.name.StartsWith("piece_chest_wood"))
            {
                return;
            }

            __instance.m_width = 8;
            __instance.m_height = 4;
        }
    }

    /// <summary>
    /// Multiplies each ship's sail force factor and backward force once, after Awake. Example: a
    /// multiplier of 2 doubles both.
    /// </summary>
    [HarmonyPatch(typeof(Ship), nameof(Ship.Awake))]
    private static class ShipAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Ship __instance)
        {
            float multiplier = SailingSpeedMultiplier.Value;
            __instance.m_sailForceFactor *= multiplier;
            __instance.m_backwardForce *= multiplier;
        }
    }

    /// <summary>
    /// Redirects every call to Mathf.Pow(float, float) inside UpdateFood to KeepMaximumValue, which
    /// ignores both arguments and returns 1, so each value the method builds from that power uses a
    /// factor of 1 however much time is left.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
    private static class PlayerUpdateFoodPatch
    {
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo degradationCalculation = AccessTools.Method(typeof(Mathf), nameof(Mathf.Pow), new[] { typeof(float), typeof(float) });
            MethodInfo keepMaximumValue = AccessTools.Method(typeof(PlayerUpdateFoodPatch), nameof(KeepMaximumValue));
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(degradationCalculation))
                {
                    instruction.operand = keepMaximumValue;
                }

                yield return instruction;
            }
        }

        private static float KeepMaximumValue(float remainingFraction, float exponent)
        {
            return 1f;
        }
    }

    /// <summary>
    /// Sets the base carry weight on every spawn and, when extra rows are configured, resizes the
    /// inventory to 4 plus that count. Example: ExtraRows 2 passes 6, while ExtraRows 0 leaves the
    /// size as it is.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    private static class PlayerOnSpawnedPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            if (ExtraInventoryRows.Value <= 0)
            {
                __instance.m_maxCarryWeight = MaxCarryWeight.Value;
                return;
            }

            __instance.SetInventorySize(4 + ExtraInventoryRows.Value);
            __instance.m_maxCarryWeight = MaxCarryWeight.Value;
        }
    }

    /// <summary>
    /// Runs last among ObjectDB.Awake patches and is also called after each server sync and
    /// restore. Originals are cached per SharedData the first time it is seen, so every call
    /// recomputes from them instead of compounding. Example: an item of weight 2 becomes 1 at
    /// multiplier 0.5 and goes back to 2 when the multiplier returns to 1.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    [HarmonyPriority(Priority.Last)]
    private static class ObjectDbAwakePatch
    {
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, float> OriginalWeights = new();
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, float> OriginalFoodDurations = new();
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, int> OriginalStackSizes = new();

        /// <summary>
        /// Harmony treats this method as a postfix because of its name.
        /// </summary>
        private static void Postfix(ObjectDB __instance)
        {
            ApplySettings(__instance);
        }

        internal static void ApplySettings(ObjectDB? objectDb)
        {
            if (objectDb?.m_items == null)
            {
                return;
            }

            int changed = 0;
            foreach (GameObject item in objectDb.m_items)
            {
                if (item == null || !item.TryGetComponent<ItemDrop>(out ItemDrop itemDrop))
                {
                    continue;
                }

                ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData?.m_shared;
                if (shared == null)
                {
                    continue;
                }

                if (!OriginalWeights.TryGetValue(shared, out float originalWeight))
                {
                    originalWeight = shared.m_weight;
                    OriginalWeights.Add(shared, originalWeight);
                }

                shared.m_weight = originalWeight * WeightMultiplier.Value;
                // Only items with a burn time above zero get their duration scaled.
                if (shared.m_foodBurnTime > 0f)
                {
                    if (!OriginalFoodDurations.TryGetValue(shared, out float originalDuration))
                    {
                        originalDuration = shared.m_foodBurnTime;
                        OriginalFoodDurations.Add(shared, originalDuration);
                    }

                    shared.m_foodBurnTime = originalDuration * FoodDurationMultiplier.Value;
                }

                if (!OriginalStackSizes.TryGetValue(shared, out int originalStackSize))
                {
                    originalStackSize = shared.m_maxStackSize;
                    OriginalStackSizes.Add(shared, originalStackSize);
                }

                // Items whose original stack size is 1 stay unstackable. Example: a stack of 50
                // with multiplier 10 becomes 500.
                if (originalStackSize > 1)
                {
                    shared.m_maxStackSize = originalStackSize * StackSizeMultiplier.Value;
                }
                // Counts every item with shared data, whether or not any value changed.
                changed++;
            }

            Log.LogInfo($"Peso ajustado em {changed} itens.");
            // Equipment changes are applied after the item values on each call.
            EquipmentUpgrades.Apply(objectDb);
        }
    }
}
