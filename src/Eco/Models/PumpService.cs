/*
 * Gives one-shot access to devices on a serial port. Every public method opens its own
 * LorrerenAsync with the stored port and baud rate, runs the exchange on the thread pool, and
 * disposes the connection after the awaited work ends. No connection or size setting survives
 * between calls, so the value sizes set in ReadLastDose affect only that call's connection. The
 * GetParameters overloads and GetEvents report progress through optional callbacks. The parameter
 * readers stop at the first failed read and return what they have gathered so far together with
 * the error.
 */
using Eco.Models.Pump;
using EcoConfigurationModel;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Eco.Models
{
    /// <summary>
    /// One parameter read. Entries are added only for successful reads, so Valid being false means
    /// the read succeeded but carried no value. ChannelIndex is filled only by the tuple overload
    /// of GetParameters.
    /// </summary>
    public class ParameterValue
    {
        public int Address { get; set; }
        public int Number { get; set; }
        public int? Value { get; set; }

        public bool Valid => Value.HasValue;
        public int? ChannelIndex { get; set; }
        public DeviceParameterType ParameterType { get; set; }
    }

    /// <summary>
    /// Params holds reads in request order up to the first failure. Error stays null unless a read
    /// failed; in that case Params ends just before the failing number.
    /// </summary>
    public class GetParametersResult
    {
        public List<ParameterValue> Params { get; set; }
        public string Error { get; set; }
    }

    public class EventRecordBase
    {
        public int RecordCount { get; set; }
        public DateTime DateTime { get; set; }
        public EventType Type { get; set; }
        public int ParamNumber { get; set; }
        public int ParamPreviousValue { get; set; }
        public int ParamNewValue { get; set; }

        public enum EventType
        {
            ParameterModified = 0x30,
            AdjustmentRationModified = 0x31,
            DatetimeCorrection = 0x32,
            OccuredError = 0x33,
            OccuredFatalError = 0x34,
            ResettedError = 0x35,
            Overflow = 0x36,
            UnexpectedIssueStart = 0x37,
            UnexpectedIssueConfirm = 0x38,
        }
    }

    public class PumpService
    {
        private readonly string ComString;
        private readonly int Baud;
        /// <summary>
        /// Mirror mode is never enabled on the connections this service opens.
        /// </summary>
        private readonly bool HasMirror = false;

        public PumpService(string comPort, int baud)
        {
            ComString = comPort;
            Baud = baud;
        }

        public async Task<(bool Ok, string Error, int Dose)> ReadDose(int address)
        {
            using (LorrerenAsync lorreren = new LorrerenAsync(ComString, Baud, HasMirror, string.Empty))
            {
                return await Task.Run(() => lorreren.ReadDose(address));
            }
        }

        public async Task<(bool Ok, string Error, string ChipID)> GetChipID(int address)
        {
            using (LorrerenAsync lorreren = new LorrerenAsync(ComString, Baud, HasMirror, string.Empty))
            {
                return await Task.Run(() => lorreren.GetChipUID(address));
            }
        }

        /// <summary>
        /// The configuration travels as the raw bytes of parameter 904, read and written with the
        /// array-type requests.
        /// </summary>
        public async Task<(bool Ok, string Error, byte[] Config)> GetConfiguration(int address)
        {
            using (LorrerenAsync lorreren = new LorrerenAsync(ComString, Baud, HasMirror, string.Empty))
            {
                return await Task.Run(() => lorreren.ReadParamRequestArrType(address, 904));
            }
        }

        /// <summary>
        /// The password is encoded as UTF-8, as WriteParameter also does, while
        /// SwitchToConfigurationProtocol uses ASCII bytes.
        /// </summary>
        public async Task<(bool Ok, string Error)> WriteConfiguration(int address, byte[] config, string password)
        {
            using (LorrerenAsync lorreren = new LorrerenAsync(ComString, Baud, HasMirror, string.Empty))
            {
                return await Task.Run(() => lorreren.WriteParamRequestArrType(address, 904, config, System.Text.Encoding.UTF8.GetBytes(password)));
            }
        }

        /// <summary>
        /// Reads the numbers in order at one address. Processed gets a zero-based count of
        /// completed reads and the total; for three numbers the calls are (0, 3), (1, 3), (2, 3). A
        /// failed read stops the loop, sets Error and returns the partial list, and the failure
        /// itself makes no callback.
        /// </summary>
        public async Task<GetParametersResult> GetParameters(int address, int[] numbers, Action<int, int> Processed = null)
        {
            using (LorrerenAsync lorreren = new LorrerenAsync(ComString, Baud, HasMirror, string.Empty))
            {
                GetParametersResult result = new GetParametersResult()
                {
                    Params = new List<ParameterValue>()
                };

                return await Task.Run(() =>
                {
                    int rd = 0;
                    int total = numbers.Length;
                    foreach (var number in numbers)
                    {
                        var (ok, err, val) = lorreren.ReadParamRequest(address, number);
                        if (ok)
                        {
                            result.Params.Add(new ParameterValue()
                            {
                                Number = number,
                                Address = address,
                                Value = val
                            });

                            Processed?.Invoke(rd++, total);
                        }
                        else
                        {
                            result.Error = err;
                            return result;
                        }
                    }

                    return result;
                });
            }
        }

        /// <summary>
        /// Same flow as the overload above, but each item names its own address and an optional
        /// channel that is copied into ChannelIndex. One pass can therefore read across several
        /// addresses and still stop at the first failure.
        /// </summary>
        public async Task<GetParametersResult> GetParameters((int Address, int Number, int? Channel)[] numbers, Action<int, int> Processed = null)
        {
            using (LorrerenAsync lorreren = new LorrerenAsync(ComString, Baud, HasMirror, string.Empty))
            {
                GetParametersResult result = new GetParametersResult()
                {
                    Params = new List<ParameterValue>()
                };

                return await Task.Run(() =>
                {
                    int rd = 0;
                    int total = numbers.Length;
                    foreach (var (Address, Number, Channel) in numbers)
                    {
                        var (ok, err, val) = lorreren.ReadParamRequest(Address, Number);
                        if (ok)
                        {
                            result.Params.Add(new ParameterValue()
                            {
                                Number = Number,
                                Address = Address,
                                Value = val,
                                ChannelIndex = Channel
                            });

                            Processed?.Invoke(rd++, total);
                        }
                        else
                        {
                            result.Error = err;
                            return result;
                        }
                    }

                    return result;
                });
            }
        }

        /// <summary>
        /// Only acceptance is returned; the device's error text is dropped.
        /// </summary>
        public async Task<bool> WriteParameter(int address, int number, int value, string password)
        {
            var pwdBytes = System.Text.Encoding.UTF8.GetBytes(password);
            using (LorrerenAsync lorreren = new LorrerenAsync(ComString, Baud, HasMirror, string.Empty))
            {
                return await Task.Run(() =>
                {
                    var (Ok, Error) = lorreren.WriteParamRequest(address, number, value, pwdBytes);
                    if (Ok)
                        return true;
                    else
                        return false;
                });
            }
        }

        /// <summary>
        /// Total is whatever TotalRequest returned, with its error dropped, so callers must check
        /// Ok before using it.
        /// </summary>
        public async Task<(bool Ok, long Total)> ReadTotal(int address)
        {
            using (LorrerenAsync lorreren = new LorrerenAsync(ComString, Baud, HasMirror, string.Empty))
            {
                var (Ok, Error, Total) = await Task.Run(() => lorreren.TotalRequest(address));
                return (Ok, Total);
            }
        }

        /// <summary>
        /// Takes no device address, and the outcome of the write is not reported back. Completion
        /// of the task only means the exchange ran.
        /// </summary>
        public async Task WriteCommonParameter(int paramNumber, int paramValue)
        {
            using (LorrerenAsync lorreren = new LorrerenAsync(ComString, Baud, HasMirror, string.Empty))
            {
                await Task.Run(() => lorreren.WriteCommonParam(paramNumber, paramValue));
            }
        }

        /// <summary>
        /// Null when the read fails. Unlike the other reads, it takes no address.
        /// </summary>
        public async Task<int?> ReadID()
        {
            using (LorrerenAsync lorreren = new LorrerenAsync(ComString, Baud, HasMirror, string.Empty))
            {
                return await Task.Run(() =>
                {
                    var (Ok, Error, Val) = lorreren.ReadID();
                    if (Ok)
                        return Val;

                    return null;
                });
            }
        }

        /// <summary>
        /// adr and type are assigned inside the lambda only on success, so both stay null when the
        /// read fails. Awaiting the task makes sure any assignment has happened before the tuple is
        /// built.
        /// </summary>
        public async Task<(int? Address, int? Type)> ReadAddressByID(int id, int idx)
        {
            using (LorrerenAsync lorreren = new LorrerenAsync(ComString, Baud, HasMirror, string.Empty))
            {
                int? adr = null;
                int? type = null;
                await Task.Run(() =>
                {
                    var res = lorreren.ReadAddressByID(id, idx);
                    if (res.Ok)
                    {
                        adr = res.Adr;
                        type = res.Type;
                    }
                });

                return (adr, type);
            }
        }

        /// <summary>
        /// Returns only whether the device accepted the new address for the given id and idx.
        /// </summary>
        public async Task<bool> WriteAddressByID(int id, int idx, int address, int mode)
        {
            using (LorrerenAsync lorreren = new LorrerenAsync(ComString, Baud, HasMirror, string.Empty))
            {
                return await Task.Run(() =>
                {
                    var (Ok, Error) = lorreren.WriteAddressByID(id, idx, address, mode);
                    return Ok;
                });
            }
        }

        public async Task<bool> WriteTotal(int address, int total)
        {
            using (LorrerenAsync lorreren = new LorrerenAsync(ComString, Baud, HasMirror, string.Empty))
            {
                return await Task.Run(() =>
                {
                    var (Ok, Error) = lorreren.WriteTotal(address, total);
                    return Ok;
                });
            }
        }

        /// <summary>
        /// As in PumpIssueModel.Status, sizes come from parameters 35, 34 and 36. Here there is no
        /// fallback to a type table: if any read fails, this method sets no sizes. Returns null
        /// when the transaction request fails.
        /// </summary>
        public async Task<LorrerenAsync.LorrerenTransactionInfo> ReadLastDose(int address)
        {
            using (LorrerenAsync lorreren = new LorrerenAsync(ComString, Baud, HasMirror, string.Empty))
            {
                return await Task.Run(() =>
                {
                    var getDecimalTuple = lorreren.ReadParamRequest(address, 35);
                    var priceTuple = lorreren.ReadParamRequest(address, 34);
                    var getDoseTuple = lorreren.ReadParamRequest(address, 36);

                    if (getDecimalTuple.Ok && getDecimalTuple.Value.HasValue &&
                       priceTuple.Ok && priceTuple.Value.HasValue &&
                       getDoseTuple.Ok && getDoseTuple.Value.HasValue)
                    {
                        lorreren.SetValuesSize(getDecimalTuple.Value.Value, priceTuple.Value.Value, getDoseTuple.Value.Value);
                        // The one-second pause happens only after sizes were set, before the
                        // transaction is requested.
                        Thread.Sleep(1000);
                    }

                    var transTuple = lorreren.FullTransactionReq(address);
                    if (transTuple.Ok)
                        return transTuple.Transaction;

                    return null;
                });
            }
        }

        /// <summary>
        /// The count comes from the Quantity field of event 0, and is null if that request fails.
        /// </summary>
        public async Task<int?> GetEventsCount(int address)
        {
            using (LorrerenAsync lorreren = new LorrerenAsync(ComString, Baud, HasMirror, string.Empty))
            {
                return await Task.Run(() =>
                {
                    var eventTuple = lorreren.GetEvent(address, 0);
                    if (eventTuple.Ok)
                        return eventTuple.Event.Quantity;

                    return (int?)null;
                });
            }
        }

        /// <summary>
        /// Event 0 is read first to get the total, and the loop then requests indexes 0 through
        /// Quantity - 1, so event 0 is requested twice. Failed or null events are skipped without
        /// ending the loop, so the list can be shorter than Quantity while Ok stays true.
        /// </summary>
        public async Task<(bool Ok, string Error, List<LorrerenAsync.LorrerenEvent> Events)> GetEvents(int address, Action<int> processed = null)
        {
            using (LorrerenAsync lorreren = new LorrerenAsync(ComString, Baud, HasMirror, string.Empty))
            {
                return await Task.Run(() =>
                {
                    List<LorrerenAsync.LorrerenEvent> events = new List<LorrerenAsync.LorrerenEvent>();
                    var resultTuple = lorreren.GetEvent(address, 0);

                    if (resultTuple.Ok)
                    {
                        for (var ev = 0; ev < resultTuple.Event.Quantity; ev++)
                        {
                            var evResult = lorreren.GetEvent(address, ev);
                            if (evResult.Ok)
                            {
                                var evRecord = evResult.Event;
                                if (evRecord != null)
                                {
                                    events.Add(evRecord);
                                    // Progress is a percentage of the loop position: with Quantity
                                    // 4 the calls are 0, 25, 50 and 75, so 100 is never reported,
                                    // and failed indexes make no call. A Quantity of 0 skips the
                                    // loop, so the division never sees zero.
                                    processed?.Invoke(ev * 100 / resultTuple.Event.Quantity);
                                }
                            }
                        }

                        return (true, (string)null, events);
                    }
                    else
                       return (false, resultTuple.Error, null);
                });
            }
        }

        /// <summary>
        /// A value of 1000 or more in parameter 997 counts as Eco5. A successful read with no value
        /// gives Ok true and IsEco5 false.
        /// </summary>
        public async Task<(bool Ok, string Error, bool IsEco5)> IsEco5Controller(int address)
        {
            using (LorrerenAsync lorreren = new LorrerenAsync(ComString, Baud, HasMirror, string.Empty))
            {
                return await Task.Run(() =>
                {
                    var (Ok, Error, Val) = lorreren.ReadParamRequest(address, 997);
                    if (Ok)
                        return (true, null, Val.HasValue && Val.Value >= 1000);
                    else
                        return (false, Error, false);
                });
            }
        }

        /// <summary>
        /// Writes 1 to parameter 997, the same parameter IsEco5Controller reads, using a fixed
        /// ASCII password. Only acceptance is returned.
        /// </summary>
        public async Task<bool> SwitchToConfigurationProtocol(int address)
        {
            using (LorrerenAsync lorreren = new LorrerenAsync(ComString, Baud, HasMirror, string.Empty))
            {
                return await Task.Run(() =>
                {
                    var pass = System.Text.Encoding.ASCII.GetBytes("DEVICE_PASSWORD");
                    var (Ok, Error) = lorreren.WriteParamRequest(address, 997, 1, pass);
                    return Ok;
                });
            }
        }
    }
}
