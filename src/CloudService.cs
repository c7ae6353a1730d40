/*
 * Keeps per-order loyalty state for the POS plugin and exchanges requests with a remote service
 * through CloudRequester. When a QR code is scanned for an order, it is sent out, and an accepted
 * response adds gift items and a pay-with-points payment to the order in one edit session. Run
 * must be called first: it loads the persisted tracking, gift-discount, transaction and split
 * collections and subscribes to order notifications. SendOrderClose and SendRevert report how the
 * order ended and clear its entries, and Dispose writes the collections back through
 * Utils.SaveOrdersFlowData. Every public method except Run and Dispose locks on the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.SyveTor.Data;
using Resto.Front.Api.SyveTor.Properties;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.SyveTor
{
    /// <summary>
    /// All four collections are keyed by order id and are null until Run assigns them, so any other
    /// member called before Run fails on a null collection.
    /// </summary>
    public class CloudService : IDisposable
    {
        /// <summary>
        /// Passed to AuthenticateByPin before each SubmitChanges call in this class, including the
        /// retry path.
        /// </summary>
        private static readonly string PIN = "<PIN>";

        /// <summary>
        /// One requester instance is shared by the QR, order-close and revert calls.
        /// </summary>
        private readonly CloudRequester _requester = new CloudRequester();

        /// <summary>
        /// Holds orders whose QR code was accepted. Entries leave only through CleanUpOrderData or
        /// RemoveFromTracking.
        /// </summary>
        private HashSet<Guid> _trackingOrders { get; set; }
        /// <summary>
        /// Maps an order to the transaction id from a pay-with-points response. Whether an order
        /// has an entry here decides if the plugin payment item is kept or deleted, and
        /// SendOrderClose reports the stored id.
        /// </summary>
        private Dictionary<Guid, string> _paymentOrdersTransactionIds { get; set; }
        /// <summary>
        /// Maps an order to item id and then to discount. The map is handed to
        /// DataConverter.ConvertItemsFromOrder so request items carry the discounts recorded when
        /// the gifts were added.
        /// </summary>
        private Dictionary<Guid, Dictionary<string, Discount>> _giftInOrders { get; set; }
        /// <summary>
        /// Split records are never removed by CleanUpOrderData, so they are saved again on every
        /// Dispose.
        /// </summary>
        private HashSet<Utils.SplittedOrdersData.Info> _splittedOrders { get; set; }

        internal void Run()
        {
            PluginContext.Log.Info("Loading flow data");
            var data = Utils.LoadOrdersFlowData();

            PluginContext.Log.Info($"Loading done: flow loaded - {data != null}, splitted loaded - {data.SplittedOrdersData.SplittedOrders != null}");

            // The ?? fallbacks give every later method a non-null collection even when nothing was
            // persisted.
            _trackingOrders = data.TrackingOrders ?? new HashSet<Guid>();
            _paymentOrdersTransactionIds = data.PaymentOrdersTransactionIds ?? new Dictionary<Guid, string>();
            _giftInOrders = data.GiftWithDiscountInOrders ?? new Dictionary<Guid, Dictionary<string, Discount>>();
            _splittedOrders = data.SplittedOrdersData.SplittedOrders ?? new HashSet<Utils.SplittedOrdersData.Info>();

            PluginContext.Log.Info("Initializing flow data done");
            // The observer instance is not stored, so this class keeps no handle to it.
            PluginContext.Notifications.OrderChanged.Subscribe(new OrderChangeObserver());

            PluginContext.Notifications.OrderSplittedByCashRegisters.Subscribe(action =>
            {
                lock (this)
                {
                    // The records are keyed by original order id. A repeated notification for the
                    // same original order is ignored, so the first set of split ids wins.
                    if (_splittedOrders.Where(i => i.OriginalOrderId.Equals(action.Item1.Id)).Any()) //Already processed
                        return;

                    PluginContext.Log.Info($"Order #{action.Item1.Id} has been splitted to new orders");
                    _splittedOrders.Add(new Utils.SplittedOrdersData.Info()
                    {
                        Added = DateTime.Now,
                        OriginalOrderId = action.Item1.Id,
                        SplittedOrderIds = action.Item2
                    });
                }
            });

            PluginContext.Log.Info("Observers subscribed");
        }

        public bool IsTracking(Guid id)
        {
            lock (this)
            {
                return _trackingOrders.Contains(id);
            }
        }

        /// <summary>
        /// Returns the first record listing id among its split ids, or null. An original order's
        /// own id returns null unless it also appears in some record's split list.
        /// </summary>
        public Utils.SplittedOrdersData.Info CheckSplitted(Guid id)
        {
            lock (this)
            {
                return _splittedOrders.FirstOrDefault(i => i.SplittedOrderIds.Contains(id));
            }
        }

        public QrCodeStatus SendQrCode(IOrder order, IOrderGuestItem guest, IOperationService operationService, string qrcode)
        {
            QrCodeStatus result;

            lock (this)
            {
                // orderId is only the key for state and requests; the order object itself still
                // supplies the items and ResultSum.
                var orderId = order.Id;

                // Check if the order splitted (this order is one of the splitted order)
                var splittedOrder = CheckSplitted(orderId);
                // CheckSplitted takes the same lock again. Monitor locks are re-entrant for the
                // owning thread, so this does not block.
                if (splittedOrder != null)
                {
                    PluginContext.Log.Info($"Order #{order.Id} was created from splitted order #{splittedOrder.OriginalOrderId}. Will be processed as the original order.");
                    orderId = splittedOrder.OriginalOrderId;
                }

                // Removes the fixed prefix only when the code starts with it. Any other code is
                // passed through unchanged.
                qrcode = Regex.Replace(qrcode, "^756123", "");

                var timezoneDate = DateTime.UtcNow;
                // The timestamp is UTC milliseconds since the Unix epoch, while the zone
                // abbreviation comes from the machine's local time zone.
                var timestamp = new DateTimeOffset(timezoneDate).ToUnixTimeMilliseconds();
                var tzTimeAbr = TimeZone.CurrentTimeZone.ToAbbreviation();

                // Gift additions, payment changes and payment deletions are all queued in this one
                // session. None of them reach the order until SubmitChanges.
                var editSession = operationService.CreateEditSession();
                // Discounts are looked up under the mapped id, so a split child reuses gifts
                // recorded for its original order. When none are recorded, an empty map is used.
                var menuItems = DataConverter.ConvertItemsFromOrder(order, _giftInOrders.ContainsKey(orderId) ? _giftInOrders[orderId] : new Dictionary<string, Discount>());

                var transport = new QrCodeRequest
                {
                    QrCode = qrcode,
                    Total = order.ResultSum,
                    OrderId = orderId.ToString(),
                    PosInfoData = new PosInfo()
                    {
                        EstablishmentId = Settings.Default.EstablismentId,
                        TerminalId = Settings.Default.TerminalNumber,
                        TerminalCurrentTimestamp = timestamp,
                        TerminalTimeZone = tzTimeAbr
                    },
                    OrderData = new Order()
                    {
                        MenuItems = menuItems,
                        Discounts = new List<Discount>()
                    }
                };

                var response = _requester.SendQrCode(transport);
                // A null response and a response with a null Accepted are both treated as a
                // rejection.
                if (!(response?.Accepted).GetValueOrDefault())
                {
                    var errorCancel = false;
                    string errorMessage = default;

                    // errorCancel is set only when nothing usable came back. If the service sent
                    // messages, their text becomes the error and the flag stays false.
                    if (response == null || response.Messages == null || response.Messages.Count == 0)
                    {
                        errorMessage = StringsI18N.NoAnswerFromLP;
                        errorCancel = true;
                    }
                    else
                    {
                        // Aggregate would throw on an empty sequence; the Count check above
                        // guarantees at least one message here.
                        errorMessage = response.Messages
                       .Select(m => m.Text)
                       .Aggregate((x, y) => x + "\n" + y);
                    }

                    if (errorMessage != null)
                        PluginContext.Operations.AddErrorMessage(errorMessage, "SyveTor", null);

                    // The default KeyValuePair has Key Guid.Empty. This comparison is therefore
                    // true exactly when no transaction id is stored for orderId.
                    var transactionIdFromOrder = _paymentOrdersTransactionIds.FirstOrDefault(p => p.Key.Equals(orderId)).Key;
                    if (transactionIdFromOrder.Equals(Guid.Empty)) //there's no PWP in the Order
                    {
                        try
                        {
                            // On rejection, a plugin payment left over from an earlier scan is
                            // removed, but only when no transaction backs it.
                            DeletePaymentFromOrder(operationService, editSession, order);
                            operationService.SubmitChanges(operationService.AuthenticateByPin(PIN), editSession);
                        }
                        catch (InvalidOperationException) { }
                        catch (EntityModifiedException)
                        {
                            // The retry happens once: wait one second, reload the order by its own
                            // id, then rebuild the session. A second failure is only logged. An
                            // InvalidOperationException on the first attempt is ignored without
                            // logging.
                            try
                            {
                                PluginContext.Log.Error("Found a new version of the order, sleep a while and retry to submit");
                                System.Threading.Thread.Sleep(1000);
                                order = PluginContext.Operations.GetOrderById(order.Id);
                                editSession = operationService.CreateEditSession();
                                DeletePaymentFromOrder(operationService, editSession, order);
                                operationService.SubmitChanges(operationService.AuthenticateByPin(PIN), editSession);
                            }
                            catch (Exception e)
                            {
                                PluginContext.Log.Error($"Submit changes error (after reload order): {e}");
                            }
                        }
                        catch (Exception e)
                        {
                            PluginContext.Log.Error($"Submit changes error: {e}");
                        }
                    }
                    else
                    {
                        PluginContext.Log.Info($"Found payment, can't remove payment from order: {_paymentOrdersTransactionIds.FirstOrDefault(p => p.Key.Equals(orderId)).Key}");
                    }

                    PluginContext.Log.Error($"Order #{orderId}: QrCode NOT accepted.");
                    // The QR code is not added to tracking on this path, so a rejected code leaves
                    // no new state beyond the possible payment removal.
                    return new QrCodeStatus(false, errorCancel, errorMessage);
                }
                else
                {
                    PluginContext.Log.Info($"Order #{orderId}: QrCode accepted.");
                    // The order is tracked before the gifts are applied. If a gift throws below,
                    // it stays tracked even though the session is never submitted.
                    _trackingOrders.Add(orderId);

                    if (response.MenuItems != null && response.MenuItems.Count > 0)
                    {
                        // Gifts are applied in response order. The first exception ends the loop
                        // and returns failure, discarding gifts already queued in the session.
                        foreach (var gift in response.MenuItems)
                        {
                            var itemAdded = false;
                            try
                            {
                                itemAdded = AddGiftToOrder(operationService, editSession, order, guest, gift);
                            }
                            catch (Exception e)
                            {
                                PluginContext.Operations.AddErrorMessage(e.Message, "SyveTor", null);
                                PluginContext.Log.Error($"Adding gift exception: {e}");
                                return new QrCodeStatus(false, false, e.Message);
                            }

                            // itemAdded is false when no flow processor matches. In that case no
                            // discount is recorded for the gift.
                            if (itemAdded && gift.Discounts?.Count > 0)
                            {
                                // Only the first discount of each gift is kept, and only the first
                                // time that item id appears for the order; later duplicates keep
                                // the earlier discount. A gift with no discounts is not kept.
                                if (!_giftInOrders.TryGetValue(orderId, out var value))
                                {
                                    _giftInOrders.Add(orderId, new Dictionary<string, Discount> { { gift.ItemId, gift.Discounts.ElementAt(0) } });
                                }
                                else if (!value.ContainsKey(gift.ItemId))
                                {
                                    value.Add(gift.ItemId, gift.Discounts.ElementAt(0));
                                }
                            }
                        }
                    }

                    if (response.payment != null)
                    {
                        var amount = response.payment.Amount;
                        // The server amount is first limited to ResultSum multiplied by
                        // MaxPWPPercent / 100.
                        var amountByMaxPercent = order.ResultSum * (Settings.Default.MaxPWPPercent / 100);
                        if (amountByMaxPercent < amount)
                        {
                            amount = amountByMaxPercent;
                        }
                        // After the percent cap, at least MinCashPayment must remain unpaid by
                        // points; if ResultSum is below MinCashPayment the amount is zero.
                        if (order.ResultSum < amount + Settings.Default.MinCashPayment)
                        {
                            // For example, with ResultSum 100, amount 95 and MinCashPayment 10,
                            // the check 100 < 105 holds and the amount becomes 90.
                            amount = Math.Max(0, order.ResultSum - Settings.Default.MinCashPayment);
                        }
                        AddPaymentToOrder(operationService, editSession, order, amount);
                        // The transaction id is stored even when the amount was reduced to zero,
                        // so the check below keeps the payment item rather than deleting it.
                        _paymentOrdersTransactionIds[orderId] = response.payment.TransactionId;
                    }

                    var transactionIdFromOrder = _paymentOrdersTransactionIds.FirstOrDefault(p => p.Key.Equals(orderId)).Key;
                    // The deletion goes into the same session, so it is applied together with the
                    // gifts in the single submit below.
                    if (transactionIdFromOrder.Equals(Guid.Empty)) //there's no PWP in the Order
                    {
                        DeletePaymentFromOrder(operationService, editSession, order);
                    }
                    else
                    {
                        PluginContext.Log.Info($"Found payment, can't remove payment from order: {_paymentOrdersTransactionIds.FirstOrDefault(p => p.Key.Equals(orderId)).Key}");
                    }

                    try
                    {
                        // A single submit applies everything queued above. An
                        // InvalidOperationException is swallowed and execution falls through to
                        // the success status.
                        operationService.SubmitChanges(operationService.AuthenticateByPin(PIN), editSession);
                    }
                    catch (InvalidOperationException) { }
                    catch (Exception e)
                    {
                        PluginContext.Operations.AddErrorMessage(e.Message, "SyveTor", null);
                        PluginContext.Log.Error($"Submit changes error: {e}");
                        // Unlike the gift failure path, a submit failure sets the second flag to
                        // true.
                        return new QrCodeStatus(false, true, e.Message);
                    }

                    var res = "";
                    // Service messages are joined with newlines and shown as a notification. The
                    // default text below is used only when nothing was joined.
                    if (response.Messages?.Count > 0)
                    {
                        res = response.Messages.Select(m => m.Text).Aggregate((x, y) => x + "\n" + y);

                        if (res != null)
                            PluginContext.Operations.AddNotificationMessage(res, "SyveTor", null);
                    }

                    if (string.IsNullOrEmpty(res))
                        res = StringsI18N.GiftWasAdded;

                    result = new QrCodeStatus(true, false, res);
                }
            }

            return result;
        }

        public void SendOrderClose(IOrder order)
        {
            lock (this)
            {
                if (order.Payments != null)
                {
                    // Payment type ids are compared as strings against the configured list. A
                    // match clears the order's state and returns without contacting the service.
                    var restrictedPayment = order.Payments.FirstOrDefault(p => Settings.Default.RestrictedPaymentIds.Contains(p.Type.Id.ToString()));
                    if (restrictedPayment != null)
                    {
                        PluginContext.Log.Error($"Order will NOT be closed, because restricted payment id was found: {restrictedPayment}");
                        CleanUpOrderData(order.Id);
                        return;
                    }
                }

                // Items are built before CleanUpOrderData runs, because the cleanup removes the
                // order's recorded discounts.
                var menuItems = DataConverter.ConvertItemsFromOrder(order, _giftInOrders.ContainsKey(order.Id) ? _giftInOrders[order.Id] : new Dictionary<string, Discount>());

                var orderClose = new OrderCloseRequest
                {
                    OrderId = order.Id.ToString(),
                    EstablishmentId = Settings.Default.EstablismentId,
                    OrderTotal = order.ResultSum,
                    OrderData = new Order
                    {
                        MenuItems = menuItems,
                        Discounts = new List<Discount>()
                    },
                    Payments = new List<Payment>(),
                    waiter = new Waiter
                    {
                        PosId = order.Waiter.Id.ToString(),
                        Name = order.Waiter.Name
                    }
                };

                if (_paymentOrdersTransactionIds.ContainsKey(order.Id))
                {
                    // Only the first payment item of the plugin's payment type is reported, using
                    // its current Sum rather than the amount originally requested.
                    var paymentItem = order.Payments.FirstOrDefault(a => a.Type.Id == SyveTorPlugin.Payment.Id);
                    if (paymentItem != null)
                    {
                        // This lookup cannot miss, because the ContainsKey check above already
                        // holds.
                        _paymentOrdersTransactionIds.TryGetValue(order.Id, out var transactionId);
                        orderClose.Payments.Add(new Payment
                        {
                            Type = "PAY_WITH_POINTS",
                            Amount = paymentItem.Sum,
                            TransactionId = transactionId
                        });
                    }
                }

                // Local state is cleared before the request is sent. A rejected close is only
                // logged and does not restore the state.
                CleanUpOrderData(order.Id);

                var isAccepted = _requester.SendOrderClose(orderClose);
                if (isAccepted.Accepted.GetValueOrDefault())
                    PluginContext.Log.Info($"Order #{order.Id}: OrderClose accepted.");
                else
                    PluginContext.Log.Error($"Order #{order.Id}: OrderClose NOT accepted.");
            }
        }

        public void SendRevert(Guid orderId)
        {
            lock (this)
            {
                CleanUpOrderData(orderId);
                // As in SendOrderClose, cleanup happens first, and the outcome of the request only
                // affects the log.
                var isAccepted = _requester.SendRevert(orderId);
                if (isAccepted)
                    PluginContext.Log.Info($"Order #{orderId}: revert accepted.");
                else
                    PluginContext.Log.Error($"Order #{orderId}: revert NOT accepted.");
            }
        }

        public void RemoveFromTracking(Guid id)
        {
            lock (this)
            {
                // Unlike CleanUpOrderData, this drops only the tracking entry and keeps the
                // order's transaction id and gift discounts.
                _trackingOrders.Remove(id);
            }
        }

        /// <summary>
        /// Returns true or false from the configured flow processor, or false when none matches. It
        /// throws when the order is not New or is below the gift minimum, and SendQrCode turns a
        /// throw into a failed status.
        /// </summary>
        private bool AddGiftToOrder(IOperationService operationService, IEditSession editSession, IOrder order, IOrderGuestItem guest, MenuItem gift)
        {
            PluginContext.Log.Info($"Order #{order.Id}: adding gift {gift.ItemId}");

            if (order.Status != OrderStatus.New)
            {
                throw new Exception($"Order #{order.Id} is not in NEW status");
            }

            // The minimum-sum rule applies only to item ids listed in Settings.Default.GiftCode.
            // The error is shown in the UI and then thrown with the same text.
            if (Settings.Default.GiftCode.Contains(gift.ItemId) && order.ResultSum < Settings.Default.GiftMinSum)
            {
                PluginContext.Operations.AddErrorMessage(String.Format(StringsI18N.GiftMinSumError, gift.ItemId, Settings.Default.GiftMinSum), "SyveTor", null);
                throw new Exception(String.Format(StringsI18N.GiftMinSumError, gift.ItemId, Settings.Default.GiftMinSum));
            }

            // A null guest falls back to the order's first guest. It can still be null when the
            // order has no guests.
            if (guest == null)
                guest = order.Guests?.FirstOrDefault();

            // The processor is the first one whose GetFlowType equals Settings.Default.Flow. When
            // none matches, the default pair's Value is null.
            var flow = SyveTorPlugin.FlowProcessors.FirstOrDefault(f => f.Value.GetFlowType().Equals(Settings.Default.Flow)).Value;

            if (flow != null)
            {
                PluginContext.Log.Info("Adding gift by " + flow.GetFlowType() + " flow");
                return flow.AddGift(operationService, editSession, order, guest, gift);
            }
            else
            {
                PluginContext.Log.Error("Flow " + Settings.Default.Flow + " not found!");
                PluginContext.Operations.AddErrorMessage(StringsI18N.InternalError, "SyveTor", null);

                return false;
            }
        }

        /// <summary>
        /// When the order already has a plugin payment item, its sum is changed. Otherwise a new
        /// item is added, but only for a non-zero amount.
        /// </summary>
        private void AddPaymentToOrder(IOperationService operationService, IEditSession editSession, IOrder order, decimal amount)
        {
            var paymentItem = order.Payments?.FirstOrDefault(a => a.Type.Id == SyveTorPlugin.Payment.Id);
            if (paymentItem != null)
            {
                var oldSum = paymentItem.Sum;
                var newSum = oldSum + amount;
                PluginContext.Log.InfoFormat("Order #{0}: change payment type {1}: {2} -> {3}", order.Id, paymentItem.Type.Name, oldSum, newSum);
                editSession.ChangePaymentItemSum(amount, amount, amount, paymentItem, order);
            }
            else if (amount != 0)
            {
                // With no existing item, a zero amount leaves the order untouched, so a fully
                // capped payment adds nothing.
                PluginContext.Log.InfoFormat("Order #{0}: add type {1} with amount {2}", order.Id, SyveTorPlugin.Payment.Name, amount);
                INewPaymentItemStub newPaymentItem = editSession.AddPaymentItem(amount, null, SyveTorPlugin.Payment, order);
                editSession.ChangePaymentItemSum(amount, amount, amount, newPaymentItem, order);
            }
        }

        private void DeletePaymentFromOrder(IOperationService operationService, IEditSession editSession, IOrder order)
        {
            // Only the first payment item of the plugin's type is found and deleted, and the
            // deletion is queued in the caller's session.
            var paymentItem = order.Payments?.FirstOrDefault(a => a.Type.Id == SyveTorPlugin.Payment.Id);

            if (paymentItem != null)
            {
                PluginContext.Log.Info("Removing LP payment item from order");
                editSession.DeletePaymentItem(paymentItem, order);
            }
            else
                PluginContext.Log.Warn("No LP payment found in the order. Nothing to remove.");
        }

        /// <summary>
        /// Callers already hold the lock. The split records are left in place, so a split child can
        /// still resolve to its original order later.
        /// </summary>
        private void CleanUpOrderData(Guid id)
        {
            _trackingOrders.Remove(id);
            _paymentOrdersTransactionIds.Remove(id);
            _giftInOrders.Remove(id);
            PluginContext.Log.Info($"Order #{id}: done with cleanup");
        }

        public void Dispose()
        {
            // Dispose takes no lock. GiftInOrders is always written as an empty map, while the
            // discounts are saved under GiftWithDiscountInOrders.
            var data = new Utils.OrderFlowData()
            {
                PaymentOrdersTransactionIds = _paymentOrdersTransactionIds,
                GiftInOrders = new Dictionary<Guid, List<string>>(),
                GiftWithDiscountInOrders = _giftInOrders,
                TrackingOrders = _trackingOrders,

                SplittedOrdersData = new Utils.SplittedOrdersData(_splittedOrders)
            };

            Utils.SaveOrdersFlowData(data);
        }
    }
}
