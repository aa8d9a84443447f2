/*
 * Reads, edits and writes controller settings over a COM port, keeping them in Parameter lists
 * loaded from params.json. Most operations first call GetControllerType and then branch on its
 * result. The newer type is handled through one ConfigAsync session. The older type is handled
 * through PumpService, which reads or writes individual parameters at a bus address. An UNDEFINED
 * result becomes an exception whose text is returned to the caller. Read paths end in
 * ApplyParameters, which updates the given list in place and expands each per-channel address
 * parameter into one copy per live channel. Most public methods catch exceptions and return the
 * message as part of a result tuple.
 */
using Eco.Models.Parameters;
using static Eco.Models.Pump.LorrerenAsync;
using Eco.ViewModels;
using EcoConfigurationModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Eco.Models
{
    /// <summary>
    /// Holds no open connection between calls. Each method builds its own PumpService or
    /// ConfigAsync from the port and baud it is given, so callers pass port, baud and address on
    /// every call. The only state kept between calls is the support flag and the two parameter
    /// lists.
    /// </summary>
    public class EcoControllerModel
    {
        /// <summary>
        /// Thrown when the port name is null or empty. Inside a try block it becomes the returned
        /// message. In GetChipID and Restart the check sits outside any try, so it reaches the
        /// caller as an exception.
        /// </summary>
        private const string ComPortNotSelected = "COM порт не выбран.";
        /// <summary>
        /// Thrown when GetControllerType gives UNDEFINED, so the operation fails with this text
        /// instead of guessing a protocol.
        /// </summary>
        private const string UndefinedControllerMessage = "Не удалось определить тип контроллера";
        /// <summary>
        /// When false, GetControllerType skips all probing and treats every device as OLD_ECO. It
        /// is set only by the constructor.
        /// </summary>
        private readonly bool Eco5Support = false;

        /// <summary>
        /// Visible entries from params.json that have no Tab, rebuilt from _paramList by
        /// ReloadParameters.
        /// </summary>
        public ObservableCollection<Parameter> ParamList { get; set; }
        /// <summary>
        /// Visible entries that do have a Tab, rebuilt from _adjustList by ReloadAdjustParameters.
        /// </summary>
        public ObservableCollection<Parameter> AdjustParamList { get; set; }

        /// <summary>
        /// Cache behind ParamList. It is filled from the file only while empty, so later reloads
        /// put the same Parameter objects back and keep any values already set on them.
        /// </summary>
        private readonly List<Parameter> _paramList = new List<Parameter>();
        /// <summary>
        /// Cache behind AdjustParamList. It is cleared and refilled from a fresh parse on every
        /// reload, so each reload yields new objects.
        /// </summary>
        private readonly List<Parameter> _adjustList = new List<Parameter>();
        /// <summary>
        /// Both lists are loaded here, so params.json must be readable from the working directory
        /// when the model is built; otherwise File.ReadAllText throws out of the constructor.
        /// </summary>
        public EcoControllerModel(bool eco5support = false)
        {
            ParamList = new ObservableCollection<Parameter>();
            AdjustParamList = new ObservableCollection<Parameter>();
            Eco5Support = eco5support;
            ReloadParameters();
            ReloadAdjustParameters();
        }

        /// <summary>
        /// Probes in a fixed order. If the ConfigAsync date query at device 1 answers, the type is
        /// ECO_NEW. Otherwise PumpService asks whether address is an eco5 controller; if that query
        /// fails, the type is UNDEFINED. Most operations call this first, so probing is repeated
        /// for each operation.
        /// </summary>
        private async Task<ControllerType> GetControllerType(string port, int baud, int address)
        {
            if (!Eco5Support)
                return ControllerType.OLD_ECO;
            using (ConfigAsync controller = new ConfigAsync(port))
            {
                // Any successful date read is taken as proof of the new protocol; the date itself
                // is discarded. The using block disposes the ConfigAsync session before any
                // PumpService is created for the same port.
                var (Ok, Error, Date) = await controller.GetDateTime(1);
                if (Ok) return ControllerType.ECO_NEW;
            }
            var (Ok1, Error1, isEco5) = await new PumpService(port, baud).IsEco5Controller(address);
            if (Ok1)
            {
                if (isEco5)
                {
                    // A controller that reports itself as eco5 but answered on the older protocol
                    // is switched over. A failed switch gives UNDEFINED, not OLD_ECO.
                    bool switchResult = await new PumpService(port, baud).SwitchToConfigurationProtocol(address);
                    await Task.Delay(200); //необходимо для завершения переключения контроллера, иначе ошибка при запросе конфигурации
                    if (switchResult) return ControllerType.ECO_NEW;
                    else return ControllerType.UNDEFINED;
                }
                else return ControllerType.OLD_ECO;
            }
            return ControllerType.UNDEFINED;
        }

        /// <summary>
        /// Only the first call parses the file. Later calls clear ParamList and re-add the cached
        /// objects in the same order.
        /// </summary>
        public void ReloadParameters()
        {
            // Keeps visible entries without a Tab, sorted by Order. A file that yields no such
            // entries leaves the cache empty, so the file is parsed again next time.
            if (!_paramList.Any())
                Parameter.DeserializeParameters(File.ReadAllText("params.json")).Where(a => a.Tab == null && !a.IsHidden).OrderBy(a => a.Order).ToList().ForEach(a => _paramList.Add(a));

            ParamList.Clear();
            _paramList.ForEach(a => ParamList.Add(a));
        }

        /// <summary>
        /// Unlike ReloadParameters, this parses params.json on every call and replaces all
        /// adjustment entries, which drops any values set on the previous objects.
        /// </summary>
        public void ReloadAdjustParameters()
        {
            _adjustList.Clear();
            Parameter.DeserializeParameters(File.ReadAllText("params.json")).Where(a => a.Tab != null && !a.IsHidden).OrderBy(a => a.Order).ToList().ForEach(a => _adjustList.Add(a));

            AdjustParamList.Clear();
            _adjustList.ForEach(a => AdjustParamList.Add(a));
        }

        /// <summary>
        /// Merges values read from a controller into list in place. Address-parameter templates are
        /// taken out first. Each valid value whose Number matches a template adds a per-channel
        /// copy, and any other valid value updates the existing entry. A null or invalid value
        /// removes its matching entry. extAcc turns on the Mul scaling for the parameter numbers in
        /// externalAccBarModificators. The list is re-sorted by Order at the end.
        /// </summary>
        public static void ApplyParameters(ObservableCollection<Parameter> list, List<ParameterValue> values, bool extAcc = true)
        {
            // Divisor applied to Mul for the listed parameters when extAcc is true; for example, a
            // Mul of 100 becomes 10.
            int base0sForBar = 10;
            int[] externalAccBarModificators = { 101, 162, 186, 187, 194, 195 };
            // Templates leave list here and never return; only their per-channel copies are added
            // back. A template with no valid value on any channel therefore disappears from list.
            List<Parameter> addressParameters = list.Where(a => a.IsAddressParameter).ToList();
            addressParameters.ForEach(a => list.Remove(a));

            foreach (var res in values)
            {
                if (res.Value != null && res.Valid)
                {
                    // Matching is done against the removed templates, not list, so several values
                    // with the same Number (one per channel) each produce their own copy of one
                    // template.
                    Parameter parameter = addressParameters.FirstOrDefault(a => a.IsAddressParameter && a.DeviceParameterNumber == res.Number);
                    if (parameter != null)
                    {
                        // The template is updated as well, so after the loop it holds the last
                        // matching channel's address and value; only the copy goes back into list.
                        parameter.Address = res.Address;
                        parameter.Value.Set(res.Value.Value);

                        // Descr gets a side letter and a channel number: ChannelIndex 0-5 is side
                        // A and 6-11 is side B, with channel ChannelIndex % 6 + 1. For example,
                        // index 7 gives B and 2. AddressModification is DeviceParameterNumber +
                        // ChannelIndex when there is no parent, otherwise parent + ChannelIndex %
                        // 6; for example, parent 20 with index 7 gives 21.
                        Parameter par = new Parameter()
                        {
                            ToolTip = parameter.ToolTip,
                            Descr = parameter.Descr + string.Format(" Ст. {0} Рк. {1}", res.ChannelIndex < 6 ? "A" : "B", res.ChannelIndex % 6 + 1),
                            DeviceParameterNumber = parameter.DeviceParameterNumber,
                            AddressModification = parameter.ParentParameterNumber == null ? parameter.DeviceParameterNumber + res.ChannelIndex.Value : parameter.ParentParameterNumber.Value + res.ChannelIndex.Value % 6,
                            Address = res.Address,
                            IsAddressParameter = true,
                            IsHidden = parameter.IsHidden,
                            IsReadOnly = parameter.IsReadOnly,
                            IsVirtual = parameter.IsVirtual,
                            Tab = parameter.Tab,
                            Value = (ValueTemplate)parameter.Value.Clone(),
                            Group = parameter.Group,
                            ParameterType = res.ParameterType,
                            ChannelIndex = res.ChannelIndex
                        };
                        // The copy for parameter 119 is marked not enabled. The cast requires that
                        // parameter's value to be a DoubleValue.
                        if (res.Number == 119)
                            ((DoubleValue)par.Value).IsEnabled = false;

                        // The scaling is applied to the cloned value before Set, the same order as
                        // in the non-address branch. The template's own Mul stays unchanged.
                        if (extAcc && externalAccBarModificators.Contains(res.Number))
                        {
                            StringValue scaled = (StringValue)par.Value;
                            scaled.Mul = scaled.Mul / base0sForBar;
                        }
                        par.Value.Set(res.Value.Value);
                        list.Add(par);
                    }
                    else
                    {
                        // Non-address values are matched to an existing entry by
                        // DeviceParameterNumber alone, so at most the first entry with that number
                        // is updated.
                        if (extAcc && externalAccBarModificators.Contains(res.Number))
                        {
                            StringValue scaled = (StringValue)list.FirstOrDefault(a => a.DeviceParameterNumber == res.Number)?.Value;
                            scaled.Mul = scaled.Mul / base0sForBar;
                        }
                        Parameter p = list.FirstOrDefault(a => a.DeviceParameterNumber == res.Number);
                        p?.Value.Set(res.Value.Value);

                        // Copies the reported ParameterType onto the entry; WriteParameters sends
                        // it back when writing to the newer controller type.
                        list.FirstOrDefault(a => a.DeviceParameterNumber == res.Number).ParameterType = res.ParameterType;
                    }
                }
                else
                    list.Remove(list.FirstOrDefault(a => (a.IsAddressParameter && a.DeviceParameterNumber == res.Number && a.Address == res.Address) || (!a.IsAddressParameter && a.DeviceParameterNumber == res.Number)));
            }

            // Re-sorting is needed because copies were appended at the end. Clearing and re-adding
            // keeps the same ObservableCollection instance for anything bound to it.
            List<Parameter> sorted = list.OrderBy(x => x.Order).ToList();
            list.Clear();
            sorted.ForEach(a => list.Add(a));
        }

        /// <summary>
        /// Polls parameter 0 at address until a read comes back without error, up to
        /// timeout_seconds * 2 attempts; for example, 30 gives 60 attempts. There is no delay
        /// between attempts here, so the real wait depends on how long each failed read takes.
        /// processed gets (attempt, total) after each failed attempt.
        /// </summary>
        public async Task<(bool, string)> WaitForReboot(string port, int baud, int address, int timeout_seconds, Action<int, int> processed = null)
        {
            int tmo = 0;
            while (tmo < timeout_seconds * 2)
            {
                try
                {
                    // An empty port throws inside the try, where the exception is swallowed and
                    // counted as a failed attempt. The loop then runs out and returns the timeout
                    // message.
                    if (string.IsNullOrEmpty(port))
                        throw new Exception(ComPortNotSelected);

                    PumpService controller = new PumpService(port, baud);
                    // Each attempt uses a new PumpService, and any exception from it is ignored
                    // just like an error reply.
                    GetParametersResult version = await controller.GetParameters(address, new int[] { 0 });

                    if (string.IsNullOrEmpty(version.Error))
                        return (true, null);
                }
                catch
                {
                }
                tmo++;
                processed?.Invoke(tmo, timeout_seconds * 2);
            }
            return (false, "Превышено время ожидания перезапуска контроллера");
        }

        /// <summary>
        /// Fills list with the controller's current values. For the older type, the third item is
        /// the dose returned by ReadDose; it is 0 for the newer type and on any failure.
        /// </summary>
        public async Task<(bool res, string answer, int data)> ReadParameters(ObservableCollection<Parameter> list, string port, int baud, int address, Action<int, int> processed = null)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);

                ControllerType type = await GetControllerType(port, baud, address);
                if (type == ControllerType.ECO_NEW)
                {
                    using (ConfigAsync controller = new ConfigAsync(port))
                    {
                        // Reads the whole parameter set in one request to device 1; on this path
                        // address only matters for the type probe.
                        var result = await controller.GetParameters(1);
                        if (!result.Ok)
                            return (false, result.Error, 0);
                        // Parameters 20-31 hold the 12 channel addresses. A value's position in
                        // this list is its channel index, so 0-5 is side A and 6-11 is side B, the
                        // same split ApplyParameters uses for Descr.
                        List<int> addresses = result.Parameters.Where(a => a.Number >= 20 && a.Number <= 31).Select(a => a.ValueInt).ToList();
                        List<ParameterValue> prms = new List<ParameterValue>();
                        foreach (Parameter pp in list)
                        {
                            if (pp.IsAddressParameter)
                            {
                                int channel_index = 0;
                                // channel_index advances for every address, zero included, so it
                                // stays aligned with the position in 20-31. Only nonzero addresses
                                // produce a value, and only for parameters without a parent. The
                                // value is read from DeviceParameterNumber + channel_index; for
                                // example, 101 on channel 3 reads parameter 104.
                                foreach (int a in addresses)
                                {
                                    if (a != 0 && pp.ParentParameterNumber == null)
                                        prms.Add(new ParameterValue()
                                        {
                                            Number = pp.DeviceParameterNumber,
                                            Address = a,
                                            ChannelIndex = channel_index,
                                            Value = result.Parameters.FirstOrDefault(b => b.Number == pp.DeviceParameterNumber + channel_index)?.ValueInt,
                                            ParameterType = result.Parameters.FirstOrDefault(b => b.Number == (pp.DeviceParameterNumber + channel_index))?.ParameterType ?? DeviceParameterType.IntValue
                                        });
                                    channel_index++;
                                }
                            }
                            else
                            {
                                // A parameter missing from the reply leaves Value null, so
                                // ApplyParameters treats it as invalid and removes the entry from
                                // list.
                                prms.Add(new ParameterValue()
                                {
                                    Number = pp.DeviceParameterNumber,
                                    Value = result.Parameters.FirstOrDefault(a => a.Number == pp.DeviceParameterNumber)?.ValueInt,
                                    ParameterType = result.Parameters.FirstOrDefault(a => a.Number == pp.DeviceParameterNumber)?.ParameterType ?? DeviceParameterType.IntValue
                                });
                            }
                        }
                        // extAcc keeps its default of true here, so the listed parameters are
                        // always scaled on this path.
                        ApplyParameters(list, prms);
                    }
                    return (true, null, 0);
                }
                else if (type == ControllerType.OLD_ECO)
                {
                    PumpService controller = new PumpService(port, baud);
                    // Parameter 0 is read first. Its value modulo 100 decides extAcc: for example,
                    // 1233 gives 33, so scaling is on; anything from 32 up turns it on.
                    GetParametersResult version = await controller.GetParameters(address, new int[] { 0 });
                    if (string.IsNullOrEmpty(version.Error))
                    {
                        bool extAcc = version.Params.FirstOrDefault().Value.Value % 100 >= 32;
                        // Reads addresses from parameters 20-31 (Range(20, 12)). Both 0 and 127
                        // mean an unused channel and are skipped. Each kept address is paired with
                        // its position in the reply, which serves as the channel index.
                        GetParametersResult addresses = await controller.GetParameters(address, Enumerable.Range(20, 12).ToArray(), processed);

                        List<(int, int)> adr = new List<(int, int)>();
                        foreach (ParameterValue a in addresses.Params)
                        {
                            if (a.Value != 0 && a.Value != 127)
                                adr.Add((a.Value.Value, addresses.Params.IndexOf(a)));
                        }

                        // Each request is a tuple of address, parameter number and channel. Plain
                        // parameters go to address with no channel. Each address parameter is
                        // requested once per live channel, at that channel's own address.
                        List<(int, int, int?)> prms = new List<(int, int, int?)>();
                        list.Where(a => !a.IsAddressParameter).ToList().ForEach(a => prms.Add((address, a.DeviceParameterNumber, null)));
                        list.Where(a => a.IsAddressParameter).ToList().ForEach(a => adr.ForEach(b => prms.Add((b.Item1, a.DeviceParameterNumber, b.Item2))));

                        GetParametersResult result = await controller.GetParameters(prms.ToArray(), processed);
                        if (string.IsNullOrEmpty(result.Error))
                        {
                            // If parameter 119 is in list but no valid value came back, it is read
                            // per channel through ReadTotal and added to the results. A channel
                            // whose ReadTotal fails gets no value, so no copy is created for it.
                            if (list.Any(a => a.DeviceParameterNumber == 119))
                            {
                                if (!result.Params.Any(a => (a.Number == 119) && a.Valid))
                                {
                                    prms.Clear();
                                    foreach (var a in adr)
                                    {
                                        var total = await controller.ReadTotal(a.Item1);
                                        if (total.Ok)
                                            result.Params.Add(new ParameterValue() { Address = a.Item1, ChannelIndex = a.Item2, Number = 119, ParameterType = DeviceParameterType.IntValue, Value = (int)total.Total });
                                    }
                                }
                            }
                            ApplyParameters(list, result.Params, extAcc);

                            (bool Ok, string Error, int Dose) = await controller.ReadDose(address);
                            return (true, null, Dose);
                        }
                        else
                            return (false, result.Error, 0);
                    }
                    else
                        return (false, version.Error, 0);
                }
                else
                    throw new Exception(UndefinedControllerMessage);
            }
            catch (Exception e)
            {
                return (false, e.Message, 0);
            }
        }

        /// <summary>
        /// Accepts exactly six characters that are all digits by char.IsDigit. For example,
        /// "123456" passes and "12345a" fails. It is used by WriteParameters, ApplyNewAdjustRatio,
        /// CorrectDateTime and ValidateConfigration.
        /// </summary>
        public bool CheckPassword(string password)
        {
            return password.Length == 6 && password.Length == password.Count(c => char.IsDigit(c));
        }

        /// <summary>
        /// Collects warning texts only for modified parameters. WarningPresent is called twice per
        /// entry: once to filter out nulls and once to take the text.
        /// </summary>
        public List<string> CheckForWarning(ObservableCollection<Parameter> list)
        {
            return list.Where(b => b.Value.IsModified && b.Value.WarningPresent() != null).Select(a => a.Value.WarningPresent()).ToList();
        }

        /// <summary>
        /// Writes list to the controller. only_modified limits the write to changed entries, and
        /// read-only entries are always left out. The newer type sends every entry in one
        /// SetParameters call and then restarts. The older type writes one parameter at a time and
        /// can read each one back.
        /// </summary>
        public async Task<(bool res, string answer)> WriteParameters(ObservableCollection<Parameter> list, string port, int baud, int address, string password, bool only_modified, bool skip_write_errors = false, Action<int, int> processed = null)
        {
            if (!CheckPassword(password))
                return (false, "Пароль должен состоять из 6 цифр");
            // The no-change check runs before the port check, so with nothing modified the port is
            // never looked at.
            if (!list.Any(b => b.Value.IsModified) && only_modified)
                return (false, "Нет измененных параметров!");
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);
                // When only_modified is false, every entry that is not read-only is taken, whether
                // modified or not.
                List<Parameter> plist = list.Where(b => ((b.Value.IsModified && only_modified) || !only_modified) && !b.IsReadOnly).ToList();
                ControllerType type = await GetControllerType(port, baud, address);
                if (type == ControllerType.ECO_NEW)
                {
                    List<ParameterInfo> to_write = new List<ParameterInfo>();
                    foreach (Parameter a in plist)
                    {
                        if (!only_modified) //ограничение запрета записи сетевого адреса при записи всех параметров
                            if (a.DeviceParameterNumber == 8 || a.DeviceParameterNumber == 18 || a.DeviceParameterNumber == 57)
                                continue;
                        // Each channel copy is addressed by number plus channel, so 101 on channel
                        // 3 is written as 104. This is the inverse of how ReadParameters read it.
                        to_write.Add(new ParameterInfo()
                        {
                            Number = a.DeviceParameterNumber + (a.ChannelIndex.HasValue ? a.ChannelIndex.Value : 0),
                            ValueInt = a.Value.Get(),
                            ParameterType = a.ParameterType
                        });
                    }
                    using (ConfigAsync controller = new ConfigAsync(port))
                    {
                        // The password is sent as its UTF-8 bytes. A single failure aborts the
                        // whole batch with the returned error.
                        var result = await controller.SetParameters(to_write, Encoding.UTF8.GetBytes(password));
                        if (!result.Ok)
                            return (false, "Ошибка установки параметра: " + result.Error);
                        foreach (var a in plist)
                            a.Value.Set(a.Value.Get());
                        // The controller is restarted only after a successful batch, and success
                        // is reported once the restart call returns.
                        await controller.RestartController();
                        return (true, null);
                    }
                }
                else if (type == ControllerType.OLD_ECO)
                {
                    PumpService controller = new PumpService(port, baud);
                    int readen = 0;
                    int total = plist.Count;
                    foreach (Parameter a in plist)
                    {
                        if (!only_modified) //ограничение запрета записи сетевого адреса при записи всех параметров
                            if (a.DeviceParameterNumber == 8 || a.DeviceParameterNumber == 18 || a.DeviceParameterNumber == 57)
                                continue;
                        // Address copies are written to their own channel address, as set by
                        // ApplyParameters; all other entries go to address.
                        if (await controller.WriteParameter(a.IsAddressParameter ? (a.Address.Value) : address, a.DeviceParameterNumber, a.Value.Get(), password))
                        {
                            if (only_modified)
                            {
                                // With only_modified, each value is read back right after it is
                                // written and stored in the matching list entry. A read error ends
                                // the whole operation with that error, even though earlier writes
                                // have already gone through.
                                GetParametersResult result = await controller.GetParameters(a.IsAddressParameter ? (a.Address.Value) : address, new int[] { a.DeviceParameterNumber });
                                if (string.IsNullOrEmpty(result.Error))
                                {
                                    Parameter p = list.FirstOrDefault(c => c.DeviceParameterNumber == result.Params.First().Number);
                                    if (p != null)
                                    {
                                        // Parameter 119 is left out of the read-back update.
                                        if (result.Params.First().Number != 119)
                                        {
                                            if (p.IsAddressParameter)
                                                list.FirstOrDefault(c => c.DeviceParameterNumber == result.Params.First().Number && c.Address == result.Params.First().Address)?.Value.Set(result.Params.First().Value.Value);
                                            else
                                                list.FirstOrDefault(c => c.DeviceParameterNumber == result.Params.First().Number)?.Value.Set(result.Params.First().Value.Value);
                                        }
                                    }
                                }
                                else
                                    return (false, result.Error);
                            }
                            // Progress is reported only after successful writes. Skipped numbers
                            // and failures do not advance it, so the final count can be below
                            // total.
                            processed?.Invoke(readen++, total);
                        }
                        else
                        {
                            // With skip_write_errors, a rejected write is passed over and the loop
                            // goes on. Otherwise the first rejection ends the call, and the
                            // message names the parameter and its value.
                            if (skip_write_errors)
                                continue;
                            return (false, string.Format("Ошибка установки параметра №{0} значением {1}, проверьте правильность ввода пароля", a.DeviceParameterNumber, a.Value.Get()));
                        }
                    }
                    // After the loop, writes 123456 to parameter 999, the same write Restart
                    // performs.
                    await controller.WriteParameter(address, 999, 123456, password);
                    return (true, null);
                }
                else
                    throw new Exception(UndefinedControllerMessage);
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }

        /// <summary>
        /// Computes a new adjust ratio from the last dose and writes it only if it falls within 0.9
        /// to 1.1. pipe_index picks the parameter set: null uses 101, 150 and 162; 0 uses 194, 196
        /// and 186; any other value uses 195, 197 and 187. Only the PumpService protocol is used,
        /// and the controller type is not probed.
        /// </summary>
        public async Task<(bool res, string answer)> ApplyNewAdjustRatio(string port, int baud, int address, string password, int volume, int? pipe_index)
        {
            if (!CheckPassword(password))
                return (false, "Пароль должен состоять из 6 цифр");
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);
                PumpService controller = new PumpService(port, baud);
                (bool Ok, string Error, int Dose) = await controller.ReadDose(address);
                GetParametersResult version = await controller.GetParameters(address, new int[] { 0 });
                // extAcc sets the divisor for the weight parameter: 1000 when the version modulo
                // 100 is 32 or more, otherwise 100.
                bool extAcc = false;
                if (version.Params.FirstOrDefault().Valid)
                    extAcc = version.Params.FirstOrDefault().Value.Value % 100 >= 32;

                if (Ok)
                {
                    int param_no = pipe_index == null ? 101 : pipe_index == 0 ? 194 : 195;
                    GetParametersResult weigth = await controller.GetParameters(address, new int[] { param_no });

                    param_no = pipe_index == null ? 150 : pipe_index == 0 ? 196 : 197;
                    GetParametersResult imp_for_litr = await controller.GetParameters(address, new int[] { param_no });

                    if (weigth.Params.FirstOrDefault().Valid && imp_for_litr.Params.FirstOrDefault().Valid)
                    {
                        // For example, a raw weight of 100 with extAcc false gives w = 1.0. Then
                        // volume 1000 with Dose 100 gives 1000 / 1000 * 1.0 = 1.0, imp 1000 gives
                        // 1000.0 / 1000 = 1.0, the ratio is 1.0, and 10000 is written. A Dose of 0
                        // gives an infinite or NaN ratio, which fails the range check.
                        float w = (float)weigth.Params.FirstOrDefault().Value / (extAcc ? 1000 : 100);
                        int imp = imp_for_litr.Params.FirstOrDefault().Value.Value;

                        double expected_weigth = (double)volume / (Dose * 10) * w;
                        double expected_ratio = expected_weigth / (1000.0 / imp);
                        if (expected_ratio >= 0.9 && expected_ratio <= 1.1)
                        {
                            param_no = pipe_index == null ? 162 : pipe_index == 0 ? 186 : 187;
                            // The ratio is stored as an integer scaled by 10000 and truncated; for
                            // example, 1.02345 becomes 10234.
                            if (await controller.WriteParameter(address, param_no, (int)(expected_ratio * 10000), password))
                            {
                                return (true, "Юстировочный коэффициент успешно изменен");
                            }
                            else
                            {
                                return (false, "Ошибка при изменении юстировочного коэффициента");
                            }
                        }
                        else
                        {
                            return (false, "Расчётный коэффициент не в границах допустимых значений (0.9<x<1.1)");
                        }
                    }
                    else
                        return (false, "Ошибка в определении текущего коэффициента и кол-ва импульсов на литр");
                }
                else
                    return (false, "Ошибка в определении последней отпущенной дозы");
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }

        /// <summary>
        /// Writes 123456 to parameter 999 at address. Returns null on success or the exception text
        /// on failure; the empty-port check throws to the caller because it sits outside the try.
        /// </summary>
        public async Task<string> Restart(string port, int baud, int address, string password)
        {
            if (string.IsNullOrEmpty(port))
                throw new Exception(ComPortNotSelected);
            PumpService controller = new PumpService(port, baud);
            try
            {
                await controller.WriteParameter(address, 999, 123456, password);
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Reads the controller clock. On any failure the returned time is DateTime.MinValue.
        /// </summary>
        public async Task<(bool result, string description, DateTime time)> GetDateTime(string port, int baud, int address)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);
                ControllerType type = await GetControllerType(port, baud, address);
                if (type == ControllerType.ECO_NEW)
                {
                    using (ConfigAsync controller = new ConfigAsync(port))
                    {
                        var dt = await controller.GetDateTime(1);
                        if (dt.Ok)
                            return (true, null, dt.Date);
                        else
                            return (false, dt.Error, DateTime.MinValue);
                    }
                }
                else if (type == ControllerType.OLD_ECO)
                {
                    // The older type keeps the date in parameter 98 and the time in parameter 99,
                    // and both are read in one request.
                    GetParametersResult currentTime = await new PumpService(port, baud).GetParameters(address, new int[] { 98, 99 });
                    if (currentTime.Error != null)
                        return (false, currentTime.Error, DateTime.MinValue);

                    if (!currentTime.Params[0].Valid || !currentTime.Params[1].Valid)
                        throw new Exception("Команда не поддерживается.");

                    int cdate = currentTime.Params[0].Value.Value;
                    int ctime = currentTime.Params[1].Value.Value;
                    // 98 is read as YYMMDD and 99 as HHMM: year is value / 10000 + 2000, month is
                    // (value / 100) % 100, day is value % 100, hour is time / 100 and minute is
                    // time % 100. Seconds are always 0. Fields out of range make the DateTime
                    // constructor throw, and that message is returned.
                    DateTime dt = new DateTime((cdate / 10000) + 2000, (cdate / 100) % 100, cdate % 100, ctime / 100, ctime % 100, 0);
                    return (true, null, dt);
                }
                else
                    throw new Exception(UndefinedControllerMessage);
            }
            catch (Exception e)
            {
                return (false, e.Message, DateTime.MinValue);
            }
        }

        /// <summary>
        /// Sets the controller clock to the local time of this machine, using the same two paths as
        /// GetDateTime.
        /// </summary>
        public async Task<(bool result, string description)> CorrectDateTime(string port, int baud, int address, string password)
        {
            if (!CheckPassword(password))
                return (false, "Пароль должен состоять из 6 цифр");
            try
            {
                ControllerType type = await GetControllerType(port, baud, address);
                if (type == ControllerType.ECO_NEW)
                {
                    using (ConfigAsync controller = new ConfigAsync(port))
                    {
                        var dt = await controller.SetDateTime(DateTime.Now, Encoding.UTF8.GetBytes(password));
                        if (dt.Ok)
                            return (true, null);
                        else
                            return (false, dt.Error);
                    }
                }
                else if (type == ControllerType.OLD_ECO)
                {
                    if (string.IsNullOrEmpty(port))
                        throw new Exception(ComPortNotSelected);
                    DateTime dt = DateTime.Now;

                    // Packs the time into the same YYMMDD and HHMM form that GetDateTime decodes;
                    // seconds are dropped.
                    int date = ((dt.Year - 2000) * 10000) + dt.Month * 100 + dt.Day;
                    int time = dt.Hour * 100 + dt.Minute;

                    PumpService controller = new PumpService(port, baud);
                    // The date is written before the time, and because of ||, the time write is
                    // skipped when the date write fails.
                    if (!await controller.WriteParameter(address, 98, date, password) || !await controller.WriteParameter(address, 99, time, password))
                        return (false, "Ошибка коррекции времени, проверьте правильность ввода пароля");
                    return (true, null);
                }
                else
                    throw new Exception(UndefinedControllerMessage);
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }

        /// <summary>
        /// Sends common parameter 49 with no device address: 49 when state is true and 48 when
        /// false. The four methods below follow the same pattern with parameters 50, 51, 48 and 54.
        /// </summary>
        public async Task<(bool res, string answer)> BroadcastShowID(string port, int baud, bool state)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);
                await new PumpService(port, baud).WriteCommonParameter(49, state ? 49 : 48);
                return (true, null);
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }

        /// <summary>
        /// Same pattern as BroadcastShowID, on common parameter 50.
        /// </summary>
        public async Task<(bool res, string answer)> BroadcastTestDisplay(string port, int baud, bool state)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);
                await new PumpService(port, baud).WriteCommonParameter(50, state ? 49 : 48);
                return (true, null);
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }

        /// <summary>
        /// Same pattern as BroadcastShowID, on common parameter 51.
        /// </summary>
        public async Task<(bool res, string answer)> BroadcastShowTotals(string port, int baud, bool state)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);
                await new PumpService(port, baud).WriteCommonParameter(51, state ? 49 : 48);
                return (true, null);
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }


        /// <summary>
        /// Same pattern as BroadcastShowID, on common parameter 48.
        /// </summary>
        public async Task<(bool res, string answer)> BroadcastBacklLight(string port, int baud, bool state)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);
                await new PumpService(port, baud).WriteCommonParameter(48, state ? 49 : 48);
                return (true, null);
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }

        /// <summary>
        /// Same pattern as BroadcastShowID, on common parameter 54.
        /// </summary>
        public async Task<(bool res, string answer)> BroadcastEnableBMU(string port, int baud, bool state)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);
                await new PumpService(port, baud).WriteCommonParameter(54, state ? 49 : 48);
                return (true, null);
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }

        /// <summary>
        /// Accepts either a comma or a dot as the decimal separator by changing commas to dots
        /// before parsing with the invariant culture. For example, " 12,3456 " becomes 12.3456,
        /// passes the range check of above 0 up to 999999.99, and is rounded to 12.35.
        /// </summary>
        public (bool res, string answer, decimal total) ValidateTotal(string newtotal)
        {
            if (string.IsNullOrEmpty(newtotal))
                return (false, "Новое значение счётчика не указано.", Decimal.Zero);
            if (!decimal.TryParse(newtotal.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal nt))
                return (false, "Значение \"" + newtotal + "\" не является числом.", Decimal.Zero);
            if (nt > 999999.99M || nt <= 0)
                return (false, "Значение \"" + newtotal + "\" должно быть в диапазоне от 0.01 до 999999.99", Decimal.Zero);
            nt = Math.Round(nt, 2);
            return (true, null, nt);
        }

        public async Task<(bool res, string answer)> WriteTotal(string port, int baud, int address, decimal total)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);
                // Sends the total in hundredths, so 12.35 becomes 1235; the cast truncates any
                // further digits.
                bool result = await new PumpService(port, baud).WriteTotal(address, (int)(total * 100));
                if (result)
                    return (true, null);
                return (false, "Ошибка записи суммарного счётчика");
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }

        /// <summary>
        /// The port check throws to the caller instead of returning a failed tuple, and exceptions
        /// from PumpService are not caught here.
        /// </summary>
        public async Task<(bool res, string answer, string id)> GetChipID(string port, int baud, int address)
        {
            if (string.IsNullOrEmpty(port))
                throw new Exception(ComPortNotSelected);
            PumpService controller = new PumpService(port, baud);
            return await controller.GetChipID(address);
        }

        /// <summary>
        /// Returns the chip ID together with a code. The code is obtained by writing 1 to parameter
        /// 275 with the fixed password 000000 and then reading 275 back. Exceptions from GetChipID
        /// reach the caller because there is no try here.
        /// </summary>
        public async Task<(bool res, string answer, string id, int code)> RequestOTP(string port, int baud, int address)
        {
            int pin_param_id = 275;

            var chipId = await GetChipID(port, baud, address);
            if (!chipId.res)
                return (false, chipId.answer, null, 0);

            PumpService controller = new PumpService(port, baud);
            bool write_result = await controller.WriteParameter(address, pin_param_id, 1, "000000");
            if (!write_result)
                return (false, "Ошибка получения пин-кода для восстановления пароля.", null, 0);

            GetParametersResult read_result = await controller.GetParameters(address, new int[] { pin_param_id });
            if (!string.IsNullOrEmpty(read_result.Error))
                return (false, "Ошибка получения пин-кода для восстановления пароля." + read_result.Error, null, 0);
            if (read_result.Params.FirstOrDefault() == null || !read_result.Params.First().Value.HasValue)
                return (false, "Ошибка получения пин-кода для восстановления пароля.Значение не получено", null, 0);

            return (true, null, chipId.id, read_result.Params.First().Value.Value);
        }

        /// <summary>
        /// A null ID from ReadID is reported as a failure with id 0.
        /// </summary>
        public async Task<(bool res, string answer, int id)> UnicastReadID(string port, int baud)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);
                int? res = await new PumpService(port, baud).ReadID();
                if(res != null)
                    return (true,null, (int)res);
                return (false, "ID номер не считан", 0);
            }
            catch (Exception e)
            {
                return (false, e.Message, 0);
            }
        }

        /// <summary>
        /// The mode returned by ReadAddressByID is dropped; only the address is reported.
        /// </summary>
        public async Task<(bool res, string answer, int addr)> UnicastReadAddressByID(string port, int baud, int device_id, int channel_idx)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);
                var (adr, mode) = await new PumpService(port, baud).ReadAddressByID(device_id, channel_idx);
                if (adr != null)
                    return (true, null, (int)adr);
                return (false, "Адрес канала не считан", 0);
            }
            catch (Exception e)
            {
                return (false, e.Message, 0);
            }
        }

        public async Task<(bool res, string answer)> UnicastWriteAddressByID(string port, int baud, int device_id, int channel_idx, int address, int mode)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);
                bool result = await new PumpService(port, baud).WriteAddressByID(device_id, channel_idx, address, mode);
                if (result)
                    return (true, null);
                return (false, "Ошибка установки адреса");
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }

        /// <summary>
        /// Checks a configuration before it is written: password format, unique nonzero addresses
        /// across both sides, the per-side channel limit, Off modules only at the end, and the
        /// first module switched on. For two-sided setups it also requires an address on each side
        /// that a module's mode uses.
        /// </summary>
        public (bool Status, string Error) ValidateConfigration(DeviceConfiguration configuration, string password)
        {
            if (!CheckPassword(password))
                return (false, "Пароль должен состоять из 6 цифр");
            // Zero means no address, so zeros are left out before the duplicate test. The same
            // address on side A and side B also counts as a duplicate.
            int[] adrs = configuration.AddressA.Where(a => a != 0).Concat(configuration.AddressB.Where(a => a != 0)).ToArray();
            if (adrs.Count() != adrs.Distinct().Count())
                return (false, "Адреса должны быть уникальными");

            // Separated modules count toward both sides, CombineB only toward side B, and CombineA
            // only toward side A.
            if (configuration.EuModes.Where(a => a == EuMode.CombineB || a == EuMode.Separated).Count() > DeviceConfiguration.MaxEUs)
                return (false, $"Кол-во активных каналов для стороны B не должно превышать {DeviceConfiguration.MaxEUs}");

            if (configuration.EuModes.Where(a => a == EuMode.CombineA || a == EuMode.Separated).Count() > DeviceConfiguration.MaxEUs)
                return (false, $"Кол-во активных каналов для стороны А не должно превышать {DeviceConfiguration.MaxEUs}");

            // Once an Off entry has been seen, any later active entry fails. For example,
            // Separated, CombineA, Off, Off passes, but Separated, Off, CombineA fails.
            bool isOff = false;
            for (int eu_idx = 0; eu_idx < configuration.EuModes.Length; eu_idx++)
            {
                if (configuration.EuModes[eu_idx] == EuMode.Off)
                    isOff = true;
                else
                {
                    if (isOff)
                        return (false, $"Неиспользуемые модули МР должны быть в конце");
                }
            }
            // This runs after the ordering test, so an array that is all Off passes that test and
            // fails here.
            if (configuration.EuModes[0] == EuMode.Off)
                return (false, $"МЦ должен быть включен в конфигурации ТРК");

            // Single-sided configurations skip the per-module address checks.
            if (configuration.SingleSide)
                return (true, null);

            // Only the first MaxEUs modules are checked; index 0 gets its own label in the
            // messages and the rest are named by number.
            for (int eu_idx = 0; eu_idx < DeviceConfiguration.MaxEUs; eu_idx++)
            {
                string cx = eu_idx == 0 ? "МЦ" : $"МР №{eu_idx}";

                switch (configuration.EuModes[eu_idx])
                {
                    // Separated needs an address on at least one side, CombineA needs one on side
                    // A, and CombineB needs one on side B.
                    case EuMode.Separated:
                        if (configuration.AddressA[eu_idx] == 0 && configuration.AddressB[eu_idx] == 0)
                            return (false, "Необходимо задать адрес стороны А или B для " + cx + ".");
                        break;
                    case EuMode.CombineA:
                        if (configuration.AddressA[eu_idx] == 0)
                            return (false, "Необходимо задать адрес стороны А для " + cx + ".");
                        break;
                    case EuMode.CombineB:
                        if (configuration.AddressB[eu_idx] == 0)
                            return (false, "Необходимо задать адрес стороны B для " + cx + ".");
                        break;
                    case EuMode.Off:
                        break;
                }
            }
            return (true, null);
        }

        /// <summary>
        /// Reads the configuration by device ID. Channels 0-5 give the side A addresses and the
        /// module modes, and channels 6-11 give the side B addresses. Along the way it checks the
        /// firmware version at the first usable address and reads parameter 113 for SingleSide.
        /// Progress counts 12 channel reads.
        /// </summary>
        public async Task<(bool Status, string Error, DeviceConfiguration Configuration)> ReadConfigration(string port, int baud, int default_address, Action<int,int> processed = null)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);
                PumpService controller = new PumpService(port, baud);
                // A null ID aborts the read with a message asking the user to check for an
                // unfinished operation.
                int? id = await controller.ReadID();
                if (id == null)
                    return (false, "ID номер не считан, проверьте отсутствие незавершенного налива", null);

                DeviceConfiguration dc = new DeviceConfiguration() { DeviceID = (int)id };

                (int? address, int? euMode) = await controller.ReadAddressByID((int)id, 0);
                if (address != null)
                    await controller.GetParameters((int)address, new int[] { 0 });

                int addressReadTotal = 0;
                bool singleSideRead = false;
                int bar = 0;
                int bar_total = 12;

                for (int eu_idx = 0; eu_idx < 6; eu_idx++)
                {
                    (int? address_a, int? work_mode) = await controller.ReadAddressByID((int)id, eu_idx);
                    if (address_a == null)
                        return (false, $"Ошибка считывания адреса для стороны А (канала {eu_idx})", null);
                    processed?.Invoke(bar++, bar_total);
                    // Only the first address between 1 and 126 is checked. A version modulo 100
                    // below 29 throws; for example, 1228 gives 28 and aborts.
                    if (addressReadTotal == 0 && address_a > 0 && address_a < 127)
                    {
                        //Read Common configuration data
                        GetParametersResult param = await controller.GetParameters((int)address_a, new int[] { 0 });
                        if (param.Params.First().Value.Value % 100 < 29)
                        {
                            throw new Exception(string.Format("Данный функция недоступна в текущей версией ПО контроллера ({0}). Обновите прошивку контроллера до версии не ниже 29.", param.Params.First().Value.Value % 100));
                        }
                        addressReadTotal = 1;
                    }
                    // Parameter 113 is tried at each address below 127 until one read succeeds,
                    // and a nonzero value means single-sided. If none succeeds, SingleSide keeps
                    // its default.
                    if (!singleSideRead && address_a < 127)
                    {
                        GetParametersResult param = await controller.GetParameters((int)address_a, new int[] { 113 });
                        if (param.Error == null)
                        {
                            dc.SingleSide = (param.Params.First().Value ?? 0) > 0;
                            singleSideRead = true;
                        }
                    }
                    if (work_mode == null)
                        return (false, $"Ошибка считывания режима работы для стороны А (канала {eu_idx})", null);

                    // 127 means unassigned and is stored as 0, the form that ValidateConfigration
                    // and WriteConfiguration expect.
                    dc.AddressA[eu_idx] = address_a.Value == 127 ? 0 : address_a.Value;
                    dc.EuModes[eu_idx] = (EuMode)work_mode.Value;
                }
                // Side B uses channel numbers 6-11. Its mode value is discarded because the modes
                // come from side A.
                for (int eu_idx = 0; eu_idx < 6; eu_idx++)
                {
                    (int? address_b, _) = await controller.ReadAddressByID((int)id, eu_idx + 6);
                    if (address_b == null)
                        return (false, $"Ошибка считывания адреса для стороны B (канала {eu_idx})", null);
                    processed?.Invoke(bar++, bar_total);
                    dc.AddressB[eu_idx] = address_b.Value == 127 ? 0 : address_b.Value;
                }
                return (true, null, dc);
            }
            catch (Exception e)
            {
                return (false, e.Message, null);
            }
        }

        /// <summary>
        /// Writes a configuration by device ID. It first finds a working address, then writes
        /// SingleSide to 113 and the module count minus one to 4. Next it either assigns addresses
        /// per channel by ID or writes them as parameters 20-31. It finishes with the same 999
        /// write that Restart uses.
        /// </summary>
        public async Task<(bool Status, string Error)> WriteConfiguration(string port, int baud, DeviceConfiguration configuration, string password, Action<int, int> processed = null)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);

                PumpService controller = new PumpService(port, baud);
                int? id = await controller.ReadID();
                if (id == null)
                    return (false, "ID номер не считан");

                int addressWritten = 0;
                // Scans channels 0-11 for the first address above 0; that address is used for
                // every parameter write that follows.
                for (int channel_idx = 0; channel_idx < 12; channel_idx++)
                {
                    (int? address, int? mode) = await controller.ReadAddressByID((int)id, channel_idx);
                    if (address.HasValue && address.Value > 0)
                    {
                        addressWritten = address.Value;
                        break;
                    }
                }
                // If no usable address is found, this throws, and the catch turns it into the
                // returned message.
                if (addressWritten <= 0)
                    throw new Exception("Address fail");

                await controller.GetParameters(addressWritten, new int[] { 0 });
                // SingleSide is written to parameter 113 as 1 or 0, the same parameter
                // ReadConfigration reads it from.
                await controller.WriteParameter(addressWritten, 113, configuration.SingleSide ? 1 : 0, password);

                if (!configuration.SingleSide)
                {
                    int bar = 0;
                    int bar_total = 12;
                    // Counts modes whose numeric value is above 0, and parameter 4 gets that count
                    // minus one; for example, three active modules write 2.
                    int live_eumodules_count = configuration.EuModes.Count(a => a > 0);

                    await controller.WriteParameter(addressWritten, 4, live_eumodules_count - 1, password);
                    for (int eu_idx = 0; eu_idx < 6; eu_idx++)
                    {
                        // An address of 0 is sent as 127, the inverse of ReadConfigration. Side A
                        // channel eu_idx carries its module's mode, and side B channel eu_idx + 6
                        // below is given the same mode.
                        int adr = configuration.AddressA[eu_idx] == 0 ? 127 : configuration.AddressA[eu_idx];
                        if (!await controller.WriteAddressByID((int)id, eu_idx, adr, (int)configuration.EuModes[eu_idx]))
                        {
                            return (false, string.Format("Ошибка установки адреса для стороны А (канала {0})", eu_idx));
                        }
                        processed?.Invoke(bar++, bar_total);
                    }
                    for (int eu_idx = 0; eu_idx < 6; eu_idx++)
                    {
                        int adr = configuration.AddressB[eu_idx] == 0 ? 127 : configuration.AddressB[eu_idx];
                        if (!await controller.WriteAddressByID((int)id, eu_idx + 6, adr, (int)configuration.EuModes[eu_idx]))
                        {
                            return (false, string.Format("Ошибка установки адреса для стороны B (канала {0})", eu_idx));
                        }
                        processed?.Invoke(bar++, bar_total);
                    }
                }
                else
                {
                    // Single-sided path: parameters 20-31 are all zeroed first, alternating
                    // between A and B for each module. Then 20-25 get the side A addresses, and
                    // side B stays at zero.
                    int bar = 0;
                    int bar_total = 12;
                    int live_eumodules_count = configuration.EuModes.Count(a => a > 0);

                    await controller.WriteParameter(addressWritten, 4, live_eumodules_count - 1, password);
                    for (int eu_idx = 0; eu_idx < 6; eu_idx++)
                    {
                        if (!await controller.WriteParameter(addressWritten, 20 + eu_idx, 0, password))
                        {
                            return (false, string.Format("Ошибка установки адреса для стороны A (канала {0})", eu_idx));
                        }
                        processed?.Invoke(bar++, bar_total);
                        if (!await controller.WriteParameter(addressWritten, 26 + eu_idx, 0, password))
                        {
                            return (false, string.Format("Ошибка установки адреса для стороны B (канала {0})", eu_idx));
                        }
                        processed?.Invoke(bar++, bar_total);
                    }
                    for (int eu_idx = 0; eu_idx < 6; eu_idx++)
                    {
                        if (!await controller.WriteParameter(addressWritten, 20 + eu_idx, configuration.AddressA[eu_idx], password))
                        {
                            return (false, string.Format("Ошибка установки адреса для стороны А (канала {0})", eu_idx));
                        }
                        processed?.Invoke(bar++, bar_total);
                    }
                }

                // Ends with the same 999 write that Restart uses.
                await controller.WriteParameter(addressWritten, 999, 123456, password);
                return (true, null);
            }
            catch(Exception e)
            {
                return (false, e.Message);
            }

        }

        /// <summary>
        /// Returns the raw value of parameter 0 at address; other methods use the last two digits
        /// of this value as the version.
        /// </summary>
        public async Task<(bool res, string answer, int? sw_ver)> GetDeviceVersion(string port, int baud, bool has_mirror, int address)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);

                PumpService controller = new PumpService(port, baud);
                GetParametersResult version = await controller.GetParameters(address, new int[] { 0 });
                if (string.IsNullOrEmpty(version.Error))
                    return (true, null, version.Params.FirstOrDefault().Value);
                else
                    return (false, version.Error, null);
            }
            catch (Exception e)
            {
                return (false, e.Message, null);
            }
        }

        /// <summary>
        /// Appends events to list without clearing it first. Zero events is reported as a failure
        /// on both paths.
        /// </summary>
        public async Task<(bool Result, string Description)> ReadAllEvents(string port, int baud, int address, ObservableCollection<EventBaseVM> list, Action<int> processed = null)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);
                ControllerType type = await GetControllerType(port, baud, address);
                if (type == ControllerType.ECO_NEW)
                {
                    using (ConfigAsync controller = new ConfigAsync(port))
                    {
                        var (Ok, Error, Quantity) = await controller.GetEventLogQuantity(1);
                        if (Ok)
                        {
                            if (Quantity > 0)
                            {
                                for (int i = 0; i < Quantity; i++)
                                {
                                    // Reads from index Quantity - 1 down to 0 and numbers the
                                    // events from 1, so the item at the highest index becomes
                                    // number 1. A failed item is skipped and leaves a gap in the
                                    // numbering.
                                    var ei = await controller.GetEventLogItem(Quantity - 1 - i, 1);
                                    if (ei.Ok)
                                    {
                                        ei.Item.Number = i + 1;
                                        list.Add(new EventEco5VM()
                                        {
                                            Event = ei.Item
                                        });
                                        // Progress is a percentage; for example, Quantity 4
                                        // reports 0, 25, 50 and 75, so 100 is never reported from
                                        // here.
                                        processed?.Invoke(i * 100 / Quantity);
                                    }
                                }
                                return (true, null);
                            }
                            else
                                return (false, "События отсутствуют");
                        }
                        else
                            throw new Exception(Error);
                    }
                }
                else if (type == ControllerType.OLD_ECO)
                {
                    // The older type reads every event in one GetEvents call, which is given
                    // processed directly.
                    PumpService controller = new PumpService(port, baud);
                    (bool Ok, string Error, List<LorrerenEvent> events_orig) result = await controller.GetEvents(address, processed);

                    if (result.Ok)
                    {
                        if (result.events_orig.Any())
                        {
                            result.events_orig.ForEach(a => list.Add(new EventVM()
                            {
                                Event = a
                            }));
                            return (true, null);
                        }
                        else
                            return (false, "События отсутствуют");
                    }
                    else
                        return (false, result.Error);
                }
                else
                    throw new Exception(UndefinedControllerMessage);
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }
    }
}
