/*
 * Implements ILogger by collecting each message in an in-memory StringBuilder, one line per call.
 * Each line starts with the current local time, written directly before the message with no
 * separator.
 */
using System.Text;

namespace EcoConfigurationModel
{
    public class StringBuilderLogger : ILogger
    {
        private readonly StringBuilder _sb;
        public StringBuilderLogger()
        {
            _sb = new StringBuilder();
        }
        public void AppendLine(string message) => _sb.AppendLine($"{System.DateTime.Now}{message}");
    }
}
