/*
 * Builds the command handlers behind the parameter, service, external-unit update and firmware
 * download screens of the main menu view model. Each Init method creates DelegateCommands. Their
 * async bodies read the selected port, the baud rate parsed from SelectedBaud, the device address
 * and, where needed, Password. They call into Controller or a short-lived updater or downloader
 * object, and show a failed (res, answer) result through Messagebox. The handlers share
 * AllButtonEnable as a busy latch: most return at once while it is false, clear it before the
 * awaited call and set it again on the way out. Controller is created in InitParameters, and the
 * service and download commands dereference it when they run.
 */
using Eco.Models;
using Eco.Models.Analizer;
using Eco.Models.Downloader;
using Eco.Resources.Controls;
using FirmwareSerializer;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Eco.ViewModels
{
    internal partial class MainMenuViewModel : BindableBase
    {
        /// <summary>
        /// Prepares the parameter tab. It loads descriptions, builds a controller for the device
        /// family chosen by the eco5s flag, wraps the controller's ParamList in a grouped, filtered
        /// view, and creates the read, write and adjustment commands.
        /// </summary>
        private void InitParameters(bool eco5s)
        {
            // Descriptions are loaded before the controller and its parameter lists are created.
            ParametersDescriptions.Initialize();
            Controller = new EcoControllerModel(eco5s);

            // GetDefaultView returns the view WPF shares for this collection, so the grouping and
            // filter set here apply wherever ParamList is bound through its default view.
            ParamListView = CollectionViewSource.GetDefaultView(Controller.ParamList);
            // Clearing first keeps a single grouping level, by the items' Group property, even if
            // the shared view already had group descriptions.
            ParamListView.GroupDescriptions.Clear();
            ParamListView.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
            ParamListView.Filter += ParamFilter;

            // Reads every regular parameter from the device into ParamList and shows a spinner
            // while it runs. On success writing is unlocked; on failure the device's answer is
            // shown and the write button keeps its state.
            ReadAllParamCommand = new DelegateCommand(async () =>
            {
                // Busy latch: a second click while any command is running does nothing.
                if (!AllButtonEnable)
                    return;

                AllButtonEnable = false;
                ParamSearchKeyword = null;
                ReadParamButtonSpinEnable = Visibility.Visible;
                // The list is reloaded on the controller before the read fills in device values.
                Controller.ReloadParameters();
                // SelectedBaud holds the baud rate as text and is parsed on every call; the device
                // address selects the unit on the port.
                var result = await Controller.ReadParameters(Controller.ParamList, SelectedPort, int.Parse(SelectedBaud), SelectedDeviceAddress);
                // A successful read is what unlocks writing. WriteParamButtonEnable is set true
                // here and after a successful write, and nothing in this file sets it back to
                // false.
                if (result.res)
                    WriteParamButtonEnable = true;
                else
                    Messagebox.Show("Чтение параметров", result.answer, MessageBoxButton.OK, Messagebox.MessageType.Error);
                ReadParamButtonSpinEnable = Visibility.Collapsed;
                AllButtonEnable = true;
            });

            // Same flow as the regular read, but on AdjustParamList with its own spinner. A
            // successful read also yields a value that seeds DeliveredVolume.
            ReadAllAdjustParamCommand = new DelegateCommand(async () =>
            {
                if (!AllButtonEnable)
                    return;

                AllButtonEnable = false;
                ReadAdjustParamButtonSpinEnable = Visibility.Visible;
                Controller.ReloadAdjustParameters();
                var result = await Controller.ReadParameters(Controller.AdjustParamList, SelectedPort, int.Parse(SelectedBaud), SelectedDeviceAddress);
                if (result.res)
                {
                    // result.data is scaled by ten, so a data value of 25 shows as 250.
                    // DeliveredVolume is the value later sent by ApplyNewAdjustRatio.
                    DeliveredVolume = result.data * 10;
                    WriteAdjustParamButtonEnable = true;
                    // After this reset, ApplyNewAdjustRatio finds no index for a null selection
                    // and sends a null pipe, unless a pipe is picked again or the list holds a
                    // null item.
                    SelectedPipe = null;
                }
                else
                {
                    Messagebox.Show("Чтение параметров", result.answer, MessageBoxButton.OK, Messagebox.MessageType.Error);
                }
                ReadAdjustParamButtonSpinEnable = Visibility.Collapsed;
                AllButtonEnable = true;
            });

            // Writes the regular parameters with the password. Each warning from the controller
            // must be confirmed before anything is sent.
            WriteAllParamCommand = new DelegateCommand(async () =>
            {
                if (!AllButtonEnable)
                    return;

                AllButtonEnable = false;
                WriteParamButtonSpinEnable = Visibility.Visible;
                ParamSearchKeyword = null;

                // CheckForWarning yields zero or more messages, and they are asked about one by
                // one. The first answer other than Yes aborts the whole write. That path restores
                // the latch and spinner itself, because it skips the common tail below.
                var warnings = Controller.CheckForWarning(Controller.ParamList);
                foreach (var warning in warnings)
                {
                    var msg_result = Messagebox.Show("Запись параметров", warning, MessageBoxButton.YesNo, Messagebox.MessageType.ConfirmationWithYesNo);
                    if(msg_result != MessageBoxResult.Yes)
                    {
                        AllButtonEnable = true;
                        WriteParamButtonSpinEnable = Visibility.Collapsed;
                        return;
                    }
                }

                // The password is sent with the write; a rejected write leaves the error text from
                // result.answer for the message box.
                var result = await Controller.WriteParameters(Controller.ParamList, SelectedPort, int.Parse(SelectedBaud), SelectedDeviceAddress, Password, true);
                if (result.res)
                    WriteParamButtonEnable = true;
                else
                    Messagebox.Show("Запись параметров", result.answer, MessageBoxButton.OK, Messagebox.MessageType.Error);
                AllButtonEnable = true;
                WriteParamButtonSpinEnable = Visibility.Collapsed;
            });

            // Same confirm-then-write flow as WriteAllParamCommand, applied to AdjustParamList,
            // with its own dialog title, spinner and enable flag.
            WriteAllAdjustParamCommand = new DelegateCommand(async () =>
            {
                if (!AllButtonEnable)
                    return;

                AllButtonEnable = false;
                WriteAdjustParamButtonSpinEnable = Visibility.Visible;

                // With no warnings the loop is skipped and the write goes ahead without any
                // prompt.
                var warnings = Controller.CheckForWarning(Controller.AdjustParamList);
                foreach (var warning in warnings)
                {
                    var msg_result = Messagebox.Show("Запись юстировочных параметров", warning, MessageBoxButton.YesNo, Messagebox.MessageType.ConfirmationWithYesNo);
                    if (msg_result != MessageBoxResult.Yes)
                    {
                        AllButtonEnable = true;
                        WriteAdjustParamButtonSpinEnable = Visibility.Collapsed;
                        return;
                    }
                }

                var result = await Controller.WriteParameters(Controller.AdjustParamList, SelectedPort, int.Parse(SelectedBaud), SelectedDeviceAddress, Password, true);
                if (result.res)
                    WriteAdjustParamButtonEnable = true;
                else
                    Messagebox.Show("Запись юстировочных параметров", result.answer, MessageBoxButton.OK, Messagebox.MessageType.Error);
                WriteAdjustParamButtonSpinEnable = Visibility.Collapsed;
                AllButtonEnable = true;
            });

            // Sends DeliveredVolume, the password and an optional pipe index to the controller.
            // Unlike the other commands, the answer text is shown on success too, as information
            // rather than an error.
            ApplyNewAdjustRatio = new DelegateCommand(async () =>
            {
                if (!AllButtonEnable)
                    return;

                AllButtonEnable = false;
                WriteRatioButtonSpinEnable = Visibility.Visible;
                // pipe is the zero-based position of SelectedPipe in PipeSelectionItems, or null
                // when it is not found. For example, the third item gives 2, and an item missing
                // from the list gives null.
                int? pipe = PipeSelectionItems.IndexOf(SelectedPipe) >= 0 ? PipeSelectionItems.IndexOf(SelectedPipe) : (int?)null;
                var result = await Controller.ApplyNewAdjustRatio(SelectedPort, int.Parse(SelectedBaud), SelectedDeviceAddress, Password, DeliveredVolume, pipe);
                if (result.res)
                    Messagebox.Show("Юстировка", result.answer, MessageBoxButton.OK, Messagebox.MessageType.Information);
                else
                    Messagebox.Show("Юстировка", result.answer, MessageBoxButton.OK, Messagebox.MessageType.Error);
                WriteRatioButtonSpinEnable = Visibility.Collapsed;
                AllButtonEnable = true;
            });
        }

        /// <summary>
        /// The broadcast commands cast their command parameter to bool, so the binding must pass a
        /// boxed bool; null or any other type makes the cast throw.
        /// </summary>
        public DelegateCommand<object> BroadcastShowID { get; set; }
        public DelegateCommand<object> BroadcastTestDisplay { get; set; }
        public DelegateCommand<object> BroadcastShowTotals { get; set; }
        public DelegateCommand<object> BroadcastBacklLight{ get; set; }
        public DelegateCommand<object> BroadcastEnableBMU{ get; set; }
        /// <summary>
        /// Unicast commands address a controller by its ID, not by SelectedDeviceAddress.
        /// </summary>
        public DelegateCommand UnicastReadID { get; set; }
        public DelegateCommand UnicastReadAddressByID { get; set; }
        public DelegateCommand UnicastWriteAddressByID { get; set; }
        public DelegateCommand WriteTotal { get; set; }
        public DelegateCommand CorrectTime { get; set; }
        public DelegateCommand GetChipID { get; set; }
        public DelegateCommand GetOTPValue { get; set; }
        /// <summary>
        /// Text the user types for a new total; it is checked by Controller.ValidateTotal before
        /// WriteTotal sends anything.
        /// </summary>
        public string NewTotalValue { get => _newTotalValue; set { _newTotalValue = value; RaisePropertyChanged("NewTotalValue"); } }
        /// <summary>
        /// ID used by the address read and write commands; UnicastReadID fills it from the device,
        /// and the user can also edit it.
        /// </summary>
        public int DeviceID { get => _deviceID; set { _deviceID = value; RaisePropertyChanged("DeviceID"); } }
        public ObservableCollection<PumpChannel> PumpChannels { get; set; }
        /// <summary>
        /// The channel whose address is read or written by ID; its Idx and Descr are dereferenced,
        /// so one must be selected before those commands run.
        /// </summary>
        public PumpChannel SelectedPumpChannel { get => _selectedPumpChannel; set { _selectedPumpChannel = value; RaisePropertyChanged("SelectedPumpChannel"); } }
        /// <summary>
        /// Address read from the device for the selected channel, or the new address to write.
        /// </summary>
        public int ChannelAddress { get => _channelAddress; set { _channelAddress = value; RaisePropertyChanged("ChannelAddress"); } }
        /// <summary>
        /// Creates the service commands. The broadcast ones send only port and baud plus an on/off
        /// flag. The others target SelectedDeviceAddress or a DeviceID and channel.
        /// </summary>
        private void InitServiceCommands()
        {
            // DeviceID starts at a fixed value and keeps it until UnicastReadID succeeds or the
            // user edits it.
            DeviceID = 100500;
            PumpChannels = new ObservableCollection<PumpChannel>();
            // Configure returns a List, whose ForEach copies each channel into the observable
            // collection bound to the selector.
            PumpChannel.Configure().ForEach(a => PumpChannels.Add(a));
            // Broadcast commands use no device address and report only failures; success gives no
            // feedback here.
            BroadcastShowID = new DelegateCommand<object>(async(a) =>
            {
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                var result = await Controller.BroadcastShowID(SelectedPort, int.Parse(SelectedBaud), (bool)a);
                if (!result.res)
                    Messagebox.Show("Сервиcные команды", result.answer, MessageBoxButton.OK, Messagebox.MessageType.Error);
                AllButtonEnable = true;
            });

            BroadcastTestDisplay = new DelegateCommand<object>(async (a) =>
            {
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                var result = await Controller.BroadcastTestDisplay(SelectedPort, int.Parse(SelectedBaud), (bool)a);
                if (!result.res)
                    Messagebox.Show("Сервиcные команды", result.answer, MessageBoxButton.OK, Messagebox.MessageType.Error);
                AllButtonEnable = true;
            });

            BroadcastShowTotals = new DelegateCommand<object>(async (a) =>
            {
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                var result = await Controller.BroadcastShowTotals(SelectedPort, int.Parse(SelectedBaud), (bool)a);
                if (!result.res)
                    Messagebox.Show("Сервиcные команды", result.answer, MessageBoxButton.OK, Messagebox.MessageType.Error);
                AllButtonEnable = true;
            });

            BroadcastBacklLight = new DelegateCommand<object>(async (a) =>
            {
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                var result = await Controller.BroadcastBacklLight(SelectedPort, int.Parse(SelectedBaud), (bool)a);
                if (!result.res)
                    Messagebox.Show("Сервиcные команды", result.answer, MessageBoxButton.OK, Messagebox.MessageType.Error);
                AllButtonEnable = true;
            });

            BroadcastEnableBMU = new DelegateCommand<object>(async (a) =>
            {
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                var result = await Controller.BroadcastEnableBMU(SelectedPort, int.Parse(SelectedBaud), (bool)a);
                if (!result.res)
                    Messagebox.Show("Сервиcные команды", result.answer, MessageBoxButton.OK, Messagebox.MessageType.Error);
                AllButtonEnable = true;
            });

            // Reads the processor identifier from the addressed device and shows it in an
            // information box.
            GetChipID = new DelegateCommand(async () =>
            {
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                var result = await Controller.GetChipID(SelectedPort, int.Parse(SelectedBaud), SelectedDeviceAddress);
                if (result.res)
                    Messagebox.Show("Сервиcные команды", $"Идентификатор процессора:\r\n{result.id}", MessageBoxButton.OK, Messagebox.MessageType.Information);
                else
                    Messagebox.Show("Сервиcные команды", result.answer, MessageBoxButton.OK, Messagebox.MessageType.Error);
                AllButtonEnable = true;
            });

            // Needs a Yes answer before anything else; the request is then sent only if no other
            // command is running. On success both the chip id and the returned code are shown
            // together.
            GetOTPValue = new DelegateCommand(async () =>
            {
                var msg_result = Messagebox.Show("Восстановление пароля по умолчанию", "Получить пин-код для восстановления пароля?", MessageBoxButton.YesNo, Messagebox.MessageType.Warning);
                if (msg_result != MessageBoxResult.Yes) return;
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                var result = await Controller.RequestOTP(SelectedPort, int.Parse(SelectedBaud), SelectedDeviceAddress);
                if (result.res)
                    Messagebox.Show("Сервиcные команды", $"Идентификатор процессора:\r\n{result.id} Пин-код: {result.code}", MessageBoxButton.OK, Messagebox.MessageType.Information);
                else
                    Messagebox.Show("Сервиcные команды", result.answer, MessageBoxButton.OK, Messagebox.MessageType.Error);
                AllButtonEnable = true;
            });

            // Reads an ID with only port and baud and stores it in DeviceID, where the two by-ID
            // address commands pick it up.
            UnicastReadID = new DelegateCommand(async () =>
            {
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                var result = await Controller.UnicastReadID(SelectedPort, int.Parse(SelectedBaud));
                if (result.res)
                    DeviceID = result.id;
                else
                    Messagebox.Show("Сервиcные команды", result.answer, MessageBoxButton.OK, Messagebox.MessageType.Error);
                AllButtonEnable = true;
            });

            // Asks the controller with DeviceID for the address of the selected channel's index,
            // and puts the answer into ChannelAddress so it can be edited and written back.
            UnicastReadAddressByID = new DelegateCommand(async () =>
            {
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                var result = await Controller.UnicastReadAddressByID(SelectedPort, int.Parse(SelectedBaud), DeviceID, SelectedPumpChannel.Idx);
                if (result.res)
                    ChannelAddress = result.addr;
                else
                    Messagebox.Show("Сервиcные команды", result.answer, MessageBoxButton.OK, Messagebox.MessageType.Error);
                AllButtonEnable = true;
            });

            // The confirmation text names the new address, the channel description and the target
            // ID. Only a Yes answer sends the write, and then only when no other command is
            // running.
            UnicastWriteAddressByID = new DelegateCommand(async () =>
            {
                var msg_result = Messagebox.Show("Сервиcные команды", $"Изменить адрес в значение {ChannelAddress} на канале {SelectedPumpChannel.Descr} контролера с ID {DeviceID} ?", MessageBoxButton.YesNo, Messagebox.MessageType.ConfirmationWithYesNo);
                if (msg_result != MessageBoxResult.Yes) return;
                if (!AllButtonEnable) return;
                AllButtonEnable = false;
                var result = await Controller.UnicastWriteAddressByID(SelectedPort, int.Parse(SelectedBaud), DeviceID, SelectedPumpChannel.Idx, ChannelAddress, 0);
                if (!result.res)
                    Messagebox.Show("Сервиcные команды", result.answer, MessageBoxButton.OK, Messagebox.MessageType.Error);
                AllButtonEnable = true;
            });

            // Validation runs before the latch is taken, so a rejected value shows its message
            // without ever clearing AllButtonEnable. The value sent is the parsed total.total, not
            // the raw text.
            WriteTotal = new DelegateCommand(async () =>
            {
                if (!AllButtonEnable) return;
                var total = Controller.ValidateTotal(NewTotalValue);
                if (!total.res)
                {
                    Messagebox.Show("Сервиcные команды", total.answer, MessageBoxButton.OK, Messagebox.MessageType.Error);
                    return;
                }
                AllButtonEnable = false;
                var result = await Controller.WriteTotal(SelectedPort, int.Parse(SelectedBaud), SelectedDeviceAddress, total.total);
                if (!result.res)
                    Messagebox.Show("Сервиcные команды", result.answer, MessageBoxButton.OK, Messagebox.MessageType.Error);
                AllButtonEnable = true;
            });
        }

        /// <summary>
        /// Path of the firmware file for an external unit, set from the OpenFile dialog.
        /// </summary>
        public string EuFileName { get=> _euFileName; set { _euFileName = value; RaisePropertyChanged("EuFileName"); } }
        /// <summary>
        /// The unit chosen in ExtUnitsList; its UID and Address drive EuUpdate.
        /// </summary>
        public EuInfoVM SelectedEu { get => _selectedEu; set { _selectedEu = value; RaisePropertyChanged("SelectedEu"); } }
        public DelegateCommand RenewEuList { get; set; }
        public DelegateCommand OpenFile { get; set; }
        public DelegateCommand EuUpdate { get; set; }
        public Visibility EuDownloadingProgressVisibility { get => _euDownloadingProgressVisibility; set { _euDownloadingProgressVisibility = value; RaisePropertyChanged("EuDownloadingProgressVisibility"); } }
        /// <summary>
        /// Percentage from 0 to 100 set by the update progress callback.
        /// </summary>
        public int EuDownloadingProgress { get => euDownloadingProgress; set { euDownloadingProgress = value; RaisePropertyChanged("EuDownloadingProgress"); } }
        public string EuProgressText { get => _euProgressText; set { _euProgressText = value; RaisePropertyChanged("EuProgressText"); } }
        /// <summary>
        /// Creates the external-unit commands. Each one that talks to the device builds its own
        /// EuUpdateFirmwareModel for the current port and baud and disposes it when it finishes.
        /// </summary>
        private void InitEuUpdateSoftware()
        {
            EuDownloadingProgressVisibility = Visibility.Hidden;
            // Queries the addressed device for its external units and rebuilds ExtUnitsList from
            // the answer.
            RenewEuList = new DelegateCommand(async () => {
                updater = new EuUpdateFirmwareModel(SelectedPort, int.Parse(SelectedBaud));
                AllButtonEnable = false;
                var info = await updater.GetEuInfo(SelectedDeviceAddress);
                if (info.res)
                {
                    // The list is cleared only when the query succeeds, so a failed query leaves
                    // the previous entries and selection in place.
                    ExtUnitsList.Clear();
                    SelectedEu = null;
                    foreach (var eu in info.info)
                        ExtUnitsList.Add(new EuInfoVM() { 
                            UID = string.Join(" ", eu.UID.Select(a => a.ToString("X2"))), 
                            HwVersion = eu.HwVersion,
                            SwVersion = eu.SwVersion, 
                            UpdateCounter = eu.UpdateCounter, 
                            Address = eu.Index
                        });
                }
                // The model is disposed whatever the query returned, and a new one is built the
                // next time, so none outlives its command.
                updater.Dispose();
                // Raised after the rebuild so bindings on ExtUnitsList read it again.
                RaisePropertyChanged("ExtUnitsList");
                AllButtonEnable = true;
            });

            OpenFile = new DelegateCommand(() => {
                var dialog = new DialogService();
                // The filter offers only .enc2 and .pkg2 files; whatever path the dialog reports
                // is stored as it is.
                dialog.OpenFileDialog("firmware files (*.enc2;*.pkg2)|*.enc2;*.pkg2");
                EuFileName = dialog.FilePath;
            });

            // Checks the port, password, file and selected unit in that order. Each failed check
            // shows its own message and returns before the latch is touched, and the whole file is
            // read before sending.
            EuUpdate = new DelegateCommand(async () => {
                if (string.IsNullOrEmpty(SelectedPort))
                {
                    Messagebox.Show("Обновление ПО", "COM порт не выбран", MessageBoxButton.OK, Messagebox.MessageType.Error);
                    return;
                }
                // The password must be exactly six characters, all digits: the second test
                // compares the length with the count of digit characters, so "12a456" fails.
                // char.IsDigit also accepts non-ASCII decimal digits.
                if (Password.Length != 6 || Password.Length != Password.Count(c => char.IsDigit(c)))
                {
                    Messagebox.Show("Обновление ПО", "Пароль должен состоять из 6 цифр", MessageBoxButton.OK, Messagebox.MessageType.Error);
                    return;
                }
                if (string.IsNullOrEmpty(EuFileName))
                {
                    Messagebox.Show("Обновление ПО МР", "Файл с ПО не выбран.", MessageBoxButton.OK, Messagebox.MessageType.Error);
                    return;
                }
                // A selected entry without a UID is rejected the same way as no selection.
                if (SelectedEu == null || SelectedEu.UID == null)
                {
                    Messagebox.Show("Обновление ПО МР", "МР не выбран или выбранный МР не поддерживает функцию обновления ПО", MessageBoxButton.OK, Messagebox.MessageType.Error);
                    return;
                }

                updater = new EuUpdateFirmwareModel(SelectedPort, int.Parse(SelectedBaud));
                AllButtonEnable = false;
                EuDownloadingProgressVisibility = Visibility.Visible;

                // The whole file is read into memory. The callback reports a of b: for example 30
                // of 120 shows "30/120" and sets progress to 25. The cast truncates, so 1 of 3
                // gives 33.
                var update_result = await updater.UpdateFirmware(SelectedDeviceAddress, SelectedEu.Address, File.ReadAllBytes(EuFileName), Password, (a, b) => 
                {
                    EuProgressText = $"{a}/{b}";
                    EuDownloadingProgress = (int)(((float)a / b) * 100d);
                });

                if (update_result.res)
                {
                    Messagebox.Show("Обновление ПО МР", "Обновление успешно завершено.", MessageBoxButton.OK, Messagebox.MessageType.Information);
                }
                else
                {
                    Messagebox.Show("Обновление ПО МР", $"Ошибка при обновлении: {update_result.answer}.", MessageBoxButton.OK, Messagebox.MessageType.Error);
                }

                // Disposed after both success and failure, before the progress bar is hidden and
                // the latch released.
                updater.Dispose();
                EuDownloadingProgressVisibility = Visibility.Hidden;
                AllButtonEnable = true;
            });
        }

        public int DownloadingProgress { get => _downloadingProgress; set { _downloadingProgress = value; RaisePropertyChanged("DownloadingProgress"); } }
        public Visibility DownloadingProgressVisibility { get => _downloadingProgressVisibility; set { _downloadingProgressVisibility = value; RaisePropertyChanged("DownloadingProgressVisibility"); } }
        public string DownloadingFileName { get => _downloadingFileName; set { _downloadingFileName = value; RaisePropertyChanged("DownloadingFileName"); } }
        public string DownloadingStatus { get => _downloadingStatus; set { _downloadingStatus = value; RaisePropertyChanged("DownloadingStatus"); } }
        public DelegateCommand OpenFileDialogShow { get; set; }
        public DelegateCommand StartDownloading { get; set; }

        /// <summary>
        /// Protocols offered for the download. SelectedProtocol raises no change notification, and
        /// StartDownloading reads its ProtocolType, so one must be chosen first.
        /// </summary>
        public ObservableCollection<PumpProtocol> ProtocolList { get; set; }
        public PumpProtocol SelectedProtocol { get; set; }

        /// <summary>
        /// Creates the controller firmware download commands. StartDownloading checks the inputs
        /// and the firmware against the device's reported version, probes the port, then hands
        /// either a file path or extracted firmware bytes to a Downloader.
        /// </summary>
        private void InitUpdateSoftware()
        {
            DownloadingProgressVisibility = Visibility.Hidden;
            // Two protocols are offered, each pairing a display name with the PROT_TYPE passed to
            // the Downloader.
            ProtocolList = new ObservableCollection<PumpProtocol>()
            {
                new PumpProtocol() { Descr = "LORREREN", ProtocolType = PROT_TYPE.PROT_LORREREN },
                new PumpProtocol() { Descr = "SANKI", ProtocolType = PROT_TYPE.SANKI_PROT },
            };

            OpenFileDialogShow = new DelegateCommand(()=> 
            {
                var dialog = new DialogService();
                dialog.OpenFileDialog("firmware files (*.enc2;*.pkg2)|*.enc2;*.pkg2");
                DownloadingFileName = dialog.FilePath;
            });

            // Validation happens in a fixed order: port, six-digit password, existing file, then
            // the busy latch. Only after these does it query the device version.
            StartDownloading = new DelegateCommand(async () =>
            {
                if (string.IsNullOrEmpty(SelectedPort))
                {
                    Messagebox.Show("Обновление ПО", "COM порт не выбран", MessageBoxButton.OK, Messagebox.MessageType.Error);
                    return;
                }
                if (Password.Length != 6 || Password.Length != Password.Count(c => char.IsDigit(c)))
                {
                    Messagebox.Show("Обновление ПО", "Пароль должен состоять из 6 цифр", MessageBoxButton.OK, Messagebox.MessageType.Error);
                    return;
                }
                if (string.IsNullOrEmpty(DownloadingFileName) || !File.Exists(DownloadingFileName))
                {
                    Messagebox.Show("Обновление ПО", "Файл для обновления не найден или не существует", MessageBoxButton.OK, Messagebox.MessageType.Error);
                    return;
                }
                // The latch is checked after validation, so validation messages can still appear
                // while another command runs.
                if (!AllButtonEnable)
                    return;
                AllButtonEnable = false;
                byte[] firmware = null;

                // sw_ver is nullable; when the device reports no version, the code below follows
                // the fallback paths.
                var version = await Controller.GetDeviceVersion(SelectedPort, int.Parse(SelectedBaud), false, SelectedDeviceAddress);
                // Path.GetExtension includes the dot and the comparison is exact, so any other
                // extension, including ".PKG2", takes the enc2 branch.
                if (Path.GetExtension(DownloadingFileName) == ".pkg2")
                {
                    if (version.sw_ver.HasValue)
                    {
                        // The package is split into firmware entries. Only those whose HardwareId
                        // equals the hardware family derived from the device's version are kept.
                        var version_check = FirmwareSerializer.FirmwareSerializer.Deserialize(File.ReadAllBytes(DownloadingFileName)).Where(a => a.HardwareId == GetHWVersion(version.sw_ver.Value));
                        if (!version_check.Any())
                        {
                            Messagebox.Show("Обновление ПО", "В выбранном файле нет подходящей прошивки для данного контроллера.", MessageBoxButton.OK, Messagebox.MessageType.Error);
                            AllButtonEnable = true;
                            return;
                        }
                        // When several entries match, the first in package order is used.
                        Firmware suitable = version_check.FirstOrDefault();
                        // The flag file records, as JSON, the package file name and the chosen
                        // entry's Version. A later run against a device that reports no version
                        // can then pick the same entry.
                        if (File.Exists(FirmwareFlagFile))
                            File.Delete(FirmwareFlagFile);
                        File.WriteAllText(FirmwareFlagFile, JsonConvert.SerializeObject(new LastUpdateInfo() { Filename = Path.GetFileName(DownloadingFileName), FirmwareName = suitable.Version }));
               
                        firmware = suitable.EncFileContent;
                    }
                    else
                    {
                        // Without a reported version, the last recorded choice is reused only when
                        // its file name matches the chosen file and the package still holds an
                        // entry with that Version.
                        string last_update_firmware_name = null;
                        try
                        {
                            var last_download_info = JsonConvert.DeserializeObject<LastUpdateInfo>(File.ReadAllText(FirmwareFlagFile));
                            if (last_download_info.Filename == Path.GetFileName(DownloadingFileName))
                            {
                                if (FirmwareSerializer.FirmwareSerializer.Deserialize(File.ReadAllBytes(DownloadingFileName)).Where(a => a.Version == last_download_info.FirmwareName).Any())
                                {
                                    last_update_firmware_name = last_download_info.FirmwareName;
                                    firmware = FirmwareSerializer.FirmwareSerializer.Deserialize(File.ReadAllBytes(DownloadingFileName)).Where(a => a.Version == last_download_info.FirmwareName).First().EncFileContent;
                                }
                            }
                        }
                        catch { }
                        // No usable record: the error is shown and the flag file is removed, so a
                        // stale record is not reused.
                        if (last_update_firmware_name == null)
                        {
                            Messagebox.Show("Обновление ПО", "В выбранном файле нет подходящей прошивки для данного контроллера.", MessageBoxButton.OK, Messagebox.MessageType.Error);
                            AllButtonEnable = true;
                            if (File.Exists(FirmwareFlagFile))
                                File.Delete(FirmwareFlagFile);
                            return;
                        }
                    }
                }
                else
                {
                    // In the enc2 branch firmware stays null, so the Downloader later receives the
                    // file path instead of bytes.
                    if (version.sw_ver.HasValue)
                    {
                        // The hardware id read from the enc2 file must equal the family derived
                        // from the device's version, or the update stops here.
                        var enc_hw = FirmwareSerializer.FirmwareSerializer.GetHWEncVersion(File.ReadAllBytes(DownloadingFileName));
                        if (GetHWVersion(version.sw_ver.Value) != enc_hw)
                        {
                            Messagebox.Show("Обновление ПО", "Выбранный enc2 файл прошивки не совместим с контроллером.", MessageBoxButton.OK, Messagebox.MessageType.Error);
                            AllButtonEnable = true;
                            return;
                        }
                    }
                    else
                    {
                        // With no reported version the enc2 file cannot be checked; the user may
                        // go on only by answering Yes to the warning.
                        var msg_result = Messagebox.Show("Обновление ПО", "Не удалось получить текущую версию контроллера, продолжение обновления может привести контроллер в неработоспособное состояние. Продолжить?", MessageBoxButton.YesNo, Messagebox.MessageType.Warning);
                        if (msg_result != MessageBoxResult.Yes)
                        {
                            AllButtonEnable = true;
                            return;
                        }
                    }
                }

                // Opening and closing the port once turns a busy or missing port into a message
                // before any Downloader is created.
                try
                {
                    using (var sp = new SerialPort(SelectedPort))
                    {
                        sp.Open();
                        sp.Close();
                    }
                }
                catch
                {
                    Messagebox.Show("Обновление ПО", "Ошибка открытия COM порта", MessageBoxButton.OK, Messagebox.MessageType.Error);
                    AllButtonEnable = true;
                    return;
                }

                // && binds tighter than ||, so this reads as a non-empty file name or extracted
                // firmware bytes.
                if (DownloadingFileName != null && DownloadingFileName != "" || firmware != null)
                {
                    try
                    {
                        if (firmware == null)
                        {
                            // Opening and closing the file checks that it can be opened; any
                            // failure here lands in the catch below and is shown.
                            FileStream fs = new FileStream(DownloadingFileName, FileMode.Open);
                            fs.Close();

                            // The password is passed as its UTF-8 bytes; six ASCII digits give six
                            // bytes.
                            _downloader = new Downloader(SelectedPort, SelectedDeviceAddress, DownloadingFileName, int.Parse(SelectedBaud), SelectedProtocol.ProtocolType, System.Text.Encoding.UTF8.GetBytes(Password));
                        }
                        else
                        {
                            // For a .pkg2 file the Downloader gets the encrypted content of the
                            // selected entry rather than the package path.
                            _downloader = new Downloader(SelectedPort, SelectedDeviceAddress, firmware, int.Parse(SelectedBaud), SelectedProtocol.ProtocolType, System.Text.Encoding.UTF8.GetBytes(Password));
                        }
   
                        DownloadingProgressVisibility = Visibility.Visible;
                    }
                    catch (Exception e)
                    {
                        // A constructor or file failure shows the exception text and releases the
                        // latch.
                        Messagebox.Show("Обновление ПО", e.Message, MessageBoxButton.OK, Messagebox.MessageType.Error);
                        AllButtonEnable = true;
                    }
                }
                else
                {
                    Messagebox.Show("Обновление ПО", "Файл не выбран", MessageBoxButton.OK, Messagebox.MessageType.Error);
                }
            });
        }

        /// <summary>
        /// Maps a full software version number to a hardware family number. The last two digits are
        /// dropped by integer division, and the remaining prefix is looked up in a fixed table.
        /// </summary>
        int GetHWVersion(int full_sw_ver)
        {
            // Integer division truncates, so 510012 gives 5100, which maps to 5, and 10437 gives
            // 104, which maps to 14.
            var hw = full_sw_ver / 100;
            switch (hw)
            {
                case (3):
                    return 3;
                case (4):
                case (30204):
                    return 4;
                case (5):
                case (5100):
                    return 5;
                case (7):
                    return 7;
                case (8):
                    return 8;
                case (14):
                case (104):
                case (204):
                case (9904):
                    return 14;
                case (105):
                case (5101):
                case (5102):
                    return 15;
                case (16):
                case (26):
                case (5104):
                    return 16;
                // Any prefix not listed, such as 9 from 999 or a negative value, falls back to
                // family 2.
                default:
                    return 2;
            }
        }
    }
}
