/*
 * Runs a machine that keeps per-type input and output counts, takes a whole recipe's ingredients
 * at once, counts the run's work down each tick and pushes finished items out one at a time.
 * Insert and TryInsertInput fill the input, and TryStart moves ingredients into a run when the
 * output has room. Update advances the run and emits, and Take drains either buffer. Work is kept
 * in thousandths of a tick: a recipe of N ticks starts at N*1000 and loses WorkRate per update.
 * GetStatus only reads this state to explain why the machine works, idles or stalls.
 */
using System;
using System.IO;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.Power;

namespace FenraTix.Simulation.Entities
{
    /// <summary>
    /// Buffers input items, runs one recipe at a time and buffers the output. Stalls (spec §8.6) on missing
    /// inputs, full output or a grid without enough power, and resumes in place; power and speed are folded
    /// into one integer factor the same way throughout the simulation (spec §2.5, §4.9).
    /// </summary>
    public sealed class CrafterEntity : Entity
    {
        /// <summary>
        /// The cap applies to each item type separately, not to the buffer's total: TryInsertInput
        /// refuses a type at 100 while other types still fit.
        /// </summary>
        public const int InputCapacity = 100;
        /// <summary>
        /// This cap is also per type: TryStart refuses a run whose output would push its type past
        /// 100.
        /// </summary>
        public const int OutputCapacity = 100;

        /// <summary>
        /// Both arrays are indexed by (int)ItemType, with one counter per type, and Save writes
        /// them interleaved by index.
        /// </summary>
        private readonly int[] _input = new int[ItemTypes.Count];
        private readonly int[] _output = new int[ItemTypes.Count];
        /// <summary>
        /// This is set from the moment TryStart takes the ingredients until Update credits the
        /// output; _workRemaining only has meaning while it is set.
        /// </summary>
        private bool _working;
        private long _workRemaining;

        internal CrafterEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing)
            : base(id, definition, origin, facing)
        {
            // The result of TryGetPort is not checked. The first listed recipe is preselected, and
            // a definition with none leaves Recipe null, which blocks both input and starting.
            definition.TryGetPort(PortFlow.Input, out var input);
            InputPort = input;
            definition.TryGetPort(PortFlow.Output, out var output);
            OutputPort = output;
            Recipe = definition.Recipes.Count > 0 ? definition.Recipes[0] : null;
        }

        public PortDefinition InputPort { get; }

        public PortDefinition OutputPort { get; }

        public Recipe Recipe { get; private set; }

        public bool IsWorking => _working;

        /// <summary>
        /// Rounds up to whole ticks: 2500 work units left reads as 3, and exactly 1000 reads as 1.
        /// </summary>
        public int TicksRemaining => (int)((_workRemaining + 999) / 1000);

        /// <summary>
        /// Draws power only during a run, so an idle crafter waiting for input or output room takes
        /// nothing from the grid.
        /// </summary>
        internal override int PowerDemandKw => _working ? Definition.PowerUseKw : 0;

        public int InputCount(ItemType type) => _input[(int)type];
        public int OutputCount(ItemType type) => _output[(int)type];

        /// <summary>
        /// Maps the input port's column, at row 0, through the footprint's rotation to a world
        /// cell.
        /// </summary>
        public GridPos InputCell => Footprint.LocalToWorld(Origin, Size, Facing, InputPort.Column, 0);

        /// <summary>Swapping recipes returns the ingredients of the unfinished run to the input buffer.</summary>
        internal void SetRecipe(Recipe recipe)
        {
            // Assigning the same recipe again keeps an unfinished run going instead of refunding
            // it.
            if (recipe == Recipe)
            {
                return;
            }

            if (_working)
            {
                // The ingredients TryStart removed are added back in full, so switching mid-run
                // loses no items; the Stats consumption already recorded for them stays.
                foreach (ItemStack ingredient in Recipe.Inputs)
                {
                    _input[(int)ingredient.Type] += ingredient.Count;
                }

                _working = false;
                _workRemaining = 0;
            }

            // Items of the old recipe stay in either buffer; TryInsertInput only stops new ones
            // that the new recipe does not use.
            Recipe = recipe;
        }

        public MachineStatus GetStatus(SimWorld world, out StatusReason reason)
        {
            // Both power branches are skipped in a world without power requirements or for a
            // building that draws 0 kW.
            bool powered = world.MachinesNeedPower && Definition.PowerUseKw > 0;
            // Hand cranking is reported before the no-power check, so an off-grid crafter that is
            // hand-cranked never shows NoPower.
            if (powered && !IsOnPowerGrid && PowerSystem.IsHandCranked(this, world))
            {
                reason = StatusReason.HandCranked;
                if (!_working)
                {
                    return MachineStatus.Idle;
                }

                return MachineStatus.Working;
            }

            // Being off the grid is always an error here. On the grid, zero satisfaction only
            // counts during a run, since an idle crafter demands no power.
            if (powered && (!IsOnPowerGrid || (_working && PowerSatisfaction == 0)))
            {
                reason = StatusReason.NoPower;
                return MachineStatus.Error;
            }

            if (NeedsCrude && CrudeSource == null)
            {
                reason = StatusReason.NoCrude;
                return MachineStatus.Error;
            }

            if (_working)
            {
                // A satisfaction below 1000 means the run gains less than one tick of work per
                // update.
                reason = powered && PowerSatisfaction < 1000 ? StatusReason.LowPower : StatusReason.None;
                return MachineStatus.Working;
            }

            // A belt only signals a wrong material when it points the same way as the machine and
            // its front item has reached Length, where it waits to enter.
            var intake = world.EntityAt(PortCell(InputPort), Level) as ConveyorEntity;
            if (intake != null && intake.Facing == Facing && intake.Items.Count > 0 && intake.Items[0].Progress >= ConveyorEntity.Length)
            {
                // Only an item sitting on the port edge matters; one still deep on the belt is not presented yet.
                ItemType presented = intake.Items[0].Type;
                if (Recipe == null || !Recipe.Uses(presented))
                {
                    reason = StatusReason.WrongMaterial;
                    return MachineStatus.Error;
                }
            }

            // When no belt item was judged, an idle crafter either lacks room for one more batch
            // or lacks ingredients. For example, 98 held plus 3 per run exceeds 100 and gives
            // OutputBlocked.
            reason = Recipe != null && _output[(int)Recipe.Output.Type] + Recipe.Output.Count > OutputCapacity
                ? StatusReason.OutputBlocked
                : StatusReason.WaitingForInput;
            return MachineStatus.Idle;
        }

        /// <summary>
        /// Removes up to max from the chosen buffer and returns how many were actually moved, which
        /// is 0 when that type is empty.
        /// </summary>
        internal int Take(ItemType type, int max, bool fromOutput)
        {
            int[] buffer = fromOutput ? _output : _input;
            int moved = Math.Min(max, buffer[(int)type]);
            buffer[(int)type] -= moved;
            return moved;
        }

        /// <summary>
        /// Adds one item at a time until the count is placed or TryInsertInput refuses. For
        /// example, 5 offered with 97 already held returns 3, and the caller keeps the other 2.
        /// </summary>
        internal int Insert(ItemType type, int count)
        {
            int inserted = 0;
            while (inserted < count && TryInsertInput(type))
            {
                inserted++;
            }

            return inserted;
        }

        /// <summary>True for a Cracker: it also needs a crude source.</summary>
        public bool NeedsCrude => Definition.Kind == BuildingKind.Cracker;

        /// <summary>The wellhead feeding it crude; null when it has none.</summary>
        public WellheadEntity CrudeSource { get; internal set; }

        /// <summary>Work done per tick: the power allowance, capped by what a cracker's feed can deliver.</summary>
        private int WorkRate
        {
            get
            {
                // A cracker advances no faster than its wellhead's satisfaction, and not at all
                // when no source is attached.
                if (!NeedsCrude)
                {
                    return PowerSatisfaction;
                }

                return Math.Min(PowerSatisfaction, CrudeSource?.PowerSatisfaction ?? 0);
            }
        }

        /// <summary>Everything it holds in either buffer, for the sidebar's live stock.</summary>
        public int TotalHeld
        {
            get
            {
                int total = 0;
                for (int index = 0; index < _input.Length; index++)
                {
                    total += _input[index] + _output[index];
                }

                return total;
            }
        }

        internal bool TryInsertInput(ItemType type)
        {
            // Refuses when there is no recipe, when the recipe does not use the type, or when that
            // type is already at InputCapacity.
            if (Recipe == null || !Recipe.Uses(type) || _input[(int)type] >= InputCapacity)
            {
                return false;
            }

            _input[(int)type]++;
            return true;
        }

        internal override void Update(SimWorld simulation)
        {
            // Starting before the work step lets a run begin and advance in the same update.
            if (!_working)
            {
                TryStart(simulation);
            }

            // A WorkRate of 0 leaves the work untouched, so a stalled run resumes where it
            // stopped. For example, a 4-tick recipe at satisfaction 500 starts at 4000 and
            // finishes on the eighth update.
            if (_working && (_workRemaining -= WorkRate) <= 0)
            {
                _output[(int)Recipe.Output.Type] += Recipe.Output.Count;
                simulation.Stats.Produce(Recipe.Output.Type, Recipe.Output.Count);
                _working = false;
                // Chaining into the next run avoids an idle update between batches; the new run's
                // first work is subtracted on the next update.
                TryStart(simulation);
            }

            // Scanning starts at index 1, so slot 0 is skipped. The lowest-numbered held type goes
            // first and holds back the higher ones while the port refuses it.
            for (int index = 1; index < _output.Length; index++)
            {
                if (_output[index] <= 0)
                {
                    continue;
                }

                if (simulation.TryEmit((ItemType)index, PortCell(OutputPort), Facing, Level))
                {
                    _output[index]--;
                }

                // Only try one type a tick: a single output port and a single belt cell take one item at a time.
                break;
            }
        }

        private void TryStart(SimWorld world)
        {
            // LogicEnabled only prevents new runs; Update still advances a run that has already
            // started.
            if (!LogicEnabled || (NeedsCrude && CrudeSource == null))
            {
                return;
            }

            if (Recipe == null || _output[(int)Recipe.Output.Type] + Recipe.Output.Count > OutputCapacity)
            {
                return;
            }

            // Every ingredient is checked before any is removed, so a short supply never loses a
            // partial set.
            foreach (ItemStack ingredient in Recipe.Inputs)
            {
                if (_input[(int)ingredient.Type] < ingredient.Count)
                {
                    return;
                }
            }

            foreach (ItemStack ingredient in Recipe.Inputs)
            {
                _input[(int)ingredient.Type] -= ingredient.Count;
                world.Stats.Consume(ingredient.Type, ingredient.Count);
            }

            _working = true;
            // Whole ticks become thousandths so that fractional power satisfaction can be
            // subtracted using integers.
            _workRemaining = Recipe.Ticks * 1000L;
        }

        internal override void Save(BinaryWriter writer)
        {
            // Recipe id 0 stands for no recipe, and Load maps 0 back to null.
            writer.Write(Recipe?.Id ?? 0);
            writer.Write(_working);
            writer.Write(_workRemaining);
            writer.Write(_input.Length);
            for (int index = 0; index < _input.Length; index++)
            {
                writer.Write(_input[index]);
                writer.Write(_output[index]);
            }
        }

        internal override void Load(BinaryReader reader, SimWorld world)
        {
            int recipeId = reader.ReadInt32();
            Recipe = recipeId == 0 ? null : world.RecipeById(recipeId);
            _working = reader.ReadBoolean();
            // A stream with save version below 3 holds the remaining work as an int of whole
            // ticks, which is scaled here to work units.
            _workRemaining = world.LoadingSaveVersion >= 3
                ? reader.ReadInt64()
                : reader.ReadInt32() * 1000L;
            // The stored type count may differ from the current one. Surplus entries are read and
            // dropped to keep the stream aligned, and missing ones keep their current value.
            int stored = reader.ReadInt32();
            for (int index = 0; index < stored; index++)
            {
                int input = reader.ReadInt32();
                int output = reader.ReadInt32();
                if (index < _input.Length)
                {
                    _input[index] = input;
                    _output[index] = output;
                }
            }
        }
    }
}
