/*
 * Parses the hardware info reply, which must start with format byte 0x01. Next come five pairs of
 * bitmask bytes, side A then side B, for configured channels, pumps, KO, KC and nozzles. Bit i
 * stands for channel i, and only bits 0 to 5 are read. A state bit is taken only for a channel
 * marked configured in the first pair. Then come a 2-byte backup voltage, a service key press
 * count, a TAR flag and a PdownCnt byte, 16 bytes in all.
 */
using System;

namespace EcoConfigurationModel
{
    class HwInfoStatus
    {
        static public HwInfoStatus Deserialize(byte[] data)
        {
            HwInfoStatus inst = new HwInfoStatus();

            int index = 0;

            // Any other first byte is rejected as an unknown reply format.
            if (data[index] != 0x01)
                throw new Exception(string.Format("Неизвестный формат {0:X2} отклика HCP_DATA_CMD_GET_HARDWARE_INFO", data[index]));
            index++;

            for (int i = 0; i < 6; i++)
            {
                // Example: side A byte 0x05 sets bits 0 and 2, so channels 0 and 2 of side A are
                // configured.
                if ((data[index] & (1 << i)) > 0)
                    inst.ChannelConfiguredSideA[i] = true;
                if ((data[index + 1] & (1 << i)) > 0)
                    inst.ChannelConfiguredSideB[i] = true;
            }

            index += 2;

            for (int i = 0; i < 6; i++)
            {
                // State bits of unconfigured channels are ignored. With configured mask 0x01 and
                // pump mask 0x03, only channel 0 reads true.
                if (inst.ChannelConfiguredSideA[i])
                {
                    if ((data[index] & (1 << i)) > 0)
                        inst.PumpStateSideA[i] = true;
                }
                if (inst.ChannelConfiguredSideB[i])
                {
                    if ((data[index + 1] & (1 << i)) > 0)
                        inst.PumpStateSideB[i] = true;
                }
            }
            index += 2;

            for (int i = 0; i < 6; i++)
            {
                if (inst.ChannelConfiguredSideA[i])
                {
                    if ((data[index] & (1 << i)) > 0)
                        inst.KOStateSideA[i] = true;
                }
                if (inst.ChannelConfiguredSideB[i])
                {
                    if ((data[index + 1] & (1 << i)) > 0)
                        inst.KOStateSideB[i] = true;
                }
            }
            index += 2;

            for (int i = 0; i < 6; i++)
            {
                if (inst.ChannelConfiguredSideA[i])
                {
                    if ((data[index] & (1 << i)) > 0)
                        inst.KCStateSideA[i] = true;
                }
                if (inst.ChannelConfiguredSideB[i])
                {
                    if ((data[index + 1] & (1 << i)) > 0)
                        inst.KCStateSideB[i] = true;
                }
            }
            index += 2;

            for (int i = 0; i < 6; i++)
            {
                if (inst.ChannelConfiguredSideA[i])
                {
                    if ((data[index] & (1 << i)) > 0)
                        inst.NozzlesSideA[i] = true;
                }
                if (inst.ChannelConfiguredSideB[i])
                {
                    if ((data[index + 1] & (1 << i)) > 0)
                        inst.NozzlesSideB[i] = true;
                }
            }
            index += 2;

            // The signed 16-bit value is widened to int, keeping its sign.
            inst.BackupVoltage = BitConverter.ToInt16(data, index);
            index += 2;

            inst.ServiceKeyPressedCount = data[index++];

            inst.TarState = data[index++] > 0;

            // The last field, read at offset 15 without advancing index.
            inst.PdownCnt = data[index];

            return inst;
        }
        
        
        
        /// <summary>
        /// Each array is indexed by channel 0 to 5 and starts all false. Deserialize only ever sets
        /// entries to true.
        /// </summary>
        public bool[] ChannelConfiguredSideA = new bool[6];
        public bool[] ChannelConfiguredSideB = new bool[6];
        public bool[] NozzlesSideA = new bool[6];
        public bool[] NozzlesSideB = new bool[6];        
        public bool[] PumpStateSideA = new bool[6];
        public bool[] PumpStateSideB = new bool[6];
        public bool[] KOStateSideA = new bool[6];
        public bool[] KOStateSideB = new bool[6];
        public bool[] KCStateSideA = new bool[6];
        public bool[] KCStateSideB = new bool[6];

        public int BackupVoltage;
        public int ServiceKeyPressedCount;
        public bool TarState;
        public int PdownCnt;
    }
}
