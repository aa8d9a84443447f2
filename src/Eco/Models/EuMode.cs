/*
 * Four modes with explicit values 0 to 3, so the numbers stay fixed if members are reordered.
 */
namespace Eco.Models
{
    public enum EuMode
    {
        Off = 0,
        Separated = 1,
        CombineA = 2,
        CombineB = 3,
    }
}
