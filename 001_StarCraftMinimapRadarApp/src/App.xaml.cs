using System.Windows;

namespace StarCraftMinimapRadar.App;

public partial class App : Application
{
}
