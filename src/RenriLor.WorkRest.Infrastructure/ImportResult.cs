/*
 * Holds four integer counts: new crew, updated crew, days and months.
 */
namespace RenriLor.WorkRest.Infrastructure;

public sealed record ImportResult(int NewCrew, int UpdatedCrew, int Days, int Months);
