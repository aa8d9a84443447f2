/*
 * Talks to a device over a serial link through one LorrerenAsync connection, which the constructor
 * opens and Dispose releases, to list the entries found at an address and to reflash one of them.
 * GetEuInfo checks indexes 0 through 9 under _locker and keeps only the ones that answer, so the
 * list can be empty and its Index values can have gaps. UpdateFirmware switches one index into
 * update mode, waits three seconds, sends the image in 32-byte blocks with a start-address command
 * before each block, and then applies it. The first step that fails ends the run and returns that
 * step's error.
 */
using Eco.Models.Pump;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Eco.Models
{
    public class EuInfoData
    {
        public byte[] UID;
        public int UpdateCounter;
        public int HwVersion;
        public int SwVersion;
        /// <summary>
        /// Index (0–9) at which this entry answered. It is the same index argument that the device
        /// calls in UpdateFirmware take.
        /// </summary>
        public int Index;
    }
    class EuUpdateFirmwareModel : IDisposable
    {
        private readonly string ComString;
        private readonly LorrerenAsync lorreren = null;
        private readonly object _locker;

        public EuUpdateFirmwareModel(string comPort, int baud)
        {
            ComString = comPort;
            lorreren = new LorrerenAsync(ComString, baud, false, string.Empty);
            _locker = new object();
        }

        public async Task<(bool res, string answer, List<EuInfoData> info)> GetEuInfo(int addr)
        {
            var res = await Task.Run(() =>
            {
                List<EuInfoData> infos = new List<EuInfoData>();
                for (int i = 0; i < 10; i++)
                {
                    lock (_locker)
                    {
                        var (ok, err, euInfo) = lorreren.GetEUInfo(addr, i);
                        if (ok)
                        {
                            infos.Add(new EuInfoData
                            {
                                UID = euInfo.Uid,
                                HwVersion = euInfo.HwVersion,
                                SwVersion = euInfo.SwVersion,
                                UpdateCounter = euInfo.UpdCounter,
                                Index = i
                            });
                        }
                    }
                }

                return infos;
            });

            // Indexes that fail to answer are skipped rather than reported, so res is true and
            // answer is null whatever the device replies. An empty list means no index answered.
            return (true, null, res);
        }

        public async Task<(bool res, string answer)> UpdateFirmware(int addr, int index, byte[] firmware, string password, Action<int, int> process = null)
        {
            // The password is turned into UTF-8 bytes on the caller's thread, before any device
            // exchange starts.
            var passBytes = Encoding.UTF8.GetBytes(password);

            return await Task.Run(async () =>
            {
                var res = lorreren.SwitchEuToFirmwareUpdateMode(addr, index, passBytes);
                if (!res.Ok)
                    return (false, res.Error);

                await Task.Delay(3000);

                int size = 32;
                // The block count rounds up. A 70-byte image gives (70+31)/32 = 3 blocks at
                // offsets 0, 32 and 64, and the last block is 6 bytes long, which is also the
                // length sent to EuSetStartAddress. An empty image sends no blocks and goes
                // straight to apply.
                for (int i = 0; i < (firmware.Length + size - 1) / size; i++)
                {
                    var set_address = lorreren.EuSetStartAddress(addr, index, i * size, Math.Min(size, firmware.Length - i * size));
                    if (!set_address.Ok)
                        return (false, set_address.Error);

                    var chunk = firmware.Skip(i * size).Take(size).ToArray();
                    var write = lorreren.EuWriteFirmwareBlock(addr, index, chunk);
                    if (!write.Ok)
                        return (false, write.Error);

                    // Progress reports the zero-based block just written and the total block
                    // count, so with 3 blocks the last call is (2, 3).
                    process?.Invoke(i, (firmware.Length + size - 1) / size);
                }

                var apply = lorreren.EuApplyFirmware(addr, index);
                if (!apply.Ok)
                    return (false, apply.Error);

                return (true, null);
            });
        }

        public void Dispose()
        {
            lock (_locker)
            {
                lorreren?.Dispose();
            }
        }
    }
}
