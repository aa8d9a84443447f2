/*
 * ParameterInfo holds one numbered parameter whose value sits in ValueInt, FloatValue or
 * ValueString, as chosen by ParameterType. ParametersSerializer converts a list of them to and
 * from one byte layout. The layout is a 4-byte count, then per parameter a 2-byte number, a type
 * byte and the value. The value takes 1, 2, 4 or 4 bytes, or a length byte plus 1 to 32 ASCII
 * bytes for strings. Both directions cap the list at 1024 parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EcoConfigurationModel
{
    public class ParameterInfo
    {
        /// <summary>
        /// Deserialize reads this as a signed 16-bit value, while Serialize writes it as unsigned
        /// 16-bit.
        /// </summary>
        public int Number { get; set; }
        public DeviceParameterType ParameterType { get; set; }
        /// <summary>
        /// Shared by the Byte, Short and Int types; only the low 8 or 16 bits are written for the
        /// first two.
        /// </summary>
        public Int32 ValueInt { get; set; }
        public float FloatValue { get; set; }
        public string ValueString { get; set; }

        /// <summary>
        /// Appends the value field that matches ParameterType; Byte, Short and Int all print
        /// ValueInt.
        /// </summary>
        public override string ToString()
        {
            string str = string.Format("Number: {0} Type: {1}  ", Number, ParameterType);
            switch (ParameterType)
            {
                case DeviceParameterType.FloatValue:
                    str += FloatValue.ToString("0.000");
                    break;
                case DeviceParameterType.StringValue:
                    str +=  ValueString;
                    break;
                default:
                    str += ValueInt;
                    break;
            }
            return str;
        }
    }

    public class ParametersSerializer
    {
        public static List<ParameterInfo> Deserialize(byte[] data)
        {
            List<ParameterInfo> parameters = new List<ParameterInfo>();

            // At least the 4-byte count plus one more byte is required; shorter input is rejected.
            if(data==null || data.Length<5)
                throw new ArgumentException("Входной массив пустой");

            int index = 0;

            Int32 numParams = BitConverter.ToInt32(data, index);
            index += 4;

            // Counts from 1 to 1024 are accepted. A negative count passes this check, runs the
            // loop zero times and returns an empty list.
            if (numParams == 0 || numParams > 1024)
                throw new ArgumentException("Заданной кол-во параметров не поддерживается");

            for (int i = 0; i < numParams; i++)
            {
                ParameterInfo pinfo = new ParameterInfo();

                // Read as signed, so a stored 0xFFFF becomes -1.
                pinfo.Number = BitConverter.ToInt16(data, index);
                index += 2;

                int type = data[index++];

                if (!Enum.IsDefined(typeof(DeviceParameterType), type))
                    throw new ArgumentException(string.Format("Тип параметра {0} не поддерживается", type));

                pinfo.ParameterType = (DeviceParameterType)type;
                switch (pinfo.ParameterType)
                {
                    case DeviceParameterType.ByteValue:
                        // Byte values are unsigned, 0 to 255.
                        pinfo.ValueInt = data[index++];
                        break;
                    case DeviceParameterType.ShortValue:
                        pinfo.ValueInt = BitConverter.ToInt16(data, index);
                        index += 2;
                        break;
                    case DeviceParameterType.IntValue:
                        pinfo.ValueInt = BitConverter.ToInt32(data, index);
                        index += 4;
                        break;
                    case DeviceParameterType.FloatValue:
                        pinfo.FloatValue = BitConverter.ToSingle(data, index);
                        index += 4;
                        break;
                    case DeviceParameterType.StringValue:
                        // A length byte of 1 to 32 comes before the text. The bytes are decoded as
                        // ASCII, so any byte above 0x7F becomes '?'.
                        byte length = data[index++];
                        if (length == 0 || length > 32)
                            throw new ArgumentException("Не корректная длина строкового параметра");
                        pinfo.ValueString = Encoding.ASCII.GetString(data, index, length);
                        index += length;
                        break;
                }

                parameters.Add(pinfo);
            }

            return parameters;
        }

        /// <summary>
        /// Writes the same layout Deserialize reads. Throws on a null or empty list, more than 1024
        /// entries, or a string value that is null, empty or longer than 32 characters.
        /// </summary>
        public static byte[] Serialize(List<ParameterInfo> parameters)
        {
            if(parameters==null || parameters.Count==0 || parameters.Count > 1024)
                throw new ArgumentException("Некорректное кол-во параметров");

            byte[] data = BitConverter.GetBytes(parameters.Count);

            foreach (var param in parameters)
            {
                // The number is cut to 16 bits, so 70000 is written as 4464 (70000 − 65536).
                byte[] rec = BitConverter.GetBytes((ushort)param.Number);
                rec = rec.Concat(new byte[] { (byte)param.ParameterType }).ToArray();
                switch (param.ParameterType)
                {
                    case DeviceParameterType.ByteValue:
                        // Only the low byte is kept, so ValueInt 300 is written as 44.
                        rec = rec.Concat(new byte[] { (byte)param.ValueInt }).ToArray();
                        break;
                    case DeviceParameterType.ShortValue:
                        rec = rec.Concat(BitConverter.GetBytes((short)param.ValueInt)).ToArray();
                        break;
                    case DeviceParameterType.IntValue:
                        rec = rec.Concat(BitConverter.GetBytes(param.ValueInt)).ToArray();
                        break;
                    case DeviceParameterType.FloatValue:
                        rec = rec.Concat(BitConverter.GetBytes(param.FloatValue)).ToArray();
                        break;
                    case DeviceParameterType.StringValue:
                        // The length is checked in characters. ASCII encoding gives one byte per
                        // character, so the length byte matches the bytes that follow, and
                        // non-ASCII characters are written as '?'.
                        if (param.ValueString == null || param.ValueString.Length == 0 || param.ValueString.Length > 32)
                            throw new ArgumentException("Длина строкового параметра имеет недопустимую длину");
                        rec = rec.Concat(new byte[] { (byte)param.ValueString.Length }).ToArray();
                        rec = rec.Concat(Encoding.ASCII.GetBytes(param.ValueString)).ToArray();
                        break;
                    // Reached only for an undefined type value; the record then has just the
                    // number and type bytes.
                    default:
                        break;
                }
                // Records are appended in list order after the count.
                data = data.Concat(rec).ToArray();
            }

            return data;
        }
    }
}
