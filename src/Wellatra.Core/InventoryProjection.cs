/*
 * Immutable positional records with value equality carry inventory, change-log, failure,
 * ship-statistic and area-effect data, with no behaviour beyond what records generate.
 */
namespace Wellatra.Core;

public record InventoryItem(int Id, string Name, long Amount);

public record ReadFailure(string Feature, string Error);

public record InventoryBalance(string Kind, int ItemId, long Amount);

public record InventoryChange(
    long Sequence,
    string PlayerId,
    string Kind,
    int ItemId,
    long Amount,
    DateTimeOffset At);

public record ShipStatistic(string Name, bool Permanent, double Value);

/// <summary>
/// Callers may omit TypeName, which then takes a fixed default name.
/// </summary>
public record AreaEffect(
    string Id,
    int InstanceId,
    Position Position,
    double Radius,
    bool Positive,
    string TypeName = "Alan etkisi");
