/*
 * Immutable records for quest, catalog and launcher data, plus map bounds that convert positions
 * to and from grid space; Contains and Clamp both work in grid space through ToGrid, with Clamp
 * mapping back through FromGrid.
 */
namespace Wellatra.Core;

public record QuestInfo(int Id, string Name, string Type, bool Redeemable, List<QuestCondition> Conditions, string State = "UNKNOWN", bool Active = true, int RedeemNpcId = 0, QuestGiver? Giver = null, bool CostlyAcceptance = false, bool DetailsKnown = true, List<QuestRequirement>? Preconditions = null, string AcceptanceMode = "Unknown", string CompletionMode = "Unknown", int RequiredLevel = 0, string Description = "", List<QuestReward>? Rewards = null, List<QuestCondition>? FailConditions = null, List<QuestItemSource>? ItemSources = null, long RunRevision = 0, long OfferRevision = 0, string Source = "Canlı istemci");
public record MapBounds(double Width, double Height, bool Isometric = false)
{
    /// <summary>
    /// Contains returns false for bounds with a non-finite side or a side of 4 or less.
    /// </summary>
    public bool Valid => double.IsFinite(Width) && double.IsFinite(Height) && Width > 4 && Height > 4;

    public Position FromGrid(double x, double y)
    {
        if (!Isometric) return new Position(x, y);
        // Inverse of ToGrid; with Width 200 and Height 100, grid (100, 50) becomes (100, 0).
        return new Position((x + y * Width / Height) / 2, (x * Height / Width - y) / 2);
    }

    public Position ToGrid(Position p)
    {
        if (!Isometric) return p;
        return new Position(p.X + p.Y * Width / Height, p.X * Height / Width - p.Y);
    }

    public bool Contains(Position p, double inset = 0)
    {
        var gp = ToGrid(p);
        return Valid && double.IsFinite(gp.X) && double.IsFinite(gp.Y) && gp.X >= inset && gp.X <= Width - inset && gp.Y >= inset && gp.Y <= Height - inset;
    }

    public Position Clamp(Position p, double inset = 2)
    {
        var gp = ToGrid(p);
        // Math.Clamp throws if a side is under twice the inset, since the minimum then exceeds the
        // maximum.
        return FromGrid(Math.Clamp(gp.X, inset, Width - inset), Math.Clamp(gp.Y, inset, Height - inset));
    }
}
public record CatalogItem(int Id, string Name, bool Resolved = true, int? KeyId = null);
public record TorpedoLauncher(int SlotId, int TorpedoId);
