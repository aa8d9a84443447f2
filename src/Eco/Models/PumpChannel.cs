/*
 * Builds the fixed list of twelve pump channels, six labelled side A and six side B, each with a
 * running index and the number of the parameter paired with it.
 */
using System.Collections.Generic;

namespace Eco.Models
{
    public class PumpChannel
    {
        public string Descr { get; set; }
        public int Idx { get; set; }
        public int HasValidParamNo { get; set; }

        /// <summary>
        /// Each call returns a new list. Idx runs 0–11 in list order and HasValidParamNo is always
        /// 101 plus Idx; for example, Idx 7 pairs with parameter 108.
        /// </summary>
        public static List<PumpChannel> Configure()
        {
            return new List<PumpChannel>
            {
                new PumpChannel { Descr = "Сторона A, РК 1", Idx = 0, HasValidParamNo = 101 },
                new PumpChannel { Descr = "Сторона A, РК 2", Idx = 1, HasValidParamNo = 102 },
                new PumpChannel { Descr = "Сторона A, РК 3", Idx = 2, HasValidParamNo = 103 },
                new PumpChannel { Descr = "Сторона A, РК 4", Idx = 3, HasValidParamNo = 104 },
                new PumpChannel { Descr = "Сторона A, РК 5", Idx = 4, HasValidParamNo = 105 },
                new PumpChannel { Descr = "Сторона A, РК 6", Idx = 5, HasValidParamNo = 106 },

                new PumpChannel { Descr = "Сторона B, РК 1", Idx = 6, HasValidParamNo = 107 },
                new PumpChannel { Descr = "Сторона B, РК 2", Idx = 7, HasValidParamNo = 108 },
                new PumpChannel { Descr = "Сторона B, РК 3", Idx = 8, HasValidParamNo = 109 },
                new PumpChannel { Descr = "Сторона B, РК 4", Idx = 9, HasValidParamNo = 110 },
                new PumpChannel { Descr = "Сторона B, РК 5", Idx = 10, HasValidParamNo = 111 },
                new PumpChannel { Descr = "Сторона B, РК 6", Idx = 11, HasValidParamNo = 112 },
            };
        }
    }
}
