/*
 * View models that wrap DeviceInfo records so each connected device can be shown in a WPF list and
 * assigned a channel or side. The base class copies the identity and firmware text. It derives
 * Background, Group and Used from the abstract IsUsed and GetDevType. Each subclass decodes the
 * ChannelIndex or SideIndex of its DeviceInfo into a private selection. It exposes that selection
 * as a string taken from a bound list and decodes the string back when it is set. After a change
 * it calls Validator and raises change notifications. GetDeviceInfo then builds a fresh DeviceInfo
 * from the current selection, and single-side mode shortens the lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using EcoConfigurationModel;
using Prism.Mvvm;
using static Eco.ViewModels.MainMenuViewModel;


namespace Eco.ViewModels;


abstract class Eco5DeviceBaseVM : BindableBase
{
	/// <summary>
	/// Receives the view model whose selection just changed. The expansion-module setter and the
	/// sensor channel setter store the returned string as their error text, and null hides that
	/// text.
	/// </summary>
	public delegate string Validate(Eco5DeviceBaseVM t);

	public Eco5DeviceBaseVM(DeviceInfo info)
	{
		Uid = info.Uid;
		// Joins the raw bytes as two-digit uppercase hex, e.g. {0x0A, 0xFF} becomes "0AFF".
		UID = string.Join("", info.Uid.Select(u => u.ToString("X2")));
		IsOnline = info.IsOnline;

		// Versions are padded to three digits and signs are shown as eight hex digits, e.g.
		// hardware 5 and software 12 give "005.012". When FirmwareInfoCurrent is null every
		// argument is null and formats as empty text.
		Version = string.Format("{0:000}.{1:000} ({2:X8})\r\n {3} ({4:X8})",
								info.FirmwareInfoCurrent?.HardareVersion,
								info.FirmwareInfoCurrent?.SoftwareVersion,
								info.FirmwareInfoCurrent?.FirmwareSign,
								info.FirmwareInfoCurrent?.BootVersion,
								info.FirmwareInfoCurrent?.BootSign);
	}

	public Validate Validator { get; set; }

	public byte[] Uid { get; set; }

	public string UID { get; set; }

	string _version;
	public string Version { get => _version; set { _version = value; RaisePropertyChanged(nameof(Version)); } }
	public string Group { get => GetDevType(); }
	public bool Used { get => IsUsed(); }

	/// <summary>
	/// Builds a new brush on each read. Offline wins over used, so an offline device is pink
	/// whether or not it is assigned. Subclasses raise Background after a selection change because
	/// the colour is computed, not stored.
	/// </summary>
	public System.Windows.Media.SolidColorBrush Background
	{
		get
		{
			if (IsUsed() == true && IsOnline)
				return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
			else if (IsOnline == false)
				return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Pink);
			else
				return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightSeaGreen);
		}
	}

	public Visibility OfflineMaskVisibility => IsOnline ? Visibility.Hidden : Visibility.Visible;

	public bool IsOnline { get; set; } = true;

	public abstract string GetDevType();
	public abstract bool IsUsed();
	public abstract DeviceInfo GetDeviceInfo();
}


class Eco5CuDeviceVM : Eco5DeviceBaseVM
{
	public Eco5CuDeviceVM(DeviceInfo info, int?[] adr = null) : base(info)
	{
		SingleSide = info.PuMode > 0;
		// Overrides the IsOnline value the base constructor copied, so a central unit is shown
		// online whatever info says.
		IsOnline = true;

		// Only the first two entries are read, and a null entry leaves that address at 0.
		if (adr != null)
		{
			if (adr[0] != null) Addr0 = adr[0].Value;
			if (adr[1] != null) Addr1 = adr[1].Value;
		}
	}

	int addr0;
	public int Addr0 { get => addr0; set { addr0 = value; RaisePropertyChanged(nameof(Addr0)); } }

	int addr1;
	public int Addr1 { get => addr1; set { addr1 = value; RaisePropertyChanged(nameof(Addr1)); } }

	bool SingleSide;

	/// <summary>
	/// Returns ChannelIndex 0 and the single-side flag as PuMode 1 or 0; Addr0 and Addr1 are not
	/// carried into the result.
	/// </summary>
	public override DeviceInfo GetDeviceInfo()
	{
		return new DeviceInfo()
		{
			DevType = DeviceType.CentralUnit,
			PuMode = SingleSide ? 1 : 0,
			ChannelIndex = 0,
			Uid = Uid
		};
	}

	public override string GetDevType() => "Центральный модуль";
	public override bool IsUsed() => true;
}


class Eco5EuDeviceVM : Eco5DeviceBaseVM
{
	public Eco5EuDeviceVM(DeviceInfo info, int?[] adr = null) : base(info)
	{
		SingleSide = info.PuMode > 0;
		// The position of an entry in this list is the choice number the EuSelected getter and
		// setter translate to and from a channel.
		if (SingleSide)
			EuBindCollection = new List<string>() { "откл.", "МР1", "МР2" };
		else
			EuBindCollection = new List<string>() { "откл.", "МР1", "МР2", "МР3", "МР4", "МР5" };

		if (adr != null)
		{
			if (adr[0] != null) Addr0 = adr[0].Value;
			if (adr[1] != null) Addr1 = adr[1].Value;
		}

		// Writes the field directly rather than through EuSelected, so Validator is not run during
		// construction.
		_euIndex = info.ChannelIndex;
		RaisePropertyChanged(nameof(EuSelected));
		RaisePropertyChanged(nameof(Background));
	}

	int addr0;
	public int Addr0 { get => addr0; set { addr0 = value; RaisePropertyChanged(nameof(Addr0)); } }

	int addr1;
	public int Addr1 { get => addr1; set { addr1 = value; RaisePropertyChanged(nameof(Addr1)); } }

	public List<string> EuBindCollection { get; set; }

	public bool SingleSide;
	public int? _euIndex;

	/// <summary>
	/// A null channel shows entry 0. In single-side mode channel 2 shows entry 1 and channel 4
	/// shows entry 2. Otherwise channel n in 1..5 shows entry n. Any other value throws, e.g.
	/// channel 1 in single-side mode.
	/// </summary>
	public string EuSelected
	{
		get
		{
			if (_euIndex == null)
				return EuBindCollection[0];
			if (SingleSide == true)
			{
				return _euIndex switch
				{
					2 => EuBindCollection[1],
					4 => EuBindCollection[2],
					_ => throw new ArgumentOutOfRangeException("недопустимое значение EuIndex в одностороннем режиме"),
				};
			}
			else if ((_euIndex >= 1) && (_euIndex <= 5))
				return EuBindCollection[_euIndex!.Value];
			else
				throw new ArgumentOutOfRangeException("недопустимое значение EuIndex в одностороннем режиме");
		}
		set
		{
			// A string not in the list gives -1, which reaches the default branch and throws.
			var s = EuBindCollection.IndexOf(value);
			if (SingleSide == true)
			{
				switch (s)
				{
					case 0: _euIndex = null; break;
					case 1: _euIndex = 2; break;
					case 2: _euIndex = 4; break;
					default: throw new ArgumentOutOfRangeException("недопустимое значение EuIndex в одностороннем режиме");
				}
			}
			else
			{
				switch (s)
				{
					case 0: _euIndex = null; break;
					case >= 1 and <= 5: _euIndex = s; break;
					default: throw new ArgumentOutOfRangeException("недопустимое значение EuIndex в одностороннем режиме");
				}
			}

			// Runs after the channel is stored so the validator sees the new choice.
			Error = Validator?.Invoke(this);
			RaisePropertyChanged(nameof(EuSelected));
			RaisePropertyChanged(nameof(Background));
		}
	}

	// сообщение об ошибки не запонения
	string _error;
	/// <summary>
	/// Also raises ErrorVisibility, which is computed from Error.
	/// </summary>
	public string Error { get => _error; set { _error = value; RaisePropertyChanged(nameof(Error)); RaisePropertyChanged(nameof(ErrorVisibility)); } }
	public Visibility ErrorVisibility => Error != null ? Visibility.Visible : Visibility.Hidden;

	public override string GetDevType() => "Модуль расширения";
	public override bool IsUsed() => _euIndex != null;
	/// <summary>
	/// A channel that is set is sent with SideIndex 0; an unassigned module sends null for both
	/// channel and side.
	/// </summary>
	public override DeviceInfo GetDeviceInfo()
	{
		return new DeviceInfo()
		{
			DevType = DeviceType.PowerUnit,
			PuMode = SingleSide ? 1 : 0,
			ChannelIndex = _euIndex,
			SideIndex = _euIndex == null ? null : 0,
			Uid = Uid
		};
	}
}

/// <summary>
/// One ChannelIndex packs side and channel as side * 6 + channel, matching the six channel entries.
/// </summary>
class Eco5SensorDeviceVM : Eco5DeviceBaseVM
{
	public Eco5SensorDeviceVM(DeviceInfo info, bool single_side) : base(info)
	{
		SensorChannelBindCollection = new List<string>() { "Рк. 1", "Рк. 2", "Рк. 3", "Рк. 4", "Рк. 5", "Рк. 6" };
		SensorSideBindCollection = !single_side ? new List<string>() { "откл.", "Ст. А", "Ст. В" } : new List<string>() { "откл.", "Ст. А", };

		if (info.ChannelIndex == null)
			_selectedSide = null;
		else
		{
			// E.g. ChannelIndex 8 gives side 1 and channel 2, which show side entry 2 and channel
			// entry 2.
			_selectedSide = info.ChannelIndex.Value / 6;
			_selectedChannel = info.ChannelIndex.Value % 6;
		}
		RaisePropertyChanged(nameof(SelectedSide));
		RaisePropertyChanged(nameof(SelectedChannel));
		RaisePropertyChanged(nameof(ChannelSelectorVisibility));
		RaisePropertyChanged(nameof(Background));
	}

	public List<string> SensorChannelBindCollection { get; set; }
	public List<string> SensorSideBindCollection { get; set; }

	public int? _selectedSide;

	public int _selectedChannel;

	public string SelectedSide
	{
		get
		{
			// Null shows entry 0 and side 1 shows entry 2; any other side shows entry 1.
			if (_selectedSide == null)
				return SensorSideBindCollection[0];
			else if (_selectedSide == 1)
				return SensorSideBindCollection[2];
			else
				return SensorSideBindCollection[1];
		}
		set
		{
			// Side is the list position minus one. Choosing entry 0 clears the side but keeps
			// _selectedChannel, so the old channel reappears when a side is chosen again.
			var s = SensorSideBindCollection.IndexOf(value);
			if (s == 0) _selectedSide = null;
			else _selectedSide = s - 1;

			Validator?.Invoke(this);

			RaisePropertyChanged(nameof(SelectedSide));
			// The channel picker collapses while the sensor is unassigned.
			RaisePropertyChanged(nameof(ChannelSelectorVisibility));
			RaisePropertyChanged(nameof(Background));
		}
	}

	public Visibility ChannelSelectorVisibility => _selectedSide != null ? Visibility.Visible : Visibility.Collapsed;

	public string SelectedChannel
	{
		get => SensorChannelBindCollection[_selectedChannel];
		set
		{
			_selectedChannel = SensorChannelBindCollection.IndexOf(value);
			ChannelError = Validator?.Invoke(this);
			RaisePropertyChanged(nameof(SelectedChannel));
		}
	}

	// сообщение об ошибки не запонения
	string _error;
	public string ChannelError { get => _error; set { _error = value; RaisePropertyChanged(nameof(ChannelError)); RaisePropertyChanged(nameof(ChannelErrorVisibility)); } }
	public Visibility ChannelErrorVisibility => ChannelError != null ? Visibility.Visible : Visibility.Hidden;

	public override string GetDevType() => "Датчик расхода топлива";
	public override bool IsUsed() => _selectedSide != null;
	/// <summary>
	/// E.g. side 1 with channel 2 sends SideIndex 1 and ChannelIndex 8. An unassigned sensor sends
	/// null for both, and PuMode is always 0.
	/// </summary>
	public override DeviceInfo GetDeviceInfo()
	{
		return new DeviceInfo()
		{
			DevType = DeviceType.Sensor,
			SideIndex = _selectedSide == null ? null : _selectedSide,
			ChannelIndex = _selectedSide == null ? null : _selectedSide * 6 + _selectedChannel,
			PuMode = 0,
			Uid = Uid
		};
	}
}


/// <summary>
/// Stores only a side. List entry k stands for SideIndex k - 1, and entry 0 stands for null.
/// </summary>
class Eco5DisplayDeviceVM : Eco5DeviceBaseVM
{
	public Eco5DisplayDeviceVM(DeviceInfo info, bool single_side) : base(info)
	{
		SidesCollection = !single_side ? new List<string>() { "откл.", "Ст. А", "Ст. В" } : new List<string>() { "откл.", "Ст. А" };

		SideIndex = info.SideIndex;
		RaisePropertyChanged(nameof(SideIndex));
	}

	public List<string> SidesCollection { get; set; }

	int? SideIndex;

	public string SelectedSide
	{
		get
		{
			if (SideIndex != null)
				return SidesCollection[SideIndex.Value + 1];
			else
				return SidesCollection[0];
		}
		set
		{
			var s = SidesCollection.IndexOf(value);
			if (s == 0) SideIndex = null;
			else SideIndex = s - 1;

			Validator?.Invoke(this);

			RaisePropertyChanged(nameof(SelectedSide));
			RaisePropertyChanged(nameof(Background));
		}
	}

	/// <summary>
	/// Displays carry no channel, so only the side is sent.
	/// </summary>
	public override DeviceInfo GetDeviceInfo()
	{
		return new DeviceInfo()
		{
			DevType = DeviceType.Display,
			ChannelIndex = null,
			SideIndex = SideIndex,
			Uid = Uid
		};
	}

	public override string GetDevType() => "Табло";
	public override bool IsUsed() => SideIndex != null;
}


/// <summary>
/// Uses the same side encoding as the display view model, differing only in device type and group
/// name.
/// </summary>
class Eco5KeyboardDeviceVM : Eco5DeviceBaseVM
{
	public Eco5KeyboardDeviceVM(DeviceInfo info, bool single_side) : base(info)
	{
		SidesCollection = !single_side ? new List<string>() { "откл.", "Ст. А", "Ст. В" } : new List<string>() { "откл.", "Ст. А" };

		SideIndex = info.SideIndex;
		RaisePropertyChanged(nameof(SideIndex));
	}

	public List<string> SidesCollection { get; set; }

	int? SideIndex;

	public string SelectedSide
	{
		get
		{
			if (SideIndex != null)
				return SidesCollection[SideIndex.Value + 1];
			else
				return SidesCollection[0];
		}
		set
		{
			var s = SidesCollection.IndexOf(value);
			if (s == 0) SideIndex = null;
			else SideIndex = s - 1;

			Validator?.Invoke(this);

			RaisePropertyChanged(nameof(SelectedSide));
			RaisePropertyChanged(nameof(Background));
		}
	}

	public override DeviceInfo GetDeviceInfo()
	{
		return new DeviceInfo()
		{
			DevType = DeviceType.Keyboard,
			ChannelIndex = null,
			SideIndex = SideIndex,
			Uid = Uid
		};
	}

	public override string GetDevType() => "Клавиатура преднабора";
	public override bool IsUsed() => SideIndex != null;
}
