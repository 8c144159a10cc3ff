/*
 * A command handed back to the game client, and the enum-style codes that commands and settings
 * carry. Members a command does not use keep their defaults.
 */
namespace Wellatra.Core;

public enum CommandKind { RefreshAuction, PlaceAuctionBid }

public enum AuctionDuration { Short }

public enum MarketTrigger { Timer, BelowStock, Interval }

public enum FleetMode { Sectors }

public sealed record GameCommand(
    CommandKind Kind,
    string SessionId,
    int MapId,
    Position? Position = null,
    string? EntityId = null,
    int AuctionPage = 0,
    long Ore = 0,
    long Gas = 0,
    long Crystal = 0,
    string ClientRequestId = "",
    int AuctionItemId = 0,
    AuctionDuration AuctionDuration = AuctionDuration.Short,
    long BidAmount = 0,
    string AuctionRoundId = "");
