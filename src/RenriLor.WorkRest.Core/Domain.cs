/*
 * Defines a crew work event: a letter code, a local start and end, the crew it applies to and an
 * optional note. Validate checks an event's rules, and Times builds its start and end from a day
 * and two clock times. Apply cuts each matching event into per-day slot ranges with
 * VesselStatus.Split and writes the event code over those slots of a crew member's slot string.
 * The enums below hold the shared categories for positions, origins and issues.
 */
namespace RenriLor.WorkRest.Core;

public sealed record WorkEvent(Guid Id, char Code, DateTime From, DateTime To,
    IReadOnlyList<Guid> Crew, string Note = "")
{
    /// <summary>
    /// Holds three of the codes Validate accepts; 'X' passes Validate but is not in this list.
    /// </summary>
    public const string NewCodes = "MDB";

    /// <summary>
    /// Any code without a case here is shown as the bare character.
    /// </summary>
    public static string Name(char code) => code switch
    {
        'M' => Lang.T("Manevra", "Manoeuvre"),
        'D' => Lang.T("Talim", "Drill"),
        'B' => Lang.T("Bunker / yakıt alma", "Bunkering"),
        'X' => Lang.T("Ek çalışma", "Extra work"),
        _ => code.ToString()
    };

    /// <summary>
    /// Throws ArgumentException at the first rule that fails and otherwise returns the same
    /// instance, so a call can be chained.
    /// </summary>
    public WorkEvent Validate()
    {
        if (Id == Guid.Empty || Code is not ('B' or 'D' or 'M' or 'X'))
            throw new ArgumentException("Olay türü geçersiz.");
        // Both ends must fall on a whole or half hour: 08:30:00 passes, while 08:15 or 08:30:10
        // throws.
        if (From.Minute % 30 != 0 || To.Minute % 30 != 0 || From.Second != 0 || To.Second != 0)
            throw new ArgumentException("Olay saatleri yarım saatlik olmalı.");
        if (To <= From) throw new ArgumentException("Olay bitişi başlangıçtan sonra olmalı.");
        // Exactly 24 hours is allowed, which is also the longest span Split accepts.
        if (To - From > TimeSpan.FromHours(24))
            throw new ArgumentException("Olay 24 saatten uzun olamaz.");
        if (Crew.Count == 0) throw new ArgumentException(Lang.T("En az bir personel seçin.", "Select at least one crew member."));
        if (Note.Length > 200) throw new ArgumentException("Not en fazla 200 karakter olabilir.");
        return this;
    }

    public static (DateTime From, DateTime To) Times(DateOnly day, TimeOnly from, TimeOnly to)
    {
        // Both ends are rounded down to the half hour; if the end is not after the start, it moves
        // to the next day, so 22:00–02:00 gives 4 hours and equal times give 24 hours.
        var f = VesselStatus.RoundDown(day.ToDateTime(from));
        var t = VesselStatus.RoundDown(day.ToDateTime(to));
        if (t <= f) t = t.AddDays(1);                      // gece yarısını geçer
        return (f, t);
    }

    /// <summary>O personel için o güne düşen kayıtlı olayları çizelgenin üstüne yazar.</summary>
    public static string Apply(string slots, Guid crewId, DateOnly day, IEnumerable<WorkEvent> events)
    {
        var a = slots.ToCharArray();
        // Events that do not list this crew member, or that have no slots on this day, are
        // skipped; where events overlap, the later one in the sequence wins.
        foreach (var e in events.Where(e => e.Crew.Contains(crewId)))
            if (VesselStatus.Split(e.From, e.To).TryGetValue(day, out var span))
                for (int i = span.First; i < span.End; i++) a[i] = e.Code;
        return new string(a);
    }
}

public enum ActivityKind { Unknown, Work, Rest }
public enum AssessmentStatus { NotValidated, InsufficientData }
public enum DayIssueKind { Violation, Warning }
public enum DayOrigin { Manual, Defined, MissingDefinition, MissingPosition, NotAboard, ClockChange }
public enum GridGranularity { HalfHour, Hour }
public enum ShipPosition { Sea, Port, Anchor }
