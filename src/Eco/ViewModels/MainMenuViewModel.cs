/*
 * Main-window view model that handles window commands, keeps the serial port list in step with the
 * system, restores and saves connection settings as JSON, and runs cleanup on tab switches. The
 * constructor fills the port list first, then loads settings so the saved port can be checked
 * against it, calls the Init helpers, picks the start tab and starts two dispatcher timers that
 * refresh ports. The analyzer part has a capture callback that feeds text into a buffer guarded by
 * Locker. The buffer is appended to the chosen log file when it grows past 2048 characters and
 * again on stop.
 */
using EcoConfigurationModel;
using Eco.Models;
using Eco.Models.Analizer;
using Eco.Views.Windows;
using FirmwareSerializer;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using Xceed.Wpf.Toolkit;

namespace Eco.ViewModels
{
    internal partial class MainMenuViewModel : BindableBase
    {
        /// <summary>
        /// SelectedBaud is taken from this list when settings load; the analyzer passes it through
        /// int.Parse, so entries must stay numeric.
        /// </summary>
        public ObservableCollection<string> BaudList { get; set; } = new ObservableCollection<string>()
        {
             "4800",
             "9600",
             "19200"
        };

        /// <summary>
        /// Replaces _settings with a fresh snapshot of the current port, address, baud and pump
        /// addresses, then writes it as JSON. Any serialization or file exception is swallowed, so
        /// a failed save is silent and leaves only the in-memory copy updated.
        /// </summary>
        private void SaveSetting()
        {
            this._settings = new CommonSettings()
            {
                Com = SelectedPort,
                Address = SelectedDeviceAddress,
                Baud = SelectedBaud,
                DrainAddress = Pumps.Select(a => a.Address).ToArray(),
            };
            try
            {
                File.WriteAllText(_settings_filename, JsonConvert.SerializeObject(this._settings));
            }
            catch { }
        }

        /// <summary>
        /// The string passed to RaisePropertyChanged must match the property name, because bindings
        /// look it up by text.
        /// </summary>
        public bool WriteParamButtonEnable
        {
            get => this._WriteParamButtonEnable;
            set
            {
                this._WriteParamButtonEnable = value;
                this.RaisePropertyChanged("WriteParamButtonEnable");
            }
        }

        public bool WriteAdjustParamButtonEnable
        {
            get => this._WriteAdjustParamButtonEnable;
            set
            {
                this._WriteAdjustParamButtonEnable = value;
                this.RaisePropertyChanged("WriteAdjustParamButtonEnable");
            }
        }

        public DelegateCommand CloseApplicationCommand { get; set; }

        public DelegateCommand MaximizeApplicationCommand { get; set; }

        public DelegateCommand MinimizeApplicationCommand { get; set; }

        public DelegateCommand HideApplicationCommand { get; set; }

        public string Password
        {
            get => this._password;
            set
            {
                this._password = value;
                this.RaisePropertyChanged("Password");
            }
        }

        public DelegateCommand SelectionChangedCommand { get; set; }

        /// <summary>
        /// The setter raises no PropertyChanged; instead it runs SelectionChangedCommand. The
        /// null-conditional matters because the command is assigned only partway through the
        /// constructor, while the later assignments to tab 1 or 0 do trigger it.
        /// </summary>
        public int SelectedTabIndex
        {
            get => this.selectedTabIndex;
            set
            {
                this.selectedTabIndex = value;
                this.SelectionChangedCommand?.Execute();
            }
        }

        /// <summary>
        /// Syncs the list in place instead of replacing it, so bindings keep the same collection
        /// and a still-present selection survives. Example: list {COM1, COM3} and system ports
        /// {COM3, COM4} give Add=[COM4] and Remove=[COM1], which leaves {COM3, COM4}.
        /// </summary>
        private void RenewPortList(ObservableCollection<string> list)
        {
            List<string> names = SerialPort.GetPortNames().ToList();
            if (list.Except(names).Any() || names.Except(list).Any())
            {
                List<string> Remove = list.Except(names).ToList();
                List<string> Add = names.Except(list).ToList();
                Add.ForEach((a) => list.Add(a));
                Remove.ForEach((a) => list.Remove(a));
            }
        }

        /// <summary>
        /// Pairs with openLog, which disables the button while a log window is open, so only one
        /// window can be opened at a time.
        /// </summary>
        private void LogWindow_Closed(object sender, EventArgs e)
        {
            this.LogEnableButton = true;
        }

        public ObservableCollection<EuInfoVM> ExtUnitsList { get; set; } = new ObservableCollection<EuInfoVM>();
        private bool Eco5SupportEnable = false;

        /// <summary>
        /// Captured at construction, so it is the UI context only if the view model is built on the
        /// UI thread; otherwise it is null.
        /// </summary>
        private readonly SynchronizationContext _context = SynchronizationContext.Current;
        private StringBuilder _analizerMessages = new StringBuilder();
        /// <summary>
        /// Guards _analizerMessages, which is touched both by the capture callback and by the
        /// start, stop and clear commands.
        /// </summary>
        public Object Locker = new Object();

        private Visibility _getConfigurationButtonSpinEnable = Visibility.Collapsed;
        private Visibility _setConfigurationButtonSpinEnable = Visibility.Collapsed;
        public EuConfigurationVM EuConfig { get; set; } = new EuConfigurationVM();

        private bool ConfigurationFromFile = false;
        private DevicesConfiguration CurrentConfiguration = null;

        private Visibility _WriteParamButtonSpinEnable = Visibility.Collapsed;
        private Visibility _ReadParamButtonSpinEnable = Visibility.Collapsed;
        private Visibility _WriteAdjustParamButtonSpinEnable = Visibility.Collapsed;
        private Visibility _WriteRatioButtonSpinEnable = Visibility.Collapsed;
        private Visibility _ReadAdjustParamButtonSpinEnable = Visibility.Collapsed;

        public List<string> PipeSelectionItems { get; set; } = new List<string>()
        {
             "Гидроветвь А",
             "Гидроветвь B"
        };

        public MainMenuViewModel()
        {
            this.AppVersion = $"EcoConfig v{Assembly.GetEntryAssembly().GetName().Version}";
            this.CloseApplicationCommand = new DelegateCommand(() => Application.Current.Shutdown());
            this.MaximizeApplicationCommand = new DelegateCommand(() =>
            {
                this.CurWindowState = WindowState.Maximized;
                this.MinimizeButtonVisibility = Visibility.Visible;
                this.MaximizeButtonVisibility = Visibility.Collapsed;
            });
            this.MinimizeApplicationCommand = new DelegateCommand(() =>
            {
                this.CurWindowState = WindowState.Normal;
                this.MinimizeButtonVisibility = Visibility.Collapsed;
                this.MaximizeButtonVisibility = Visibility.Visible;
            });
            this.HideApplicationCommand = new DelegateCommand(() =>
            {
                this.CurWindowState = WindowState.Minimized;
            });
            this.CurWindowState = WindowState.Normal;
            this.MinimizeButtonVisibility = Visibility.Collapsed;
            this.AllButtonEnable = true;
            this.ShowNozzleManagerPanel = false;
            this.ComList = new ObservableCollection<string>();
            this.RenewPortList(this.ComList);
            try
            {
                string s = File.ReadAllText(_settings_filename);
                this._settings = JsonConvert.DeserializeObject<CommonSettings>(s);
            }
            catch { }
            // Falls back to address 1 when no settings file was read or it failed to parse.
            this.SelectedDeviceAddress = this._settings?.Address ?? 1;
            // The port is restored only when settings exist. If the saved port is gone it takes
            // the first listed port, which is null when no ports exist.
            if (this._settings != null) this.SelectedPort = this.ComList.Contains(this._settings.Com) ? this._settings.Com : this.ComList.FirstOrDefault();
            // When _settings is null, Contains(null) is false, so the first entry ("4800") is
            // chosen; a saved baud that is not in the list is treated the same way.
            this.SelectedBaud = this.BaudList.Contains(this._settings?.Baud) ? this.BaudList.FirstOrDefault(a => a == this._settings.Baud) : this.BaudList.FirstOrDefault();
            this.Password = "";
            this.AdjustPumpChannels = new ObservableCollection<PumpChannel>();
            PumpChannel.Configure().ForEach(a => this.AdjustPumpChannels.Add(a));
            this.LogEnableButton = true;
            this.openLog = new DelegateCommand(() =>
            {
                this.LogEnableButton = false;
                this.logWindow = new Log();
                this.logWindowContext = new LogVM();
                this.logWindow.DataContext = this.logWindowContext;
                this.logWindow.Closed += this.LogWindow_Closed;
                this.logWindow.Show();
            });
            // Tab 4 shows the nozzle manager; leaving it cancels a running pump test once (only if
            // cancellation was not already requested) and disposes it. Leaving tab 8 stops a
            // running analyzer, and any tab change stops a pump search.
            this.SelectionChangedCommand = new DelegateCommand(() =>
            {
                if (this.SelectedTabIndex != 4)
                {
                    this.ShowNozzleManagerPanel = false;
                    if (_pumpTest != null)
                    {
                        if (!CancellationSource.IsCancellationRequested)
                        {
                            CancellationSource.Cancel();
                            _pumpTest?.Dispose();
                            IsPoolChecked = false;
                        }
                    }
                }
                else
                    this.ShowNozzleManagerPanel = true;
                if (this.SelectedTabIndex != 8)
                {
                    if (this.IsStarted)
                        this.AnalizerStop.Execute();
                }
                this.FindPumpsStop?.Execute();
            });
            InitConfiguration();
            InitConfigurationEco5();
            // Eco5SupportEnable is read after InitConfiguration and InitConfigurationEco5 have
            // run, and the same flag later picks which config tab is visible.
            InitParameters(Eco5SupportEnable);
            InitServiceCommands();
            InitUpdateSoftware();
            FillingInit();
            this.InitEvents();
            this.InitFindPumps();
            this.InitErrorDescription();
            this.InitAnalizer();
            InitEuUpdateSoftware();
            this.Eco5ConfigTabVisibility = Visibility.Hidden;
            this.Eco3ConfigTabVisibility = Visibility.Hidden;
            // Assigning SelectedTabIndex here runs SelectionChangedCommand, so all Init helpers
            // must have set their commands before this point.
            if (this.Eco5SupportEnable)
            {
                this.Eco5ConfigTabVisibility = Visibility.Visible;
                this.Eco3ConfigTabVisibility = Visibility.Collapsed;
                this.SelectedTabIndex = 1;
            }
            else
            {
                this.Eco3ConfigTabVisibility = Visibility.Visible;
                this.Eco5ConfigTabVisibility = Visibility.Collapsed;
                this.SelectedTabIndex = 0;
            }

            // Both timers are DispatcherTimers, so TimerTick edits ComList on the dispatcher
            // thread that owns the bound collection. The 100 ms timer also drives
            // UpdateDownloadInfo, while the 4 s timer only refreshes ports.
            this._timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            this._timer.Tick += this.TimerTick;
            this._timer.Tick += this.UpdateDownloadInfo;
            this._timer.Start();
            this._timer2 = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(4)
            };
            this._timer2.Tick += this.TimerTick;
            this._timer2.Start();
        }

        /// <summary>
        /// Skips the refresh while AllButtonEnable is false, so the port list is not changed under
        /// an operation that has the buttons disabled.
        /// </summary>
        private void TimerTick(object sender, EventArgs e)
        {
            if (this.AllButtonEnable)
                this.RenewPortList(this.ComList);
        }

        /// <summary>
        /// IsStopped is derived from isStarted, so both notifications are raised here.
        /// </summary>
        public bool IsStarted
        {
            get => isStarted;
            set
            {
                isStarted = value;
                RaisePropertyChanged("IsStarted");
                RaisePropertyChanged("IsStopped");
            }
        }

        public bool IsStopped
        {
            get => !isStarted;
        }

        public DelegateCommand AnalizerStart
        {
            get; set;
        }

        public DelegateCommand AnalizerStop
        {
            get; set;
        }
        public DelegateCommand AnalizerClearLog
        {
            get; set;
        }

        public event EventHandler<string> AnalizerAddText;
        public event EventHandler<string> ClearText;

        /// <summary>
        /// Text that arrives while stopped is dropped. Otherwise it is buffered under the lock and
        /// flushed once the buffer exceeds 2048 characters; the nested lock in WriteAnalizerLog is
        /// allowed because Monitor locks are reentrant. The event is raised outside the lock with
        /// just the new fragment.
        /// </summary>
        void AddAnalizerText(string s)
        {
            if (!IsStarted) return;

            lock (Locker)
            {
                _analizerMessages.Append(s);
                if (_analizerMessages.Length > 2048)
                    WriteAnalizerLog();
            }
            AnalizerAddText?.Invoke(this, s);
        }

        /// <summary>
        /// Returns without clearing when no file has been chosen. Otherwise it appends the whole
        /// buffer and empties it, and file exceptions propagate to the caller.
        /// </summary>
        void WriteAnalizerLog()
        {
            if (_logFileName == null) { return; }
            lock (Locker)
            {
                File.AppendAllText(_logFileName, _analizerMessages.ToString());
                _analizerMessages.Clear();
            }
        }

        private void InitAnalizer()
        {
            _analizerMessages = new StringBuilder();
            this.IsStarted = false;

            // Nothing starts unless the user picks a file. IsStarted is set before the analyzer is
            // created so early captured text is not dropped by AddAnalizerText.
            this.AnalizerStart = new DelegateCommand(() =>
            {
                DialogService dialogService = new DialogService();
                if (dialogService.SaveFileDialog("text files (*.txt)|*.txt"))
                {
                    _logFileName = dialogService.FilePath;
                    IsStarted = true;
                    analizer = new LorrerenAnalizer(SelectedPort, int.Parse(SelectedBaud), new LorrerenAnalizer.CaptureHandler((s) => AddAnalizerText(s)));
                }
            });
            // IsStarted is cleared first so late callbacks are ignored, then the analyzer is
            // disposed and the remaining buffer is flushed to the file.
            this.AnalizerStop = new DelegateCommand(() =>
            {
                IsStarted = false;
                analizer?.Dispose();
                WriteAnalizerLog();
            });
            // Clears the display through ClearText with a null argument and discards buffered text
            // that has not been flushed, so that text never reaches the log file.
            this.AnalizerClearLog = new DelegateCommand(() =>
            {
                ClearText?.Invoke(this, null);
                lock (Locker)
                    _analizerMessages.Clear();
            });
        }

        public Visibility GetConfigurationButtonSpinEnable
        {
            get => _getConfigurationButtonSpinEnable;
            set
            {
                _getConfigurationButtonSpinEnable = value;
                RaisePropertyChanged("GetConfigurationButtonSpinEnable");
            }
        }

        public Visibility SetConfigurationButtonSpinEnable
        {
            get => _setConfigurationButtonSpinEnable;
            set
            {
                _setConfigurationButtonSpinEnable = value;
                RaisePropertyChanged("SetConfigurationButtonSpinEnable");
            }
        }

        public DelegateCommand GetConfiguration
        {
            get; set;
        }

        public DelegateCommand SetConfiguration
        {
            get; set;
        }

        public DelegateCommand SaveConfigurationToDisk
        {
            get; set;
        }

        public DelegateCommand OpenConfigurationFromDisk
        {
            get; set;
        }

        public Visibility ConfigurationReadProgressVisibility
        {
            // Derived from the status text, so the status setter also raises this property's
            // change.
            get { return  string.IsNullOrEmpty(ConfigurationReadProgressStatus) ? Visibility.Hidden : Visibility.Visible; }
        }

        public string ConfigurationReadProgressStatus
        {
            get { return _configurationReadProgressStatus; }
            set
            {
                _configurationReadProgressStatus = value;
                RaisePropertyChanged("ConfigurationReadProgressStatus");
                RaisePropertyChanged("ConfigurationReadProgressVisibility");
            }
        }

        public int ConfigurationReadProgress
        {
            get { return _configurationReadProgress; }
            set
            {
                _configurationReadProgress = value;
                RaisePropertyChanged("ConfigurationReadProgress");
            }
        }
    }
}
