/*
 * Builds the commands that move a device configuration between the controller, the channel editor
 * `EuConfig`, the parameter lists of `Controller` and files on disk, and holds the bindable state
 * of the Eco5 editor section. `GetConfiguration` reads the configuration, then the parameters,
 * then the adjustment parameters from the device. It stores the device's configuration in
 * `EcoConfigurationReaden`, which `SaveConfigurationToDisk` needs before it can save.
 * `OpenConfigurationFromDisk` loads a .pml2 file into the editor and the lists and sets
 * `ConfigurationFromFile`. That flag makes `SetConfiguration` write the parameters as well as the
 * configuration. `InitConfiguration` assigns every command, so it must run before any of them is
 * bound or executed.
 */
#region using

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Eco.Models;
using Eco.Models.Analizer;
using Eco.Models.Config;
using Eco.Models.Parameters;
using Eco.Resources.Controls;
using FirmwareSerializer;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Mvvm;
using PdfCreator = Eco.Models.PdfCreator;
using DeviceConfiguration = Eco.Models.DeviceConfiguration;
using Messagebox = Eco.Resources.Controls.Messagebox;
using MessageType = Eco.Resources.Controls.Messagebox.MessageType;

#endregion

namespace Eco.ViewModels
{
    partial class MainMenuViewModel : BindableBase
    {
        /// <summary>
        /// Fills the editor's channel slots and creates the four configuration commands. Each
        /// command's lambda captures `mbCaption` and the view model's shared state.
        /// </summary>
        private void InitConfiguration()
        {
            // `Caption` is read once here. The lambdas capture this local, so a later change to
            // `Caption` does not reach these message boxes.
            var mbCaption = Caption;

            // Replaces every slot of the fixed-length `Settings` array with a fresh item set to
            // the first channel mode. `ChannelMode` must therefore be non-empty.
            for (var i = 0; i < EuConfig.Settings.Length; i++)
            {
                EuConfig.Settings[i] = new EuConfigurationItemVM
                { Mode = EuConfig.ChannelMode.First() };
            }

            // Fills indices 0 to 5 of `SingleSideSettings`, so that array must hold at least six
            // entries.
            for (var i = 0; i < 6; i++)
                EuConfig.SingleSideSettings[i] = new EuConfigurationItemSingleSideVM();

            // Reads configuration, parameters, adjustment parameters and the clock in strict
            // sequence. Each stage runs only if the previous one reported success, and a failed
            // stage shows its own error text.
            GetConfiguration = new DelegateCommand(async () =>
            {
                // Buttons stay disabled and spinners visible for the whole chain. Each result
                // branch falls through to the reset block at the end of the lambda.
                AllButtonEnable = false;
                GetConfigurationButtonSpinEnable = Visibility.Visible;
                ReadParamButtonSpinEnable = Visibility.Visible;
                ReadAdjustParamButtonSpinEnable = Visibility.Visible;

                // `SelectedBaud` is a string and must parse as an integer. The callback turns
                // (done, total) into an integer percentage, e.g. a=3, b=8 gives 300/8 = 37%.
                var result = await Controller.ReadConfigration(SelectedPort, int.Parse(SelectedBaud),
                    SelectedDeviceAddress, (a, b) =>
                    {
                        ConfigurationReadProgressStatus = $"Чтение конфигурации {a * 100 / b}%";
                        ConfigurationReadProgress = a * 100 / b;
                    });



                if (result.Status)
                {
                    // Kept as the reference copy of the device's configuration. Saving to disk
                    // compares the edited configuration against it and refuses to run while it is
                    // null.
                    EcoConfigurationReaden = result.Configuration;

                    // The editor is loaded before `ReloadParameters`, so the parameter list is
                    // rebuilt after the new configuration is in place.
                    EuConfig.ApplyConfiguration(EcoConfigurationReaden);
                    Controller.ReloadParameters();

                    // If the chosen address is in neither address list of the device, the first
                    // positive address is taken, from `AddressA` if it has one, else from
                    // `AddressB`. `AddressB` must then contain a positive value for `First` to
                    // succeed.
                    if (!result.Configuration.AddressA.Contains(SelectedDeviceAddress) && !result.Configuration.AddressB.Contains(SelectedDeviceAddress))
                    {
                        if (result.Configuration.AddressA.Where(a => a > 0).Count() > 0)
                            SelectedDeviceAddress = result.Configuration.AddressA.Where(a => a > 0).First();
                        else
                            SelectedDeviceAddress = result.Configuration.AddressB.Where(a => a > 0).First();
                    }

                    // Uses `SelectedDeviceAddress` as possibly corrected above, so parameters come
                    // from an address the configuration actually lists.
                    var paramsResult = await Controller.ReadParameters(Controller.ParamList, SelectedPort,
                        int.Parse(SelectedBaud), SelectedDeviceAddress,
                        (a, b) =>
                        {
                            ConfigurationReadProgressStatus = $"Чтение параметров {a * 100 / b}%";
                            ConfigurationReadProgress = a * 100 / b;
                        });


                    if (paramsResult.res)
                    {
                        // The adjustment list is rebuilt only after the main parameters were read
                        // successfully.
                        Controller.ReloadAdjustParameters();

                        var resultAdjust = await Controller.ReadParameters(Controller.AdjustParamList, SelectedPort,
                            int.Parse(SelectedBaud), SelectedDeviceAddress,
                            (a, b) =>
                            {
                                ConfigurationReadProgressStatus = $"Чтение юстировочных параметров {a * 100 / b}%";
                                ConfigurationReadProgress = a * 100 / b;
                            });


                        if (resultAdjust.res)
                        {
                            // Snapshot of what was read. A parameter with an address gets the
                            // channel index of that address in the read configuration, and one
                            // without an address gets a null channel index.
                            EcoConfiguration = new PumpConfigModel();
                            EcoConfiguration.DeviceConfiguration = result.Configuration;
                            EcoConfiguration.AdjustParameters = new List<ParamValue>();
                            EcoConfiguration.Parameters = new List<ParamValue>();
                            foreach (var p in Controller.ParamList)
                                EcoConfiguration.Parameters.Add(new ParamValue
                                { Value = p.Value.Get(), Number = p.DeviceParameterNumber, Address = p.Address, ChannelIndex = p.Address == null ? (int?)null : EcoConfigurationReaden.GetAddressIndex(p.Address.Value) });
                            foreach (var p in Controller.AdjustParamList)
                                EcoConfiguration.AdjustParameters.Add(new ParamValue
                                { Value = p.Value.Get(), Number = p.DeviceParameterNumber, Address = p.Address, ChannelIndex = p.Address == null ? (int?)null : EcoConfigurationReaden.GetAddressIndex(p.Address.Value) });

                            // The clock check runs only after all three reads succeeded. A failed
                            // time read skips the prompt silently.
                            var dt = await Controller.GetDateTime(SelectedPort, int.Parse(SelectedBaud), SelectedDeviceAddress);

                            // Prompts only when the clocks differ by more than three minutes in
                            // either direction, e.g. controller 10:00 and PC 10:05 gives 5 > 3, so
                            // the user is asked.
                            if (dt.result && (Math.Abs((DateTime.Now - dt.time).TotalMinutes) > 3))
                            {
                                if (Messagebox.Show(mbCaption,
                                    $"Текущее время в контроллере: {dt.time:yyyy-MM-dd HH:mm}.\r\nСкорректировать время?",
                                    MessageBoxButton.YesNo, MessageType.ConfirmationWithYesNo) == MessageBoxResult.Yes)
                                {
                                    // The correction call is given `Password`. Its outcome,
                                    // success or the returned description, is shown either way.
                                    var correction = await Controller.CorrectDateTime(SelectedPort, int.Parse(SelectedBaud), SelectedDeviceAddress,
                                        Password);
                                    if (correction.result)
                                        Messagebox.Show(mbCaption,
                                            "Коррекция времени произведена успешно",
                                            MessageBoxButton.OK, MessageType.Information);
                                    else
                                        Messagebox.Show(mbCaption, correction.description,
                                            MessageBoxButton.OK, MessageType.Error);
                                }
                            }
                            // Marks the editor content as coming from the device, so a following
                            // `SetConfiguration` writes the configuration only, not the parameter
                            // lists.
                            ConfigurationFromFile = false;

                        }
                        else
                            Messagebox.Show(mbCaption, resultAdjust.answer, MessageBoxButton.OK,
                                MessageType.Error);
                    }
                    else
                        Messagebox.Show(mbCaption, paramsResult.answer, MessageBoxButton.OK,
                            MessageType.Error);
                }
                else
                    Messagebox.Show(mbCaption, result.Error, MessageBoxButton.OK,
                        MessageType.Error);

                // Reset of the busy state; `GetConfigurationButtonSpinEnable` is hidden last,
                // after progress is cleared.
                ReadAdjustParamButtonSpinEnable = Visibility.Collapsed;
                ReadParamButtonSpinEnable = Visibility.Collapsed;

                AllButtonEnable = true;
                ConfigurationReadProgress = 0;
                ConfigurationReadProgressStatus = null;
                GetConfigurationButtonSpinEnable = Visibility.Collapsed;
            });

            // Saves either a PDF report or a .pml2 JSON file. Before the file dialog it asks for
            // confirmation for each kind of difference found between what will be saved and the
            // controller.
            SaveConfigurationToDisk = new DelegateCommand(() =>
            {
                // Without a configuration read from the device there is nothing to compare against
                // or to take `DeviceID` from.
                if (EcoConfigurationReaden == null)
                {
                    Messagebox.Show(mbCaption,
                        "Конфигурация не считана с контроллера",
                        MessageBoxButton.OK, MessageType.Error);
                    return;
                }

                // The interpolation turns a null result into an empty string, so both null and
                // empty mean the edited and read configurations match and no prompt appears.
                var difference = $"{DeviceConfiguration.Compare(EuConfig.GetConfiguration(), EcoConfigurationReaden)}";
                if (!string.IsNullOrEmpty(difference))
                {

                    if (Messagebox.Show(mbCaption,
                        $"Сохраняемая конфигурация отличается от конфигурации текущего контроллера. {difference}. Сохранить конфигурацию на диск?",
                        MessageBoxButton.YesNo, MessageType.ConfirmationWithYesNo) == MessageBoxResult.No)
                        return;
                }

                // Lists the descriptions of parameters whose value is flagged as modified.
                // Answering No to any of the up to three prompts cancels the save.
                var modified = Controller.ParamList.Where(a => a.Value.IsModified)
                    .Select(a => a.Descr).ToArray();

                if (modified.Any())
                {
                    difference = string.Join(",", modified.Select(a => a));
                    if (Messagebox.Show(mbCaption,
                        "В сохраняемой конфигурации имеются различия с текущими параметрами контроллера. " +
                        $"{difference}. Сохранить конфигурацию на диск?",
                        MessageBoxButton.YesNo, MessageType.ConfirmationWithYesNo) == MessageBoxResult.No)
                        return;
                }

                // Same check for the adjustment list, with its own separate prompt.
                modified = Controller.AdjustParamList.Where(a => a.Value.IsModified)
                    .Select(a => a.Descr).ToArray();
                if (modified.Any())
                {
                    difference = string.Join(",", modified.Select(a => a));
                    if (Messagebox.Show(mbCaption,
                        "В сохраняемой конфигурации имеются различия с текущими параметрами контроллера. " +
                        $"{difference}. Сохранить конфигурацию на диск?",
                        MessageBoxButton.YesNo, MessageType.ConfirmationWithYesNo) == MessageBoxResult.No)
                        return;

                }

                var dlg = new DialogService();
                // The extension of the chosen path, not the selected filter index, decides the
                // format written.
                if (dlg.SaveFileDialog("pml2 files (*.pml2)|*.pml2|pdf files (*.pdf)|*.pdf"))
                {
                    // An existing file at that path is deleted before the new one is written.
                    if (File.Exists(dlg.FilePath))
                        File.Delete(dlg.FilePath);

                    // `ToLower` makes the check case-insensitive, so ".PDF" also produces a PDF.
                    if (Path.GetExtension(dlg.FilePath).ToLower() == ".pdf")
                        ToPdf(dlg.FilePath, Controller.ParamList, Controller.AdjustParamList);
                    else
                    {
                        // The file stores the edited configuration rather than the one read, but
                        // carries over the `DeviceID` of the device that was read.
                        var conf = EuConfig.GetConfiguration();
                        conf.DeviceID = EcoConfigurationReaden.DeviceID;
                        EcoConfiguration = new PumpConfigModel { DeviceConfiguration = conf, Parameters = new List<ParamValue>(), AdjustParameters = new List<ParamValue>() };
                        // Channel indexes are computed against the edited configuration `conf`, so
                        // they match the addresses as saved.
                        foreach (var p in Controller.ParamList)
                            EcoConfiguration.Parameters.Add(new ParamValue
                            { Value = p.Value.Get(), Number = p.DeviceParameterNumber, Address = p.Address, ChannelIndex = p.Address == null ? (int?)null : conf.GetAddressIndex(p.Address.Value) });
                        foreach (var p in Controller.AdjustParamList)
                            EcoConfiguration.AdjustParameters.Add(new ParamValue
                            { Value = p.Value.Get(), Number = p.DeviceParameterNumber, Address = p.Address, ChannelIndex = p.Address == null ? (int?)null : conf.GetAddressIndex(p.Address.Value) });
                        // The whole `PumpConfigModel` is written as JSON.
                        // `OpenConfigurationFromDisk` reads it back into the same type.
                        File.WriteAllText(dlg.FilePath, JsonConvert.SerializeObject(EcoConfiguration));
                    }
                }
            });

            // Loads a .pml2 file into the editor and both parameter lists without contacting the
            // device; the later write happens in `SetConfiguration`.
            OpenConfigurationFromDisk = new DelegateCommand(() =>
            {
                var dlg = new DialogService();
                // Only .pml2 is offered here; PDF output is export-only.
                if (dlg.OpenFileDialog("pml2 files (*.pml2)|*.pml2"))
                {
                    // Any exception while parsing or applying the file is reported as a file read
                    // error and the command returns normally.
                    try
                    {
                        var newConfiguration =
                            JsonConvert.DeserializeObject<PumpConfigModel>(File.ReadAllText(dlg.FilePath));
                        // Each call removes at most one entry with that number. If none exists,
                        // `FirstOrDefault` yields null and `List.Remove` returns false without
                        // changing the list.
                        newConfiguration.Parameters.Remove(newConfiguration.Parameters
                            .Where(a => a.Number == 8)
                            .FirstOrDefault());
                        newConfiguration.Parameters.Remove(newConfiguration.Parameters
                            .Where(a => a.Number == 18)
                            .FirstOrDefault());
                        newConfiguration.Parameters.Remove(newConfiguration.Parameters
                            .Where(a => a.Number == 118)
                            .FirstOrDefault());
                        newConfiguration.Parameters.Remove(newConfiguration.Parameters
                            .Where(a => a.Number == 238)
                            .FirstOrDefault());


                        // Same order as after a device read: editor first, then both lists are
                        // reloaded, before values are applied to them.
                        EuConfig.ApplyConfiguration(newConfiguration.DeviceConfiguration);
                        Controller.ReloadAdjustParameters();
                        Controller.ReloadParameters();

                        // Numbers of file parameters without an address, compared below with the
                        // list's non-address parameter numbers.
                        var fileNumbers = newConfiguration.Parameters
                            .Where(a => !a.Address.HasValue)
                            .Select(a => a.Number)
                            .OrderBy(a => a)
                            .ToList();

                        var listNumbers = Controller.ParamList
                            .Where(a => !a.IsAddressParameter)
                            .Select(a => a.DeviceParameterNumber)
                            .OrderBy(a => a)
                            .ToList();

                        // Numbers the list expects but the file lacks, e.g. list [1,2,3] and file
                        // [1,3] give [2].
                        var missingNumbers = listNumbers
                            .Except(fileNumbers)
                            .ToList();

                        // An absent address becomes 0 through `GetValueOrDefault`. A channel index
                        // is looked up only for a positive address, so both null and 0 give a null
                        // `ChannelIndex`.
                        var values = newConfiguration.Parameters
                            .Select(a => new ParameterValue
                            {
                                Address = a.Address.GetValueOrDefault(),
                                Number = a.Number,
                                Value = a.Value,
                                ChannelIndex = a.Address.HasValue && a.Address.Value > 0 ? newConfiguration.DeviceConfiguration.GetAddressIndex(a.Address.Value) : (int?)null
                            })
                            .ToList();
                        // Each missing number is added with a null value, so `ApplyParameters`
                        // receives an entry for every non-address parameter of the list.
                        missingNumbers.ForEach(a => values.Add(new ParameterValue
                        {
                            Number = a,
                            Value = null
                        }));

                        EcoControllerModel.ApplyParameters(Controller.ParamList, values, true);

                        // Adjustment values are converted the same way but without the
                        // missing-number padding.
                        var adjustValues = newConfiguration.AdjustParameters
                            .Select(a => new ParameterValue
                            {
                                Address = a.Address.GetValueOrDefault(),
                                Number = a.Number,
                                Value = a.Value,
                                ChannelIndex = a.Address.HasValue && a.Address.Value > 0 ? newConfiguration.DeviceConfiguration.GetAddressIndex(a.Address.Value) : (int?)null
                            })
                            .ToList();

                        EcoControllerModel.ApplyParameters(Controller.AdjustParamList, adjustValues, true);

                        // Tells `SetConfiguration` that parameter lists must also be written to
                        // the device.
                        ConfigurationFromFile = true;
                    }
                    catch (Exception exception)
                    {
                        Messagebox.Show(mbCaption,
                            $"Ошибка чтения файла конфигурации: {exception.Message}", MessageBoxButton.OK,
                            MessageType.Error);
                    }
                }
            });

            // Validates the edited configuration, writes it, and when the data came from a file
            // also writes the parameter list and, after confirmation, the adjustment list, waiting
            // for a reboot after each of the first two writes.
            SetConfiguration = new DelegateCommand(async () =>
            {
                AllButtonEnable = false;
                SetConfigurationButtonSpinEnable = Visibility.Visible;

                var conf = EuConfig.GetConfiguration();
                // Validation with `Password` happens before any write. On failure only
                // `validation.Error` is shown and nothing is sent.
                var validation = Controller.ValidateConfigration(conf, Password);

                if (validation.Status)
                {
                    // Unlike the other calls, the configuration write is not given
                    // `SelectedDeviceAddress`.
                    var result = await Controller.WriteConfiguration(SelectedPort, int.Parse(SelectedBaud),
                        conf,
                        Password, (a, b) =>
                        {
                            ConfigurationReadProgressStatus = $"Запись конфигурации {a * 100 / b}%";
                            ConfigurationReadProgress = a * 100 / b;
                        });

                    if (!result.Status)
                        Messagebox.Show(mbCaption, result.Error, MessageBoxButton.OK,
                            MessageType.Error);
                    else
                    {

                        // Parameters are written only for a configuration loaded from disk. After
                        // a device read, only the configuration is written.
                        if (ConfigurationFromFile)
                        {
                            // Waits for the controller to come back after the configuration write
                            // before parameters are sent, reusing the shared progress bar.
                            await Controller.WaitForReboot(SelectedPort, int.Parse(SelectedBaud), SelectedDeviceAddress, 8,
                                (a, b) =>
                                {
                                    ConfigurationReadProgressStatus = $"Перезапуск контроллера {a * 100 / b}%";
                                    ConfigurationReadProgress = a * 100 / b;
                                });

                            // Writes `ParamList` to `SelectedDeviceAddress`. A failure here shows
                            // its answer and skips the adjustment stage.
                            var param_write_result = await Controller.WriteParameters(Controller.ParamList, SelectedPort,
                                int.Parse(SelectedBaud),
                                SelectedDeviceAddress, Password, false, true, (a, b) =>
                                {
                                    ConfigurationReadProgressStatus = $"Запись параметров {a * 100 / b}%";
                                    ConfigurationReadProgress = a * 100 / b;
                                });


                            if (param_write_result.res)
                            {

                                await Controller.WaitForReboot(SelectedPort, int.Parse(SelectedBaud), SelectedDeviceAddress, 8,
                                    (a, b) =>
                                    {
                                        ConfigurationReadProgressStatus = $"Перезапуск контроллера {a * 100 / b}%";
                                        ConfigurationReadProgress = a * 100 / b;
                                    });

                                // Choosing Cancel skips the adjustment write but still reports
                                // success, since configuration and parameters were already
                                // written.
                                if (Messagebox.Show(mbCaption,
                                        $"Для записи юстировочных коэффициентов контроллер должен быть в режиме юстировки. Продолжить?",
                                        MessageBoxButton.OKCancel, MessageType.ConfirmationWithYesNo) ==
                                    MessageBoxResult.OK)
                                {
                                    // These three adjustment parameters are made writable only for
                                    // the duration of this write.
                                    Controller.AdjustParamList.Where(a =>
                                            new[] { 162, 186, 187 }.Contains(a.DeviceParameterNumber)).ToList()
                                        .ForEach(a => a.IsReadOnly = false);

                                    param_write_result = await Controller.WriteParameters(Controller.AdjustParamList,
                                        SelectedPort,
                                        int.Parse(SelectedBaud),
                                        SelectedDeviceAddress,
                                        Password,
                                        false,
                                        true,
                                        (a, b) =>
                                        {
                                            ConfigurationReadProgressStatus = $"Запись юстировочных коэффициентов {a * 100 / b}%";
                                            ConfigurationReadProgress = a * 100 / b;
                                        });

                                    // Restored to read-only whatever the write returned, before
                                    // the result is shown.
                                    Controller.AdjustParamList.Where(a =>
                                            new[] { 162, 186, 187 }.Contains(a.DeviceParameterNumber)).ToList()
                                        .ForEach(a => a.IsReadOnly = true);

                                    if (param_write_result.res)
                                        Messagebox.Show(mbCaption,
                                            "Конфигурация успешно записана", MessageBoxButton.OK,
                                            MessageType.Information);
                                    else
                                        Messagebox.Show(mbCaption,
                                            param_write_result.answer, MessageBoxButton.OK,
                                            MessageType.Error);
                                }
                                else
                                    Messagebox.Show(mbCaption,
                                        "Конфигурация успешно записана", MessageBoxButton.OK,
                                        MessageType.Information);
                            }
                            else
                                Messagebox.Show(mbCaption,
                                    param_write_result.answer, MessageBoxButton.OK,
                                    MessageType.Error);
                        }
                    }
                }
                else
                    Messagebox.Show(mbCaption, validation.Error, MessageBoxButton.OK,
                        MessageType.Error);
                // Reached after every branch, so the busy state is cleared whether validation or
                // writing failed.
                ConfigurationReadProgress = 0;
                ConfigurationReadProgressStatus = null;
                AllButtonEnable = true;
                SetConfigurationButtonSpinEnable = Visibility.Collapsed;
                return;
            });
        }

        /// <summary>
        /// Writes a two-table PDF, parameters first and adjustment parameters second, to `path`.
        /// The caller has already deleted any existing file there.
        /// </summary>
        private void ToPdf(string path, IEnumerable<Parameter> paramList, IEnumerable<Parameter> adjustParamList)
        {
            var pdf = new PdfCreator();
            pdf.AddTable("Параметры", paramList);
            pdf.AddTable("Юстировочные параметры", adjustParamList);
            pdf.Save(path);
        }

        #region EcoRedactor

        /// <summary>
        /// Starts the Eco5 section with an empty device collection and all four spinners hidden.
        /// </summary>
        private void InitConfigurationEco5()
        {
            Eco5Configuration = new Eco5ConfigurationVM { Devices = new System.Collections.ObjectModel.ObservableCollection<Eco5DeviceBaseVM>() };
            ReadConfigurationEco5SpinnerVis = Visibility.Collapsed;
            WriteConfigurationEco5SpinnerVis = Visibility.Collapsed;
            SetAddressesEco5SpinnerVis = Visibility.Collapsed;
            FindNewDevicesEco5SpinnerVis = Visibility.Collapsed;
        }

        public DelegateCommand ReadConfigurationEco5Command { get; set; }
        /// <summary>
        /// Each setter raises a notification with the property name as a literal string, so
        /// renaming a property needs that string changed too.
        /// </summary>
        public Visibility ReadConfigurationEco5SpinnerVis
        {
            get { return _readConfigurationEco5SpinnerVis; }
            set { _readConfigurationEco5SpinnerVis = value; RaisePropertyChanged("ReadConfigurationEco5SpinnerVis"); }
        }
        public DelegateCommand WriteConfigurationEco5Command { get; set; }
        public Visibility WriteConfigurationEco5SpinnerVis
        {
            get { return _writeConfigurationEco5SpinnerVis; }
            set { _writeConfigurationEco5SpinnerVis = value; RaisePropertyChanged("WriteConfigurationEco5SpinnerVis"); }
        }
        public DelegateCommand SetAddressesEco5Command { get; set; }
        public Visibility SetAddressesEco5SpinnerVis
        {
            get { return _setAddressesEco5SpinnerVis; }
            set { _setAddressesEco5SpinnerVis = value; RaisePropertyChanged("SetAddressesEco5SpinnerVis"); }
        }
        #region Find new devices

        /// <summary>
        /// Shares the spinner pattern of the Eco5 commands through `FindNewDevicesEco5SpinnerVis`.
        /// </summary>
        public DelegateCommand FindNewDevices { get; set; }

        public Visibility FindNewDevicesEco5SpinnerVis
        {
            get { return _findNewDevicesEco5SpinnerVis; }
            set { _findNewDevicesEco5SpinnerVis = value; RaisePropertyChanged("FindNewDevicesEco5SpinnerVis"); }
        }

        #endregion

        /// <summary>
        /// Unlike the spinner properties, assigning this raises no change notification.
        /// `InitConfigurationEco5` sets it before use.
        /// </summary>
        public Eco5ConfigurationVM Eco5Configuration { get; set; }
        public DelegateCommand OpenDeviceFirmwareFile { get; set; }
        public DelegateCommand DownloadDeviceFile { get; set; }
        /// <summary>
        /// Both download texts notify on every set so bindings refresh with each progress update.
        /// </summary>
        public string DownloadingDeviceFileName
        {
            get { return _downloadingDeviceFileName; }
            set { _downloadingDeviceFileName = value; RaisePropertyChanged("DownloadingDeviceFileName"); }
        }
        public string DownloadProcessLabel
        {
            get { return _downloadProcessLabel; }
            set { _downloadProcessLabel = value; RaisePropertyChanged("DownloadProcessLabel"); }
        }


        #endregion

        /// <summary>
        /// Also notifies `SelectedDeviceStatusBackground`, which is computed from this property and
        /// has no setter of its own.
        /// </summary>
        public Eco5DeviceBaseVM SelectedDevice
        {
            get { return _selectedDevice; }
            set { _selectedDevice = value; RaisePropertyChanged("SelectedDevice"); RaisePropertyChanged("SelectedDeviceStatusBackground"); }
        }

        /// <summary>
        /// Gives DeepSkyBlue while either `SelectedDevice` or `CurrentConfiguration` is null, and
        /// GreenYellow once both are set.
        /// </summary>
        public SolidColorBrush SelectedDeviceStatusBackground
        {
            get
            {
                if (SelectedDevice == null || CurrentConfiguration == null)
                    return Brushes.DeepSkyBlue;
                else
                    return Brushes.GreenYellow;
            }
        }
    }
}
