/*
 * Tests AuctionManager on hand-built snapshots. The first call asks for an auction refresh, and a
 * later call with a newer revision may place one bid per round. Each bid is written to a ledger
 * JSON file as Reserved, and its status then follows acceptance, failure and receipts. The tests
 * also cover the budget reserve, an unreadable ledger and AuctionConfig.Validate.
 */
using System.Text.Json;
using Wellatra.Core;

namespace Wellatra.Core.Tests;

public sealed class AuctionTests : IDisposable
{
    static readonly DateTimeOffset Now = new(2026, 12, 18, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Each test gets its own temporary folder, which Dispose deletes.
    /// </summary>
    readonly string _ledger = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ledger.json");

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_ledger)!, true);

    /// <summary>
    /// The single rule bids 500 on item 7 within 30 seconds of the lot's end, against a budget of
    /// 2000 a day and 1000 a round.
    /// </summary>
    static AuctionConfig Config(long reserve = 0) => new()
    {
        TrackingEnabled = true,
        Enabled = true,
        Rules = [new() { ItemId = 7, Name = "Sandık", CurrencyKind = "CURRENCY", CurrencyItemId = 1, Amount = 500, SecondsBeforeEnd = 30, Enabled = true }],
        Budgets = [new() { CurrencyKind = "CURRENCY", CurrencyItemId = 1, DailyLimit = 2000, RoundLimit = 1000, Reserve = reserve }],
    };

    /// <summary>A snapshot taken at Now plus seconds, with the lot 20 seconds from its end.</summary>
    static GameSnapshot Snapshot(double seconds, long revision, List<AuctionBidReceipt>? receipts = null) => new()
    {
        Ready = true, Connected = true, PlayerId = "p1", ServerId = "s1", SessionId = "o1", MapId = 2,
        ReceivedAt = Now.AddSeconds(seconds),
        InventoryBalances = [new("CURRENCY", 1, 1000)],
        Auction = new()
        {
            Ready = true, CanBid = true, PlayerId = "p1", ServerId = "s1", ReceivedAt = Now.AddSeconds(seconds), Revision = revision,
            Receipts = receipts ?? [],
            Items = [new() { Id = 7, MinimumBid = 100, CurrencyKind = "CURRENCY", CurrencyItemId = 1, RoundId = "r1", RoundVerified = true, EndAt = Now.AddSeconds(20) }],
        },
    };

    static GameCommand? Next(AuctionManager manager, double seconds, long revision, AuctionConfig? config = null, List<AuctionBidReceipt>? receipts = null)
        => manager.NextCommand(Snapshot(seconds, revision, receipts), config ?? Config(), Now.AddSeconds(seconds), true);

    [Fact]
    public void NextCommand_RefreshesThenBidsOncePerRound()
    {
        var manager = new AuctionManager(_ledger);
        // At revision 1 the manager asks for a refresh before it bids.
        Assert.Equal(CommandKind.RefreshAuction, Next(manager, 0, 1)!.Kind);
        // At revision 2 the lot is 19.7 seconds from its end, inside the rule's 30 seconds, so the
        // manager bids 500 in round r1.
        var bid = Next(manager, 0.3, 2)!;
        Assert.Equal((CommandKind.PlaceAuctionBid, 7, 500L, "r1"), (bid.Kind, bid.AuctionItemId, bid.BidAmount, bid.AuctionRoundId));
        var entry = Assert.Single(JsonSerializer.Deserialize<List<AuctionLedgerEntry>>(File.ReadAllText(_ledger), Wire.Json)!);
        // The ledger already holds the bid as Reserved under the command's request id.
        Assert.Equal((bid.ClientRequestId, "Reserved"), (entry.RequestId, entry.Status));
        // A later tick in the same round places no second bid.
        Assert.Null(Next(manager, 0.6, 2));
    }

    [Fact]
    public void NextCommand_AgesTheCountdownFromTheAuctionReply()
    {
        var manager = new AuctionManager(_ledger);
        Next(manager, 0, 1);
        var snapshot = Snapshot(0.3, 2);
        // The reply arrived at -1.7 s with 31 s left. Aged to 0.3 s, 2 s have passed, leaving 29
        // s, which is inside the 30-second window, so a bid is placed.
        var item = snapshot.Auction.Items[0] with { EndAt = null, RemainingSeconds = 31 };
        var bid = manager.NextCommand(snapshot with { Auction = snapshot.Auction with { ReceivedAt = Now.AddSeconds(-1.7), Items = [item] } }, Config(), Now.AddSeconds(0.3), true);
        Assert.Equal(CommandKind.PlaceAuctionBid, bid?.Kind);
    }

    [Fact]
    public void LedgerStatus_FollowsAcceptanceFailureAndReceipt()
    {
        var manager = new AuctionManager(_ledger);
        Next(manager, 0, 1);
        var bid = Next(manager, 0.3, 2)!;
        manager.CommandAccepted(bid);
        Assert.Equal("DispatchedUnconfirmed", Assert.Single(manager.Entries).Status);
        // A failed dispatch moves the status to Unknown, not to a final failure.
        manager.CommandFailed(bid, "zaman aşımı");
        Assert.Equal("Unknown", Assert.Single(manager.Entries).Status);
        var receipt = new AuctionBidReceipt { RequestId = bid.ClientRequestId, AuctionItemId = 7, BidAmount = 500, Status = "Accepted", ObservedAt = Now.AddSeconds(1), PlayerId = "p1", ServerId = "s1", RoundId = "r1" };
        // A matching receipt in a later snapshot sets the status to Accepted. A fresh manager
        // reading the same ledger shows that the status was persisted.
        Next(manager, 1.5, 3, receipts: [receipt]);
        Assert.Equal("Accepted", Assert.Single(new AuctionManager(_ledger).Entries).Status);
    }

    [Fact]
    public void NextCommand_BidsNothingWhenReserveWouldBeTouched()
    {
        var manager = new AuctionManager(_ledger);
        Next(manager, 0, 1, Config(reserve: 600));
        // With a balance of 1000 and a reserve of 600, a bid of 500 would leave 500, so no bid is
        // placed and Status explains why.
        Assert.Null(Next(manager, 0.3, 2, Config(reserve: 600)));
        Assert.Contains("bakiye yetersiz", manager.Status);
    }

    [Fact]
    public void NextCommand_KeepsRefreshingButStopsBiddingOnUnreadableLedger()
    {
        // An entry with an empty request id makes the ledger unreadable.
        File.WriteAllText(_ledger, "[{\"requestId\":\"\"}]");
        var manager = new AuctionManager(_ledger);
        Assert.Contains("okunamadı", manager.Status);
        Assert.Equal(CommandKind.RefreshAuction, Next(manager, 0, 1)!.Kind);
        Assert.Null(Next(manager, 0.3, 2));
    }

    [Fact]
    public void Validate_RefusesBadRulesBudgetsAndUnfundedRules()
    {
        Config().Validate();
        var rule = Config().Rules[0];
        AuctionConfig[] bad =
        [
            Config() with { Rules = [rule, rule with { Id = "ikinci" }] },
            Config() with { Rules = [rule with { SecondsBeforeEnd = 0 }] },
            Config() with { Rules = [rule with { Duration = (AuctionDuration)9 }] },
            Config() with { Budgets = [.. Config().Budgets, .. Config().Budgets] },
            Config() with { Budgets = [Config().Budgets[0] with { Reserve = -1 }] },
            Config() with { Budgets = [] },
        ];
        foreach (var config in bad) Assert.Throws<ArgumentException>(config.Validate);
        (Config() with { Enabled = false, Budgets = [] }).Validate();
    }
}
