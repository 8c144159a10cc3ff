namespace Wellatra.Core;

/// <summary>One row in a captain task list.</summary>
public record CaptainTask(
    string Type, int Id, int Tier = 0, int Risk = 0, int Xp = 0,
    long TotalSeconds = 0, long RemainingSeconds = 0, bool Ongoing = false, bool Available = false,
    long AvailableAmount = 0, List<string>? Perks = null, int SpeedUpPercentage = 0,
    List<CaptainPrice>? SpeedUpCosts = null, List<CaptainPrice>? InstantFinishCosts = null,
    List<CaptainPrice>? StartingCosts = null, int HitpointReduction = 0, int CoreNameId = 0,
    List<CaptainLoot>? Loot = null, long ObservedAtMs = 0);

/// <summary>Outcome of a captain request.</summary>
public record CaptainResult(
    string RequestId, CommandKind Kind, int SlotId,
    string Status, string Detail = "", DateTimeOffset? ObservedAt = null);

/// <summary>A captain request awaiting its matching response.</summary>
public record CaptainPending(string RequestId, CommandKind Kind, int SlotId);

/// <summary>One in-battle captain ability and the charge it requires.</summary>
public record CaptainManeuver(int Id, int ChargeRequired);
