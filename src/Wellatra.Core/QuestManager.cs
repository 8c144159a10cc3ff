/*
 * Quest rules that map and text code share: which conditions automation may act on, a quest's
 * category from its definition text, the targets to hunt before an admiral spawns, and the chain
 * of work maps that leads to a destination.
 */
namespace Wellatra.Core;

public static class QuestManager
{
    public static IEnumerable<QuestCondition> ExecutableConditions(QuestInfo quest, GameSnapshot snapshot) => quest.Conditions;

    /// <summary>Empty when the knowledge data has no definition, or one without a category.</summary>
    public static string Category(QuestInfo quest)
        => QuestDefinitionParser.ParseMetadata(QuestKnowledge.Find("Quests", quest.Id)?.Definition).Category ?? "";
}

public static class QuestTargets
{
    /// <summary>
    /// Contributors of the admiral spawn rules for the given types, once per type id; contributors
    /// without a type id cannot be hunted and are left out.
    /// </summary>
    public static IReadOnlyList<AdmiralContributor> Prerequisites(GameSnapshot snapshot, IEnumerable<int> typeIds)
        => [.. OfficialKnowledge.Default.AdmiralSpawnRules.Where(r => r.TypeId is { } id && typeIds.Contains(id))
            .SelectMany(r => r.Contributors).Where(c => c.TypeId is not null).DistinctBy(c => c.TypeId)];
}

public record WorkmapConfig
{
    public int QuestId { get; init; }
    public int QuestDestinationMapId { get; init; }
}

public static class WorkmapManager
{
    /// <summary>
    /// Breadth-first over the snapshot's work-map links, entering accessible maps only. The chain
    /// leaves out the current map and ends with the destination: empty when already there, null
    /// when no chain exists.
    /// </summary>
    public static List<int>? Route(GameSnapshot snapshot, int mapId, WorkmapConfig config)
    {
        if (snapshot.MapId == mapId) return [];
        var maps = snapshot.WorkMaps.DistinctBy(m => m.Id).ToDictionary(m => m.Id);
        var previous = new Dictionary<int, int> { [snapshot.MapId] = snapshot.MapId };
        var queue = new Queue<int>([snapshot.MapId]);
        while (queue.TryDequeue(out var current))
        {
            foreach (var next in maps.GetValueOrDefault(current)?.Links ?? [])
            {
                if (previous.ContainsKey(next) || maps.GetValueOrDefault(next) is not { Accessible: true }) continue;
                previous[next] = current;
                if (next != mapId) { queue.Enqueue(next); continue; }
                var route = new List<int>();
                for (var map = mapId; map != snapshot.MapId; map = previous[map]) route.Add(map);
                route.Reverse();
                return route;
            }
        }
        return null;
    }
}
