/*
 * View models for setting up extension units, either as a list of two-sided units or as up to six
 * single-side channels. EuConfigurationVM owns a Settings array of EuConfigurationItemVM, one per
 * unit, each with a mode (Off, Separated, CombineA, CombineB) and addresses for sides A and B,
 * plus six EuConfigurationItemSingleSideVM channels. ApplyConfiguration loads a
 * DeviceConfiguration and wires each unit's Validator to EuConfigurationVM.Validate, so any mode
 * or address edit re-checks every unit. Validate sets alert flags that turn sides pink and fill
 * ActiveErrorText, and on success assigns channel IDs. The SingleSide switch copies addresses
 * between the two layouts, and GetConfiguration builds a DeviceConfiguration from whichever layout
 * is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Eco.ViewModels
{
    /// <summary>
    /// Pairs a mode with its display text; ToString returns Name, so the item shows as that text
    /// wherever it is rendered as a string.
    /// </summary>
    public class EuModeItemVM
    { 
        public Models.EuMode EuMode { get; set; }

        public string Name { get; set; }

        public override string ToString() => Name;
    }
    /// <summary>
    /// One extension unit with a side A and a side B; the mode decides which sides are active, and
    /// every derived property reads _mode, so Mode must be set before any of them is read.
    /// </summary>
    public class EuConfigurationItemVM : Prism.Mvvm.BindableBase
    {
        private EuModeItemVM _mode;

        /// <summary>
        /// Called after each Mode or address change; ApplyConfiguration points it at
        /// EuConfigurationVM.Validate, so editing one unit re-validates the whole set.
        /// </summary>
        public ValidateItem Validator { get; set; }



        public EuModeItemVM Mode
        {
            get => _mode;
            set
            {
                _mode = value;
                // Validator runs before the Off branch clears the addresses, and each cleared
                // address setter runs it again, so one switch to Off can validate three times.
                Validator?.Invoke();
                if (_mode.EuMode == Models.EuMode.Off)
                {
                    AddressSideA = null;
                    AddressSideB = null;
                }
                // All sides' addresses, visibility, borders, IDs and colours depend on the mode,
                // so all of them are raised.
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(AddressSideA));
                RaisePropertyChanged(nameof(AddressSideB));
                RaisePropertyChanged(nameof(AddressSideAEnable));
                RaisePropertyChanged(nameof(AddressSideBEnable));
                RaisePropertyChanged(nameof(ThicknessA));
                RaisePropertyChanged(nameof(ThicknessB));
                RaisePropertyChanged(nameof(IdA));
                RaisePropertyChanged(nameof(IdB));
                RaisePropertyChanged(nameof(BgColorA));
                RaisePropertyChanged(nameof(BgColorB));
            }
        }

        /// <summary>
        /// Raw stored addresses, index 0 for side A and 1 for side B. A value stays here when the
        /// mode hides its side and is zeroed only by a switch to Off; a null written through the
        /// side setters is stored as 0.
        /// </summary>
        public int[] Address { get; set; } = new int[2];

        /// <summary>
        /// Null whenever side A is inactive (Off or CombineB), even if Address[0] still holds a
        /// number.
        /// </summary>
        public int? AddressSideA
        {
            get
            {
                if (_mode.EuMode == Models.EuMode.Separated || _mode.EuMode == Models.EuMode.CombineA)
                    return Address[0];
                return null;
            }
            set
            {
                Address[0] = value.GetValueOrDefault();
                Validator?.Invoke();
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(AddressSideA));
                RaisePropertyChanged(nameof(AddressSideB));
                RaisePropertyChanged(nameof(AddressSideAEnable));
                RaisePropertyChanged(nameof(AddressSideBEnable));
                RaisePropertyChanged(nameof(ThicknessA));
                RaisePropertyChanged(nameof(ThicknessB));
                RaisePropertyChanged(nameof(IdA));
                RaisePropertyChanged(nameof(IdB));
                RaisePropertyChanged(nameof(BgColorA));
                RaisePropertyChanged(nameof(BgColorB));
            }
        }

        public int? AddressSideB
        {
            get
            {
                if (_mode.EuMode == Models.EuMode.Separated || _mode.EuMode == Models.EuMode.CombineB)
                    return Address[1];
                return null;
            }
            set
            {
                Address[1] = value.GetValueOrDefault();
                Validator?.Invoke();
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(AddressSideA));
                RaisePropertyChanged(nameof(AddressSideB));
                RaisePropertyChanged(nameof(AddressSideAEnable));
                RaisePropertyChanged(nameof(AddressSideBEnable));
                RaisePropertyChanged(nameof(ThicknessA));
                RaisePropertyChanged(nameof(ThicknessB));
                RaisePropertyChanged(nameof(IdA));
                RaisePropertyChanged(nameof(IdB));
                RaisePropertyChanged(nameof(BgColorA));
                RaisePropertyChanged(nameof(BgColorB));
            }
        }

        /// <summary>
        /// Hidden rather than Collapsed, so an inactive side keeps its space in the layout.
        /// </summary>
        public Visibility AddressSideAEnable
        {
            get
            {
                if (_mode.EuMode == Models.EuMode.Separated || _mode.EuMode == Models.EuMode.CombineA)
                    return Visibility.Visible;
                return Visibility.Hidden;
            }
        }

        public Visibility AddressSideBEnable
        {
            get
            {
                if (_mode.EuMode == Models.EuMode.Separated || _mode.EuMode == Models.EuMode.CombineB)
                    return Visibility.Visible;
                return Visibility.Hidden;
            }
        }

        /// <summary>
        /// Border widths per mode: Off gives thin 1-unit edges, Separated gives a 4-unit right edge
        /// with a 2-unit line under side A, and the combined modes give only the 4-unit right edge.
        /// </summary>
        public Thickness ThicknessA
        {
            get
            {
                if (_mode.EuMode == Models.EuMode.Off)
                    return new Thickness { Bottom = 1, Right = 1, Left = 0, Top = 0 };
                else if (_mode.EuMode == Models.EuMode.Separated)
                    return new Thickness { Bottom = 2, Right = 4, Left = 0, Top = 0 };
                return new Thickness { Bottom = 0, Right = 4, Left = 0, Top = 0 };
            }
        }

        /// <summary>
        /// Same scheme as ThicknessA, except that in Separated mode the 2-unit line sits on top of
        /// side B.
        /// </summary>
        public Thickness ThicknessB
        {
            get
            {
                if (_mode.EuMode == Models.EuMode.Off)
                    return new Thickness { Bottom = 0, Right = 1, Left = 0, Top = 0 };
                else if (_mode.EuMode == Models.EuMode.Separated)
                    return new Thickness { Bottom = 0, Right = 4, Left = 0, Top = 2 };
                return new Thickness { Bottom = 0, Right = 4, Left = 0, Top = 0 };
            }
        }


        private bool _isAlert;
        private bool _isAlertSideA;
        private bool _isAlertSideB;
        /// <summary>
        /// IsAlert marks the whole unit and comes from the mode checks in Validate; the side flags
        /// come from the address checks. Each setter raises both brushes, because either flag
        /// colours either side.
        /// </summary>
        public bool IsAlert
        {
            get => _isAlert;
            set
            {
                _isAlert = value; RaisePropertyChanged(nameof(BgColorA));
                RaisePropertyChanged(nameof(BgColorB));
            }
        }

        public bool IsAlertSideA
        {
            get => _isAlertSideA;
            set
            {
                _isAlertSideA = value;
                RaisePropertyChanged(nameof(BgColorA));
                RaisePropertyChanged(nameof(BgColorB));
            }
        }

        public bool IsAlertSideB
        {
            get => _isAlertSideB;
            set
            {
                _isAlertSideB = value;
                RaisePropertyChanged(nameof(BgColorA));
                RaisePropertyChanged(nameof(BgColorB));
            }
        }


        /// <summary>
        /// A new brush on each read: pink when the unit or this side is flagged, otherwise white.
        /// </summary>
        public SolidColorBrush BgColorA => (IsAlert || IsAlertSideA) ? new SolidColorBrush(Colors.Pink) : new SolidColorBrush(Colors.White);
        public SolidColorBrush BgColorB => (IsAlert || IsAlertSideB) ? new SolidColorBrush(Colors.Pink) : new SolidColorBrush(Colors.White);


        int _idA;
        int _idB;
        /// <summary>
        /// Written by RecalculateId; only the IdA text depends on it, so only that is raised.
        /// </summary>
        public int ChannelIDA
        {
            get => _idA;
            set
            {
                _idA = value;
                RaisePropertyChanged(nameof(IdA));
            }
        }

        public int ChannelIDB
        {
            get => _idB;
            set
            {
                _idB = value;
                RaisePropertyChanged(nameof(IdB));
            }
        }


        /// <summary>
        /// Shows "ID: n" only while side A is active, otherwise null.
        /// </summary>
        public string IdA
        {
            get
            {
                if (_mode.EuMode == Models.EuMode.Separated || _mode.EuMode == Models.EuMode.CombineA)
                    return $"ID: {ChannelIDA}";
                return null;
            }
        }
        public string IdB
        {
            get
            {
                if (_mode.EuMode == Models.EuMode.Separated || _mode.EuMode == Models.EuMode.CombineB)
                    return $"ID: {ChannelIDB}";
                return null;
            }
        }


    }

    /// <summary>
    /// One single-side channel, where a null Address means the channel is unused; ID, Thickness and
    /// Enable all follow Address.HasValue, so the Address setter raises all three.
    /// </summary>
    public class EuConfigurationItemSingleSideVM : Prism.Mvvm.BindableBase
    {
        int _id;
        int? _address;
        public int ChannelID
        {
            get => _id;
            set
            {
                _id = value;
                RaisePropertyChanged(nameof(ID));
            }
        }

        public string ID
        {
            get
            {
                if (Address.HasValue)
                    return $"ID: {ChannelID}";
                return null;
            }
        }



        public int? Address
        {
            get => _address; set
            {
                _address = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(Thickness));
                RaisePropertyChanged(nameof(Enable));
                RaisePropertyChanged(nameof(ID));
            }
        }

        public Thickness Thickness
        {
            get
            {
                if (Address.HasValue)
                    return new Thickness { Bottom = 4, Right = 4, Left = 0, Top = 0 };
                return new Thickness { Bottom = 1, Right = 1, Left = 0, Top = 0 };
            }
        }

        public Visibility Enable => Address.HasValue ? Visibility.Visible : Visibility.Hidden;


    }

    public class EuConfigurationVM : Prism.Mvvm.BindableBase
    {
        /// <summary>
        /// ApplyConfiguration indexes this array by the integer value of EuMode, so each entry's
        /// position has to match its enum value. SwitchConfiguration also relies on [0] being Off
        /// and [1] Separated.
        /// </summary>
        public EuModeItemVM[] ChannelMode { get; set; } =
        {
            new EuModeItemVM { EuMode = Models.EuMode.Off, Name = "Откл." } ,
            new EuModeItemVM { EuMode = Models.EuMode.Separated, Name = "Вкл."},
            new EuModeItemVM { EuMode = Models.EuMode.CombineA, Name = "Комб. А"},
            new EuModeItemVM { EuMode = Models.EuMode.CombineB, Name = "Комб. B"},
        };

        public int[] SingleSideChannels { get; set; } = { 2, 3, 4, 5, 6 };


        /// <summary>
        /// Elements start null, and every member here indexes them directly, so all entries of both
        /// arrays have to be assigned before use.
        /// </summary>
        public EuConfigurationItemVM[] Settings { get; set; } = new EuConfigurationItemVM[Models.DeviceConfiguration.MaxEUs];
        public EuConfigurationItemSingleSideVM[] SingleSideSettings { get; set; } = new EuConfigurationItemSingleSideVM[6];


        public int _singleSideSelectedChannels;
        /// <summary>
        /// Channels at or above the new count become null (unused), and channels below it that were
        /// null become 0, while existing addresses are kept. For example, a value of 4 keeps or
        /// zero-fills channels 0–3 and clears 4 and 5; values above 6 still touch only six
        /// channels.
        /// </summary>
        public int SingleSideSelectedChannels
        {
            get => _singleSideSelectedChannels;
            set
            {
                _singleSideSelectedChannels = value;

                for (int i = 0; i < 6; i++)
                {
                    if (i >= value)
                        SingleSideSettings[i].Address = null;
                    else
                    {
                        if (SingleSideSettings[i].Address == null)
                            SingleSideSettings[i].Address = 0;
                    }
                }


                RaisePropertyChanged(nameof(SingleSideSelectedChannels));
            }
        }

        private string _activeErrorText;
        public Visibility DoubleSideVisibility => !_singleSide ? Visibility.Visible : Visibility.Collapsed;

        public Visibility SingleSideVisibility => _singleSide ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Computed from the alert flags and not raised by them, so Validate raises it by hand
        /// after changing any flag.
        /// </summary>
        public Visibility IsActiveError => Settings.Any(a => a.IsAlertSideA || a.IsAlertSideB || a.IsAlert) ? Visibility.Visible : Visibility.Hidden;
        public string ActiveErrorText
        {
            get => _activeErrorText; set
            {
                _activeErrorText = value;
                RaisePropertyChanged();
            }
        }

        private bool _singleSide;
        /// <summary>
        /// Every change goes through SwitchConfiguration, which converts the data between layouts
        /// and raises the visibility properties.
        /// </summary>
        public bool SingleSide
        {
            get => _singleSide;
            set
            {
                SwitchConfiguration(value);
            }
        }

        /// <summary>
        /// Counts every unit not set to Off, wherever it sits in Settings.
        /// </summary>
        public int ExtUnitCnt => Settings.Where(a => a.Mode.EuMode != Models.EuMode.Off).Count();
        /// <summary>
        /// Base for channel IDs, set by ApplyConfiguration to the device ID times 10.
        /// </summary>
        int DeviceID;
        /// <summary>
        /// Numbers active sides in Settings order: side A from DeviceID upward and side B from
        /// DeviceID + 6 upward. With DeviceID 50 and modes Separated, CombineB, CombineA, unit 0
        /// gets A=50 and B=56, unit 1 gets B=57, and unit 2 gets A=51. IDs of inactive sides are
        /// left unchanged.
        /// </summary>
        void RecalculateId()
        {
            int a = 0;
            int b = 0;

            for (int i = 0; i < Models.DeviceConfiguration.MaxEUs; i++)
            {
                if (Settings[i].Mode.EuMode == Models.EuMode.Separated)
                {
                    Settings[i].ChannelIDA = DeviceID + (a++);
                    Settings[i].ChannelIDB = DeviceID + 6 + (b++);
                }
                if (Settings[i].Mode.EuMode == Models.EuMode.CombineA)
                {
                    Settings[i].ChannelIDA = DeviceID + (a++);
                }
                if (Settings[i].Mode.EuMode == Models.EuMode.CombineB)
                {
                    Settings[i].ChannelIDB = DeviceID + 6 + (b++);
                }
            }
        }

        /// <summary>
        /// Runs the checks in a fixed order and stops at the first failure: side counts and gaps
        /// per unit, then no address at all, then a missing first address, then duplicates. Only a
        /// clean pass renumbers the channels.
        /// </summary>
        public void Validate()
        {
            int sideAcounter = 0;
            int sideBcounter = 0;
            for (int i = 0; i < Models.DeviceConfiguration.MaxEUs; i++)
            {
                switch (Settings[i].Mode.EuMode)
                {
                    case Models.EuMode.Separated:
                        sideAcounter++;
                        sideBcounter++;
                        break;
                    case Models.EuMode.CombineA:
                        sideAcounter++;
                        break;
                    case Models.EuMode.CombineB:
                        sideBcounter++;
                        break;
                }

                // Counts run in unit order, so the flagged unit is the first one that pushes a
                // side past six channels.
                if (sideAcounter > 6)
                {
                    Settings[i].IsAlert = true;
                    ActiveErrorText = "Превышено кол-во каналов для стороны А ТРК";
                    RaisePropertyChanged(nameof(IsActiveError));
                    return;
                }

                if (sideBcounter > 6)
                {
                    Settings[i].IsAlert = true;
                    ActiveErrorText = "Превышено кол-во каналов для стороны B ТРК";
                    RaisePropertyChanged(nameof(IsActiveError));
                    return;
                }

                // Flags an Off unit that is followed by an active one. For example, with modes
                // Separated, Off, CombineA, unit 1 is flagged. The check looks only at units 0 to
                // 6 and their next neighbour.
                if (i < 7 && Settings[i].Mode.EuMode == Models.EuMode.Off && Settings[i + 1].Mode.EuMode != Models.EuMode.Off)
                {
                    Settings[i].IsAlert = true;
                    ActiveErrorText = "Конфигурация не должна содержать неиспользуемые МР внутри";
                    RaisePropertyChanged(nameof(IsActiveError));
                    return;
                }
            }

            // Reached only when no unit failed the mode checks, so all unit-wide alerts and the
            // error text are cleared here.
            for (int i = 0; i < Models.DeviceConfiguration.MaxEUs; i++)
                Settings[i].IsAlert = false;
            ActiveErrorText = null;

            // All side-A addresses come first, then all side-B addresses, in Settings order, and
            // inactive sides appear as null; with eight units, index 8 is unit 0's side B.
            var addresses = Settings.Select(c => c.AddressSideA).Concat(Settings.Select(cc => cc.AddressSideB)).ToArray();

            // Both null and 0 count as empty; if every entry is empty, both sides of every active
            // unit are flagged.
            if (addresses.Count(c => c == null || c == 0) == addresses.Length)
            {
                for (int i = 0; i < Settings.Length; i++)
                {
                    if (Settings[i].Mode.EuMode == Models.EuMode.Off)
                        continue;
                    Settings[i].IsAlertSideA = true;
                    Settings[i].IsAlertSideB = true;
                }
                ActiveErrorText = "Не задан ни один адрес рукава";
                RaisePropertyChanged(nameof(IsActiveError));
                return;
            }

            for (int i = 0; i < Settings.Length; i++)
            {
                Settings[i].IsAlertSideA = false;
                Settings[i].IsAlertSideB = false;
            }

            // At least one of unit 0's two addresses must be set; only side A is flagged when both
            // are empty.
            if ((addresses[0] == null || addresses[0] == 0) && (addresses[8] == null || addresses[8] == 0))
            {
                ActiveErrorText = "Адрес первого рукава должен быть указан в любом случае";
                Settings[0].IsAlertSideA = true;
                RaisePropertyChanged(nameof(IsActiveError));
                return;
            }

            // Groups the non-empty addresses by value. If unit 0 side A and unit 2 side B are both
            // 3, that group has two entries and both sides are flagged.
            var dupls = addresses.Where(q => q != null && q != 0).GroupBy(q => q.Value).Where(q => q.Count() > 1).ToList();

            if (dupls != null && dupls.Count != 0)
            {
                for (int i = 0; i < Settings.Length; i++)
                {
                    Settings[i].IsAlertSideA = false;
                    Settings[i].IsAlertSideB = false;
                }
                dupls.ForEach(qq =>
                {
                    Settings.Where(q => q.AddressSideA == qq.First()).ToList().ForEach(q => q.IsAlertSideA = true);
                    Settings.Where(q => q.AddressSideB == qq.First()).ToList().ForEach(q => q.IsAlertSideB = true);
                    ActiveErrorText = "Дублирование адресов рукавов не допускается";
                    RaisePropertyChanged(nameof(IsActiveError));
                });
                return;
            }
            // Reached only when every check passes, so channel IDs are renumbered only for a valid
            // layout.
            RecalculateId();
            RaisePropertyChanged(nameof(IsActiveError));
        }

        bool _enable;
        public bool Enable
        {
            get => _enable;
            set
            {
                _enable = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Converts the data only when the value actually changes; setting the same value again
        /// just raises the visibility properties.
        /// </summary>
        private void SwitchConfiguration(bool new_value)
        {
            if (_singleSide != new_value)
            {
                if (new_value)
                {

                    // Starts with two channels copied from unit 0's stored addresses, which are
                    // read from the raw Address array and not filtered by mode. It raises the
                    // count to 4 or 6 when ExtUnitCnt exceeds 1 or 2, so three active units give
                    // six channels taken from units 0–2.
                    SingleSideSelectedChannels = 2;

                    SingleSideSettings[0].Address = Settings[0].Address[0];
                    SingleSideSettings[1].Address = Settings[0].Address[1];
                    if (ExtUnitCnt > 1)
                    {
                        SingleSideSelectedChannels = 4;
                        SingleSideSettings[2].Address = Settings[1].Address[0];
                        SingleSideSettings[3].Address = Settings[1].Address[1];
                    }
                    if (ExtUnitCnt > 2)
                    {
                        SingleSideSelectedChannels = 6;
                        SingleSideSettings[4].Address = Settings[2].Address[0];
                        SingleSideSettings[5].Address = Settings[2].Address[1];
                    }
                }
                else
                {
                    /*
                     * Для одностороннего ТРК выбирается только 2 конфигурации
                     * Вкл
                     * Откл
                     * Каждый второй МР Вкл и тогда число МР Вкл = (число каналов+1)/2
                     *  То есть если указано 2 катальзатора, мы делаем 1 Вкл,
                     *  если 4-м катальзатора, то 1-2 Вкл, если 6 - то всё включено
                     * */
                    Settings[0].Mode = ChannelMode[1];
                    // The mode is set before the addresses, because switching to Off zeroes them
                    // and the side setters store into Address only as the mode allows reading.
                    // Each of these assignments also runs Validator once it is wired.
                    Settings[0].AddressSideA = SingleSideSettings[0].Address.GetValueOrDefault();
                    Settings[0].AddressSideB = SingleSideSettings[1].Address.GetValueOrDefault();

                    // Two channels share a unit: 2→1, 3→2, 4→2, 5→3, 6→3 units. With 0 channels
                    // the loop starts at unit 0, so unit 0 ends up Off despite the assignment
                    // above.
                    int unitsOn = (SingleSideSelectedChannels + 1) / 2;
                    for (int i = unitsOn; i < Settings.Length; i++)
                        Settings[i].Mode = ChannelMode[0];

                    if (unitsOn > 1)
                    {
                        Settings[1].Mode = ChannelMode[1];
                        Settings[1].AddressSideA = SingleSideSettings[2].Address.GetValueOrDefault();
                        Settings[1].AddressSideB = SingleSideSettings[3].Address.GetValueOrDefault();
                    }
                    if (unitsOn > 2)
                    {
                        Settings[2].Mode = ChannelMode[1];
                        Settings[2].AddressSideA = SingleSideSettings[4].Address.GetValueOrDefault();
                        Settings[2].AddressSideB = SingleSideSettings[5].Address.GetValueOrDefault();
                    }
                }
            }
            _singleSide = new_value;
            RaisePropertyChanged("SwitchConfiguration");
            RaisePropertyChanged(nameof(DoubleSideVisibility));
            RaisePropertyChanged(nameof(SingleSideVisibility));
        }

        /// <summary>
        /// Loads a saved configuration into whichever layout it uses, then sets the mode flag
        /// directly.
        /// </summary>
        public void ApplyConfiguration(Models.DeviceConfiguration conf)
        {
            for (int i = 0; i < 6; i++)
            {
                // Single-side IDs are the device ID times 10 plus the channel index, so device 5
                // gives 50–55.
                SingleSideSettings[i].ChannelID = (conf.DeviceID * 10) + i;
            }

            if (!conf.SingleSide)
            {
                DeviceID = (conf.DeviceID * 10);
                for (int i = 0; i < Models.DeviceConfiguration.MaxEUs; i++)
                {
                    // Units past the end of conf.EuModes are left as they were.
                    if (i < conf.EuModes.Length)
                    {
                        Settings[i].Mode = ChannelMode[(int)conf.EuModes[i]];
                        Settings[i].AddressSideA = conf.AddressA[i];
                        Settings[i].AddressSideB = conf.AddressB[i];
                        // Wired last, so on a first load the Mode and address assignments above do
                        // not run Validate.
                        Settings[i].Validator = new ValidateItem(this.Validate);
                    }
                }
                RecalculateId();
            }
            else
            {
                // The channel count is the number of positive AddressA entries, and that many
                // entries are copied from the start of AddressA, so the used addresses are taken
                // to lead the array.
                SingleSideSelectedChannels = conf.AddressA.Where(a => a > 0).Count();
                for (int i = 0; i < SingleSideSelectedChannels; i++)
                    SingleSideSettings[i].Address = conf.AddressA[i];
            }

            Enable = true;



            // Set directly instead of through SingleSide, so SwitchConfiguration does not copy
            // data between the layouts after loading.
            _singleSide = conf.SingleSide;
            RaisePropertyChanged(nameof(SingleSide));
            RaisePropertyChanged(nameof(DoubleSideVisibility));
            RaisePropertyChanged(nameof(SingleSideVisibility));
        }

        /// <summary>
        /// Builds a new DeviceConfiguration from whichever layout is active.
        /// </summary>
        public Models.DeviceConfiguration GetConfiguration()
        {
            Models.DeviceConfiguration conf = new Models.DeviceConfiguration();

            if (SingleSide)
            {
                conf.SingleSide = true;
                // Index of the last unit to enable: 4 channels give (4+1)/2−1 = 1, so units 0 and
                // 1 are Separated and the rest are Off. Addresses go to AddressA only, and
                // AddressB is all zeros.
                int lastUnitOn = (SingleSideSelectedChannels + 1) / 2 - 1;

                for (int i = 0; i < 6; i++)
                {
                    conf.AddressA[i] = 0;
                    conf.AddressB[i] = 0;
                    conf.EuModes[i] = Models.EuMode.Off;
                    if (lastUnitOn >= i)
                        conf.EuModes[i] = Models.EuMode.Separated;
                    // Relies on the SingleSideSelectedChannels setter having filled any null
                    // address below the count with 0, because .Value is read here.
                    if (i < SingleSideSelectedChannels)
                        conf.AddressA[i] = SingleSideSettings[i].Address.Value;
                }
            }
            else
            {
                conf.SingleSide = false;
                // Saves the mode-filtered addresses, so a side that the mode hides is written as 0
                // even if Address still holds a value.
                for (int i = 0; i < Models.DeviceConfiguration.MaxEUs; i++)
                {
                    conf.EuModes[i] = Settings[i].Mode.EuMode;
                    conf.AddressA[i] = Settings[i].AddressSideA.GetValueOrDefault();
                    conf.AddressB[i] = Settings[i].AddressSideB.GetValueOrDefault();
                }
            }
            return conf;
        }

    }
}
