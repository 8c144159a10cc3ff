/*
 * Checks which map a quest should be worked on and the route there. World builds a fixed nine-map
 * link graph; QuestMapResolver.Candidates scores maps per quest by how many conditions they cover
 * and their hop distance from the current map, Resolve picks one, and WorkmapManager.Route returns
 * the map path through accessible links.
 */
using Wellatra.Core;

namespace Wellatra.Core.Tests;

public class QuestMapTests
{
    /// <summary>
    /// Map 1 links to 2 and 9; 2 to 3, 6 and 8; 3 to 4; 4 to 5. Map 5 is closed, 6 a safe haven and
    /// 7 has no way in.
    /// </summary>
    static GameSnapshot World(int current = 1) => new()
    {
        MapId = current, WorkMapStateReady = true,
        WorkMaps = [new(1, true, false, [2, 9]), new(2, true, false, [1, 3, 6, 8]), new(3, true, false, [2, 4]), new(4, true, false, [3, 5]),
            new(5, false, false, [4]), new(6, true, true, [2]), new(7, true, false, []), new(8, true, false, [2]), new(9, true, false, [1])],
    };

    /// <summary>
    /// Builds a doable, supported condition; map 0 means no fixed map, so the target ids decide
    /// where it can be done.
    /// </summary>
    static QuestCondition Goal(string kind, int map = 0, params int[] targets)
        => new() { Kind = kind, State = "DOABLE", Supported = true, MapId = map, TargetTypeIds = [.. targets] };

    static QuestInfo Quest(params QuestCondition[] conditions) => new(1, "Görev", "DAILY", false, [.. conditions]);

    static int[] Maps(GameSnapshot snapshot, params QuestCondition[] conditions)
        => [.. QuestMapResolver.Candidates(snapshot, Quest(conditions)).Select(c => c.MapId).Order()];

    [Fact]
    public void Resolve_RanksByCoverageThenHopsThenIdAndKeepsCurrentCandidate()
    {
        QuestCondition[] goals = [Goal("MAP", 4), Goal("MAP", 2), Goal("MAP", 3), Goal("MAP", 9), Goal("MAP", 8), Goal("KILLMONSTER", 0, 501)];
        // Sorted by coverage descending, then hops ascending, then id: map 3 covers two
        // conditions; 2 and 9 are both one hop away and ordered by id; 8 is two hops and 4 three.
        Assert.Equal(["3 2 2", "2 1 1", "9 1 1", "8 1 2", "4 1 3"],
            QuestMapResolver.Candidates(World(), Quest(goals)).Select(c => $"{c.MapId} {c.Coverage} {c.Hops}"));
        Assert.Equal(3, QuestMapResolver.Resolve(World(), Quest(goals)));
        // When the current map is a candidate it is kept, even over map 3 with higher coverage.
        Assert.Equal(4, QuestMapResolver.Resolve(World(current: 4), Quest(goals)));
        // A quest with no conditions resolves to 0.
        Assert.Equal(0, QuestMapResolver.Resolve(World(), Quest()));
    }

    [Fact]
    public void Candidates_SkipClosedObjectivesAndUnusableMaps()
    {
        // Only map 2 survives: 5 is closed, 6 is a safe haven, 7 cannot be reached, 3 is not
        // doable, 4 is already complete at 2 of 2, 8 is unsupported, and DELIVERITEM does not
        // choose a map.
        Assert.Equal([2], Maps(World(), Goal("MAP", 5), Goal("MAP", 6), Goal("MAP", 7), Goal("MAP", 2),
            Goal("MAP", 3) with { State = "NOT_DOABLE" }, Goal("MAP", 4) with { Current = 2, Required = 2 },
            Goal("MAP", 8) with { Supported = false }, Goal("DELIVERITEM", 9)));
        // Until work-map state is ready, no candidates are produced at all.
        Assert.Empty(Maps(World() with { WorkMapStateReady = false }, Goal("MAP", 2)));
    }

    [Fact]
    public void Candidates_TakeFixedThenObservedThenSpawnGuideAndPrerequisiteMaps()
    {
        // Spawn data puts 101 on maps 2 and 3; the guide puts 102 on 3 and binds 103 to 5; admiral
        // 201 needs 102 hunted first, which the guide also lists on 2.
        Assert.Equal([8], Maps(World(), Goal("KILLNPC", 8, 101)));
        // An observed NPC location overrides spawn and guide data for that target.
        Assert.Equal([4], Maps(World() with { QuestNpcMaps = [new(101, 4)] }, Goal("KILLNPC", 0, 101)));
        Assert.Equal([2, 3], Maps(World(), Goal("KILLNPC", 0, 101)));
        Assert.Equal([3, 4], Maps(World(), Goal("KILLNPC", 0, 102, 103)));
        Assert.Equal([2, 3], Maps(World(), Goal("KILLNPC", 0, 201)));
        // An observed location for the prerequisite 102 replaces the guide's maps for admiral 201.
        Assert.Equal([9], Maps(World() with { QuestNpcMaps = [new(102, 9)] }, Goal("KILLNPC", 0, 201)));
        // A target no source places yields no candidates.
        Assert.Empty(Maps(World(), Goal("KILLNPC", 0, 104)));
        // An NPC seen on the current map makes that map a candidate.
        Assert.Equal([2], Maps(World(current: 2) with { Npcs = [new("e1", 104, 1, true, true)] }, Goal("KILLNPC", 0, 104)));
        Assert.Equal([3], Maps(World(current: 2) with { Monsters = [new("e2", 501, 1, true, false)] }, Goal("KILLMONSTER", 0, 501)));
    }

    [Fact]
    public void Route_FollowsLinksThroughAccessibleMapsShortestFirst()
    {
        var config = new WorkmapConfig { QuestId = 1, QuestDestinationMapId = 4 };
        // The route starts after the current map and ends at the destination.
        Assert.Equal([2, 3, 4], WorkmapManager.Route(World(), 4, config));
        // Being on the destination gives an empty route, while the closed map 5 and unreachable
        // map 7 give null.
        Assert.Empty(WorkmapManager.Route(World(current: 4), 4, config)!);
        Assert.Null(WorkmapManager.Route(World(), 5, config));
        Assert.Null(WorkmapManager.Route(World(), 7, config));
    }
}
