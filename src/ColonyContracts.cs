/*
 * Generates contract offers from a seed and the number of completed contracts, lets one offer be
 * chosen as active, and takes deliveries one unit at a time. When a contract completes, it pays
 * licences and rolls a fresh set of offers. Because RollOffers draws from a stream seeded by the
 * world seed and the completion count, saving writes only the counters and each offer's delivered
 * counts, and loading rebuilds the offers before restoring those counts. Delivered is an optional
 * callback raised once for each accepted unit.
 */
using System;
using System.Collections.Generic;

namespace FenraTix.Simulation;

/// <summary>
/// Rotating export demand: three offers, one accepted at a time, each paying
/// licences when fully delivered. Offer tiers rise with completed contracts.
/// </summary>
public sealed class ColonyContracts
{
    public const int OfferCount = 3;
    private static readonly Items.ItemType[][] Tiers =
    {
        new[] { Items.ItemType.CastIron, Items.ItemType.RefinedCopper, Items.ItemType.IronRod, Items.ItemType.CopperWire },
        new[] { Items.ItemType.FusedGlass, Items.ItemType.IndustrialConcrete, Items.ItemType.TemperedSteel, Items.ItemType.IronRod },
        new[] { Items.ItemType.RolledSteelPlate, Items.ItemType.StructuralGirder, Items.ItemType.TemperedSteel, Items.ItemType.CopperWire },
        new[] { Items.ItemType.MicroLogicBoard, Items.ItemType.SyntheticPolymer, Items.ItemType.PressurizedFuel, Items.ItemType.StructuralGirder },
    };

    private readonly ulong _seed;
    private readonly List<Contract> _offers = new();

    public ColonyContracts(ulong seed)
    {
        _seed = seed;
        RollOffers();
    }

    public IReadOnlyList<Contract> Offers => _offers;

    /// <summary>
    /// Index into Offers, or -1 when no contract is active.
    /// </summary>
    public int Active { get; private set; } = -1;

    internal Action<Items.ItemType> Delivered { get; set; }

    public Contract ActiveContract => Active >= 0 ? _offers[Active] : null;

    public int Completed { get; private set; }

    public long Licenses { get; private set; }

    /// <summary>
    /// Tick of the most recent contract completion, or -1 until one finishes.
    /// </summary>
    public long LastLiftOffTick { get; private set; } = -1;

    /// <summary>
    /// Ignored when the index is out of range or a contract is already active, so the active choice
    /// cannot be switched mid-delivery.
    /// </summary>
    internal void Choose(int offer)
    {
        if (offer >= 0 && offer < _offers.Count && Active < 0)
            Active = offer;
    }

    public bool Wants(Items.ItemType type)
    {
        var contract = ActiveContract;
        for (int i = 0; contract != null && i < contract.Types.Count; i++)
            if (contract.Types[i] == type && contract.Delivered[i] < contract.Amounts[i])
                return true;
        return false;
    }

    /// <summary>
    /// Accepts a single unit per call, and the callback fires before the completion check. On
    /// completion, Completed is incremented before RollOffers runs, so the new offers come from the
    /// next seed and possibly a higher tier.
    /// </summary>
    internal bool TryDeliver(Items.ItemType type, long tick)
    {
        if (!Wants(type))
            return false;
        var contract = ActiveContract;
        int index = IndexOf(contract, type);
        contract.Delivered[index]++;
        Delivered?.Invoke(type);

        if (contract.IsDone)
        {
            Licenses += contract.Licenses;
            Completed++;
            Active = -1;
            LastLiftOffTick = tick;
            RollOffers();
        }

        return true;
    }

    internal bool SpendLicenses(int count)
    {
        if (Licenses < count)
            return false;
        Licenses -= count;
        return true;
    }

    /// <summary>
    /// Only reached after Wants has confirmed an unfilled slot of this type, so the loop finds a
    /// match before the final return.
    /// </summary>
    private static int IndexOf(Contract contract, Items.ItemType type)
    {
        for (int i = 0; i < contract.Types.Count; i++)
            if (contract.Types[i] == type && contract.Delivered[i] < contract.Amounts[i])
                return i;
        return 0;
    }

    private void RollOffers()
    {
        _offers.Clear();
        // Seeding from _seed and Completed ties each offer set to the completion count, which lets
        // Load rebuild offers instead of storing them.
        var random = new Random.Pcg32(World.IntNoise.Derive(_seed, (uint)(7000 + Completed)), 0x36);
        // Tier rises every three completions and stops at the last row: 7 completions give 7 / 3 =
        // 2, and 12 or more give the cap of 3.
        int tier = Math.Min(Tiers.Length - 1, Completed / 3);
        for (int i = 0; i < OfferCount; i++)
        {
            var options = Tiers[random.Range(Math.Max(0, tier - 1), tier + 1)];
            int kinds = random.Range(1, 4);
            var types = new List<Items.ItemType>();
            var amounts = new List<int>();
            for (int k = 0; k < kinds; k++)
            {
                var type = options[random.Range(0, options.Length)];
                // A repeated pick is skipped rather than redrawn, so an offer can list fewer types
                // than kinds.
                if (types.Contains(type))
                    continue;
                types.Add(type);
                // Amount scales with tier: a draw of 10 at tier 2 gives 10 * 20 * 3 = 600 units.
                // The offer's licences below are the type count times (1 + tier), so two types at
                // tier 2 pay 6.
                amounts.Add(random.Range(5, 16) * 20 * (1 + tier));
            }
            _offers.Add(new Contract(types.ToArray(), amounts.ToArray(), types.Count * (1 + tier)));
        }
    }

    /// <summary>
    /// Types and amounts are not written, only each offer's delivered counts, which relies on
    /// RollOffers to rebuild the rest.
    /// </summary>
    internal void Save(System.IO.BinaryWriter writer)
    {
        writer.Write(Completed);
        writer.Write(Licenses);
        writer.Write(LastLiftOffTick);
        writer.Write(Active);
        foreach (var offer in _offers)
        {
            writer.Write(offer.Delivered.Length);
            foreach (int delivered in offer.Delivered)
                writer.Write(delivered);
        }
    }

    internal void Load(System.IO.BinaryReader reader)
    {
        Completed = reader.ReadInt32();
        Licenses = reader.ReadInt64();
        LastLiftOffTick = reader.ReadInt64();
        // Must run after Completed is restored and before delivered counts are applied; otherwise
        // offers would be rolled from the wrong seed, or the restored counts would be wiped by a
        // later reroll.
        RollOffers();
        Active = reader.ReadInt32();
        foreach (var offer in _offers)
        {
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                int delivered = reader.ReadInt32();
                if (i < offer.Delivered.Length)
                    offer.Delivered[i] = delivered;
            }
        }
    }

    public sealed class Contract
    {
        internal Contract(Items.ItemType[] types, int[] amounts, int licenses)
        {
            Types = types;
            Amounts = amounts;
            Delivered = new int[types.Length];
            Licenses = licenses;
        }

        public IReadOnlyList<Items.ItemType> Types { get; }

        public IReadOnlyList<int> Amounts { get; }

        internal int[] Delivered { get; }

        public int DeliveredOf(int index) => Delivered[index];

        public int Licenses { get; }
        /// <summary>
        /// True when every slot has reached its amount; a contract with no types counts as done
        /// because the loop never runs.
        /// </summary>
        public bool IsDone
        {
            get
            {
                for (int i = 0; i < Types.Count; i++)
                    if (Delivered[i] < Amounts[i])
                        return false;
                return true;
            }
        }
    }
}
