/*
 * Application entry: App.xaml opens LoginWindow at start and holds the brushes and the dialog style
 * that the windows look up by name.
 */
using System.Windows;

namespace SolneNo.Desktop;

public partial class App : Application
{
}
