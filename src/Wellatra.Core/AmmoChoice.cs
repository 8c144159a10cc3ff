/*
 * Chooses a positive stocked ammo id: the first stocked preferred id not skipped, else the lowest
 * candidate, else 0.
 */
namespace Wellatra.Core;

public static class AmmoChoice
{
    public static int Pick(
        IEnumerable<int> preferred,
        IEnumerable<int> stocked,
        IReadOnlySet<int>? skip = null)
    {
        var candidates = stocked.Where(id => id > 0 && skip?.Contains(id) != true).ToHashSet();
        // When skipping leaves nothing, skips are ignored so stock still yields an id.
        if (candidates.Count == 0 && skip is not null)
        {
            candidates = stocked.Where(id => id > 0).ToHashSet();
        }
        foreach (var id in preferred)
        {
            if (id > 0 && candidates.Contains(id))
            {
                return id;
            }
        }
        return candidates.Order().FirstOrDefault();
    }
}
