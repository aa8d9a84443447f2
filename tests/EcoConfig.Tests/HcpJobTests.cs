using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Eco.Models;
using Eco.Models.Parameters;
using Eco.ViewModels;
using EcoConfig.Stubs;
using EcoConfigurationModel;
using Xunit;

namespace EcoConfig.Tests
{
    public class HcpJobTests
    {
        // A controller on the configuration protocol: side A hose 1 at address 1, side B hose 1 at address 2
        private static StandInController Eco5(bool switched = true)
        {
            var c = Controller.TwoHoses();
            c.Parameters[997] = 1005;
            c.InHcp = switched;
            foreach (var (number, value) in new[] { (0, 2540), (4, 0), (113, 0), (123, 1), (150, 1000), (20, 1), (26, 2), (119, 5000), (125, 7000) })
                c.HcpParameters[number] = new ParameterInfo { Number = number, ParameterType = DeviceParameterType.IntValue, ValueInt = value };
            foreach (var number in new[] { 21, 22, 23, 24, 25, 27, 28, 29, 30, 31 })
                c.HcpParameters[number] = new ParameterInfo { Number = number, ParameterType = DeviceParameterType.ByteValue, ValueInt = 0 };
            return c;
        }

        [Fact]
        public async Task ReadParametersSwitchesToTheConfigurationProtocolAndReadsItsList()
        {
            using var c = Eco5(switched: false);
            var model = new EcoControllerModel(true);

            var result = await model.ReadParameters(model.ParamList, c.PortName, Controller.Baud, 1);

            Assert.True(result.res, result.answer);
            Assert.True(c.InHcp);
            Assert.Equal("2540", model.ParamList.Single(p => p.DeviceParameterNumber == 0).Value.GetString());
            Assert.Equal(1000, model.ParamList.Single(p => p.DeviceParameterNumber == 150).Value.Get());
            // Number 119 appears once per side. Side A shows 119's 5000 and side B shows 125's
            // 7000, both with two decimals.
            var totals = model.ParamList.Where(p => p.DeviceParameterNumber == 119).ToDictionary(p => p.Descr, p => p.Value.GetString());
            Assert.Equal("50.00", totals["Суммарный счётчик Ст. A Рк. 1"]);
            Assert.Equal("70.00", totals["Суммарный счётчик Ст. B Рк. 1"]);
            Assert.DoesNotContain(model.ParamList, p => p.DeviceParameterNumber == 8);
        }

        [Fact]
        public async Task WriteParametersChangesTheControllersValuesAndRestartsIt()
        {
            using var c = Eco5();
            var model = new EcoControllerModel(true);
            await model.ReadParameters(model.ParamList, c.PortName, Controller.Baud, 1);
            ((IntValue)model.ParamList.Single(p => p.DeviceParameterNumber == 150).Value).Value = 1100;

            var result = await model.WriteParameters(model.ParamList, c.PortName, Controller.Baud, 1, "123456", true);

            Assert.True(result.res, result.answer);
            Assert.Equal(1100, c.HcpParameters[150].ValueInt);
            Assert.Equal(1, c.Restarts);
            Assert.False(model.ParamList.Single(p => p.DeviceParameterNumber == 150).Value.IsModified);
        }

        [Fact]
        public async Task WriteParametersWithAWrongPasswordGivesTheControllersError()
        {
            using var c = Eco5();
            var model = new EcoControllerModel(true);
            await model.ReadParameters(model.ParamList, c.PortName, Controller.Baud, 1);
            ((IntValue)model.ParamList.Single(p => p.DeviceParameterNumber == 150).Value).Value = 1100;

            // A wrong password gives the controller's error text, leaves 150 at 1000 and does not
            // restart the controller.
            var result = await model.WriteParameters(model.ParamList, c.PortName, Controller.Baud, 1, "654321", true);

            Assert.Equal((false, "Ошибка установки параметра: неправильный пароль для проведения операции"), result);
            Assert.Equal(1000, c.HcpParameters[150].ValueInt);
            Assert.Equal(0, c.Restarts);
        }

        [Fact]
        public async Task ReadEventsShowsTheConfigurationProtocolsLog()
        {
            using var c = Eco5();
            var at = new DateTime(2026, 1, 2, 3, 4, 5);
            c.HcpEvents.Add(new StandInHcpEvent { Type = EventTypes.EVT_POWER_ON, Time = at });
            c.HcpEvents.Add(new StandInHcpEvent { Type = EventTypes.EVT_CHANGE_PARAMETERS_SUCCCESS, Time = at.AddHours(1), ParameterNumber = 150, OldValue = 1000, NewValue = 1100 });
            c.HcpEvents.Add(new StandInHcpEvent { Type = EventTypes.EVT_ERROR_OCCURED, Time = at.AddHours(2), ErrorCode = 5, Side = 1, Channel = 0 });
            var list = new ObservableCollection<EventBaseVM>();

            var result = await new EcoControllerModel(true).ReadAllEvents(c.PortName, Controller.Baud, 1, list);

            Assert.True(result.Result, result.Description);
            Assert.All(list, e => Assert.IsType<EventEco5VM>(e));
            // The list holds the newest event first: the error added last is entry 1, and the
            // power-on added first is entry 3.
            Assert.Equal(new[] { 1, 2, 3 }, list.Select(e => e.Number));
            // Side 1 is shown as side B, and channel 0 is shown as hose 1. Error code 5 is shown
            // with its text.
            Assert.Equal(("Ошибка", "Ст. B Рукав: 1", "E-5 (отпуск прерван из-за отсутствия налива продукта )"), (list[0].EventType, list[0].Hose, list[0].Description));
            Assert.Equal(("Изменение параметра", "Номер параметра: 150\r\n Пред. значение: 1000\r\n Новое значение: 1100"), (list[1].EventType, list[1].Description));
            Assert.Equal(("Включение питания контроллера", "2026-01-02 03:04:05"), (list[2].EventType, list[2].Date));
        }

        [Fact]
        public async Task ClockIsReadAndCorrectedOverTheConfigurationProtocol()
        {
            using var c = Eco5();
            c.Clock = new DateTime(2026, 5, 6, 7, 8, 9);
            var model = new EcoControllerModel(true);

            var result = await model.GetDateTime(c.PortName, Controller.Baud, 1);
            var wrong = await model.CorrectDateTime(c.PortName, Controller.Baud, 1, "654321");
            var correct = await model.CorrectDateTime(c.PortName, Controller.Baud, 1, "123456");

            Assert.Equal((true, (string)null, new DateTime(2026, 5, 6, 7, 8, 9)), result);
            Assert.False(wrong.result);
            Assert.True(correct.result, correct.description);
            // The corrected clock is within two minutes of the test machine's time.
            Assert.True(Math.Abs((DateTime.Now - c.Clock).TotalMinutes) < 2);
        }
    }
}
