/*
 * Holds one bid entry as an immutable record, set once through init-only properties and compared
 * by value.
 */

namespace Wellatra.Core;

public record AuctionLedgerEntry
{
    public string RequestId { get; init; } = "";
    public string PlayerId { get; init; } = "";
    public string ServerId { get; init; } = "";
    public int ItemId { get; init; }
    public AuctionDuration Duration { get; init; }
    public string RoundId { get; init; } = "";
    public long Amount { get; init; }
    public string CurrencyKind { get; init; } = "";
    public int CurrencyItemId { get; init; }
    public DateTimeOffset At { get; init; }
    /// <summary>
    /// Status is free text, so any string is accepted; a with-expression creates a new entry in
    /// another state.
    /// </summary>
    public string Status { get; init; } = "Reserved";
}
