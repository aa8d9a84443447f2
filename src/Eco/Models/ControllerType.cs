/*
 * Enumerates three controller kinds, one of them UNDEFINED, with default values 0, 1 and 2.
 */
namespace Eco.Models
{
    public enum ControllerType
    {
        OLD_ECO,
        ECO_NEW,
        UNDEFINED,
    }
}
