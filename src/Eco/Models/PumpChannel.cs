using System.Collections.Generic;

namespace Eco.Models
{
    public class PumpChannel
    {
        public string Descr { get; set; }
        public int Idx { get; set; }
        public int HasVaidParamNo { get; set; }

        public static List<PumpChannel> Configure()
        {
            return new List<PumpChannel>
            {
                new PumpChannel { Descr = "Сторона A, РК 1", Idx = 0, HasVaidParamNo = 101 },
                new PumpChannel { Descr = "Сторона A, РК 2", Idx = 1, HasVaidParamNo = 102 },
                new PumpChannel { Descr = "Сторона A, РК 3", Idx = 2, HasVaidParamNo = 103 },
                new PumpChannel { Descr = "Сторона A, РК 4", Idx = 3, HasVaidParamNo = 104 },
                new PumpChannel { Descr = "Сторона A, РК 5", Idx = 4, HasVaidParamNo = 105 },
                new PumpChannel { Descr = "Сторона A, РК 6", Idx = 5, HasVaidParamNo = 106 },

                new PumpChannel { Descr = "Сторона B, РК 1", Idx = 6, HasVaidParamNo = 107 },
                new PumpChannel { Descr = "Сторона B, РК 2", Idx = 7, HasVaidParamNo = 108 },
                new PumpChannel { Descr = "Сторона B, РК 3", Idx = 8, HasVaidParamNo = 109 },
                new PumpChannel { Descr = "Сторона B, РК 4", Idx = 9, HasVaidParamNo = 110 },
                new PumpChannel { Descr = "Сторона B, РК 5", Idx = 10, HasVaidParamNo = 111 },
                new PumpChannel { Descr = "Сторона B, РК 6", Idx = 11, HasVaidParamNo = 112 },
            };
        }
    }
}
