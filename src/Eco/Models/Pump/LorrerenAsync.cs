/*
 * Drives a dispenser controller over a serial line with a framed request/reply protocol, where
 * each public method builds one request, exchanges it and decodes the reply. Request frames are
 * assembled in the shared buffer sbuf, either by MakeLorrerenPacket from a command body and a
 * network address or by hand for the ID-based commands. SendReceive then transmits the frame,
 * skips the line echo when hasMirror is set, and unpacks the reply data into rbuf. Callers read
 * fixed-width fields out of rbuf; the volume, money and price widths come from the display type or
 * from SetValuesSize. Each SendReceive exchange is dumped into a log that GetOperationLog drains,
 * and most failures return Ok false with a message rather than throwing.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace Eco.Models.Pump
{
    // Класс СУ АЗТ

    public class LorrerenAsync : IDisposable
    {
        /// <summary>
        /// Serial port opened in the constructor and closed only by Dispose; every request, and the
        /// unanswered WriteCommonParam frame, goes through it.
        /// </summary>
        private readonly SerialPort p;
        /// <summary>
        /// Digit widths of the volume, money and price fields in a FullTransactionReq reply; set
        /// from the display type and changeable with SetValuesSize.
        /// </summary>
        private int dose_size;
        private int money_size;
        private int price_size;
        /// <summary>
        /// When true, the line echoes each transmitted byte back, and SendReceive reads and
        /// discards that many bytes before it looks for the reply.
        /// </summary>
        private readonly bool hasMirror;
        /// <summary>
        /// Accumulates timestamped Tx/Rx hex dumps and port open/close notes until GetOperationLog
        /// takes and clears them.
        /// </summary>
        private readonly StringBuilder log;
        /// <summary>
        /// Outgoing frame buffer shared by all request builders; each builder writes from index 0
        /// and returns the length SendReceive sends, so a frame must be sent before the next one is
        /// built.
        /// </summary>
        private readonly byte[] sbuf = new byte[200];
        /// <summary>
        /// Decoded reply: after an extended reply it holds only the data bytes followed by the
        /// closing 0x03; after a one-byte reply only rbuf[0] is set. Methods parse it right after
        /// SendReceive because the next exchange overwrites it.
        /// </summary>
        private readonly byte[] rbuf = new byte[100];
        /// <summary>
        /// Raw bytes of the current reply, kept only to write the Rx log line; reset at the start
        /// of each SendReceive.
        /// </summary>
        private byte[] bytes = new byte[] { };

        /// <summary>
        /// Volume, amount and price decoded from a FullTransactionReq reply, each the integer read
        /// from its digit field.
        /// </summary>
        public class LorrerenTransactionInfo
        {
            public int Volume;
            public int Amount;
            public int Price;
        }
        /// <summary>
        /// Versions, update counter and 12-byte UID decoded by GetEUInfo from hex text in the
        /// reply.
        /// </summary>
        public class EuInfo
        {
            public int HwVersion;
            public int SwVersion;
            public int UpdCounter;
            public byte[] Uid;
        }

        public LorrerenAsync(string comPort, int baud, bool has_mirror, string displayType = "")
        {
            hasMirror = has_mirror;
            log = new StringBuilder();
            // 7 data bits, even parity and two stop bits; with a 200 ms ReadTimeout, any single
            // ReadByte in SendReceive that waits longer ends the exchange as a timeout.
            p = new SerialPort(comPort)
            {
                BaudRate = baud,
                DataBits = 7,
                StopBits = StopBits.Two,
                Parity = Parity.Even,
                ReadTimeout = 200
            };

            // A freshly created SerialPort is not open, so this branch opens it; DTR is raised
            // only after Open succeeds.
            if (!p.IsOpen)
            {
                log.AppendLine($"{DateTime.Now} Открытие com порта");
                p.Open();
                p.DtrEnable = true;
            }

            // The match is case-insensitive. For example "B" gives volume 6, money 8 and price 6
            // digits, while an empty or unlisted string gives 5, 7 and 4.
            switch (displayType.ToLower())
            {
                case "c":
                case "d":
                case "e":
                case "a":
                    dose_size = 6;
                    money_size = 6;
                    price_size = 4;
                    break;
                case "f":
                case "g":
                case "b":
                    dose_size = 6;
                    money_size = 8;
                    price_size = 6;
                    break;
                default:
                    dose_size = 5;
                    money_size = 7;
                    price_size = 4;
                    break;
            }
        }

        /// <summary>
        /// Overrides the widths chosen from the display type; only FullTransactionReq reads them,
        /// so the new sizes apply from its next call.
        /// </summary>
        public void SetValuesSize(int dose, int amount, int price)
        {
            dose_size = dose;
            money_size = amount;
            price_size = price;
        }

        /// <summary>
        /// Получить лог
        /// </summary>
        /// <returns></returns>
        public string GetOperationLog()
        {
            // Returning and clearing together means each call yields only what was logged since
            // the previous call.
            string ret = log.ToString();
            log.Clear();
            return ret;
        }

        // Получить события из журнала событий

        public enum LorrerenEventTypes { ET_CHANGED_PARAMETER_VALUE, ET_CHANGED_ADJUSTMENT_RATIO, ET_CHANGED_DATETIME, ET_OCCURRED_ERROR, ET_OCCURRED_FATAL_ERROR, ET_RESETTED_ERROR, ET_OVERFLOW, ET_UNEXPECTED_ISSUE_START, ET_UNEXPECTED_ISSUE_CONFIRM }

        /// <summary>
        /// One log entry decoded by GetEvent; which optional fields are filled depends on
        /// EventType, the others keep their defaults.
        /// </summary>
        public class LorrerenEvent
        {
            public int Quantity { get; set; } // Содержит общее количество событий в момент формирования сообщения. Диапазон значений от 1 до 100.
            public int Number { get; set; } // Содержит порядковый номер события в журнале событий. Диапазон значений от 1 до 100.
            public DateTime Date { get; set; } // Содержит дату и время события. Событие фиксируется со значением точности 1 минута.
            public LorrerenEventTypes EventType { get; set; } // Содержит тип события
            public int ParameterNumber { get; set; } // Содержит номер администраторского параметра, для которого требуется контроль.
            public decimal AlteredValue { get; set; } // После изменения значения администраторского параметра содержит его значение, иначе — значение 0xFFFFFFFF
            public decimal PreviousValue { get; set; } // После изменения значения администраторского параметра содержит его предыдущее значение, иначе — значение 0xFFFFFFFF
            public int ChannelNumber { get; set; } // После изменения значения поправочного коэффициента содержит его канал счета импульсов.
                                                   //Инициатором любого события может быть только одна ТРК, содержит ее номер (диапазон значений от 1 до 30 десятичное).
            public DateTime PreviousDate { get; set; } // После изменения значения текущих часов содержит дату и время до изменения.
            /// <summary>
            /// After a clock change holds the new date and time, read right after PreviousDate.
            /// </summary>
            public DateTime AlteredDate { get; set; }
            public int ErrorCode { get; set; } // В случае фиксации события «Возникновение ошибки» содержит код фиксируемой ошибки.
                                               // В случае фиксации события «Аппаратный сброс, восстановление работоспособности» содержит код ошибки, которая была сброшена.
                                               // В остальных случаях – константу 0x80 (1 десятичное).
            public int Volume { get; set; } // В случае фиксации событий «Переполнение счетчика» и «Несанкционированная выдача» содержит предварительно рассчитанный объем.
                                            // Всегда фиксируется с точностью 0,01 литра (пример: 0,01 л = 1, 0,25 л = 25).
        }

        /// <summary>
        /// Запрос события журнала событий
        /// </summary>
        /// <param name="address">Сетевой адрес</param>
        /// <param name="index">Индекс команды</param>
        /// <returns></returns>
        public (bool Ok, string Error, LorrerenEvent Event) GetEvent(int address, int index = 0)
        {
            // Requests the log entry at a zero-based index. The reply is read left to right with k
            // as the cursor: a 4-digit quantity, a yy mm dd hh mm ss timestamp, a one-digit event
            // type, then fields that depend on the type.
            var message = new byte[10];
            message[0] = 0x5E;
            // The 3-digit index follows the 0x5E command byte, giving a 4-byte body.
            LorrerenHelper.Int2Ascii(message, 1, index, 3);
            var slen = MakeLorrerenPacket(address, message, 4);
            (bool success, string msg, int len) = SendReceive(slen, hasMirror);
            if (success)
            {
                if (len > 1)
                {
                    var evt = new LorrerenEvent();
                    int k = 0;
                    // Index 0 is reported as event Number 1.
                    evt.Number = index + 1;
                    evt.Quantity = (int)LorrerenHelper.LorrerenParse(rbuf, k, 4);
                    k += 4;

                    // The two-digit year is taken as 20yy, e.g. 23 becomes 2023. An impossible
                    // date or time makes the DateTime constructor throw, and GetEvent does not
                    // catch it.
                    int year = (int)LorrerenHelper.LorrerenParse(rbuf, k, 2) + 2000;
                    k += 2;
                    int month = (int)LorrerenHelper.LorrerenParse(rbuf, k, 2);
                    k += 2;
                    int day = (int)LorrerenHelper.LorrerenParse(rbuf, k, 2);
                    k += 2;
                    int hour = (int)LorrerenHelper.LorrerenParse(rbuf, k, 2);
                    k += 2;
                    int minute = (int)LorrerenHelper.LorrerenParse(rbuf, k, 2);
                    k += 2;
                    int second = (int)LorrerenHelper.LorrerenParse(rbuf, k, 2);
                    k += 2;

                    evt.Date = new DateTime(year, month, day, hour, minute, second);

                    // After the 4 + 12 header digits k is 16, so the type digit is rbuf[16] and
                    // type-specific data starts at 17.
                    int evid = (int)LorrerenHelper.LorrerenParse(rbuf, k, 1);
                    k += 1;
                    // The digit is the enum ordinal, 0 to 8; any other value throws out of
                    // GetEvent instead of returning Ok false.
                    if (!Enum.IsDefined(typeof(LorrerenEventTypes), evid))
                        throw new Exception($"Получен неизвестный код события: {evid}");
                    evt.EventType = (LorrerenEventTypes)evid;
                    switch (evt.EventType)
                    {
                        case LorrerenEventTypes.ET_CHANGED_PARAMETER_VALUE: //Значение администраторского параметра изменено.
                            // Layout: 3-digit parameter number, then a 10-digit previous value and
                            // a 10-digit new value.
                            evt.ParameterNumber = (int)LorrerenHelper.LorrerenParse(rbuf, k, 3);
                            k += 3;
                            evt.PreviousValue = (decimal)(int)LorrerenHelper.LorrerenParse(rbuf, k, 10);
                            k += 10;
                            evt.AlteredValue = (decimal)((int)LorrerenHelper.LorrerenParse(rbuf, k, 10));
                            break;
                        case LorrerenEventTypes.ET_CHANGED_ADJUSTMENT_RATIO: //Значение поправочного коэффициента изменено.
                            evt.ChannelNumber = (int)LorrerenHelper.LorrerenParse(rbuf, k, 2);
                            k += 2;
                            evt.PreviousValue = (decimal)(int)LorrerenHelper.LorrerenParse(rbuf, k, 10);
                            k += 10;
                            evt.AlteredValue = (decimal)((int)LorrerenHelper.LorrerenParse(rbuf, k, 10));
                            break;
                        case LorrerenEventTypes.ET_CHANGED_DATETIME: //Текущие часы реального времени изменены.
                            // Each month-to-second argument advances k by 2 before reading, so
                            // starting at k = 17 the previous timestamp spans 17..28 and the
                            // following k += 2 moves k to 29, the first digit of the new one.
                            evt.PreviousDate = new DateTime(
                                year: (int)LorrerenHelper.LorrerenParse(rbuf, k, 2) + 2000, month: (int)LorrerenHelper.LorrerenParse(rbuf, k += 2, 2), day: (int)LorrerenHelper.LorrerenParse(rbuf, k += 2, 2), hour: (int)LorrerenHelper.LorrerenParse(rbuf, k += 2, 2), minute: (int)LorrerenHelper.LorrerenParse(rbuf, k += 2, 2), second: (int)LorrerenHelper.LorrerenParse(rbuf, k += 2, 2)
                                );
                            k += 2;
                            evt.AlteredDate = new DateTime(
                                year: (int)LorrerenHelper.LorrerenParse(rbuf, k, 2) + 2000, month: (int)LorrerenHelper.LorrerenParse(rbuf, k += 2, 2), day: (int)LorrerenHelper.LorrerenParse(rbuf, k += 2, 2), hour: (int)LorrerenHelper.LorrerenParse(rbuf, k += 2, 2), minute: (int)LorrerenHelper.LorrerenParse(rbuf, k += 2, 2), second: (int)LorrerenHelper.LorrerenParse(rbuf, k += 2, 2)
                                );
                            break;
                        case LorrerenEventTypes.ET_OCCURRED_ERROR:
                        case LorrerenEventTypes.ET_OCCURRED_FATAL_ERROR:
                        case LorrerenEventTypes.ET_RESETTED_ERROR:
                            // Error events carry a 2-digit channel (the dispenser number) and a
                            // 3-digit error code.
                            evt.ChannelNumber = (int)LorrerenHelper.LorrerenParse(rbuf, k, 2);
                            k += 2;
                            evt.ErrorCode = (int)LorrerenHelper.LorrerenParse(rbuf, k, 3);
                            break;
                        case LorrerenEventTypes.ET_UNEXPECTED_ISSUE_START: //Нештатное начало выдачи (выдача без получения уровня трубопровода по команде «Санкционирование выдачи»).
                            evt.ChannelNumber = (int)LorrerenHelper.LorrerenParse(rbuf, k, 2);
                            break;
                        case LorrerenEventTypes.ET_OVERFLOW: //Переполнение объёмного счётчика количества выданного топлива.
                        case LorrerenEventTypes.ET_UNEXPECTED_ISSUE_CONFIRM: //Нештатное окончание выдачи (счет объема с последующей прерывкой наличия уровня или прерывкой наличия уровня без выдачи и последующим её возобновлением).
                            evt.ChannelNumber = (int)LorrerenHelper.LorrerenParse(rbuf, k, 2);
                            k += 2;
                            // Volume is 6 digits; per the field comment it counts hundredths of a
                            // litre.
                            evt.Volume = (int)LorrerenHelper.LorrerenParse(rbuf, k, 6);
                            break;
                    }
                    return (true, null, evt);
                }
                else
                {
                    // A one-byte reply is only a control code: 0x15 and 0x18 get their own
                    // messages, and any other code falls through to the no-response return below.
                    if (rbuf[0] == 0x15)
                        return (false, "Команда не поддерживается", null);
                    if (rbuf[0] == 0x18)
                        return (false, "Журнал событий пуст", null);
                }
            }
            return (false, $"Нет ответа от запрашиваемого устройства. Адрес: {address}. {msg}", null);
        }

        /// <summary>
        /// Запрос общего состояния ТРК
        /// </summary>
        /// <param name="address">Сетевой адрес ТРК</param>
        /// <returns>Выдержка \ отсутсвие выдержки \ статус неавторизован сданный успех</returns>
        public (bool Ok, string Error, LorrerenStatus Status) GetStatus(int address)
        {
            // Sends the one-byte status command. The first reply byte must be a defined
            // LorrerenStatus value, and the reply length (data plus closing 0x03) must be 2, or 3
            // when one extra byte follows the status.
            var message = new byte[10];
            message[0] = 0x31;

            int slen = MakeLorrerenPacket(address, message, 1);
            (bool success, string msg, int len) = SendReceive(slen, hasMirror);
            if (success)
            {
                if (Enum.IsDefined(typeof(LorrerenStatus), (int)rbuf[0]))
                {
                    // A one-byte control reply has len 1 and ends in the length error below.
                    if (len == 3 || len == 2)
                    {
                        if (len == 3)
                        {
                            // Only the completed status may carry the extra byte: 0x31 turns it
                            // into ISSUE_COMPLITE_OVF, and any other value keeps
                            // ISSUE_COMPLITE_NORM.
                            if (rbuf[0] == (byte)LorrerenStatus.ISSUE_COMPLITE_NORM)
                            {
                                if (rbuf[1] == 0x31)
                                {
                                    return (true, null, LorrerenStatus.ISSUE_COMPLITE_OVF);
                                }
                                else
                                {
                                    return (true, null, LorrerenStatus.ISSUE_COMPLITE_NORM);
                                }
                            }
                            // A three-byte reply with any other status throws here instead of
                            // returning Ok false.
                            throw new Exception($"Статус ТРК {rbuf[0]:X2} не соответствует протоколу");
                        }
                        return (true, null, (LorrerenStatus)rbuf[0]);
                    }
                    else
                    {
                        // On every failure path the Status slot holds ISSUE_COMPLITE_NORM, so
                        // callers must check Ok before using it.
                        return (false, "Длина отклика статуса не соответствует протоколу", LorrerenStatus.ISSUE_COMPLITE_NORM);
                    }
                }
                else
                {
                    return (false, $@"Статус ТРК {rbuf[0]:X2} не соответствует протоколу", LorrerenStatus.ISSUE_COMPLITE_NORM);
                }
            }
            return (false, $"Нет ответа от запрашиваемого устройства. Адрес: {address}. {msg}", LorrerenStatus.ISSUE_COMPLITE_NORM);
        }

        /// <summary>
        /// Запрос суммы последней выдачи
        /// </summary>
        /// <param name="address">Сетевой адрес ТРК</param>
        /// <returns></returns>
        public (bool Ok, string Error, LorrerenTransactionInfo Transaction) FullTransactionReq(int address)
        {
            // Reads the last dispense as three adjacent fields whose widths are dose_size,
            // money_size and price_size. With the default 5/7/4, volume is rbuf[0..4], amount
            // rbuf[5..11] and price rbuf[12..15]. The sizes must match the device's reply layout
            // for the fields to line up.
            var message = new byte[10];
            message[0] = 0x35;

            var slen = MakeLorrerenPacket(address, message, 1);
            (bool success, string msg, int len) = SendReceive(slen, hasMirror);
            if (success)
            {
                // A one-byte reply is a control code, not data, so it is reported with its hex
                // value.
                if (len == 1)
                    return (false, $"Команда не принята. Ответ ТРК: 0x{rbuf[0]:X2}", null);
                var dt = new LorrerenTransactionInfo()
                {
                    Volume = (int)LorrerenHelper.LorrerenParse(rbuf, 0, dose_size),
                    Amount = (int)LorrerenHelper.LorrerenParse(rbuf, dose_size, money_size),
                    Price = (int)LorrerenHelper.LorrerenParse(rbuf, dose_size + money_size, price_size)
                };
                return (true, null, dt);
            }
            return (false, $"Нет ответа от запрашиваемого устройства. Адрес: {address}. {msg}", null);
        }

        /// <summary>
        /// ЗАпрос общего счетчика
        /// </summary>
        /// <param name="address">Сетевой адрес ТРК</param>
        /// <returns>Общая сумма которая прошла по ТРК Объем</returns>
        public (bool Ok, string Error, long Total) TotalRequest(int address)
        {
            // Reads the total counter and returns it as a long.
            var message = new byte[10];

            message[0] = 0x36;
            int slen = MakeLorrerenPacket(address, message, 1);
            (bool success, string msg, int len) = SendReceive(slen, hasMirror);
            if (success)
            {
                if (len == 1)
                    return (false, $"Команда не принята. Ответ ТРК: 0x{rbuf[0]:X2}", 0);
                // len counts the data digits plus the closing 0x03, so after dropping that byte
                // only the first half of the digits is parsed; e.g. len 21 becomes 20, then the
                // first 10 digits.
                len--;
                len /= 2;

                var summ = LorrerenHelper.LorrerenParse(rbuf, 0, len);

                return (true, null, summ);
            }
            return (false, $"Нет ответа от запрашиваемого устройства. Адрес: {address}. {msg}", 0);
        }

        /// <summary>
        /// Запрос параметра ТРК 0-999
        /// </summary>
        /// <param name="address">Сетевой адрес ТРК</param>
        /// <param name="paramNumber">Номер параметра</param>
        /// <returns> Значение параметра </returns>
        public (bool Ok, string Error, int? Value) ReadParamRequest(int address, int paramNumber)
        {
            // Reads parameter paramNumber, sent as a 3-digit field after the command byte. A
            // one-byte reply returns Ok true with a null Value, so Ok alone does not mean a value
            // was read.
            var message = new byte[10];
            message[0] = 0x5A;

            LorrerenHelper.Int2Ascii(message, 1, paramNumber, 3);
            int slen = MakeLorrerenPacket(address, message, 4);
            (bool success, string msg, int len) = SendReceive(slen, hasMirror);
            if (success)
            {
                if (len != 1)
                {
                    // The value is the first 10 reply characters, whatever the actual reply
                    // length.
                    var value = (int)LorrerenHelper.LorrerenParse(rbuf, 0, 10);
                    return (true, null, value);
                }
                else
                    return (true, null, null);
            }
            return (false, $"Нет ответа от запрашиваемого устройства. Адрес: {address}. {msg}", null);
        }
        /// <summary>
        /// Same request as ReadParamRequest, but returns the raw data: len - 1 bytes, everything
        /// before the closing 0x03. As there, a one-byte reply gives Ok true with null Data.
        /// </summary>
        public (bool Ok, string Error, byte[] Data) ReadParamRequestArrType(int address, int paramNumber)
        {
            var message = new byte[10];
            message[0] = 0x5A;

            LorrerenHelper.Int2Ascii(message, 1, paramNumber, 3);
            int slen = MakeLorrerenPacket(address, message, 4);
            (bool success, string msg, int len) = SendReceive(slen, hasMirror);
            if (success)
            {
                if (len != 1)
                {
                    return (true, null, rbuf.Take(len - 1).ToArray());
                }
                else
                    return (true, null, null);
            }
            return (false, $"Нет ответа от запрашиваемого устройства. Адрес: {address}. {msg}", null);
        }

        /// <summary>
        /// Reads parameter 998 and formats its first 24 reply characters as 12 pairs. A space
        /// follows each odd index, so the result looks like "AB CD ... EF " with a trailing space.
        /// A one-byte reply gives Ok true with a null ChipID.
        /// </summary>
        public (bool Ok, string Error, string ChipID) GetChipUID(int address)
        {
            var message = new byte[10];
            message[0] = 0x5A;

            LorrerenHelper.Int2Ascii(message, 1, 998, 3);
            int slen = MakeLorrerenPacket(address, message, 4);
            (bool success, string msg, int len) = SendReceive(slen, hasMirror);
            if (success)
            {
                if (len != 1)
                {
                    string uid = "";
                    for (int i = 0; i < 24; i++)
                    {
                        uid += ((char)rbuf[i]).ToString();
                        if (i > 0)
                        {
                            if ((i & 1) == 1)
                                uid += " ";
                        }
                    }
                    return (true, null, uid);
                }
                else
                    return (true, null, null);
            }
            return (false, $"Нет ответа от запрашиваемого устройства. Адрес: {address}. {msg}", null);
        }

        /// <summary>
        /// Sends command 0x37 and returns the first reply character as a one-character string.
        /// Unlike the parameter reads, a one-byte reply is reported as a protocol mismatch.
        /// </summary>
        public (bool Ok, string Error, string pumpType) GetPumpType(int address)
        {
            var message = new byte[10];
            message[0] = 0x37;

            int slen = MakeLorrerenPacket(address, message, 1);
            (bool success, string msg, int len) = SendReceive(slen, hasMirror);
            if (success)
            {
                if (len != 1)
                {
                    string type = "";
                    for (int i = 0; i < 1; i++)
                    {
                        type += ((char)rbuf[i]).ToString();
                        if (i > 0)
                        {
                            if ((i & 1) == 1)
                                type += " ";
                        }
                    }
                    return (true, null, type);
                }
                return (false, $@"Ответ ТРК не соответствует протоколу", null);
            }
            return (false, $"Нет ответа от запрашиваемого устройства. Адрес: {address}. {msg}", null);
        }

        /// <summary>
        /// Запись информации на ТРК
        /// </summary>
        /// <param name="address">Сетевой адрес ТРК</param>
        /// <param name="paramNumber">Номер параметра</param>
        /// <param name="paramValue">Записываемое значение</param>
        /// <param name="password">Пароль для записи</param>
        /// <returns></returns>
        public (bool Ok, string Error) WriteParamRequest(int address, int paramNumber, int paramValue, byte[] password)
        {
            // The body is 20 bytes: 0x5B, 6 password bytes, a 3-digit parameter number and a
            // 10-digit value at offset 10. Only ACK (0x06) counts as success; any other code is
            // reported in hex.
            var message = new byte[50];
            message[0] = 0x5B;
            // password must hold at least 6 bytes or Array.Copy throws; only the first 6 are sent.
            Array.Copy(password, 0, message, 1, 6);
            LorrerenHelper.Int2Ascii(message, 7, paramNumber, 3);
            LorrerenHelper.Int2Ascii(message, 10, paramValue, 10);
            int slen = MakeLorrerenPacket(address, message, 20);
            (bool success, string msg, int len) = SendReceive(slen, hasMirror);
            if (success)
                if (rbuf[0] == 0x06)
                    return (true, null);
                else
                    return (false, $"Команда не принята. Ответ ТРК: 0x{rbuf[0]:X2}");
            return (false, $"Нет ответа от запрашиваемого устройства. Адрес: {address}. {msg}");
        }
        /// <summary>
        /// Writes a parameter whose value is a digit string of any length. The value is checked
        /// first: null, empty, or any byte outside '0'..'9' returns an error without touching the
        /// port.
        /// </summary>
        public (bool Ok, string Error) WriteParamRequestArrType(int address, int paramNumber, byte[] paramValue, byte[] password)
        {
            if (paramValue == null || paramValue.Length == 0)
                return (false, "Значение параметра не может быть пустым");
            if (paramValue.Any(a => a < '0' || a > '9'))
                return (false, "Значение параметра содержит недопустимые символы");
            var message = new byte[10];
            message[0] = 0x5B;
            Array.Copy(password, 0, message, 1, 6);
            LorrerenHelper.Int2Ascii(message, 7, paramNumber, 3);
            // message is exactly the 10 header bytes (command, password, parameter number), so the
            // value follows directly; a 5-digit value makes a 15-byte body.
            message = message.Concat(paramValue).ToArray();
            int slen = MakeLorrerenPacket(address, message, message.Length);
            (bool success, string msg, int len) = SendReceive(slen, hasMirror);
            if (success)
                if (rbuf[0] == 0x06)
                    return (true, null);
                else
                    return (false, $"Команда не принята. Ответ ТРК: 0x{rbuf[0]:X2}");
            return (false, $"Нет ответа от запрашиваемого устройства. Адрес: {address}. {msg}");
        }
        /// <summary>
        /// Writes the total counter as an 8-digit field after command 0x4A, a 9-byte body; success
        /// only on ACK.
        /// </summary>
        public (bool Ok, string Error) WriteTotal(int address, int totalValue)
        {
            var message = new byte[9];
            message[0] = 0x4A;
            LorrerenHelper.Int2Ascii(message, 1, totalValue, 8);
            int slen = MakeLorrerenPacket(address, message, 9);
            (bool success, string msg, int len) = SendReceive(slen, hasMirror);
            if (success)
                if (rbuf[0] == 0x06)
                    return (true, null);
                else
                    return (false, $"Команда не принята. Ответ ТРК: 0x{rbuf[0]:X2}");
            return (false, $"Нет ответа от запрашиваемого устройства. Адрес: {address}. {msg}");
        }

        /// <summary>
        /// Both values are cast to a byte, keeping only the low 8 bits (300 becomes 44). The frame
        /// is written without reading a reply, so nothing confirms it and nothing is logged.
        /// </summary>
        public void WriteCommonParam(int paramNumber, int paramValue)
            => MakeCommonLorrerenPacket((byte)paramNumber, (byte)paramValue);

        /// <summary>
        /// Запрос ID устройства
        /// </summary>
        /// <returns>ID устройства (если ID отсутсвует - null)</returns>
        public (bool Ok, string Error, int? Id) ReadID()
        {
            // Built by hand with packet type 2 and the body 'W', '1', '?', each byte followed by
            // its bitwise inverse, using the same checksum rule as MakeLorrerenPacket. A data
            // reply yields a 4-digit ID; a one-byte reply gives Ok true with a null Id.
            byte ck = 0;
            int l = 0;
            sbuf[l++] = 0x7F;
            sbuf[l++] = 2; /* packet type */
            byte W = (byte)'W';   /* cmd header */
            sbuf[l++] = W;
            sbuf[l++] = (byte)(~W);
            ck ^= W;
            //1
            byte a = (byte)'1';
            sbuf[l++] = a;
            sbuf[l++] = (byte)(~a);
            ck ^= a;
            //?
            byte q = (byte)'?';

            sbuf[l++] = q;
            sbuf[l++] = (byte)(~q);
            ck ^= q;

            // The checksum is the XOR of the body bytes and the closing 0x03, with bit 0x40 then
            // forced on.
            ck ^= 0x03;
            ck |= 0x40;

            sbuf[l++] = 0x03; /* STX INFO */
            sbuf[l++] = 0x03;
            sbuf[l++] = ck;
            var (success, msg, len) = SendReceive(l, hasMirror);
            if (success)
            {
                if (len != 1)
                {
                    int id = (int)LorrerenHelper.LorrerenParse(rbuf, 0, 4);
                    return (true, null, id);
                }
                return (true, null, null);
            }
            return (false, $"Нет ответа от запрашиваемого устройства. {msg}", null);
        }

        /// <summary>
        /// Запрос адреса устройства по ID
        /// </summary>
        /// <param name="id"></param>
        /// <param name="idx"></param>
        /// <returns></returns>
        public (bool Ok, string Error, int Adr, int? Type) ReadAddressByID(int id, int idx)
        {
            // The 8-byte body is a 4-digit id, idx as one digit character (idx + 48, so 0..9
            // become '0'..'9'), and three '0' characters.
            var buf = new byte[10];
            LorrerenHelper.Int2Ascii(buf, 0, id, 4);
            buf[4] = (byte)(idx + 48);
            buf[5] = 0x30;  /* Access = Q */
            buf[6] = 0x30;
            buf[7] = 0x30;
            byte ck = 0;
            int l = 0;
            sbuf[l++] = 0x7F;
            sbuf[l++] = 2; /* packet type */
            byte W = (byte)']';  /* cmd header */
            sbuf[l++] = W;
            sbuf[l++] = (byte)(~W);
            ck ^= W;

            // Each body byte is sent followed by its inverse and XORed into the checksum.
            int l1 = 8;
            int p = 0;
            while (l1 > 0)
            {
                sbuf[l++] = buf[p];
                sbuf[l++] = (byte)(~buf[p]);
                ck ^= buf[p++];
                l1--;
            }

            ck ^= 0x03;
            ck |= 0x40;

            sbuf[l++] = 0x03; /* STX INFO */
            sbuf[l++] = 0x03;
            sbuf[l++] = ck;
            var (success, msg, len) = SendReceive(l, hasMirror);
            if (success)
            {
                if (len != 1)
                {
                    // The reply holds a 3-digit address and then a type character; only '0'..'3'
                    // are returned as Type 0..3, and anything else gives a null Type.
                    int adr = (int)LorrerenHelper.LorrerenParse(rbuf, 0, 3);
                    if (rbuf[3] >= 48 && rbuf[3] <= 48 + 3)
                        return (true, null, adr, rbuf[3] - 48);
                    else
                        return (true, null, adr, null);
                }
                else return (false, "Ошибка считывания адреса", default, default);

            }
            // The device is named as id * 10 + idx, so id 1234 with idx 5 prints 12345.
            return (false, $"Нет ответа от запрашиваемого устройства. ID: {id * 10 + idx} {msg}", default, default);
        }

        /// <summary>
        /// Запись адреса устройства по ID
        /// </summary>
        /// <param name="id"></param>
        /// <param name="idx"></param>
        /// <param name="address"></param>
        /// <param name="mode"></param>
        /// <returns></returns>
        public (bool Ok, string Error) WriteAddressByID(int id, int idx, int address, int mode)
        {
            // Same framing as ReadAddressByID with a 9-byte body: 4-digit id, idx digit, 3-digit
            // new address and mode as one character (48 + mode).
            var buf = new byte[10];
            LorrerenHelper.Int2Ascii(buf, 0, id, 4);
            buf[4] = (byte)(48 + idx);
            LorrerenHelper.Int2Ascii(buf, 5, address, 3);
            buf[8] = (byte)(48 + mode);
            byte ck = 0;
            int l = 0;
            sbuf[l++] = 0x7F;
            sbuf[l++] = 2; /* packet type */
            byte W = (byte)']';  /* cmd header */
            sbuf[l++] = W;
            sbuf[l++] = (byte)(~W);
            ck ^= W;

            int l1 = 9;
            int p = 0;
            while (l1 > 0)
            {
                sbuf[l++] = buf[p];
                sbuf[l++] = (byte)(~buf[p]);
                ck ^= buf[p++];
                l1--;
            }
            ck ^= 0x03;
            ck |= 0x40;

            sbuf[l++] = 0x03; /* STX INFO */
            sbuf[l++] = 0x03;
            sbuf[l++] = ck;
            var (success, msg, len) = SendReceive(l, hasMirror);
            if (success)
                if (rbuf[0] == 0x6)
                    return (true, null);
                else
                    return (false, $"Команда не принята. Ответ ТРК: 0x{rbuf[0]:X2}");
            // Unlike the address-based methods, no address text is added to the failure message.
            return (false, msg);
        }

        /// <summary>
        /// Sends 'X' and parses the first 6 reply characters as the dose, independent of dose_size;
        /// a one-byte reply is reported with its code.
        /// </summary>
        public (bool Ok, string Error, int Dose) ReadDose(int address)
        {
            var buf = new byte[10];
            buf[0] = (byte)'X';
            int slen = MakeLorrerenPacket(address, buf, 1);
            var (success, msg, len) = SendReceive(slen, hasMirror);
            if (success)
            {
                if (len == 1)
                    return (false, $"Команда не принята. Ответ ТРК: 0x{rbuf[0]:X2}", default);
                var dose = (int)LorrerenHelper.LorrerenParse(rbuf, 0, 6);
                return (true, null, dose);
            }
            else
                return (false, msg, default);
        }

        /// <summary>
        /// Prices above 9999 go out as 5 digits in a 6-byte body, others as 4 digits in a 5-byte
        /// body; e.g. 12345 takes the first branch and 950 the second.
        /// </summary>
        public (bool Ok, string Error) SetPrice(int address, int price)
        {
            var buf = new byte[10];
            buf[0] = (byte)'Q';
            int slen = 0;
            if (price > 9999)
            {
                LorrerenHelper.Int2Ascii(buf, 1, price, 5);
                slen = MakeLorrerenPacket(address, buf, 6);
            }
            else
            {
                LorrerenHelper.Int2Ascii(buf, 1, price, 4);
                slen = MakeLorrerenPacket(address, buf, 5);
            }
            var (success, msg, len) = SendReceive(slen, hasMirror);
            if (success)
                if (rbuf[0] == 0x6)
                    return (true, null);
                else
                    return (false, $"Команда не принята. Ответ ТРК: 0x{rbuf[0]:X2}");
            else
                return (false, msg);
        }

        /// <summary>
        /// Sends 'S' with the amount as a 6-digit field; success only on ACK.
        /// </summary>
        public (bool Ok, string Error) SetMoney(int address, int money)
        {
            var buf = new byte[10];
            buf[0] = (byte)'S';
            LorrerenHelper.Int2Ascii(buf, 1, money, 6);
            int slen = MakeLorrerenPacket(address, buf, 7);
            var (success, msg, len) = SendReceive(slen, hasMirror);
            if (success)
                if (rbuf[0] == 0x6)
                    return (true, null);
                else
                    return (false, $"Команда не принята. Ответ ТРК: 0x{rbuf[0]:X2}");
            else
                return (false, msg);
        }

        /// <summary>
        /// Sends 'T' with the volume as a 5-digit field; success only on ACK.
        /// </summary>
        public (bool Ok, string Error) SetVolume(int address, int volume)
        {
            var buf = new byte[10];
            buf[0] = (byte)'T';
            LorrerenHelper.Int2Ascii(buf, 1, volume, 5);
            int slen = MakeLorrerenPacket(address, buf, 6);
            var (success, msg, len) = SendReceive(slen, hasMirror);
            if (success)
                if (rbuf[0] == 0x6)
                    return (true, null);
                else
                    return (false, $"Команда не принята. Ответ ТРК: 0x{rbuf[0]:X2}");
            else
                return (false, msg);
        }

        /// <summary>
        /// Sanction, Reset, Confirm, Leaving and Start each send their one-byte LorrerenCommands
        /// code through SendCmd and succeed only on ACK.
        /// </summary>
        public (bool Ok, string Error) Sanction(int address)
        {
            return SendCmd(address, LorrerenCommands.SANCTION);
        }
        public (bool Ok, string Error) Reset(int address)
        {
            return SendCmd(address, LorrerenCommands.RESET);
        }
        public (bool Ok, string Error) Confirm(int address)
        {
            return SendCmd(address, LorrerenCommands.CONFIRM);
        }
        public (bool Ok, string Error) Leaving(int address)
        {
            return SendCmd(address, LorrerenCommands.LEAVING);
        }
        public (bool Ok, string Error) Start(int address)
        {
            return SendCmd(address, LorrerenCommands.START);
        }

        /// <summary>
        /// Reads parameter 800 for the unit chosen by eu_idx, sent as one digit character, and
        /// decodes the hex text in the reply.
        /// </summary>
        public (bool Ok, string Error, EuInfo Info) GetEUInfo(int address, int eu_idx)
        {
            var buf = new byte[10];
            buf[0] = 0x5a;
            LorrerenHelper.Int2Ascii(buf, 1, 800, 3);
            buf[4] = (byte)(eu_idx + 48);

            int slen = MakeLorrerenPacket(address, buf, 5);
            var (success, msg, len) = SendReceive(slen, hasMirror);
            if (success)
            {
                var info = new EuInfo() { Uid = new byte[12] };
                // 37 = 36 hex characters plus the closing 0x03: 4 for SwVersion, 4 for HwVersion,
                // 4 for UpdCounter and 24 for the 12 UID bytes. Any other length fails.
                if (len == 37)
                {
                    string s = ExtractHexStr(rbuf, 0, 4);
                    // Each field is parsed as hexadecimal, so "0102" gives 258; the first
                    // unparsable field ends the call with its text in the message.
                    if (int.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out var n))
                        info.SwVersion = n;
                    else
                        return (false, "Ошибка извлечения целого числа из строки: " + s, null);
                    s = ExtractHexStr(rbuf, 4, 4);
                    if (int.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out n))
                        info.HwVersion = n;
                    else
                        return (false, "Ошибка извлечения целого числа из строки: " + s, null);
                    s = ExtractHexStr(rbuf, 8, 4);
                    if (int.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out n))
                        info.UpdCounter = n;
                    else
                        return (false, "Ошибка извлечения целого числа из строки: " + s, null);
                    for (int i = 0; i < 12; i++)
                    {
                        s = ExtractHexStr(rbuf, 12 + i * 2, 2);
                        if (int.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out n))
                            info.Uid[i] = (byte)n;
                        else
                            return (false, "Ошибка извлечения целого числа из строки: " + s, null);
                    }
                    return (true, null, info);
                }
                else
                    return (false, "Длина ответа не соответсвует запрашиваемым данным", null);
            }
            else
                return (false, msg, default);
        }

        /// <summary>
        /// Writes parameter 804 with the 6-byte password and eu_idx as one digit, an 11-byte body;
        /// success only on ACK.
        /// </summary>
        public (bool Ok, string Error) SwitchEuToFirmwareUpdateMode(int address, int eu_idx, byte[] password)
        {
            var buf = new byte[100];
            buf[0] = 0x5b;
            Array.Copy(password, 0, buf, 1, 6);
            LorrerenHelper.Int2Ascii(buf, 7, 804, 3);
            LorrerenHelper.Int2Ascii(buf, 10, eu_idx, 1);

            int slen = MakeLorrerenPacket(address, buf, 11);
            var (success, msg, len) = SendReceive(slen, hasMirror);
            if (success)
                if (rbuf[0] == 0x6)
                    return (true, null);
                else
                    return (false, $"Команда не принята. Ответ ТРК: 0x{rbuf[0]:X2}");
            else
                return (false, msg);
        }

        /// <summary>
        /// Sends parameter 803 for unit eu_idx with the same command byte as the reads, and
        /// succeeds only on ACK.
        /// </summary>
        public (bool Ok, string Error) EuApplyFirmware(int address, int eu_idx)
        {
            var buf = new byte[10];
            buf[0] = 0x5a;
            LorrerenHelper.Int2Ascii(buf, 1, 803, 3);
            buf[4] = (byte)(eu_idx + 48);

            int slen = MakeLorrerenPacket(address, buf, 5);
            var (success, msg, len) = SendReceive(slen, hasMirror);
            if (success)
                if (rbuf[0] == 0x6)
                    return (true, null);
                else
                    return (false, $"Команда не принята. Ответ ТРК: 0x{rbuf[0]:X2}");
            else
                return (false, msg);
        }

        /// <summary>
        /// Sends parameter 802 for unit eu_idx, then the start address as 8 hex characters, most
        /// significant byte first, and the low byte of length as 2 hex characters, so p ends at 15.
        /// For example, start 0x08004000 and length 64 append "08004000" and "40".
        /// </summary>
        public (bool Ok, string Error) EuSetStartAddress(int address, int eu_idx, int start_address, int length)
        {
            var buf = new byte[10 + 10 + 8 + 2];
            buf[0] = 0x5a;
            LorrerenHelper.Int2Ascii(buf, 1, 802, 3);
            buf[4] = (byte)(eu_idx + 48);
            int p = 5;
            p = Byte2Hex(buf, p, (byte)(start_address >> 24));
            p = Byte2Hex(buf, p, (byte)(start_address >> 16));
            p = Byte2Hex(buf, p, (byte)(start_address >> 8));
            p = Byte2Hex(buf, p, (byte)(start_address & 0xff));
            p = Byte2Hex(buf, p, (byte)(length));

            int slen = MakeLorrerenPacket(address, buf, p);
            var (success, msg, len) = SendReceive(slen, hasMirror);
            if (success)
                if (rbuf[0] == 0x6)
                    return (true, null);
                else
                    return (false, $"Команда не принята. Ответ ТРК: 0x{rbuf[0]:X2}");
            else
                return (false, msg);
        }

        /// <summary>
        /// Sends parameter 801 for unit eu_idx, a 2-hex-digit byte count, then each data byte as 2
        /// hex characters, so n data bytes give a 7 + 2n byte body. The body must fit buf (128
        /// bytes) and the framed packet, 21 + 4n bytes, must fit sbuf (200 bytes), which holds for
        /// n up to 44.
        /// </summary>
        public (bool Ok, string Error) EuWriteFirmwareBlock(int address, int eu_idx, byte[] fw_data)
        {
            var buf = new byte[128];
            buf[0] = 0x5a;
            LorrerenHelper.Int2Ascii(buf, 1, 801, 3);
            buf[4] = (byte)(eu_idx + 48);
            int p = 5;
            p = Byte2Hex(buf, p, (byte)(fw_data.Length));

            for (int i = 0; i < fw_data.Length; i++)
                p = Byte2Hex(buf, p, fw_data[i]);
            int slen = MakeLorrerenPacket(address, buf, p);
            var (success, msg, len) = SendReceive(slen, hasMirror);
            if (success)
                if (rbuf[0] == 0x6)
                    return (true, null);
                else
                    return (false, $"Команда не принята. Ответ ТРК: 0x{rbuf[0]:X2}");
            else
                return (false, msg);
        }

        /// <summary>
        /// Writes value as two uppercase hex characters at offset and returns offset + 2; e.g. 0x3C
        /// writes '3' then 'C'.
        /// </summary>
        private int Byte2Hex(byte[] data, int offset, byte value)
        {
            if (value >> 4 >= 10)
                data[offset++] = (byte)(((value >> 4) - 10) + 'A');
            else
                data[offset++] = (byte)((value >> 4) + '0');
            if ((value & 0x0F) >= 10)
                data[offset++] = (byte)(((value & 0x0F) - 10) + 'A');
            else
                data[offset++] = (byte)((value & 0x0F) + '0');
            return offset;
        }
        /// <summary>
        /// Copies len bytes from offset into a string, one char per byte, for int.TryParse to read
        /// as hex.
        /// </summary>
        private string ExtractHexStr(byte[] data, int offset, int len)
        {
            string s = "";
            for (int i = 0; i < len; i++)
                s += ((char)data[i + offset]).ToString();
            return s;
        }

        /// <summary>
        /// Sends a one-byte command body to address; it succeeds only when the reply is the single
        /// code 0x06.
        /// </summary>
        private (bool success, string msg) SendCmd(int address, LorrerenCommands cmd)
        {
            var buf = new byte[5];
            buf[0] = (byte)cmd;
            int slen = MakeLorrerenPacket(address, buf, 1);
            var (success, msg, len) = SendReceive(slen, hasMirror);
            if (success)
                if (rbuf[0] == 0x6)
                    return (true, null);
                else
                    return (false, $"Команда не принята. Ответ ТРК: 0x{rbuf[0]:X2}");
            else
                return (false, msg);
        }

        /// <summary>
        /// Формирует LORREREN пакет
        /// </summary>
        /// <param name="address">Сетевой адрес</param>
        /// <param name="buf">Данные</param>
        /// <param name="len">Длина буфера данных</param>
        /// <returns></returns>
        private int MakeLorrerenPacket(int address, byte[] buf, int len)
        {
            // Frames a body for a network address into sbuf: 0x7F, a packet-type byte, the address
            // byte, then each body byte followed by its bitwise inverse, then 0x03 0x03 and the
            // checksum. Returns the frame length, 7 + 2 * len.
            byte ck = 0;
            int l = 0;
            sbuf[l++] = 0x7F;
            // Addresses are split into groups of 15: group 0 (addresses 1..15) uses type byte 2,
            // and group g uses g + 6. Address 17 gives group 1 and type 7.
            int adr = (address - 1) / 15;
            sbuf[l++] = (byte)(adr == 0 ? 2 : adr + 6);
            // The position inside the group is 1..15 and is ORed into 0x20: address 5 gives 0x25,
            // 15 gives 0x2F, 16 and 17 give 0x21 and 0x22.
            address = (address - 1) % 15;
            address++;
            byte addr = (byte)(0x20 | address);
            sbuf[l++] = addr;
            sbuf[l++] = (byte)(~addr); // Обратный код ASCII символа
            ck ^= addr;
            int i = 0;
            while (len > 0)
            {
                sbuf[l++] = buf[i];
                sbuf[l++] = (byte)(~buf[i]); // Обратный код ASCII символа
                ck ^= buf[i];
                i++;
                len--;
            }

            ck ^= 0x03; // Добавим после ETX
            ck |= 0x40; // Старшие 2 бита всегда 0x40

            sbuf[l++] = 0x03;
            sbuf[l++] = 0x03;
            sbuf[l++] = ck;
            // For address 5 and body 0x31 the frame is 7F 02 25 DA 31 CE 03 03 57: 0x25 ^ 0x31 ^
            // 0x03 = 0x17, and setting 0x40 gives 0x57, 9 bytes in all.
            return l;
        }
        /// <summary>
        /// Frames a 'W' command with two raw bytes the same way ReadID does, but writes it straight
        /// to the port and bypasses SendReceive. Any echo or reply stays in the input buffer until
        /// the next SendReceive discards it.
        /// </summary>
        private void MakeCommonLorrerenPacket(byte param, byte val)
        {
            byte ck = 0;
            int l = 0;
            sbuf[l++] = 0x7F;
            sbuf[l++] = 2; /* packet type */
            byte W = (byte)'W';   /* cmd header */
            sbuf[l++] = W;
            sbuf[l++] = (byte)(~W);
            ck ^= W;

            sbuf[l++] = param;
            sbuf[l++] = (byte)(~param);
            ck ^= param;

            sbuf[l++] = val;
            sbuf[l++] = (byte)(~val);
            ck ^= val;

            ck ^= 0x03;
            ck |= 0x40;

            sbuf[l++] = 0x03; /* STX INFO */
            sbuf[l++] = 0x03;
            sbuf[l++] = ck;
            p.Write(sbuf, 0, l); //No waiting for a response
        }

        /// <summary>
        /// Grows bytes by copying it into a new array for each received byte.
        /// </summary>
        private void AppendRecByte(int b) => bytes = bytes.Concat(new[] { (byte)b }).ToArray();

        /// <summary>
        /// Отправка и прием данны
        /// </summary>
        /// <param name="slen">Длина отсылаемых данных</param>
        /// <param name="has_mirror">Отображаются ли отправленные данные</param>
        /// <returns>
        /// success Получилось ли произвести отправление / прием данных t/f
        /// msg Сообщения об ошибке
        /// int длина данных в буфере 
        /// </returns>
        private (bool success, string msg, int len) SendReceive(int slen, bool has_mirror)
        {
            // Sends the first slen bytes of sbuf and reads one reply. An extended reply is 7F 02,
            // then data bytes each followed by its inverse up to a 03 03 pair, then a checksum
            // byte; a short reply is 7F followed by 0x06, 0x15 or 0x18. Returns the number of data
            // bytes in rbuf (including the closing 0x03), or 1 for a short reply; every exception
            // becomes Ok false with a message.
            int l = 0;
            try
            {
                // Pauses 5 ms before each request, so back-to-back calls are spaced apart on the
                // line.
                Thread.Sleep(5);
                l = 0;
                // Drops bytes left from earlier traffic, so the first byte read belongs to this
                // exchange.
                p.DiscardInBuffer();

                p.Write(sbuf, 0, slen);
                var res = string.Join(" ", sbuf.Take(slen).Select(a => a.ToString("X2")).ToArray());
                log.AppendLine();
                log.AppendLine($"{DateTime.Now} Tx: {res}");
                Debug.WriteLine($"{DateTime.Now} Tx: {res}");

                // On an echoing line the sent bytes come back first, and reading slen bytes skips
                // them; each of these reads is subject to the 200 ms timeout too.
                if (hasMirror)
                    for (int i = 0; i < slen; i++)
                        p.ReadByte();

                bytes = new byte[] { };
                int b = p.ReadByte();
                AppendRecByte(b);
                if (b == 0x7F) /* packet start */
                {

                    byte ck = 0;
                    byte off = 0;
                    byte stop = 0; /* 1 == stop receiving */

                    b = p.ReadByte();
                    AppendRecByte(b);

                    // Any second byte other than 2 or one of the three short codes is rejected
                    // below.
                    if (b == 2)
                    { /* extended packet */
                        while (stop == 0)
                        {
                            b = p.ReadByte();
                            AppendRecByte(b);
                            // Each pair is stored at off and off + 1, but off advances by one, so
                            // the next data byte overwrites the inverse and rbuf ends up holding
                            // only data bytes.
                            rbuf[off] = (byte)b;
                            b = p.ReadByte();
                            AppendRecByte(b);
                            rbuf[off + 1] = (byte)b;

                            // Only 0x03 followed by another 0x03 ends the data, since a real data
                            // byte 0x03 would be followed by its inverse 0xFC.
                            if (rbuf[off] == 3 && rbuf[off + 1] == 3) //поддержка конца строк
                            {
                                stop = 1; /* last data bytes */
                            }

                            // The closing 0x03 is XORed in as well, which matches the sender's
                            // checksum rule.
                            ck ^= rbuf[off];
                            off++;
                        }

                        b = p.ReadByte();
                        AppendRecByte(b);
                        // Setting 0x40 mirrors the send side: data 31 and 03 give 0x32, then 0x72
                        // to compare.
                        ck |= 0x40;
                        if (b == ck)
                        {
                            // off counts the data bytes plus the closing 0x03, so a one-byte
                            // status reply gives 2.
                            l = off;

                            var res2 = string.Join(" ", bytes.Select(a => a.ToString("X2")).ToArray());
                            log.AppendLine($"{DateTime.Now} Rx: {res2}");
                            Debug.WriteLine($"{DateTime.Now} Rx: {res2}");

                            return (true, null, l);
                        }
                        else
                        {
                            var res2 = string.Join(" ", bytes.Select(a => a.ToString("X2")).ToArray());
                            log.AppendLine($"{DateTime.Now} Rx: {res2}");
                            Debug.WriteLine($"{DateTime.Now} Rx: {res2}");
                            throw new Exception("Ошибка контрольной суммы");
                        }
                    }
                    else if (((b == 0x15) || (b == 0x06) || (b == 0x18))) /* NACK or ACK */
                    {
                        // A short reply is stored as a single code in rbuf[0] with length 1, and
                        // callers test it against ACK (0x06).
                        l = 1;
                        rbuf[0] = (byte)b;

                        var res2 = string.Join(" ", bytes.Select(a => a.ToString("X2")).ToArray());
                        log.AppendLine($"{DateTime.Now} Rx: {res2}");
                        Debug.WriteLine($"{DateTime.Now} Rx: {res2}");

                        return (true, null, l);
                    }
                    else
                    {
                        var res2 = string.Join(" ", bytes.Select(a => a.ToString("X2")).ToArray());
                        log.AppendLine($"{DateTime.Now} Rx: {res2}");
                        Debug.WriteLine($"{DateTime.Now} Rx: {res2}");
                        throw new Exception("Ответ ТРК не соответствует протоколу");
                    }
                }
                else
                {
                    var res2 = string.Join(" ", bytes.Select(a => a.ToString("X2")).ToArray());
                    log.AppendLine($"{DateTime.Now} Rx: {res2}");
                    Debug.WriteLine($"{DateTime.Now} Rx: {res2}");
                    throw new Exception("Ответ ТРК не соответствует протоколу");
                }
            }
            catch (InvalidOperationException e)
            {
                // SerialPort throws InvalidOperationException when used while the port is not
                // open; l is still 0 here.
                return (false, $"Ошибка COM порта: {e.Message}", l);
            }
            catch (TimeoutException)
            {
                // A ReadByte that waits past the 200 ms ReadTimeout ends up here, including a
                // reply cut off mid-frame.
                return (false, "Устройство не отвечает", l);
            }
            catch (Exception e)
            {
                // The protocol and checksum exceptions thrown above return their own text here,
                // with l still 0.
                return (false, e.Message, l);
            }
        }

        /// <summary>
        /// Logs the close, then disposes the port even if Close throws.
        /// </summary>
        public void Dispose()
        {
            log.AppendLine($"{DateTime.Now} Закрытие com порта");
            try
            {
                p.Close();
            }
            finally
            {
                p.Dispose();
            }
        }
    }
}
