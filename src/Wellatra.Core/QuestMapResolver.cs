/*
 * Chooses a sea map for an active quest by grouping its open objectives under the maps where each
 * can be worked. Each map gathers the set of objective indices it covers. Maps come from the
 * objective's fixed map, maps where targets were observed, or else static spawn data, official
 * knowledge and prerequisite targets. The current map is also added when a matching target is
 * visible and attackable there. Maps that are inaccessible, safe havens or unroutable are dropped,
 * and the rest are ranked.
 */
using System.Text.Json;

namespace Wellatra.Core;
public record QuestMapCandidate(int MapId, int Coverage, int Hops);
public static class QuestMapResolver
{
    public static readonly IReadOnlyList<QuestSpawnLocation> Locations = Load();
    /// <summary>
    /// ToDictionary throws on a repeated (Kind, TypeId) pair, so repeated keys in the resource make
    /// the type initializer fail.
    /// </summary>
    private static readonly Dictionary<(string Kind, int TypeId), QuestSpawnLocation> Index = Locations.ToDictionary(v => (v.Kind, v.TypeId));
    private static List<QuestSpawnLocation> Load()
    {
        using var stream = typeof(QuestMapResolver).Assembly.GetManifestResourceStream("Wellatra.Core.quest-spawns.json")!;
        using var document = JsonDocument.Parse(stream);
        return document.RootElement.GetProperty("locations").Deserialize<List<QuestSpawnLocation>>(Wire.Json)!;
    }

    /// <summary>
    /// Returns the current map whenever it is any candidate, not only the top one; otherwise the
    /// best-ranked map, or 0 when none remain.
    /// </summary>
    public static int Resolve(GameSnapshot s, QuestInfo quest)
    {
        var candidates = Candidates(s, quest);
        if (candidates.Any(v => v.MapId == s.MapId)) return s.MapId;
        return candidates.FirstOrDefault()?.MapId ?? 0;
    }
    public static IReadOnlyList<QuestMapCandidate> Candidates(GameSnapshot s, QuestInfo quest)
    {
        // Yields nothing until quest details and work-map state are both available.
        if (!quest.Active || !quest.DetailsKnown || !s.WorkMapStateReady) return [];
        // Null Current or Required, or Required of zero or less, counts as open; Current 3 of
        // Required 5 stays, 5 of 5 is dropped.
        var conditions = QuestManager.ExecutableConditions(quest, s)
            .Where(c => c.Supported && c.State == "DOABLE" && c.Kind is "KILLNPC" or "NPCDAMAGE" or "BOARDNPC" or "KILLMONSTER" or "BOX" or "MAP" or "COORDINATE" or "COORDINATE_HIDDEN" or "COORDINATERANDOM")
            .Where(c => c.Current == null || c.Required == null || c.Required <= 0 || c.Current < c.Required)
            .ToArray();
        var coverage = new Dictionary<int, HashSet<int>>();
        for (var ci = 0; ci < conditions.Length; ci++)
        {
            // Every kind except KILLMONSTER, BOX included, uses the "npc" key for spawn and
            // official lookups.
            var condition = conditions[ci]; var kind = condition.Kind == "KILLMONSTER" ? "monster" : "npc";
            if (condition.MapId > 0)
            {
                if (!coverage.TryGetValue(condition.MapId, out var set)) coverage[condition.MapId] = set = [];
                // Storing the objective index in a set means a map reached through several targets
                // counts that objective once.
                set.Add(ci);
            }
            foreach (var type in condition.TargetTypeIds)
            {
                var attackableHere = (kind == "monster" ? s.Monsters : condition.Kind == "BOX" ? s.Boxes : s.Npcs).Any(e => e.TypeId == type && e.Visible && e.Attackable);
                var observed = s.QuestNpcMaps.Where(v => v.TypeId == type).Select(v => v.MapId).Distinct().ToArray();
                var official = kind == "npc" ? OfficialKnowledge.Default.CandidateMaps(type) : [];
                var sources = (Index.GetValueOrDefault((kind, type))?.MapIds ?? []).Concat(official);
                // For each prerequisite, its observed maps replace its candidate and official maps
                // when any exist.
                if (kind == "npc") sources = sources.Concat(QuestTargets.Prerequisites(s, [type]).SelectMany(v =>
                {
                    var observedMaps = s.QuestNpcMaps.Where(m => m.TypeId == v.TypeId).Select(m => m.MapId).Distinct().ToArray();
                    return observedMaps.Length > 0 ? observedMaps : v.CandidateMapIds.Concat(OfficialKnowledge.Default.CandidateMaps(v.TypeId!.Value));
                }));
                // A fixed map wins, then observed maps, then the pooled sources; a condition on
                // map 12 yields only [12].
                var required = condition.MapId > 0 ? [condition.MapId] : observed.Length > 0 ? observed : sources.Distinct().ToArray();
                var emitted = required.Concat(attackableHere ? [s.MapId] : []).Distinct();
                foreach (var map in emitted) { if (!coverage.TryGetValue(map, out var set)) coverage[map] = set = []; set.Add(ci); }
            }
        }
        var values = new List<QuestMapCandidate>();
        foreach (var (map, indices) in coverage)
        {
            var target = s.WorkMaps.FirstOrDefault(m => m.Id == map);
            if (target == null || !target.Accessible || target.SafeHaven) continue;
            // A null route drops the map; otherwise the route's length is stored as Hops.
            var route = WorkmapManager.Route(s, map, new() { QuestId = quest.Id, QuestDestinationMapId = map });
            if (route != null) values.Add(new(map, indices.Count, route.Count));
        }
        // Coverage 2 with 3 hops ranks before coverage 2 with 5 hops; full ties fall to the lower
        // map id.
        return [.. values.OrderByDescending(v => v.Coverage).ThenBy(v => v.Hops).ThenBy(v => v.MapId)];
    }
}

/// <summary>Operator-facing progress for one quest objective.</summary>
public sealed record QuestObjectiveView(int Id, string Kind, string Title, string? Detail, long? Current, long? Required, double Progress, string State, string StateLabel, bool Done, bool Open, bool Automated);

/// <summary>Reward information for a quest. Potential rewards are flagged separately from deterministic grants.</summary>
public sealed record QuestRewardView(string Name, long Amount, bool Potential, string? Detail);
