using System;
using System.Collections.Generic;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Buildings
{
    /// <summary>
    /// Material prices, deliberately in its own file rather than in
    /// BuildingDefinitions where other numbers live.
    ///
    /// Placement cost is a design axis, not a stat that happens to exist — it is how
    /// the player funds the next chain. (10.2)
    /// </summary>
    public static class BuildCosts
    {
        // Cable is fine copper wire, not sheet stock, so its end is a small copper
        // draw. Paired with the copper-wire ceiling on the lines that make it, laying
        // the mid-game grid draws on the copper chain while the belts pull toward iron,
        // so "I can't build yet" is a supply problem players recognise instead of a
        // missing shortcut.
        public const int CableCopperWire = 2;

        /// <summary>
        /// Maps a building definition id to its material cost. The ids must match those in
        /// BuildingDefinitions.
        /// </summary>
        public static IReadOnlyList<ItemStack> Of(int definitionId)
        {
            switch (definitionId)
            {
                case 0:  return Cost(ItemType.CastIron, 1);                    // conveyor
                case 1:  return Cost(ItemType.CastIron, 5);                    // crate
                case 2:  return Cost(ItemType.Ferrite, 20, ItemType.BasaltStone, 10); // drill
                // Mostly raw ore now that bore sites are mostly raw ore: there is no
                // refined copper in a mine to melt.
                case 3:  return Cost(ItemType.BasaltStone, 30);                // kiln
                case 4:  return Cost(ItemType.CastIron, 20, ItemType.RefinedCopper, 5); // shaper
                case 5:  return Cost(ItemType.RolledSteelPlate, 15, ItemType.CopperWire, 10); // assembler
                // Splitter (id 6) and merger (id 7) share one price.
                case 6:  return Cost(ItemType.CastIron, 4, ItemType.IronRod, 2);
                case 7:  return Cost(ItemType.CastIron, 4, ItemType.IronRod, 2);
                case 37: return Cost(ItemType.CastIron, 4, ItemType.IronRod, 2, ItemType.CopperWire, 2); // sorter
                case 8:  return Cost(ItemType.CastIron, 4, ItemType.RefinedCopper, 2); // pylon
                case 9:  return Cost(ItemType.IronRod, 10, ItemType.CopperWire, 6);    // relay tower
                case 10: return Cost(ItemType.CastIron, 20, ItemType.BasaltStone, 20); // stoker boiler
                case 11: return Cost(ItemType.CastIron, 10);                           // well pump (4.4)
                // Ramp Up (12) and Ramp Down (13) cost the same.
                case 12:
                case 13: return Cost(ItemType.CastIron, 3);                            // climbing ramp
                case 14: return Cost(ItemType.CastIron, 30);                           // container node
                case 15: return Cost(ItemType.IronRod, 1);                             // pipe
                case 16: return Cost(ItemType.IronRod, 3);                             // pipe riser
                case 17: return Cost(ItemType.IndustrialConcrete, 4);                  // foundation
                case 38: return Cost(ItemType.CastIron, 15, ItemType.IronRod, 5);      // recycler
                case 18: return Cost(ItemType.CastIron, 20, ItemType.RefinedCopper, 10); // prototype analysis rig
                case 19: return Cost(ItemType.RolledSteelPlate, 20, ItemType.StructuralGirder, 5); // wellhead (5.5)
                case 20: return Cost(ItemType.StructuralGirder, 10, ItemType.MicroLogicBoard, 5); // cracker (5.6)
                case 23: return Cost(ItemType.CastIron, 30, ItemType.RolledSteelPlate, 10); // loading station
                case 24: return Cost(ItemType.CastIron, 30, ItemType.RolledSteelPlate, 10); // unloading station
                case 25: return Cost(ItemType.RolledSteelPlate, 30, ItemType.StructuralGirder, 10); // locomotive
                case 26: return Cost(ItemType.RolledSteelPlate, 20, ItemType.IndustrialConcrete, 20); // run-of-river turbine
                case 27: return Cost(ItemType.CastIron, 40, ItemType.IronRod, 20); // cargo dropship pad
                case 28: return Cost(ItemType.StructuralGirder, 100, ItemType.MicroLogicBoard, 50); // orbital freight array
                case 29: return Cost(ItemType.RolledSteelPlate, 40, ItemType.StructuralGirder, 20); // steam plant
                case 30: return Cost(ItemType.FusedGlass, 20, ItemType.Duralumin, 10);             // solar array
                case 31: return Cost(ItemType.BatteryCell, 10, ItemType.CastIron, 10);             // lithium battery
                case 32: return Cost(ItemType.RolledSteelPlate, 50, ItemType.IndustrialConcrete, 30); // geothermal plant
                case 33: return Cost(ItemType.SuperconductingCore, 50, ItemType.StructuralGirder, 100); // fusion core

                case 21: return Cost(ItemType.IronRod, 2, ItemType.IndustrialConcrete, 1); // rail — a simple laid surface, dirt-cheap so the network is the expense
                case 22: return Cost(ItemType.IronRod, 4, ItemType.CopperWire, 2);         // rail signal
                // Belt sensor (34) and storage sensor (35) share one price.
                case 34:
                case 35: return Cost(ItemType.CastIron, 4, ItemType.CopperWire, 4);        // sensors
                case 36: return Cost(ItemType.CopperWire, 6, ItemType.IronRod, 2);         // logic gate

                // An unknown id costs nothing. Callers get an empty list, never null, so a missing
                // case here quietly makes that building free.
                default: return Array.Empty<ItemStack>();
            }
        }

        /// <summary>
        /// Each call returns a new array, so callers may keep or change the result without
        /// affecting anyone else.
        /// </summary>
        static ItemStack[] Cost(ItemType type, int count) => new[] { new ItemStack(type, count) };

        static ItemStack[] Cost(ItemType a, int countA, ItemType b, int countB, ItemType c, int countC) =>
            new[] { new ItemStack(a, countA), new ItemStack(b, countB), new ItemStack(c, countC) };

        static ItemStack[] Cost(ItemType a, int countA, ItemType b, int countB) => new[] { new ItemStack(a, countA), new ItemStack(b, countB) };
    }
}
