using System.Linq;
using System.Threading.Tasks;
using Eco.Models;
using Eco.Models.Parameters;
using Xunit;

namespace EcoConfig.Tests
{
    public class ParameterJobTests
    {
        /// <summary>
        /// Looks the number up in both lists. `Single` throws if the number is missing or appears
        /// more than once, and the cast fails if the value is not an `IntValue`.
        /// </summary>
        private static IntValue Int(EcoControllerModel model, int number) =>
            (IntValue)model.ParamList.Concat(model.AdjustParamList).Single(p => p.DeviceParameterNumber == number).Value;

        [Fact]
        public async Task ReadParametersShowsTheControllersValuesPerChannel()
        {
            using var c = Controller.TwoHoses();
            c.Channel(1).Dose = 2500;
            var model = new EcoControllerModel();
            model.ReloadParameters();

            var result = await model.ReadParameters(model.ParamList, c.PortName, Controller.Baud, 1);

            Assert.True(result.res, result.answer);
            // The read's data is channel 1's dose of 2500.
            Assert.Equal(2500, result.data);
            Assert.Equal("1632", model.ParamList.Single(p => p.DeviceParameterNumber == 0).Value.GetString());
            // Option parameters show their text: 0 and 1 give the texts checked here.
            Assert.Equal("Выкл", model.ParamList.Single(p => p.DeviceParameterNumber == 113).Value.GetString());
            Assert.Equal("Раздельные каналы", model.ParamList.Single(p => p.DeviceParameterNumber == 123).Value.GetString());
            Assert.Equal(1000, Int(model, 150).Value);
            var digits = model.ParamList.Where(p => p.DeviceParameterNumber == 35).ToList();
            // A per-channel parameter appears once for each channel, named by side and hose.
            Assert.Equal(new[] { "Разрядность объёма Ст. A Рк. 1", "Разрядность объёма Ст. B Рк. 1" }, digits.Select(p => p.Descr).OrderBy(a => a));
            // 119 is not in the controller's table: the totals come from the total request, per channel
            var totals = model.ParamList.Where(p => p.DeviceParameterNumber == 119).ToDictionary(p => p.Address.Value, p => p.Value.GetString());
            // The totals 123457 and 123458 from `TwoHoses` are shown with two decimals.
            Assert.Equal("1234.57", totals[1]);
            Assert.Equal("1234.58", totals[2]);
        }

        [Fact]
        public async Task ReadParametersKeepsAValueOutsideTheOptionsWithoutText()
        {
            using var c = Controller.TwoHoses();
            // 7 is not one of 123's options, so the value keeps no text and raises no warning.
            c.Parameters[123] = 7;
            var model = new EcoControllerModel();

            var result = await model.ReadParameters(model.ParamList, c.PortName, Controller.Baud, 1);
            var mode = model.ParamList.Single(p => p.DeviceParameterNumber == 123).Value;

            Assert.True(result.res, result.answer);
            Assert.Null(mode.GetString());
            Assert.Null(mode.WarningPresent());
        }

        [Fact]
        public async Task ReadParametersFromAnAddressNobodyHasGivesTheError()
        {
            using var c = Controller.TwoHoses();
            var model = new EcoControllerModel();

            // Address 5 has nothing on the line, so the read fails with the no-answer message
            // naming that address.
            var result = await model.ReadParameters(model.ParamList, c.PortName, Controller.Baud, 5);

            Assert.False(result.res);
            Assert.StartsWith("Нет ответа от запрашиваемого устройства. Адрес: 5.", result.answer);
        }

        [Fact]
        public async Task WriteParametersWritesTheChangedValueAndReadsItBack()
        {
            using var c = Controller.TwoHoses();
            var model = new EcoControllerModel();
            await model.ReadParameters(model.ParamList, c.PortName, Controller.Baud, 1);
            Int(model, 150).Value = 1200;

            var result = await model.WriteParameters(model.ParamList, c.PortName, Controller.Baud, 1, "123456", true);

            Assert.True(result.res, result.answer);
            Assert.Equal(1200, c.Parameters[150]);
            // Only the changed 150 is written. It is followed by number 999 with the password's
            // digits as its value.
            Assert.Equal(new[] { (1, 150, 1200), (1, 999, 123456) }, c.Writes);
            Assert.False(Int(model, 150).IsModified);
        }

        [Fact]
        public async Task WriteParametersRefusals()
        {
            using var c = Controller.TwoHoses();
            var model = new EcoControllerModel();
            await model.ReadParameters(model.ParamList, c.PortName, Controller.Baud, 1);

            // With nothing changed, the write stops with the "no changed parameters" message.
            var nothing = await model.WriteParameters(model.ParamList, c.PortName, Controller.Baud, 1, "123456", true);
            Assert.Equal((false, "Нет измененных параметров!"), nothing);

            Int(model, 150).Value = 1200;
            // A password that is not six digits is refused before anything is sent.
            var shortPassword = await model.WriteParameters(model.ParamList, c.PortName, Controller.Baud, 1, "12345a", true);
            Assert.Equal((false, "Пароль должен состоять из 6 цифр"), shortPassword);

            var wrongPassword = await model.WriteParameters(model.ParamList, c.PortName, Controller.Baud, 1, "654321", true);
            Assert.Equal((false, "Ошибка установки параметра №150 значением 1200, проверьте правильность ввода пароля"), wrongPassword);
            // A direct write request with the wrong password is refused with 0x18, which the model
            // reports as the message above.
            using (var lorreren = new Eco.Models.Pump.LorrerenAsync(c.PortName, Controller.Baud, false))
                Assert.Equal((false, "Команда не принята. Ответ ТРК: 0x18"), lorreren.WriteParamRequest(1, 150, 1200, System.Text.Encoding.ASCII.GetBytes("654321")));

            // Neither refused attempt wrote anything, and 150 stays at 1000.
            Assert.Empty(c.Writes);
            Assert.Equal(1000, c.Parameters[150]);
        }

        [Fact]
        public async Task ReadAdjustParametersShowsRatiosAndTheDose()
        {
            using var c = Controller.TwoHoses();
            c.Channel(1).Dose = 1000;
            c.Parameters[162] = 10125;
            var model = new EcoControllerModel();
            var result = (res: false, answer: "", data: 0);

            // the command reloads and reads at each press: a second read shows the same
            for (int press = 0; press < 2; press++)
            {
                model.ReloadAdjustParameters();
                result = await model.ReadParameters(model.AdjustParamList, c.PortName, Controller.Baud, 1);
            }

            Assert.True(result.res, result.answer);
            Assert.Equal(1000, result.data);
            // firmware 32 and later counts ratios and weights with one more digit
            Assert.Equal("1.0125", model.AdjustParamList.Single(p => p.DeviceParameterNumber == 162).Value.GetString());
            // 1000 is shown as 1.000, with three decimals.
            Assert.Equal("1.000", model.AdjustParamList.Single(p => p.DeviceParameterNumber == 101).Value.GetString());
            Assert.Equal(1000, Int(model, 196).Value);
        }

        [Fact]
        public async Task WriteAdjustParametersWritesTheChangedPulsesPerLitre()
        {
            using var c = Controller.TwoHoses();
            var model = new EcoControllerModel();
            await model.ReadParameters(model.AdjustParamList, c.PortName, Controller.Baud, 1);
            Int(model, 197).Value = 1040;

            // Only 197 changed, so it is written, followed by the password as 999.
            var result = await model.WriteParameters(model.AdjustParamList, c.PortName, Controller.Baud, 1, "123456", true);

            Assert.True(result.res, result.answer);
            Assert.Equal(1040, c.Parameters[197]);
            Assert.Equal(new[] { (1, 197, 1040), (1, 999, 123456) }, c.Writes);
        }

        [Fact]
        public async Task ApplyNewAdjustRatioWritesTheRatioOfTheDeliveredVolume()
        {
            using var c = Controller.TwoHoses();
            c.Channel(1).Dose = 1000;
            var model = new EcoControllerModel();

            // 10.625 l measured for a dose of 10.00 l, 1000 pulses a litre, weight 1.000
            var result = await model.ApplyNewAdjustRatio(c.PortName, Controller.Baud, 1, "123456", 10625, null);

            Assert.Equal((true, "Юстировочный коэффициент успешно изменен"), result);
            Assert.Equal(10625, c.Parameters[162]);
        }

        [Fact]
        public async Task ApplyNewAdjustRatioUsesTheSelectedPipesParameters()
        {
            using var c = Controller.TwoHoses();
            c.Channel(1).Dose = 1000;
            c.Parameters[195] = 2000;
            c.Parameters[197] = 500;
            var model = new EcoControllerModel();

            // Pipe 0 writes its ratio to 186 and pipe 1 writes to 187, and 162 keeps its 10000.
            var pipeA = await model.ApplyNewAdjustRatio(c.PortName, Controller.Baud, 1, "123456", 9375, 0);
            var pipeB = await model.ApplyNewAdjustRatio(c.PortName, Controller.Baud, 1, "123456", 10625, 1);

            Assert.True(pipeA.res && pipeB.res);
            Assert.Equal(9375, c.Parameters[186]);
            Assert.Equal(10625, c.Parameters[187]);
            Assert.Equal(10000, c.Parameters[162]);
        }

        [Fact]
        public async Task ApplyNewAdjustRatioOutsideItsBoundsWritesNothing()
        {
            using var c = Controller.TwoHoses();
            c.Channel(1).Dose = 1000;
            var model = new EcoControllerModel();

            // 11500 falls outside the bounds in the message, so no write is made.
            var result = await model.ApplyNewAdjustRatio(c.PortName, Controller.Baud, 1, "123456", 11500, null);

            Assert.Equal((false, "Расчётный коэффициент не в границах допустимых значений (0.9<x<1.1)"), result);
            Assert.Empty(c.Writes);
        }
    }
}
