/*
 * Immutable, init-only records nest into a quest catalogue: groups hold objectives, and spawn
 * rules hold contributors and evidence. Strings and lists default to empty, so readers need no
 * null checks unless a caller assigns null. Nullable numbers let a missing value stay apart from
 * zero.
 */
namespace Wellatra.Core;

public sealed record OfficialQuestGiver
{
    public string Name { get; init; } = "";
    public int? TypeId { get; init; }
    public string LocationText { get; init; } = "";
    /// <summary>
    /// Record equality compares list properties by reference, so two records holding equal map IDs
    /// in separate arrays are not equal.
    /// </summary>
    public IReadOnlyList<int> CandidateMapIds { get; init; } = Array.Empty<int>();
}

public sealed record AdmiralContributor
{
    public string Name { get; init; } = "";
    public int? TypeId { get; init; }
    public double? Weight { get; init; }
    public string BindingConfidence { get; init; } = "";
    public IReadOnlyList<int> CandidateMapIds { get; init; } = Array.Empty<int>();
}

public sealed record AdmiralSpawnRule
{
    public string Name { get; init; } = "";
    public int? TypeId { get; init; }
    public string World { get; init; } = "";
    public int? Threshold { get; init; }
    public string BindingConfidence { get; init; } = "";
    public IReadOnlyList<AdmiralContributor> Contributors { get; init; } = Array.Empty<AdmiralContributor>();
    public IReadOnlyList<int> CandidateMapIds { get; init; } = Array.Empty<int>();
    public string RequirementText { get; init; } = "";
    public bool Parsed { get; init; }
    public IReadOnlyList<OfficialEvidence> Evidence { get; init; } = Array.Empty<OfficialEvidence>();
}

public sealed record OfficialQuestObjective
{
    public string Kind { get; init; } = "";
    public string Text { get; init; } = "";
    public string TargetName { get; init; } = "";
    public int? TargetTypeId { get; init; }
    public IReadOnlyList<OfficialNativeBinding> NativeBindings { get; init; } = Array.Empty<OfficialNativeBinding>();
    /// <summary>
    /// A long allows counts beyond the int range.
    /// </summary>
    public long? Required { get; init; }
    public bool Supported { get; init; }
    public IReadOnlyList<string> Unknown { get; init; } = Array.Empty<string>();
}

public sealed record OfficialObjectiveGroup
{
    /// <summary>
    /// This defaults to "all" when unset, and as a plain string nothing here restricts it to known
    /// operators.
    /// </summary>
    public string Operator { get; init; } = "all";
    public IReadOnlyList<OfficialQuestObjective> Objectives { get; init; } = Array.Empty<OfficialQuestObjective>();
}
