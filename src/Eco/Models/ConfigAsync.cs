/*
 * Talks to a controller over a serial port in the configuration protocol and returns each result
 * as a tuple with Ok and Error, rather than throwing for protocol failures. Every public method
 * builds a payload and calls Request, which runs on a thread-pool task under one lock, so only one
 * exchange uses the port and the shared receive buffer at a time. Request frames the command,
 * passes it to EcoHelper.SendReceive, then checks the response code. An error code becomes its
 * description and an unexpected code becomes a message. Times travel as 32-bit second counts from
 * the fixed epoch used in Seconds.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using Eco.Models.Downloader;
using EcoConfigurationModel;

namespace Eco.Models
{
    // Обмен с контроллером по протоколу конфигурации (HCP) в пакете "Eco": 0x56, адрес, длина, данные, CRC16
    public class ConfigAsync : IDisposable
    {
        private const int Baud = 19200;
        private readonly SerialPort p;
        /// <summary>
        /// One receive buffer shared by all requests; its contents are overwritten by the next
        /// exchange, so they are read inside the same lock.
        /// </summary>
        private readonly byte[] rbuf = new byte[70000];
        private readonly object _locker = new object();

        public ConfigAsync(string comPort)
        {
            // Only the port name is set here; Baud is passed to SendReceive with each exchange.
            p = new SerialPort { PortName = comPort };
        }

        /// <summary>
        /// The cast to int drops fractions: a time 90.7 s after the epoch gives 90, which is 5A 00
        /// 00 00 on a little-endian machine.
        /// </summary>
        private static byte[] Seconds(DateTime dt) => BitConverter.GetBytes((int)(dt - new DateTime(2024, 1, 1)).TotalSeconds);

        private Task<(bool Ok, string Error, byte[] Data)> Request(int address, ConfigCommands cmd, byte[] data, ConfigResponses expected)
        {
            return Task.Run(() =>
            {
                lock (_locker)
                {
                    // len counts the command byte plus data; the frame is 0x56, address (2 bytes),
                    // len (2 bytes), command, data and CRC (2 bytes), len + 7 bytes in all.
                    // Example: an empty payload gives len 1 and an 8-byte frame.
                    int len = 1 + data.Length;
                    byte[] buf = new byte[len + 7];
                    buf[0] = 0x56;
                    buf[1] = (byte)(address & 0xFF);
                    buf[2] = (byte)((address >> 8) & 0xFF);
                    buf[3] = (byte)(len & 0xFF);
                    buf[4] = (byte)((len >> 8) & 0xFF);
                    buf[5] = (byte)cmd;
                    Array.Copy(data, 0, buf, 6, data.Length);
                    // The CRC skips the leading 0x56 and covers address, length, command and data:
                    // for len 1 that is bytes 1 to 5, stored low byte first after the data.
                    int crc = CRC16.Updcrc(buf, 1, len + 4);
                    buf[len + 5] = (byte)(crc & 0xFF);
                    buf[len + 6] = (byte)((crc >> 8) & 0xFF);

                    string st = EcoHelper.SendReceive(p, buf, buf.Length, rbuf, Baud);
                    // A non-empty string from SendReceive is a failure text and is returned
                    // unchanged, with no data.
                    if (!string.IsNullOrEmpty(st))
                        return (false, st, (byte[])null);

                    // The answer length sits at the same offsets as in the request; answer holds
                    // the rlen - 1 bytes after the response code, and is empty when rlen is 0.
                    int rlen = rbuf[3] | (rbuf[4] << 8);
                    byte[] answer = rbuf.Skip(6).Take(rlen - 1).ToArray();
                    // An error response carries an ErrorInfo whose description becomes the Error
                    // text.
                    if (rbuf[5] == (byte)ConfigResponses.HCP_ERROR)
                        return (false, ErrorInfo.Deserialize(answer).ErrorDescr, null);
                    if (rbuf[5] != (byte)expected)
                        return (false, $"Неожиданный ответ контроллера: 0x{rbuf[5]:X2}", null);
                    return (true, null, answer);
                }
            });
        }

        public async Task<(bool Ok, string Error, DateTime Date)> GetDateTime(int address)
        {
            var (ok, err, data) = await Request(address, ConfigCommands.HCP_GET_DATETIME, new byte[0], ConfigResponses.HCP_RSP_DATETIME);
            if (!ok)
                return (false, err, DateTime.MinValue);
            // Needs at least 4 answer bytes; a shorter answer makes BitConverter throw, which
            // faults the returned task.
            return (true, null, new DateTime(2024, 1, 1).AddSeconds(BitConverter.ToInt32(data, 0)));
        }

        public async Task<(bool Ok, string Error)> SetDateTime(DateTime dt, byte[] password)
        {
            // Writes always go to address 1. The payload is the first six password bytes (fewer if
            // the array is shorter) followed by 4 bytes of seconds.
            var (ok, err, _) = await Request(1, ConfigCommands.HCP_SET_DATETIME, password.Take(6).Concat(Seconds(dt)).ToArray(), ConfigResponses.HCP_OK);
            return (ok, err);
        }

        public async Task<(bool Ok, string Error, List<ParameterInfo> Parameters)> GetParameters(int address)
        {
            var (ok, err, data) = await Request(address, ConfigCommands.HCP_CMD_GET_PARAMETERS, new byte[0], ConfigResponses.HCP_RSP_PARAMETERS);
            if (!ok)
                return (false, err, null);
            return (true, null, ParametersSerializer.Deserialize(data));
        }

        public async Task<(bool Ok, string Error)> SetParameters(List<ParameterInfo> parameters, byte[] password)
        {
            // Same layout as SetDateTime: up to six password bytes, then the serialized parameter
            // list.
            var (ok, err, _) = await Request(1, ConfigCommands.HCP_CMD_WRITE_PARAMETERS, password.Take(6).Concat(ParametersSerializer.Serialize(parameters)).ToArray(), ConfigResponses.HCP_OK);
            return (ok, err);
        }

        public async Task<(bool Ok, string Error)> RestartController()
        {
            var (ok, err, _) = await Request(1, ConfigCommands.HCP_RESTART_CONTROLLER, new byte[0], ConfigResponses.HCP_OK);
            return (ok, err);
        }

        public async Task<(bool Ok, string Error, int Quantity)> GetEventLogQuantity(int address)
        {
            var (ok, err, data) = await Request(address, ConfigCommands.HCP_GET_EVENT_LOG_QUANTITY, new byte[0], ConfigResponses.HCP_RSP_LOG_ITEM_QUANTITY);
            if (!ok)
                return (false, err, 0);
            return (true, null, BitConverter.ToInt32(data, 0));
        }

        public async Task<(bool Ok, string Error, EventLogItem Item)> GetEventLogItem(int index, int address)
        {
            // The index goes out as 4 bytes in machine byte order.
            var (ok, err, data) = await Request(address, ConfigCommands.HCP_GET_EVENT_LOG_ITEM, BitConverter.GetBytes(index), ConfigResponses.HCP_RSP_LOG_ITEM);
            if (!ok)
                return (false, err, null);
            return (true, null, EventLogItem.Deserialize(data));
        }

        public void Dispose()
        {
            // Taking the lock makes Dispose wait for a running exchange before the port is closed.
            lock (_locker)
            {
                p.Close();
                p.Dispose();
            }
        }
    }
}
