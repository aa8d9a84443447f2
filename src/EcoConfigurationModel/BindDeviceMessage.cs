/*
 * Packs a device-binding request into a fixed 21-byte array: three one-byte indexes, then the
 * 12-byte UID and a 6-byte password.
 */
using System;

namespace EcoConfigurationModel
{
    public class BindDeviceMessage
    {
        public byte[] Uid { get; set; }
        public int ChannelIndex { get; set; }
        public int PuChannelIndex { get; set; }
        public int SideIndex { get; set; }
        public byte[] Password { get; set; }

        public byte[] Serialize()
        {
            if (Uid == null || Uid.Length != 12)
                throw new ArgumentException("Длина UID не равна 12");

            byte[] bytes = new byte[21];
            int pos = 0;

            // The byte order is channel, side, then PU channel, which differs from the property
            // order; each int keeps only its low byte, so 300 becomes 44.
            bytes[pos++] = (byte)ChannelIndex;
            bytes[pos++] = (byte)SideIndex;
            bytes[pos++] = (byte)PuChannelIndex;
            Array.Copy(Uid, 0, bytes, pos, 12);
            pos += 12;
            Array.Copy(Password, 0, bytes, pos, 6);

            return bytes;
        }
    }
}
