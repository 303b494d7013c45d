/*
 * Turns one day's half-hour activity codes into text for each form cell, one cell per slot or one
 * per hour, mapping codes through the profile's symbols and adding a warning for each cell it
 * leaves unwritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace RenriLor.WorkRest.Core;

public static class FormWriteRules
{
    /// <summary>
    /// Bir günün 48 yarım saatlik kodunu formun hücre metinlerine çevirir.
    /// Saatlik formlarda iki yarım saat tek hücrede birleştirilir; yazılamayan
    /// hücreler için uyarı eklenir.
    /// </summary>
    public static IReadOnlyList<CellWrite> CellValues(FormProfile profile, GridProfile grid, string slots,
                                                      List<string> warnings)
    {
        if (slots.Length != DayConverter.SlotCount) throw new ArgumentException("A day must have 48 slots.");
        // Hourly grids get 24 cells, each built from two neighbouring slots; for example, cell 5
        // reads slots 10 and 11.
        int cellCount = grid.Granularity == GridGranularity.HalfHour ? DayConverter.SlotCount : 24;
        var cells = new CellWrite[cellCount];
        for (int cell = 0; cell < cellCount; cell++)
        {
            if (grid.Granularity == GridGranularity.HalfHour)
            {
                cells[cell] = ToText(profile, slots[cell], cell, warnings);
                continue;
            }

            char first = slots[2 * cell], second = slots[2 * cell + 1];
            if (first == second)
            {
                // Equal halves, including a pair of '?' codes, go through the normal symbol
                // lookup.
                cells[cell] = ToText(profile, first, cell, warnings);
            }
            else if (first == '?' || second == '?')
            {
                // A pair with exactly one unknown half is not resolved to either code, and the
                // cell is marked unwritable.
                warnings.Add($"Saat {cell:00}: yarım saatin biri bilinmiyor ({first}/{second}); hücre yazılmadı.");
                cells[cell] = new CellWrite(false);
            }
            else if (IsWork(first) && IsWork(second))
            {
                // İki farklı çalışma kodunda 'X' olmayan kod yazılır.
                cells[cell] = ToText(profile, first != 'X' ? first : second, cell, warnings);
            }
            else
            {
                // Yarım saatlik çalışma tam saat hücresine sığmaz; profilde yarım saat
                // sembolü varsa o yazılır, yoksa hücre uyarıyla boş bırakılır.
                if (profile.HalfHourSymbol is { } half) cells[cell] = new CellWrite(true, half.Trim());
                else
                {
                    // This branch also handles any other differing pair, such as a work code next
                    // to a rest code, or two different non-work codes.
                    warnings.Add($"Saat {cell:00}: yarım saat çalışma ({first}/{second}); profilde yarım " +
                                 "saat sembolü yok, hücre yazılmadı.");
                    cells[cell] = new CellWrite(false);
                }
            }
        }
        return cells;
    }

    /// <summary>
    /// Only these four codes count as work when two halves differ; any other differing pair goes to
    /// the half-hour symbol branch.
    /// </summary>
    static bool IsWork(char c) => c is 'B' or 'D' or 'M' or 'X';

    static CellWrite ToText(FormProfile profile, char code, int index, List<string> warnings)
    {
        // The profile's blank code gives a writable cell with no text, so it never needs a symbol
        // rule.
        if (code == profile.BlankCode) return new CellWrite(true);
        // The first matching rule wins if several share a code; the warning uses index + 1, so
        // cells are numbered from 1.
        var rule = profile.Symbols.FirstOrDefault(r => r.Code == code);
        if (rule is null)
        {
            warnings.Add($"Hücre {index + 1}: '{code}' için form sembolü tanımlı değil; hücre yazılmadı.");
            return new CellWrite(false);
        }
        return new CellWrite(true, rule.Symbol.Trim());
    }
}
