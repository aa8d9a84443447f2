/*
 * Holds the state and commands for manual fuel dispensing tests driven over a serial port.
 * FillingInit builds the nozzle list from the saved drain addresses and wires every command:
 * editing and moving through the list, setup/start/stop/continue/reset calls on a PumpIssueModel,
 * a calibration routine, and switching polling on and off. SwitchPumpTest opens the model on the
 * selected port, clears cached readings and runs PollPumps on a worker task until
 * CancellationSource is cancelled. SelectedPump and SelectedDeviceAddress trigger each other
 * through PumpSelectionChanged and AddressChanged. UpdatePumpStatus and UpdatePumpControls turn
 * the selected pump's LorrerenStatus into the enabled and animated state of the buttons.
 */
using Eco.Models;
using Eco.Models.Analizer;
using Eco.Models.Config;
using Eco.Models.Downloader;
using Eco.Models.Pump;
using Eco.Resources.Controls;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Eco.ViewModels
{
    partial class MainMenuViewModel : BindableBase
    {
        #region UART

        private Boolean isStarted;

        private readonly DispatcherTimer _timer = new DispatcherTimer();
        private readonly DispatcherTimer _timer2 = new DispatcherTimer();

        private Downloader _downloader;

        /// <summary>
        /// Created by SwitchPumpTest each time polling is switched on and disposed when it is
        /// switched off; every pump command goes through it.
        /// </summary>
        private PumpIssueModel _pumpTest;

        private const String _settings_filename = "settings.json";
        /// <summary>
        /// Supplies the drain addresses that seed Pumps in FillingInit; SaveSetting is called after
        /// every change to the nozzle list or the selected address.
        /// </summary>
        private CommonSettings _settings;

        private String _password;

        private bool _isPollChecked;

        /// <summary>
        /// True while a polling session is meant to run; SwitchPumpTest sets it back to false
        /// itself when it cannot start, so the flag reflects failed starts too.
        /// </summary>
        public bool IsPoolChecked
        {
            get { return _isPollChecked; }
            set
            {
                _isPollChecked = value;
                RaisePropertyChanged("IsPoolChecked");
            }
        }

        /// <summary>
        /// One entry per nozzle, capped at 12 by AddNozzle. Several entries can share one device
        /// address, which is why Setup updates every entry with the selected address rather than
        /// only the selected one.
        /// </summary>
        public ObservableCollection<PumpVM> Pumps { get; set; }

        private bool _pumpSelectionEnable;

        /// <summary>
        /// Cleared while a calibration is in progress so the selection cannot move to another pump
        /// between its awaited reads and writes.
        /// </summary>
        public bool PumpSelectionEnable
        {
            get { return _pumpSelectionEnable; }
            set
            {
                _pumpSelectionEnable = value;
                RaisePropertyChanged("PumpSelectionEnable");
            }
        }

        private PumpVM _selectedPump;
        /// <summary>
        /// Setting this fires PumpSelectionChanged, which refreshes the buttons and copies the
        /// pump's address into SelectedDeviceAddress; that setter in turn fires AddressChanged.
        /// </summary>
        public PumpVM SelectedPump
        {
            get { return _selectedPump; }
            set
            {
                _selectedPump = value;
                RaisePropertyChanged("SelectedPump");

                PumpSelectionChanged?.Execute();
            }
        }

        /// <summary>
        /// Stays null until FillingInit assigns it, so a selection made before that point raises
        /// only the property change notification.
        /// </summary>
        private DelegateCommand PumpSelectionChanged;

        /// <summary>
        /// NozzleOff and IssueActive get no command; they only show state through the enabled and
        /// animation flags set in UpdatePumpControls.
        /// </summary>
        public PumpButtonVM NozzleOff { get; set; }
        public PumpButtonVM PumpSetupButton { get; set; }
        public PumpButtonVM PumpStartButton { get; set; }
        public PumpButtonVM IssueActive { get; set; }
        public PumpButtonVM PumpStopButton { get; set; }
        public PumpButtonVM PumpContinueButton { get; set; }
        public PumpButtonVM PumpResetButton { get; set; }

        public PumpButtonVM PumpAdjustButton { get; set; }

        /// <summary>
        /// Shared result line for pump commands: Text holds the success message or the error
        /// returned by the model, IsAlert marks failures.
        /// </summary>
        public CommandStatus CommandStatus { get; set; }
        /// <summary>
        /// Replaced by a new source each time polling starts and cancelled when polling is switched
        /// off.
        /// </summary>
        public CancellationTokenSource CancellationSource { get; set; }


        #endregion

        #region UKU

        private Boolean _isMoneyTarget;
        private Decimal _targetPrice;
        private Decimal _targetValue;
        /// <summary>
        /// Target amount for Setup, read as money or litres depending on IsMoneyTarget; Setup sends
        /// it in hundredths, so 10.00 becomes 1000.
        /// </summary>
        public Decimal TargetValue
        {
            get { return _targetValue; }
            set
            {
                _targetValue = value;
                RaisePropertyChanged("TargetValue");
            }
        }
        /// <summary>
        /// Price passed to Setup in hundredths, truncated: 12.34 becomes 1234 and 12.345 also
        /// becomes 1234.
        /// </summary>
        public Decimal TargetPrice
        {
            get { return _targetPrice; }
            set
            {
                _targetPrice = value;
                RaisePropertyChanged("TargetPrice");
            }
        }
        public Boolean IsMoneyTarget
        {
            get { return _isMoneyTarget; }
            set
            {
                _isMoneyTarget = value;
                RaisePropertyChanged("IsMoneyTarget");
            }
        }

        #endregion

        #region LOGGER
        private LogVM logWindowContext = null;
        public DelegateCommand openLog { get; set; }
        private bool _logEnableButton;
        public bool LogEnableButton
        {
            get { return _logEnableButton; }
            set
            {
                _logEnableButton = value;
                RaisePropertyChanged("LogEnableButton");
            }
        }
        private Eco.Views.Windows.Log logWindow;

        #endregion

        #region Common
        private String _version;
        private Visibility _eco5ConfigTabVisibility;
        private Visibility _eco3ConfigTabVisibility;
        private Boolean _showNozzleManagerPanel;
        private Int32 _selectedDeviceAddress;

        public String AppVersion
        {
            get => _version;

            set
            {
                _version = value;
                this.RaisePropertyChanged(nameof(this.AppVersion));
            }
        }

        public Visibility Eco5ConfigTabVisibility
        {
            get { return _eco5ConfigTabVisibility; }
            set
            {
                _eco5ConfigTabVisibility = value;
                RaisePropertyChanged("Eco5ConfigTabVisibility");
            }
        }
        public Visibility Eco3ConfigTabVisibility
        {
            get { return _eco3ConfigTabVisibility; }
            set
            {
                _eco3ConfigTabVisibility = value;
                RaisePropertyChanged("Eco3ConfigTabVisibility");
            }
        }

        public ObservableCollection<String> ComList { get; set; }

        public Visibility NozzleManagerVisibility { get; set; }
        /// <summary>
        /// Besides showing the panel, this flag gates every pump command and the address rebinding
        /// in AddressChanged; with it off those commands return at once.
        /// </summary>
        public Boolean ShowNozzleManagerPanel
        {
            get => _showNozzleManagerPanel;

            set
            {
                _showNozzleManagerPanel = value;
                this.NozzleManagerVisibility = _showNozzleManagerPanel ? Visibility.Visible : Visibility.Collapsed;
                this.RaisePropertyChanged(nameof(this.ShowNozzleManagerPanel));
                this.RaisePropertyChanged(nameof(this.NozzleManagerVisibility));
            }
        }
        /// <summary>
        /// Each assignment fires AddressChanged, even when the value is unchanged.
        /// </summary>
        public Int32 SelectedDeviceAddress
        {
            get
            {
                return _selectedDeviceAddress;
            }
            set
            {
                _selectedDeviceAddress = value;
                RaisePropertyChanged("SelectedDeviceAddress");
                AddressChanged?.Execute();
            }
        }

        private DelegateCommand AddressChanged { get; set; }

        /// <summary>
        /// SelectedBaud is parsed with Int32.Parse when polling starts; a non-numeric value throws
        /// inside the try block there and is shown as an error.
        /// </summary>
        public String SelectedPort { get; set; }
        public String SelectedBaud { get; set; }

        private System.Windows.WindowState _curWindowState;
        public System.Windows.WindowState CurWindowState { get => _curWindowState; set { _curWindowState = value; this.RaisePropertyChanged(nameof(this.CurWindowState)); } }

        private Visibility _maximizeButtonVisibility;
        public Visibility MaximizeButtonVisibility { get => this._maximizeButtonVisibility; set { this._maximizeButtonVisibility = value; RaisePropertyChanged(nameof(this.MaximizeButtonVisibility)); } }

        private Visibility _minimizeButtonVisibility;
        public Visibility MinimizeButtonVisibility { get => this._minimizeButtonVisibility; set { this._minimizeButtonVisibility = value; RaisePropertyChanged(nameof(this.MinimizeButtonVisibility)); } }

        /// <summary>
        /// Derived from _AllButtonEnable, so AllButtonEnable raises the change for this property as
        /// well.
        /// </summary>
        public Visibility ReadAllLabelVisibility => _AllButtonEnable ? Visibility.Hidden : Visibility.Visible;

        private Boolean _AllButtonEnable;
        /// <summary>
        /// Setting this to false also triggers SaveSetting.
        /// </summary>
        public Boolean AllButtonEnable
        {
            get { return _AllButtonEnable; }
            set
            {
                _AllButtonEnable = value;
                RaisePropertyChanged(nameof(this.AllButtonEnable));
                RaisePropertyChanged(nameof(this.ReadAllLabelVisibility));
                if (!value)
                    SaveSetting();
            }
        }
        private String _readEventStatus;
        public String ReadEventStatus
        {
            get => _readEventStatus;

            set
            {
                _readEventStatus = value;
                RaisePropertyChanged(nameof(ReadEventStatus));
            }
        }

        private Boolean txLed { get; set; }
        private Boolean rxLed { get; set; }

        public Boolean TxLed
        {
            get => txLed;
            set
            {
                txLed = value;
                RaisePropertyChanged("TxLed");
            }
        }
        public Boolean RxLed
        {
            get => rxLed;
            set
            {
                rxLed = value;
                RaisePropertyChanged("RxLed");
            }
        }

        #endregion
        private LorrerenAnalizer analizer;
        public String _logFileName;
        private Boolean _WriteParamButtonEnable;
        private Boolean _WriteAdjustParamButtonEnable;

        //  EcoConfigurationPages
        #region Configuration

        private String _configurationReadProgressStatus;
        private Int32 _configurationReadProgress;
        private PumpConfigModel EcoConfiguration;
        private DeviceConfiguration EcoConfigurationReaden;
        private const String Caption = "Конфигурация";
        #endregion

        #region EcoBaseSettings
        private Visibility _readConfigurationEco5SpinnerVis;
        private Visibility _writeConfigurationEco5SpinnerVis;
        private Visibility _setAddressesEco5SpinnerVis;
        private Visibility _findNewDevicesEco5SpinnerVis;
        #endregion
        #region FirmwareUpdate

        private String _downloadingDeviceFileName;
        private String _downloadProcessLabel;

        private Eco5DeviceBaseVM _selectedDevice;

        private String _findPumpStatus;
        private Boolean _searchActive;
        private Int32 _deliveredVolume;
        private String _selectedPipe;
        private String _paramSearchKeyword;
        private String _newTotalValue;
        private Int32 _deviceID;

        private PumpChannel _selectedPumpChannel;
        private Int32 _channelAddress;


        private Eco.Models.EuUpdateFirmwareModel updater;

        private String _euFileName;

        private EuInfoVM _selectedEu;

        private Visibility _euDownloadingProgressVisibility;
        private Int32 euDownloadingProgress;
        private String _euProgressText;

        private Int32 _downloadingProgress;
        private String _downloadingFileName;
        private Visibility _downloadingProgressVisibility;
        private String _downloadingStatus;
        private const String FirmwareFlagFile = "lastdownload.json";
        #endregion

        #region Commands
        public DelegateCommand FillingSelectUp { get; set; }
        public DelegateCommand FillingSelectDown { get; set; }
        public DelegateCommand TogglePumpMode { get; set; }
        public DelegateCommand<Object> SwitchPumpTest { get; set; }
        public DelegateCommand AddNozzle { get; set; }
        public DelegateCommand RemoveNozzle { get; set; }


        #endregion

        private int selectedTabIndex;

        /// <summary>
        /// Must run before the pump commands and buttons are used: it creates Pumps, CommandStatus
        /// and every button object, and assigns PumpSelectionChanged and AddressChanged last among
        /// the handlers that the setters call.
        /// </summary>
        private void FillingInit()
        {
            // Default setup values shown in the target fields: price 12.34, amount 10.00.
            TargetPrice = 12.34m;
            TargetValue = 10.00m;
            this.CommandStatus = new CommandStatus();

            Pumps = new ObservableCollection<PumpVM>();
            // Each saved drain address becomes one nozzle entry; with no settings or no address
            // list, Pumps stays empty and polling later refuses to start.
            _settings?.DrainAddress?.ToList().ForEach(a => Pumps.Add(new PumpVM() { Address = a }));

            // PumpSelectionChanged is still null at this point and the buttons do not exist yet,
            // so this only raises the change notification.
            if (Pumps.Count > 0) SelectedPump = Pumps[0];

            // Adds an entry for the currently selected device address; it copies Total,
            // TotalVolume and PipeType from the first entry with the same address so the new
            // nozzle shows the same readings, and all three stay null if there is none.
            AddNozzle = new DelegateCommand(() =>
            {
                if (Pumps.Count < 12)
                {
                    PumpVM originalPump = Pumps.FirstOrDefault(a => a.Address == SelectedDeviceAddress);
                    Pumps.Add(new PumpVM() { Address = SelectedDeviceAddress, Total = originalPump?.Total, TotalVolume = originalPump?.TotalVolume, PipeType = originalPump?.PipeType });
                    SaveSetting();
                }
                else
                {
                    Messagebox.Show("Налив", "Превышено максимальное кол-во рукавов", MessageBoxButton.OK, Messagebox.MessageType.Error);
                }
            });
            // Removes the selected entry; when it was not the first, selection moves to the entry
            // before it. SaveSetting runs even when nothing was selected.
            RemoveNozzle = new DelegateCommand(() =>
            {
                if (SelectedPump != null)
                {
                    int index = Pumps.IndexOf(SelectedPump);
                    Pumps.Remove(SelectedPump);

                    if (index >= 1)
                        SelectedPump = Pumps[index - 1];
                }


                SaveSetting();
            });
            // Moves selection one entry up and stops at the first entry; an entry not found in
            // Pumps gives -1 here, which fails the bounds check.
            FillingSelectUp = new DelegateCommand(() =>
            {
                if (SelectedPump == null) return;

                int index = Pumps.IndexOf(SelectedPump);
                index--;
                if (index >= 0)
                    SelectedPump = Pumps[index];

            });
            // Moves selection one entry down and stops at the last entry.
            FillingSelectDown = new DelegateCommand(() =>
            {
                if (SelectedPump == null) return;

                int index = Pumps.IndexOf(SelectedPump);
                index++;
                if (index < Pumps.Count)
                    SelectedPump = Pumps[index];



            });

            NozzleOff = new PumpButtonVM();
            // Setup switches polling on first when it is off. SwitchPumpTest runs synchronously up
            // to its first await, so a missing port or empty list has already cleared
            // IsPoolChecked by the next check, and Setup then stops.
            PumpSetupButton = new PumpButtonVM()
            {
                Command = new DelegateCommand(async () =>
                {
                    if (!ShowNozzleManagerPanel) return;

                    if (!IsPoolChecked)
                    {
                        IsPoolChecked = true;
                        SwitchPumpTest.Execute(true);
                    }

                    if (SelectedPump == null || !IsPoolChecked) return;

                    // Sends the pump its target: price and amount both in hundredths, plus whether
                    // the amount is money or volume.
                    var ret = await _pumpTest?.Setup(SelectedPump.Address, ((int)(TargetPrice * 100)), ((int)(TargetValue * 100)), IsMoneyTarget);
                    if (ret.Ok)
                    {
                        // A successful setup clears the error mask on every entry sharing the
                        // address, since those entries share one device.
                        Pumps.Where(a => a.Address == SelectedPump.Address).ToList().ForEach(a => { a.ErrorMask = null; });
                        // Shows the target with two decimals and a suffix chosen by IsMoneyTarget,
                        // so 10 litres shows as 10.00 with the volume suffix.
                        SelectedPump.TargetVolume = $"{TargetValue.ToString("0.00")}{(IsMoneyTarget ? "р" : "л")}";

                        CommandStatus.Text = "Команда выполнена успешно";
                        CommandStatus.IsAlert = false;

                        // Only a volume target is stored, in thousandths of a litre: 10.00 becomes
                        // 10000. The calibration below takes this value as the volume that was
                        // dispensed.
                        if (!IsMoneyTarget)
                            Pumps.Where(a => a.Address == SelectedPump.Address).ToList().ForEach(a => a.TotalVolume = ((Int32)(TargetValue * 1000)));
                    }
                    else
                    {
                        CommandStatus.Text = ret.Error;
                        CommandStatus.IsAlert = true;
                    }
                })
            };

            // Start, Stop, Continue and Reset all follow one pattern: require the panel and a
            // selected pump, call the model with the pump's address, then report Ok or the
            // returned error through CommandStatus. They do not check the button enabled state.
            PumpStartButton = new PumpButtonVM()
            {
                Command = new DelegateCommand(async () =>
                {
                    if (!ShowNozzleManagerPanel) return;

                    if (SelectedPump == null) return;

                    var ret = await _pumpTest?.Start(SelectedPump.Address);
                    if (ret.Ok)
                    {
                        CommandStatus.Text = "Команда выполнена успешно";
                        CommandStatus.IsAlert = false;
                    }
                    else
                    {
                        CommandStatus.Text = ret.Error;
                        CommandStatus.IsAlert = true;
                    }
                })
            };
            IssueActive = new PumpButtonVM();
            PumpStopButton = new PumpButtonVM()
            {
                Command = new DelegateCommand(async () =>
                {
                    if (!ShowNozzleManagerPanel) return;

                    if (SelectedPump == null) return;

                    var ret = await _pumpTest?.Stop(SelectedPump.Address);
                    if (ret.Ok)
                    {
                        CommandStatus.Text = "Команда выполнена успешно";
                        CommandStatus.IsAlert = false;
                    }
                    else
                    {
                        CommandStatus.Text = ret.Error;
                        CommandStatus.IsAlert = true;
                    }
                })
            };
            PumpContinueButton = new PumpButtonVM()
            {
                Command = new DelegateCommand(async () =>
                {
                    if (!ShowNozzleManagerPanel) return;

                    if (SelectedPump == null) return;

                    var ret = await _pumpTest?.Continue(SelectedPump.Address);
                    if (ret.Ok)
                    {
                        CommandStatus.Text = "Команда выполнена успешно";
                        CommandStatus.IsAlert = false;
                    }
                    else
                    {
                        CommandStatus.Text = ret.Error;
                        CommandStatus.IsAlert = true;
                    }
                })
            };
            PumpResetButton = new PumpButtonVM()
            {
                Command = new DelegateCommand(async () =>
                {
                    if (!ShowNozzleManagerPanel) return;

                    if (SelectedPump == null) return;

                    var ret = await _pumpTest?.Reset(SelectedPump.Address);
                    if (ret.Ok)
                    {
                        // A successful reset marks the pump's total as not yet received.
                        SelectedPump.TotalReceived = false;
                        CommandStatus.Text = "Команда выполнена успешно";
                        CommandStatus.IsAlert = false;
                    }
                    else
                    {
                        CommandStatus.Text = ret.Error;
                        CommandStatus.IsAlert = true;
                    }
                })
            };
            // Calibration. From the last dose, the firmware version, a weight parameter and an
            // impulses-per-litre parameter it computes a new adjustment ratio, then writes it
            // under the password only if it lies between 0.9 and 1.1.
            PumpAdjustButton = new PumpButtonVM()
            {
                Command = new DelegateCommand(async () =>
                {
                    if (!ShowNozzleManagerPanel) return;

                    if (SelectedPump == null) return;

                    // Adjusting stays true across all the awaits below, so a second press during a
                    // run is ignored.
                    if (SelectedPump.Adjusting) return;

                    // When the pump's PipeType is true, a branch must be picked in SelectedPipe
                    // before calibrating.
                    if (SelectedPump.PipeType == true && String.IsNullOrEmpty(SelectedPipe))
                    {
                        Messagebox.Show("Юстировка", "Выберите гидроветвь", MessageBoxButton.OK, Messagebox.MessageType.Error);
                        return;
                    }

                    PumpSelectionEnable = false;

                    // The branch is the index of SelectedPipe in PipeSelectionItems, so 0 or 1; it
                    // stays null when SelectedPipe is not in the list, and null selects the
                    // single-branch parameter numbers below.
                    Int32? pipe = null;
                    if (PipeSelectionItems.IndexOf(SelectedPipe) >= 0)
                        pipe = PipeSelectionItems.IndexOf(SelectedPipe);

                    // The password must have exactly six characters and all of them digits:
                    // "123456" passes, while "12345a" fails because only five characters are
                    // digits.
                    if (Password.Length != 6 || Password.Length != Password.Count(c => Char.IsDigit(c)))
                    {
                        Messagebox.Show("Юстировка", "Пароль должен состоять из 6 цифр", MessageBoxButton.OK, Messagebox.MessageType.Error);
                        PumpSelectionEnable = true;
                        return;
                    }

                    WriteRatioButtonSpinEnable = Visibility.Visible;

                    SelectedPump.Adjusting = true;

                    var last = await _pumpTest.ReadDose(SelectedPump.Address);

                    var version = await _pumpTest.ReadParamRequest(SelectedPump.Address, 0);

                    // Parameter numbers depend on the branch: first branch, second branch, or none
                    // when pipe is null. The same three-way choice selects the write target below.
                    var weigth = await _pumpTest.ReadParamRequest(SelectedPump.Address, pipe != null ? (pipe == 0 ? 194 : 195) : 101);

                    var imp_for_litr = await _pumpTest.ReadParamRequest(SelectedPump.Address, pipe != null ? (pipe == 0 ? 196 : 197) : 150);


                    // If any of the four reads returned null, nothing is written and the status
                    // shows a read error.
                    if (version != null && weigth != null && imp_for_litr != null && last != null)
                    {
                        // The last two decimal digits of the version decide the weight scale:
                        // version 132 gives 32, so the raw weight is divided by 1000; version 131
                        // gives 31, so it is divided by 100.
                        Boolean ext_acc = (version.Value % 100) >= 32;
                        Double w = (float)weigth.Value / (ext_acc ? 1000 : 100);
                        Double imp = imp_for_litr.Value;

                        // Example: TotalVolume 10000 (from a 10.00 l setup), last dose 1000 and
                        // weight 1.02 give 10000 / 10000 * 1.02 = 1.02; with 1000 impulses per
                        // litre the divisor 1000 / 1000 is 1, so the ratio is 1.02. A zero dose
                        // gives an infinite or NaN value, which fails the range check.
                        Double expected_weigth = ((double)SelectedPump.TotalVolume) / ((double)last.Value * 10) * w;
                        Double expected_ratio = (expected_weigth) / (1000 / imp);

                        // The bounds are inclusive, so exactly 0.9 or 1.1 is accepted.
                        if (expected_ratio >= 0.9 && expected_ratio <= 1.1)
                        {
                            var param_no = pipe != null ? (pipe == 0 ? 186 : 187) : 162;
                            // The ratio is written in ten-thousandths and truncated, so 1.02 is
                            // sent as 10200, with the password sent as its ASCII bytes.
                            if (await _pumpTest.WriteParamRequest(SelectedPump.Address, param_no, (int)(expected_ratio * 10000), ASCIIEncoding.ASCII.GetBytes(Password)))
                            {
                                var new_ratio = await _pumpTest.ReadParamRequest(SelectedPump.Address, param_no);

                                await _pumpTest.WriteParamRequest(SelectedPump.Address, 999, 123456, ASCIIEncoding.ASCII.GetBytes(Password));
                                CommandStatus.Text = "Юстировочный коэффициент успешно изменен";
                                // After a successful write, both stored ratios on the entry are
                                // cleared.
                                SelectedPump.SetRatio(0, null);
                                SelectedPump.SetRatio(1, null);
                                CommandStatus.IsAlert = false;
                            }
                            else
                            {
                                CommandStatus.Text = "Ошибка при изменении юстировочного коэффициента";
                                CommandStatus.IsAlert = true;
                            }
                        }
                        else
                        {
                            CommandStatus.Text = "Расчётный коэффициент не в границах допустимых значений (0.9<x<1.1)";
                            CommandStatus.IsAlert = true;
                        }
                    }
                    else
                    {
                        CommandStatus.Text = "Ошибка в определении текущего коэффициента и кол-ва импульсов на литр";
                        CommandStatus.IsAlert = true;
                    }
                    // Reached on every path after the reads, so the spinner, the Adjusting flag
                    // and the pump selection are restored whether the calibration succeeded or
                    // not.
                    WriteRatioButtonSpinEnable = Visibility.Collapsed;
                    SelectedPump.Adjusting = false;

                    PumpSelectionEnable = true;
                })
            };

            // When the address field changes while the nozzle panel is shown, the selected entry
            // is moved to the new address. Its total, branch type and ratios are reset because
            // they belonged to the old device, and the buttons are refreshed.
            AddressChanged = new DelegateCommand(() =>
            {
                if (SelectedPump != null && ShowNozzleManagerPanel)
                {
                    if (SelectedPump.Address != SelectedDeviceAddress)
                    {
                        SelectedPump.Address = SelectedDeviceAddress;
                        SelectedPump.TotalReceived = false;
                        SelectedPump.PipeType = null;
                        SelectedPump.Ratios = new int?[2];
                        UpdatePumpControls(SelectedPump);
                    }
                }



                SaveSetting();
            });
            // Refreshes the buttons for the new selection, then syncs the address field. When the
            // address differs, this fires AddressChanged, which finds the addresses equal and only
            // saves the settings.
            PumpSelectionChanged = new DelegateCommand(() =>
            {
                if (SelectedPump == null) return;

                UpdatePumpControls(SelectedPump);
                if (SelectedDeviceAddress != SelectedPump.Address)
                    SelectedDeviceAddress = SelectedPump.Address;
            });
            // When starting, the flag is set before the command runs so that SwitchPumpTest can
            // clear it on failure. When stopping, polling is cancelled first and the flag is
            // cleared afterwards.
            TogglePumpMode = new DelegateCommand(() =>
            {
                if (!IsPoolChecked)
                {
                    IsPoolChecked = true;
                    SwitchPumpTest.Execute(true);
                }
                else
                {
                    SwitchPumpTest.Execute(false);
                    IsPoolChecked = false;
                }
            });
            // The argument must be a Boolean: true starts a polling session and false stops it;
            // any other object throws on the cast.
            SwitchPumpTest = new DelegateCommand<Object>(async (Object a) =>
            {
                if ((Boolean)a)
                {
                    // Both startup checks report the problem and clear IsPoolChecked before
                    // returning, so callers reading the flag see that the start failed.
                    if (String.IsNullOrEmpty(SelectedPort))
                    {
                        Messagebox.Show("Налив", "COM порт не выбран", MessageBoxButton.OK, Messagebox.MessageType.Error);
                        IsPoolChecked = false;
                        return;
                    }

                    if (Pumps.Count == 0)
                    {
                        Messagebox.Show("Налив", "Не задано ни одной ТРК", MessageBoxButton.OK, Messagebox.MessageType.Error);
                        IsPoolChecked = false;
                        return;
                    }

                    // Opening the model, including parsing the baud rate, happens inside the try
                    // block, so a bad port or rate is shown as a message and leaves polling off.
                    try
                    {
                        _pumpTest = new PumpIssueModel(SelectedPort, Int32.Parse(SelectedBaud));
                        // Cached readings from the previous session are cleared for every entry,
                        // so values shown after a restart come only from the new connection.
                        foreach (var p in Pumps)
                        {
                            p.PipeType = null;
                            p.Total = null;
                            p.TotalReceived = false;
                            p.TotalVolume = null;
                            p.Status = null;
                            p.Ratios = new int?[2];
                        }
                    }
                    catch (Exception e)
                    {
                        Messagebox.Show("Налив", e.Message, MessageBoxButton.OK, Messagebox.MessageType.Error);
                        IsPoolChecked = false;
                        return;
                    }

                    // A fresh token source is made for each session before polling starts; the
                    // command's await lasts until PollPumps returns.
                    CancellationSource = new CancellationTokenSource();
                    await Task.Run(PollPumps);
                }
                else
                {
                    // Stopping cancels the current session's source and disposes the serial model;
                    // the next start creates both again.
                    CancellationSource.Cancel();
                    _pumpTest?.Dispose();
                }
            });

            PumpSelectionEnable = true;
        }

        /// <summary>
        /// Stores a new status for a pump and refreshes the buttons only when the value actually
        /// changed and the pump is the selected one, so status changes on other pumps leave the
        /// buttons alone. A null status is stored like any other.
        /// </summary>
        private void UpdatePumpStatus(PumpVM pump, LorrerenStatus? status)
        {
            if (pump == null) return;

            if (pump.Status == status) return;

            pump.Status = status;
            if (SelectedPump == pump)
                UpdatePumpControls(pump);
        }
        /// <summary>
        /// Maps the pump's status to the enabled and animated flags of seven buttons; the branches
        /// cover separate statuses, so at most one of them applies. A null or unlisted status
        /// leaves every flag as it was, and the adjust button is never changed here.
        /// </summary>
        private void UpdatePumpControls(PumpVM pump)
        {
            // In this state every button is disabled and not animated.
            if (pump.Status == LorrerenStatus.ALTERNATIVE)
            {
                NozzleOff.IsButtonEnabled = false;
                NozzleOff.IsPanelAnimationEnabled = false;

                PumpSetupButton.IsButtonEnabled = false;
                PumpSetupButton.IsPanelAnimationEnabled = false;
                PumpStartButton.IsButtonEnabled = false;
                PumpStartButton.IsPanelAnimationEnabled = false;

                IssueActive.IsButtonEnabled = false;
                IssueActive.IsPanelAnimationEnabled = false;

                PumpStopButton.IsButtonEnabled = false;
                PumpStopButton.IsPanelAnimationEnabled = false;
                PumpContinueButton.IsButtonEnabled = false;
                PumpContinueButton.IsPanelAnimationEnabled = false;
                PumpResetButton.IsButtonEnabled = false;
                PumpResetButton.IsPanelAnimationEnabled = false;
            }
            // Nozzle down: only Setup is enabled, and it is animated.
            if (pump.Status == LorrerenStatus.NOZZLE_DOWN)
            {
                NozzleOff.IsButtonEnabled = false;
                NozzleOff.IsPanelAnimationEnabled = false;

                PumpSetupButton.IsButtonEnabled = true;
                PumpSetupButton.IsPanelAnimationEnabled = true;
                PumpStartButton.IsButtonEnabled = false;
                PumpStartButton.IsPanelAnimationEnabled = false;

                IssueActive.IsButtonEnabled = false;
                IssueActive.IsPanelAnimationEnabled = false;

                PumpStopButton.IsButtonEnabled = false;
                PumpStopButton.IsPanelAnimationEnabled = false;
                PumpContinueButton.IsButtonEnabled = false;
                PumpContinueButton.IsPanelAnimationEnabled = false;
                PumpResetButton.IsButtonEnabled = false;
                PumpResetButton.IsPanelAnimationEnabled = false;
            }
            // Nozzle up: the nozzle indicator is enabled and animated; Setup is enabled without
            // animation.
            if (pump.Status == LorrerenStatus.NOZZLE_UP)
            {
                NozzleOff.IsButtonEnabled = true;
                NozzleOff.IsPanelAnimationEnabled = true;

                PumpSetupButton.IsButtonEnabled = true;
                PumpSetupButton.IsPanelAnimationEnabled = false;
                PumpStartButton.IsButtonEnabled = false;
                PumpStartButton.IsPanelAnimationEnabled = false;

                IssueActive.IsButtonEnabled = false;
                IssueActive.IsPanelAnimationEnabled = false;

                PumpStopButton.IsButtonEnabled = false;
                PumpStopButton.IsPanelAnimationEnabled = false;
                PumpContinueButton.IsButtonEnabled = false;
                PumpContinueButton.IsPanelAnimationEnabled = false;
                PumpResetButton.IsButtonEnabled = false;
                PumpResetButton.IsPanelAnimationEnabled = false;
            }
            // Sanction: Start is enabled and animated; Stop is enabled without animation.
            if (pump.Status == LorrerenStatus.SANCTION)
            {
                NozzleOff.IsButtonEnabled = false;
                NozzleOff.IsPanelAnimationEnabled = false;

                PumpSetupButton.IsButtonEnabled = false;
                PumpSetupButton.IsPanelAnimationEnabled = false;
                PumpStartButton.IsButtonEnabled = true;
                PumpStartButton.IsPanelAnimationEnabled = true;

                IssueActive.IsButtonEnabled = false;
                IssueActive.IsPanelAnimationEnabled = false;

                PumpStopButton.IsButtonEnabled = true;
                PumpStopButton.IsPanelAnimationEnabled = false;
                PumpContinueButton.IsButtonEnabled = false;
                PumpContinueButton.IsPanelAnimationEnabled = false;
                PumpResetButton.IsButtonEnabled = false;
                PumpResetButton.IsPanelAnimationEnabled = false;
            }
            // Issue in progress: the issue indicator is enabled and animated, and Stop stays
            // available.
            if (pump.Status == LorrerenStatus.ISSUE)
            {
                NozzleOff.IsButtonEnabled = false;
                NozzleOff.IsPanelAnimationEnabled = false;

                PumpSetupButton.IsButtonEnabled = false;
                PumpSetupButton.IsPanelAnimationEnabled = false;
                PumpStartButton.IsButtonEnabled = false;
                PumpStartButton.IsPanelAnimationEnabled = false;

                IssueActive.IsButtonEnabled = true;
                IssueActive.IsPanelAnimationEnabled = true;

                PumpStopButton.IsButtonEnabled = true;
                PumpStopButton.IsPanelAnimationEnabled = false;
                PumpContinueButton.IsButtonEnabled = false;
                PumpContinueButton.IsPanelAnimationEnabled = false;
                PumpResetButton.IsButtonEnabled = false;
                PumpResetButton.IsPanelAnimationEnabled = false;
            }
            // Issue finished normally: Continue and Reset are both enabled and animated.
            if (pump.Status == LorrerenStatus.ISSUE_COMPLITE_NORM)
            {
                NozzleOff.IsButtonEnabled = false;
                NozzleOff.IsPanelAnimationEnabled = false;

                PumpSetupButton.IsButtonEnabled = false;
                PumpSetupButton.IsPanelAnimationEnabled = false;
                PumpStopButton.IsButtonEnabled = false;
                PumpStopButton.IsPanelAnimationEnabled = false;
                PumpStartButton.IsButtonEnabled = false;
                PumpStartButton.IsPanelAnimationEnabled = false;

                PumpContinueButton.IsButtonEnabled = true;
                PumpContinueButton.IsPanelAnimationEnabled = true;

                IssueActive.IsButtonEnabled = false;
                IssueActive.IsPanelAnimationEnabled = false;

                PumpResetButton.IsButtonEnabled = true;
                PumpResetButton.IsPanelAnimationEnabled = true;
            }
            // Issue finished with overflow: only Reset is enabled, and it is animated; Continue
            // stays disabled.
            if (pump.Status == LorrerenStatus.ISSUE_COMPLITE_OVF)
            {
                NozzleOff.IsButtonEnabled = false;
                NozzleOff.IsPanelAnimationEnabled = false;

                PumpSetupButton.IsButtonEnabled = false;
                PumpSetupButton.IsPanelAnimationEnabled = false;
                PumpStopButton.IsButtonEnabled = false;
                PumpStopButton.IsPanelAnimationEnabled = false;
                PumpStartButton.IsButtonEnabled = false;
                PumpStartButton.IsPanelAnimationEnabled = false;
                PumpContinueButton.IsButtonEnabled = false;
                PumpContinueButton.IsPanelAnimationEnabled = false;

                IssueActive.IsButtonEnabled = false;
                IssueActive.IsPanelAnimationEnabled = false;

                PumpResetButton.IsButtonEnabled = true;
                PumpResetButton.IsPanelAnimationEnabled = true;
            }
        }
    }
}
