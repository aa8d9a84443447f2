/*
 * Parses a 9-byte boot record: two 16-bit versions at offsets 0 and 2, a device-type byte at 4,
 * and a 32-bit signature at 5.
 */
using System;

namespace EcoConfigurationModel
{
    public class BootInfo
    {
        public int FirmwareVersion { get; set; }

        public int HardwareVersion { get; set; }

        public DeviceType DevType { get; set; }

        public uint Sign { get; set; }


        public static BootInfo Deserialize(byte[] data)
        {
            // This check runs before any field is read, so an undefined type byte rejects the
            // whole record.
            if(!Enum.IsDefined(typeof(DeviceType),(int)data[4]))
                throw new ArgumentException("DevType not recognized");

            return new BootInfo()
            {
                FirmwareVersion = BitConverter.ToInt16(data, 0),
                HardwareVersion = BitConverter.ToInt16(data, 2),
                DevType = (DeviceType)data[4],
                Sign = BitConverter.ToUInt32(data, 5),
            };
        }
    }
}
