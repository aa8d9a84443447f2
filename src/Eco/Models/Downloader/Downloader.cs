/*
 * Transfers a firmware image to a controller over a serial port. DownloaderChecker makes single
 * probes, while each Downloader starts a background thread as soon as it is built. That thread
 * first runs a Lorreren or Sanki exchange, chosen by ProtType. It then sends 0x56-framed requests
 * through EcoHelper in a fixed order: an info request, 512-byte block writes, the same blocks
 * again for verification, and a closing command. Progress, State, Error and device info live in
 * fields that callers poll through the Get methods. LorrerenHelperDwld and SankiHelper each open
 * and close the port around their own exchange, while EcoHelper leaves it open for the frames that
 * follow.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Eco.Models.Pump;

namespace Eco.Models.Downloader
{
    /// <summary>
    /// Pairs a text description with a PROT_TYPE value.
    /// </summary>
    public class PumpProtocol
    {
        public string Descr { get; set; }
        public PROT_TYPE ProtocolType { get; set; }
    }
    /// <summary>
    /// Short probes that open the named port, send one 0x56 frame to address 1 and close the port
    /// again; nothing is kept between calls.
    /// </summary>
    class DownloaderChecker
    {
        /// <summary>
        /// Returns true when the device answers command 0x04 with a frame whose CRC checks out; a
        /// timeout, a port error or a bad CRC each make EcoHelper return a message, and so false.
        /// </summary>
        public bool LinkTest(string Com)
        {
            byte[] bufOut = new byte[1024];
            byte[] bufInt = new byte[1000];
            SerialPort DownloaderPort;
            int cnt1;

            // Only the name is set here; EcoHelper.SendReceive applies 19200 baud, 8 data bits, no
            // parity and one stop bit when it finds the port closed.
            DownloaderPort = new SerialPort { PortName = Com };


            cnt1 = 0;

            // Frame: start byte 86 (0x56), address 1 as two little-endian bytes, payload length 1
            // as two little-endian bytes, then the single payload byte; the CRC goes into bytes 6
            // and 7.
            bufOut[cnt1++] = 86;
            bufOut[cnt1++] = 1;
            bufOut[cnt1++] = 0;
            bufOut[cnt1++] = 1;
            bufOut[cnt1++] = 0;
            bufOut[cnt1++] = 4;     //command

            // The CRC covers bytes 1 to 5, everything after the start byte, which matches the ol +
            // 4 bytes EcoHelper checks on receive when ol = 1.
            int crc = CRC16.Updcrc(bufOut, 1, 5);
            bufOut[6] = (byte)(crc & 0xff);
            bufOut[7] = (byte)((crc >> 8) & 0xff);

            string st;

            st = EcoHelper.SendReceive(DownloaderPort, bufOut, 8, bufInt, 19200);

            // On success EcoHelper leaves the port open, so it is closed here; the empty catch
            // keeps a failed close from escaping.
            try
            {
                DownloaderPort.Close();
            }
            catch { }


            if (string.IsNullOrEmpty(st))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Sends first_block as block 0 with command 0x01, the same frame Downloader uses for block
        /// writes. Status 0x01 gives APLLYED, any other status gives NOT_APPLAYED, and any exchange
        /// error gives NO_LINK. first_block must hold at least 512 bytes, or the copy loop throws
        /// IndexOutOfRangeException.
        /// </summary>
        public DownloaderCheckerResult CheckForFirmware(string Com, byte[] first_block)
        {
            byte[] bufOut = new byte[1024];
            byte[] bufInt = new byte[1000];
            SerialPort DownloaderPort;
            int cnt1;

            DownloaderPort = new SerialPort { PortName = Com };

            cnt1 = 0;
            bufOut[cnt1++] = 86;
            bufOut[cnt1++] = 1;
            bufOut[cnt1++] = 0;
            // Length bytes 3 and 0x02 form 0x0203 = 515: command 0x01, a two-byte block number and
            // 512 data bytes. The whole frame is 1 + 2 + 2 + 515 + 2 = 522 bytes.
            bufOut[cnt1++] = 3;
            bufOut[cnt1++] = 2;
            bufOut[cnt1++] = 1;
            bufOut[cnt1++] = 0;
            bufOut[cnt1++] = 0;
            for (int i = 0; i < 512; i++)
            {
                bufOut[cnt1++] = first_block[i];
            }

            // 519 is the 4 address and length bytes plus the 515-byte payload.
            int crc = CRC16.Updcrc(bufOut, 1, 519);
            bufOut[cnt1++] = (byte)(crc & 0xff);
            bufOut[cnt1++] = (byte)((crc >> 8) & 0xff);

            bufInt[5] = 0;

            string st = EcoHelper.SendReceive(DownloaderPort, bufOut, cnt1, bufInt, 19200);

            try
            {
                DownloaderPort.Close();
            }
            catch { }

            if (string.IsNullOrEmpty(st))
            {
                // Byte 5 is the first payload byte of the reply.
                if (bufInt[5] == 0x01)
                    return DownloaderCheckerResult.APLLYED;
                else
                    return DownloaderCheckerResult.NOT_APPLAYED;
            }
            else
            {
                return DownloaderCheckerResult.NO_LINK;
            }

        }
    }
    /// <summary>
    /// Performs one firmware transfer per instance. Each constructor copies the image into fBuffer
    /// and starts ProcessDownload on a background thread, so afterwards the caller only polls the
    /// Get methods. State, Error, ProcessState and the info fields are written by that thread and
    /// read by callers.
    /// </summary>
    class Downloader
    {
        /// <summary>
        /// The image may be at most 1048575 bytes; anything larger throws in the constructor.
        /// </summary>
        readonly byte[] fBuffer = new byte[1024 * 1024 - 1];
        /// <summary>
        /// Receives the 64 blocks of 512 bytes (32768 bytes) that ReadMpart reads back.
        /// </summary>
        readonly byte[] fBuffer2 = new byte[64 * 1024 - 1];
        readonly string Com;
        readonly string Path;

        /// <summary>
        /// Guards State and Error, read by GetStatus and GetError, against writes from the download
        /// thread.
        /// </summary>
        readonly object Locker;
        readonly Thread T;
        string Error;
        byte HVers = 0;
        byte MCType = 0;
        ushort MCID = 0;
        bool fInfo = false;
        readonly int fSize;
        /// <summary>
        /// Device address for the Lorreren or Sanki exchange; ProcessDownload and ReadMpart
        /// overwrite it with 1 before sending the 0x56 frames.
        /// </summary>
        int Adr;
        DOWNLOADER_STATE State = DOWNLOADER_STATE.IDLE;
        readonly PROT_TYPE ProtType;
        readonly byte[] password;
        int Baud;
        /// <summary>
        /// Percentage of blocks done in the current pass, from 0 to 100; it starts again at the
        /// verify pass.
        /// </summary>
        int ProcessState = 0;
        /// <summary>
        /// Loads the image from the file at _Path in a single read and sets fSize to the file
        /// length.
        /// </summary>
        public Downloader(string _Com, int _Adr, string _Path, int baud, PROT_TYPE _ProtType, byte[] pass)
        {
            Com = _Com;
            Path = _Path;
            Adr = _Adr;
            ProtType = _ProtType;

            Locker = new object();

            password = pass;
            Baud = baud;
            FileStream fs = new FileStream(Path, FileMode.Open);

            fs.Read(fBuffer, 0, (int)fs.Length);
            fSize = (int)fs.Length;
            fs.Close();
            // IsBackground lets the process exit while a transfer is still running.
            T = new Thread(ProcessDownload) { IsBackground = true };
            T.Start();
        }

        /// <summary>
        /// Takes the image from memory; the bytes are copied into fBuffer, so later changes to _fw
        /// do not reach the transfer.
        /// </summary>
        public Downloader(string _Com, int _Adr, byte[] _fw, int baud, PROT_TYPE _ProtType, byte[] pass)
        {
            Com = _Com;
            Adr = _Adr;
            ProtType = _ProtType;

            Locker = new object();

            password = pass;
            Baud = baud;
            Array.Copy(_fw, 0, fBuffer, 0, _fw.Length);
            fSize = _fw.Length;



            T = new Thread(ProcessDownload) { IsBackground = true };
            T.Start();
        }

        /// <summary>
        /// IDLE until the thread starts writing, then WRITE, VERIFY and finally SUCCESS or ERROR.
        /// </summary>
        public DOWNLOADER_STATE GetStatus()
        {
            lock (Locker)
            {
                return State;
            }
        }

        public string GetError()
        {
            lock (Locker)
            {
                return Error;
            }
        }

        public int GetProcess()
        {
            return ProcessState;
        }

        /// <summary>
        /// Returns true only after an info reply with status 0x03 has been parsed; until then the
        /// out values are 0.
        /// </summary>
        public bool GetInfo(out int id, out int hver, out int type)
        {
            id = MCID;
            hver = HVers;
            type = MCType;
            return fInfo;
        }

        /// <summary>
        /// Runs the whole transfer on the background thread, in this order: the protocol exchange,
        /// a pause, an info request that must answer 0x03, all write blocks, then all verify blocks
        /// (only if every write succeeded), then closing command 0x03. Each failure sets Error,
        /// sets State to ERROR, closes the port and ends the method.
        /// </summary>
        void ProcessDownload()
        {
            SerialPort DownloaderPort = new SerialPort { PortName = Com };
            byte[] bufOut = new byte[100];
            byte[] bufIn = new byte[100];
            byte[] EcoBufOut = new byte[1000];
            byte[] EcoBufIn = new byte[1000];

            // Only whole 512-byte blocks are counted: a 1300-byte image gives 2 blocks. An empty
            // image gives 0, so both passes are skipped and only the info and closing frames are
            // sent.
            int PartCount = fSize / 512;
            int Part = 0;

            // Lorreren exchange: sends 'OQQ' followed by six password bytes to Adr, using 7 data
            // bits, even parity and two stop bits.
            if (ProtType == PROT_TYPE.PROT_LORREREN)
            {
                byte[] request = new byte[9];
                request[0] = (byte)'O';
                request[1] = (byte)'Q';
                request[2] = (byte)'Q';
                // password must hold at least 6 bytes; only the first 6 are sent.
                Array.Copy(password, 0, request, 3, 6);

                // The 9-byte request becomes a 25-byte packet: 4 header bytes, 9 data bytes each
                // followed by its complement, two 0x03 bytes and the checksum.
                int requestLength = LorrerenHelperDwld.MakeLorrerenPacket(bufOut, Adr, request, 9);
                string passwordError = null;
                string err = LorrerenHelperDwld.SendReceive(DownloaderPort, Baud, bufOut, requestLength, bufIn, out int _, out bool ack);

                // A port or checksum error does not stop the sequence here; only a clean reply
                // without ack does, and in other cases the 0x56 info request below decides.
                if (string.IsNullOrEmpty(err))
                {
                    if (!ack)
                    {
                        // Reply byte 0x18 selects the wrong-password message; any other non-ack
                        // reply selects the message saying the controller is not in calibration
                        // mode.
                        if (bufIn[0] == 0x18)
                            passwordError = "Неверный пароль для этого контроллера";
                        else
                            passwordError = "Контроллер не переведен в режим тарировки";
                    }
                }


                if (passwordError != null)
                {
                    DownloaderPort.Close();
                    DownloaderPort.Dispose();
                    Error = passwordError;
                    State = DOWNLOADER_STATE.ERROR;
                    return;
                }
            }
            else if (ProtType == PROT_TYPE.SANKI_PROT)
            {
                // Sanki frame: 16, 2, one address character, byte 254, two CRC bytes, then 16, 3.
                bufOut[0] = 16;
                bufOut[1] = 2;
                // Adr becomes an ASCII digit, so 3 gives '3' (0x33); addresses above 9 give
                // non-digit characters.
                bufOut[2] = (byte)(Adr + '0');
                bufOut[3] = 254;

                // The CRC covers only the address character and byte 254.
                int p = SankiHelper.SankiCalcCrc(bufOut, 2, 2);
                // A CRC of 0x210 would put bytes 0x10, 0x02 into the frame, and 0x310 bytes 0x10,
                // 0x03, the same pairs that open and close a frame. Inverting changes them: 0x210
                // is sent as bytes 0xEF, 0xFD.
                if (p == 0x210)
                    p = ~p;
                if (p == 0x310)
                    p = ~p;

                bufOut[4] = (byte)(p & 0xFF);
                bufOut[5] = (byte)(p >> 8 & 0xFF);
                bufOut[6] = 16;
                bufOut[7] = 3;
                // The sequence continues whatever this returns; a missing reply shows up as a
                // failed info request below.
                SankiHelper.SankiSendReceive(DownloaderPort, bufOut, 8);

            }

            // Both helpers above leave the port closed, so the next EcoHelper call reopens it at
            // 19200 baud with 8 data bits, whatever Baud holds.
            Thread.Sleep(4000);

            // From here on every 0x56 frame goes to address 1, whatever address the constructor
            // received.
            Adr = 1;
            //задание нулевого параметра
            EcoBufOut[0] = 0x56;
            // The same one-byte command 0x04 frame as LinkTest.
            EcoBufOut[1] = (byte)(Adr & 0xFF);
            EcoBufOut[2] = (byte)((Adr >> 8) & 0xFF);
            EcoBufOut[3] = 0x01;
            EcoBufOut[4] = 0x00;
            EcoBufOut[5] = 0x04;

            int i = CRC16.Updcrc(EcoBufOut, 1, 5);
            EcoBufOut[6] = (byte)(i & 0xFF);
            EcoBufOut[7] = (byte)((i >> 8) & 0xFF);
            string st = EcoHelper.SendReceive(DownloaderPort, EcoBufOut, 8, EcoBufIn, 19200);

            if (string.IsNullOrEmpty(st))
            {
                // A reply with status 0x03 carries the hardware version in byte 6, the controller
                // type in byte 7 and the ID in bytes 8 and 9.
                if (EcoBufIn[5] == 0x03)
                {
                    HVers = EcoBufIn[6];
                    MCType = EcoBufIn[7];
                    // Little-endian: bytes 0x34, 0x12 give MCID 0x1234.
                    MCID = (ushort)((EcoBufIn[9] << 8) | EcoBufIn[8]);
                    fInfo = true;
                }
                else
                {
                    DownloaderPort.Close();
                    DownloaderPort.Dispose();
                    Error = "Ошибка запроса номера аппаратной версии";
                    State = DOWNLOADER_STATE.ERROR;
                    return;
                }

            }
            else
            {
                // When no valid reply arrives at all, the error reports a wrong password or a
                // controller in the wrong mode.
                DownloaderPort.Close();
                DownloaderPort.Dispose();
                Error = "Неверный пароль или контроллер не переведен в режим тарировки.";
                State = DOWNLOADER_STATE.ERROR;
                return;

            }

            // Error must be null here: the checks after each pass treat any non-empty Error as a
            // failure.
            Error = null;
            State = DOWNLOADER_STATE.WRITE;

            while (Part < PartCount)
            {
                int cnt1 = 0;
                EcoBufOut[cnt1++] = 0x56;
                EcoBufOut[cnt1++] = (byte)(Adr & 0xFF);
                EcoBufOut[cnt1++] = (byte)((Adr >> 8) & 0xFF);
                // Length 0x0203 = 515 payload bytes: command 0x01, block number and 512 data
                // bytes, the same layout as CheckForFirmware.
                EcoBufOut[cnt1++] = 0x03;    //длина
                EcoBufOut[cnt1++] = 0x02;
                EcoBufOut[cnt1++] = 0x01;
                // Block number, low byte first: block 300 is sent as 0x2C, 0x01.
                EcoBufOut[cnt1++] = (byte)(Part & 0xFF);
                EcoBufOut[cnt1++] = (byte)((Part >> 8) & 0xFF);
                for (int j = 0; j < 512; j++)
                    EcoBufOut[cnt1++] = fBuffer[j + (Part * 512)];

                i = CRC16.Updcrc(EcoBufOut, 1, 519);
                EcoBufOut[cnt1++] = (byte)(i & 0xFF);
                EcoBufOut[cnt1++] = (byte)((i >> 8) & 0xFF);
                // EcoBufIn is reused, so byte 5 is cleared to keep the check below from seeing the
                // status left by the previous block.
                EcoBufIn[5] = 0;

                st = EcoHelper.SendReceive(DownloaderPort, EcoBufOut, cnt1, EcoBufIn, 19200);

                // A block fails on any exchange error or on a status other than 0x01; the port is
                // closed inside the lock together with the state change.
                if (!string.IsNullOrEmpty(st) || (EcoBufIn[5] != 0x01))
                {
                    lock (Locker)
                    {
                        // st is null when the frame arrived intact but with a wrong status, so the
                        // generic block-write message is used then.
                        Error = st ?? "Ошибка записи блока";
                        State = DOWNLOADER_STATE.ERROR;
                        DownloaderPort.Close();
                        DownloaderPort.Dispose();
                    }
                    break;
                }
                Part++;
                // Progress after each block: 3 of 8 blocks gives 300 / 8 = 37.
                ProcessState = (Part * 100) / PartCount;
            }

            // The verify pass runs only when no write failed.
            if (string.IsNullOrEmpty(Error))
            {
                Error = null;

                PartCount = fSize / 512;
                State = DOWNLOADER_STATE.VERIFY;
                Part = 0;
                while (Part < PartCount)
                {
                    int cnt1 = 0;
                    EcoBufOut[cnt1++] = 0x56;
                    EcoBufOut[cnt1++] = (byte)(Adr & 0xFF);
                    EcoBufOut[cnt1++] = (byte)((Adr >> 8) & 0xFF);
                    EcoBufOut[cnt1++] = 0x03;    //длина
                    EcoBufOut[cnt1++] = 0x02;
                    // Command 0x02 resends the data of each block for verification; the reply must
                    // again carry status 0x01.
                    EcoBufOut[cnt1++] = 0x02;
                    EcoBufOut[cnt1++] = (byte)(Part & 0xFF);
                    EcoBufOut[cnt1++] = (byte)((Part >> 8) & 0xFF);
                    for (int j = 0; j < 512; j++)
                        EcoBufOut[cnt1++] = fBuffer[j + (Part * 512)];

                    i = CRC16.Updcrc(EcoBufOut, 1, 519);
                    EcoBufOut[cnt1++] = (byte)(i & 0xFF);
                    EcoBufOut[cnt1++] = (byte)((i >> 8) & 0xFF);
                    EcoBufIn[5] = 0;

                    st = EcoHelper.SendReceive(DownloaderPort, EcoBufOut, cnt1, EcoBufIn, 19200);
                    // Unlike in the write pass, the port stays open here; the check after the loop
                    // closes it.
                    if (!string.IsNullOrEmpty(st) || (EcoBufIn[5] != 0x01))
                    {
                        lock (Locker)
                        {
                            Error = "Ошибка верификации блока";
                            State = DOWNLOADER_STATE.ERROR;
                        }
                        break;
                    }
                    Part++;
                    ProcessState = (Part * 100) / PartCount;
                }
            }
            // Ends after a failed write or verify; after a failed write the port was already
            // closed and is closed again here.
            if (!string.IsNullOrEmpty(Error))
            {
                DownloaderPort.Close();
                DownloaderPort.Dispose();
                return;
            }

            //задание нулевого параметра
            EcoBufOut[0] = 0x56;
            EcoBufOut[1] = (byte)(Adr & 0xFF);
            EcoBufOut[2] = (byte)((Adr >> 8) & 0xFF);
            EcoBufOut[3] = 0x01;
            EcoBufOut[4] = 0x00;
            // Closing command 0x03 uses the same one-byte layout as the info request; success
            // depends only on the reply arriving intact, not on its status byte.
            EcoBufOut[5] = 0x03;

            i = CRC16.Updcrc(EcoBufOut, 1, 5);
            EcoBufOut[6] = (byte)(i & 0xFF);
            EcoBufOut[7] = (byte)((i >> 8) & 0xFF);
            st = EcoHelper.SendReceive(DownloaderPort, EcoBufOut, 8, EcoBufIn, 19200);

            // The port is closed before the final state is published.
            DownloaderPort.Close();
            DownloaderPort.Dispose();
            if (string.IsNullOrEmpty(st))
            {
                lock (Locker)
                {
                    State = DOWNLOADER_STATE.SUCCESS;
                }
            }
            else
            {
                lock (Locker)
                {
                    Error = st;
                    State = DOWNLOADER_STATE.ERROR;
                }
            }

        }

        /// <summary>
        /// Standard reflected CRC-32 (polynomial 0xEDB88320, start 0xFFFFFFFF, final inversion)
        /// over length bytes starting at offset; the 256-entry table is rebuilt on every call.
        /// </summary>
        uint CheckCRc(byte[] array, int offset, int length)
        {
            uint[] crcTable = new uint[256];
            uint crc;
            for (uint i = 0; i < 256; i++)
            {
                crc = i;
                for (uint j = 0; j < 8; j++)
                    crc = ((crc & 1) > 0) ? (uint)((crc >> 1) ^ 0xEDB88320) : crc >> 1;
                crcTable[i] = crc;
            }

            crc = 0xFFFFFFFF;
            int q = 0;

            while (length > 0)
            {
                crc = crcTable[(crc ^ array[offset + q]) & 0xFF] ^ (crc >> 8);
                length--;
                q++;
            }

            crc = crc ^ 0xFFFFFFFF;
            return crc;
        }

        /// <summary>
        /// Runs the same switch-over and info request as ProcessDownload, then reads 64 blocks of
        /// 512 bytes into fBuffer2 and sends closing command 0x03.
        /// </summary>
        void ReadMpart()
        {
            SerialPort DownloaderPort = new SerialPort { PortName = Com };
            byte[] bufOut = new byte[100];
            byte[] bufIn = new byte[100];
            byte[] EcoBufOut = new byte[1000];
            byte[] EcoBufIn = new byte[1000];

            if (ProtType == PROT_TYPE.PROT_LORREREN)
            {
                byte[] request = new byte[9];
                request[0] = (byte)'O';
                request[1] = (byte)'Q';
                request[2] = (byte)'Q';
                Array.Copy(password, 0, request, 3, 6);

                int requestLength = LorrerenHelperDwld.MakeLorrerenPacket(bufOut, Adr, request, 9);
                string passwordError = null;
                string err = LorrerenHelperDwld.SendReceive(DownloaderPort, Baud, bufOut, requestLength, bufIn, out int responseLength, out bool ack);

                if (string.IsNullOrEmpty(err))
                {
                    if (!ack)
                    {
                        if (bufIn[0] == 0x18)
                            passwordError = "Неверный пароль для этого контроллера";
                        else
                            passwordError = "Контроллер не переведен в режим тарировки";
                    }
                }


                if (passwordError != null)
                {
                    DownloaderPort.Close();
                    DownloaderPort.Dispose();
                    Error = passwordError;
                    State = DOWNLOADER_STATE.ERROR;
                    return;
                }
            }
            else if (ProtType == PROT_TYPE.SANKI_PROT)
            {
                bufOut[0] = 16;
                bufOut[1] = 2;
                bufOut[2] = (byte)(Adr + '0');
                bufOut[3] = 254;

                int p = SankiHelper.SankiCalcCrc(bufOut, 2, 2);
                if (p == 0x210)
                    p = ~p;
                if (p == 0x310)
                    p = ~p;

                bufOut[4] = (byte)(p & 0xFF);
                bufOut[5] = (byte)(p >> 8 & 0xFF);
                bufOut[6] = 16;
                bufOut[7] = 3;
                SankiHelper.SankiSendReceive(DownloaderPort, bufOut, 8);

            }

            Thread.Sleep(4000);

            Adr = 1;
            //задание нулевого параметра
            EcoBufOut[0] = 0x56;
            EcoBufOut[1] = (byte)(Adr & 0xFF);
            EcoBufOut[2] = (byte)((Adr >> 8) & 0xFF);
            EcoBufOut[3] = 0x01;
            EcoBufOut[4] = 0x00;
            EcoBufOut[5] = 0x04;

            int i = CRC16.Updcrc(EcoBufOut, 1, 5);
            EcoBufOut[6] = (byte)(i & 0xFF);
            EcoBufOut[7] = (byte)((i >> 8) & 0xFF);
            string st = EcoHelper.SendReceive(DownloaderPort, EcoBufOut, 8, EcoBufIn, 19200);

            if (string.IsNullOrEmpty(st))
            {
                if (EcoBufIn[5] == 0x03)
                {
                    HVers = EcoBufIn[6];
                    MCType = EcoBufIn[7];
                    MCID = (ushort)((EcoBufIn[9] << 8) | EcoBufIn[8]);
                    fInfo = true;
                }
                else
                {
                    DownloaderPort.Close();
                    DownloaderPort.Dispose();
                    Error = "Ошибка запроса номера аппаратной версии";
                    State = DOWNLOADER_STATE.ERROR;
                    return;
                }

            }
            else
            {
                DownloaderPort.Close();
                DownloaderPort.Dispose();
                Error = "Неверный пароль или контроллер не переведен в режим тарировки.";
                State = DOWNLOADER_STATE.ERROR;
                return;

            }

            Error = null;
            State = DOWNLOADER_STATE.VERIFY;

            for (int Part = 0; Part < 64; Part++)
            {
                int cnt1 = 0;
                EcoBufOut[cnt1++] = 0x56;
                EcoBufOut[cnt1++] = (byte)(Adr & 0xFF);
                EcoBufOut[cnt1++] = (byte)((Adr >> 8) & 0xFF);
                // Length 3: command 0x13 plus a two-byte block number, so the CRC covers 7 bytes.
                EcoBufOut[cnt1++] = 0x03;    //длина
                EcoBufOut[cnt1++] = 0x00;
                EcoBufOut[cnt1++] = 0x13;
                EcoBufOut[cnt1++] = (byte)(Part & 0xFF);
                EcoBufOut[cnt1++] = (byte)((Part >> 8) & 0xFF);

                i = CRC16.Updcrc(EcoBufOut, 1, 7);
                EcoBufOut[cnt1++] = (byte)(i & 0xFF);
                EcoBufOut[cnt1++] = (byte)((i >> 8) & 0xFF);
                EcoBufIn[5] = 0;

                st = EcoHelper.SendReceive(DownloaderPort, EcoBufOut, cnt1, EcoBufIn, 19200);
                // A block reply must carry status 0x07, with its 512 data bytes starting at byte
                // 6.
                if (!string.IsNullOrEmpty(st) || (EcoBufIn[5] != 0x07))
                {
                    lock (Locker)
                    {
                        Error = st ?? "Ошибка чтения блока";
                        State = DOWNLOADER_STATE.ERROR;
                        DownloaderPort.Close();
                        DownloaderPort.Dispose();
                    }
                    break;
                }

                // Block Part lands at fBuffer2 offset Part * 512; the 64 blocks fill the first
                // 32768 bytes.
                Array.Copy(EcoBufIn, 6, fBuffer2, Part * 512, 512);
                ProcessState = (Part * 100) / 64;
            }

            // The 32-bit value at offset 4, read in machine byte order by BitConverter, sets the
            // length: the CRC covers that value minus 4 bytes starting at offset 8, so a value of
            // 1000 covers bytes 8 to 1003.
            uint crc = CheckCRc(fBuffer2, 0 + 8, BitConverter.ToInt32(fBuffer2, 0 + 4) - 4);

            if (!string.IsNullOrEmpty(Error))
                return;


            //задание нулевого параметра
            EcoBufOut[0] = 0x56;
            EcoBufOut[1] = (byte)(Adr & 0xFF);
            EcoBufOut[2] = (byte)((Adr >> 8) & 0xFF);
            EcoBufOut[3] = 0x01;
            EcoBufOut[4] = 0x00;
            EcoBufOut[5] = 0x03;

            i = CRC16.Updcrc(EcoBufOut, 1, 5);
            EcoBufOut[6] = (byte)(i & 0xFF);
            EcoBufOut[7] = (byte)((i >> 8) & 0xFF);
            st = EcoHelper.SendReceive(DownloaderPort, EcoBufOut, 8, EcoBufIn, 19200);

            DownloaderPort.Close();
            DownloaderPort.Dispose();
            if (string.IsNullOrEmpty(st))
            {
                lock (Locker)
                {
                    State = DOWNLOADER_STATE.SUCCESS;
                }
            }
            else
            {
                lock (Locker)
                {
                    Error = st;
                    State = DOWNLOADER_STATE.ERROR;
                }
            }

        }


    }

    /// <summary>
    /// Lorreren link framing: each data byte is followed by its bitwise complement, and a frame
    /// ends with two 0x03 bytes and an XOR checksum with bit 0x40 set.
    /// </summary>
    class LorrerenHelperDwld
    {
        /// <summary>
        /// Sends request at baud with 7 data bits, even parity and two stop bits, reads one reply
        /// and closes the port on every return path. Returns null on success, including non-framed
        /// replies, or an error message. ack is true only for the reply 0x7F, 0x06, and r_length is
        /// set only for framed replies.
        /// </summary>
        public static string SendReceive(SerialPort sp, int baud, byte[] request, int length, byte[] response, out int r_length, out bool ack)
        {
            r_length = 0;
            ack = false;
            try
            {
                sp.BaudRate = baud;
                sp.StopBits = StopBits.Two;
                sp.Parity = Parity.Even;
                sp.DataBits = 7;
                sp.ReadTimeout = 500;
                sp.Open();
                sp.DtrEnable = true;
                sp.Write(request, 0, length);
            }
            catch
            {
                sp.Close();
                return "Ошибка открытия COM порта";
            }
            try
            {
                // A first byte other than 0x7F ends the exchange with no error, ack false and that
                // byte left in response[0].
                sp.Read(response, 0, 1);
                if (response[0] == 0x7F)
                {
                    byte j = 0, k = 0, end = 0;
                    sp.Read(response, 0, 1);
                    if (response[0] == 2)
                    {
                        // Each pass reads a data byte into response[j] and its complement into
                        // response[j + 1], then j moves up by one. The next data byte therefore
                        // overwrites the complement, so response ends up holding only data bytes.
                        // The loop stops when both bytes read are 0x03.
                        while (end == 0)
                        {
                            sp.Read(response, j, 1);
                            sp.Read(response, j + 1, 1);
                            if (response[j] == 3 && response[j + 1] == 3)
                            {
                                end = 1;
                            }
                            // The XOR includes the final 0x03, matching the checksum that
                            // MakeLorrerenPacket builds.
                            k ^= response[j];

                            j++;
                        }
                        // The checksum byte overwrites the second 0x03.
                        sp.Read(response, j, 1);
                        k |= 64;
                        if (response[j] == k)
                        {
                            j--;
                            // r_length counts the data bytes plus the first 0x03: data d0, d1
                            // leave response as d0, d1, 0x03 and r_length as 3.
                            r_length = (byte)(j + 1);
                        }
                        else
                        {
                            sp.Close();
                            return "Ошибка контрольной суммы";
                        }
                    }
                    else
                    {
                        sp.Close();

                        // Only 0x06 after 0x7F counts as ack; any other single byte stays in
                        // response[0] for the caller.
                        if (response[0] == 0x06)
                            ack = true;
                        return null;
                    }


                }
            }
            catch
            {
                sp.Close();
                return "Нет ответа от устройства";
            }

            sp.Close();
            return null;
        }


        /// <summary>
        /// Builds a request in sbuf and returns its length, 4 + 2 * len + 3 bytes; sbuf must have
        /// room for that. For len 9 the length is 25.
        /// </summary>
        public static int MakeLorrerenPacket(byte[] sbuf, int lorreren_adr, byte[] buf, int len)
        {
            byte chck = 0;

            int k = 0;
            sbuf[k++] = 0x7F;
            // Addresses are split into groups of 15: group 0 is sent as 2, group n as n + 6, and
            // the remainder fills the low bits of the address byte. Address 17 gives group byte 7,
            // address byte 0x22 and complement 0xDD.
            int j = lorreren_adr / 15;
            sbuf[k++] = (byte)((j == 0) ? 2 : (j + 6));
            lorreren_adr %= 15;
            sbuf[k++] = (byte)(0x20 | lorreren_adr);
            sbuf[k++] = (byte)~(0x20 | lorreren_adr);
            chck ^= (byte)(0x20 | lorreren_adr);

            int c = 0;

            while (len > 0)
            {
                sbuf[k++] = buf[c];
                sbuf[k++] = (byte)(~buf[c]);
                chck ^= buf[c++];
                len--;
            }

            // The checksum is the XOR of the address byte, all data bytes and 0x03, with bit 0x40
            // forced on.
            chck ^= 0x03;

            chck |= 0x40;
            sbuf[k++] = 0x03;
            sbuf[k++] = 0x03;
            sbuf[k++] = chck;
            return k;
        }
    }
    /// <summary>
    /// Exchanges 0x56 frames: start byte, two address bytes, two little-endian bytes giving the
    /// payload size ol, ol payload bytes from index 5, then a CRC16 over everything after the start
    /// byte.
    /// </summary>
    class EcoHelper
    {
        /// <summary>
        /// Sends length bytes of buf and parses one reply frame into rbuf, returning null on
        /// success or an error message. The port is opened only if it is closed and stays open
        /// after success, so callers close it. rbuf must hold ol + 6 bytes.
        /// </summary>
        public static string SendReceive(SerialPort sp, byte[] buf, int length, byte[] rbuf, int baud, bool has_mirror = false)
        {
            //для отсылки буфера
            byte b;
            int k;
            byte stop;
            int ol;
            try
            {
                // Settings are applied only while the port is closed; an open port keeps its
                // existing configuration.
                if (!sp.IsOpen)
                {
                    sp.BaudRate = baud;
                    sp.StopBits = StopBits.One;
                    sp.Parity = Parity.None;
                    sp.DataBits = 8;
                    sp.ReadTimeout = 3000;
                    sp.WriteTimeout = 3000;
                    Thread.Sleep(100);
                    sp.Open();
                    sp.DtrEnable = true; //иначе модуль не запускается
                    sp.DiscardInBuffer();
                    sp.DiscardOutBuffer();
                }
                sp.Write(buf, 0, length);
                // When the line echoes what was sent, the echoed bytes are read and dropped so
                // that parsing starts at the real reply.
                if (has_mirror)
                {
                    for (int i = 0; i < length; i++)
                        sp.ReadByte();
                }

            }
            catch
            {
                return "Ошибка открытия COM порта";
            }
            //чтение ответа
            k = 0;
            stop = 0;
            ol = 0;
            // k is the index of the next byte in rbuf. Each ReadByte waits up to the 3000 ms
            // ReadTimeout, and a timeout ends the loop through the catch.
            while (stop == 0)
            {
                try
                {
                    b = (byte)sp.ReadByte();

                    switch (k)
                    {
                        case 0:
                            // Bytes before the first 0x56 are skipped, which lets the parser
                            // recover after noise.
                            if (b == 0x56)
                            {
                                rbuf[k] = b;
                                k++;
                            }
                            break;
                        case 1:
                            rbuf[k] = b;
                            k++;
                            break;
                        case 2:
                            rbuf[k] = b;
                            k++;
                            break;
                        case 3:
                            rbuf[k] = b;
                            k++;
                            break;
                        case 4:
                            rbuf[k] = b;
                            k++;
                            // Payload length from byte 3 (low) and byte 4 (high): 0x03, 0x02 give
                            // 515.
                            ol = (b << 8) | rbuf[3];

                            break;
                        default:
                            // When k reaches ol + 6, the incoming byte is the CRC high byte and
                            // the low byte is already at rbuf[k - 1]. The CRC is checked over
                            // rbuf[1] to rbuf[ol + 4]; for ol = 1 the frame is 8 bytes and the CRC
                            // covers 5.
                            if (k == ol + 6)
                            {

                                if (((b << 8) | rbuf[k - 1]) == CRC16.Updcrc(rbuf, 1, ol + 4))
                                {
                                    stop = 1;
                                }
                                else
                                {
                                    // A CRC mismatch closes the port; a read error in the catch
                                    // below returns the exception message and leaves the port
                                    // open.
                                    sp.Close();
                                    return "Ошибка контрольной суммы";
                                }
                                break;
                            }
                            rbuf[k] = b;
                            k++;

                            break;
                    }
                }
                catch (Exception e)
                {
                    return e.Message;
                }
            }
            return null;
        }
    }
    /// <summary>
    /// Selects the exchange ProcessDownload runs before the 0x56 frames.
    /// </summary>
    public enum PROT_TYPE
    {
        PROT_LORREREN,
        SANKI_PROT
    }

    /// <summary>
    /// ProcessDownload moves through IDLE, WRITE and VERIFY to SUCCESS, and ERROR can replace any
    /// later step.
    /// </summary>
    public enum DOWNLOADER_STATE
    {
        IDLE,
        WRITE,
        VERIFY,
        ERROR,
        SUCCESS
    }

    public enum DownloaderCheckerResult
    {
        APLLYED,
        NOT_APPLAYED,
        NO_LINK
    }

    /// <summary>
    /// Masking with 0xFFFF after every shift keeps crc a 16-bit value; an empty range returns 0.
    /// </summary>
    class CRC16
    {
        // CRC-16 (полином 0x1021, начальное значение 0), передается младшим байтом вперед
        public static int Updcrc(byte[] buf, int offset, int length)
        {
            int crc = 0;
            for (int i = 0; i < length; i++)
            {
                crc ^= buf[offset + i] << 8;
                for (int j = 0; j < 8; j++)
                    crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
            }
            return crc;
        }
    }

    class SankiHelper
    {
        // CRC-16 (полином 0xA001, начальное значение 0) протокола SANKI
        public static int SankiCalcCrc(byte[] buf, int offset, int length)
        {
            // Bitwise CRC processed least significant bit first; an empty range returns 0.
            int crc = 0;
            for (int i = 0; i < length; i++)
            {
                crc ^= buf[offset + i];
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }

        // Отправка запроса SANKI (DLE STX ... DLE ETX) и прием ответа до DLE ETX; порт после обмена закрыт
        public static string SankiSendReceive(SerialPort sp, byte[] buf, int length)
        {
            try
            {
                // Only ReadTimeout is set; baud rate and framing are whatever the port already
                // has, which for a new SerialPort are the class defaults of 9600 baud, 8 data
                // bits, no parity and one stop bit.
                sp.ReadTimeout = 1000;
                sp.Open();
                sp.DtrEnable = true;
                sp.DiscardInBuffer();
                sp.Write(buf, 0, length);
            }
            catch
            {
                sp.Close();
                return "Ошибка открытия COM порта";
            }
            try
            {
                int prev = 0;
                while (true)
                {
                    int b = sp.ReadByte();
                    // Reads until a 16 is followed by a 3, discarding everything before; a gap
                    // longer than 1000 ms between bytes ends a silent or unterminated reply.
                    if (prev == 16 && b == 3)
                        return null;
                    prev = b;
                }
            }
            catch
            {
                return "Нет ответа от устройства";
            }
            finally
            {
                sp.Close();
            }
        }
    }
}
