/*
 * Bundles market state for one player, server and session: readiness, loaded inventory kinds,
 * products and receipts, with defaults that describe a state before any data arrives.
 */
namespace Wellatra.Core;

public record MarketSnapshot
{
    public bool Ready { get; init; }

    public bool CanPurchase { get; init; }

    public string PlayerId { get; init; } = "";

    public string ServerId { get; init; } = "";

    public string SessionId { get; init; } = "";

    public long Revision { get; init; }

    public DateTimeOffset ReceivedAt { get; init; } = DateTimeOffset.MinValue;

    public string Detail { get; init; } = "Market verisi bekleniyor.";

    /// <summary>
    /// Record equality compares these lists by reference, not by their contents.
    /// </summary>
    public List<string> InventoryKindsReady { get; init; } = [];

    public List<MarketProduct> Products { get; init; } = [];

    public List<MarketReceipt> Receipts { get; init; } = [];
}
