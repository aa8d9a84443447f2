using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Eco.Models;
using Eco.Models.Config;
using Eco.Models.Parameters;
using Newtonsoft.Json;
using UglyToad.PdfPig;
using Xunit;

namespace EcoConfig.Tests
{
    public class ConfigurationJobTests
    {
        // SaveConfigurationToDisk (.pml2) as the configuration read fills EcoConfiguration in the view model
        private static string Save(EcoControllerModel model, DeviceConfiguration read)
        {
            // Address and ChannelIndex are kept only for address parameters; ChannelIndex comes
            // from the configuration just read, so the file can be mapped back to units when
            // opened.
            var file = new PumpConfigModel { DeviceConfiguration = read, Parameters = new List<ParamValue>(), AdjustParameters = new List<ParamValue>() };
            foreach (var p in model.ParamList)
                file.Parameters.Add(new ParamValue { Value = p.Value.Get(), Number = p.DeviceParameterNumber, Address = p.Address, ChannelIndex = p.Address == null ? (int?)null : read.GetAddressIndex(p.Address.Value) });
            foreach (var p in model.AdjustParamList)
                file.AdjustParameters.Add(new ParamValue { Value = p.Value.Get(), Number = p.DeviceParameterNumber, Address = p.Address, ChannelIndex = p.Address == null ? (int?)null : read.GetAddressIndex(p.Address.Value) });
            return JsonConvert.SerializeObject(file);
        }

        // OpenConfigurationFromDisk as the view model applies a .pml2
        private static PumpConfigModel Open(EcoControllerModel model, string json)
        {
            var file = JsonConvert.DeserializeObject<PumpConfigModel>(json);
            // Parameters 8, 18, 118 and 238 are taken out of the file before anything is applied,
            // so they never reach the model's lists.
            foreach (var n in new[] { 8, 18, 118, 238 })
                file.Parameters.Remove(file.Parameters.FirstOrDefault(a => a.Number == n));
            // Both lists are rebuilt first, so the values below are applied to the reloaded
            // parameter objects.
            model.ReloadAdjustParameters();
            model.ReloadParameters();
            // Numbers of the non-address parameters that the file holds, used to find which ones
            // it lacks.
            var inFile = file.Parameters.Where(a => !a.Address.HasValue).Select(a => a.Number).ToList();
            var values = file.Parameters.Select(a => new ParameterValue
            {
                Address = a.Address.GetValueOrDefault(),
                Number = a.Number,
                Value = a.Value,
                ChannelIndex = a.Address.HasValue && a.Address.Value > 0 ? file.DeviceConfiguration.GetAddressIndex(a.Address.Value) : (int?)null
            }).ToList();
            // Each non-address model parameter absent from the file is added with a null value, so
            // ApplyParameters receives an entry for it too.
            model.ParamList.Where(a => !a.IsAddressParameter).Select(a => a.DeviceParameterNumber).Except(inFile).ToList()
                .ForEach(a => values.Add(new ParameterValue { Number = a, Value = null }));
            EcoControllerModel.ApplyParameters(model.ParamList, values, true);
            EcoControllerModel.ApplyParameters(model.AdjustParamList, file.AdjustParameters.Select(a => new ParameterValue
            {
                Address = a.Address.GetValueOrDefault(),
                Number = a.Number,
                Value = a.Value,
                ChannelIndex = a.Address.HasValue && a.Address.Value > 0 ? file.DeviceConfiguration.GetAddressIndex(a.Address.Value) : (int?)null
            }).ToList(), true);
            return file;
        }

        // GetConfiguration: the configuration, both parameter lists, then the save job
        private static async Task<string> ReadAndSave(EcoControllerModel model, EcoConfig.Stubs.StandInController c)
        {
            // The configuration is read first because Save needs it to turn parameter addresses
            // into channel indexes; the adjust list is reloaded before it is read.
            var read = await model.ReadConfigration(c.PortName, Controller.Baud, 1);
            await model.ReadParameters(model.ParamList, c.PortName, Controller.Baud, 1);
            model.ReloadAdjustParameters();
            await model.ReadParameters(model.AdjustParamList, c.PortName, Controller.Baud, 1);
            return Save(model, read.Configuration);
        }

        [Fact]
        public async Task ReadConfigurationGivesTheControllersSetup()
        {
            using var c = Controller.TwoHoses();
            c.AddressA[1] = 3;
            c.Modes[1] = 2;
            var model = new EcoControllerModel();

            var result = await model.ReadConfigration(c.PortName, Controller.Baud, 1);

            Assert.True(result.Status, result.Error);
            Assert.Equal(1234, result.Configuration.DeviceID);
            Assert.False(result.Configuration.SingleSide);
            Assert.Equal(new[] { EuMode.Separated, EuMode.CombineA, EuMode.Off, EuMode.Off, EuMode.Off, EuMode.Off }, result.Configuration.EuModes.Take(6));
            Assert.Equal(new[] { 1, 3, 0, 0, 0, 0 }, result.Configuration.AddressA.Take(6));
            Assert.Equal(new[] { 2, 0, 0, 0, 0, 0 }, result.Configuration.AddressB.Take(6));
        }

        [Fact]
        public async Task ReadConfigurationRefusesFirmwareOlderThan29()
        {
            using var c = Controller.TwoHoses();
            // With parameter 0 at 1628 the expected message names version 28 and asks for at least
            // 29, and no configuration is returned.
            c.Parameters[0] = 1628;
            var model = new EcoControllerModel();

            var result = await model.ReadConfigration(c.PortName, Controller.Baud, 1);

            Assert.False(result.Status);
            Assert.Equal("Данный функция недоступна в текущей версией ПО контроллера (28). Обновите прошивку контроллера до версии не ниже 29.", result.Error);
        }

        [Fact]
        public async Task WriteConfigurationLandsInTheControllerAndRestartsIt()
        {
            using var c = Controller.TwoHoses();
            var model = new EcoControllerModel();
            var conf = new DeviceConfiguration();
            conf.EuModes[0] = EuMode.Separated;
            conf.EuModes[1] = EuMode.CombineB;
            conf.AddressA[0] = 5;
            conf.AddressB[0] = 6;
            conf.AddressB[1] = 7;

            // Validation passes first; the same password is handed to the write.
            Assert.Equal((true, (string)null), model.ValidateConfigration(conf, "123456"));
            var result = await model.WriteConfiguration(c.PortName, Controller.Baud, conf, "123456");

            Assert.True(result.Status, result.Error);
            Assert.Equal(new[] { 5, 0, 0, 0, 0, 0 }, c.AddressA);
            Assert.Equal(new[] { 6, 7, 0, 0, 0, 0 }, c.AddressB);
            // Modes are stored as numbers: Separated went out as 1, CombineB as 3 and Off as 0,
            // matching the mode 2 read back as CombineA above.
            Assert.Equal(new[] { 1, 3, 0, 0, 0, 0 }, c.Modes);
            Assert.Equal(1, c.Parameters[4]);
            Assert.Equal(0, c.Parameters[113]);
            // The last recorded write is number 999 at address 1, carrying the password as its
            // value.
            Assert.Equal((1, 999, 123456), c.Writes.Last());
            Assert.True(c.Has(6) && !c.Has(1));
        }

        // the EU settings as InitConfiguration makes them in the view model
        private static Eco.ViewModels.EuConfigurationVM EuSettings()
        {
            var vm = new Eco.ViewModels.EuConfigurationVM();
            // Every unit starts in the first available channel mode, and six single-side items are
            // created.
            for (int i = 0; i < vm.Settings.Length; i++)
                vm.Settings[i] = new Eco.ViewModels.EuConfigurationItemVM { Mode = vm.ChannelMode.First() };
            for (int i = 0; i < 6; i++)
                vm.SingleSideSettings[i] = new Eco.ViewModels.EuConfigurationItemSingleSideVM();
            return vm;
        }

        [Fact]
        public void SingleSideBackToDoubleSideTurnsOffTheUnitsItDoesNotUse()
        {
            var vm = EuSettings();
            var conf = new DeviceConfiguration();
            for (int i = 0; i < 3; i++)
                (conf.EuModes[i], conf.AddressA[i], conf.AddressB[i]) = (EuMode.Separated, i + 1, i + 4);
            vm.ApplyConfiguration(conf);

            vm.SingleSide = true;
            vm.SingleSideSelectedChannels = 2;
            // Going to single side with two channels and back again must keep only unit 0 with its
            // addresses 1 and 4, and turn units 1 and 2 Off with zero addresses.
            vm.SingleSide = false;
            var back = vm.GetConfiguration();

            Assert.Equal(new[] { EuMode.Separated, EuMode.Off, EuMode.Off }, back.EuModes.Take(3));
            Assert.Equal(new[] { 1, 0, 0 }, back.AddressA.Take(3));
            Assert.Equal(new[] { 4, 0, 0 }, back.AddressB.Take(3));
        }

        [Fact]
        public void EuSettingsWithoutTheFirstHoseMarkOnlyTheFirstHose()
        {
            var vm = EuSettings();
            var conf = new DeviceConfiguration();
            conf.EuModes[0] = conf.EuModes[1] = EuMode.Separated;
            vm.ApplyConfiguration(conf);
            // With only side A of unit 0 cleared, the error reports that no hose address is set at
            // all.
            vm.Settings[0].AddressSideA = null;
            Assert.Equal("Не задан ни один адрес рукава", vm.ActiveErrorText);

            // Once another address exists, the error changes to requiring the first hose's
            // address, and only unit 0 side A is flagged.
            vm.Settings[1].AddressSideA = 5;

            Assert.Equal("Адрес первого рукава должен быть указан в любом случае", vm.ActiveErrorText);
            Assert.Equal(new[] { true, false, false, false }, new[] { vm.Settings[0].IsAlertSideA, vm.Settings[0].IsAlertSideB, vm.Settings[1].IsAlertSideA, vm.Settings[1].IsAlertSideB });
        }

        [Fact]
        public void WriteConfigurationWithDuplicateAddressesIsRefused()
        {
            var model = new EcoControllerModel();
            var conf = new DeviceConfiguration();
            conf.EuModes[0] = EuMode.Separated;
            conf.AddressA[0] = 5;
            conf.AddressB[0] = 5;

            // Equal A and B addresses are refused by validation alone; no port is used.
            Assert.Equal((false, "Адреса должны быть уникальными"), model.ValidateConfigration(conf, "123456"));
        }

        [Fact]
        public async Task SavedConfigurationOpensWithItsValues()
        {
            using var c = Controller.TwoHoses();
            c.Parameters[150] = 1100;
            c.Parameters[162] = 10125;
            // Channel key (2, 35) is address 2, which is side B of hose 1 on TwoHoses.
            c.ChannelParameters[(2, 35)] = 5;
            string json = await ReadAndSave(new EcoControllerModel(), c);

            var opened = new EcoControllerModel();
            var file = Open(opened, json);

            // The file keeps eight address slots; only hose 1 side A is set.
            Assert.Equal(new[] { 1, 0, 0, 0, 0, 0, 0, 0 }, file.DeviceConfiguration.AddressA);
            Assert.Equal(1100, opened.ParamList.Single(p => p.DeviceParameterNumber == 150).Value.Get());
            Assert.DoesNotContain(opened.ParamList, p => p.DeviceParameterNumber == 8);
            var digits = opened.ParamList.Where(p => p.DeviceParameterNumber == 35).ToDictionary(p => p.Descr, p => p.Value.Get());
            Assert.Equal(6, digits["Разрядность объёма Ст. A Рк. 1"]);
            Assert.Equal(5, digits["Разрядность объёма Ст. B Рк. 1"]);
            // Raw 10125 is shown with four decimals as 1.0125, while Get still returns the raw
            // number.
            Assert.Equal("1.0125", opened.AdjustParamList.Single(p => p.DeviceParameterNumber == 162).Value.GetString());
            Assert.Equal(10125, opened.AdjustParamList.Single(p => p.DeviceParameterNumber == 162).Value.Get());
        }

        [Fact]
        public async Task ConfigurationFromFileIsWrittenToTheController()
        {
            string json;
            using (var source = Controller.TwoHoses())
            {
                source.Parameters[150] = 1100;
                source.Parameters[186] = 10125;
                json = await ReadAndSave(new EcoControllerModel(), source);
            }
            using var c = Controller.TwoHoses();
            // Target starts with a different setup, B address 0 and mode 2, so the asserts can
            // show that the file's values replaced it.
            c.AddressB[0] = 0;
            c.Modes[0] = 2;
            var target = new EcoControllerModel();
            var file = Open(target, json);

            var result = await target.WriteConfiguration(c.PortName, Controller.Baud, file.DeviceConfiguration, "123456");
            // The controller restarts after a configuration write, so the test waits for it before
            // sending parameters.
            var reboot = await target.WaitForReboot(c.PortName, Controller.Baud, 1, 8);
            var parameters = await target.WriteParameters(target.ParamList, c.PortName, Controller.Baud, 1, "123456", false, true);
            // Parameters 162, 186 and 187 are made writable so the adjust write includes them; 186
            // is checked below.
            target.AdjustParamList.Where(a => new[] { 162, 186, 187 }.Contains(a.DeviceParameterNumber)).ToList().ForEach(a => a.IsReadOnly = false);
            var adjust = await target.WriteParameters(target.AdjustParamList, c.PortName, Controller.Baud, 1, "123456", false, true);

            Assert.True(result.Status && reboot.Item1 && parameters.res && adjust.res);
            Assert.Equal(2, c.AddressB[0]);
            Assert.Equal(1, c.Modes[0]);
            Assert.Equal(1100, c.Parameters[150]);
            Assert.Equal(10125, c.Parameters[186]);
            // Parameters 8 and 18 were dropped in Open, and none of 8, 18 or 57 may be sent.
            Assert.DoesNotContain(c.Writes, w => w.Number == 8 || w.Number == 18 || w.Number == 57);
            // Hose 1 side B receives 6, the value read from the source, where no channel value was
            // seeded.
            Assert.Contains((2, 35, 6), c.Writes);
        }

        [Fact]
        public async Task PdfReportHoldsEachParametersDescriptionAndShownValue()
        {
            using var c = Controller.TwoHoses();
            c.Parameters[162] = 10125;
            c.Parameters[113] = 1;
            var model = new EcoControllerModel();
            await model.ReadParameters(model.ParamList, c.PortName, Controller.Baud, 1);
            await model.ReadParameters(model.AdjustParamList, c.PortName, Controller.Baud, 1);
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".pdf");

            var pdf = new PdfCreator();
            pdf.AddTable("Параметры", model.ParamList);
            pdf.AddTable("Юстировочные параметры", model.AdjustParamList);
            pdf.Save(path);

            using var document = PdfDocument.Open(path);
            // Words are grouped by their rounded bottom coordinate and ordered left to right, so
            // each table row reads as a description followed by its shown value.
            var lines = document.GetPages().SelectMany(p => p.GetWords()).GroupBy(w => (p: 0, y: System.Math.Round(w.BoundingBox.Bottom)))
                .Select(g => string.Join(" ", g.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text))).ToList();
            File.Delete(path);
            Assert.Contains("Параметры", lines);
            Assert.Contains("Количество импульсов на литр 1000", lines);
            // Parameter 113 set to 1 is expected to appear as its display text rather than the
            // number.
            Assert.Contains("Односторонняя ТРК Вкл", lines);
            Assert.Contains("Режим работы канала Раздельные каналы", lines);
            Assert.Contains("Суммарный счётчик Ст. B Рк. 1 1234.58", lines);
            Assert.Contains("Юстировочный коэффициент 1.0125", lines);
        }
    }
}
