using System.Windows;

namespace PasswortSafe.WindowsClient;

/// <summary>Programmstart: öffnet das Hauptfenster (StartupUri in App.xaml).</summary>
public partial class App : Application
{
}
