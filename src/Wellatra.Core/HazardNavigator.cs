/*
 * Plans movement around harmful circular map areas, ignoring positive ones. Every public method
 * first turns the areas into inflated circles; if any harmful area has a non-finite or negative
 * radius or a non-finite position, no circles are built and every method reports unsafe or
 * failure. TryEscape picks the nearest reachable point outside the hazards surrounding the ship.
 * TryWaypoint runs a shortest-path search over points ringing the relevant hazards and returns
 * only the first hop. Holds no state between calls.
 */
namespace Wellatra.Core;

/// <summary>Finds a temporary route around negative map circles without changing the safety decision.</summary>
public static class HazardNavigator
{
    private record Circle(Position Center, double Radius);

    /// <summary>
    /// Each radius grows by the buffer plus 2: radius 10 with buffer 5 becomes 17. An empty or
    /// all-positive list gives no circles, so every point and segment counts as clear.
    /// </summary>
    private static List<Circle>? Circles(IReadOnlyList<AreaEffect> areas, double buffer)
    {
        var negative = areas.Where(a => !a.Positive).ToArray();
        return negative.Any(a => !double.IsFinite(a.Radius) || a.Radius < 0 || !double.IsFinite(a.Position.X) || !double.IsFinite(a.Position.Y)) ? null
            : negative.Select(a => new Circle(a.Position, a.Radius + buffer + 2)).ToList();
    }

    public static bool IsSafePoint(Position point, IReadOnlyList<AreaEffect> areas, double buffer)
    {
        // Uses a strict comparison, so a point exactly on an inflated rim counts as inside.
        return Circles(areas, buffer) is { } circles && circles.All(c => point.Distance(c.Center) > c.Radius);
    }

    private static bool ClearSegment(Position start, Position end, IReadOnlyList<Circle> circles, bool escape)
    {
        double dx = end.X - start.X, dy = end.Y - start.Y, lengthSquared = dx * dx + dy * dy;
        foreach (Circle circle in circles)
        {
            // A segment that starts inside a circle passes only in escape mode. The end must be
            // strictly farther from the center, and the direction must not point inward, i.e. the
            // dot product of start minus center with the direction must be at least -0.001. The
            // distance to the center then grows along the whole segment, so the circle cannot be
            // re-entered.
            if (start.Distance(circle.Center) <= circle.Radius)
            {
                if (!escape || end.Distance(circle.Center) <= start.Distance(circle.Center)
                    || (start.X - circle.Center.X) * dx + (start.Y - circle.Center.Y) * dy < -0.001)
                {
                    return false;
                }

                continue;
            }
            // Projects the center onto the segment and clamps the result to its ends. A
            // near-zero-length segment tests only its start. Example: center (0,0), radius 10,
            // start (-20,5), end (20,5) gives t = 800/1600 = 0.5, closest point (0,5), distance 5,
            // so the segment is blocked.
            double t = lengthSquared <= 0.001 ? 0 : Math.Clamp(((circle.Center.X - start.X) * dx + (circle.Center.Y - start.Y) * dy) / lengthSquared, 0, 1);
            if (new Position(start.X + t * dx, start.Y + t * dy).Distance(circle.Center) <= circle.Radius)
            {
                return false;
            }
        }
        return true;
    }

    public static bool IsSafeSegment(Position start, Position end, IReadOnlyList<AreaEffect> areas, double buffer, bool escape = false)
    {
        // Escape defaults to false, so a segment starting inside any hazard is reported unsafe.
        return Circles(areas, buffer) is { } circles && ClearSegment(start, end, circles, escape);
    }

    public static bool TryEscape(Position start, MapBounds bounds, IReadOnlyList<AreaEffect> areas, double buffer, out Position destination)
    {
        // On failure, destination is left equal to start.
        destination = start;
        if (Circles(areas, buffer) is not { } circles)
        {
            return false;
        }
        List<Position> candidates = new();
        // Only circles containing the start produce candidates. Outside all hazards the list stays
        // empty and the method returns false.
        foreach (Circle circle in circles.Where(c => start.Distance(c.Center) <= c.Radius))
        {
            for (int index = 0; index < 32; index++)
            {
                double angle = index * Math.PI / 16;
                // 32 points at 11.25-degree steps, 8 units beyond the inflated radius, each passed
                // through bounds.Clamp.
                candidates.Add(bounds.Clamp(new(circle.Center.X + Math.Cos(angle) * (circle.Radius + 8), circle.Center.Y + Math.Sin(angle) * (circle.Radius + 8)), 2));
            }
        }
        // A candidate must lie outside every circle, not only the one it rings, and must be
        // reachable by an escape segment. The nearest such candidate wins.
        Position? best = candidates.Where(p => circles.All(c => p.Distance(c.Center) > c.Radius) && ClearSegment(start, p, circles, true))
            .OrderBy(start.Distance).FirstOrDefault();
        if (best is null)
        {
            return false;
        }
        destination = best;
        return true;
    }

    public static bool TryWaypoint(Position start, Position goal, MapBounds bounds, IReadOnlyList<AreaEffect> areas, double buffer, out Position waypoint)
    {
        waypoint = goal;
        // A goal inside any hazard cannot be reached, so no route is searched.
        if (Circles(areas, buffer) is not { } allCircles
            || allCircles.Any(c => goal.Distance(c.Center) <= c.Radius))
        {
            return false;
        }
        // A direct line that is clear, even one escaping from a hazard, returns true with waypoint
        // equal to goal.
        if (ClearSegment(start, goal, allCircles, true))
        {
            return true;
        }
        // Route around only the hazards the straight line crosses; the growth loop below pulls in any hazard
        // that touches one already chosen.
        List<Circle> chosen = allCircles.Where(c => !ClearSegment(start, goal, [c], false)).ToList();
        bool grew;
        do
        {
            grew = false;
            foreach (Circle circle in allCircles)
            {
                // Circles whose rims come within 8 units of a chosen circle join the set. The loop
                // repeats until nothing new is added, so whole clusters are ringed together.
                if (!chosen.Contains(circle) && chosen.Any(c => circle.Center.Distance(c.Center) <= circle.Radius + c.Radius + 8))
                {
                    chosen.Add(circle);
                    grew = true;
                }
            }
            // More than 16 circles aborts the search; this caps the graph at 16 × 16 + 2 = 258
            // points.
            if (chosen.Count > 16)
            {
                return false;
            }
        }
        while (grew);
        // Candidate points ring each chosen hazard, plus the start and the goal. Dividing by cos(pi/16) keeps the
        // chords between neighbouring ring points outside the circle.
        List<Position> points = [start, goal];
        foreach (Circle circle in chosen)
        {
            for (int index = 0; index < 16; index++)
            {
                double angle = index * Math.PI / 8;
                // Example: an inflated radius of 20 gives (22) / cos(π/16) ≈ 22.43.
                double cornerRadius = (circle.Radius + 2) / Math.Cos(Math.PI / 16);
                Position point = bounds.Clamp(new(circle.Center.X + Math.Cos(angle) * cornerRadius, circle.Center.Y + Math.Sin(angle) * cornerRadius), 2);
                // Ring points inside any circle are dropped, so only the start can lie inside a
                // hazard.
                if (allCircles.All(c => point.Distance(c.Center) > c.Radius))
                {
                    points.Add(point);
                }
            }
        }
        double[] score = Enumerable.Repeat(double.PositiveInfinity, points.Count).ToArray();
        int[] parent = Enumerable.Repeat(-1, points.Count).ToArray();
        bool[] seen = new bool[points.Count];
        score[0] = 0;
        // Dijkstra's algorithm with a linear scan for the minimum. Index 0 is the start and index
        // 1 is the goal.
        for (int round = 0; round < points.Count; round++)
        {
            int current = -1;
            for (int index = 0; index < points.Count; index++)
            {
                if (!seen[index] && (current < 0 || score[index] < score[current]))
                {
                    current = index;
                }
            }
            // The cheapest unvisited score is infinite when the goal is unreachable.
            if (current < 0 || !double.IsFinite(score[current]))
            {
                return false;
            }
            // The goal's score is final once it is selected, so the search stops.
            if (current == 1)
            {
                break;
            }
            seen[current] = true;
            for (int index = 0; index < points.Count; index++)
            {
                // Escape mode applies only to edges leaving the start, the one point that may lie
                // inside a hazard.
                if (!seen[index] && ClearSegment(points[current], points[index], allCircles, current == 0))
                {
                    double distance = score[current] + points[current].Distance(points[index]);
                    if (distance < score[index])
                    {
                        score[index] = distance;
                        parent[index] = current;
                    }
                }
            }
        }
        if (parent[1] < 0)
        {
            return false;
        }
        // Walks back from the goal until it reaches the node whose parent is the start. That node
        // is the first hop to steer toward.
        int first = 1;
        while (parent[first] != 0)
        {
            first = parent[first];
            if (first < 0)
            {
                return false;
            }
        }
        waypoint = points[first];
        return true;
    }
}
