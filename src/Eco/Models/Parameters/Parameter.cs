/*
 * Device parameters loaded from JSON, each carrying an editable value. A ValueTemplate subclass,
 * named by type in the JSON, converts between a raw int and a typed value bound in the UI. Set
 * loads a raw value and clears IsModified. SetNew and the Value setters mark IsModified when the
 * value differs from the last loaded one, and Get returns the raw int.
 */
using Newtonsoft.Json;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Eco.Models.Parameters
{
    public class Parameter
    {
        public string Group { get; set; }
        private string _tooltip;
        public int? AddressModification;
        public int? ChannelIndex;
        /// <summary>
        /// A new brush is created on every read: GreenYellow for address parameters, white
        /// otherwise.
        /// </summary>
        public System.Windows.Media.SolidColorBrush Background
        {
            get
            {
                if (IsAddressParameter)
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.GreenYellow);
                else
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            }

        }
        /// <summary>
        /// Falls back to Descr while no tooltip is set; setting null restores the fallback.
        /// </summary>
        public string ToolTip { get => _tooltip ?? Descr; set => _tooltip = value; }
        public string Descr { get; set; }
        public ValueTemplate Value { get; set; }

        public bool IsReadOnly { get; set; }
        public bool IsHidden { get; set; }
        public int DeviceParameterNumber { get; set; }
        /// <summary>
        /// AddressModification, when set, replaces DeviceParameterNumber, for example 12 instead of
        /// 5.
        /// </summary>
        public int DeviceParameterNumberForTable
        {
            get { return AddressModification ?? DeviceParameterNumber; }
        }

        public int? ParentParameterNumber { get; set; } = null;

        public string Tab { get; set; }
        public bool IsVirtual { get; set; }

        public bool IsAddressParameter { get; set; }

        /// <summary>
        /// TypeNameHandling.Auto lets the JSON name the concrete ValueTemplate subclass for Value,
        /// which the abstract type could not create on its own.
        /// </summary>
        public static Parameter[] DeserializeParameters(string json)
        {
            var settings = new JsonSerializerSettings();
            settings.TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto;
            return JsonConvert.DeserializeObject<Parameter[]>(json, settings);
        }
        public int? Address { get; set; }
        public int Order { get; set; }
        public EcoConfigurationModel.DeviceParameterType ParameterType { get; set; }

    }
    /// <summary>
    /// Base for parameter values: each subclass keeps the value last loaded by Set in _prevValue,
    /// and IsModified compares against it.
    /// </summary>
    public abstract class ValueTemplate : BindableBase, ICloneable
    {
        protected ValueTemplate()
        {
        }

        private bool _isModified;

        public abstract void SetNew(int val);
        public abstract void Set(int val);
        public abstract int Get();
        public abstract string GetString();
        public abstract string WarningPresent();

        [JsonIgnore] public bool IsModified { get => _isModified; set => _isModified = value; }

        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares reference members such as Options,
        /// KeyValues and the selected Option.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        public string Warning { get; set; }
    }
    public class IntValue : ValueTemplate
    {
        public int MaxValue { get; set; }
        public int MinValue { get; set; }

        private int _prevValue;
        private int _value;



        [JsonIgnore]
        public int Value
        {
            get { return _value; }
            // After Set(5), Value = 7 sets IsModified, and setting 5 again clears it.
            set
            {
                _value = value;
                IsModified = _prevValue != _value;
                RaisePropertyChanged(nameof(IsModified));
            }
        }

        public override int Get() => _value;

        public override void Set(int val)
        {
            _value = _prevValue = val;
            IsModified = false;
            RaisePropertyChanged(nameof(IsModified));
        }

        public override void SetNew(int val) => Value = val;
        public override string WarningPresent() => Warning;
        public override string GetString() => _value.ToString();
    }

    public class DoubleValue : ValueTemplate
    {
        public decimal MaxValue { get; set; }
        public decimal MinValue { get; set; }
        public decimal Increment { get; set; }
        public string FormatString { get; set; }


        private decimal _prevValue;
        private decimal _value;

        public decimal ConvertRatio { get; set; }
        [JsonIgnore]
        public decimal Value
        {
            get { return _value; }
            set
            {
                _value = value;
                IsModified = _prevValue != _value;
                RaisePropertyChanged(nameof(IsModified));
            }

        }
        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// Scales to the raw int and truncates toward zero: Value 23.57 with ConvertRatio 10 gives
        /// 235.
        /// </summary>
        public override int Get() => (int)(_value * ConvertRatio);

        public override void Set(int val)
        {
            // ConvertRatio must be non-zero, or the decimal division throws; with ratio 10,
            // Set(235) gives 23.5.
            _value = _prevValue = val / ConvertRatio;
            IsModified = false;
            RaisePropertyChanged(nameof(IsModified));
        }
        public override void SetNew(int val) => Value = val / ConvertRatio;
        public override string WarningPresent() => Warning;

        public override string GetString() => _value.ToString(FormatString);
    }

    /// <summary>
    /// Display-only value: the Value setter and SetNew ignore input, so only Set changes it.
    /// </summary>
    public class StringValue : ValueTemplate
    {
        private string _value;
        private int _raw;

        [JsonIgnore]
        public string Value { get => _value; set { } }

        public decimal? Mul { get; set; }
        public string Format { get; set; }
        public override int Get() => _raw;
        public Dictionary<int, string> KeyValues { get; set; }
        public override void Set(int val)
        {
            _raw = val;
            if (KeyValues != null)
            {
                // A raw value missing from KeyValues leaves the text null.
                KeyValues.TryGetValue(val, out _value);
            }
            else
            {
                // Without a lookup table the raw value is formatted, scaled by Mul when present. A
                // format containing X gets a 0x prefix, so 255 with X4 shows 0x00FF.
                _value = Mul.HasValue ? ((decimal)val * Mul.Value).ToString(Format) : val.ToString(Format);
                if (Format != null && Format.Contains("X"))
                    _value = "0x" + _value;
            }
        }
        public override void SetNew(int val)
        {

        }
        public override string WarningPresent() => null;

        public override string GetString() => _value;
    }

    public class BoolValue : ValueTemplate
    {
        private bool _prevValue;
        private bool _value;

        [JsonIgnore]
        public bool Value
        {
            get { return _value; }
            set
            {
                _value = value;
                IsModified = _prevValue != value;
                RaisePropertyChanged(nameof(IsModified));
            }
        }

        public override int Get() => _value ? 1 : 0;


        public override void Set(int val)
        {
            // Any positive raw value means on; zero and negatives mean off.
            _value = _prevValue = (val > 0);
            IsModified = false;
            RaisePropertyChanged(nameof(IsModified));
        }

        public override void SetNew(int val) => Value = (val > 0);
        public override string GetString() => _value ? "Вкл" : "Выкл";

        public override string WarningPresent() => Warning;
    }

    public class SelectValue : ValueTemplate
    {
        public class Option
        {
            public int Value { get; set; }
            public string Descr { get; set; }
            public string Warning { get; set; }
        }

        private Option _value;
        private Option _prevValue;


        public List<Option> Options { get; set; }

        [JsonIgnore]
        public Option Value
        {
            get { return _value; }
            set
            {
                _value = value;
                // Compares Option references, so only the instance chosen by Set counts as
                // unchanged.
                IsModified = _prevValue != _value;
                RaisePropertyChanged(nameof(IsModified));
            }
        }

        public override void Set(int val)
        {
            // If no option matches, Value becomes null and Get returns 0.
            _value = _prevValue = Options.Where(a => a.Value == val).FirstOrDefault();
            IsModified = false;
            RaisePropertyChanged(nameof(IsModified));
        }

        public override int Get() => _value?.Value ?? 0;
        /// <summary>
        /// Uses the Warning of the selected option, not the base Warning property.
        /// </summary>
        public override string WarningPresent() => Value?.Warning;
        /// <summary>
        /// Unlike Set, this throws InvalidOperationException when no option has the value.
        /// </summary>
        public override void SetNew(int val) => Value = Options.Where(a => a.Value == val).First();


        public override string GetString() => _value?.Descr;
    }

}
