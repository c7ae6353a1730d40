/*
 * Reports closed and deleted orders to the cloud service when the order, or the original order it
 * was split from, is being tracked. For a split part, it loads every sibling listed in the split
 * info and waits until none is still New or Bill. It then sends one combined order under the
 * original id, with the parts' items, payments and combos joined and their totals added. Deletion
 * sends a revert for the changed order's own id, and other statuses are ignored.
 */
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.SyveTor.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.SyveTor
{
    internal class OrderChangeObserver : IObserver<EntityChangedEventArgs<Resto.Front.Api.Data.Orders.IOrder>>
    {
        /// <summary>
        /// Completion and errors of the notification stream are ignored.
        /// </summary>
        public void OnCompleted() { }

        public void OnError(Exception error) { }

        public void OnNext(EntityChangedEventArgs<Resto.Front.Api.Data.Orders.IOrder> value)
        {
            Resto.Front.Api.Data.Orders.IOrder order = value.Entity;
            // A null result means the order is handled as an ordinary, unsplit order.
            Utils.SplittedOrdersData.Info origOrderInfo = SyveTorPlugin.CloudService.CheckSplitted(order.Id);

            // && binds tighter than ||, so either the order's own id or its split's original id
            // being tracked is enough; a tracked order with split info still takes the split path.
            if (SyveTorPlugin.CloudService.IsTracking(order.Id) || origOrderInfo != null && SyveTorPlugin.CloudService.IsTracking(origOrderInfo.OriginalOrderId))
            {
                switch (order.Status)
                {
                    case Resto.Front.Api.Data.Orders.OrderStatus.Closed:
                        {
                            if (origOrderInfo != null)
                            {
                                PluginContext.Log.Info("Splitted order #" + origOrderInfo.OriginalOrderId + " is closed now");

                                // Parts that fail to load are logged and left out of the set, so
                                // later steps see only the parts that loaded.
                                HashSet<Resto.Front.Api.Data.Orders.IOrder> splittedOrders = new HashSet<Resto.Front.Api.Data.Orders.IOrder>();

                                foreach (Guid id in origOrderInfo.SplittedOrderIds)
                                {
                                    try
                                    {
                                        splittedOrders.Add(PluginContext.Operations.GetOrderById(id));
                                        PluginContext.Log.Info("Loading order #" + id);
                                    }
                                    catch (Exception e)
                                    {
                                        PluginContext.Log.Error("Error while loading order #" + origOrderInfo.OriginalOrderId + ": " + e.Message);
                                    }
                                }

                                foreach (Resto.Front.Api.Data.Orders.IOrder splittedOrder in splittedOrders)
                                {
                                    // Any part still New or Bill stops processing for this event;
                                    // a later close of another part runs the check again, and
                                    // Deleted or Closed parts do not block it.
                                    if (splittedOrder.Status == Resto.Front.Api.Data.Orders.OrderStatus.Bill || splittedOrder.Status == Resto.Front.Api.Data.Orders.OrderStatus.New)
                                    {
                                        PluginContext.Log.Info("Splitted order #" + origOrderInfo.OriginalOrderId + ": Cannot process - not all orders already closed");
                                        return;
                                    }
                                }

                                try
                                {
                                    // Aggregate has no seed, so an empty set of parts throws
                                    // InvalidOperationException, which is logged below. Example:
                                    // parts totalling 300 and 450 give ResultSum 750. The waiter
                                    // comes from the part whose close raised this event.
                                    OrderDTO consolidatedOrder = new OrderDTO
                                    {
                                        Id = origOrderInfo.OriginalOrderId,
                                        Items = splittedOrders
                                            .Select(o => o.Items)
                                            .Aggregate((acc, list) => acc.Concat(list).ToList()),
                                        Payments = splittedOrders
                                            .Select(o => o.Payments)
                                            .Aggregate((acc, list) => acc.Concat(list).ToList()),
                                        Combos = splittedOrders
                                            .Select(o => o.Combos)
                                            .Aggregate((acc, list) => acc.Concat(list).ToList()),
                                        Waiter = order.Waiter,
                                        ResultSum = splittedOrders.Select(o => o.ResultSum).Sum()
                                    };

                                    SyveTorPlugin.CloudService.SendOrderClose(consolidatedOrder);
                                }
                                catch (Exception e)
                                {
                                    PluginContext.Log.Error("Generic error: " + e.Message + ", " + e.StackTrace);
                                }
                            }
                            else
                            {
                                PluginContext.Log.Info("Order #" + order.Id + " is closed now");
                                // An unsplit order is sent as it is, with no merging.
                                SyveTorPlugin.CloudService.SendOrderClose(order);
                            }
                        }
                        break;

                    case Resto.Front.Api.Data.Orders.OrderStatus.Deleted:
                        {
                            PluginContext.Log.Info("Order #" + order.Id + " is canceled. Reverting all uses.");
                            // The revert uses the id of the order that changed, even when it is a
                            // split part.
                            SyveTorPlugin.CloudService.SendRevert(order.Id);
                        }
                        break;
                }
            }
        }
    }
}
