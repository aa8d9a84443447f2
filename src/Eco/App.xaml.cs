using System.Windows;

namespace Eco;

/// <summary>
/// Логика взаимодействия для App.xaml
/// </summary>
public partial class App : System.Windows.Application
{
}
