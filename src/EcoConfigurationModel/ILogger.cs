/*
 * Declares a single method that takes one message string.
 */
namespace EcoConfigurationModel
{
    public interface ILogger
    {
        void AppendLine(string message);
    }
}
