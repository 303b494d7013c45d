/*
 * Contract that judges activity intervals within a time window against a split-rest policy.
 */
namespace RenriLor.WorkRest.Core;

public interface ISplitRestEvaluator
{
    SplitRestResult Evaluate(IReadOnlyList<ActivityInterval> rows, DateTimeOffset from, DateTimeOffset to,
        SplitRestPolicy policy);
}
