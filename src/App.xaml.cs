using System.Windows;

namespace CyvoRix;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
