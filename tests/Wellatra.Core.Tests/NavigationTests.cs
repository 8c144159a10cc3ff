/*
 * Checks the route helpers and the ammo picker. HazardNavigator tests points and segments against
 * circular area effects with a clearance argument of 3, can walk out of an area, and picks a first
 * waypoint around clusters. TerrainNavigation.FindPath searches a grid of blocked cells and
 * returns a status that tells why no route came back. The Area, Terrain and Path helpers fix every
 * input the tests do not vary.
 */
using Wellatra.Core;

namespace Wellatra.Core.Tests;

public class NavigationTests
{
    /// <summary>
    /// Plain 200 by 200 bounds shared by the hazard tests.
    /// </summary>
    static readonly MapBounds Bounds = new(200, 200);

    /// <summary>
    /// Areas default to negative; only negative areas block movement.
    /// </summary>
    static AreaEffect Area(double x, double y, double radius, bool positive = false) => new("a", 1, new(x, y), radius, positive);

    [Fact]
    public void Hazards_BlockNegativeAreasOnlyAndRefuseInvalidOnes()
    {
        AreaEffect[] areas = [Area(100, 100, 10), Area(50, 50, 30, positive: true)];
        // Against a radius-10 area with clearance 3, a point 14 from the centre is still unsafe
        // and one 16 away is safe; the positive area at (50, 50) blocks nothing.
        Assert.Equal([false, true, true], new Position[] { new(114, 100), new(116, 100), new(50, 50) }.Select(p => HazardNavigator.IsSafePoint(p, areas, 3)));
        // A segment through the centre fails while one 20 units off passes.
        Assert.False(HazardNavigator.IsSafeSegment(new(80, 100), new(120, 100), areas, 3));
        Assert.True(HazardNavigator.IsSafeSegment(new(80, 80), new(120, 80), areas, 3));
        // A segment starting inside an area is unsafe by default; escape: true lets a route leave
        // an area it is already in.
        Assert.False(HazardNavigator.IsSafeSegment(new(105, 100), new(130, 100), areas, 3));
        Assert.True(HazardNavigator.IsSafeSegment(new(105, 100), new(130, 100), areas, 3, escape: true));
        // A NaN radius makes even a distant point unsafe, and a negative radius makes TryWaypoint
        // fail outright.
        Assert.False(HazardNavigator.IsSafePoint(new(0, 0), [Area(150, 150, double.NaN)], 3));
        Assert.False(HazardNavigator.TryWaypoint(new(0, 0), new(10, 10), Bounds, [Area(150, 150, -1)], 3, out _));
    }

    [Fact]
    public void TryEscape_LeavesOutwardToTheNearestSafePoint()
    {
        AreaEffect[] areas = [Area(100, 100, 10)];
        Assert.True(HazardNavigator.TryEscape(new(105, 100), Bounds, areas, 3, out var exit));
        // The exit lies straight outward along the centre-to-ship line, at x 123, 23 units from
        // the centre.
        Assert.Equal(new Position(123, 100), exit);
        Assert.False(HazardNavigator.TryEscape(new(150, 150), Bounds, areas, 3, out var stay));
        // Outside every area TryEscape returns false and hands back the position unchanged.
        Assert.Equal(new Position(150, 150), stay);
    }

    [Fact]
    public void TryWaypoint_RoutesAroundAClusterWithAClearFirstHop()
    {
        // Two nearly touching areas that the straight line between the test points must cross.
        AreaEffect[] cluster = [Area(100, 90, 10), Area(100, 118, 10)];
        Assert.True(HazardNavigator.TryWaypoint(new(60, 100), new(140, 100), Bounds, cluster, 3, out var hop));
        Assert.NotEqual(new Position(140, 100), hop);
        // The first hop differs from the goal, and both the leg to it and the hop itself are safe.
        Assert.True(HazardNavigator.IsSafeSegment(new(60, 100), hop, cluster, 3) && HazardNavigator.IsSafePoint(hop, cluster, 3));
        Assert.True(HazardNavigator.TryWaypoint(new(60, 40), new(140, 40), Bounds, cluster, 3, out var direct));
        // When the straight line is clear, the goal itself is returned.
        Assert.Equal(new Position(140, 40), direct);
        // A goal two units from an area centre yields no waypoint.
        Assert.False(HazardNavigator.TryWaypoint(new(60, 100), new(100, 92), Bounds, cluster, 3, out _));
    }

    [Fact]
    public void MapBounds_ConvertsAndClampsIsometricPositions()
    {
        var bounds = new MapBounds(200, 100, Isometric: true);
        // In isometric bounds of 200 by 100, grid (100, 50) maps to position (100, 0), and ToGrid
        // inverts it.
        Assert.Equal(new Position(100, 0), bounds.FromGrid(100, 50));
        Assert.Equal(new Position(100, 50), bounds.ToGrid(new(100, 0)));
        Assert.True(bounds.Contains(bounds.Clamp(new(-50, 30))));
        Assert.False(new MapBounds(4, 100).Contains(new(1, 1)));
    }

    /// <summary>
    /// Builds a ready snapshot from the given blocked cells; tests vary only the cells or, through
    /// with, CoordinateVerified.
    /// </summary>
    static TerrainSnapshot Terrain(params TerrainCell[] blocked) => new(true, 1, 1, [.. blocked], "Ready", true);

    /// <summary>
    /// Fixes a 50 by 50 extent, a 10 s budget and a 100000-node cap, so tests vary only the node
    /// limit and the token.
    /// </summary>
    static TerrainPathResult Path(TerrainSnapshot terrain, Position start, Position goal, int nodes = 100_000, CancellationToken token = default)
        => TerrainNavigation.FindPath(terrain, new(50, 50), start, goal, budget: TimeSpan.FromSeconds(10), maximumNodes: nodes, token: token);

    [Fact]
    public void FindPath_GoesDirectWhenClearAndAroundWallsWithoutCuttingCorners()
    {
        var direct = Path(Terrain(), new(2, 2), new(10, 2.4));
        // A clear straight line expands no nodes and returns just start and goal, keeping the
        // fractional goal coordinate.
        Assert.Equal((TerrainPathStatus.Ready, 0), (direct.Status, direct.Expanded));
        Assert.Equal([new(2, 2), new(10, 2.4)], direct.Points);

        // A wall at x 5 over y 0–8 forces the route through y 9 or beyond.
        var wall = Terrain([.. Enumerable.Range(0, 9).Select(y => new TerrainCell(5, y))]);
        var around = Path(wall, new(2, 2), new(8, 2));
        Assert.Equal(TerrainPathStatus.Ready, around.Status);
        Assert.Contains(around.Points, p => p.Y >= 9);
        // Every consecutive pair of path points must itself be a safe segment.
        Assert.All(around.Points.Zip(around.Points.Skip(1)), leg => Assert.True(TerrainNavigation.IsSafeSegment(wall, new(50, 50), leg.First, leg.Second)));

        var corner = Terrain(new(5, 4), new(4, 5));
        // Two blocked cells touching at a corner make the diagonal step between them unsafe, so
        // the path must detour with more than three points.
        Assert.False(TerrainNavigation.IsSafeSegment(corner, new(50, 50), new(4, 4), new(5, 5)));
        var detour = Path(corner, new(4, 4), new(5, 5));
        Assert.Equal(TerrainPathStatus.Ready, detour.Status);
        Assert.True(detour.Points.Count > 3);
    }

    [Fact]
    public void FindPath_ReportsWhyNoRouteCameBack()
    {
        // Eight blocked cells around (10, 10), leaving that centre cell open and enclosed.
        var ring = Terrain([.. from x in Enumerable.Range(9, 3) from y in Enumerable.Range(9, 3) where x != 10 || y != 10 select new TerrainCell(x, y)]);
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // In order: unverified coordinates, a goal outside the 50 by 50 extent, a blocked goal
        // cell, the enclosed cell, a one-node cap on a goal that needs more, and an already
        // cancelled token.
        Assert.Equal(
            [TerrainPathStatus.Unavailable, TerrainPathStatus.Unavailable, TerrainPathStatus.NoPath, TerrainPathStatus.NoPath, TerrainPathStatus.BudgetExceeded, TerrainPathStatus.Cancelled],
            new[]
            {
                Path(Terrain() with { CoordinateVerified = false }, new(2, 2), new(8, 2)),
                Path(Terrain(), new(2, 2), new(80, 2)),
                Path(ring, new(2, 2), new(9, 9)),
                Path(ring, new(2, 2), new(10, 10)),
                Path(ring, new(2, 2), new(20, 20), nodes: 1),
                Path(Terrain(), new(2, 2), new(8, 2), token: cancelled.Token),
            }.Select(r => r.Status));
    }

    [Fact]
    public void AmmoChoice_PrefersStockedThenLowestAndIgnoresSkipsThatEmptyIt()
    {
        // The first preferred id found in the second list wins; skipping 5 moves to 3; a skip that
        // would leave nothing is ignored; with no preferred match the lowest positive entry wins
        // (4 over 7, 0 dropped); with no positive entry the result is 0.
        Assert.Equal([5, 3, 5, 4, 0], new[]
        {
            AmmoChoice.Pick([5, 3], [3, 5, 7]),
            AmmoChoice.Pick([5, 3], [3, 5, 7], new HashSet<int> { 5 }),
            AmmoChoice.Pick([5], [5], new HashSet<int> { 5 }),
            AmmoChoice.Pick([9], [7, 4, 0]),
            AmmoChoice.Pick([1], [0, -1]),
        });
    }
}
