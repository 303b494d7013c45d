using System.ComponentModel;

namespace RenriLor.WorkRest.App;

/// <summary>One month of the year. Holds the number, not the name: the name depends on the
/// language and changes when the language changes. A binding can use the number (Number)
/// and show the name (Name).</summary>
public sealed class MonthItem : INotifyPropertyChanged
{
    public MonthItem(int number) => Number = number;

    public int Number { get; }

    /// <summary>
    /// Read again on every access and never stored, so raising the change event is enough to show
    /// the new language.
    /// </summary>
    public string Name => Loc.MonthName(Number);

    /// <summary>
    /// Raised only by Refresh.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Tells a binding that the name changed (after a language switch).</summary>
    public void Refresh() => PropertyChanged?.Invoke(this, new(nameof(Name)));
}
