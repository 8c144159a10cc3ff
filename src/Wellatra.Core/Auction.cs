/*
 * Holds the auto-bid settings as immutable records: per-item rules, per-currency budgets, and a
 * config with both lists and on/off switches. Validate throws ArgumentException at the first
 * failing check: list sizes, then rule fields, then budgets, then whether every enabled rule can
 * spend. A rule links to its budget through CurrencyKind plus CurrencyItemId.
 */
namespace Wellatra.Core;
public record AuctionRule
{
    /// <summary>
    /// Each new rule gets a random Id, so rules built without one stay distinct; Validate rejects
    /// duplicate Ids.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public int ItemId { get; init; }
    public AuctionDuration Duration { get; init; } = AuctionDuration.Short;
    public string Name { get; init; } = "";
    public string CurrencyKind { get; init; } = "";
    public int CurrencyItemId { get; init; }
    public string CurrencyName { get; init; } = "";
    public long Amount { get; init; }
    public int SecondsBeforeEnd { get; init; } = 30;
    public bool Enabled { get; init; }
}

public record AuctionBudget
{
    public string CurrencyKind { get; init; } = "";
    public int CurrencyItemId { get; init; }
    public string CurrencyName { get; init; } = "";
    public long DailyLimit { get; init; }
    public long RoundLimit { get; init; }
    public long Reserve { get; init; }
}

public record AuctionConfig
{
    public bool TrackingEnabled { get; init; }
    public bool Enabled { get; init; }
    public List<AuctionRule> Rules { get; init; } = [];
    public List<AuctionBudget> Budgets { get; init; } = [];

    public void Validate()
    {
        if (Rules is null || Budgets is null || Rules.Count > 500 || Budgets.Count > 100)
            throw new ArgumentException("Müzayede listesi geçersiz.");
        // Besides the field ranges, each Duration and ItemId pair may have only one rule, so one
        // item can have one rule per duration.
        if (Rules.Any(r => string.IsNullOrWhiteSpace(r.Id) || r.ItemId <= 0
                || !Enum.IsDefined(r.Duration) || string.IsNullOrWhiteSpace(r.CurrencyKind)
                || r.CurrencyItemId < 0 || r.Amount < 0 || r.SecondsBeforeEnd is < 1 or > 3600)
            || Rules.Select(r => r.Id).Distinct().Count() != Rules.Count
            || Rules.GroupBy(r => new { r.Duration, r.ItemId }).Any(g => g.Count() > 1))
            throw new ArgumentException("Müzayede ürünü, tutarı veya teklif zamanı geçersiz.");
        // A budget is keyed by currency kind plus item id, so two budgets with the same pair fail.
        if (Budgets.Any(b => string.IsNullOrWhiteSpace(b.CurrencyKind) || b.CurrencyItemId < 0
                || b.DailyLimit < 0 || b.RoundLimit < 0 || b.Reserve < 0)
            || Budgets.GroupBy(b => new { b.CurrencyKind, b.CurrencyItemId }).Any(g => g.Count() > 1))
            throw new ArgumentException("Müzayede bütçesi geçersiz.");
        // This check runs only when Enabled is set. Disabled rules may keep a zero amount, while
        // enabled ones need a positive amount and a matching budget with both limits above zero.
        if (Enabled && Rules.Where(r => r.Enabled).Any(r => r.Amount <= 0
            || !Budgets.Any(b => b.CurrencyKind == r.CurrencyKind && b.CurrencyItemId == r.CurrencyItemId
                && b.DailyLimit > 0 && b.RoundLimit > 0)))
            throw new ArgumentException("Otomatik teklif için tutar ve günlük/tur bütçesi girin.");
    }
}
