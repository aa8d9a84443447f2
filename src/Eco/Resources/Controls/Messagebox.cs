/*
 * Shows a standard message box whose icon follows the application's message type; Information and
 * any unlisted value get the information icon.
 */
using System.Windows;

namespace Eco.Resources.Controls
{
    public static class Messagebox
    {
        public enum MessageType
        {
            Error,
            Information,
            ConfirmationWithYesNo,
            Warning,
        }

        public static MessageBoxResult Show(string caption, string text, MessageBoxButton button, MessageType type)
        {
            MessageBoxImage image;
            switch (type)
            {
                case MessageType.Error:
                    image = MessageBoxImage.Error;
                    break;
                case MessageType.ConfirmationWithYesNo:
                    image = MessageBoxImage.Question;
                    break;
                case MessageType.Warning:
                    image = MessageBoxImage.Warning;
                    break;
                default:
                    image = MessageBoxImage.Information;
                    break;
            }
            // This wrapper takes caption before text, while MessageBox.Show takes text first,
            // hence the swapped order here.
            return MessageBox.Show(text, caption, button, image);
        }
    }
}
