/*
 * Drives colony contracts through a Cargo Dropship Pad fed by a container behind it. Fulfil picks
 * the offer with the smallest total amount and gives player 1 exactly its items. It then chooses
 * the offer, puts the items in the container and steps until Completed changes or 2000 ticks pass.
 * The tests then check payment, the rolled offers, what the pad takes and the tier reached after
 * three contracts.
 */
using FenraTix.Simulation.Commands;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Items;
using Xunit;
using static FenraTix.Simulation.Tests.Host;

namespace FenraTix.Simulation.Tests;

public class ContractTests
{
    /// <summary>A container right behind a Cargo Dropship Pad, so it hands the pad one item a tick.</summary>
    private static SimWorld PadWorld()
    {
        var world = NewWorld(power: false);
        world.Run(Place(Container, 0, 0), Place(Pad, 0, 2));
        return world;
    }

    /// <summary>Takes the smallest offer and sends exactly what it asks for.</summary>
    private static ColonyContracts.Contract Fulfil(SimWorld world)
    {
        var contracts = world.Contracts;
        // This is the index of the offer with the smallest sum of amounts; on a tie OrderBy is
        // stable, so First gives the lowest index.
        var pick = Enumerable.Range(0, contracts.Offers.Count).OrderBy(i => contracts.Offers[i].Amounts.Sum()).First();
        var offer = contracts.Offers[pick];
        // Give, the choice and Put each run on their own tick, so the items reach the container
        // only once the contract is active.
        for (var i = 0; i < offer.Types.Count; i++) world.Run(Give(offer.Types[i], offer.Amounts[i]));
        world.Run(new ChooseContractCommand(1, pick));
        for (var i = 0; i < offer.Types.Count; i++) world.Run(Put(0, 0, offer.Types[i], offer.Amounts[i]));
        var completed = contracts.Completed;
        // The loop stops as soon as Completed moves, capped at 2000 steps. The returned offer is
        // the one captured before completion, because the offer list is rolled afterwards.
        for (var tick = 0; tick < 2000 && contracts.Completed == completed; tick++) world.Step();
        return offer;
    }

    /// <summary>
    /// Offers are flattened to type and amount pairs so that two offer lists can be compared by
    /// value.
    /// </summary>
    private static string Describe(IEnumerable<ColonyContracts.Contract> offers) =>
        string.Join(";", offers.Select(o => string.Join(",", o.Types.Zip(o.Amounts))));

    [Fact]
    public void DeliveringAChosenContractPaysLicencesAndRollsNewOffers()
    {
        var world = PadWorld();
        var contracts = world.Contracts;
        Assert.Equal(ColonyContracts.OfferCount, contracts.Offers.Count);
        Assert.Null(contracts.ActiveContract);
        var before = Describe(contracts.Offers);

        var offer = Fulfil(world);
        Assert.Equal(1, contracts.Completed);
        // At the first tier a contract pays one licence for each kind of item it asks for.
        Assert.Equal(offer.Types.Count, offer.Licenses);
        Assert.Equal(offer.Licenses, contracts.Licenses);
        Assert.Equal(-1, contracts.Active);
        Assert.True(contracts.LastLiftOffTick > 0);
        // The offers after delivery differ from the list recorded before it.
        Assert.NotEqual(before, Describe(contracts.Offers));
        // The new offers start with nothing delivered of their first item.
        Assert.All(contracts.Offers, o => Assert.Equal(0, o.DeliveredOf(0)));
        for (var i = 0; i < offer.Types.Count; i++)
            Assert.Equal(offer.Amounts[i], world.Stats.Consumed(offer.Types[i]));
        Assert.Equal(0, world.At<CrateEntity>(0, 0).TotalCount);
    }

    [Fact]
    public void OnlyTheActiveContractsShortfallIsTaken()
    {
        var world = PadWorld();
        var contracts = world.Contracts;
        // Choosing offer 3 and then -1 leaves no contract active.
        world.Run(new ChooseContractCommand(1, 3), new ChooseContractCommand(1, -1));
        Assert.Equal(-1, contracts.Active);

        // Nothing is taken while no contract is chosen.
        var offer = contracts.Offers[0];
        // Ten more than the first offer's first amount go in, so some must be left over once its
        // shortfall is met.
        world.Run(Give(offer.Types[0], offer.Amounts[0] + 10));
        world.Run(Put(0, 0, offer.Types[0], offer.Amounts[0] + 10));
        world.Steps(20);
        Assert.Equal(offer.Amounts[0] + 10, world.At<CrateEntity>(0, 0).TotalCount);

        world.Run(new ChooseContractCommand(1, 0));
        // Choosing offer 1 right after offer 0 still leaves offer 0 active, as the next assert
        // expects.
        world.Run(new ChooseContractCommand(1, 1));
        Assert.Same(offer, contracts.ActiveContract);
        // One step per item plus 50 spare, since the pad is fed one item a tick.
        world.Steps(offer.Amounts[0] + 50);
        Assert.Equal(offer.Amounts[0], offer.DeliveredOf(0));
        Assert.False(contracts.Wants(offer.Types[0]));
        Assert.False(contracts.Wants(ItemType.Ferrite));
        // Only the shortfall was taken, so the 10 extra items stay in the container.
        Assert.Equal(10, world.At<CrateEntity>(0, 0).TotalCount);
    }

    [Fact]
    public void EveryThirdContractRaisesTheTier()
    {
        var world = PadWorld();
        long licences = 0;
        // This sums the licences each fulfilled contract reports, to compare with the running
        // total.
        for (var n = 0; n < 3; n++) licences += Fulfil(world).Licenses;
        Assert.Equal(3, world.Contracts.Completed);
        Assert.Equal(licences, world.Contracts.Licenses);
        // Tier 1 doubles every amount (5 to 15 times 40) and the licences of each kind.
        foreach (var offer in world.Contracts.Offers)
        {
            Assert.All(offer.Amounts, amount => Assert.True(amount % 40 == 0 && amount >= 200 && amount <= 600));
            Assert.Equal(offer.Types.Count * 2, offer.Licenses);
        }
    }
}
