/*
 * Opens a serial port at 7 data bits, even parity and two stop bits, then reads it byte by byte on
 * a background thread. The thread splits the stream into packets and passes each one to the
 * callback as a timestamped line of hex bytes. A packet ends on 50 ms of silence, on a new 0x7F
 * byte, after a two-byte 7F 06/15/18 reply, or one byte after two 0x03 bytes. Dispose sets the
 * stop flag, waits for the thread, then closes the port.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace Eco.Models.Analizer
{
    // Анализатор шины LORREREN: слушает линию и передает каждый услышанный пакет строкой (время, байты)
    public class LorrerenAnalizer : IDisposable
    {
        public delegate void CaptureHandler(string s);

        private readonly SerialPort p;
        private readonly CaptureHandler handler;
        private readonly Thread thread;
        /// <summary>
        /// Read on every loop pass and in Flush, so once it is set, bytes still pending are dropped
        /// rather than reported.
        /// </summary>
        private volatile bool stop;
        private readonly List<byte> frame = new List<byte>();

        public LorrerenAnalizer(string comPort, int baud, CaptureHandler capture)
        {
            handler = capture;
            p = new SerialPort(comPort)
            {
                BaudRate = baud,
                DataBits = 7,
                StopBits = StopBits.Two,
                Parity = Parity.Even,
                ReadTimeout = 50
            };
            p.Open();
            thread = new Thread(Listen) { IsBackground = true };
            thread.Start();
        }

        private void Listen()
        {
            while (!stop)
            {
                int b;
                try
                {
                    // With ReadTimeout at 50 ms this throws TimeoutException after 50 ms without
                    // data, which is what closes a packet.
                    b = p.ReadByte();
                }
                catch (TimeoutException)
                {
                    Flush(); // пауза на линии завершает пакет
                    continue;
                }
                catch (Exception e)
                {
                    Flush();
                    // Any other read failure reports what was collected plus the error text, and
                    // the thread ends for good; no later bytes are captured.
                    handler?.Invoke($"{DateTime.Now:dd.MM.yyyy HH:mm:ss.fff} {e.Message}{Environment.NewLine}"); // захват остановлен
                    break;
                }
                // A 0x7F starts a new packet, so a partly read one is reported first; on an empty
                // frame it simply becomes the first byte.
                if (b == 0x7F && frame.Count > 0)
                    Flush();
                frame.Add((byte)b);
                int n = frame.Count;
                // Example: 7F then 15 gives n == 2 and is reported as "7F 15"; for 7F 02 … 03 03 C
                // the check fires when C is added, because frame[n-3] and frame[n-2] are both 03.
                if (n == 2 && frame[0] == 0x7F && (b == 0x06 || b == 0x15 || b == 0x18))
                    Flush(); // ACK / NAK / CAN
                else if (n >= 4 && frame[n - 3] == 0x03 && frame[n - 2] == 0x03)
                    Flush(); // ETX ETX и контрольная сумма
            }
        }

        private void Flush()
        {
            if (frame.Count == 0 || stop)
                return;
            string hex = string.Join(" ", frame.Select(a => a.ToString("X2")));
            frame.Clear();
            handler?.Invoke($"{DateTime.Now:dd.MM.yyyy HH:mm:ss.fff} {hex}{Environment.NewLine}");
        }

        public void Dispose()
        {
            stop = true;
            // The loop checks stop after each read of at most 50 ms, so Join returns soon, and the
            // port stays open while the thread can still use it.
            thread.Join();
            p.Close();
            p.Dispose();
        }
    }
}
