using System.Windows;

namespace NorriLix.Desktop;

public partial class App : Application
{
}
