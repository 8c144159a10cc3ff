/*
 * Immutable records of captain and slot state; the only logic is the captain's derived health
 * percentage.
 */

namespace Wellatra.Core;

/// <summary>
/// Perks defaults to null rather than an empty list, so readers must handle null.
/// </summary>
public record CaptainInfo(
    string Id,
    string Name = "",
    string MiddleName = "",
    string Gender = "",
    string BaseType = "",
    int Level = 0,
    int Rarity = 0,
    double RarityMultiplier = 0,
    long CurrentXp = 0,
    long MinXp = 0,
    long MaxXp = 0,
    long CurrentHp = 0,
    long MaxHp = 0,
    long MinutesUntilFullHealth = 0,
    int Power = 0,
    int Luck = 0,
    List<string>? Perks = null,
    int MaxPerks = 0,
    bool Available = false,
    bool Commissioned = false,
    int ManeuverId = 0)
{
    /// <summary>
    /// Returns 0 when MaxHp is zero or negative, which avoids division by zero, and otherwise
    /// clamps the result to 0–100: 37 of 50 gives 74, and 150 of 100 gives 100.
    /// </summary>
    public double HealthPercent => MaxHp <= 0
        ? 0
        : Math.Clamp(CurrentHp * 100.0 / MaxHp, 0, 100);
}

public record CaptainSlot(
    int SlotId,
    string CaptainId = "0",
    string Status = "",
    string TaskType = "NONE",
    int TaskId = 0,
    long RemainingSeconds = 0,
    bool Permanent = false,
    int RentBuffId = 0,
    long ObservedAtMs = 0);
