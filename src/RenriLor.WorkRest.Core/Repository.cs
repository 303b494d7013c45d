/*
 * Declares the storage and service contracts the core uses: asynchronous repositories for crew,
 * schedule assignments, vessel state changes, daily logs, compliance acknowledgements, prior rest
 * and work events, plus the synchronous compliance engine and schedule generator. Several save
 * methods return the stored entity rather than nothing.
 */
namespace RenriLor.WorkRest.Core;

public interface ICrewRepository
{
    Task<IReadOnlyList<CrewMember>> ListAsync();
    Task SaveAsync(CrewMember crew);
}

public interface IScheduleRepository
{
    Task<IReadOnlyList<CrewSchedule>> ListAssignmentsAsync();
    Task<CrewSchedule> SaveAssignmentAsync(CrewSchedule schedule);
    Task<IReadOnlyList<VesselStateChange>> ListStatesAsync();
    Task<VesselStateChange> SaveStateAsync(VesselStateChange change);
    Task DeleteStateAsync(VesselStateChange change);
}

public interface IDailyLogRepository
{
    /// <summary>
    /// Returns null when there is no log for that crew member and day.
    /// </summary>
    Task<DailyLog?> GetAsync(Guid crewId, DateOnly day);
    Task<DailyLog> SaveAsync(DailyLog log);
    Task<IReadOnlyList<DailyLog>> SaveBatchAsync(IReadOnlyList<DailyLog> logs);
    /// <summary>
    /// Named separately from SaveAsync; it takes the full log rather than a key.
    /// </summary>
    Task DeleteManualAsync(DailyLog log);
}

public interface IComplianceEngine
{
    /// <summary>Zaman çizelgesini (ActivityInterval) verilen aralık için değerlendirir.</summary>
    Assessment Evaluate(IReadOnlyList<ActivityInterval> timeline, DateTimeOffset from, DateTimeOffset to);
}

public interface IComplianceAckRepository
{
    Task<IReadOnlyList<ComplianceAck>> ListAsync(DateOnly from, DateOnly to);
    Task SaveAsync(ComplianceAck ack);
    /// <summary>
    /// Acknowledgements are deleted by crew member and day, not by their own identity.
    /// </summary>
    Task DeleteAsync(Guid crewId, DateOnly day);
}

public interface IScheduleGenerator
{
    /// <summary>
    /// With no events given, this overload can only resolve from assignments, states and the
    /// optional manual log.
    /// </summary>
    ResolvedDay Resolve(Guid crewId, DateOnly day, IReadOnlyList<CrewSchedule> assignments,
        IReadOnlyList<VesselStateChange> states, DailyLog? manual = null);
    ResolvedDay Resolve(Guid crewId, DateOnly day, IReadOnlyList<CrewSchedule> assignments,
        IReadOnlyList<VesselStateChange> states, DailyLog? manual, IReadOnlyList<WorkEvent> events);
}

public interface IPriorRestRepository
{
    Task<IReadOnlyList<PriorRest>> ListAsync();
    /// <summary>
    /// Saves a whole list in one call, while deletion removes one crew-day at a time.
    /// </summary>
    Task SaveAsync(IReadOnlyList<PriorRest> values);
    Task DeleteAsync(Guid crewId, DateOnly day);
}

public interface IWorkEventRepository
{
    Task<IReadOnlyList<WorkEvent>> ListAsync();
    Task SaveAsync(WorkEvent e);
    Task DeleteAsync(Guid id);
}
