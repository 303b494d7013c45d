/*
 * Wraps one parsed crew row from a spreadsheet for a selectable list, exposing display texts for
 * sheet, name, days aboard and violation count, and raising change notification only for the
 * selection flag.
 */
using System.ComponentModel;
using System.Globalization;
using RenriLor.WorkRest.Core;
using RenriLor.WorkRest.Infrastructure;

namespace RenriLor.WorkRest.App;

public sealed class ExcelCrewItem : INotifyPropertyChanged
{
    /// <summary>
    /// Every row starts selected.
    /// </summary>
    private bool selected = true;
    public ExcelCrewItem(EngCrewRow row) => Row = row;
    public EngCrewRow Row { get; }
    public bool Selected { get => selected; set { selected = value; PropertyChanged?.Invoke(this, new(nameof(Selected))); } }
    public string Sheet => Row.SheetTitle;
    /// <summary>
    /// A blank name shows the rank instead.
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(Row.Month.Crew.Name)
        ? $"({Row.Month.Crew.Rank} — {Lang.T("isim yok", "no name")})"
        : Row.Month.Crew.Name;
    public string Aboard => $"{Row.DaysAboard} {Lang.T("gün", "days")}";
    /// <summary>
    /// Zero or fewer violation days show a "none" text.
    /// </summary>
    public string Issues => Row.ViolationDays > 0 ? Row.ViolationDays.ToString(CultureInfo.InvariantCulture) : Lang.T("yok", "none");
    public event PropertyChangedEventHandler? PropertyChanged;
}
