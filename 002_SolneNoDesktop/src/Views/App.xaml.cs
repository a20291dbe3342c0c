/*
 * Application entry: at start it opens LoginWindow; App.xaml holds the brushes and the dialog style
 * that the windows look up by name.
 */
using System.Windows;
using SolneNo.Desktop.Views;

namespace SolneNo.Desktop;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new LoginWindow().Show();
    }
}
