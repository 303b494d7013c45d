/*
 * Turns a crew member's daily half-hour logs and the findings from RestRules.Evaluate into a
 * per-day compliance summary for a date range. Summarize first works out each fully known day's
 * rest and its trailing seven-day rest total. It then sorts the findings into breaches and
 * questions keyed by day, adds seven-day shortfalls, and builds one DayIssue per flagged day with
 * a short verdict from Summary. Text and F render finding lines and hours in the language Lang
 * selects.
 */
using System.Globalization;

namespace RenriLor.WorkRest.Core;

public static class ComplianceReview
{
    public const string DrillNoteTr = "Bu gün talim (D) var; telafi dinlenmesi verildiyse açıklamaya yazın.";
    public static string DrillNote => Lang.T(DrillNoteTr, "There is a drill (D) on this day; if compensatory rest was given, write it in the explanation.");

    public static MonthSummary Summarize(IReadOnlyList<DailyLog> logs, DateOnly from, DateOnly to,
        IReadOnlyDictionary<DateOnly, double>? prior = null)
    {
        // ToDictionary throws if two logs share a Day, so callers must pass at most one log per
        // day.
        var byDay = logs.ToDictionary(l => l.Day);
        // Known rest for a day is null if the logged day has any '?' slot. A day without a log
        // falls back to prior, and is null if absent there too.
        double? Rest(DateOnly x)
        {
            if (byDay.TryGetValue(x, out var log)) return log.Slots.Contains('?') ? null : log.RestHours;
            return prior is not null && prior.TryGetValue(x, out var h) ? h : null;
        }
        var findings = RestRules.Evaluate(logs, from, to);
        var issues = new Dictionary<DateOnly, List<string>>();      // confirmed breach
        var questions = new Dictionary<DateOnly, List<string>>();   // confirms a limit, does not state a breach
        var dailyRest = new Dictionary<DateOnly, double>();
        var weekRest = new Dictionary<DateOnly, double>();
        foreach (var d in Days(from, to))
            if (byDay.TryGetValue(d, out var log) && !log.Slots.Contains('?'))
            {
                dailyRest[d] = log.RestHours;
                // The window is the day itself and the six days before it, and the total is kept
                // only when all seven are known. Example: seven days of 11 hours each give 77,
                // which just meets the minimum.
                var spans = Enumerable.Range(0, 7).Select(i => Rest(d.AddDays(-i))).ToList();
                if (spans.All(w => w is not null)) weekRest[d] = spans.Sum(w => w!.Value);
            }
        foreach (var f in findings)
        {
            if (f.Code == "WEEK_REST") continue;   // the week's days are charged below
            // A daily rest finding is charged to the day of its last half hour, so one ending at
            // 00:00 maps to 23:30 of the previous day. Other findings go to the day they start.
            var key = f.Code is "DAILY_REST" or "WEEK_REST"
                ? DateOnly.FromDateTime(f.EndLocal.AddMinutes(-30))
                : DateOnly.FromDateTime(f.StartLocal);
            if (key < from || key > to) continue;
            if (f.Code == "WINDOW_REST" && dailyRest.TryGetValue(key, out var rest) && rest < 10)
                continue;   // daily rest already quoted; the 24-hour count is the same fact
            // Daily rest and continuous work are breaches. Rolling-window, unbroken-rest and
            // split-rest findings, and any other code, only raise questions.
            var dict = f.Code is "DAILY_REST" or "WEEK_REST" or "CONTINUOUS_WORK" ? issues : questions;
            if (!dict.TryGetValue(key, out var list)) dict[key] = list = [];
            list.Add(Text(f));
        }
        foreach (var (d, hours) in weekRest)
            if (hours < 77)
            {
                if (!issues.TryGetValue(d, out var list)) issues[d] = list = [];
                // Inserted first so the seven-day shortfall leads the day's reasons.
                list.Insert(0, Lang.T($"7 günlük dinlenme {F(hours)} saat (en az 77).",
                    $"7-day rest {F(hours)} hours (minimum 77)."));
            }
        var days = new List<DayIssue>();
        foreach (var d in issues.Keys.Concat(questions.Keys).Distinct().Order())
        {
            // A day with any breach is a Violation, even if it also has questions.
            var violation = issues.ContainsKey(d);
            var reasons = new List<string>();
            if (issues.TryGetValue(d, out var a)) reasons.AddRange(a);
            if (questions.TryGetValue(d, out var b)) reasons.AddRange(b);
            // A day without a log gets an empty slot string, so Summary names no work and no drill
            // note is added.
            var slots = byDay.TryGetValue(d, out var log) ? log.Slots : "";
            if (slots.Contains('D')) reasons.Add(DrillNote);
            // Unknown daily rest defaults to 24, so Summary never quotes a daily shortfall it
            // cannot show. The count is of breaches for a violation and of questions otherwise.
            days.Add(new DayIssue(d, violation ? DayIssueKind.Violation : DayIssueKind.Warning, reasons,
                Summary(slots, violation, dailyRest.GetValueOrDefault(d, 24),
                    weekRest.TryGetValue(d, out var x) ? x : null,
                    violation ? a!.Count : b!.Count)));
        }
        // Logged days include those with '?' slots, so the day count and work hours cover them
        // while the rest minima do not.
        var logged = Days(from, to).Where(byDay.ContainsKey).ToList();
        return new MonthSummary(
            logged.Count,
            logged.Sum(d => byDay[d].WorkHours),
            dailyRest.Count > 0 ? dailyRest.Values.Min() : null,
            weekRest.Count > 0 ? weekRest.Values.Min() : null,
            days);
    }

    /// <summary>Two halves: what the day was spent on and what the rest rules made of it. A drill
    /// is named as drill even though it counts as work.</summary>
    private static string Summary(string slots, bool hasIssue, double rest, double? week, int count)
    {
        var work = new List<string>();
        if (slots.Contains('M')) work.Add(Lang.T("manevra", "manoeuvre"));
        if (slots.Contains('B')) work.Add(Lang.T("bunker", "bunkering"));
        if (slots.Contains('D')) work.Add(Lang.T("talim", "drill"));
        // The most specific breach wins: daily rest under 10 first, then a seven-day total under
        // 77, else a count. Example: rest 12 with week 70 gives the seven-day text, and rest 12
        // with week 80 gives "2 rule violations" for two breaches.
        var verdict = hasIssue
            ? (rest < 10
                ? Lang.T($"günlük dinlenme {F(rest)} saat (en az 10)", $"daily rest {F(rest)} hours (minimum 10)")
                : (week is < 77
                ? Lang.T($"7 günlük dinlenme {F(week!.Value)} saat (en az 77)", $"7-day rest {F(week.Value)} hours (minimum 77)")
                : Lang.T($"{count} kural ihlali", $"{count} rule violations")))
            : Lang.T($"{count} kayan 24 saat kontrolü uyarısı", $"{count} rolling 24-hour warnings");
        // Work words are joined, e.g. "manoeuvre + drill day · " before the verdict; with no M, B
        // or D slot only the verdict is returned.
        return (work.Count > 0 ? string.Join(" + ", work) + Lang.T(" günü · ", " day · ") : "") + verdict;
    }

    private static string Text(RuleFinding f)
    {
        var when = $"{f.StartLocal:dd.MM HH:mm}–{f.EndLocal:dd.MM HH:mm}";
        return f.Code switch
        {
            "DAILY_REST" => Lang.T($"Günlük dinlenme {F(f.Hours)} saat (en az 10).", $"Daily rest {F(f.Hours)} hours (minimum 10)."),
            "WEEK_REST" => Lang.T($"7 günlük dinlenme {F(f.Hours)} saat (en az 77).", $"7-day rest {F(f.Hours)} hours (minimum 77)."),
            "CONTINUOUS_WORK" => Lang.T($"{when}: {F(f.Hours)} saat kesintisiz çalışma (en fazla 14).", $"{when}: {F(f.Hours)} hours of continuous work (maximum 14)."),
            "WINDOW_REST" => Lang.T($"{when}: 24 saatlik dönemde {F(f.Hours)} saat dinlenme (en az 10).", $"{when}: {F(f.Hours)} hours of rest in the 24-hour period (minimum 10)."),
            "CONTINUOUS_REST" => Lang.T($"{when}: en uzun kesintisiz dinlenme {F(f.Hours)} saat (en az 6).", $"{when}: longest unbroken rest {F(f.Hours)} hours (minimum 6)."),
            "SPLIT_REST" => Lang.T($"{when}: en uzun iki dinlenme parçasının toplamı {F(f.Hours)} saat (en az 10, en fazla 2 parça).", $"{when}: the two longest rest periods total {F(f.Hours)} hours (minimum 10, at most 2 periods)."),
            _ => $"{when}: {f.Code} {F(f.Hours)}"
        };
    }
    /// <summary>
    /// Prints up to one decimal with the culture's separator: 9.5 is "9.5" in English and "9,5" in
    /// Turkish, and 10.0 is "10".
    /// </summary>
    private static string F(double h) => h.ToString("0.#", CultureInfo.GetCultureInfo(Lang.English ? "en-GB" : "tr-TR"));
    private static IEnumerable<DateOnly> Days(DateOnly from, DateOnly to)
    {
        // Both ends are included; nothing is yielded when from is after to.
        for (var d = from; d <= to; d = d.AddDays(1)) yield return d;
    }
}
