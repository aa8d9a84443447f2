// Stand-in for a fuel-dispenser controller on the bus, for the tests (see README.md, "Stand-ins").
// The controller is a device and is not rebuilt: this object is one controller, made by a test from its state,
// answering on a pseudo-terminal line each request that the program's protocol code sends (LorrerenAsync,
// LorrerenHelperDwld, EcoHelper, SankiHelper, ConfigAsync) from that state; writes change the state, a wrong
// password gets the refusal the client code checks for, an address it does not have stays silent, and
// requests that get no answer (broadcasts) are recorded.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Eco.Models.Pump;
using EcoConfigurationModel;
using static Eco.Models.Pump.LorrerenAsync;

namespace EcoConfig.Stubs
{
    public class StandInChannel
    {
        public LorrerenStatus Status = LorrerenStatus.NOZZLE_DOWN;
        public int Price;        // 0.01
        public int TargetVolume; // 0.01 l
        public int TargetMoney;  // 0.01
        public int Volume;       // 0.01 l, of the current transaction
        public int Amount;       // 0.01, of the current transaction
        public long Total;       // 0.01 l
        public long TotalMoney;  // 0.01
        public int Dose;         // 0.01 l, the last dose (or the dose ordered on the BMU)
        public string Type = "A";
    }

    public class StandInEvent
    {
        public LorrerenEventTypes Type;
        public DateTime Date;
        public int Channel;
        public int ParameterNumber;
        public long Previous;
        public long Altered;
        public DateTime PreviousDate;
        public DateTime AlteredDate;
        public int ErrorCode;
        public int Volume;
    }

    public class StandInHcpEvent
    {
        public EventTypes Type;
        public DateTime Time;
        public int ParameterNumber;
        public int OldValue;
        public int NewValue;
        public int ErrorCode;
        public int Side;
        public int Channel;
    }

    public class StandInUnit
    {
        public int HwVersion;
        public int SwVersion;
        public int Counter;
        public byte[] Uid = new byte[12];
        public bool RefuseUpdate;
        public bool UpdateMode;
        public int WriteAddress;
        public byte[] Received = new byte[0];
        public byte[] Firmware;
    }

    public sealed class StandInController : IDisposable
    {
        private readonly PseudoTerminal line = new PseudoTerminal();
        private readonly Thread thread;
        private volatile bool stop;

        public string PortName => line.PortName;

        public int DeviceId = 1234;
        public string Password = "123456";
        public int[] AddressA = new int[6];
        public int[] AddressB = new int[6];
        public int[] Modes = new int[6];
        public Dictionary<int, int> Parameters = new Dictionary<int, int>();
        public Dictionary<(int Address, int Number), int> ChannelParameters = new Dictionary<(int, int), int>();
        public Dictionary<int, StandInChannel> Channels = new Dictionary<int, StandInChannel>();
        public string ChipId = "3300280A5135323138353733";
        public bool RefuseOtp;
        public List<byte> Refuses = new List<byte>(); // requests, by their command byte, answered with a one-byte NAK
        public DateTime Clock = new DateTime(2026, 3, 15, 10, 20, 0);
        public List<StandInEvent> Events = new List<StandInEvent>();
        public int? EventCount; // the count the log's records give, when not the number of its events
        public Dictionary<int, StandInUnit> Units = new Dictionary<int, StandInUnit>();

        public byte HardwareVersion = 16;
        public byte McType = 1;
        public ushort McId = 0x2A01;
        public bool InLoader;
        public SortedDictionary<int, byte[]> LoaderBlocks = new SortedDictionary<int, byte[]>();
        public byte[] StartedFirmware;
        public int RefusedBlock = -1;   // the loader answers the write of this block with status 0
        public bool StartsSilently;     // the loader starts the firmware without answering

        public bool InHcp;
        public Dictionary<int, ParameterInfo> HcpParameters = new Dictionary<int, ParameterInfo>();
        public List<StandInHcpEvent> HcpEvents = new List<StandInHcpEvent>();

        public List<(int Param, int Value)> Broadcasts = new List<(int, int)>();
        public List<(int Address, int Number, int Value)> Writes = new List<(int, int, int)>();
        public int Restarts;
        public List<Exception> Errors = new List<Exception>();

        public StandInController()
        {
            thread = new Thread(Run) { IsBackground = true };
            thread.Start();
        }

        // Rewritten channel addresses take effect when the controller restarts; until then it answers on the old ones.
        private int[] answering;

        public bool Has(int address) => address > 0 && (answering ?? AddressA.Concat(AddressB).ToArray()).Contains(address);

        private void Rewriting() => answering = answering ?? AddressA.Concat(AddressB).ToArray();

        private void Restart()
        {
            Restarts++;
            answering = null;
        }

        public StandInChannel Channel(int address)
        {
            lock (this)
            {
                if (!Channels.TryGetValue(address, out var ch))
                    Channels[address] = ch = new StandInChannel();
                return ch;
            }
        }

        /// <summary>The filling of a channel in ISSUE runs to its dose; with overflow it ends as an overflow.</summary>
        public void Complete(int address, bool overflow = false)
        {
            lock (this)
            {
                var ch = Channel(address);
                ch.Volume = ch.TargetVolume > 0 ? ch.TargetVolume : ch.TargetMoney * 100 / ch.Price;
                Finish(ch, overflow ? LorrerenStatus.ISSUE_COMPLITE_OVF : LorrerenStatus.ISSUE_COMPLITE_NORM);
            }
        }

        /// <summary>Puts raw bytes on the line, as another device on the bus would.</summary>
        public void Inject(byte[] bytes) => line.Write(bytes);

        public void Dispose()
        {
            stop = true;
            thread.Join();
            line.Dispose();
            if (Errors.Count > 0)
                throw new AggregateException("The stand-in could not handle a request", Errors);
        }

        #region line

        private void Run()
        {
            while (!stop)
            {
                int b = line.ReadByte(50);
                try
                {
                    if (b == 0x7F)
                        Lorreren();
                    else if (b == 0x56)
                        Eco();
                    else if (b == 0x10)
                        Sanki();
                }
                catch (TimeoutException)
                {
                }
                catch (Exception e)
                {
                    Errors.Add(e);
                }
                line.Unsettle();
            }
        }

        private int Next()
        {
            int b = line.ReadByte(500);
            if (b < 0)
                throw new TimeoutException();
            return b;
        }

        private static int Num(byte[] data, int offset, int length)
        {
            int v = 0;
            for (int i = 0; i < length; i++)
                v = v * 10 + (data[offset + i] - '0');
            return v;
        }

        private static int Hex(byte[] data, int offset, int length) =>
            Convert.ToInt32(Encoding.ASCII.GetString(data, offset, length), 16);

        private static byte[] Digits(long value, int length) =>
            Encoding.ASCII.GetBytes(value.ToString().PadLeft(length, '0').Substring(0, length));

        private static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);

        /// <summary>A Lorreren frame as it goes on the line: 7F, type, each byte with its complement, 03 03, check.</summary>
        public static byte[] Frame(params byte[] data)
        {
            var frame = new List<byte> { 0x7F, 0x02 };
            byte ck = 0;
            foreach (var b in data)
            {
                frame.Add(b);
                frame.Add((byte)~b);
                ck ^= b;
            }
            frame.AddRange(new byte[] { 0x03, 0x03, (byte)((ck ^ 0x03) | 0x40) });
            return frame.ToArray();
        }

        private void Answer(params byte[][] parts) => line.Write(Frame(parts.SelectMany(a => a).ToArray()));

        private void Ack() => line.Write(new byte[] { 0x7F, 0x06 });
        private void Nak() => line.Write(new byte[] { 0x7F, 0x15 });
        private void Can() => line.Write(new byte[] { 0x7F, 0x18 });

        #endregion

        #region Lorreren

        private void Lorreren()
        {
            int type = Next();
            var data = new List<byte>();
            while (true)
            {
                int x = Next();
                int y = Next();
                if (x == 0x03 && y == 0x03)
                    break;
                data.Add((byte)x);
            }
            int ck = Next();
            byte c = 0;
            data.ForEach(a => c ^= a);
            if (ck != ((c ^ 0x03) | 0x40) || data.Count == 0)
                return;

            byte head = data[0];
            byte[] body = data.Skip(1).ToArray();
            lock (this)
            {
                if (head == 'W')
                    Common(body);
                else if (head == ']')
                    ById(body);
                else
                {
                    int address = (type == 2 ? 0 : type - 6) * 15 + (head & 0x1F);
                    if (Has(address) && body.Length > 0)
                        Request(address, body);
                }
            }
        }

        private void Common(byte[] body)
        {
            if (body.Length == 2 && body[0] == '1' && body[1] == '?')
                Answer(Digits(DeviceId, 4));
            else if (body.Length == 2)
                Broadcasts.Add((body[0], body[1]));
        }

        private void ById(byte[] body)
        {
            if (body.Length < 8 || Num(body, 0, 4) != DeviceId)
                return;
            int idx = body[4] - '0';
            if (idx < 0 || idx > 11)
                return;
            int[] side = idx < 6 ? AddressA : AddressB;
            if (body.Length == 8)
            {
                int adr = side[idx % 6];
                Answer(Digits(adr == 0 ? 127 : adr, 3), new[] { (byte)('0' + Modes[idx % 6]) });
            }
            else
            {
                int adr = Num(body, 5, 3);
                Rewriting();
                side[idx % 6] = adr == 127 ? 0 : adr;
                Modes[idx % 6] = body[8] - '0';
                Ack();
            }
        }

        private int? ReadValue(int address, int number)
        {
            if (number >= 20 && number < 26)
                return AddressA[number - 20];
            if (number >= 26 && number < 32)
                return AddressB[number - 26];
            if (number == 98)
                return (Clock.Year - 2000) * 10000 + Clock.Month * 100 + Clock.Day;
            if (number == 99)
                return Clock.Hour * 100 + Clock.Minute;
            if (ChannelParameters.TryGetValue((address, number), out int cv))
                return cv;
            if (Parameters.TryGetValue(number, out int v))
                return v;
            return null;
        }

        private int Pin() => ChipId.Aggregate(0, (pin, ch) => (pin * 31 + ch) % 1000000);

        private void Request(int address, byte[] body)
        {
            var ch = Channel(address);
            if (Refuses.Contains(body[0]))
            {
                Nak();
                return;
            }
            switch (body[0])
            {
                case 0x31:
                    if (ch.Status == LorrerenStatus.ISSUE_COMPLITE_NORM || ch.Status == LorrerenStatus.ISSUE_COMPLITE_OVF)
                        Answer(new[] { (byte)'4', (byte)(ch.Status == LorrerenStatus.ISSUE_COMPLITE_OVF ? '1' : '0') });
                    else
                        Answer(new[] { (byte)ch.Status });
                    break;
                case 0x35:
                    Answer(Digits(ch.Volume, ReadValue(address, 35) ?? 5), Digits(ch.Amount, ReadValue(address, 34) ?? 7), Digits(ch.Price, ReadValue(address, 36) ?? 4));
                    break;
                case 0x36:
                    Answer(Digits(ch.Total, 10), Digits(ch.TotalMoney, 10));
                    break;
                case 0x37:
                    Answer(Ascii(ch.Type));
                    break;
                case 0x4A:
                    ch.Total = Num(body, 1, 8);
                    Ack();
                    break;
                case 0x5A:
                    ReadParameter(address, body);
                    break;
                case 0x5B:
                    WriteParameter(address, body);
                    break;
                case 0x5E:
                    Event(Num(body, 1, 3));
                    break;
                case (byte)'X':
                    Answer(Digits(ch.Dose, 6));
                    break;
                case (byte)'Q':
                case (byte)'S':
                case (byte)'T':
                    Setup(ch, body);
                    break;
                case (byte)'O':
                    if (body.Length == 9 && body[1] == 'Q' && body[2] == 'Q' && Encoding.ASCII.GetString(body, 3, 6) == Password)
                    {
                        InLoader = true;
                        Ack();
                    }
                    else
                        Can();
                    break;
                default:
                    Command(ch, (LorrerenCommands)body[0]);
                    break;
            }
        }

        private void ReadParameter(int address, byte[] body)
        {
            int number = Num(body, 1, 3);
            StandInUnit unit = null;
            if (number >= 800 && number <= 803 && body.Length > 4)
                Units.TryGetValue(body[4] - '0', out unit);
            switch (number)
            {
                case 800:
                    if (unit == null)
                        Nak();
                    else
                        Answer(Ascii(unit.SwVersion.ToString("X4") + unit.HwVersion.ToString("X4") + unit.Counter.ToString("X4") +
                            string.Concat(unit.Uid.Select(a => a.ToString("X2")))));
                    return;
                case 801:
                    if (unit == null || !unit.UpdateMode)
                    {
                        Nak();
                        return;
                    }
                    int length = Hex(body, 5, 2);
                    var block = Enumerable.Range(0, length).Select(i => (byte)Hex(body, 7 + i * 2, 2)).ToArray();
                    if (unit.Received.Length < unit.WriteAddress + length)
                        unit.Received = unit.Received.Concat(new byte[unit.WriteAddress + length - unit.Received.Length]).ToArray();
                    Array.Copy(block, 0, unit.Received, unit.WriteAddress, length);
                    Ack();
                    return;
                case 802:
                    if (unit == null || !unit.UpdateMode)
                    {
                        Nak();
                        return;
                    }
                    unit.WriteAddress = Hex(body, 5, 8);
                    Ack();
                    return;
                case 803:
                    if (unit == null || !unit.UpdateMode)
                    {
                        Nak();
                        return;
                    }
                    unit.Firmware = unit.Received;
                    unit.Counter++;
                    unit.UpdateMode = false;
                    Ack();
                    return;
                case 998:
                    Answer(Ascii(ChipId));
                    return;
            }
            int? value = ReadValue(address, number);
            if (value == null)
                Nak();
            else
                Answer(Digits(value.Value, 10));
        }

        private void WriteParameter(int address, byte[] body)
        {
            string password = Encoding.ASCII.GetString(body, 1, 6);
            int number = Num(body, 7, 3);
            if (number == 804)
            {
                if (password != Password)
                    Can();
                else if (Units.TryGetValue(body[10] - '0', out var unit) && !unit.RefuseUpdate)
                {
                    unit.UpdateMode = true;
                    unit.Received = new byte[0];
                    Ack();
                }
                else
                    Nak();
                return;
            }
            int value = Num(body, 10, 10);
            if (number == 997 && password == "DEVICE" && value == 1)
            {
                InHcp = true;
                Ack();
                return;
            }
            if (number == 275 && password == "000000")
            {
                if (RefuseOtp)
                    Can();
                else
                {
                    Parameters[275] = Pin();
                    Ack();
                }
                return;
            }
            if (password != Password)
            {
                Can();
                return;
            }
            Writes.Add((address, number, value));
            if (number >= 20 && number < 32)
                Rewriting();
            if (number == 999)
                Restart();
            else if (number == 98)
                Clock = new DateTime(2000 + value / 10000, value / 100 % 100, value % 100, Clock.Hour, Clock.Minute, 0);
            else if (number == 99)
                Clock = Clock.Date.AddHours(value / 100).AddMinutes(value % 100);
            else if (number >= 20 && number < 26)
                AddressA[number - 20] = value;
            else if (number >= 26 && number < 32)
                AddressB[number - 26] = value;
            else if (ChannelParameters.ContainsKey((address, number)))
                ChannelParameters[(address, number)] = value;
            else
                Parameters[number] = value;
            Ack();
        }

        private void Event(int index)
        {
            if (Events.Count == 0)
            {
                Can();
                return;
            }
            if (index >= Events.Count)
            {
                Nak();
                return;
            }
            var e = Events[index];
            var parts = new List<byte[]>
            {
                Digits(EventCount ?? Events.Count, 4),
                Ascii(e.Date.ToString("yyMMddHHmmss")),
                Digits((int)e.Type, 1)
            };
            switch (e.Type)
            {
                case LorrerenEventTypes.ET_CHANGED_PARAMETER_VALUE:
                    parts.AddRange(new[] { Digits(e.ParameterNumber, 3), Digits(e.Previous, 10), Digits(e.Altered, 10) });
                    break;
                case LorrerenEventTypes.ET_CHANGED_ADJUSTMENT_RATIO:
                    parts.AddRange(new[] { Digits(e.Channel, 2), Digits(e.Previous, 10), Digits(e.Altered, 10) });
                    break;
                case LorrerenEventTypes.ET_CHANGED_DATETIME:
                    parts.AddRange(new[] { Ascii(e.PreviousDate.ToString("yyMMddHHmmss")), Ascii(e.AlteredDate.ToString("yyMMddHHmmss")) });
                    break;
                case LorrerenEventTypes.ET_OCCURRED_ERROR:
                case LorrerenEventTypes.ET_OCCURRED_FATAL_ERROR:
                case LorrerenEventTypes.ET_RESETTED_ERROR:
                    parts.AddRange(new[] { Digits(e.Channel, 2), Digits(e.ErrorCode, 3) });
                    break;
                case LorrerenEventTypes.ET_UNEXPECTED_ISSUE_START:
                    parts.Add(Digits(e.Channel, 2));
                    break;
                default:
                    parts.AddRange(new[] { Digits(e.Channel, 2), Digits(e.Volume, 6) });
                    break;
            }
            Answer(parts.ToArray());
        }

        private static bool Idle(StandInChannel ch) =>
            ch.Status == LorrerenStatus.NOZZLE_DOWN || ch.Status == LorrerenStatus.NOZZLE_UP || ch.Status == LorrerenStatus.ALTERNATIVE;

        private void Setup(StandInChannel ch, byte[] body)
        {
            if (!Idle(ch))
            {
                Nak();
                return;
            }
            int value = Num(body, 1, body.Length - 1);
            if (body[0] == 'Q')
                ch.Price = value;
            else if (body[0] == 'S')
            {
                ch.TargetMoney = value;
                ch.TargetVolume = 0;
            }
            else
            {
                ch.TargetVolume = value;
                ch.TargetMoney = 0;
            }
            Ack();
        }

        private void Finish(StandInChannel ch, LorrerenStatus status)
        {
            ch.Amount = (int)((long)ch.Volume * ch.Price / 100);
            ch.Total += ch.Volume;
            ch.TotalMoney += ch.Amount;
            ch.Dose = ch.Volume;
            ch.Status = status;
        }

        private void Command(StandInChannel ch, LorrerenCommands cmd)
        {
            bool done = true;
            switch (cmd)
            {
                case LorrerenCommands.SANCTION when Idle(ch):
                    if (ch.Status == LorrerenStatus.ALTERNATIVE)
                    {
                        ch.TargetVolume = ch.Dose;
                        ch.TargetMoney = 0;
                    }
                    done = ch.TargetVolume > 0 || ch.TargetMoney > 0;
                    if (done)
                    {
                        ch.Volume = ch.Amount = 0;
                        ch.Status = LorrerenStatus.SANCTION;
                    }
                    break;
                case LorrerenCommands.START when ch.Status == LorrerenStatus.SANCTION:
                    ch.Status = LorrerenStatus.ISSUE;
                    break;
                case LorrerenCommands.RESET when ch.Status == LorrerenStatus.SANCTION:
                    ch.Status = LorrerenStatus.NOZZLE_DOWN;
                    break;
                case LorrerenCommands.RESET when ch.Status == LorrerenStatus.ISSUE:
                    Finish(ch, LorrerenStatus.ISSUE_COMPLITE_NORM);
                    break;
                case LorrerenCommands.CONFIRM when ch.Status == LorrerenStatus.ISSUE_COMPLITE_NORM || ch.Status == LorrerenStatus.ISSUE_COMPLITE_OVF:
                    ch.Status = LorrerenStatus.NOZZLE_DOWN;
                    break;
                case LorrerenCommands.LEAVING when ch.Status == LorrerenStatus.NOZZLE_DOWN || ch.Status == LorrerenStatus.NOZZLE_UP:
                    break;
                default:
                    done = false;
                    break;
            }
            if (done)
                Ack();
            else
                Nak();
        }

        #endregion

        #region Eco frame: loader and configuration protocol (HCP)

        private static int Crc16(byte[] data, int offset, int length)
        {
            int crc = 0;
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= data[i] << 8;
                for (int j = 0; j < 8; j++)
                    crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
            }
            return crc;
        }

        private void Eco()
        {
            var head = new byte[5];
            head[0] = 0x56;
            for (int i = 1; i < 5; i++)
                head[i] = (byte)Next();
            int length = head[3] | (head[4] << 8);
            var frame = head.Concat(Enumerable.Range(0, length + 2).Select(_ => (byte)Next())).ToArray();
            int crc = frame[5 + length] | (frame[6 + length] << 8);
            if (crc != Crc16(frame, 1, length + 4) || length == 0)
                return;
            byte[] payload = frame.Skip(5).Take(length).ToArray();
            lock (this)
            {
                if (InLoader)
                    Loader(payload);
                else if (InHcp)
                    Hcp(payload);
            }
        }

        private void EcoAnswer(params byte[][] parts)
        {
            var payload = parts.SelectMany(a => a).ToArray();
            var frame = new byte[] { 0x56, 0x01, 0x00, (byte)(payload.Length & 0xFF), (byte)(payload.Length >> 8) }.Concat(payload).ToList();
            int crc = Crc16(frame.ToArray(), 1, payload.Length + 4);
            frame.Add((byte)(crc & 0xFF));
            frame.Add((byte)(crc >> 8));
            line.Write(frame.ToArray());
        }

        private void Loader(byte[] payload)
        {
            switch (payload[0])
            {
                case 0x04:
                    EcoAnswer(new byte[] { 0x03, HardwareVersion, McType, (byte)(McId & 0xFF), (byte)(McId >> 8) });
                    break;
                case 0x01:
                    if ((payload[1] | (payload[2] << 8)) == RefusedBlock)
                    {
                        EcoAnswer(new byte[] { 0x00 });
                        break;
                    }
                    LoaderBlocks[payload[1] | (payload[2] << 8)] = payload.Skip(3).ToArray();
                    EcoAnswer(new byte[] { 0x01 });
                    break;
                case 0x02:
                    bool same = LoaderBlocks.TryGetValue(payload[1] | (payload[2] << 8), out var block) && block.SequenceEqual(payload.Skip(3));
                    EcoAnswer(new byte[] { (byte)(same ? 0x01 : 0x00) });
                    break;
                case 0x03:
                    StartedFirmware = LoaderBlocks.Values.SelectMany(a => a).ToArray();
                    InLoader = false;
                    if (!StartsSilently)
                        EcoAnswer(new byte[] { 0x01 });
                    break;
            }
        }

        private void HcpError(uint code) =>
            EcoAnswer(new[] { (byte)ConfigResponses.HCP_ERROR }, BitConverter.GetBytes(code), BitConverter.GetBytes(0u));

        private void Hcp(byte[] payload)
        {
            var data = payload.Skip(1).ToArray();
            switch ((ConfigCommands)payload[0])
            {
                case ConfigCommands.HCP_GET_DATETIME:
                    EcoAnswer(new[] { (byte)ConfigResponses.HCP_RSP_DATETIME }, BitConverter.GetBytes((int)(Clock - new DateTime(2024, 1, 1)).TotalSeconds));
                    break;
                case ConfigCommands.HCP_SET_DATETIME:
                    if (Encoding.ASCII.GetString(data, 0, 6) != Password)
                        HcpError(4);
                    else
                    {
                        Clock = new DateTime(2024, 1, 1).AddSeconds(BitConverter.ToInt32(data, 6));
                        EcoAnswer(new[] { (byte)ConfigResponses.HCP_OK });
                    }
                    break;
                case ConfigCommands.HCP_CMD_GET_PARAMETERS:
                    EcoAnswer(new[] { (byte)ConfigResponses.HCP_RSP_PARAMETERS }, ParametersSerializer.Serialize(HcpParameters.Values.OrderBy(p => p.Number).ToList()));
                    break;
                case ConfigCommands.HCP_CMD_WRITE_PARAMETERS:
                    if (Encoding.ASCII.GetString(data, 0, 6) != Password)
                        HcpError(4);
                    else
                    {
                        foreach (var p in ParametersSerializer.Deserialize(data.Skip(6).ToArray()))
                            HcpParameters[p.Number] = p;
                        EcoAnswer(new[] { (byte)ConfigResponses.HCP_OK });
                    }
                    break;
                case ConfigCommands.HCP_RESTART_CONTROLLER:
                    Restart();
                    EcoAnswer(new[] { (byte)ConfigResponses.HCP_OK });
                    break;
                case ConfigCommands.HCP_GET_EVENT_LOG_QUANTITY:
                    EcoAnswer(new[] { (byte)ConfigResponses.HCP_RSP_LOG_ITEM_QUANTITY }, BitConverter.GetBytes(HcpEvents.Count));
                    break;
                case ConfigCommands.HCP_GET_EVENT_LOG_ITEM:
                    int index = BitConverter.ToInt32(data, 0);
                    if (index < 0 || index >= HcpEvents.Count)
                        HcpError(5);
                    else
                        EcoAnswer(new[] { (byte)ConfigResponses.HCP_RSP_LOG_ITEM }, HcpEventBytes(HcpEvents[index]));
                    break;
                default:
                    HcpError(1);
                    break;
            }
        }

        private static byte[] HcpEventBytes(StandInHcpEvent e)
        {
            var bytes = new List<byte> { (byte)e.Type };
            bytes.AddRange(BitConverter.GetBytes((int)(e.Time - new DateTime(2024, 1, 1)).TotalSeconds));
            bytes.Add((byte)(e.Side * 6 + e.Channel));
            switch (e.Type)
            {
                case EventTypes.EVT_CHANGE_PARAMETERS_SUCCCESS:
                case EventTypes.EVT_CHANGE_PARAMETERS_FAIL:
                    bytes.AddRange(BitConverter.GetBytes(e.ParameterNumber));
                    bytes.Add((byte)DeviceParameterType.IntValue);
                    bytes.AddRange(BitConverter.GetBytes(e.OldValue));
                    bytes.AddRange(BitConverter.GetBytes(0f));
                    bytes.AddRange(BitConverter.GetBytes(e.NewValue));
                    bytes.AddRange(BitConverter.GetBytes(0f));
                    break;
                case EventTypes.EVT_ERROR_OCCURED:
                case EventTypes.EVT_FATAL_ERROR_OCCURED:
                case EventTypes.EVT_ERROR_RELEASE:
                    bytes.AddRange(BitConverter.GetBytes(e.ErrorCode));
                    bytes.AddRange(BitConverter.GetBytes(0));
                    bytes.Add((byte)e.Side);
                    bytes.Add((byte)e.Channel);
                    break;
            }
            return bytes.ToArray();
        }

        #endregion

        #region Sanki

        private static int SankiCrc(byte[] data, int offset, int length)
        {
            int crc = 0;
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            if (crc == 0x210 || crc == 0x310)
                crc = ~crc;
            return crc;
        }

        private void Sanki()
        {
            var frame = new byte[8];
            frame[0] = 0x10;
            for (int i = 1; i < 8; i++)
                frame[i] = (byte)Next();
            int crc = SankiCrc(frame, 2, 2);
            if (frame[1] != 0x02 || frame[4] != (byte)(crc & 0xFF) || frame[5] != (byte)((crc >> 8) & 0xFF) || frame[6] != 0x10 || frame[7] != 0x03)
                return;
            lock (this)
            {
                if (!Has(frame[2] - '0') || frame[3] != 0xFE)
                    return;
                InLoader = true;
                var answer = new byte[] { 0x10, 0x02, frame[2], 0x06, 0, 0, 0x10, 0x03 };
                crc = SankiCrc(answer, 2, 2);
                answer[4] = (byte)(crc & 0xFF);
                answer[5] = (byte)((crc >> 8) & 0xFF);
                line.Write(answer);
            }
        }

        #endregion
    }
}
