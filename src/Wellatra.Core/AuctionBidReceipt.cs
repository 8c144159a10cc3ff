/*
 * Records one placed auction bid: the item and duration it targeted, the amount, the observed
 * outcome and when it was seen, plus the player, server and round.
 */
namespace Wellatra.Core;
public record AuctionBidReceipt
{
    public string RequestId { get; init; } = "";
    public int AuctionItemId { get; init; }
    public AuctionDuration AuctionDuration { get; init; }
    public long BidAmount { get; init; }
    /// <summary>
    /// Stays Unknown unless an outcome is set.
    /// </summary>
    public string Status { get; init; } = "Unknown";
    public string Detail { get; init; } = "";
    public DateTimeOffset ObservedAt { get; init; }
    public string PlayerId { get; init; } = "";
    public string ServerId { get; init; } = "";
    public string RoundId { get; init; } = "";
}
