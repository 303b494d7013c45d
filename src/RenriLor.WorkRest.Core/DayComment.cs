using System.Text.RegularExpressions;

namespace RenriLor.WorkRest.Core;

public static partial class DayComment
{
    /// <summary>True for an empty note or the list this app writes itself ("S + P").</summary>
    public static bool IsAuto(string comment)
        => string.IsNullOrWhiteSpace(comment) || AutoPattern().IsMatch(comment.Trim());

    [GeneratedRegex("^[SPAMDB]( \\+ [SPAMDB])*$")]
    private static partial Regex AutoPattern();

    /// <summary>Which conditions the day was spent on: sea or port from the vessel states, and
    /// bunkering, drill and manoeuvre recorded in the day, in the order they first occur.</summary>
    public static string For(DateOnly day, string slots, IReadOnlyList<VesselStateChange> states)
    {
        // Sorted so LastOrDefault picks the state in effect at each slot's start.
        var ordered = states.OrderBy(s => s.EffectiveLocal).ToList();
        var words = new List<string>();
        for (var i = 0; i < slots.Length; i++)
        {
            var c = slots[i];
            if (c is '?') continue;
            string word;
            // Bunkering, drill and manoeuvre are written as their own letter. Rest and X slots
            // take sea or port from the vessel state.
            if (c is 'B' or 'D' or 'M') word = c.ToString();
            else
            {
                var time = day.ToDateTime(TimeOnly.MinValue).AddMinutes(i * 30);
                var state = ordered.LastOrDefault(s => s.EffectiveLocal <= time);
                // Slots before the first recorded state add no word.
                if (state is null) continue;
                word = state.Position == ShipPosition.Sea ? "S" : "P";
            }
            // Each word appears once, in order of first occurrence.
            if (!words.Contains(word)) words.Add(word);
        }
        return string.Join(" + ", words);
    }
}
