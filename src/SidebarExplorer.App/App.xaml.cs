using System.Windows;

namespace SidebarExplorer.App;

public partial class App : Application
{
}
