/*
 * Plain settings and data records that market, captain, name and guide code share. The official
 * guide's evidence, failure, link and coverage records carry no fields that the rules read.
 */
namespace Wellatra.Core;

public record MarketCost(string Kind, int ItemId, long Amount, string Name = "");

public record MarketBudget
{
    public string CurrencyKind { get; init; } = "CURRENCY";
    public int CurrencyItemId { get; init; }
    public string CurrencyName { get; init; } = "";
    public long MaxPerPurchase { get; init; }
    public long DailyLimit { get; init; }
    public long Reserve { get; init; }
}

public record CaptainPrice(string Kind, int ItemId, long Amount);

public record CaptainLoot;

public record GameName(string Kind, int Id, string Name);

public record QuestAutomationConfig
{
    public bool Enabled { get; init; }
}

public record BotConfig
{
    public QuestAutomationConfig QuestAutomation { get; init; } = new();
    public bool QuestAssist { get; init; }
}

public sealed record OfficialEvidence;

public sealed record OfficialSourceFailure;

public sealed record OfficialGuideLink;

public sealed record OfficialGuideCoverage;
