/*
 * Parses the sensor accelerometer diagnostic reply into 12 lists of 4 readings each. Each of the
 * 48 slots is a status byte followed by signed 16-bit X, Y and Z values. A slot with status 0
 * becomes null, and any other status gives a reading with State true.
 */
using System;
using System.Collections.Generic;

namespace EcoConfigurationModel
{
    public class SensorAccelerometerData
    {
        public bool State;
        public int X;
        public int Y;
        public int Z;

        static public List<List<SensorAccelerometerData>> Deserialize(byte[] data)
        {
            int index = 0;

            List<List<SensorAccelerometerData>> datalist = new List<List<SensorAccelerometerData>>();

            // 12 groups × 4 slots × 7 bytes = 336, so any other length is rejected.
            if (data == null || data.Length != 336)
                throw new ArgumentException("data length is invalid");

            for (int i = 0; i < 12; i++)
            {
                List<SensorAccelerometerData> sdata = new List<SensorAccelerometerData>();
                for (int j = 0; j < 4; j++)
                {
                    byte status = data[index++];

                    if (status == 0)
                        sdata.Add(null);
                    else
                        sdata.Add(new SensorAccelerometerData() { State = true, X = BitConverter.ToInt16(data, index),
                            Y = BitConverter.ToInt16(data, index + 2), Z = BitConverter.ToInt16(data, index + 4) });
                    // Advancing by 6 even for null slots keeps every slot at 7 bytes.
                    index += 6;
                }

                datalist.Add(sdata);
            }
            
            return datalist;
        }
    }
}
