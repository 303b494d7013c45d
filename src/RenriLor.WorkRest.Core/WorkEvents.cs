namespace RenriLor.WorkRest.Core;

/// <summary>Çalışma olaylarının (WorkEvent) çizelgeye uygulanması ve çizelgedeki blokların listelenmesi.</summary>
public static class WorkEvents
{
    public static string Apply(string slots, Guid crewId, DateOnly day, IEnumerable<WorkEvent> events) =>
        WorkEvent.Apply(slots, crewId, day, events);

    /// <summary>Bir çizelgenin 48 yarım saatlik dizgisinden manevra, talim ve bunker bloklarını
    /// (harf kodu ve [İlk, Bitiş) slot aralığıyla) çıkarır. Ayrı harkodlar ardışık olsa bile ayrı
    /// blok sayılır.</summary>
    public static IReadOnlyList<(char Code, int First, int End)> Runs(string slots)
    {
        var runs = new List<(char Code, int First, int End)>();
        int i = 0;
        while (i < slots.Length)
        {
            char c = slots[i];
            // Only these three codes form blocks, and 'X' and all other characters are skipped.
            if (c is 'M' or 'D' or 'B')
            {
                int j = i;
                while (j < slots.Length && slots[j] == c) j++;
                runs.Add((c, i, j));
                i = j;
            }
            else i++;
        }
        return runs;
    }

    /// <summary>
    /// Slot 48, which is an End at midnight, prints as 24:00, and slot 3 prints as 01:30.
    /// </summary>
    public static string SlotTime(int slot) => slot >= DayConverter.SlotCount
        ? "24:00" : $"{slot / 2:00}:{slot % 2 * 30:00}";
}
