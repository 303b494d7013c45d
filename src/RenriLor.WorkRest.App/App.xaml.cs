using System.Windows;

namespace RenriLor.WorkRest.App;

/// <summary>The program's start: App.xaml opens MainWindow and holds the language dictionary.</summary>
public partial class App : Application
{
}
