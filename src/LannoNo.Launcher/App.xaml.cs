using System.Windows;

namespace LannoNo.Launcher;

public partial class App : Application
{
}
