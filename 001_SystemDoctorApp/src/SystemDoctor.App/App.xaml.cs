using System.Windows;

namespace SystemDoctor.App;

public partial class App : Application
{
}
