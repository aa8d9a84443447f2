/*
 * Holds one LorrerenAsync connection for the lifetime of the object and runs device exchanges on
 * the thread pool. Most of them are wrapped in lock(_locker), so calls from different tasks go out
 * one at a time. Status keeps the only state shared across calls, isConfigured: the first
 * successful pass sets the connection's value sizes, either from device parameters or from a table
 * keyed by pump type, and later calls skip that step. Start, Stop and Reset go through ProcessCmd,
 * which turns a refusal into a fixed message. Setup, Sanction and Continue chain several commands
 * and stop at the first refusal.
 */
using Eco.Models.Pump;
using System;
using System.Threading.Tasks;

namespace Eco.Models
{
    /// <summary>
    /// Result of Status. When Ok is false only Error is filled, and Volume, Amount, Price and
    /// Status keep their defaults.
    /// </summary>
    public class PumpState
    {
        public bool Ok;
        public string Error { get; set; }
        public int Volume { get; set; }
        public int Amount { get; set; }
        public int Price { get; set; }
        public LorrerenStatus Status { get; set; }
    }

    public class PumpIssueModel : IDisposable
    {
        readonly LorrerenAsync lorreren = null;
        private readonly string ComString;
        private readonly bool hasMirror;
        private readonly object _locker;
        /// <summary>
        /// Set by Status once value sizes have been sent to the connection. It is never cleared, so
        /// the sizes chosen on the first successful pass are kept for every later call on this
        /// object, whatever address is passed.
        /// </summary>
        private bool isConfigured;

        public PumpIssueModel(string comPort, int baud)
        {
            // Mirror mode is fixed off for this connection.
            this.hasMirror = false;
            ComString = comPort;
            lorreren = new LorrerenAsync(ComString, baud, hasMirror, string.Empty);
            _locker = new object();
        }

        /// <summary>
        /// The device's error text is dropped, so the caller only learns whether the write was
        /// accepted.
        /// </summary>
        public async Task<bool> WriteParamRequest(int adr, int param, int value, byte[] pass)
        {
            return await Task.Run(() =>
            {
                lock (_locker)
                {
                    var (ok, err) = lorreren.WriteParamRequest(adr, param, value, pass);
                    return ok;
                }
            });
        }

        /// <summary>
        /// Null means either that the read failed or that the device returned no value. Status
        /// shows that the read result's value is nullable even on success.
        /// </summary>
        public async Task<int?> ReadParamRequest(int adr, int param)
        {
            return await Task.Run<int?>(() =>
            {
                lock (_locker)
                {
                    var (ok, err, val) = lorreren.ReadParamRequest(adr, param);
                    if (ok)
                        return val;
                    else
                        return null;
                }
            });
        }

        public async Task<int?> ReadDose(int adr)
        {
            return await Task.Run<int?>(() =>
            {
                lock (_locker)
                {
                    var (ok, err, val) = lorreren.ReadDose(adr);
                    if (ok)
                        return val;
                    else
                        return null;
                }
            });
        }

        public string GetOperationLog() => lorreren?.GetOperationLog();

        /// <summary>
        /// Runs one device command under the lock and replaces the device's own error with onfail,
        /// so callers see a fixed message for each command. actions receives adr unchanged.
        /// </summary>
        private async Task<(bool Ok, string Error)> ProcessCmd(Func<int, (bool Ok, string Error)> actions, int adr, string onfail)
        {
            return await Task.Run(() =>
            {
                lock (_locker)
                {
                    var (ok, err) = actions(adr);
                    if (!ok)
                        return (false, onfail);

                    return (true, null);
                }
            });
        }

        /// <summary>
        /// Sends the price, then either an amount (isMoney) or a volume, then Sanction, all under
        /// one lock so no other locked call on this object can come between them. A refusal at any
        /// step returns that step's message and skips the rest. Commands already accepted are not
        /// undone.
        /// </summary>
        public async Task<(bool Ok, string Error)> Setup(int adr, int price, int value, bool isMoney)
        {
            return await Task.Run(() =>
            {
                lock (_locker)
                {
                    var set_price = lorreren.SetPrice(adr, price);
                    if (!set_price.Ok)
                        return (false, "Ошибка установки цены. Команда не принята контроллером");

                    if (isMoney)
                    {
                        var set_money = lorreren.SetMoney(adr, value);
                        if (!set_money.Ok)
                            return (false, "Ошибка установки стоимости. Команда не принята контроллером");
                    }
                    else
                    {
                        var set_volume = lorreren.SetVolume(adr, value);
                        if (!set_volume.Ok)
                            return (false, "Ошибка установки стоимости. Команда не принята контроллером");
                    }

                    var sanct = lorreren.Sanction(adr);
                    if (!sanct.Ok)
                        return (false, "Ошибка санкционирования налива. Команда не принята контроллером");

                    return (true, null);
                }
            });
        }

        /// <summary>
        /// Reads the dose first and sanctions only after that, so a failed read sends no sanction.
        /// On success the dose read before sanctioning is returned.
        /// </summary>
        public async Task<(bool success, int dose, string Error)> Sanction(int adr)
        {
            return await Task.Run(() =>
            {
                lock (_locker)
                {
                    var get_dose = lorreren.ReadDose(adr);
                    if (!get_dose.Ok)
                        return (false, 0, "Ошибка санкционирования налива. Не удалось прочитать дозу с БМУ");

                    var sanct = lorreren.Sanction(adr);
                    if (!sanct.Ok)
                        return (false, 0, "Ошибка санкционирования налива. Команда не принята контроллером");

                    return (true, get_dose.Dose, null);
                }
            });
        }

        public async Task<PumpState> Status(int adr)
        {
            return await Task.Run(() =>
            {
                lock (_locker)
                {
                    // Sizes are read from parameters 35, 34 and 36 and passed to SetValuesSize in
                    // that order. All three reads must succeed and carry values; otherwise the
                    // pump type decides the sizes.
                    if (!isConfigured)
                    {
                        var decimal_count = lorreren.ReadParamRequest(adr, 35);
                        var price_size = lorreren.ReadParamRequest(adr, 34);
                        var dose_size = lorreren.ReadParamRequest(adr, 36);
                        if (decimal_count.Ok && decimal_count.Value.HasValue &&
                            price_size.Ok && price_size.Value.HasValue &&
                            dose_size.Ok && dose_size.Value.HasValue)
                        {
                            lorreren.SetValuesSize(decimal_count.Value.Value, price_size.Value.Value, dose_size.Value.Value);
                            isConfigured = true;
                        }
                        else
                        {
                            // Fallback table keyed by the upper-cased type. B, F and G get (6, 8,
                            // 6), H gets (5, 7, 4), and A, C, D, E and any other type get (6, 6,
                            // 4). If GetPumpType itself fails, isConfigured stays false and the
                            // whole step is tried again on the next Status call.
                            var get_type = lorreren.GetPumpType(adr);
                            if (get_type.Ok)
                            {
                                switch (get_type.pumpType.ToUpper())
                                {
                                    case "A":
                                        lorreren.SetValuesSize(6, 6, 4);
                                        break;
                                    case "B":
                                        lorreren.SetValuesSize(6, 8, 6);
                                        break;
                                    case "C":
                                        lorreren.SetValuesSize(6, 6, 4);
                                        break;
                                    case "D":
                                        lorreren.SetValuesSize(6, 6, 4);
                                        break;
                                    case "E":
                                        lorreren.SetValuesSize(6, 6, 4);
                                        break;
                                    case "F":
                                        lorreren.SetValuesSize(6, 8, 6);
                                        break;
                                    case "G":
                                        lorreren.SetValuesSize(6, 8, 6);
                                        break;
                                    case "H":
                                        lorreren.SetValuesSize(5, 7, 4);
                                        break;
                                    default:
                                        lorreren.SetValuesSize(6, 6, 4);
                                        break;
                                }

                                isConfigured = true;
                            }
                        }
                    }

                    // Both requests are sent even when the status request fails.
                    var status = lorreren.GetStatus(adr);
                    var trans = lorreren.FullTransactionReq(adr);

                    if (status.Ok && trans.Ok)
                    {
                        return new PumpState()
                        {
                            Status = status.Status,
                            Amount = trans.Transaction.Amount,
                            Price = trans.Transaction.Price,
                            Volume = trans.Transaction.Volume,
                            Ok = true
                        };
                    }

                    // The status error takes precedence when both requests fail. The transaction
                    // error is returned only when the status request succeeded.
                    return new PumpState()
                    {
                        Error = status.Ok ? trans.Error : status.Error
                    };
                }
            });
        }

        /// <summary>
        /// Returns only whether the status request succeeded; the status itself is dropped.
        /// </summary>
        public async Task<bool> Poll(int adr)
        {
            return await Task.Run(() =>
            {
                var status = lorreren.GetStatus(adr);
                return status.Ok;
            });
        }

        public async Task<(bool Ok, string Error)> Start(int adr)
        {
            return await ProcessCmd(lorreren.Start, adr, "Ошибка пуска насоса.Команда не принята контроллером");
        }

        /// <summary>
        /// Stopping is done by sending the Reset command.
        /// </summary>
        public async Task<(bool Ok, string Error)> Stop(int adr)
        {
            return await ProcessCmd(lorreren.Reset, adr, "Ошибка остановки насоса. Команда не принята контроллером");
        }

        /// <summary>
        /// Sends Confirm, Leaving and Sanction in that order and stops at the first refusal. Each
        /// step goes through ProcessCmd and takes the lock on its own, so the three are not held
        /// under one lock the way Setup's steps are.
        /// </summary>
        public async Task<(bool Ok, string Error)> Continue(int adr)
        {
            var (Ok, Error) = await ProcessCmd(lorreren.Confirm, adr, "Ошибка продолжения налива. Команда не принята контроллером");
            if (!Ok)
                return (Ok, Error);

            (Ok, Error) = await ProcessCmd(lorreren.Leaving, adr, "Ошибка продолжения налива. Команда не принята контроллером");
            if (!Ok)
                return (Ok, Error);

            (Ok, Error) = await ProcessCmd(lorreren.Sanction, adr, "Ошибка продолжения налива. Команда не принята контроллером");
            return (Ok, Error);
        }

        /// <summary>
        /// Resetting the transaction sends Confirm, the same first command that Continue uses.
        /// </summary>
        public async Task<(bool Ok, string Error)> Reset(int adr)
        {
            return await ProcessCmd(lorreren.Confirm, adr, "Ошибка сброса транзакции. Команда не принята контроллером");
        }

        /// <summary>
        /// Total is 0 when the request fails. The device's error is passed through unchanged,
        /// unlike the fixed messages of the command methods.
        /// </summary>
        public async Task<(bool Ok, string Error, long Total)> Total(int adr)
        {
            return await Task.Run(() =>
            {
                lock (_locker)
                {
                    long result = 0;
                    var total = lorreren.TotalRequest(adr);
                    if (total.Ok)
                    {
                        result = total.Total;
                        return (true, null, result);
                    }

                    return (false, total.Error, result);
                }
            });
        }

        /// <summary>
        /// Takes the lock, so disposal waits for a locked exchange already running on another
        /// thread to finish.
        /// </summary>
        public void Dispose()
        {
            lock (_locker)
            {
                lorreren?.Dispose();
            }
        }
    }
}
