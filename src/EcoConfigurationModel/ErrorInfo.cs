/*
 * Reads a 32-bit error code from bytes 0 to 3 and a detail value from bytes 4 to 7. It fills
 * ErrorDescr by passing both to ConfigErrors.GetDescription, so the input needs at least 8 bytes.
 */
using System;

namespace EcoConfigurationModel
{
    class ErrorInfo
    {
        public UInt32 ErrorCode { get; set; }

        public UInt32 Detail { get; set; }

        public string ErrorDescr { get; set; }

        static public ErrorInfo Deserialize(byte[] data)
        {
            ErrorInfo inst = new ErrorInfo();

            inst.ErrorCode = BitConverter.ToUInt32(data, 0);
            inst.Detail = BitConverter.ToUInt32(data, 4);
            inst.ErrorDescr = ConfigErrors.GetDescription(inst.ErrorCode, inst.Detail);

            return inst;
        }
    }
}
