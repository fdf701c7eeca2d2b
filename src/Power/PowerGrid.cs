using FenraTix.Simulation.Entities;

namespace FenraTix.Simulation.Power;

/// <summary>A wire between two machines' own cabling points, not between poles (GDD 24.2).</summary>
public readonly struct CableLink
{
    public CableLink(Entity a, int pointA, Entity b, int pointB)
    {
        A = a; PointA = pointA; B = b; PointB = pointB;
    }

    public Entity A { get; }
    public int PointA { get; }
    public Entity B { get; }
    public int PointB { get; }

    /// <summary>Which cabling point of this machine the wire runs to.</summary>
    public int PointOf(Entity end) => ReferenceEquals(end, A) ? PointA : PointB;

    /// <summary>The machine at the other end of the wire, if either end is it.</summary>
    public Entity Other(Entity end) => ReferenceEquals(end, A) ? B : A;
}

/// <summary>
/// Power wiring (GDD 11.5): poles auto-connect within their cable range; every
/// group of connected poles is one grid. Generators fill the boiler, boilers
/// (coal or charcoal) and wind turbines feed every grid they can reach, and
/// consumers draw from whichever grid their own pole belongs to.
/// </summary>
public sealed class PowerGrid
{
    internal PowerGrid(int id) => Id = id;

    public int Id { get; }

    public List<PowerPoleEntity> Poles { get; } = new();
    public List<StokerBoilerEntity> Generators { get; } = new();
    public List<HydroTurbineEntity> Turbines { get; } = new();
    public List<RenewableEntity> Renewables { get; } = new();
    public List<BatteryEntity> Batteries { get; } = new();
    /// <summary>
    /// Totals are left at zero until something outside this class fills them in; this class only
    /// holds the data.
    /// </summary>
    public List<Entity> Consumers { get; } = new();

    public long CapacityKw { get; internal set; }
    public long DemandKw { get; internal set; }
    public long SupplyKw { get; internal set; }
    /// <summary>
    /// Only the grid machinery may set these values; outside code reads them.
    /// </summary>
    public int Satisfaction { get; internal set; }
}
