/*
 * Immutable records describing an import: ImportPlan gathers ImportPerson entries together with a
 * list of months and error strings.
 */
using RenriLor.WorkRest.Core;

namespace RenriLor.WorkRest.Infrastructure;

/// <summary>
/// Joined, Left and Existing may be null, while Slots and Comments are keyed by date.
/// </summary>
public sealed record ImportPerson(
    string Name,
    string Duty,
    bool Watchkeeper,
    string Sea,
    string Port,
    DateOnly? Joined,
    DateOnly? Left,
    DateOnly FirstMonth,
    IReadOnlyDictionary<DateOnly, string> Slots,
    IReadOnlyDictionary<DateOnly, string> Comments,
    IReadOnlyList<DateOnly> Months,
    int HalfHours,
    CrewMember? Existing);

public sealed record ImportPlan(
    IReadOnlyList<ImportPerson> People,
    IReadOnlyList<DateOnly> Months,
    IReadOnlyList<string> Errors);
