/*
 * Shows an editable card for the vessel name and IMO/flag, two values written to the Excel form
 * header. Both boxes are filled from VesselSettingsStore on construction and on each Refresh, and
 * each box saves when it loses focus. Save loads the current settings and replaces only these two
 * fields. IO and access failures are shown in the status line instead of being thrown. Changed
 * fires only after a save succeeds.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenriLor.WorkRest.Core;
using RenriLor.WorkRest.Infrastructure;

namespace RenriLor.WorkRest.App;

public sealed class VesselCard : Border
{
    public event System.Action? Changed;
    private readonly VesselSettingsStore store;
    private readonly TextBox vessel;
    private readonly TextBox imo;
    private readonly TextBlock status;
    public VesselCard(VesselSettingsStore store)
    {
        this.store = store; SetResourceReference(BackgroundProperty, "Surface");
        CornerRadius = new(10); Padding = new(16); Margin = new(0, 0, 0, 14);
        vessel = new() { Margin = new(0, 4, 0, 0) }; imo = new() { Margin = new(0, 4, 0, 0) }; status = ThemeManager.StatusText();
        foreach (var box in new[] { vessel, imo })
        {
            box.Padding = new(6); box.Foreground = new SolidColorBrush(Color.FromRgb(11, 20, 36));
            box.Background = new SolidColorBrush(Color.FromRgb(230, 237, 245));
            // Leaving either box triggers a save, even when the text is unchanged.
            box.LostFocus += (_, _) => Save();
        }
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 10, 0, 0) };
        var left = new StackPanel { Width = 260 };
        left.Children.Add(new TextBlock { Text = Lang.T("Gemi adı (formdaki gibi)", "Vessel name (as on the form)") }); left.Children.Add(vessel);
        var right = new StackPanel { Width = 260, Margin = new(16, 0, 0, 0) };
        right.Children.Add(new TextBlock { Text = Lang.T("IMO no / Bayrak", "IMO no / Flag") }); right.Children.Add(imo);
        row.Children.Add(left); row.Children.Add(right);
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = Lang.T("Gemi bilgileri", "Vessel details"), FontSize = 18, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = Lang.T("Excel formunun başlığına yazılır.", "Written to the Excel form header."), Opacity = .8, Margin = new(0, 4, 0, 0) });
        panel.Children.Add(row);
        panel.Children.Add(status); Child = panel;
        Refresh();
    }
    public void Refresh()
    {
        var value = store.Load(); vessel.Text = value.Vessel; imo.Text = value.ImoFlag;
    }
    private void Save()
    {
        try
        {
            // Loading first and using with keeps the other stored settings fields intact.
            store.Save(store.Load() with { Vessel = vessel.Text.Trim(), ImoFlag = imo.Text.Trim() });
            // Clearing status removes any earlier error message once a save succeeds.
            status.Text = ""; Changed?.Invoke();
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            status.Text = Lang.T("Gemi bilgisi kaydedilemedi: ", "Vessel details could not be saved: ") + ex.Message;
        }
    }
}

/// <summary>
/// A plain holder of three settable strings, each defaulting to empty.
/// </summary>
public sealed class SymbolRow
{
    public string Symbol { get; set; } = ""; public string Code { get; set; } = ""; public string Label { get; set; } = "";
}
