/*
 * Plain data holder for a pump address, side and checked flag.
 */
namespace Eco.ViewModels
{
    public class FindPumpVM
    {
        public int Address { get; set; }
        public string Side { get; set; }
        public bool IsCheckedGG { get; set; }
    }
}
