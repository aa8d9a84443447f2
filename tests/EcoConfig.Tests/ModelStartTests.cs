/*
 * Checks the parameter lists a new `EcoControllerModel` loads once
 * `ParametersDescriptions.Initialize` has run. Per-channel total 119 must be an address parameter,
 * and ratio 162 must be in the adjust list. No parameter may carry a tab, 8 must not be in the
 * adjust list, and 275 must not be loaded. The descriptions table must hold text for 8 and none
 * for 162.
 */
using System.Linq;
using Eco.Models;
using Xunit;

namespace EcoConfig.Tests
{
    public class ModelStartTests
    {
        [Fact]
        public void NewModelLoadsTheShippedParameters()
        {
            ParametersDescriptions.Initialize();
            var model = new EcoControllerModel();

            Assert.Contains(model.ParamList, p => p.DeviceParameterNumber == 119 && p.IsAddressParameter);
            Assert.Contains(model.AdjustParamList, p => p.DeviceParameterNumber == 162);
            Assert.DoesNotContain(model.ParamList, p => p.Tab != null);
            Assert.DoesNotContain(model.AdjustParamList, p => p.DeviceParameterNumber == 8);
            Assert.Equal("Сетевой адрес контроллера", ParametersDescriptions.Descr[8]);
            Assert.False(ParametersDescriptions.Descr.ContainsKey(162));
            Assert.DoesNotContain(model.ParamList, p => p.DeviceParameterNumber == 275);
        }
    }
}
