using System.Windows;

namespace LannoNo.Setup;

public partial class App : Application
{
}
