/*
 * Polls fuel-dispensing pumps over a serial link and mirrors what they report into per-pump view
 * models; it also tracks firmware-download progress. PollPumps loops until cancellation is
 * requested or no port is selected. On each pass it groups the pumps in Pumps by Address and
 * queries each address once through _pumpTest for status, then for the stop cause, totals, pipe
 * type and ratios as needed. It writes the results into every PumpVM that shares that address.
 * UpdateDownloadInfo reads _downloader's state on each call, shows the outcome when the download
 * ends, and releases the downloader.
 */
using FirmwareSerializer;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;


namespace Eco.ViewModels
{
    internal partial class MainMenuViewModel : Prism.Mvvm.BindableBase
    {
        /// <summary>
        /// View model for one pump. Several instances may share an Address; the poll loop then
        /// updates them all together. Setters that affect derived values (AdjustEnable, RatioText)
        /// raise those names as well as their own.
        /// </summary>
        internal class PumpVM : Prism.Mvvm.BindableBase
        {
            private bool _adjusting = false;
            /// <summary>
            /// The setter raises only AdjustEnable, because the view binds to the derived flag.
            /// </summary>
            public bool Adjusting
            {
                get => _adjusting;
                set
                {
                    _adjusting = value;
                    RaisePropertyChanged("AdjustEnable");
                }
            }
            /// <summary>
            /// True only once both TotalVolume and PipeType have been read from the pump and no
            /// adjustment is running. The Adjusting, PipeType and TotalVolume setters re-raise it.
            /// </summary>
            public bool AdjustEnable
            {
                get => TotalVolume != null && PipeType != null && !Adjusting;
            }  
            
            /// <summary>
            /// Null until the poll loop reads the pipe type. True selects the two-ratio (A/B) form
            /// and false the single-ratio form.
            /// </summary>
            private bool? _pipeType = null;

            public bool? PipeType
            {
                get => _pipeType;
                set
                {
                    _pipeType = value;
                    RaisePropertyChanged("PipeType");
                    RaisePropertyChanged("AdjustEnable");
                    RaisePropertyChanged("RatioText");
                }
            }
            /// <summary>
            /// Plain field with no change notification. Null means the stop cause has not been read
            /// yet, and the poll loop reads it while it is null. Its bits become error codes in
            /// Description.
            /// </summary>
            public int? ErrorMask = null;
            /// <summary>
            /// Slot 0 holds the single ratio, or ratio A; slot 1 holds ratio B. The poll loop
            /// checks only slot 0 to decide whether to read, so both slots are filled together when
            /// PipeType is true.
            /// </summary>
            public int?[] Ratios = new int?[2] { null, null };
            /// <summary>
            /// Null while PipeType is unknown or a needed ratio is missing. For example, PipeType
            /// false with Ratios {7, null} gives "7"; PipeType true with {3, 5} gives both values
            /// labelled A and B.
            /// </summary>
            public string RatioText
            {
                get
                {
                    if (PipeType == null)
                        return null;
                    if (PipeType == false)
                    {
                        if (Ratios[0] == null)
                            return null;
                        return $"{Ratios[0]}";
                    }
                    else
                    {
                        if(Ratios[0] == null || Ratios[1] ==  null)
                            return null;                             
                        return $"А: {Ratios[0]}, B: {Ratios[1]}";
                    }
                }
                
            }

            /// <summary>
            /// Use this instead of writing Ratios directly. The array element raises no
            /// notification, so RatioText would not refresh.
            /// </summary>
            public void SetRatio(int idx, int? value)
            {
                Ratios[idx] = value;
                RaisePropertyChanged("RatioText");
            }

            private int? _totalVolume = null;
            public int? TotalVolume
            {
                get => _totalVolume;
                set
                {
                    _totalVolume = value;
                    RaisePropertyChanged("TotalVolume");
                    RaisePropertyChanged("AdjustEnable");
                }
            }
            /// <summary>
            /// Reset to false when a status request fails, so the poll loop asks for the total
            /// again once the link returns.
            /// </summary>
            public bool TotalReceived { get; set; } = false;                    
            private int _address = 0;
            public int Address
            {
                get => _address;
                set
                {
                    _address = value;
                    RaisePropertyChanged("Address");
                }
            }
            private string _volume = null;
            public string Volume
            {
                get => _volume;
                set
                {
                    _volume = value;                    
                    RaisePropertyChanged("Volume");
                }
            }
            private string _flow = null;
            /// <summary>
            /// Read-only. It is computed and raised only by the VolumeInt setter.
            /// </summary>
            public string Flow
            {
                get => _flow;
            }
            /// <summary>
            /// Starts at DateTime.MinValue, so the first VolumeInt assignment always falls outside
            /// the 5 s window and shows "---".
            /// </summary>
            private DateTime _volumeUpdateTS;
            private int _volumeInt = 0;
            /// <summary>
            /// Write-only. The poll loop passes status.Volume times 10, so the value is in
            /// thousandths of the unit Volume shows.
            /// </summary>
            public int VolumeInt
            {
                set
                {
                    // A rate is computed only if the previous sample is under 5000 ms old and the
                    // volume has grown. A stalled or reset counter, or a long gap, shows "---"
                    // instead.
                    if((DateTime.Now - _volumeUpdateTS).TotalMilliseconds < 5000 && _volumeInt < value)
                    {
                        // The difference in thousandths per millisecond equals units per second,
                        // and times 60 gives units per minute. For example, 1000 rising to 1500
                        // over 2000 ms gives 500*60/2000 = "15.00".
                        _flow = ((value - _volumeInt)*60.0f / (DateTime.Now - _volumeUpdateTS).TotalMilliseconds).ToString("0.00");                       
                    }
                    else
                    {
                        _flow = "---";
                    }
                    _volumeUpdateTS = DateTime.Now;                    
                    RaisePropertyChanged("Flow");
                    // Stored after the rate is computed, so the next call measures against this
                    // sample.
                    _volumeInt = value;
                }
            }
            private string _targetVolume = null;
            public string TargetVolume
            {
                get => _targetVolume;
                set
                {
                    _targetVolume = value;
                    RaisePropertyChanged("TargetVolume");
                }
            }
            private string _amount = null;
            public string Amount
            {
                get => _amount;
                set
                {
                    _amount = value;
                    RaisePropertyChanged("Amount");
                }
            }
            private string _price = null;
            public string Price
            {
                get => _price;
                set
                {
                    _price = value;
                    RaisePropertyChanged("Price");
                }
            }

            private string _total = null;
            public string Total
            {
                get => _total;
                set
                {
                    _total = value;
                    RaisePropertyChanged("Total");
                }
            }
            private string _description = null;

            /// <summary>
            /// With a non-zero ErrorMask, each set bit i among bits 0–15 appends code E-(i+1). For
            /// example, mask 5 (bits 0 and 2) yields the text followed by "(E-01,E-03)". Because
            /// ErrorMask does not notify, the suffix reaches the view when Description is next
            /// raised, and the poll loop does that on every successful status.
            /// </summary>
            public string Description {
                get
                {
                    if(ErrorMask == null || ErrorMask == 0)
                    {
                        return _description;
                    }
                    else
                    {
                        var errs = new List<string>();
                        for (int i = 0; i < 16; i++)
                        {
                            if ((ErrorMask & (1 << i))> 0)
                                errs.Add($"E-{i+1:00}");
                        }
                        return _description + "(" + string.Join(",", errs) + ")";                        
                    }                    
                }

                set
                {
                    _description = value;
                    RaisePropertyChanged("Description");
                }
            }

            /// <summary>
            /// Plain auto-properties with no notification. The poll loop sets LinkStatus and passes
            /// the status to UpdatePumpStatus.
            /// </summary>
            public Eco.Models.Pump.LorrerenStatus? Status { get; set; }
            public bool? LinkStatus { get; set; }
        }

        /// <summary>
        /// Port, baud and address settings. Baud defaults to "4800" when no other value is
        /// assigned.
        /// </summary>
        private class CommonSettings
        {           
            public string Com { get; set; }
            public string Baud { get; set; } = "4800";
            public int Address { get; set; }        
            public int[] DrainAddress { get; set; }
        }

        /// <summary>
        /// One parameter entry: the number, an optional address, and the value.
        /// </summary>
        public class ParamFileInfo
        {
            public int Number { get; set; }
            public int? Address { get; set; }
            public int Value { get; set; }
        }

        public class LastUpdateInfo
        {
            public string Filename { get; set; }
            public string FirmwareName { get; set; }
        }

        /// <summary>
        /// Does nothing while _downloader is null. After ERROR or SUCCESS it nulls _downloader, so
        /// later calls stay idle until a new download starts. WRITE and VERIFY copy GetProcess()
        /// into both the status text and the progress bar. Any other state leaves the display
        /// unchanged.
        /// </summary>
        private void UpdateDownloadInfo(object sender, EventArgs e)
        {
            var status = this._downloader?.GetStatus();
            if (status != null)
            {
                switch (status)
                {
                    case Eco.Models.Downloader.DOWNLOADER_STATE.ERROR:
                        // The error text is read from the downloader before the reference is
                        // cleared below.
                        DownloadingStatus = null;
                        Resources.Controls.Messagebox.Show("Обновление ПО", this._downloader.GetError(), MessageBoxButton.OK, Resources.Controls.Messagebox.MessageType.Error);
                        _downloader = null;
                        AllButtonEnable = true;
                        DownloadingProgressVisibility = Visibility.Hidden;
                        break;
                    case Eco.Models.Downloader.DOWNLOADER_STATE.SUCCESS:
                        DownloadingStatus = null;
                        DownloadingProgress = 100;
                        Resources.Controls.Messagebox.Show("Обновление ПО", "Обновление успешно завершено", MessageBoxButton.OK, Resources.Controls.Messagebox.MessageType.Information);
                        DownloadingProgressVisibility = Visibility.Hidden;
                        _downloader = null;
                        AllButtonEnable = true;                       
                        // The flag file is removed only after a successful download, and only if
                        // it exists.
                        if (System.IO.File.Exists(MainMenuViewModel.FirmwareFlagFile))
                            System.IO.File.Delete(MainMenuViewModel.FirmwareFlagFile);
                        break;
                    case Eco.Models.Downloader.DOWNLOADER_STATE.WRITE:
                        DownloadingStatus = $"Запись данных: {this._downloader.GetProcess()}%";
                        DownloadingProgress = this._downloader.GetProcess();
                        break;
                    case Eco.Models.Downloader.DOWNLOADER_STATE.VERIFY:
                        DownloadingStatus = $"Проверка данных: {this._downloader.GetProcess()}%";
                        DownloadingProgress = this._downloader.GetProcess();
                        break;
                }
            }
        }

        /// <summary>
        /// Runs until cancellation is requested or SelectedPort becomes null. It then clears every
        /// pump's Description and ends with IsPoolChecked = false. Requests go out one at a time in
        /// sequence because each one is awaited.
        /// </summary>
        private async System.Threading.Tasks.Task PollPumps()
        {
            // The token is captured once, so cancelling CancellationSource stops this loop at the
            // start of its next pass.
            var tkn = CancellationSource.Token;
            while (true)
            {
                if (tkn.IsCancellationRequested || SelectedPort == null)
                {
                    foreach (var p in Pumps)
                    {
                        p.Description = null;
                    }
                    break;
                }

                // Pumps with the same Address are polled once and updated together. The tuples are
                // a snapshot taken at the start of the pass, so TotalReceived, PipeType and
                // ErrorMask checks later in the pass see the old values. Ratios is shared as an
                // array reference, so its check sees current contents.
                var pumps = (from p in Pumps select (p.Address, p.TotalReceived, p.PipeType, p.Ratios, p.ErrorMask)).GroupBy(p => p.Address).ToArray();                

                foreach (var pump in pumps)
                {
                    // Pulses the transmit indicator for 50 ms without waiting for the pulse to
                    // finish.
                    TxLed = true;
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(50);
                        TxLed = false;
                    }); 
                    var status = await _pumpTest?.Status(pump.Key);
                    if (logWindowContext != null)
                        logWindowContext.Log = _pumpTest.GetOperationLog();

                    // A null status skips the status handling, but the total, pipe-type and ratio
                    // reads below still run for this address.
                    if (status != null)
                    {
                        if (status.Ok)
                        {
                            // The stop cause (parameter 215) is read only after a completed or
                            // overflowed issue, and only while some pump at this address still has
                            // a null ErrorMask. A failed read stores 0, which is non-null, so the
                            // read is not repeated on every pass.
                            if((status.Status == Models.Pump.LorrerenStatus.ISSUE_COMPLITE_OVF || status.Status ==  Models.Pump.LorrerenStatus.ISSUE_COMPLITE_NORM) && pump.Any(a => a.ErrorMask == null))
                            {
                                var stop_cause = await _pumpTest.ReadParamRequest(pump.Key, 215);
                                if (stop_cause != null)                                
                                    Pumps.Where(a => a.Address == pump.Key).ToList().ForEach(a => a.ErrorMask = stop_cause.Value);
                                else
                                    Pumps.Where(a => a.Address == pump.Key).ToList().ForEach(a => a.ErrorMask = 0);
                            }

                            bool isBMU = false;
                            RxLed = true;
                            _ = Task.Run(async () =>
                            {
                                await Task.Delay(50);
                                RxLed = false;
                            });

                            // Status values arrive in hundredths. For example, Amount 12345 is
                            // shown as "123.45".
                            Pumps.Where(a => a.Address == pump.Key).ToList().ForEach(p =>
                            {
                                p.Amount = (status.Amount / 100m).ToString("0.00");
                                p.Volume = (status.Volume / 100m).ToString("0.00");
                                p.VolumeInt = (status.Volume*10);
                                p.Price = (status.Price / 100m).ToString("0.00");
                                p.LinkStatus = true;
                                switch (status.Status)
                                {
                                    case Eco.Models.Pump.LorrerenStatus.NOZZLE_DOWN:
                                        {
                                            p.Description = "Ожидание налива. РК установлен";
                                            break;
                                        }
                                    case Eco.Models.Pump.LorrerenStatus.NOZZLE_UP:
                                        {
                                            p.Description = "Ожидание налива. РК снят";
                                            break;
                                        }
                                    case Eco.Models.Pump.LorrerenStatus.SANCTION:
                                        {
                                            p.Description = "Налив санкционирован. Ожидание пуска";
                                            break;
                                        }
                                    case Eco.Models.Pump.LorrerenStatus.ISSUE:
                                        {
                                            p.Description = "Налив";
                                            break;
                                        }
                                    case Eco.Models.Pump.LorrerenStatus.ISSUE_COMPLITE_NORM:
                                        {
                                            p.Description = "Налив завершен";
                                            break;
                                        }
                                    case Eco.Models.Pump.LorrerenStatus.ISSUE_COMPLITE_OVF:
                                        {
                                            p.Description = "Перелив или несанкционированный налив";
                                            break;
                                        }
                                    case Eco.Models.Pump.LorrerenStatus.ALTERNATIVE:
                                        {
                                            p.Description = "Заказ с БМУ";
                                            // Recorded inside the loop and acted on afterwards, so
                                            // Sanction is sent once per address rather than once
                                            // per pump.
                                            isBMU = true;
                                            break;
                                        }                                        
                                }
                                Dispatcher.CurrentDispatcher.Invoke(new Action( () =>UpdatePumpStatus(p, status.Status)));                                
                            });

                            if (isBMU)
                            {
                                // On success the returned dose, also in hundredths, becomes
                                // TargetVolume. On failure the pumps show an error description
                                // instead.
                                var dose = await _pumpTest.Sanction(pump.Key);
                                if (dose.success)                                
                                    Pumps.Where(a => a.Address == pump.Key).ToList().ForEach(p => p.TargetVolume = (dose.dose / 100m).ToString("0.00"));
                                else
                                    Pumps.Where(a => a.Address == pump.Key).ToList().ForEach(p => p.Description = "Ошибка санкцонирования налива с БМУ");
                            }
                        }
                        else
                        {
                            if (logWindowContext != null)
                                logWindowContext.Log = $"Ошибка запроса статуса. {status.Error}";
                            // Clearing TotalReceived here forces a fresh total read after the link
                            // recovers. The snapshot taken at the start of this pass does not see
                            // the change.
                            Pumps.Where(a => a.Address == pump.Key).ToList().ForEach(p =>
                            {                               
                                p.TotalReceived = false;
                                p.Description = "Ошибка запроса статуса";                                
                                Dispatcher.CurrentDispatcher.Invoke(new Action(() => 
                                {                                    
                                    p.LinkStatus = false;
                                    UpdatePumpStatus(p, null);
                                }));
                            });
                        }
                    }

                    // Asks for the total only while the snapshot shows it missing. A failed reply
                    // leaves TotalReceived false, so the request is retried on the next pass.
                    if (pump.Any(p => p.TotalReceived == false))
                    {
                        var (Ok, Error, Total) = await _pumpTest?.Total(pump.Key);                       

                        if (Ok)
                        {                            
                            Pumps.Where(a => a.Address == pump.Key).ToList().ForEach(p => {
                                p.TotalReceived = true;
                                p.Total = (Total / 100m).ToString("0.00");
                            });
                        }
                    }

                    if (pump.Any(p => p.PipeType == null))
                    {
                        // Parameter 123 is read until a reply arrives. A value of 2 or 3 makes
                        // PipeType true and any other value makes it false.
                        var eu_type = await _pumpTest.ReadParamRequest(pump.First().Address, 123);
                        if(eu_type != null)
                            Pumps.Where(a => a.Address == pump.Key).ToList().ForEach(p => p.PipeType = eu_type == 2 || eu_type == 3);
                    }
                    else
                    {
                        // Ratios are read only on passes after PipeType is known, and only while
                        // slot 0 is empty.
                        if (pump.Any(p => p.Ratios[0] == null))
                        {
                            var dose_mode = pump.First();
                            if(dose_mode.PipeType == true)
                            {
                                var ratioA = await _pumpTest.ReadParamRequest(pump.Key, 186);
                                var ratioB = await _pumpTest.ReadParamRequest(pump.Key, 187);
                                // Both A and B must be read before either is stored. This keeps
                                // the two slots consistent for RatioText.
                                if(ratioA != null && ratioB != null)                               
                                    Pumps.Where(a => a.Address == pump.Key).ToList().ForEach(p => { p.SetRatio(0, ratioA.Value); p.SetRatio(1, ratioB.Value); });
                            }
                            else
                            {
                                // The single-ratio form uses parameter 162 and stores it in slot
                                // 0.
                                var ratio = await _pumpTest.ReadParamRequest(pump.Key, 162);
                                if (ratio != null)
                                    Pumps.Where(a => a.Address == pump.Key).ToList().ForEach(p => p.SetRatio(0, ratio.Value));
                            }
                        }
                    }
                }               
            }
            IsPoolChecked = false;
        }

        /// <summary>
        /// Maps each of the three EuMode values to its display text. Any other mode returns null.
        /// </summary>
        internal static string EuModeDescription(ViewModels.EuModeItemVM i)                             
        {
            if (i.EuMode == Eco.Models.EuMode.Separated)
                return "Раздельные каналы налива";
            else if (i.EuMode == Eco.Models.EuMode.CombineA)
                return "Комбинированный сторона А";
            else if (i.EuMode == Eco.Models.EuMode.CombineB)
                return "Комбинированный сторона B";
            else
                return null;
        }
    }

    /// <summary>
    /// Auto-properties that raise no change notification, so values assigned after binding will not
    /// refresh the view.
    /// </summary>
    public class ErrorDescriptionVM : Prism.Mvvm.BindableBase
    {
        public string Gp510err { get; set; }
        public string Eco2err { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Identification and version data for one unit. Each setter raises the name of its own
    /// property.
    /// </summary>
    public class EuInfoVM : Prism.Mvvm.BindableBase
    {
        private string _uid = null;
        public string UID
        {
            get => _uid;
            set
            {
                _uid = value;
                RaisePropertyChanged("UID");
            }
        }

        /// <summary>
        /// Starts at 0 until a value is assigned. The setter stores the value as given, without
        /// checking it.
        /// </summary>
        private int _updateCounter = 0;
        public int UpdateCounter
        {
            get => _updateCounter;
            set
            {
                _updateCounter = value;
                RaisePropertyChanged("UpdateCounter");
            }
        }

        private int _hwVersion = 0;
        public int HwVersion
        {
            get => _hwVersion;
            set
            {
                _hwVersion = value;
                RaisePropertyChanged("HwVersion");
            }
        }

        private int _swVersion = 0;
        public int SwVersion
        {
            get => _swVersion;
            set
            {
                _swVersion = value;
                RaisePropertyChanged("SwVersion");
            }
        }

        private int _address = 0;
        public int Address
        {
            get => _address;
            set
            {
                _address = value;
                RaisePropertyChanged("Address");
            }
        }
    }
}
