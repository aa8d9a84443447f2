/*
 * Wraps one logged controller event, held in the Event field, and turns it into display values for
 * an event list: a row colour, a formatted timestamp, a detail text, a side and hose label, a
 * number and a type caption. Each method switches on the event type and reads only the sub-record
 * that type carries, such as the binding, error, update or parameter record. Error codes and
 * device type numbers are looked up in two static tables of Russian captions, with fallback text
 * for missing codes. Event must be set before any override is called, since each one dereferences
 * it.
 */
using EcoConfigurationModel;
using FirmwareSerializer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Eco.ViewModels
{
    public class EventEco5VM : EventBaseVM
    {
        /// <summary>
        /// Public field, so replacing the record raises no change notification.
        /// </summary>
        public EventLogItem Event;
        

        /// <summary>
        /// Device type numbers from binding, CAN error and update records, mapped to captions; read
        /// through GetDevType.
        /// </summary>
        static readonly Dictionary<int, string> DevTypes = new Dictionary<int, string>()
        {
            {1, "Датчик" },
            {2, "Модуль расширения" },
            {3, "Табло" },
            {4, "Клавиатура " },
        };

        /// <summary>
        /// The codes are sparse, with gaps such as 4 or 29, so lookups go through GetErrorInfo,
        /// which tolerates a missing entry.
        /// </summary>
        static readonly Dictionary<int, string> ErrorDescr = new Dictionary<int, string>()
        {
            {1,"ошибка реверса"},
            {2,"ошибка имп. канала А" },
            {3,"ошибка имп. канала B" },
            {5, "отпуск прерван из-за отсутствия налива продукта "},
            {7, "предыдущий отпуск был прерван отключением питания "},
            {8, "отпуск прерван по отсутствию связи с системой управления "},
            {10,"отпуск прерыван по неисправности датчика гидроветви А комбинированного канала "},
            {11,"отпуск прерыван по неисправности датчика гидроветви Б комбинированного канала "},
            {20,"контроллер работает с параметрами по умочанию"},
            {21,"неправильная конфигурация параметров"},
            {22,"неправильная конфигурация параметров"},
            {23,"ошибка работы с микросхемой fram"},
            {24,"разрушены данные блока суммарных счётчиков"},
            {25,"разрушены данные блока цен"},
            {26,"разрушены данные блока состояния ТРК"},
            {28,"таблица привязки устройств разрушена"},
            {30,"ошибка связи с модулем расширения 1"},
            {31,"ошибка связи с модулем расширения 2"},
            {32,"ошибка связи с модулем расширения 3 "},
            {33,"ошибка связи с модулем расширения 4"},
            {34,"ошибка связи с модулем расширения 5"},
            {46,"отсутствие связи с табло 1 стороны A"},
            {47,"отсутствие связи с табло 2 стороны A"},
            {48,"отсутствие связи с табло 1 стороны B"},
            {49,"отсутствие связи с табло 2 стороны B"},
            {50,"отсутствие связи с ДРТ1 сторона А"},
            {51,"отсутствие связи с ДРТ2 сторона А"},
            {52,"отсутствие связи с ДРТ3 сторона А"},
            {53,"отсутствие связи с ДРТ4 сторона А"},
            {54,"отсутствие связи с ДРТ5 сторона А"},
            {55,"отсутствие связи с ДРТ6 сторона А"},
            {56,"отсутствие связи с ДРТ1 сторона B"},
            {57,"отсутствие связи с ДРТ2 сторона B"},
            {58,"отсутствие связи с ДРТ3 сторона B"},
            {59,"отсутствие связи с ДРТ4 сторона B"},
            {60,"отсутствие связи с ДРТ5 сторона B"},
            {61,"отсутствие связи с ДРТ6 сторона B"},
        };
        /// <summary>
        /// Falls back to the Russian text for "not defined" when the number is missing from
        /// DevTypes, so an unknown type never throws.
        /// </summary>
        private string GetDevType(int type)
        {
            if (DevTypes.ContainsKey(type))
                return DevTypes[type];
            return "не определен";

        }
        /// <summary>
        /// Falls back to the Russian word for "none" when the code has no entry; code 4, for
        /// example, yields that fallback.
        /// </summary>
        private string GetErrorInfo(int ecode)
        {
            if (ErrorDescr.ContainsKey(ecode))
                return ErrorDescr[ecode];
            return "нет";

        }
        /// <summary>
        /// Successful device, update and parameter events are aquamarine; failures and errors are
        /// pink; error release is yellow-green; power on and off are yellow; any other type is
        /// white.
        /// </summary>
        public override SolidColorBrush GetBackground()
        {
            switch(Event.EvtType)
            {
                case EventTypes.EVT_ADD_DEVICE_SUCCESS:
                case EventTypes.EVT_REMOVE_DEVICE_SUCCESS:
                case EventTypes.EVT_UPDATE_SOFTWARE_START:
                case EventTypes.EVT_UPDATE_SOFTWARE_END:
                case EventTypes.EVT_CHANGE_PARAMETERS_SUCCCESS:
                    return Brushes.Aquamarine;
                case EventTypes.EVT_ADD_DEVICE_FAIL:
                case EventTypes.EVT_REMOVE_DEVICE_FAIL:
                case EventTypes.EVT_ERROR_OCCURED:
                case EventTypes.EVT_FATAL_ERROR_OCCURED:
                case EventTypes.EVT_CHANGE_PARAMETERS_FAIL:
                case EventTypes.EVT_HARDWARE_ERROR_OCCURED:
                case EventTypes.EVT_POWER_DOWN_DURING_FILIING:
                case EventTypes.EVT_USER_ERROR_OCCURED:
                    return Brushes.Pink;
                case EventTypes.EVT_ERROR_RELEASE:
                    return Brushes.YellowGreen;
                case EventTypes.EVT_POWER_ON:
                case EventTypes.EVT_POWER_DOWN:
                    return Brushes.Yellow;
                case EventTypes.EVT_TAMPER_TRIGGER:
                    // An opened case is coloured pink like an error, and a closed one yellow-green
                    // like a released error.
                    if (Event.TamperEvent.Alarm)
                        return Brushes.Pink;
                    return Brushes.YellowGreen;
                default:
                    return Brushes.White;
            }
        }

        /// <summary>
        /// Zero-padded year-month-day and 24-hour time with seconds, so the text sorts in time
        /// order.
        /// </summary>
        public override string GetDate() => Event.DateTime.ToString("yyyy-MM-dd HH:mm:ss");

        /// <summary>
        /// Power, tamper and any unlisted types match no case and yield an empty string.
        /// </summary>
        public override string GetDescription()
        {
            var res = "";
            switch (Event.EvtType)
            {
                case EventTypes.EVT_ADD_DEVICE_SUCCESS:
                case EventTypes.EVT_ADD_DEVICE_FAIL:
                case EventTypes.EVT_REMOVE_DEVICE_SUCCESS:
                case EventTypes.EVT_REMOVE_DEVICE_FAIL:
                    // The UID is shown as space-separated two-digit hex bytes, so bytes 10 and 255
                    // become "0A FF". The type caption and the versions follow on separate lines.
                    res = string.Format("UID: {0}\r\n Тип устройства: {1}\r\nАппаратная версия: {2}\r\n Версия прошивки: {3}",
                        string.Join(" ", Event.Binding.UID.Select(a => a.ToString("X2"))),
                        GetDevType(Event.Binding.DevType),
                        Event.Binding.HardwareVersion,
                        Event.Binding.FirmwareVersion);
                    break;
                case EventTypes.EVT_ERROR_OCCURED:
                case EventTypes.EVT_FATAL_ERROR_OCCURED:
                case EventTypes.EVT_ERROR_RELEASE:
                    // The numeric code is followed by its caption, so code 4, which has no entry,
                    // gives "E-4 (нет)".
                    res = string.Format("E-{0} ({1})",
                        Event.Error.ErrorCode,
                        GetErrorInfo(Event.Error.ErrorCode));
                    break;
                // The command and error values are printed as they are, without a lookup table.
                case EventTypes.EVT_USER_ERROR_OCCURED:
                    res = string.Format("cmd {0}. Error: {1}",
                        Event.UserError.Cmd,
                        Event.UserError.Error);
                    break;
                case EventTypes.EVT_HARDWARE_ERROR_OCCURED:
                    // Reuses the UID hex format and adds the request and response message ids and
                    // the device's own error code.
                    res = string.Format("UID: {0}\r\n Тип устройства: {1}\r\nrequest_msg_id: {2}\r\n response_msg_id: {3}\r\ndevice_ecode: {4}",
                        string.Join(" ", Event.CanError.Uid.Select(a => a.ToString("X2"))),
                        GetDevType(Event.CanError.DevType),
                        Event.CanError.request_msg_id,
                        Event.CanError.response_msg_id,
                        Event.CanError.device_ecode);
                    break;
                case EventTypes.EVT_UPDATE_SOFTWARE_START:
                case EventTypes.EVT_UPDATE_SOFTWARE_END:
                    res = string.Format("UID: {0}\r\n Тип устройства: {1}\r\nFirmwareVersionNew: {2}\r\n FirmwareVersionOld: {3}\r\nHardwareVersion: {4}\r\n Sign: {5} ",
                        string.Join(" ", Event.Update.UID.Select(a => a.ToString("X2"))),
                        GetDevType(Event.Update.DevType),
                        Event.Update.FirmwareVersionNew,
                        Event.Update.FirmwareVersionOld,
                        Event.Update.HardwareVersion,
                        Event.Update.Sign
                        );
                    break;
                case EventTypes.EVT_CHANGE_PARAMETERS_SUCCCESS:
                case EventTypes.EVT_CHANGE_PARAMETERS_FAIL:
                    // Shows the parameter number with its old and new integer values.
                    res = string.Format("Номер параметра: {0}\r\n Пред. значение: {1}\r\n Новое значение: {2}",
                        Event.Param.ParameterNumber,
                        Event.Param.ParamValueIntOld,
                        Event.Param.ParamValueIntNew);
                    break;
            }

            return res;
        }

        /// <summary>
        /// Only device binding and error events carry a side, so every other type returns an empty
        /// string.
        /// </summary>
        public override string GetHose()
        {
            var res = "";
            switch (Event.EvtType)
            {
                case EventTypes.EVT_ADD_DEVICE_SUCCESS:
                case EventTypes.EVT_ADD_DEVICE_FAIL:
                case EventTypes.EVT_REMOVE_DEVICE_SUCCESS:
                case EventTypes.EVT_REMOVE_DEVICE_FAIL:
                    // Side index 0 is shown as A and any other value as B; binding events always
                    // get a side.
                    res = "Ст. " + (Event.Binding.SideIndex == 0 ? "A" : "B");
                    // 0xff means no channel, and then the hose part is left off. Otherwise the
                    // index folds into 1 to 6, so index 7 gives 7 % 6 + 1 = hose 2.
                    if (Event.Binding.ChannelIndex != 0xff)
                        res += string.Format(" Рукав: {0}", Event.Binding.ChannelIndex % 6 + 1);
                    break;
                case EventTypes.EVT_ERROR_OCCURED:
                case EventTypes.EVT_FATAL_ERROR_OCCURED:
                case EventTypes.EVT_ERROR_RELEASE:
                    // An error record may have no side (0xff), and then the label stays empty; the
                    // channel is only checked once a side is present.
                    if (Event.Error.SideIndex != 0xff)
                    {
                        res = "Ст. " + (Event.Error.SideIndex == 0 ? "A" : "B");
                        if (Event.Error.ChannelIndex != 0xff)
                            res += string.Format(" Рукав: {0}", Event.Error.ChannelIndex % 6 + 1);
                    }
                    break;
            }

            return res;
        }

        public override int GetNumber() => Event.Number;

        public override string GetTypeDescr()
        {
            string descr;
            switch (Event.EvtType)
            {
                case EventTypes.EVT_ADD_DEVICE_FAIL:
                    descr = "Ошибка добавления устройства";
                    break;
                case EventTypes.EVT_ADD_DEVICE_SUCCESS:
                    descr = "Добавление устройства";
                    break;
                case EventTypes.EVT_REMOVE_DEVICE_SUCCESS:
                    descr = "Удаление устройства";
                    break;
                case EventTypes.EVT_REMOVE_DEVICE_FAIL:
                    descr = "Ошибка удаления устройства";
                    break;
                case EventTypes.EVT_ERROR_OCCURED:
                    descr = "Ошибка";
                    break;
                case EventTypes.EVT_FATAL_ERROR_OCCURED:
                    descr = "Ошибка оборудования";
                    break;
                case EventTypes.EVT_ERROR_RELEASE:
                    descr = "Сброс ошибки";
                    break;
                case EventTypes.EVT_POWER_ON:
                    descr = "Включение питания контроллера";
                    break;
                case EventTypes.EVT_POWER_DOWN:
                    descr = "Выключение питание контроллера";
                    break;
                case EventTypes.EVT_POWER_DOWN_DURING_FILIING:
                    descr = "Выключение питание контроллера c открытой транзакцией";
                    break;
                case EventTypes.EVT_UPDATE_SOFTWARE_START:
                    descr = "Начало обновления устройства";
                    break;
                case EventTypes.EVT_UPDATE_SOFTWARE_END:
                    descr = "Завершение обновления устройства";
                    break;
                case EventTypes.EVT_USER_ERROR_OCCURED:
                    descr = "Ошибка EcoCondig";
                    break;
                case EventTypes.EVT_HARDWARE_ERROR_OCCURED:
                    descr = "Ошибка шины CAN";
                    break;
                case EventTypes.EVT_CHANGE_PARAMETERS_SUCCCESS:
                    descr = "Изменение параметра";
                    break;
                case EventTypes.EVT_CHANGE_PARAMETERS_FAIL:
                    descr = "Ошибка изменения параметра";
                    break;
                case EventTypes.EVT_TAMPER_TRIGGER:
                    if (Event.TamperEvent.Alarm)
                        descr = String.Format("Открытие корпуса. Датчик №{0}", Event.TamperEvent.Index + 1);
                    else
                        descr = String.Format("Закрытие корпуса. Датчик №{0}", Event.TamperEvent.Index + 1);
                    break;
                default:
                    // Types without a caption show the enum member's name instead of an empty
                    // cell.
                    descr = Event.EvtType.ToString();
                    break;
            }

            return descr;
        }

        /// <summary>
        /// Returns the raw timestamp rather than the formatted text from GetDate.
        /// </summary>
        public override DateTime GetDateTime() => Event.DateTime;
    }
}
