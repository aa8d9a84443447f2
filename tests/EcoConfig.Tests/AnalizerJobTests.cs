using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using Eco.Models.Analizer;
using EcoConfig.Stubs;
using Xunit;

namespace EcoConfig.Tests
{
    public class AnalizerJobTests
    {
        private static byte[] Frame(params byte[] data) => StandInController.Frame(data);

        /// <summary>
        /// Bytes become uppercase two-digit hex joined by spaces, so {0x7F, 0x06} gives "7F 06",
        /// the form the analizer's entries are compared against.
        /// </summary>
        private static string Hex(byte[] frame) => string.Join(" ", frame.Select(b => b.ToString("X2")));

        [Fact]
        public async Task AnalizerHandsOnEachFrameOfTheLineUntilDisposed()
        {
            using var line = new StandInController();
            var heard = new List<string>();
            var request = Frame(0x21, 0x31);
            var answer = Frame(0x34, 0x30);
            var write = Frame(0x22, 0x4A, (byte)'0', (byte)'0', (byte)'0', (byte)'1', (byte)'2', (byte)'3', (byte)'4', (byte)'5');
            var ack = new byte[] { 0x7F, 0x06 };

            var analizer = new LorrerenAnalizer(line.PortName, Controller.Baud, s => { lock (heard) heard.Add(s); });
            // Request and answer arrive as one chunk but are expected as two separate entries, so
            // the analizer has to split on frame boundaries rather than on reads.
            line.Inject(request.Concat(answer).ToArray());
            line.Inject(write);
            line.Inject(ack);
            await Wait.Until(() => heard.Count == 4);
            analizer.Dispose();
            // Bytes injected after Dispose must stay unread; a fresh port reads them back below,
            // which also shows the analizer closed its port.
            line.Inject(request);
            // the port is free again, and what comes after Dispose is left on the line for the next one
            using var port = new SerialPort(line.PortName) { ReadTimeout = 1000 };
            port.Open();
            var again = new byte[request.Length];
            for (int n = 0; n < again.Length;)
                n += port.Read(again, n, again.Length - n);

            Assert.Equal(request, again);
            // Each entry is cut from its first "7F" and stripped of trailing whitespace, leaving
            // only the hex to compare in order.
            Assert.Equal(new[] { Hex(request), Hex(answer), Hex(write), Hex(ack) }, heard.Select(s => s.Substring(s.IndexOf("7F")).TrimEnd()));
            // Every entry must start with a timestamp shaped like 00.00.0000 00:00:00.000 followed
            // by 7F.
            Assert.All(heard, s => Assert.Matches(@"^\d\d\.\d\d\.\d{4} \d\d:\d\d:\d\d\.\d{3} 7F", s));
        }

        [Fact]
        public async Task AnalizerHandsOnWhatItHeardAndTheErrorWhenTheLineFails()
        {
            // Not in a using block, because it is disposed partway through to make the analizer's
            // line fail.
            var line = new StandInController();
            var heard = new List<string>();
            var analizer = new LorrerenAnalizer(line.PortName, Controller.Baud, s => { lock (heard) heard.Add(s); });
            line.Inject(new byte[] { 0x7F, 0x02, 0x34 });
            await Wait.Until(() => heard.Count == 1);
            line.Dispose();

            await Wait.Until(() => heard.Count == 2);
            analizer.Dispose();
            Assert.EndsWith(" 7F 02 34", heard[0].TrimEnd());
            // The error entry carries no frame hex.
            Assert.DoesNotContain("7F", heard[1]);
        }
    }
}
