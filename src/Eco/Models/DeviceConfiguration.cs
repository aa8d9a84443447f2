/*
 * Holds an eight-slot device setup, maps an address to a running index across both sides, and
 * names the first setting group that differs between two setups.
 */
using System.Linq;

namespace Eco.Models
{
    public class DeviceConfiguration
    {
        public const int MaxEUs = 8;

        public int DeviceID { get; set; }

        public bool SingleSide { get; set; }

        public EuMode[] EuModes { get; set; } = new EuMode[MaxEUs];

        public int[] AddressA { get; set; } = new int[MaxEUs];

        public int[] AddressB { get; set; } = new int[MaxEUs];

        /// <summary>
        /// Side A indices count up from 0 and side B indices from 6, advancing only past positive
        /// addresses; e.g. A={5,7}, B={9,11}, address 11 gives 7. Within one slot, A is checked
        /// before B.
        /// </summary>
        public int? GetAddressIndex(int address)
        {
            int ai = 0;
            int bi = 6;

            for (int i = 0; i < MaxEUs; i++)
            {
                if (AddressA[i] == address)
                    return ai;
                if (AddressB[i] == address)
                    return bi;

                if (AddressA[i] > 0) ai++;
                if (AddressB[i] > 0) bi++;
            }

            return null;
        }

        public static string Compare(DeviceConfiguration one, DeviceConfiguration sec)
        {
            // The checks run in this order and stop at the first difference, so only one group is
            // reported; DeviceID is not compared, and null means the setups match.
            if (one.SingleSide != sec.SingleSide)
                return "Режим работы контроллера";
            else if (!one.EuModes.SequenceEqual(sec.EuModes))
                return "Режимы работы МР";
            else if (!one.AddressA.SequenceEqual(sec.AddressA))
                return "Адреса рукавов стороны А";
            else if (!one.AddressB.SequenceEqual(sec.AddressB))
                return "Адреса рукавов стороны В";

            return null;
        }
    }
}
