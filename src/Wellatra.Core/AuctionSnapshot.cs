/*
 * Immutable auction state: a snapshot carries readiness, bidding permission, player and server
 * ids, a revision, a bid cap, receipts and its lots, each lot with reward, currency, minimum bid,
 * leader and timing.
 */
namespace Wellatra.Core;

public record AuctionItem
{
    public int Id { get; init; }
    public AuctionDuration Duration { get; init; }
    public string Name { get; init; } = "";
    public long RewardAmount { get; init; }
    public string CurrencyKind { get; init; } = "";
    public int CurrencyItemId { get; init; }
    public string CurrencyName { get; init; } = "";
    public long MinimumBid { get; init; }
    public string HighestBidder { get; init; } = "";
    public bool HasAlreadyBid { get; init; }
    public double RemainingSeconds { get; init; }
    public string RoundId { get; init; } = "";
    public bool RoundVerified { get; init; }
    public DateTimeOffset? EndAt { get; init; }
}

public record AuctionSnapshot
{
    public List<AuctionBidReceipt> Receipts { get; init; } = [];
    public bool Ready { get; init; }
    public bool CanBid { get; init; }
    public string Detail { get; init; } = "Müzayede verisi bekleniyor.";
    public string PlayerId { get; init; } = "";
    public string ServerId { get; init; } = "";
    /// <summary>
    /// Until set, ReceivedAt stays at MinValue, earlier than any real time.
    /// </summary>
    public DateTimeOffset ReceivedAt { get; init; } = DateTimeOffset.MinValue;
    public long Revision { get; init; }
    /// <summary>
    /// Although the property is a long, the default cap is int.MaxValue, 2147483647.
    /// </summary>
    public long MaxBidAmount { get; init; } = int.MaxValue;
    public List<AuctionItem> Items { get; init; } = [];
}
