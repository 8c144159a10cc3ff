/*
 * Positional records for quest rewards, item sources, required and optional equipment, and a quest
 * run's stage; records with equal fields compare equal.
 */
namespace Wellatra.Core;

using System.Text.Json;

/// <summary>
/// Checks and RawChecks default to null, and as lists they compare by reference, not by content.
/// </summary>
public record QuestReward(string Kind, int ItemId, long Amount, string Name = "", bool Potential = false, long Deviation = 0, List<QuestRequirement>? Checks = null, bool Unlock = false, List<Dictionary<string, JsonElement>>? RawChecks = null);

public record QuestItemSource(string ItemKind, int ItemId, string Method, int TargetTypeId, List<int> MapIds, string Evidence, int ConditionId = 0);
public record QuestEquipment(string ItemKind, int ItemId, int SlotType, long Amount);
public record QuestEquipmentOption(string ItemKind, int ItemId, int SlotType, long MaximumAdd);
public record QuestRun(int QuestId, long Revision, string Stage, string Reason = "");
