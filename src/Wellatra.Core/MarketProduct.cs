/*
 * Describes one offered package as an init-only record: the granted item and units, eligibility
 * with a reason, a package cap and the package's costs.
 */
namespace Wellatra.Core;

public record MarketProduct
{
    public int PackageId { get; init; }

    public string Name { get; init; } = "";

    public string ItemKind { get; init; } = "";

    public int ItemId { get; init; }

    public long UnitsPerPackage { get; init; }

    public bool Supported { get; init; }

    public bool Eligible { get; init; }

    public string Reason { get; init; } = "";

    public long MaximumPackages { get; init; }

    /// <summary>
    /// Nullable, so an unset expiry stays distinct from any real date.
    /// </summary>
    public DateTimeOffset? ValidUntil { get; init; }

    public List<MarketCost> Costs { get; init; } = [];
}
