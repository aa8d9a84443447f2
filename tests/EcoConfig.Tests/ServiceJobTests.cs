/*
 * Tests for EcoControllerModel's service functions, each run against its own controller from
 * Controller.TwoHoses, reached through its port name at Controller.Baud. Each test calls the
 * model, then checks both the returned tuple and what the controller recorded: broadcasts, writes,
 * parameters, channel totals or its clock. Refusal cases check the exact message and default
 * fields, and some also check that the controller's state was left unchanged.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Eco.Models;
using Xunit;

namespace EcoConfig.Tests
{
    public class ServiceJobTests
    {
        [Fact]
        public async Task BroadcastsReachTheBusWithTheirValue()
        {
            // The using declaration disposes the controller when the test ends, so no test reuses
            // another's port or recorded state.
            using var c = Controller.TwoHoses();
            var model = new EcoControllerModel();

            await model.BroadcastShowID(c.PortName, Controller.Baud, true);
            await model.BroadcastTestDisplay(c.PortName, Controller.Baud, false);
            await model.BroadcastShowTotals(c.PortName, Controller.Baud, true);
            await model.BroadcastBacklLight(c.PortName, Controller.Baud, false);
            var result = await model.BroadcastEnableBMU(c.PortName, Controller.Baud, true);

            Assert.True(result.res);
            // Broadcasts can be recorded after the awaited calls return, so this waits for all
            // five instead of counting at once.
            await Wait.Until(() => c.Broadcasts.Count == 5);
            // Each broadcast is checked as a parameter character and a value character, in call
            // order: show-ID with true gives ('1','1'), and test-display with false gives
            // ('2','0').
            Assert.Equal(new[] { ('1', '1'), ('2', '0'), ('3', '1'), ('0', '0'), ('6', '1') }, c.Broadcasts.Select(b => ((char)b.Param, (char)b.Value)));
        }

        [Fact]
        public async Task ChipIdIsShownInPairs()
        {
            using var c = Controller.TwoHoses();

            var result = await new EcoControllerModel().GetChipID(c.PortName, Controller.Baud, 1);

            // The chip ID is twelve bytes in hex, each followed by a space, so the string ends
            // with a trailing space.
            Assert.Equal((true, (string)null, "33 00 28 0A 51 35 32 31 38 35 37 33 "), result);
        }

        [Fact]
        public async Task PasswordResetPinIsTheOneTheControllerDerives()
        {
            using var c = Controller.TwoHoses();

            var result = await new EcoControllerModel().RequestOTP(c.PortName, Controller.Baud, 1);

            Assert.True(result.res, result.answer);
            Assert.Equal("33 00 28 0A 51 35 32 31 38 35 37 33 ", result.id);
            // The pin must match the value the controller holds as parameter 275.
            Assert.Equal(c.Parameters[275], result.code);
            // This rules out a pin that only matches because both sides left it at zero.
            Assert.NotEqual(0, result.code);
        }

        [Fact]
        public async Task PasswordResetPinRefusedByTheController()
        {
            using var c = Controller.TwoHoses();
            c.RefuseOtp = true;

            var result = await new EcoControllerModel().RequestOTP(c.PortName, Controller.Baud, 1);

            // On refusal the id is null and the code is zero.
            Assert.Equal((false, "Ошибка получения пин-кода для восстановления пароля.", (string)null, 0), result);
        }

        [Fact]
        public async Task DeviceIdIsRead()
        {
            using var c = Controller.TwoHoses();
            c.DeviceId = 4321;

            var result = await new EcoControllerModel().UnicastReadID(c.PortName, Controller.Baud);

            Assert.Equal((true, (string)null, 4321), result);
        }

        [Fact]
        public async Task ChannelAddressByIdIsWrittenAndReadBack()
        {
            using var c = Controller.TwoHoses();
            var model = new EcoControllerModel();

            var before = await model.UnicastReadAddressByID(c.PortName, Controller.Baud, 1234, 6);
            var write = await model.UnicastWriteAddressByID(c.PortName, Controller.Baud, 1234, 6, 9, 0);
            var after = await model.UnicastReadAddressByID(c.PortName, Controller.Baud, 1234, 6);
            // Reading with a different id fails, so the address is only reachable under the id it
            // was written for.
            var otherId = await model.UnicastReadAddressByID(c.PortName, Controller.Baud, 1111, 6);

            Assert.Equal(2, before.addr);
            Assert.True(write.res);
            Assert.Equal((true, (string)null, 9), after);
            Assert.False(otherId.res);
        }

        [Fact]
        public async Task TotalCounterIsWrittenAndReadBack()
        {
            using var c = Controller.TwoHoses();
            var model = new EcoControllerModel();

            // The surrounding spaces and the comma decimal separator are accepted, giving 1234.56.
            var total = model.ValidateTotal(" 1234,56 ");
            var result = await model.WriteTotal(c.PortName, Controller.Baud, 2, total.total);

            Assert.True(result.res, result.answer);
            // The controller stores hundredths, so 1234.56 becomes 123456.
            Assert.Equal(123456, c.Channel(2).Total);
            // Reading the total back through PumpService confirms it by a second path.
            Assert.Equal((true, 123456L), await new PumpService(c.PortName, Controller.Baud).ReadTotal(2));
        }

        [Fact]
        public void TotalCounterValuesOutsideTheCounterAreRefused()
        {
            var model = new EcoControllerModel();

            Assert.Equal((false, "Значение \"abc\" не является числом.", 0m), model.ValidateTotal("abc"));
            // Zero is below the lower limit of 0.01.
            Assert.Equal((false, "Значение \"0\" должно быть в диапазоне от 0.01 до 999999.99", 0m), model.ValidateTotal("0"));
            // One million is above the upper limit of 999999.99, the largest value in hundredths
            // that the counter takes.
            Assert.Equal((false, "Значение \"1000000\" должно быть в диапазоне от 0.01 до 999999.99", 0m), model.ValidateTotal("1000000"));
            // Empty input gets its own message, not the not-a-number one.
            Assert.Equal((false, "Новое значение счётчика не указано.", 0m), model.ValidateTotal(""));
        }

        [Fact]
        public async Task ControllerClockIsReadThenCorrected()
        {
            using var c = Controller.TwoHoses();
            var model = new EcoControllerModel();

            var time = await model.GetDateTime(c.PortName, Controller.Baud, 1);
            // "123456" is the password this controller accepts.
            var result = await model.CorrectDateTime(c.PortName, Controller.Baud, 1, "123456");

            Assert.Equal((true, (string)null, new DateTime(2026, 3, 15, 10, 20, 0)), time);
            Assert.True(result.result, result.description);
            // The correction sets the controller clock to the local time, and two minutes allows
            // for how long the test runs.
            Assert.True(Math.Abs((DateTime.Now - c.Clock).TotalMinutes) < 2);
        }

        [Fact]
        public async Task ClockCorrectionWithAWrongPasswordIsRefused()
        {
            using var c = Controller.TwoHoses();

            var result = await new EcoControllerModel().CorrectDateTime(c.PortName, Controller.Baud, 1, "654321");

            Assert.Equal((false, "Ошибка коррекции времени, проверьте правильность ввода пароля"), result);
            // After a refused correction, the clock still shows its starting value.
            Assert.Equal(new DateTime(2026, 3, 15, 10, 20, 0), c.Clock);
        }

        [Fact]
        public async Task ClockCorrectionNeedsASixDigitPassword()
        {
            using var c = Controller.TwoHoses();

            var result = await new EcoControllerModel().CorrectDateTime(c.PortName, Controller.Baud, 1, "12345");

            Assert.Equal((false, "Пароль должен состоять из 6 цифр"), result);
            // A five-digit password is refused before anything is written to the controller.
            Assert.Empty(c.Writes);
        }
    }
}
