namespace System.Windows.Media
{
    public class SolidColorBrush
    {
    }
}
