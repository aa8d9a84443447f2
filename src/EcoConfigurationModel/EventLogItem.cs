/*
 * Turns one event log record into an EventLogItem and formats it for display. A record starts with
 * the event type byte, then a 4-byte signed count of seconds since 2024-01-01, then one byte the
 * parser steps over. After that comes a payload whose layout depends on the type. Deserialize
 * fills only the nested block that matches the type and leaves the others null. ToString picks the
 * block with the same switch, so it relies on that block being present.
 */
using System;
using System.Linq;

namespace EcoConfigurationModel
{
    public class EventLogItem
    {
        /// <summary>
        /// Deserialize does not set Number; it stays 0 unless assigned elsewhere.
        /// </summary>
        public int Number { get; set; }
        public EventTypes EvtType { get; set; }
        public DateTime DateTime { get; set; }

        #region Управляющие блоки  
        /// <summary>
        /// Filled for EVT_ERROR_OCCURED, EVT_FATAL_ERROR_OCCURED and EVT_ERROR_RELEASE.
        /// </summary>
        public class EventItemError
        {
            public int ErrorCode { get; set; }
            public int SideIndex { get; set; }
            public int ChannelIndex { get; set; }
            public int AuxData { get; set; }
        }
        public EventItemError Error { get; set; }
        /// <summary>
        /// Filled for the software update start and end events.
        /// </summary>
        public class EventItemUpdateSoftware
        {
            public int DevType { get; set; }
            public int FirmwareVersionOld { get; set; }
            public int FirmwareVersionNew { get; set; }
            public int HardwareVersion { get; set; }
            public UInt32 Sign { get; set; }
            public byte[] UID { get; set; } = new byte[12];
        }
        public EventItemUpdateSoftware Update { get; set; }
        /// <summary>
        /// Both the int and the float forms of the old and new values are read from separate
        /// fields. ParameterType decides which pair ToString prints.
        /// </summary>
        public class EventItemParamInfo
        {
            public int ParameterNumber { get; set; }
            public int ParameterType { get; set; }
            public int ParamValueIntOld { get; set; }
            public float ParamValueFloatOld { get; set; }
            public int ParamValueIntNew { get; set; }
            public float ParamValueFloatNew { get; set; }
        }
        public EventItemParamInfo Param { get; set; }
        /// <summary>
        /// Filled for the device add and remove events, both success and fail.
        /// </summary>
        public class EventItemBindInfo
        {
            public int DevType { get; set; }
            public int FirmwareVersion { get; set; }
            public int HardwareVersion { get; set; }
            public int SideIndex { get; set; }
            public int ChannelIndex { get; set; }
            public byte[] UID { get; set; } = new byte[12];
        }
        public EventItemBindInfo Binding { get; set; }
        /// <summary>
        /// Filled for EVT_USER_ERROR_OCCURED; ToString prints only the header line for this type.
        /// </summary>
        public class EventItemUserError
        {
            public UInt32 Cmd { get; set; }
            public UInt32 Error { get; set; }
            public UInt32 Details { get; set; }
        }
        public EventItemUserError UserError { get; set; }

        /// <summary>
        /// Filled for EVT_HARDWARE_ERROR_OCCURED. Uid has no initializer here, so Deserialize
        /// creates the 12-byte array before copying into it.
        /// </summary>
        public class EventItemCanError
        {
            public byte[] Uid { get; set; }
            public int DevType { get; set; }
            public int request_msg_id { get; set; }
            public int response_msg_id { get; set; }
            public UInt32 device_ecode { get; set; }
        }
        public EventItemCanError CanError { get; set; }
        /// <summary>
        /// Filled for EVT_TAMPER_TRIGGER; ToString prints only the header line for this type.
        /// </summary>
        public class EventItemTamper
        {
            public int Index { get; set; }
            public bool Alarm { get; set; }
        }
        public EventItemTamper TamperEvent { get; set; }
        #endregion
        /// <summary>
        /// Throws on an unknown event or parameter type. A buffer shorter than the chosen layout
        /// makes BitConverter or Array.Copy throw. Types with no case, such as EVT_POWER_ON, yield
        /// only type and time.
        /// </summary>
        public static EventLogItem Deserialize(byte[] data)
        {
            EventLogItem inst = new EventLogItem();

            int index = 0;

            // The byte is widened to int for Enum.IsDefined; only 0x00 to 0x15 pass.
            if (!Enum.IsDefined(typeof(EventTypes), (int)data[index]))
                throw new Exception(string.Format("Unrecognized event type 0x{0:X2}", data[index]));
            inst.EvtType = (EventTypes)data[index++];

            int sec = BitConverter.ToInt32(data, index);
            index += 4;
            // A plain offset from midnight on 2024-01-01, so sec = 86400 gives 2024-01-02
            // 00:00:00; negative values go before that date.
            inst.DateTime = new DateTime(2024, 1, 1).AddSeconds(sec);

            // This byte is read only to step over offset 5, so every payload starts at offset 6.
            byte siteChannel = data[index++];

            switch (inst.EvtType)
            {
                case EventTypes.EVT_ADD_DEVICE_SUCCESS:
                case EventTypes.EVT_ADD_DEVICE_FAIL:
                case EventTypes.EVT_REMOVE_DEVICE_SUCCESS:
                case EventTypes.EVT_REMOVE_DEVICE_FAIL:
                    // Binding payload is 19 bytes: 12 UID, 1 type, 2 firmware, 2 hardware, then
                    // side and channel bytes.
                    inst.Binding = new EventItemBindInfo();
                    Array.Copy(data, index, inst.Binding.UID, 0, 12);
                    index += 12;
                    inst.Binding.DevType = data[index++];
                    inst.Binding.FirmwareVersion = BitConverter.ToInt16(data, index);
                    index += 2;
                    inst.Binding.HardwareVersion = BitConverter.ToInt16(data, index);
                    index += 2;
                    inst.Binding.SideIndex = data[index++];
                    inst.Binding.ChannelIndex = data[index++];
                    break;
                case EventTypes.EVT_CHANGE_PARAMETERS_SUCCCESS:
                case EventTypes.EVT_CHANGE_PARAMETERS_FAIL:
                case EventTypes.EVT_CHANGE_PARAMETERS_BY_DEFAULT:
                case EventTypes.EVT_CHANGE_CALIBRATION_SUCCESS:
                case EventTypes.EVT_CHANGE_CALIBRATION_FAIL:
                case EventTypes.EVT_CHANGE_CALIBRATION_BY_DEFAULT:
                    // Parameter payload is 21 bytes: 4 number, 1 type, then four 4-byte values in
                    // the order old int, old float, new int, new float.
                    inst.Param = new EventItemParamInfo();
                    inst.Param.ParameterNumber = BitConverter.ToInt32(data, index);
                    index += 4;
                    inst.Param.ParameterType = data[index++];

                    // The type is already an int here, so it is checked directly; only 0 to 4
                    // pass.
                    if (!Enum.IsDefined(typeof(DeviceParameterType), inst.Param.ParameterType))
                        throw new Exception(string.Format("Unrecognized parameter type 0x{0:X2}", inst.Param.ParameterType));

                    inst.Param.ParamValueIntOld = BitConverter.ToInt32(data, index);
                    index += 4;
                    inst.Param.ParamValueFloatOld = BitConverter.ToSingle(data, index);
                    index += 4;

                    inst.Param.ParamValueIntNew = BitConverter.ToInt32(data, index);
                    index += 4;
                    inst.Param.ParamValueFloatNew = BitConverter.ToSingle(data, index);
                    // The last field, so index is not advanced.
                    break;
                case EventTypes.EVT_UPDATE_SOFTWARE_START:
                case EventTypes.EVT_UPDATE_SOFTWARE_END:
                    // Update payload is 23 bytes: 12 UID, 1 type, 2 old firmware, 2 new firmware,
                    // 2 hardware, 4 sign.
                    inst.Update = new EventItemUpdateSoftware();
                    Array.Copy(data, index, inst.Update.UID, 0, 12);
                    index += 12;
                    inst.Update.DevType = data[index++];
                    inst.Update.FirmwareVersionOld = BitConverter.ToInt16(data, index);
                    index += 2;
                    inst.Update.FirmwareVersionNew = BitConverter.ToInt16(data, index);
                    index += 2;
                    inst.Update.HardwareVersion = BitConverter.ToInt16(data, index);
                    index += 2;
                    inst.Update.Sign = BitConverter.ToUInt32(data, index);
                    break;
                case EventTypes.EVT_ERROR_OCCURED:
                case EventTypes.EVT_FATAL_ERROR_OCCURED:
                case EventTypes.EVT_ERROR_RELEASE:
                    // Wire order is code, aux data, side, channel, so side comes before channel
                    // here.
                    inst.Error = new EventItemError();
                    inst.Error.ErrorCode = BitConverter.ToInt32(data, index);
                    index += 4;
                    inst.Error.AuxData = BitConverter.ToInt32(data, index);
                    index += 4;
                    inst.Error.SideIndex = data[index++];
                    inst.Error.ChannelIndex = data[index++];
                    break;
                case EventTypes.EVT_HARDWARE_ERROR_OCCURED:
                    // The message ids are single bytes followed by a 4-byte device error code, 19
                    // bytes in all.
                    inst.CanError = new EventItemCanError();
                    inst.CanError.Uid = new byte[12];
                    Array.Copy(data, index, inst.CanError.Uid, 0, 12);
                    index += 12;
                    inst.CanError.DevType = data[index++];
                    inst.CanError.request_msg_id = data[index++];
                    inst.CanError.response_msg_id = data[index++];
                    inst.CanError.device_ecode = BitConverter.ToUInt32(data, index);
                    break;
                case EventTypes.EVT_USER_ERROR_OCCURED:
                    inst.UserError = new EventItemUserError();
                    // Three consecutive 32-bit values: command, error, details.
                    inst.UserError.Cmd = BitConverter.ToUInt32(data, index);
                    index += 4;
                    inst.UserError.Error = BitConverter.ToUInt32(data, index);
                    index += 4;
                    inst.UserError.Details = BitConverter.ToUInt32(data, index);

                    break;
                case EventTypes.EVT_TAMPER_TRIGGER:
                    // Two bytes: the tamper index, then an alarm flag that is true for any nonzero
                    // value.
                    inst.TamperEvent = new EventItemTamper();
                    inst.TamperEvent.Index = data[index++];
                    inst.TamperEvent.Alarm = data[index] > 0;
                    break;
            } //switch

            return inst;
        } //Deserialize

        /// <summary>
        /// Builds a header line with date and type ending in CRLF, then appends one detail line for
        /// binding, parameter, error and update events. If EvtType names a block that is null, for
        /// example because EvtType was set by hand, a NullReferenceException follows.
        /// </summary>
        public override string ToString()
        {
            string str = string.Format("Date: {0} Type: {1}\r\n", DateTime, EvtType);
            switch (EvtType)
            {
                case EventTypes.EVT_ADD_DEVICE_SUCCESS:
                case EventTypes.EVT_ADD_DEVICE_FAIL:
                case EventTypes.EVT_REMOVE_DEVICE_SUCCESS:
                case EventTypes.EVT_REMOVE_DEVICE_FAIL:
                    // UID bytes are printed as two-digit hex separated by spaces, e.g. "0A 1B 00
                    // …".
                    str += string.Format("UID: {0} DevType: {1}  Side: {2} Channel: {3}",
                        string.Join(" ", Binding.UID.Select(a => a.ToString("X2"))),
                        Binding.DevType, Binding.SideIndex, Binding.ChannelIndex);

                    break;
                case EventTypes.EVT_CHANGE_PARAMETERS_SUCCCESS:
                case EventTypes.EVT_CHANGE_PARAMETERS_FAIL:
                case EventTypes.EVT_CHANGE_PARAMETERS_BY_DEFAULT:
                case EventTypes.EVT_CHANGE_CALIBRATION_SUCCESS:
                case EventTypes.EVT_CHANGE_CALIBRATION_FAIL:
                case EventTypes.EVT_CHANGE_CALIBRATION_BY_DEFAULT:
                    // Float parameters print with three decimals, so 1.5 becomes "1.500"; every
                    // other type prints the int fields.
                    if(Param.ParameterType==(int)DeviceParameterType.FloatValue)
                        str += string.Format("Param number {0}. From: {1:0.000} To: {2:0.000}",
                            Param.ParameterNumber, Param.ParamValueFloatOld, Param.ParamValueFloatNew);
                    else
                        str += string.Format("Param number {0}. From: {1} To: {2}",
                            Param.ParameterNumber, Param.ParamValueIntOld, Param.ParamValueIntNew);
                    break;
                case EventTypes.EVT_ERROR_OCCURED:
                case EventTypes.EVT_FATAL_ERROR_OCCURED:
                case EventTypes.EVT_ERROR_RELEASE:
                    // Channel is printed before Side here, unlike the binding line.
                    str += string.Format("Err: {0} Channel: {1} Side: {2}",
                        Error.ErrorCode, Error.ChannelIndex, Error.SideIndex);
                    break;
                case EventTypes.EVT_UPDATE_SOFTWARE_START:
                case EventTypes.EVT_UPDATE_SOFTWARE_END:
                    // The new software version is printed before the old one.
                    str += string.Format("UID: {0} DevType: {1}  SwNew: {2} SwOld: {3} Hw: {4}",
                        string.Join(" ", Update.UID.Select(a => a.ToString("X2"))),
                        Update.DevType, Update.FirmwareVersionNew, Update.FirmwareVersionOld, Update.HardwareVersion);
                    break;
            } //switch

            return str;
        } //ToString
    }
}
