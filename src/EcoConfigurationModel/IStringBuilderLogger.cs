using System.Text;

namespace EcoConfigurationModel
{
    public class IStringBuilderLogger : ILogger
    {
        private readonly StringBuilder _sb;
        public IStringBuilderLogger()
        {
            _sb = new StringBuilder();
        }
        public void AppendLine(string message) => _sb.AppendLine($"{System.DateTime.Now}{message}");
    }
}
