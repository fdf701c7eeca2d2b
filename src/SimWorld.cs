/*
 * Holds the whole factory state and advances it one tick at a time. Schedule queues commands by
 * tick, and Step runs that tick's commands ordered by player id, then the power network, then
 * signal logic, then each entity's Update in list order, and then advances Tick. Buildings sit in
 * an ordered entity list, which fixes update and save order, and in cell tables keyed by cell and
 * level, which answer placement, delivery and lookup queries. TryPlace, TryMove and TryRemoveAt
 * keep the list, both cell tables, the drill-by-depot index and the cables in step. Save writes
 * every field in one fixed order, and Load reads the fields back behind version gates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.Power;
using FenraTix.Simulation.World;

namespace FenraTix.Simulation;

/// <summary>
/// The simulated factory. This class has no game-engine dependencies: creating it from the same map,
/// applying the same commands in the same ticks and calling Step must produce identical state on every machine.
/// </summary>
public sealed class SimWorld
{
    /// <summary>
    /// List order is the order of Update in Step and of records in Save. New entities are appended,
    /// so a moved or newly placed building runs after every older one.
    /// </summary>
    private readonly List<Entity> _entities = new();
    /// <summary>
    /// Every placed building except foundations and trains, indexed at each (cell, level) it
    /// covers. A conveyor or pipe spanning several levels is indexed at each level from Level to
    /// TopLevel.
    /// </summary>
    private readonly Dictionary<(GridPos, int Level), Entity> _occupancy = new();
    /// <summary>
    /// Foundations have their own table, so a raised machine can be indexed at the same cell and
    /// level as the foundation beneath it.
    /// </summary>
    private readonly Dictionary<(GridPos, int Level), Entity> _foundations = new();
    /// <summary>
    /// Filled once in the constructor. A second definition with an id already present makes Add
    /// throw.
    /// </summary>
    private readonly Dictionary<int, BuildingDefinition> _definitions = new();
    /// <summary>
    /// Sorted by tick, so Save writes pending commands in ascending tick order. Each list keeps the
    /// order in which Schedule received its commands.
    /// </summary>
    private readonly SortedDictionary<long, List<SimCommand>> _scheduled = new();
    /// <summary>
    /// Every recipe of every definition, by id. A repeated recipe id makes Add throw in the
    /// constructor.
    /// </summary>
    private readonly Dictionary<int, Recipe> _recipes = new();
    /// <summary>
    /// Starts with every recipe learned, and Load replaces it with the saved set. TrySetRecipe also
    /// asks IsLearned, so the Matrix can still hold a recipe back.
    /// </summary>
    private readonly SortedSet<int> _learnedRecipes = new();
    /// <summary>
    /// At most one drill per depot. CheckPlacement returns DepotTaken before TryPlace could try a
    /// second Add for the same depot.
    /// </summary>
    private readonly Dictionary<int, DrillEntity> _drillByDepot = new();
    /// <summary>
    /// Sorted, so Save writes the names in ascending player id order whatever order they were set
    /// in.
    /// </summary>
    private readonly SortedDictionary<int, string> _playerNames = new();

    /// <summary>The cell table an entity is indexed in. Trains occupy no cells, so they get a throwaway one.</summary>
    private Dictionary<(GridPos, int Level), Entity> TableOf(Entity entity) =>
        entity is TrainEntity ? new Dictionary<(GridPos, int Level), Entity>()
            : entity.Definition.Kind == BuildingKind.Foundation ? _foundations : _occupancy;

    /// <summary>
    /// The occupancy table is asked first. Where a machine stands on a foundation at the same cell
    /// and level, the machine is returned, and the foundation only when nothing else is indexed
    /// there.
    /// </summary>
    private bool TryGetBuilding(GridPos cell, int level, out Entity entity) =>
        _occupancy.TryGetValue((cell, level), out entity) || _foundations.TryGetValue((cell, level), out entity);

    /// <summary>
    /// Raised placement asks this for each cell under a building that would float.
    /// </summary>
    public bool HasFoundation(GridPos cell, int level) => _foundations.ContainsKey((cell, level));

    /// <summary>
    /// Levels run from 0 to MaxLevel, so four levels in all. Placement rejects anything whose top
    /// level would pass this.
    /// </summary>
    public const int MaxLevel = 3;

    public PowerSystem Power { get; } = new();
    /// <summary>The version being restored, for saves whose content depends on what was saved earlier.</summary>
    internal int LoadingSaveVersion { get; private set; } = SaveFormatVersion;
    /// <summary>
    /// Entity ids start at 1 and only grow. The spill bookkeeping uses id 0 to mean no crate.
    /// </summary>
    private long _nextEntityId = 1;
    /// <summary>
    /// TryEmit advances this only after a delivery succeeds, so a refused item uses up no id.
    /// </summary>
    private long _nextItemId = 1;

    /// <summary>
    /// Size of every inventory that GetOrCreatePlayerInventory makes.
    /// </summary>
    public const int PlayerInventorySlots = 20;

    private readonly SortedSet<int> _unlockedNodes = new();
    /// <summary>
    /// Player 3 owning colour 7 is stored as 307. Colour 0 needs no entry, because OwnsColor treats
    /// it as always owned.
    /// </summary>
    private readonly SortedSet<long> _ownedColors = new(); // playerId * 100 + colour
    /// <summary>
    /// A player with no entry flies colour 0.
    /// </summary>
    private readonly SortedDictionary<int, int> _droneColors = new(); // playerId → colour
    /// <summary>
    /// Players the host has freed from build costs. Pays checks this set on every charge and
    /// refund.
    /// </summary>
    private readonly SortedSet<int> _unlimitedPlayers = new();
    /// <summary>
    /// Created lazily by GetOrCreatePlayerInventory. A player who has never received or moved items
    /// has no entry here.
    /// </summary>
    private readonly SortedDictionary<int, Inventory> _playerInventories = new();
    /// <summary>
    /// Save always writes this version, and Load accepts any version from OldestReadableSaveVersion
    /// up to this one.
    /// </summary>
    private const int SaveFormatVersion = 15;
    private const int OldestReadableSaveVersion = 1;
    public ProductionStats Stats { get; } = new();
    /// <summary>
    /// Together with the two fields after it, this remembers the crate the last demolition spilled
    /// into, whose spill it was and on which tick, so further demolitions by that player inside
    /// SpillWindowTicks fill the same crate.
    /// </summary>
    private long _spillCrateId;
    private int _spillPlayer;
    private long _spillTick = long.MinValue;
    /// <summary>
    /// A later demolition reuses the last spill crate only if it comes within this many ticks of
    /// the last spill.
    /// </summary>
    private const int SpillWindowTicks = 120;

    /// <summary>
    /// With machinesNeedPower left null, maps from generator version 2 on need power and older maps
    /// do not. Load always passes the value read from the save, so a loaded world keeps its saved
    /// setting.
    /// </summary>
    public SimWorld(IReadOnlyList<BuildingDefinition> definitions, WorldMap map, bool? machinesNeedPower = null, bool blueprintMatrix = false)
    {
        MachinesNeedPower = machinesNeedPower ?? map.GeneratorVersion >= 2;
        MatrixEnabled = blueprintMatrix;
        // Contracts are seeded from the map seed. Each call of Delivered counts one unit of that
        // item as consumed in Stats.
        Contracts = new ColonyContracts(map.Seed) { Delivered = type => Stats.Consume(type, 1) };
        foreach (var definition in definitions)
        {
            // Recipes are registered while walking the definitions, so every recipe is reachable
            // by id and marked learned from the start.
            _definitions.Add(definition.Id, definition);
            foreach (var recipe in definition.Recipes)
            {
                _recipes.Add(recipe.Id, recipe);
                _learnedRecipes.Add(recipe.Id);
            }
        }
        Definitions = definitions;
        Map = map;
    }

    public ColonyContracts Contracts { get; private set; }

    public bool MachinesNeedPower { get; private set; }

    /// <summary>
    /// Without the Matrix every recipe counts as learned. With it, a recipe counts only if it is a
    /// starting recipe or some unlocked node lists its id.
    /// </summary>
    public bool IsLearned(Recipe recipe) =>
        !MatrixEnabled || BlueprintMatrix.IsStartingRecipe(recipe.Id) ||
        UnlockedBy(node => Contains(node.Recipes, recipe.Id));

    public bool MatrixEnabled { get; private set; }
    /// <summary>
    /// Earned through AddTelemetry and shop purchases, and spent by UnlockNode.
    /// </summary>
    public long Telemetry { get; private set; }
    public bool IsNodeUnlocked(int nodeId) => _unlockedNodes.Contains(nodeId);

    /// <summary>Structures start sealed once the Matrix is on, unless they are starting buildings
    /// or an unlocked node lists them.</summary>
    public bool IsUnlocked(BuildingDefinition definition) =>
        !MatrixEnabled || BlueprintMatrix.IsStartingBuilding(definition.Id) ||
        UnlockedBy(node => Contains(node.Buildings, definition.Id));

    /// <summary>Returns why a node cannot be unlocked now, or null if it can.</summary>
    public string UnlockProblem(MatrixNode node)
    {
        // Checks run in a fixed order and report only the first failure: already unlocked, then
        // each prerequisite in the node's list order, then Telemetry, then Licenses.
        if (IsNodeUnlocked(node.Id)) return "Already unlocked.";
        foreach (var requirement in node.Requires)
            if (!IsNodeUnlocked(requirement)) return $"Needs {BlueprintMatrix.Find(requirement).Name} first.";
        if (Telemetry < node.Cost)
            return $"Needs {node.Cost} Structural Telemetry ({Telemetry} now).";
        if (Contracts.Licenses < node.Licenses)
            return $"Needs {node.Licenses} Requisition Licenses ({Contracts.Licenses} now): finish Colony Supply Contracts.";
        return null;
    }

    /// <summary>Sealed nodes charge Telemetry and Licenses only when the player unlocks them.</summary>
    internal void UnlockNode(int nodeId)
    {
        // Unknown nodes and nodes that fail UnlockProblem are ignored without a message. Telemetry
        // and Licenses are deducted only after every check has passed.
        var node = BlueprintMatrix.Find(nodeId);
        if (node == null || UnlockProblem(node) != null) return;
        Telemetry -= node.Cost;
        Contracts.SpendLicenses(node.Licenses);
        _unlockedNodes.Add(node.Id);
    }
    /// <summary>
    /// Unlocks all prerequisites first, recursively and at no cost. An already unlocked node ends
    /// its branch, so a prerequisite shared by several nodes is visited once.
    /// </summary>
    internal void UnlockNodeFree(int nodeId)
    {
        var node = BlueprintMatrix.Find(nodeId);
        if (node == null || IsNodeUnlocked(node.Id))
            return;
        foreach (var requirement in node.Requires)
            UnlockNodeFree(requirement);
        _unlockedNodes.Add(node.Id);
    }

    /// <summary>
    /// Adds without any upper bound. Unlocking nodes is the only thing that lowers it.
    /// </summary>
    internal void AddTelemetry(int amount) => Telemetry += amount;

    /// <summary>Scrap Credits are the cosmetics shop's currency, recycled from surplus output.</summary>
    public long Credits { get; private set; }
    /// <summary>
    /// Buy is the only thing that lowers this.
    /// </summary>
    internal void AddCredits(int amount) => Credits += amount;
    /// <summary>
    /// Returns 0 for a player who never bought or chose a colour.
    /// </summary>
    public int DroneColorOf(int playerId) => _droneColors.TryGetValue(playerId, out var colour) ? colour : 0;
    /// <summary>
    /// The owned-colour key is built the same way as in Buy, playerId * 100 + colour.
    /// </summary>
    public bool OwnsColor(int playerId, int color) =>
        color == 0 || _ownedColors.Contains((long)playerId * 100 + color);

    /// <summary>
    /// Only drone colours can be owned already. Other shop items can be bought again and again
    /// while Credits last.
    /// </summary>
    public string BuyProblem(int playerId, ShopItem item)
    {
        if (item == null) return "Not for sale.";
        if (item.DroneColor > 0 && OwnsColor(playerId, item.DroneColor)) return "Already yours.";
        if (Credits < item.Cost) return $"Needs {item.Cost} Scrap Credits ({Credits} now): recycle more.";
        return null;
    }

    /// <summary>
    /// Buying a drone colour also paints the player's drone with it at once. Item grants go to the
    /// inventory, and any Telemetry bonus is added in the same call.
    /// </summary>
    internal void Buy(int playerId, int itemId)
    {
        var item = ShopItem.Find(itemId);
        if (BuyProblem(playerId, item) != null) return;
        Credits -= item.Cost;
        if (item.DroneColor > 0)
        {
            _ownedColors.Add((long)playerId * 100 + item.DroneColor);
            _droneColors[playerId] = item.DroneColor;
        }
        if (item.Item != ItemType.None) GetOrCreatePlayerInventory(playerId).Add(item.Item, item.Count);
        Telemetry += item.Telemetry;
    }

    /// <summary>
    /// Accepts colours from 0 up to one below the number of shop colours, and only colours the
    /// player owns. Colour 0 always passes OwnsColor.
    /// </summary>
    internal void PaintDrone(int playerId, int color)
    {
        if (color >= 0 && color < ShopItem.DroneColors.Count && OwnsColor(playerId, color))
            _droneColors[playerId] = color;
    }

    /// <summary>The host's switch: buildings cost nothing for whoever it switched them on for.</summary>
    public bool HasUnlimitedMaterials(int playerId) => _unlimitedPlayers.Contains(playerId);

    /// <summary>
    /// Adding or removing twice changes nothing, because the set ignores duplicates and missing
    /// entries.
    /// </summary>
    internal void SetUnlimitedMaterials(int playerId, bool on)
    {
        if (on) _unlimitedPlayers.Add(playerId);
        else _unlimitedPlayers.Remove(playerId);
    }

    /// <summary>
    /// Building costs apply exactly when the Blueprint Matrix is on.
    /// </summary>
    public bool BuildingCosts => MatrixEnabled;
    /// <summary>
    /// True only when building costs apply and the host has not freed this player from them.
    /// Charges and refunds both ask this.
    /// </summary>
    private bool Pays(int playerId) => BuildingCosts && !HasUnlimitedMaterials(playerId);
    /// <summary>
    /// A plain linear search over a node's id list.
    /// </summary>
    private static bool Contains(IReadOnlyList<int> list, int value)
    {
        foreach (var entry in list)
        {
            if (entry == value) return true;
        }
        return false;
    }

    /// <summary>
    /// Walks unlocked nodes in ascending id order and skips ids the Matrix no longer knows.
    /// </summary>
    private bool UnlockedBy(Func<MatrixNode, bool> unlocks)
    {
        foreach (var nodeId in _unlockedNodes)
        {
            var node = BlueprintMatrix.Find(nodeId);
            if (node != null && unlocks(node)) return true;
        }
        return false;
    }

    /// <summary>What a build costs that this player's inventory cannot pay. Empty when building is
    /// free here; lists only the shortfall, so the client can say exactly what is missing.</summary>
    public List<ItemStack> MissingFor(int playerId, BuildingDefinition definition)
    {
        // Starts empty, so a player who does not pay gets an empty list and TryPay lets the build
        // through.
        var missing = new List<ItemStack>();
        if (!Pays(playerId)) return missing;
        var inventory = PlayerInventory(playerId);
        foreach (var cost in BuildCosts.Of(definition.Id))
        {
            // A player without an inventory counts as holding nothing. Example: a cost of 10 of
            // one item with 4 held adds a shortfall entry of 6.
            var have = inventory?.CountOf(cost.Type) ?? 0;
            if (have < cost.Count) missing.Add(new ItemStack(cost.Type, cost.Count - have));
        }
        return missing;
    }

    /// <summary>
    /// All or nothing: the shortfall is checked before anything is removed, so a build that cannot
    /// be paid in full takes no items at all.
    /// </summary>
    private bool TryPay(int playerId, BuildingDefinition definition)
    {
        if (!Pays(playerId)) return true;
        if (MissingFor(playerId, definition).Count > 0) return false;
        var inventory = PlayerInventory(playerId);
        foreach (var cost in BuildCosts.Of(definition.Id)) inventory?.Remove(cost.Type, cost.Count);
        return true;
    }

    /// <summary>
    /// Null when no drill stands on this depot.
    /// </summary>
    public DrillEntity DrillOn(Depot depot) =>
        _drillByDepot.TryGetValue(depot.Id, out var drill) ? drill : null;
    /// <summary>
    /// Null for a player who has no inventory yet. Callers that must store items use
    /// GetOrCreatePlayerInventory instead.
    /// </summary>
    public Inventory PlayerInventory(int playerId) =>
        _playerInventories.TryGetValue(playerId, out var inventory) ? inventory : null;
    private Inventory GetOrCreatePlayerInventory(int playerId)
    {
        if (!_playerInventories.TryGetValue(playerId, out var inventory))
        {
            inventory = new Inventory(PlayerInventorySlots);
            _playerInventories.Add(playerId, inventory);
        }
        return inventory;
    }
    /// <summary>
    /// Moves items between a player's inventory and the first holding building at the cell,
    /// searching from ground level up. Non-positive players or counts and item types outside the
    /// known range do nothing.
    /// </summary>
    internal void MoveItems(int playerId, GridPos cell, bool toPlayer, ItemType type, int count,
        ContainerSection section)
    {
        if (playerId <= 0 || count <= 0 || type <= ItemType.None || (int)type >= ItemTypes.Count) return;
        var entity = HolderAt(cell);
        var inventory = GetOrCreatePlayerInventory(playerId);
        if (toPlayer)
        {
            // The request is first capped by the player's free space, so the building never gives
            // up more than the player can take. Example: asking for 50 with room for 30 from a
            // crate holding 12 moves 12.
            var moved = Math.Min(count, inventory.SpaceFor(type));
            var taken = entity switch
            {
                CrateEntity crate => crate.Contents.Remove(type, moved),
                CrafterEntity crafter when section is ContainerSection.Input or ContainerSection.Output =>
                    crafter.Take(type, moved, section == ContainerSection.Output),
                StokerBoilerEntity boiler when type == boiler.FuelType => boiler.TakeFuel(moved),
                AnalysisRigEntity rig => rig.Take(type, moved),
                DrillEntity drill when type == drill.Depot.Resource => drill.Take(moved),
                _ => 0
            };
            // Only what the building actually released is added.
            inventory.Add(type, taken);
        }
        else
        {
            // Capped by what the player holds. Only the amount the building stored is removed, so
            // anything it refuses stays with the player.
            var moved = Math.Min(count, inventory.CountOf(type));
            var stored = entity switch
            {
                CrateEntity crate => crate.Contents.Add(type, moved),
                CrafterEntity crafter => crafter.Insert(type, moved),
                AnalysisRigEntity rig => rig.Insert(type, moved),
                StokerBoilerEntity boiler => InsertFuel(boiler, type, moved),
                _ => 0
            };
            inventory.Remove(type, stored);
        }
    }
    /// <summary>
    /// Inserts fuel one unit at a time and stops at the first refusal, returning how many units
    /// went in.
    /// </summary>
    private int InsertFuel(StokerBoilerEntity boiler,
        ItemType type, int count)
    {
        var stored = 0;
        while (stored < count && boiler.TryInsertFuel(type)) stored++;
        return stored;
    }

    /// <summary>
    /// The lowest level wins when several holders are stacked in one cell.
    /// </summary>
    private Entity HolderAt(GridPos cell)
    {
        for (var level = 0; level <= MaxLevel; level++)
        {
            var entity = EntityAt(cell, level);
            if (entity is CrateEntity or CrafterEntity or StokerBoilerEntity or AnalysisRigEntity
                or DrillEntity)
                return entity;
        }
        return null;
    }

    /// <summary>
    /// Null for players who never set a name.
    /// </summary>
    public string PlayerName(int playerId) => _playerNames.TryGetValue(playerId, out var name) ? name : null;

    internal void SetPlayerName(int playerId, string name) => _playerNames[playerId] = name;

    /// <summary>
    /// Raised inside TryPlace and TryMove once the entity is indexed, and before neighbouring
    /// conveyor shapes are refreshed.
    /// </summary>
    public event Action<Entity> EntityAdded;
    public event Action<Entity> EntityRemoved;
    /// <summary>
    /// Raised for each conveyor near a changed building whose computed shape differs from its
    /// current one.
    /// </summary>
    public event Action<ConveyorEntity> ConveyorShapeChanged;
    public IReadOnlyList<BuildingDefinition> Definitions { get; }
    public WorldMap Map { get; }
    /// <summary>
    /// The tick that the next call to Step will run. It only rises, by one per Step.
    /// </summary>
    public long Tick { get; private set; }
    public IReadOnlyList<Entity> Entities => _entities;

    /// <summary>
    /// A command may be scheduled for the current tick or any later one. An earlier tick throws,
    /// because that tick's queue has already been taken.
    /// </summary>
    public void Schedule(long tick, SimCommand command)
    {
        if (tick < Tick) throw new ArgumentOutOfRangeException(nameof(tick), tick, $"Tick {Tick} has already started.");
        if (!_scheduled.TryGetValue(tick, out var queue))
        {
            queue = new List<SimCommand>();
            _scheduled.Add(tick, queue);
        }
        queue.Add(command);
    }

    public void Step()
    {
        // The queue is removed before its commands run.
        if (_scheduled.TryGetValue(Tick, out var commands))
        {
            _scheduled.Remove(Tick);
            // OrderBy is stable, so ties keep the order the caller scheduled them in.
            foreach (var command in commands.OrderBy(c => c.PlayerId))
            {
                // A command that throws is reported through Error and skipped. Later commands in
                // the same tick still run, and out-of-memory errors still propagate.
                try { command.Execute(this); }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    Error?.Invoke($"Tick {Tick}: {command.GetType().Name} from player {command.PlayerId} failed: {exception}");
                }
            }
        }

        // Power is settled first and signal logic second, so every Update in this tick sees this
        // tick's supply and this tick's LogicEnabled flags.
        Power.Tick(this);
        EvaluateLogic();
        // The count is read again on each pass, so an entity appended during this loop is also
        // updated in this tick.
        for (var i = 0; i < _entities.Count; i++)
        {
            try { _entities[i].Update(this); }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // A machine faults for one tick rather than killing the server thread.
                Error?.Invoke($"Tick {Tick}: {_entities[i].Definition.Name} #{_entities[i].Id} failed: {exception}");
            }
        }
        // Advanced last, so everything done in this call, including errors, reports the same tick
        // number.
        Tick++;
    }

    /// <summary>
    /// Messages from failed commands and entity updates. Step carries on after raising it.
    /// </summary>
    public event Action<string> Error;

    /// <summary>
    /// True only while TryMove reloads the saved state of a moved building. The finally block
    /// clears it even if Load throws.
    /// </summary>
    internal bool IsMovingEntity { get; private set; }

    /// <summary>A 32-bit fingerprint of the whole simulation, for detecting divergence between hosts.</summary>
    public uint ComputeChecksum()
    {
        // Queued commands are left out of the hash, so hosts that agree on the state but differ in
        // pending input still match.
        using var stream = new MemoryStream();
        Save(stream, includeScheduledCommands: false);
        // GetBuffer can return a buffer longer than the data written, so the written length is
        // passed alongside it.
        return StateHasher.Crc32(stream.GetBuffer(), (int)stream.Length);
    }

    /// <summary>
    /// Four bytes written first in every save. ReadMagicAndVersion compares them byte by byte.
    /// </summary>
    private static readonly byte[] SaveMagic = { (byte)'T', (byte)'G', (byte)'S', (byte)'V' };
    /// <summary>
    /// The write order here is the format: Load must read the same fields in the same order, gated
    /// by the version in which each field was added.
    /// </summary>
    public void Save(Stream stream, bool includeScheduledCommands = true)
    {
        // leaveOpen keeps the caller's stream usable after the writer is disposed.
        using var w = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        w.Write(SaveMagic);
        w.Write(SaveFormatVersion);
        // HalfSize, Seed and Tick come straight after the version, because ReadSaveHeader reads
        // those three and stops.
        w.Write(Map.HalfSize);
        w.Write(Map.Seed);
        w.Write(Tick);
        // Generator version and the power switch arrived with format 3. Load uses defaults for
        // older saves.
        w.Write(Map.GeneratorVersion);
        w.Write(MachinesNeedPower);
        // Both id counters are saved, so ids handed out after a load continue where the saved
        // world stopped.
        w.Write(_nextEntityId);
        w.Write(_nextItemId);
        // Each collection is written as a count followed by its entries. Load loops exactly that
        // many times.
        w.Write(_learnedRecipes.Count);
        foreach (var id in _learnedRecipes) w.Write(id);

        // BinaryWriter writes each name with a length prefix, which ReadString reads back.
        w.Write(_playerNames.Count);
        foreach (var (id, name) in _playerNames) { w.Write(id); w.Write(name); }

        // Each inventory saves itself after its player id.
        w.Write(_playerInventories.Count);
        foreach (var (playerId, inventory) in _playerInventories)
        {
            w.Write(playerId);
            inventory.Save(w);
        }

        // Matrix state, from format 7 on.
        w.Write(MatrixEnabled);
        w.Write(Telemetry);
        w.Write(_unlockedNodes.Count);
        foreach (var node in _unlockedNodes) w.Write(node);
        // Contract state, from format 9 on.
        Contracts.Save(w);
        // Revealed depots and signal cables, from format 10 on.
        w.Write(_revealedDepots.Count);
        foreach (var depot in _revealedDepots) w.Write(depot);
        w.Write(_signalCables.Count);
        foreach (var (from, to) in _signalCables)
        {
            w.Write(from); w.Write(to);
        }

        // Unlimited-materials players, from format 11 on.
        w.Write(_unlimitedPlayers.Count);
        foreach (var player in _unlimitedPlayers) w.Write(player);

        // Credits and drone colours, from format 12 on.
        w.Write(Credits);
        w.Write(_ownedColors.Count);
        foreach (var owned in _ownedColors) w.Write(owned);
        w.Write(_droneColors.Count);
        foreach (var (player, colour) in _droneColors) { w.Write(player); w.Write(colour); }

        // Production statistics, from format 13 on.
        Stats.Save(w);

        // Spill crate memory, from format 14 on.
        w.Write(_spillCrateId);
        w.Write(_spillPlayer);
        w.Write(_spillTick);
        // Each entity record is id, definition id, origin X and Z, facing and level as single
        // bytes, and owner, followed by the entity's own state.
        w.Write(_entities.Count);
        foreach (var entity in _entities)
        {
            w.Write(entity.Id);
            w.Write(entity.Definition.Id);
            w.Write(entity.Origin.X);
            w.Write(entity.Origin.Z);
            w.Write((byte)entity.Facing);
            w.Write(entity.OwnerId);
            w.Write((byte)entity.Level);
            entity.Save(w);
        }

        // Power cables come after every entity record, because Load reads them once all the
        // entities they join exist.
        Power.SaveCables(w);

        // The checksum path still writes a zero command count, so its bytes keep the same layout
        // as a full save.
        if (!includeScheduledCommands)
        {
            w.Write(0);
            return;
        }
        // Pending commands are grouped by tick, ascending, each group in scheduling order.
        w.Write(_scheduled.Count);
        foreach (var (tick, commands) in _scheduled)
        {
            w.Write(tick);
            w.Write(commands.Count);
            foreach (var command in commands) CommandCodec.Write(w, command);
        }
    }

    /// <summary>Reads only the header, so lobbies can describe a save without loading it.</summary>
    public static void ReadSaveHeader(Stream stream, out int halfSize, out ulong seed, out long tick)
    {
        // Validates the magic and version, then reads only half size, seed and tick. The stream is
        // left positioned just after the tick.
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        ReadMagicAndVersion(reader);
        halfSize = reader.ReadInt32();
        seed = reader.ReadUInt64();
        tick = reader.ReadInt64();
    }

    public static SimWorld Load(IReadOnlyList<BuildingDefinition> definitions, Stream stream,
        Func<int, ulong, WorldMap> mapFactory = null)
    {
        // Reads fields in the order Save wrote them. Each version gate skips data that older
        // formats never contained, leaving those parts at their defaults.
        using var r = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        var version = ReadMagicAndVersion(r);
        var halfSize = r.ReadInt32();
        var seed = r.ReadUInt64();
        var tick = r.ReadInt64();
        // Saves before format 3 load with generator version 1 and without the power requirement.
        // The && stops any read of the boolean for those versions.
        var generatorVersion = version >= 3 ? r.ReadInt32() : 1;
        var machinesNeedPower = version >= 3 && r.ReadBoolean();
        // Terrain is not stored in the save: it is rebuilt from half size and seed, either by the
        // caller's factory or by the generator.
        var map = mapFactory != null ? mapFactory(halfSize, seed) : WorldGenerator.Generate(halfSize, seed, generatorVersion);
        // LoadingSaveVersion is set here so entity and cable loading below can branch on the
        // save's format.
        var world = new SimWorld(definitions, map, machinesNeedPower) { Tick = tick, LoadingSaveVersion = version };
        world._nextEntityId = r.ReadInt64();
        world._nextItemId = r.ReadInt64();
        // The constructor marked every recipe learned, so the set is cleared before the saved one
        // is read.
        world._learnedRecipes.Clear();
        // The n-- > 0 loop runs exactly as many times as the count just read.
        for (var n = r.ReadInt32(); n-- > 0;) world._learnedRecipes.Add(r.ReadInt32());
        if (version >= 2)
            for (var n = r.ReadInt32(); n-- > 0;) { var id = r.ReadInt32(); world._playerNames[id] = r.ReadString(); }
        if (version >= 5)
            for (var n = r.ReadInt32(); n-- > 0;)
            {
                var playerId = r.ReadInt32();
                world.GetOrCreatePlayerInventory(playerId).Load(r);
            }
        if (version >= 7)
        {
            // The saved Matrix switch replaces the constructor's default of off.
            world.MatrixEnabled = r.ReadBoolean();
            world.Telemetry = r.ReadInt64();
            for (var n = r.ReadInt32(); n-- > 0;) world._unlockedNodes.Add(r.ReadInt32());
        }
        if (version >= 9) world.Contracts.Load(r);
        if (version >= 10)
        {
            for (var n = r.ReadInt32(); n-- > 0;) world._revealedDepots.Add(r.ReadInt32());
            for (var n = r.ReadInt32(); n-- > 0;) world._signalCables.Add((r.ReadInt64(), r.ReadInt64()));
        }
        if (version >= 11)
            for (var n = r.ReadInt32(); n-- > 0;) world._unlimitedPlayers.Add(r.ReadInt32());
        if (version >= 12)
        {
            world.Credits = r.ReadInt64();
            for (var n = r.ReadInt32(); n-- > 0;) world._ownedColors.Add(r.ReadInt64());
            for (var n = r.ReadInt32(); n-- > 0;)
            {
                var player = r.ReadInt32();
                world._droneColors[player] = r.ReadInt32();
            }
        }
        if (version >= 13) world.Stats.Load(r);
        if (version >= 14)
        {
            world._spillCrateId = r.ReadInt64();
            world._spillPlayer = r.ReadInt32();
            world._spillTick = r.ReadInt64();
        }
        // Entities are rebuilt with their saved ids, owners and levels, and each reads its own
        // state right after its header.
        for (var n = r.ReadInt32(); n-- > 0;)
        {
            var id = r.ReadInt64();
            var definitionId = r.ReadInt32();
            var origin = new GridPos(r.ReadInt32(), r.ReadInt32());
            var facing = (Direction)r.ReadByte();
            // Saves before format 2 carry no owner, so such entities get owner 0.
            var owner = version >= 2 ? r.ReadInt32() : 0;
            // v3 and earlier were always placed at ground level.
            var level = version >= 4 ? r.ReadByte() : 0;
            // An unknown building type stops the whole load with InvalidDataException.
            if (!world._definitions.TryGetValue(definitionId, out var definition))
                throw new InvalidDataException($"The save uses an unknown building type {definitionId}.");
            // The saved id is reused, not a new one, so cables and references stored by id still
            // match.
            var entity = world.Create(id, definition, origin, facing);
            entity.OwnerId = owner;
            entity.Level = level;
            // The entity's state is read before the overlap check, so the stream stays aligned
            // even when the entity is then left out.
            entity.Load(r, world);
            var overlaps = false;
            // An entity any of whose cells are already taken in its own table by an earlier record
            // is not added to the world.
            ForEachCell(entity, (cell, occupied) => overlaps |= world.TableOf(entity).ContainsKey((cell, occupied)));
            if (!overlaps)
            {
                world._entities.Add(entity);
                ForEachCell(entity, (cell, occupied) => world.TableOf(entity).Add((cell, occupied), entity));
                if (entity is DrillEntity savedDrill) world._drillByDepot.Add(savedDrill.Depot.Id, savedDrill);
            }
        }
        // Power cables exist in saves from format 4 on, and the cable reader is told the version.
        if (version >= 4) world.Power.LoadCables(r, version);
        for (var n = r.ReadInt32(); n-- > 0;)
        {
            var commandTick = r.ReadInt64();
            // The inner loop counts down but reads commands one after another, so Schedule
            // receives them in their saved order.
            for (var c = r.ReadInt32() - 1; c >= 0; c--)
                world.Schedule(commandTick, CommandCodec.Read(r));
        }
        world.LoadingSaveVersion = SaveFormatVersion; // Only the load itself may replay history.
        return world;
    }

    /// <summary>
    /// ReadBytes returns fewer bytes at the end of the stream, so a short read fails the length
    /// test instead of indexing past the array.
    /// </summary>
    private static int ReadMagicAndVersion(BinaryReader reader)
    {
        var magic = reader.ReadBytes(SaveMagic.Length);
        if (magic.Length != SaveMagic.Length || magic[0] != SaveMagic[0] || magic[1] != SaveMagic[1] ||
            magic[2] != SaveMagic[2] || magic[3] != SaveMagic[3])
            throw new InvalidDataException("Not a GridWorks save.");
        var version = reader.ReadInt32();
        // Versions newer than this build and older than the oldest readable one fail with
        // different messages.
        if (version < OldestReadableSaveVersion || version > SaveFormatVersion)
            throw new InvalidDataException(version > SaveFormatVersion
                ? $"The save was made by a newer version of the game (format {version})."
                : $"Save format {version} is too old (oldest supported: {OldestReadableSaveVersion}).");
        return version;
    }

    /// <summary>
    /// Throws for an unknown id instead of returning null, so a bad recipe reference shows up as a
    /// data error.
    /// </summary>
    internal Recipe RecipeById(int id) =>
        _recipes.TryGetValue(id, out var recipe) ? recipe : throw new InvalidDataException($"Unknown recipe {id}.");

    public bool TryGetDefinition(int id, out BuildingDefinition definition) =>
        _definitions.TryGetValue(id, out definition);

    /// <summary>
    /// Ground level only.
    /// </summary>
    public Entity EntityAt(GridPos cell) => EntityAt(cell, 0);

    /// <summary>
    /// A machine indexed at this cell and level is returned before a foundation there.
    /// </summary>
    public Entity EntityAt(GridPos cell, int level) => TryGetBuilding(cell, level, out var entity) ? entity : null;

    /// <summary>The highest building at a cell.</summary>
    public Entity TopEntityAt(GridPos cell)
    {
        for (var level = MaxLevel; level >= 0; level--)
        {
            var entity = EntityAt(cell, level);
            if (entity != null) return entity;
        }
        return null;
    }

    public bool CanPlace(BuildingDefinition definition, GridPos origin, int level = 0) =>
        CheckPlacement(definition, origin, level) == PlacementResult.Ok;

    /// <summary>
    /// Returns the first failing rule in a fixed order. Lock state and the one-Freight-Array rule
    /// come first, then level, bounds, overlap, water, foundation and terrain per cell, then
    /// deposits.
    /// </summary>
    public PlacementResult CheckPlacement(BuildingDefinition definition, GridPos origin, int level = 0)
    {
        if (!IsUnlocked(definition)) return PlacementResult.Locked;
        // One Freight Array per colony.
        if (definition.Kind == BuildingKind.FreightArray &&
            _entities.Exists(e => e is FreightArrayEntity)) return PlacementResult.OnlyOne;
        // A locomotive goes only at ground level on a rail cell, and only where no other train
        // occupies that cell. None of the cell checks below apply to it.
        if (definition.Kind == BuildingKind.Locomotive)
        {
            if (level != 0) return PlacementResult.WrongLevel;
            if (EntityAt(origin) is not RailEntity) return PlacementResult.NeedsRail;
            return TrainAt(origin) == null ? PlacementResult.Ok : PlacementResult.Occupied;
        }
        // A ramp covers its own level and the one above. Example: a ramp at level 3 would reach
        // level 4, past MaxLevel, and is refused as WrongLevel.
        var top = level + (definition.IsRamp ? 1 : 0);
        var isFoundation = definition.Kind == BuildingKind.Foundation;
        // A building floats when it is above ground, cannot be elevated on its own and is not a
        // foundation. Such a building must be able to stand on foundations and needs one under
        // each cell.
        var floats = level > 0 && !definition.CanBeElevated && !isFoundation;
        // Ground level is forbidden only for foundations.
        if (level < 0 || top > MaxLevel || (isFoundation && level == 0) ||
            (floats && !definition.CanStandOnFoundation))
            return PlacementResult.WrongLevel;
        // The footprint is Size by Size cells, reaching from the origin towards positive X and Z.
        for (var dx = 0; dx < definition.Size; dx++)
        for (var dz = 0; dz < definition.Size; dz++)
        {
            var cell = new GridPos(origin.X + dx, origin.Z + dz);
            if (!Map.IsInside(cell)) return PlacementResult.OutsideWorld;
            // Foundations are checked only against foundations and everything else only against
            // occupancy, so a machine may use the same cell and level as a foundation.
            for (var occupied = level; occupied <= top; occupied++)
                if ((isFoundation ? _foundations : _occupancy).ContainsKey((cell, occupied))) return PlacementResult.Occupied;
            // Hydro turbines must sit in a river.
            if (definition.Kind == BuildingKind.HydroTurbine && !Map.IsRiver(cell))
                return PlacementResult.NeedsWater;
            // Raised machinery needs a foundation under every cell.
            if (floats && !_foundations.ContainsKey((cell, level)))
                return PlacementResult.NeedsFoundation;
            // Water and flatness matter only at ground level, since raised buildings rest on
            // foundations.
            if (level <= 0)
            {
                if (definition.RequiresFlatGround && Map.IsWater(cell)) return PlacementResult.Water;
                if (definition.RequiresFlatGround && !Map.IsFlat(cell)) return PlacementResult.NotFlat;
            }
        }

        // Only drills, wellheads and geothermal plants need a deposit under them.
        if (definition.Kind is not BuildingKind.Drill and not BuildingKind.Wellhead and not BuildingKind.GeothermalPlant)
            return PlacementResult.Ok;
        // The deposit under most of the footprint decides, and a hidden deposit not yet revealed
        // counts as none.
        var depot = DepotUnder(definition, origin);
        // Wellheads need crude hydrocarbons and geothermal plants need a geothermal vent. Drills
        // take any other resource, which the next check enforces.
        ItemType required = definition.Kind == BuildingKind.Wellhead ? ItemType.CrudeHydrocarbons : definition.Kind == BuildingKind.GeothermalPlant ? ItemType.GeothermalVent : ItemType.None;
        if (depot == null || !IsRevealed(depot) || (required == ItemType.None ? depot.Resource is ItemType.CrudeHydrocarbons or ItemType.GeothermalVent : depot.Resource != required)) return PlacementResult.NoDepot;
        // A deposit is taken if a drill, a wellhead or a geothermal plant already uses it. Drills
        // are found through the index, the other two by scanning the entity list.
        return _drillByDepot.ContainsKey(depot.Id) || _entities.Exists(e => e is WellheadEntity well && well.Depot.Id == depot.Id || e is RenewableEntity vent && vent.Vent != null && vent.Vent.Id == depot.Id) ? PlacementResult.DepotTaken : PlacementResult.Ok;
    }

    /// <summary>Most occupied cells win; ties resolve to the lowest id so placement is deterministic.</summary>
    public Depot DepotUnder(BuildingDefinition definition, GridPos origin)
    {
        Depot best = null;
        var bestCount = 0;
        var counts = new List<(Depot Depot, int Count)>();
        for (var dx = 0; dx < definition.Size; dx++)
        for (var dz = 0; dz < definition.Size; dz++)
        {
            var depot = Map.DepotAt(new GridPos(origin.X + dx, origin.Z + dz));
            if (depot == null) continue;
            var index = counts.FindIndex(entry => entry.Depot.Id == depot.Id);
            if (index < 0) { counts.Add((depot, 0)); index = counts.Count - 1; }
            counts[index] = (depot, counts[index].Count + 1);
        }
        foreach (var (depot, count) in counts)
        {
            if (count > bestCount || (count == bestCount && best != null && depot.Id < best.Id))
            {
                best = depot;
                bestCount = count;
            }
        }
        return best;
    }

    /// <summary>
    /// Works only on a ground-level crafter. The recipe must exist, be in the learned set, pass
    /// IsLearned and be one of the exact recipe objects the crafter's own definition lists.
    /// </summary>
    internal bool TrySetRecipe(GridPos cell, int recipeId)
    {
        if (EntityAt(cell) is not CrafterEntity crafter || !_recipes.TryGetValue(recipeId, out var recipe) || !_learnedRecipes.Contains(recipeId) || !IsLearned(recipe)) return false;
        foreach (var allowed in crafter.Definition.Recipes)
        {
            if (ReferenceEquals(allowed, recipe))
            {
                crafter.SetRecipe(recipe);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Placement is checked before payment and payment before creation, so a refused build charges
    /// nothing and uses no id. free skips payment but not placement rules.
    /// </summary>
    internal bool TryPlace(int definitionId, GridPos origin, Direction facing, int ownerId, int level = 0, bool free = false)
    {
        if (!_definitions.TryGetValue(definitionId, out var definition) || !CanPlace(definition, origin, level) || !free && !TryPay(ownerId, definition)) return false;
        var id = _nextEntityId++;
        var entity = Create(id, definition, origin, facing);
        entity.OwnerId = ownerId;
        entity.Level = level;
        _entities.Add(entity);
        // The entity is indexed in every cell and level it covers, in the table TableOf chooses.
        ForEachCell(entity, (cell, l) => TableOf(entity).Add((cell, l), entity));
        if (entity is DrillEntity drill) _drillByDepot.Add(drill.Depot.Id, drill);
        // Conveyors never mark the power network for rebuilding.
        if (entity is not ConveyorEntity) Power.MarkDirty();
        EntityAdded?.Invoke(entity);
        RefreshConveyorShapesAround(entity);
        return true;
    }

    /// <summary>
    /// Moves a building while keeping its saved state, replacing it with a new entity at the new
    /// origin and facing. Returns false if nothing is at the cell or the new spot does not fit.
    /// </summary>
    internal bool TryMove(GridPos cell, int level, GridPos newOrigin, Direction facing)
    {
        if (!TryGetBuilding(cell, level, out var old)) return false;
        // The building is taken out of its cells and the drill index while the fit is tested, so
        // it does not collide with itself or claim its own deposit, and is put back before the
        // result is used.
        ForEachCell(old, (c, l) => TableOf(old).Remove((c, l)));
        if (old is DrillEntity drill) _drillByDepot.Remove(drill.Depot.Id);
        var fits = CanPlace(old.Definition, newOrigin, old.Level);
        ForEachCell(old, (c, l) => TableOf(old).Add((c, l), old));
        if (old is DrillEntity restoredDrill) _drillByDepot.Add(restoredDrill.Depot.Id, restoredDrill);
        if (!fits) return false;
        // The machine keeps its saved state through a round-trip, and its power cables are
        // reconnected afterwards, by entity reference.

        var state = new MemoryStream();
        // The old entity's state is captured before removal, using the same Save method that save
        // files use.
        using (var wr = new BinaryWriter(state, Encoding.UTF8, leaveOpen: true)) old.Save(wr);
        // Cables are recorded before TryRemoveAt, which deletes them.
        var cables = Power.CablesOf(old);

        TryRemoveAt(old.Origin, old.Level);
        // The replacement gets a fresh id. The old one is not reused.
        var moved = Create(_nextEntityId++, old.Definition, newOrigin, facing);
        moved.OwnerId = old.OwnerId;
        moved.Level = old.Level;
        state.Position = 0;
        using (var rd = new BinaryReader(state, Encoding.UTF8))
        {
            // Entity Load code can read IsMovingEntity to tell a move apart from loading a save.
            IsMovingEntity = true;
            try { moved.Load(rd, this); }
            finally { IsMovingEntity = false; }
        }
        _entities.Add(moved);
        ForEachCell(moved, (c, l) => TableOf(moved).Add((c, l), moved));
        if (moved is DrillEntity movedDrill) _drillByDepot.Add(movedDrill.Depot.Id, movedDrill);
        if (moved is not ConveyorEntity)
        {
            Power.MarkDirty();
            // Each cable is rebuilt from the partner's id and both connection points. Conveyors
            // skip this and the power rebuild.
            foreach (var (other, ownPoint, point) in cables)
            {
                var partner = _entities.Find(e => e.Id == other);
                Power.Connect(moved, ownPoint, partner, point);
            }
        }
        EntityAdded?.Invoke(moved);

        RefreshConveyorShapesAround(moved);
        return true;
    }

    internal void Demolish(int playerId, GridPos cell, int level)
    {
        // A train is handled first. It is removed from the list directly, since it is in no cell
        // table, and its full cost is refunded to a paying player with a positive id.
        if (level == 0 && TrainAt(cell) is { } train)
        {
            _entities.Remove(train);
            EntityRemoved?.Invoke(train);
            if (Pays(playerId) && playerId > 0)
            {
                var inventory = GetOrCreatePlayerInventory(playerId);
                foreach (var cost in BuildCosts.Of(train.Definition.Id)) inventory.Add(cost.Type, cost.Count);
            }
            return;
        }
        var victim = EntityAt(cell, level);
        if (victim == null) return;
        // Contents are collected before removal, while the entity can still be asked.
        var held = new List<ItemStack>();
        CollectContents(victim, held);
        // If nothing could be removed, nothing is spilled or refunded.
        if (!TryRemoveAt(cell, level)) return;

        // Items spill around the demolished building's origin, not the cell that was clicked.
        SpillIntoCrate(playerId, victim.Origin, held);

        // A spill crate was placed for free, so it refunds nothing.
        if (Pays(playerId) && playerId > 0 && victim is not CrateEntity { PlacedFree: true })
        {
            var inventory = GetOrCreatePlayerInventory(playerId);
            foreach (var cost in BuildCosts.Of(victim.Definition.Id)) inventory.Add(cost.Type, cost.Count);
        }
    }

    /// <summary>Everything a building is holding: its slots, its recipe inputs, what is on a belt,
    /// and what a splitter is mid-way through moving.</summary>
    private static void CollectContents(Entity entity, List<ItemStack> held)
    {
        // Ignores the empty item type and non-positive counts, so empty slots add no entries.
        void add(ItemType type, int count)
        {
            if (type != ItemType.None && count > 0) held.Add(new ItemStack(type, count));
        }

        switch (entity)
        {
            case CrateEntity crate:
                for (var slot = 0; slot < crate.Contents.SlotCount; slot++)
                    add(crate.Contents.TypeAt(slot), crate.Contents.CountAt(slot));
                break;
            case CrafterEntity crafter:
                // Item types from 1 upward are walked, covering every type except None.
                for (var type = 1; type < ItemTypes.Count; type++)
                    add((ItemType)type, crafter.InputCount((ItemType)type) + crafter.OutputCount((ItemType)type));
                // A crafter in the middle of a job also gives back that job's recipe inputs.
                if (crafter.IsWorking && crafter.Recipe != null)
                    foreach (var cost in crafter.Recipe.Inputs) add(cost.Type, cost.Count);
                break;
            case StokerBoilerEntity boiler:
                add(boiler.FuelType, boiler.Fuel);
                break;
            case AnalysisRigEntity rig:
                for (var type = 1; type < ItemTypes.Count; type++)
                    add((ItemType)type, rig.CountOf((ItemType)type));
                break;
            case DrillEntity drill:
                add(drill.Resource, drill.Stored);
                break;
            case ConveyorEntity conveyor:
                // Each item on a belt counts as one unit.
                foreach (var item in conveyor.Items) add(item.Type, 1);
                break;
            case SplitterEntity splitter:
                if (splitter.Holding is { } carried) add(carried, 1);
                break;
        }
    }

    /// <summary>What a demolished building held goes into a crate nearby, or into the player's
    /// inventory when no crate can be placed.</summary>
    private void SpillIntoCrate(int playerId, GridPos at, List<ItemStack> held)
    {
        // Each stack is poured into spill crates until it is all stored. When no crate can be
        // found, the rest goes to the player's inventory as far as it accepts it, and stops there
        // for player ids of 0 or less.
        if (held.Count == 0) return;
        foreach (var stack in held)
        {
            var left = stack.Count;
            while (left > 0)
            {
                var crate = SpillCrate(playerId, at, stack.Type);
                if (crate == null)
                {
                    left -= playerId > 0 ? GetOrCreatePlayerInventory(playerId).Add(stack.Type, left) : left;
                    break;
                }
                // A crate that stores nothing ends its reuse, so the next pass asks SpillCrate for
                // a new one.
                var stored = crate.Contents.Add(stack.Type, left);
                left -= stored;
                if (stored == 0) _spillCrateId = 0; // Crate refused it; build another.
            }
        }
        // The spill is stamped with player and tick, so the next demolition inside the window can
        // reuse the crate.
        _spillPlayer = playerId;
        _spillTick = Tick;
    }

    /// <summary>A crate near the building, kept for a moment so the rest of the pile lands with it.</summary>
    private CrateEntity SpillCrate(int playerId, GridPos at, ItemType type)
    {
        // The last spill crate is reused only for the same player, inside the window, while it
        // still exists as a crate and has room for this item type.
        if (_spillCrateId != 0 && _spillPlayer == playerId && Tick - _spillTick <= SpillWindowTicks &&
            FindEntity(_spillCrateId) is CrateEntity last && HasRoom(last.Contents, type)) return last;
        // The crate kind with the lowest definition id.
        BuildingDefinition crateWanted = null;
        // Definitions are walked in ascending id order, so every host picks the same crate type.
        foreach (var candidate in _definitions.Values.OrderBy(d => d.Id))
            if (candidate.Kind == BuildingKind.Crate) { crateWanted = candidate; break; }
        if (crateWanted == null) return null;
        // Outward rings around the building, at most three cells out; if everything there is held,
        // null lets the caller keep the items in the backpack.
        for (var ring = 0; ring <= 3; ring++)
            for (var dz = -ring; dz <= ring; dz++)
                for (var dx = -ring; dx <= ring; dx++)
                {
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring) continue;
                    var cell = new GridPos(at.X + dx, at.Z + dz);
                    // The next id is read before the attempt, because a successful TryPlace gives
                    // the new crate exactly this id.
                    var id = _nextEntityId;
                    if (!TryPlace(crateWanted.Id, cell, Direction.North, playerId, 0, free: true)) continue;
                    if (FindEntity(id) is CrateEntity crate)
                    {
                        // PlacedFree stops Demolish from refunding a crate nobody paid for.
                        crate.PlacedFree = true;
                        _spillCrateId = crate.Id;
                        _spillPlayer = playerId;
                        _spillTick = Tick;
                        return crate;
                    }
                }
        return null;
    }

    /// <summary>
    /// True when some slot is empty or holds a partial stack of the same type below
    /// Inventory.StackSize.
    /// </summary>
    private static bool HasRoom(Inventory inventory, ItemType type)
    {
        for (var slot = 0; slot < inventory.SlotCount; slot++)
            if (inventory.CountAt(slot) == 0 || (inventory.TypeAt(slot) == type && inventory.CountAt(slot) < Inventory.StackSize))
                return true;
        return false;
    }

    /// <summary>Breaking a vein by hand drops it like a drill with no pad: its resource, one unit.</summary>
    internal void HandMine(int playerId, GridPos cell)
    {
        // Gives one unit of the deposit's resource. Fluid and vent deposits give nothing, and so
        // do non-positive player ids.
        var depot = Map.DepotAt(cell);
        if (playerId <= 0 || depot == null || depot.Resource is ItemType.CrudeHydrocarbons or ItemType.GeothermalVent) return;
        GetOrCreatePlayerInventory(playerId).Add(depot.Resource, 1);
    }

    /// <summary>A cable costs two copper wire when building costs apply.</summary>
    internal void ConnectCable(int playerId, Entity a, int pointA, Entity b, int pointB)
    {
        // The connection is validated before any charge, so a refused cable costs nothing. A
        // paying player without enough copper wire gets no cable.
        if (Power.ConnectProblem(a, pointA, b, pointB) != null) return;
        if (Pays(playerId))
        {
            var inventory = PlayerInventory(playerId);
            if (inventory == null || inventory.CountOf(ItemType.CopperWire) < BuildCosts.CableCopperWire) return;
            inventory.Remove(ItemType.CopperWire, BuildCosts.CableCopperWire);
        }
        Power.Connect(a, pointA, b, pointB);
    }

    internal void DisconnectCable(int playerId, Entity entity, int point)
    {
        // Unknown entities and unused points do nothing, and only then is wire refunded to a
        // paying player with a positive id.
        if (entity == null || !Power.IsPointUsed(entity, point)) return;
        Power.Disconnect(entity, point);
        if (Pays(playerId) && playerId > 0)
            GetOrCreatePlayerInventory(playerId).Add(ItemType.CopperWire, BuildCosts.CableCopperWire);
    }

    /// <summary>
    /// Contracts handles the offer number itself.
    /// </summary>
    internal void ChooseContract(int offer) => Contracts.Choose(offer);

    /// <summary>
    /// The first Freight Array in the list, or null when none is built. Placement allows only one.
    /// </summary>
    public FreightArrayEntity FreightArray =>
        (FreightArrayEntity)_entities.Find(e => e is FreightArrayEntity);

    /// <summary>
    /// Ticks in one day-night cycle.
    /// </summary>
    public const int DayTicks = 86400;
    /// <summary>
    /// Offset that moves the clock at tick 0 away from midnight.
    /// </summary>
    private const int StartOfDay = 28800;

    /// <summary>Where the sun stands: 0 at midnight, 500 at noon.</summary>
    public int TimeOfDayPermille => (int)((Tick + StartOfDay) % DayTicks * 1000 / DayTicks);

    /// <summary>Daylight in permille: 1000 at noon, 0 from dusk until dawn.</summary>
    public int DaylightPermille
    {
        get
        {
            // fromNoon runs from 0 at noon to 1000 at midnight. Example: 333 gives 334, then (700
            // - 334) * 2 = 732. Daylight is clamped to 1000 near noon and is 0 whenever fromNoon
            // reaches 700.
            var fromNoon = Math.Abs(TimeOfDayPermille - 500) * 2;
            return Math.Max(0, Math.Min(1000, (700 - fromNoon) * 2));
        }
    }

    /// <summary>
    /// Ids of hidden deposits a scan has revealed. Saved, and never emptied.
    /// </summary>
    private readonly SortedSet<int> _revealedDepots = new();

    /// <summary>A sensitive deposit stays unknown until a Scanner reveals it; ordinary ones show at once.</summary>
    public bool IsRevealed(Depot depot) => !depot.IsHidden || _revealedDepots.Contains(depot.Id);

    /// <summary>
    /// Scans cover a circle of this radius in cells, edge included.
    /// </summary>
    public const int ScanRadius = 60;

    /// <summary>
    /// Reveals hidden deposits with a cell inside the circle and the map. A deposit is counted once
    /// however many cells it spans, and only if it was still hidden. Returns that count.
    /// </summary>
    internal int Scan(GridPos centre)
    {
        var found = 0;
        for (var dx = -ScanRadius; dx <= ScanRadius; dx++)
        for (var dz = -ScanRadius; dz <= ScanRadius; dz++)
        {
            var cell = new GridPos(centre.X + dx, centre.Z + dz);
            if (dx * dx + dz * dz > ScanRadius * ScanRadius || !Map.IsInside(cell)) continue;
            if (Map.DepotAt(cell) is { IsHidden: true } depot && _revealedDepots.Add(depot.Id)) found++;
        }
        // ScanVersion changes only when a scan found something new. LastScan is updated on every
        // scan.
        if (found > 0) ScanVersion++;
        LastScan = (centre, found, Tick);
        return found;
    }

    /// <summary>Where the last scan was made, what it found and when.</summary>
    public (GridPos Centre, int Found, long Tick) LastScan { get; private set; } = (default, 0, -1);
    public int ScanVersion { get; private set; }

    // ----- Buildings that act on a signal ----------------------------------------------

    private readonly List<(long From, long To)> _signalCables = new();

    /// <summary>
    /// Measured as squared distance between origins. Example: 12 and 16 cells apart gives 400,
    /// exactly 20 squared, which is allowed.
    /// </summary>
    public const int SignalReach = 20;

    /// <summary>Signal cables only ever reach something that switches or reports.</summary>
    public IReadOnlyList<(long From, long To)> SignalCables => _signalCables;
    /// <summary>
    /// Rises whenever a cable is added or removed, including removals when a building goes.
    /// </summary>
    public int SignalVersion { get; private set; }

    /// <summary>Why these two may not be joined, or null when they may.</summary>
    public static string SignalProblem(Entity from, Entity to)
    {
        // A signal starts at any sensor or gate and ends at a gate or a switchable machine.
        // Distance is checked last.
        if (from == null || to == null || ReferenceEquals(from, to)) return "Choose two different buildings.";
        if (from is not LogicEntity) return "A signal cable starts at a sensor or a Logic Gate.";
        if (to is not LogicEntity { IsGate: true } && !IsSwitchable(to))
            return "A signal cable ends at a Logic Gate, a machine, a Drill, a Splitter or a Merger.";
        var dx = to.Origin.X - from.Origin.X;
        var dz = to.Origin.Z - from.Origin.Z;
        // The limit is computed as a long.
        return dx * dx + dz * dz <= (long)SignalReach * SignalReach
            ? null
            : $"Too far: a signal cable is at most {SignalReach} cells.";
    }

    /// <summary>Everything a signal can switch off.</summary>
    public static bool IsSwitchable(Entity entity) =>
        entity is CrafterEntity or DrillEntity or SplitterEntity or MergerEntity;

    /// <summary>
    /// Toggles one cable: an existing cable in either direction is removed, otherwise one is added
    /// from from to to. Invalid pairs do nothing.
    /// </summary>
    internal void ToggleSignalCable(Entity from, Entity to)
    {
        if (SignalProblem(from, to) != null) return;
        if (_signalCables.Remove((from.Id, to.Id)) || _signalCables.Remove((to.Id, from.Id)))
        {
            SignalVersion++;
            return;
        }
        _signalCables.Add((from.Id, to.Id));
        SignalVersion++;
    }

    internal void SetSorterFilter(GridPos cell, int output, int filter)
    {
        // Only ground-level sorters. Outputs 0 to 2 take a filter from SplitterEntity.Overflow up
        // to the last item type.
        if (EntityAt(cell) is SplitterEntity { IsSorter: true } sorter && output >= 0 && output < 3 &&
            filter >= SplitterEntity.Overflow && filter < ItemTypes.Count)
            sorter.SetFilter(output, filter);
    }

    internal void SetGate(GridPos cell, LogicMode mode, int threshold)
    {
        // Only gates take a mode and threshold. Sensors at the cell are left alone.
        if (EntityAt(cell) is LogicEntity { IsGate: true } gate)
        {
            gate.Mode = mode;
            gate.Threshold = threshold;
        }
    }

    private void RemoveSignalCablesOf(Entity entity)
    {
        // Removes every cable touching the entity, in either direction.
        if (_signalCables.RemoveAll(c => c.From == entity.Id || c.To == entity.Id) > 0) SignalVersion++;
    }

    /// <summary>Reads every sensor and gate, then decides which switchable machines run this tick.
    /// No signal cable at all leaves everything enabled.</summary>
    private void EvaluateLogic()
    {
        // Every entity starts the tick enabled, which is all that happens while no signal cable
        // exists.
        foreach (var entity in _entities) entity.LogicEnabled = true;
        if (_signalCables.Count == 0) return;

        // Sensors and gates are evaluated in entity list order, so a gate fed by one further down
        // the list reads that one's value from the previous tick.
        foreach (var entity in _entities)
        {
            if (entity is not LogicEntity sensor) continue;
            if (sensor.Definition.Kind == BuildingKind.BeltSensor)
                sensor.Value = EntityAt(sensor.Watched) is ConveyorEntity conveyor ? conveyor.Items.Count : 0;
            else if (sensor.Definition.Kind == BuildingKind.StorageSensor)
                sensor.Value = HeldBy(TrainAt(sensor.Watched) ?? EntityAt(sensor.Watched));
            else
            {
                // A gate sums its inputs, counts how many are positive and keeps the first input's
                // value for Not. Inputs that are not sensors or gates are skipped.
                var inputs = 0; var asserted = 0; var any = 0; var onlyValue = 0;
                foreach (var (from, to) in _signalCables)
                {
                    if (to != sensor.Id) continue;
                    if (FindEntity(from) is not LogicEntity upstream) continue;
                    onlyValue = inputs == 0 ? upstream.Value : onlyValue;
                    inputs++;
                    asserted += upstream.Value;
                    any += upstream.Value > 0 ? 1 : 0;
                }
                // Example with threshold 5 and inputs 3 and 4: the sum is 7, so Greater is on and
                // Less is off. Modes not listed are on only when the sum equals the threshold.
                var on = sensor.Mode switch
                {
                    LogicMode.And => inputs > 0 && any == inputs,
                    LogicMode.Or => any > 0,
                    LogicMode.Not => onlyValue <= 0,
                    LogicMode.Greater => asserted > sensor.Threshold,
                    LogicMode.Less => asserted < sensor.Threshold,
                    _ => asserted == sensor.Threshold
                };
                sensor.Value = on ? 1 : 0;
            }
        }

        // Every line to a switchable machine is turned off first, then lit wire by wire: a second
        // cable into the same machine must be able to light it again, not lose to a first one that
        // happened to be cut.
        foreach (var (_, to) in _signalCables)
            if (FindEntity(to) is { } target && IsSwitchable(target)) target.LogicEnabled = false;
        // Each cable whose sensor or gate is positive re-enables its switchable target.
        foreach (var (from, to) in _signalCables)
        {
            if (FindEntity(from) is not LogicEntity transmitter || transmitter.Value <= 0) continue;
            if (FindEntity(to) is { } consumer && IsSwitchable(consumer)) consumer.LogicEnabled = true;
        }
    }

    /// <summary>How much a storage sensor counts: everything the building was built to hold.</summary>
    private static int HeldBy(Entity entity) => entity switch
    {
        CrateEntity crate => crate.TotalCount,
        CrafterEntity crafter => crafter.TotalHeld,
        DrillEntity drill => drill.Stored,
        AnalysisRigEntity rig => rig.Buffered,
        TrainEntity train => train.Cargo.Total,
        _ => 0
    };

    /// <summary>
    /// Linear search of the entity list. Null when no entity has this id.
    /// </summary>
    public Entity FindEntity(long id) => _entities.Find(e => e.Id == id);
    /// <summary>The locomotive occupying a lattice cell.</summary>
    public TrainEntity TrainAt(GridPos cell, TrainEntity except = null)
    {
        foreach (var entity in _entities)
            if (entity is TrainEntity train && !ReferenceEquals(train, except) && train.Occupies(cell))
                return train;
        return null;
    }

    /// <summary>
    /// Keeps only ids of train-station crates, in the given order, and at most 16 of them. Other
    /// ids are skipped, and an unknown train id does nothing.
    /// </summary>
    internal void SetTrainSchedule(long trainId, IReadOnlyList<long> stationIds)
    {
        if (FindEntity(trainId) is not TrainEntity train) return;
        var stations = new List<long>();
        foreach (var id in stationIds)
            if (FindEntity(id) is CrateEntity { IsTrainStation: true } && stations.Count < 16)
                stations.Add(id);
        train.SetSchedule(stations);
    }

    /// <summary>
    /// Returns what the inventory accepted, which may be less than count.
    /// </summary>
    internal int GiveItems(int playerId, ItemType type, int count) =>
        GetOrCreatePlayerInventory(playerId).Add(type, count);

    internal bool TryRemoveAt(GridPos cell, int level = 0)
    {
        // Removes the building at this exact level. Foundations are found here too when nothing
        // else occupies that cell and level.
        if (!TryGetBuilding(cell, level, out var entity)) return false;
        _entities.Remove(entity);
        ForEachCell(entity, (c, l) => TableOf(entity).Remove((c, l)));
        if (entity is DrillEntity drill) _drillByDepot.Remove(drill.Depot.Id);
        // Conveyors skip the cable clean-up and the power rebuild, as they do on placement.
        if (entity is not ConveyorEntity)
        {
            Power.RemoveCablesOf(entity);
            RemoveSignalCablesOf(entity);
            Power.MarkDirty();
        }

        EntityRemoved?.Invoke(entity);
        // Neighbouring belts are reshaped, since a feeder into them may just have gone.
        RefreshConveyorShapesAround(entity);
        return true;
    }

    internal bool TryEmit(ItemType type, GridPos cell, Direction moveDirection, int level = 0)
    {
        // The new item starts at progress 0 and is stamped with this tick.
        if (!TryDeliver(new BeltItem(_nextItemId, type, 0, Tick), cell, moveDirection, level)) return false;
        _nextItemId++;
        return true;
    }

    internal bool TryDeliver(BeltItem item, GridPos cell, Direction moveDirection, int level = 0)
    {
        var target = EntityAt(cell, level);
        // Only a conveyor may be fed at a level other than its own.
        if (target != null && target is not ConveyorEntity && target.Level != level) return false;
        switch (target)
        {
            case ConveyorEntity conveyor:
                // A conveyor that cannot be entered from this direction and level refuses. Entry
                // progress 0 keeps the item's own progress, so an item carried over from a belt
                // end is not reset.
                if (conveyor.EntryProgressFrom(moveDirection, level) is not { } start) return false;
                if (start == 0) start = item.Progress;
                return conveyor.TryInsert(item.MovedTo(start, Tick));
            case CrateEntity crate when crate.UsesBelts && crate.AcceptsAt(cell, moveDirection):
                return crate.TryStore(item.Type);
            case CrafterEntity crafter when moveDirection == crafter.Facing && cell == crafter.InputCell:
                return crafter.TryInsertInput(item.Type);
            case SplitterEntity splitter:
                return splitter.TryAccept(item.MovedTo(0, Tick), moveDirection);
            case MergerEntity merger:
                return merger.TryAccept(item.MovedTo(0, Tick), moveDirection);
            case AnalysisRigEntity rig when rig.AcceptsAt(cell, moveDirection):
                return rig.TryInsert(item.Type);
            case DropshipPadEntity pad when pad.AcceptsAt(cell, moveDirection):
                return pad.TryDeliver(this, item.Type);
            // Other buildings and other directions fall through to the default case and refuse the
            // item.
            case FreightArrayEntity array when array.AcceptsAt(cell, moveDirection) && array.TryDeliver(item.Type):
                // Counted only once the array has taken it.
                Stats.Consume(item.Type, 1);
                return true;
            case StokerBoilerEntity boiler when moveDirection == boiler.PortDirection(boiler.InputPort) &&
                                                cell == boiler.PortInsideCell(boiler.InputPort):
                return boiler.TryInsertFuel(item.Type);
            default:
                return false;
        }
    }

    /// <summary>Where a unit that just cleared cell lands; null while the next belt is occupied.</summary>
    internal long? RoomPastEnd(GridPos cell, Direction moveDirection, int level)
    {
        // Gives a landing point only for a non-empty conveyor entered at its start from this
        // direction. The landing point is ItemSpacing behind the last item on that belt.
        if (EntityAt(cell, level) is not ConveyorEntity conveyor ||
            conveyor.EntryProgressFrom(moveDirection, level) is not 0 || conveyor.Items.Count == 0) return null;
        return conveyor.Items[conveyor.Items.Count - 1].Progress - ConveyorEntity.ItemSpacing;
    }

    /// <summary>
    /// Maps each building kind to its entity class, with crafters as the fallback. Drills,
    /// geothermal plants and wellheads are given the deposit under them at creation.
    /// </summary>
    private Entity Create(long id, BuildingDefinition definition, GridPos origin, Direction facing) =>
        definition.Kind switch
        {
            BuildingKind.Conveyor => new ConveyorEntity(id, definition, origin, facing),
            BuildingKind.Crate or BuildingKind.Container => new CrateEntity(id, definition, origin, facing),
            BuildingKind.Pipe => new PipeEntity(id, definition, origin, facing),
            BuildingKind.Drill => new DrillEntity(id, definition, origin, facing, DepotUnder(definition, origin)),
            BuildingKind.Splitter or BuildingKind.Sorter => new SplitterEntity(id, definition, origin, facing),
            BuildingKind.Merger => new MergerEntity(id, definition, origin, facing),
            BuildingKind.PowerPole => new PowerPoleEntity(id, definition, origin, facing),
            BuildingKind.StokerBoiler => new StokerBoilerEntity(id, definition, origin, facing),
            BuildingKind.WellPump => new WellPumpEntity(id, definition, origin, facing),
            BuildingKind.Foundation => new FoundationEntity(id, definition, origin, facing),
            // The Recycler shares the Analysis Rig's entity.
            BuildingKind.AnalysisRig or BuildingKind.Recycler =>
                new AnalysisRigEntity(id, definition, origin, facing),
            BuildingKind.Rail or BuildingKind.RailSignal =>
                new RailEntity(id, definition, origin, facing),
            BuildingKind.LoadingStation or BuildingKind.UnloadingStation =>
                new CrateEntity(id, definition, origin, facing),
            BuildingKind.Locomotive => new TrainEntity(id, definition, origin, facing),
            BuildingKind.HydroTurbine =>
                new HydroTurbineEntity(id, definition, origin, facing, Map),
            BuildingKind.DropshipPad => new DropshipPadEntity(id, definition, origin, facing),
            BuildingKind.SteamPlant or BuildingKind.FusionCore =>
                new StokerBoilerEntity(id, definition, origin, facing),
            BuildingKind.SolarArray => new RenewableEntity(id, definition, origin, facing, null),
            BuildingKind.GeothermalPlant => new RenewableEntity(id, definition, origin, facing, DepotUnder(definition, origin)),
            BuildingKind.Battery => new BatteryEntity(id, definition, origin, facing),
            BuildingKind.BeltSensor or BuildingKind.StorageSensor or BuildingKind.LogicGate =>
                new LogicEntity(id, definition, origin, facing),
            BuildingKind.FreightArray => new FreightArrayEntity(id, definition, origin, facing),
            BuildingKind.Wellhead => new WellheadEntity(id, definition, origin, facing,
                DepotUnder(definition, origin)),
            _ => new CrafterEntity(id, definition, origin, facing)
        };

    private static void ForEachCell(Entity entity, Action<GridPos, int> action)
    {
        // Conveyors and pipes may span several levels, up to their TopLevel; everything else
        // covers just its own level.
        var top = entity is ConveyorEntity conveyor ? conveyor.TopLevel
            : entity is PipeEntity pipe ? pipe.TopLevel : entity.Level;
        for (var level = entity.Level; level <= top; level++)
            for (var dx = 0; dx < entity.Size; dx++)
                for (var dz = 0; dz < entity.Size; dz++)
                    action(new GridPos(entity.Origin.X + dx, entity.Origin.Z + dz), level);
    }

    private void RefreshConveyorShapesAround(Entity changed)
    {
        // Covers the footprint plus a one-cell border on every side, at each level the changed
        // building spans.
        var top = changed is ConveyorEntity changedConveyor ? changedConveyor.TopLevel : changed.Level;
        for (var level = changed.Level; level <= top; level++)
        for (var dx = -1; dx <= changed.Size; dx++)
        for (var dz = -1; dz <= changed.Size; dz++)
        {
            if (EntityAt(new GridPos(changed.Origin.X + dx, changed.Origin.Z + dz), level) is not ConveyorEntity conveyor)
                continue;

            // Only conveyors whose shape actually changes raise the event.
            var shape = ComputeShape(conveyor);
            if (shape == conveyor.Shape) continue;
            conveyor.Shape = shape;
            ConveyorShapeChanged?.Invoke(conveyor);
        }
    }

    private ConveyorShape ComputeShape(ConveyorEntity conveyor)
    {
        // Ramps are always straight.
        if (conveyor.Definition.IsRamp) return ConveyorShape.Straight;
        var facing = conveyor.Facing;
        var origin = conveyor.Origin;
        var level = conveyor.Level;
        // A feeder directly behind wins, so the belt stays straight whatever its sides do.
        if (FeedsInto(origin.Step(facing.Opposite()), facing, level)) return ConveyorShape.Straight;

        var fromLeft = FeedsInto(origin.Step(facing.RotatedCounterClockwise()), facing.RotatedClockwise(), level);
        var fromRight = FeedsInto(origin.Step(facing.RotatedClockwise()), facing.RotatedCounterClockwise(), level);
        // A curve needs a feeder from exactly one side. Feeders on both sides, or none, leave it
        // straight.
        if (fromLeft && !fromRight) return ConveyorShape.CurveFromLeft;
        if (fromRight && !fromLeft) return ConveyorShape.CurveFromRight;
        return ConveyorShape.Straight;
    }

    private bool FeedsInto(GridPos neighbour, Direction requiredFacing, int level)
    {
        var feeder = FeederAt(neighbour, level);
        // True when the entity at the neighbouring cell outputs into the cell one step along
        // requiredFacing, moving that way.
        return OutputsInto(feeder, neighbour.Step(requiredFacing), requiredFacing, level);
    }
    /// <summary>
    /// The building at that cell and level.
    /// </summary>
    private Entity FeederAt(GridPos cell, int level) => EntityAt(cell, level);

    public bool AcceptsFrom(GridPos cell, Direction moveDirection, int level = 0)
    {
        // Tells whether a belt item moving in this direction may enter this cell and level.
        var entity = EntityAt(cell, level);
        switch (entity)
        {
            case ConveyorEntity conveyor: return conveyor.EntryProgressFrom(moveDirection, level) is not null;
            case null: return false;
            // Non-conveyors accept only at their own level.
            case not null when entity.Level != level: return false;
            case CrateEntity crate: return crate.UsesBelts && crate.AcceptsAt(cell, moveDirection);
            case CrafterEntity crafter: return moveDirection == crafter.Facing && cell == crafter.InputCell;
            case SplitterEntity splitter: return moveDirection == splitter.Facing;
            // A merger takes items from any direction except one moving against its facing.
            case MergerEntity merger: return moveDirection != merger.Facing.Opposite();
            default:
                // Anything else receives belt items through an input port, at its inside cell.
                foreach (var port in entity.Definition.Ports)
                    if (port.Flow == PortFlow.Input && entity.PortInsideCell(port) == cell &&
                        entity.PortDirection(port) == moveDirection) return true;
                return false;
        }
    }

    /// <summary>Every direction from which a belt item may arrive at this cell this tick.</summary>
    public void FeedsInto(GridPos cell, List<Direction> moveDirections, int level = 0)
    {
        // The list is cleared first, so callers can reuse one list across calls.
        moveDirections.Clear();
        // The four directions are taken as enum values 0 to 3. For each, the cell behind is
        // checked for a feeder pointing into this cell.
        for (var i = 0; i < 4; i++)
        {
            var direction = (Direction)i;
            var feederCell = cell.Step(direction.Opposite());
            var feeder = FeederAt(feederCell, level);
            if (OutputsInto(feeder, cell, direction, level) && !moveDirections.Contains(direction))
                moveDirections.Add(direction);
        }
    }

    /// <summary>
    /// Tells whether the entity would push an item into cell, moving in moveDirection, at this
    /// level.
    /// </summary>
    private bool OutputsInto(Entity entity, GridPos cell, Direction moveDirection, int level)
    {
        switch (entity)
        {
            case ConveyorEntity conveyor:
                // A ramp hands off at its exit level.
                return conveyor.ExitLevel == level && conveyor.Facing == moveDirection && conveyor.Origin.Step(moveDirection) == cell;
            case null:
            case not null when level != entity.Level:
                return false;
            // A crate that does not use belts never outputs onto one.
            case CrateEntity crate when !crate.UsesBelts:
                return false;
            case SplitterEntity splitter:
                // A splitter may output in any direction except straight back.
                return moveDirection != splitter.Facing.Opposite() && splitter.Origin.Step(moveDirection) == cell;
            case MergerEntity merger:
                return merger.Facing == moveDirection && merger.Origin.Step(moveDirection) == cell;
            default:
                // Any other building outputs only through an output port whose cell and direction
                // match.
                foreach (var port in entity.Definition.Ports)
                    if (port.Flow == PortFlow.Output && entity.PortCell(port) == cell &&
                        entity.PortDirection(port) == moveDirection)
                        return true;
                return false;
        }
    }
}
