/*
 * Finds a ship route on a grid whose cell centres are integer coordinates. FindPath checks its
 * inputs, builds a TerrainGrid of blocked cells and enlarged harmful circles, and tries a direct
 * line first. If that fails, it runs a weighted A* search over eight neighbours, asking the grid
 * at each step whether a cell is open and whether the leg into it is clear. The finished route is
 * rechecked leg by leg with the same Clear test, and time, cancellation and a node cap are
 * enforced throughout. IsSafeSegment applies that Clear test to a single leg.
 */
using System.Diagnostics;

namespace Wellatra.Core;

/// <summary>
/// Unavailable means the inputs were rejected before any search; NoPath means the search or the leg
/// check found no passage.
/// </summary>
public enum TerrainPathStatus { Ready, Unavailable, NoPath, BudgetExceeded, Cancelled }

public sealed record TerrainPathResult(
    TerrainPathStatus Status,
    List<Position> Points,
    int Expanded,
    double ElapsedMs,
    string Reason = "")
{
    /// <summary>
    /// Set only on Ready results, this is the grid the returned points were checked against.
    /// </summary>
    internal TerrainGrid? Grid { get; init; }
}

/// <summary>
/// Engebeli alan verisinden bounded grid A* rotası üretir.
/// Hücre merkezleri tam sayı koordinatlarındadır; .5 değerleri hücre sınırlarıdır.
/// </summary>
public static class TerrainNavigation
{
    public static TerrainPathResult FindPath(
        TerrainSnapshot terrain,
        MapBounds bounds,
        Position start,
        Position goal,
        IReadOnlyList<AreaEffect>? areas = null,
        double buffer = 3,
        TimeSpan? budget = null,
        int maximumNodes = 100_000,
        CancellationToken token = default)
    {
        var watch = Stopwatch.StartNew();
        int expanded = 0;
        // Captures expanded and the stopwatch at the moment the result is built, so every exit
        // reports the work done so far.
        TerrainPathResult Result(TerrainPathStatus status, string reason, List<Position>? path = null, TerrainGrid? grid = null)
            => new TerrainPathResult(status, path ?? [], expanded, watch.Elapsed.TotalMilliseconds, reason) { Grid = grid };
        // Rejects the request if terrain is not fully loaded, bounds or endpoints are invalid or
        // off the map, or the map exceeds 4096 cells per side.
        if (!terrain.Ready || !terrain.CoordinateVerified || terrain.Status != "Ready" || !bounds.Valid || terrain.BlockedCells.Count > 200_000
            || !double.IsFinite(start.X) || !double.IsFinite(start.Y) || !double.IsFinite(goal.X) || !double.IsFinite(goal.Y)
            || !bounds.Contains(start, 0) || !bounds.Contains(goal, 0) || bounds.Width > 4096 || bounds.Height > 4096)
            return Result(TerrainPathStatus.Unavailable, "Tam ve doğrulanmış engel verisi bekleniyor");
        // The default budget is 25 ms. Building the grid counts against it, which is why the limit
        // is checked again right after.
        TimeSpan limit = budget ?? TimeSpan.FromMilliseconds(25);
        var grid = new TerrainGrid(terrain, bounds, start, areas ?? Array.Empty<AreaEffect>(), buffer);
        if (token.IsCancellationRequested) return Result(TerrainPathStatus.Cancelled, "Rota isteği iptal edildi");
        if (watch.Elapsed >= limit || maximumNodes < 1) return Result(TerrainPathStatus.BudgetExceeded, "Rota hesaplama sınırı");
        if (!grid.Valid) return Result(TerrainPathStatus.NoPath, "Alan verisi geçersiz");
        var startCell = TerrainGrid.Cell(start);
        var goalCell = TerrainGrid.Cell(goal);
        // The start only has to avoid terrain, because a ship may already stand inside a harmful
        // area; the goal must also be outside every hazard.
        if (!grid.TerrainOpen(startCell) || !grid.Open(goalCell)) return Result(TerrainPathStatus.NoPath, "Başlangıç veya hedef engel içinde");
        // If the direct line is clear, the route is just the two exact points and no cells are
        // expanded.
        if (grid.Clear(start, goal))
            return Result(TerrainPathStatus.Ready, "", [start, goal], grid);

        var frontier = new PriorityQueue<TerrainCell, double>();
        var distances = new Dictionary<TerrainCell, double>{ { startCell, 0 } };
        var previous = new Dictionary<TerrainCell, TerrainCell>();
        var closed = new HashSet<TerrainCell>();
        double Heuristic(TerrainCell cell)
        {
            int dx = Math.Abs(cell.X - goalCell.X), dy = Math.Abs(cell.Y - goalCell.Y);
            // Octile distance: for dx=3 and dy=1 this gives 3 + 0.414 = 3.414, the cost of one
            // diagonal plus two straight steps.
            return Math.Max(dx, dy) + (Math.Sqrt(2) - 1) * Math.Min(dx, dy);
        }
        frontier.Enqueue(startCell, Heuristic(startCell));
        while (frontier.TryDequeue(out var current, out _))
        {
            // Cancellation and time are polled once every 64 expansions, including before the
            // first one, since expanded starts at 0.
            if ((expanded & 63) == 0)
            {
                if (token.IsCancellationRequested) return Result(TerrainPathStatus.Cancelled, "Rota isteği iptal edildi");
                if (watch.Elapsed >= limit) return Result(TerrainPathStatus.BudgetExceeded, "Rota hesaplama süre sınırı");
            }
            // A cell can be queued several times with different priorities; only its first dequeue
            // is expanded.
            if (!closed.Add(current)) continue;
            if (++expanded > maximumNodes) return Result(TerrainPathStatus.BudgetExceeded, "Rota hücre sınırı");
            if (current == goalCell)
            {
                var cells = new List<TerrainCell> { goalCell };
                while (cells[^1] != startCell) cells.Add(previous[cells[^1]]);
                cells.Reverse();
                var points = new List<Position> { start };
                // The start cell's centre is replaced by the exact start, while the goal cell's
                // centre is kept and the exact goal is appended after it.
                points.AddRange(cells.Skip(1).Select(c => new Position(c.X, c.Y)));
                points.Add(goal);
                // Son hücre merkezinden tam hedefe geçiş de aynı sınır kontrolünden geçer.
                for (int i = 1; i < points.Count; i++)
                {
                    // This also polls every 256 legs, and reports cancellation here as
                    // BudgetExceeded.
                    if ((i & 255) == 0 && (token.IsCancellationRequested || watch.Elapsed >= limit))
                        return Result(TerrainPathStatus.BudgetExceeded, "Rota doğrulama sınırı");
                    // Consecutive equal points are skipped, for example when the goal lies exactly
                    // on its cell centre.
                    if (points[i - 1] != points[i] && !grid.Clear(points[i - 1], points[i]))
                        return Result(TerrainPathStatus.NoPath, "Yuvarlanmış başlangıç/hedef geçişi güvenli değil");
                }
                return Result(TerrainPathStatus.Ready, "", points, grid);
            }
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    if (dx == 0 && dy == 0) continue;
                    var next = new TerrainCell(current.X + dx, current.Y + dy);
                    if (closed.Contains(next) || !grid.Open(next)) continue;
                    // A diagonal step is allowed only when both orthogonal cells beside it are
                    // open, so the route never cuts a blocked corner.
                    if (dx != 0 && dy != 0 && (!grid.Open(new TerrainCell(current.X + dx, current.Y)) || !grid.Open(new TerrainCell(current.X, current.Y + dy)))) continue;
                    // The first leg starts from the exact start position rather than the start
                    // cell's centre, so it is tested with the full Clear check.
                    if (current == startCell ? !grid.Clear(start, new Position(next.X, next.Y)) : !grid.EdgeClear(current, next)) continue;
                    double cost = distances[current] + (dx != 0 && dy != 0 ? Math.Sqrt(2) : 1);
                    // A neighbour is only updated and requeued when this route to it is strictly
                    // cheaper.
                    if (distances.TryGetValue(next, out double old) && cost >= old) continue;
                    distances[next] = cost; previous[next] = current;
                    // The heuristic is weighted by 1.5, which expands fewer cells but can return a
                    // route longer than the shortest.
                    frontier.Enqueue(next, cost + Heuristic(next) * 1.5);
                }
            }
        }
        return Result(TerrainPathStatus.NoPath, "Engeller arasından hedefe geçiş yok");
    }

    /// <summary>
    /// The leg's own start serves as the grid origin, so the outward-escape rule for hazards is
    /// measured from there.
    /// </summary>
    public static bool IsSafeSegment(TerrainSnapshot terrain, MapBounds bounds, Position from, Position to,
        IReadOnlyList<AreaEffect>? areas = null, double buffer = 3)
        => terrain.Ready && terrain.CoordinateVerified && terrain.Status == "Ready" && new TerrainGrid(terrain, bounds, from, areas ?? Array.Empty<AreaEffect>(), buffer).Clear(from, to);
}

/// <summary>
/// Answers open-cell and clear-leg questions for one search, using terrain blocks, map bounds and
/// hazard circles.
/// </summary>
internal sealed class TerrainGrid(TerrainSnapshot terrain, MapBounds bounds, Position origin, IReadOnlyList<AreaEffect> areas, double buffer)
{
    private readonly HashSet<TerrainCell> _blocked = terrain.BlockedCells.ToHashSet();
    /// <summary>
    /// Only non-positive areas count as hazards. Each radius is enlarged by buffer + 2, so radius 5
    /// with buffer 3 becomes 10.
    /// </summary>
    private readonly (Position Center, double Radius)[] _hazards = areas.Where(a => !a.Positive).Select(a => (a.Position, a.Radius + buffer + 2)).ToArray();
    public bool Valid => _hazards.All(h => double.IsFinite(h.Radius) && h.Radius >= 0 && double.IsFinite(h.Center.X) && double.IsFinite(h.Center.Y));
    /// <summary>
    /// Rounds to the nearest integer, with halves going up: 2.5 gives cell 3, and -0.5 gives cell
    /// 0.
    /// </summary>
    public static TerrainCell Cell(Position p) => new((int)Math.Floor(p.X + .5), (int)Math.Floor(p.Y + .5));
    private bool Within(double x, double y)
    {
        // İzometrik haritada koordinat harita oranıyla dönüştürülüp sınırla karşılaştırılır;
        // normal haritalarda kare sınır aynen geçerlidir.
        double u = bounds.Isometric ? x + y * bounds.Width / bounds.Height : x;
        double v = bounds.Isometric ? x * bounds.Height / bounds.Width - y : y;
        return u >= 0 && v >= 0 && u <= bounds.Width && v <= bounds.Height;
    }
    public bool TerrainOpen(TerrainCell c) => Within(c.X, c.Y) && !_blocked.Contains(c);
    public bool Open(TerrainCell c)
    {
        if (!TerrainOpen(c)) return false;
        foreach (var (center, radius) in _hazards)
        {
            double dx = c.X - center.X, dy = c.Y - center.Y, d2 = dx*dx + dy*dy;
            double sx = origin.X - center.X, sy = origin.Y - center.Y, sd2 = sx*sx + sy*sy;
            // A cell inside a hazard is closed unless the origin is inside the same hazard and the
            // cell is at least as far from its centre, which allows escape outward.
            if (d2 <= radius*radius && !(sd2 <= radius*radius && d2 >= sd2)) return false;
        }
        return true;
    }
    private bool HazardClear(Position from, Position to)
    {
        double vx = to.X-from.X, vy = to.Y-from.Y, l=vx*vx+vy*vy;
        foreach (var (center, radius) in _hazards)
        {
            // sd is the leg start's distance from the hazard centre.
            double sd=from.Distance(center);
            if (sd <= radius)
            {
                // Alan içindeki merkez serbest bırakılır; sınırı deliyorsa vektör dışarı çıkıyor olmalıdır.
                if (to.Distance(center) <= sd || (from.X-center.X)*vx + (from.Y-center.Y)*vy < -.001) return false;
                continue;
            }
            // Projects the centre onto the segment, clamped to its ends. For (0,0)→(10,0) and
            // centre (5,3), t=0.5 gives the closest point (5,0), distance 3.
            double t=l<=.001?0:Math.Clamp(((center.X-from.X)*vx+(center.Y-from.Y)*vy)/l,0,1);
            double ex=from.X+t*vx-center.X, ey=from.Y+t*vy-center.Y;
            if (ex*ex+ey*ey <= radius*radius) return false;
        }
        return true;
    }
    public bool EdgeClear(TerrainCell from, TerrainCell to)
        => _hazards.Length == 0 || HazardClear(new(from.X, from.Y), new(to.X, to.Y));
    /// <summary>
    /// Checks a leg for finite values, bounds and hazards, then walks every grid cell the straight
    /// line crosses.
    /// </summary>
    public bool Clear(Position from, Position to)
    {
        if (!double.IsFinite(from.X) || !double.IsFinite(from.Y) || !double.IsFinite(to.X) || !double.IsFinite(to.Y)
            || !Within(from.X, from.Y) || !Within(to.X, to.Y) || !HazardClear(from, to)) return false;
        var current = Cell(from); var target = Cell(to);
        bool EndpointOpen(Position point, TerrainCell cell)
        {
            // Tam sınır koordinatları iki hücreyi besler; temas edilen komşu hücrelerin de açık olması gerekir.
            bool boundaryX = Math.Abs(point.X + .5 - Math.Round(point.X + .5)) < .0000000001;
            bool boundaryY = Math.Abs(point.Y + .5 - Math.Round(point.Y + .5)) < .0000000001;
            return TerrainOpen(cell)
                && (!boundaryX || TerrainOpen(new TerrainCell(cell.X - 1, cell.Y)))
                && (!boundaryY || TerrainOpen(new TerrainCell(cell.X, cell.Y - 1)))
                && (!(boundaryX && boundaryY) || TerrainOpen(new TerrainCell(cell.X - 1, cell.Y - 1)));
        }
        if (!EndpointOpen(from, current) || !EndpointOpen(to, target)) return false;

        double dx = to.X-from.X, dy = to.Y-from.Y;
        // Hücre sınırı üzerinde ilerleyen hareket, sınırın iki yanı da serbestken geçer.
        bool boundaryX = dx == 0 && Math.Abs(from.X + .5 - Math.Round(from.X + .5)) < .0000000001;
        bool boundaryY = dy == 0 && Math.Abs(from.Y + .5 - Math.Round(from.Y + .5)) < .0000000001;
        bool Covered(TerrainCell c) => TerrainOpen(c)
            && (!boundaryX || TerrainOpen(new TerrainCell(c.X - 1, c.Y)))
            && (!boundaryY || TerrainOpen(new TerrainCell(c.X, c.Y - 1)))
            && (!(boundaryX && boundaryY) || TerrainOpen(new TerrainCell(c.X - 1, c.Y - 1)));
        if (!Covered(current) || !Covered(target)) return false;
        int stepX=Math.Sign(dx), stepY=Math.Sign(dy);
        // tx and ty are the fractions of the leg at which the next vertical and horizontal cell
        // boundaries are reached. For (0.2,0)→(2.2,0): tx=0.15 with deltaX=0.5, so cells 1 and 2
        // are entered.
        double tx = stepX == 0 ? double.PositiveInfinity : (current.X + (stepX>0?.5:-.5) - from.X) / dx;
        double ty = stepY == 0 ? double.PositiveInfinity : (current.Y + (stepY>0?.5:-.5) - from.Y) / dy;
        double deltaX = stepX == 0 ? double.PositiveInfinity : 1 / Math.Abs(dx), deltaY = stepY == 0 ? double.PositiveInfinity : 1 / Math.Abs(dy);
        // The walk is capped at 100000 steps; if the target is not reached by then, the final
        // comparison returns false.
        for (int guard=0; current != target && guard < 100000; guard++)
        {
            if (Math.Abs(tx-ty) < .0000000001)
            {
                // Hücre köşesini geçen hareket, sınırın her iki yanındaki kareler serbestken başka karelere değmeden olabilir.
                if (!TerrainOpen(new TerrainCell(current.X+stepX,current.Y)) || !TerrainOpen(new TerrainCell(current.X,current.Y+stepY))) return false;
                current = new TerrainCell(current.X+stepX,current.Y+stepY);
                tx += deltaX; ty += deltaY;
            }
            else if (tx < ty) { current = new TerrainCell(current.X + stepX, current.Y); tx += deltaX; }
            else { current = new TerrainCell(current.X, current.Y + stepY); ty += deltaY; }
            if (!Covered(current)) return false;
        }
        return current == target;
    }
}
