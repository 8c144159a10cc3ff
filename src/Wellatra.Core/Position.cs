/*
 * A point on a sea map. Positions compare by value, so two points with equal coordinates are
 * equal, and Distance gives the straight-line distance between two points.
 */
namespace Wellatra.Core;

public sealed record Position(double X, double Y)
{
    public double Distance(Position other) => Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));
}
