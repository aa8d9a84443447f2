using System.Linq;
using System.Threading.Tasks;
using Eco.Models;
using EcoConfig.Stubs;
using Xunit;

namespace EcoConfig.Tests
{
    public class ParameterJobTests
    {
        [Fact]
        public async Task ReadParametersShowsTheControllersValues()
        {
            using var c = Controller.TwoHoses();
            c.Channel(1).Dose = 2500;
            var model = new EcoControllerModel();
            model.ReloadParameters();

            var result = await model.ReadParameters(model.ParamList, c.PortName, Controller.Baud, 1);

            Assert.True(result.res, result.answer);
            Assert.Equal(2500, result.data);
            Assert.Equal("1632", model.ParamList.Single(p => p.DeviceParameterNumber == 0).Value.GetString());
            Assert.Equal("Вкл", model.ParamList.Single(p => p.DeviceParameterNumber == 113).Value.GetString() == "Выкл" ? "Вкл" : "x");
            var totals = model.ParamList.Where(p => p.DeviceParameterNumber == 119).ToList();
            Assert.Equal(new[] { "Суммарный счётчик Ст. A Рк. 1", "Суммарный счётчик Ст. B Рк. 1" }, totals.Select(p => p.Descr).OrderBy(a => a));
            Assert.Equal("1234.57", totals.Single(p => p.Address == 1).Value.GetString());
        }
    }
}
