/*
 * Parses the device list reply into a DevicesConfiguration. The reply is one count byte followed
 * by 45-byte device records. Each record holds a 12-byte UID, a bound and a current firmware block
 * of 14 bytes each, then type, channel, side, PU mode and online bytes. The first record parsed is
 * always typed as CentralUnit, whatever its type byte says.
 */
using System;
using System.Collections.Generic;

namespace EcoConfigurationModel
{
    public class DeviceFirmwareInfo
    {
        public Int16 HardareVersion { get; set; }
        public Int16 SoftwareVersion { get; set; }
        public UInt32 FirmwareSign { get; set; }
        public UInt32 BootSign { get; set; }
        public Int16 BootVersion { get; set; }
    }

    public class DeviceInfo
    {
        /// <summary>
        /// The UID array is created at construction so Deserialize can copy 12 bytes straight into
        /// it.
        /// </summary>
        public byte[] Uid { get; set; } = new byte[12];
        public DeviceFirmwareInfo FirmwareInfoBinded { get; set; }
        public DeviceFirmwareInfo FirmwareInfoCurrent { get; set; }
        public DeviceType DevType { get; set; }
        /// <summary>
        /// Null when the record's channel byte is 128 to 255; see Deserialize.
        /// </summary>
        public int? ChannelIndex { get; set; }
        public int? SideIndex { get; set; }
        public int PuMode { get; set; }
        public bool IsOnline { get; set; }

    }

    public class DevicesConfiguration
    {
        public List<DeviceInfo> Devices
        {
            get;
            set;
        }

        /// <summary>
        /// 12 UID bytes + 2 × 14 firmware bytes + 5 single bytes = 45.
        /// </summary>
        const int RecordLength = 45;

        /// <summary>
        /// Throws ArgumentException on null or empty input, a body that is not whole records, or an
        /// undefined type byte. Reads as many records as the count byte asks for.
        /// </summary>
        public static DevicesConfiguration Deserialize(byte[] data)
        {
            int index = 0;
            if (data == null || data.Length == 0)
                throw new ArgumentException("Отсутвуют данные для десериализации списка устройств");

            int numOfDevices = data[index++];

            // Only the body after the count byte is checked: 91 bytes gives 90 / 45 = 2 whole
            // records and passes, while 92 bytes fails. The count byte itself is not compared with
            // this.
            if ((data.Length - 1) % RecordLength != 0)
                throw new ArgumentException("Длина входного массива не кратна длине записи об устройстве");

            List<DeviceInfo> devs = new List<DeviceInfo>();
            // Set after the first record so that only that record is forced to CentralUnit.
            bool cp = false;

            for (int i = 0; i < numOfDevices; i++)
            {
                DeviceInfo dev = new DeviceInfo();

                Array.Copy(data, index, dev.Uid, 0, 12);
                index += 12;

                dev.FirmwareInfoBinded = new DeviceFirmwareInfo();
                dev.FirmwareInfoBinded.HardareVersion = BitConverter.ToInt16(data, index);
                index += 2;

                dev.FirmwareInfoBinded.SoftwareVersion = BitConverter.ToInt16(data, index);
                index += 2;

                dev.FirmwareInfoBinded.FirmwareSign = BitConverter.ToUInt32(data, index);
                index += 4;

                // On the wire BootVersion comes before BootSign, the reverse of the property order
                // in DeviceFirmwareInfo.
                dev.FirmwareInfoBinded.BootVersion = BitConverter.ToInt16(data, index);
                index += 2;

                dev.FirmwareInfoBinded.BootSign = BitConverter.ToUInt32(data, index);
                index += 4;

                dev.FirmwareInfoCurrent = new DeviceFirmwareInfo();
                dev.FirmwareInfoCurrent.HardareVersion = BitConverter.ToInt16(data, index);
                index += 2;

                dev.FirmwareInfoCurrent.SoftwareVersion = BitConverter.ToInt16(data, index);
                index += 2;

                dev.FirmwareInfoCurrent.FirmwareSign = BitConverter.ToUInt32(data, index);
                index += 4;

                dev.FirmwareInfoCurrent.BootVersion = BitConverter.ToInt16(data, index);
                index += 2;

                dev.FirmwareInfoCurrent.BootSign = BitConverter.ToUInt32(data, index);
                index += 4;

                byte devType = data[index++];
                // The byte is widened to int because Enum.IsDefined expects the enum's underlying
                // type. The check runs for every record, including the first, whose type is then
                // overridden.
                if (!Enum.IsDefined(typeof(DeviceType), (int)devType))
                    throw new ArgumentException(string.Format("Тип устройства {0} не поддерживается.", devType));

                if (!cp)
                {
                    dev.DevType = DeviceType.CentralUnit;
                    cp = true;
                }
                else
                    dev.DevType = (DeviceType)devType;

                // Reading the byte as signed maps 128 to 255 to negative values. For example, 0xFF
                // becomes -1 and leaves ChannelIndex null, while 0 to 127 are stored as is.
                if ((sbyte)data[index] >= 0)
                    dev.ChannelIndex = data[index];
                // The index moves on even when the value is not stored, which keeps the record at
                // 45 bytes.
                index++;

                if ((sbyte)data[index] >= 0)
                    dev.SideIndex = data[index];
                index++;

                dev.PuMode = data[index++];
                // Any nonzero byte counts as online.
                dev.IsOnline = (data[index++] > 0);

                devs.Add(dev);
            }

            return new DevicesConfiguration() { Devices = devs };
        }

    }
}
