/*
 * Bundles five integer counts into an immutable record compared by value.
 */
namespace RenriLor.WorkRest.Infrastructure;

public sealed record CrewDeletionInfo(int Days, int Explanations, int Schedules, int PriorDays, int Events);
