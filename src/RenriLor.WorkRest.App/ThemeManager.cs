using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace RenriLor.WorkRest.App;

public static class ThemeManager {
  /// <summary>
  /// Starts true, but no brushes exist until Apply runs.
  /// </summary>
  public static bool Dark { get; private set; } = true;
  // The palette applies to every screen at once: panels bind these colour tokens and the theme toggle swaps them.
  private static readonly (string Key, string DarkValue, string LightValue)[] Palette = [
    ("Navy", "#0B1424", "#EEF2F7"), ("Surface", "#132238", "#FFFFFF"), ("Accent", "#30D5C8", "#14A89C"),
    ("Ink", "#E6EDF5", "#132238"), ("Muted", "#A5B8CC", "#51657B"), ("Line", "#244B5A", "#C5D1DE"),
    ("HeadBack", "#0B1424", "#DCE5EF"), ("ButtonBack", "#132238", "#35557A"), ("Alt", "#192B42", "#F3F6FA"),
    ("TableHead", "#1B3049", "#DCE5EF"), ("TableHeadHover", "#326A74", "#C4D6E6"),
    ("LogoBack", "#132238", "#E4ECF5"), ("LogoLine", "#132238", "#E4ECF5"),
    ("StripBack", "#2A2616", "#FFF4D6"), ("StripLine", "#7A6420", "#E6C877"), ("StripText", "#F1CF8B", "#6B4E0A"),
    // greyish, inert states: clearly passive/disabled. TabHover: menu/button hover greyish blue-white; DisabledBack: disabled controls readable grey.
    ("TabHover", "#1E3A4D", "#E3EBF4"), ("DisabledBack", "#26303D", "#DCE3EB"),
  ];
  // Banner gradient colour points follow the theme (dark blue / pale).
  public static void ApplyColors(bool dark) {
    // Banner points are stored as Color values, unlike the palette's brushes, so anything reading
    // them gets a Color.
    Application.Current.Resources["BannerA"] = (Color)ColorConverter.ConvertFromString(dark ? "#132238" : "#E4ECF5");
    Application.Current.Resources["BannerB"] = (Color)ColorConverter.ConvertFromString(dark ? "#1E3A4D" : "#D2E6EC");
  }
  public static void Apply(bool dark) {
    Dark = dark;
    ApplyColors(dark);
    // Each call replaces the resources with new brushes; only DynamicResource or
    // SetResourceReference users pick up the change, StaticResource users keep the old brush.
    foreach ((string key, string darkValue, string lightValue) in Palette)
      Application.Current.Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? darkValue : lightValue));
  }
  /// <summary>
  /// A resource reference rather than a fixed brush, so the text recolours when the theme changes
  /// later.
  /// </summary>
  public static TextBlock StatusText() { var t = new TextBlock { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap }; t.SetResourceReference(TextBlock.ForegroundProperty, "Accent"); return t; }
  // Grids take their colours from the theme tokens, so they follow the theme.
  public static void StyleGrid(DataGrid g) { g.SetResourceReference(Control.BackgroundProperty, "Surface"); g.SetResourceReference(DataGrid.RowBackgroundProperty, "Surface"); g.SetResourceReference(Control.ForegroundProperty, "Ink"); g.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "Line"); }
}
