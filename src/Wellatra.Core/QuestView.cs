/*
 * Immutable records carry a quest's display data. Record equality compares the list fields with
 * their own Equals, which for arrays and List<T> is by reference.
 */
namespace Wellatra.Core;

public sealed record QuestView(
    int Id,
    string Name,
    string Type,
    string TypeLabel,
    string Category,
    string State,
    string StateLabel,
    string Phase,
    string Description,
    IReadOnlyList<QuestObjectiveView> Objectives,
    IReadOnlyList<QuestRewardView> Rewards,
    IReadOnlyList<string> Preconditions,
    IReadOnlyList<string> FailConditions,
    string Acceptance,
    string Completion,
    int RequiredLevel,
    double Progress,
    bool Active,
    bool DetailsKnown,
    string Summary);
