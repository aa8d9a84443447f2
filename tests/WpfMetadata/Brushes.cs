// For the tests only (see PresentationCore.csproj): the WPF type name that the program's model members carry.
namespace System.Windows.Media
{
    public class SolidColorBrush
    {
    }
}
