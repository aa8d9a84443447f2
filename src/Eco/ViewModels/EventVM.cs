/*
 * Turns one event-log record into the cells of a list row: number, date, type caption, channel,
 * details and background colour. Each cell is chosen by the event type, and types without a case
 * get a fallback. Every getter reads the public Event field, so it must be set before the row is
 * shown.
 */
using System;
using System.Windows.Media;
using static Eco.Models.Pump.LorrerenAsync;

namespace Eco.ViewModels
{
    public class EventVM : EventBaseVM
    {
        public LorrerenEvent Event;

        public override int GetNumber() => Event.Number;

        /// <summary>
        /// Year-first format, so the text sorts the same way as the time.
        /// </summary>
        public override string GetDate() => Event.Date.ToString("yyyy-MM-dd HH:mm:ss");

        public override DateTime GetDateTime() => Event.Date;

        public override string GetTypeDescr()
        {
            switch (Event.EventType)
            {
                case LorrerenEventTypes.ET_CHANGED_PARAMETER_VALUE:
                    return "Изменение параметра";
                case LorrerenEventTypes.ET_CHANGED_ADJUSTMENT_RATIO:
                    return "Изменение поправочного коэффициента";
                case LorrerenEventTypes.ET_CHANGED_DATETIME:
                    return "Коррекция времени";
                case LorrerenEventTypes.ET_OCCURRED_ERROR:
                    return "Ошибка";
                case LorrerenEventTypes.ET_OCCURRED_FATAL_ERROR:
                    return "Неустранимая ошибка";
                case LorrerenEventTypes.ET_RESETTED_ERROR:
                    return "Сброс ошибки";
                case LorrerenEventTypes.ET_OVERFLOW:
                    return "Переполнение счетчика";
                case LorrerenEventTypes.ET_UNEXPECTED_ISSUE_START:
                    return "Нештатное начало выдачи";
                case LorrerenEventTypes.ET_UNEXPECTED_ISSUE_CONFIRM:
                    return "Нештатное окончание выдачи";
                // A type with no caption shows its enum name, or its number if the value is not a
                // defined member.
                default:
                    return Event.EventType.ToString();
            }
        }

        /// <summary>
        /// Parameter and clock changes have no channel, so that cell is empty; every other type,
        /// including unknown ones, shows ChannelNumber.
        /// </summary>
        public override string GetHose()
        {
            switch (Event.EventType)
            {
                case LorrerenEventTypes.ET_CHANGED_PARAMETER_VALUE:
                case LorrerenEventTypes.ET_CHANGED_DATETIME:
                    return "";
                default:
                    return Event.ChannelNumber.ToString();
            }
        }

        public override string GetDescription()
        {
            switch (Event.EventType)
            {
                case LorrerenEventTypes.ET_CHANGED_PARAMETER_VALUE:
                    // The \r\n plus a leading space puts the second and third lines under the
                    // first, slightly indented.
                    return string.Format("Номер параметра: {0}\r\n Пред. значение: {1}\r\n Новое значение: {2}",
                        Event.ParameterNumber, Event.PreviousValue, Event.AlteredValue);
                case LorrerenEventTypes.ET_CHANGED_ADJUSTMENT_RATIO:
                    return string.Format("Пред. значение: {0}\r\n Новое значение: {1}", Event.PreviousValue, Event.AlteredValue);
                case LorrerenEventTypes.ET_CHANGED_DATETIME:
                    return string.Format("Пред. время: {0:yyyy-MM-dd HH:mm:ss}\r\n Новое время: {1:yyyy-MM-dd HH:mm:ss}", Event.PreviousDate, Event.AlteredDate);
                case LorrerenEventTypes.ET_OCCURRED_ERROR:
                case LorrerenEventTypes.ET_OCCURRED_FATAL_ERROR:
                case LorrerenEventTypes.ET_RESETTED_ERROR:
                    // The code is padded to at least two digits: 5 becomes "E-05" and 123 becomes
                    // "E-123".
                    return string.Format("E-{0:00}", Event.ErrorCode);
                case LorrerenEventTypes.ET_OVERFLOW:
                case LorrerenEventTypes.ET_UNEXPECTED_ISSUE_CONFIRM:
                    // Volume is in hundredths of a litre: 1234 / 100m gives 12.34, shown with the
                    // current culture's decimal separator.
                    return string.Format("Объём: {0:0.00} л", Event.Volume / 100m);
                default:
                    // ET_UNEXPECTED_ISSUE_START and unknown types have no details.
                    return "";
            }
        }

        /// <summary>
        /// Changes are aquamarine, error resets are yellow-green, and all else, including errors,
        /// overflow, unexpected issues and unknown types, is pink.
        /// </summary>
        public override SolidColorBrush GetBackground()
        {
            switch (Event.EventType)
            {
                case LorrerenEventTypes.ET_CHANGED_PARAMETER_VALUE:
                case LorrerenEventTypes.ET_CHANGED_ADJUSTMENT_RATIO:
                case LorrerenEventTypes.ET_CHANGED_DATETIME:
                    return Brushes.Aquamarine;
                case LorrerenEventTypes.ET_RESETTED_ERROR:
                    return Brushes.YellowGreen;
                default:
                    return Brushes.Pink;
            }
        }
    }
}
