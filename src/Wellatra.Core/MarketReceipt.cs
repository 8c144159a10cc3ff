/*
 * Records one purchase request, tying a package and count to the player, server and session it was
 * made under.
 */
namespace Wellatra.Core;

public record MarketReceipt
{
    public string RequestId { get; init; } = "";

    public string PlayerId { get; init; } = "";

    public string ServerId { get; init; } = "";

    public string SessionId { get; init; } = "";

    public int PackageId { get; init; }

    public int PackageCount { get; init; }

    /// <summary>
    /// Defaults to Unknown when no status is given.
    /// </summary>
    public string Status { get; init; } = "Unknown";

    public DateTimeOffset ObservedAt { get; init; }

    public string Detail { get; init; } = "";
}
