using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.SyveTor.Data
{
    /// <summary>
    /// The parts of a split order, merged to be reported under the original order's id.
    /// </summary>
    public class OrderDTO : IOrder
    {
        public Guid Id { get; set; }
        public OrderStatus Status { get; }
        public decimal ResultSum { get; set; }
        public IReadOnlyList<IOrderGuestItem> Guests { get; }
        public IReadOnlyList<IOrderRootItem> Items { get; set; }
        public IReadOnlyList<IPaymentItem> Payments { get; set; }
        public IReadOnlyList<IOrderCombo> Combos { get; set; }
        public IUser Waiter { get; set; }
    }
}
