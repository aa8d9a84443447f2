/*
 * Declares a void delegate type with no parameters.
 */
namespace Eco.ViewModels
{
    public delegate void ValidateItem();
}
