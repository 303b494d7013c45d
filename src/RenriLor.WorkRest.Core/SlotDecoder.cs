namespace RenriLor.WorkRest.Core;

public static class SlotDecoder
{
    /// <summary>Decodes one calendar day using the imported form's own symbol mapping.</summary>
    public static (string Slots, IReadOnlyList<string> Warnings) DecodeDay(FormProfile profile, GridProfile grid, IReadOnlyList<string> cells)
    {
        // Hour-block forms have 24 cells, and each fills two half-hour slots: cell index 13 fills
        // slots 26 and 27.
        int expected = grid.Granularity == GridGranularity.Hour ? 24 : DayConverter.SlotCount;
        if (cells.Count != expected) throw new ArgumentException($"Expected {expected} cells, got {cells.Count}.");
        var slots = new char[DayConverter.SlotCount];
        var warnings = new List<string>();
        for (int i = 0; i < expected; i++)
        {
            char code;
            // This is tested before ordinary symbols, and validation keeps the half-hour symbol
            // distinct from them.
            bool halfHour = SymbolMapping.IsHalfHour(profile, cells[i]);
            if (halfHour)
            {
                // A half-hour figure shows work in this hour but not which half;
                // it is recorded as unknown instead of being guessed.
                code = '?';
                warnings.Add($"Hücre {i + 1}: '{cells[i]}' yarım saat çalışma, ama hangi yarı olduğu belli değil; bilinmeyen sayıldı.");
            }
            else if (!SymbolMapping.TryTranslate(profile, cells[i], out code))
            {
                // An unmatched symbol leaves code as '?', and warnings number cells from 1.
                warnings.Add($"Tanınmayan sembol '{cells[i]}' (hücre {i + 1}).");
            }

            if (grid.Granularity != GridGranularity.Hour)
            {
                slots[i] = code;
            }
            else
            {
                slots[2 * i] = code;
                slots[2 * i + 1] = code;
            }
        }
        return (new string(slots), warnings);
    }
}
