using System.Threading.Tasks;
using Eco.Models;
using Eco.Models.Pump;
using Xunit;

namespace EcoConfig.Tests
{
    public class FillingJobTests
    {
        [Fact]
        public async Task FindPumpsAnswersForTheControllersAddressesWithTheirTransaction()
        {
            using var c = Controller.TwoHoses();
            // These three per-channel parameters are set to values other than those `TwoHoses`
            // gives them before the pumps are polled.
            foreach (var address in new[] { 1, 2 })
            {
                c.ChannelParameters[(address, 34)] = 8;
                c.ChannelParameters[(address, 35)] = 6;
                c.ChannelParameters[(address, 36)] = 6;
            }
            var ch = c.Channel(2);
            (ch.Volume, ch.Amount, ch.Price) = (1234, 567890, 46020);
            using var pump = new PumpIssueModel(c.PortName, Controller.Baud);

            Assert.True(await pump.Poll(1));
            Assert.True(await pump.Poll(2));
            Assert.False(await pump.Poll(3));
            var status = await pump.Status(2);

            Assert.True(status.Ok, status.Error);
            Assert.Equal((1234, 567890, 46020, LorrerenStatus.NOZZLE_DOWN), (status.Volume, status.Amount, status.Price, status.Status));
        }

        [Fact]
        public async Task FillingRunsFromSetupToReset()
        {
            using var c = Controller.TwoHoses();
            using var pump = new PumpIssueModel(c.PortName, Controller.Baud);

            // Arguments are the address, price 1234, volume 1000 and false for a volume target. A
            // (true, null) tuple means the command was accepted with no error text.
            Assert.Equal((true, (string)null), await pump.Setup(1, 1234, 1000, false));
            Assert.Equal(LorrerenStatus.SANCTION, (await pump.Status(1)).Status);
            Assert.Equal((true, (string)null), await pump.Start(1));
            Assert.Equal(LorrerenStatus.ISSUE, (await pump.Status(1)).Status);
            c.Complete(1);
            var done = await pump.Status(1);
            // 1000 × 1234 / 100 = 12340, the amount for the delivered volume at that price.
            Assert.Equal((LorrerenStatus.ISSUE_COMPLITE_NORM, 1000, 12340, 1234), (done.Status, done.Volume, done.Amount, done.Price));
            Assert.Equal((true, (string)null), await pump.Reset(1));
            Assert.Equal(LorrerenStatus.NOZZLE_DOWN, (await pump.Status(1)).Status);
            // The total was 123456 + 1 = 123457 for address 1 in `TwoHoses`, and the completed
            // 1000 is added to it.
            Assert.Equal((true, (string)null, 123457L + 1000), await pump.Total(1));
        }

        [Fact]
        public async Task FillingByMoneyStopsDuringTheIssue()
        {
            using var c = Controller.TwoHoses();
            using var pump = new PumpIssueModel(c.PortName, Controller.Baud);
            // With true, the target 10000 is taken as money, as the channel's `TargetMoney` shows
            // below.
            await pump.Setup(1, 5000, 10000, true);
            await pump.Start(1);
            // Only 40 is delivered before the stop: 40 × 5000 / 100 = 2000 is the amount read
            // back.
            c.Channel(1).Volume = 40;

            Assert.Equal((true, (string)null), await pump.Stop(1));
            var stopped = await pump.Status(1);

            Assert.Equal((LorrerenStatus.ISSUE_COMPLITE_NORM, 40, 2000), (stopped.Status, stopped.Volume, stopped.Amount));
            Assert.Equal(10000, c.Channel(1).TargetMoney);
        }

        [Fact]
        public async Task FillingContinuesAfterCompletion()
        {
            using var c = Controller.TwoHoses();
            using var pump = new PumpIssueModel(c.PortName, Controller.Baud);
            await pump.Setup(2, 1234, 500, false);
            await pump.Start(2);
            c.Complete(2);

            // After a completed issue, `Continue` brings the hose back to SANCTION rather than
            // nozzle-down.
            Assert.Equal((true, (string)null), await pump.Continue(2));
            Assert.Equal(LorrerenStatus.SANCTION, (await pump.Status(2)).Status);
        }

        [Fact]
        public async Task OverflowCompletionReadsAsOverflow()
        {
            using var c = Controller.TwoHoses();
            using var pump = new PumpIssueModel(c.PortName, Controller.Baud);
            await pump.Setup(1, 1234, 1000, false);
            await pump.Start(1);
            c.Complete(1, overflow: true);

            Assert.Equal(LorrerenStatus.ISSUE_COMPLITE_OVF, (await pump.Status(1)).Status);
        }

        [Fact]
        public async Task SetupDuringAnIssueIsRefused()
        {
            using var c = Controller.TwoHoses();
            using var pump = new PumpIssueModel(c.PortName, Controller.Baud);
            await pump.Setup(1, 1234, 1000, false);
            await pump.Start(1);

            // While hose 1 is issuing, both a new setup and a second start get the controller's
            // refusal messages.
            Assert.Equal((false, "Ошибка установки цены. Команда не принята контроллером"), await pump.Setup(1, 1234, 2000, false));
            Assert.Equal((false, "Ошибка пуска насоса.Команда не принята контроллером"), await pump.Start(1));
        }

        [Fact]
        public async Task BmuOrderIsSanctionedWithItsDose()
        {
            using var c = Controller.TwoHoses();
            c.Channel(1).Status = LorrerenStatus.ALTERNATIVE;
            c.Channel(1).Dose = 1500;
            using var pump = new PumpIssueModel(c.PortName, Controller.Baud);

            Assert.Equal((true, 1500, (string)null), await pump.Sanction(1));
            Assert.Equal(LorrerenStatus.SANCTION, (await pump.Status(1)).Status);
            Assert.Equal(1500, c.Channel(1).TargetVolume);
        }

        [Fact]
        public async Task RefusedRequestsAreNotTakenForAnswers()
        {
            using var c = Controller.TwoHoses();
            c.Channel(1).Status = LorrerenStatus.ALTERNATIVE;
            c.Channel(1).Dose = 1500;
            c.Refuses.AddRange(new byte[] { 0x35, 0x36, (byte)'X' });
            using var pump = new PumpIssueModel(c.PortName, Controller.Baud);

            var status = await pump.Status(1);
            Assert.Equal((false, "Команда не принята. Ответ ТРК: 0x15"), (status.Ok, status.Error));
            // A refused dose read fails the sanction and leaves the channel in ALTERNATIVE status.
            Assert.Equal((false, 0, "Ошибка санкционирования налива. Не удалось прочитать дозу с БМУ"), await pump.Sanction(1));
            Assert.Equal(LorrerenStatus.ALTERNATIVE, c.Channel(1).Status);
            // A refused total request gives the refusal text and a total of 0.
            Assert.Equal((false, "Команда не принята. Ответ ТРК: 0x15", 0L), await pump.Total(1));
        }
    }
}
