using System.Linq;
using EcoConfig.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EcoConfig.Tests
{
    // A controller on the stand-in's line, set up as the tests' jobs find it in the field.
    static class Controller
    {
        public const int Baud = 4800;

        /// <summary>One extension unit in separated mode: side A hose 1 at address 1, side B hose 1 at address 2.</summary>
        public static StandInController TwoHoses()
        {
            var c = new StandInController();
            c.AddressA[0] = 1;
            c.AddressB[0] = 2;
            c.Modes[0] = 1;
            c.Parameters[0] = 1632;
            c.Parameters[4] = 0;
            c.Parameters[8] = 1;
            c.Parameters[113] = 0;
            c.Parameters[123] = 1;
            c.Parameters[150] = 1000;
            c.Parameters[18] = 0;
            c.Parameters[57] = 0;
            c.Parameters[101] = 1000;
            c.Parameters[162] = 10000;
            c.Parameters[194] = 1000;
            c.Parameters[195] = 1000;
            c.Parameters[186] = 10000;
            c.Parameters[187] = 10000;
            c.Parameters[196] = 1000;
            c.Parameters[197] = 1000;
            // Both hoses get the same channel settings; only the totals differ by address.
            foreach (var address in new[] { 1, 2 })
            {
                c.ChannelParameters[(address, 34)] = 7;
                c.ChannelParameters[(address, 35)] = 6;
                c.ChannelParameters[(address, 36)] = 4;
                // The total for address 1 starts at 123457, which the filling test adds its
                // dispensed volume to.
                c.Channel(address).Total = 123456 + address;
            }
            return c;
        }
    }
}

namespace EcoConfig.Tests
{
    static class Wait
    {
        /// <summary>Waits for the stand-in to have handled what gets no answer.</summary>
        public static async System.Threading.Tasks.Task Until(System.Func<bool> done)
        {
            // Gives up after 100 tries of 20 ms, about 2 s. The final assert then fails the test
            // instead of letting it hang.
            for (int i = 0; i < 100 && !done(); i++)
                await System.Threading.Tasks.Task.Delay(20);
            Assert.True(done());
        }
    }
}
