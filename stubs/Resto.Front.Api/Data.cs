// Stand-in for the front program's plug-in API: the data the host shows a plug-in.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Data.Common
{
    /// <summary>
    /// Declares the entities the host hands a plug-in: orders with guests, product or compound
    /// items, modifiers, combos and payments, plus users, restaurants and the input dialog's
    /// settings and typed results. Every entity carries a Guid through IEntity, and a changed
    /// entity reaches observers wrapped in EntityChangedEventArgs.
    /// </summary>
    public interface IEntity
    {
        Guid Id { get; }
    }

    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity)
        {
            Entity = entity;
        }

        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    using Resto.Front.Api.Data.Common;

    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public interface IOrder : IEntity
    {
        OrderStatus Status { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderGuestItem> Guests { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IOrderCombo> Combos { get; }
        IUser Waiter { get; }
    }

    public interface IOrderGuestItem : IEntity
    {
    }

    public interface IOrderRootItem : IEntity
    {
        bool Deleted { get; }
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
        decimal Price { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderModifierItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
    }

    public interface IOrderCombo
    {
        string Name { get; }
        decimal Price { get; }
        int Amount { get; }
        /// <summary>
        /// Combo group id to the id of the order item that fills it.
        /// </summary>
        IReadOnlyDictionary<Guid, Guid> OrderRootItemsByGroups { get; }
    }

    public interface IProduct
    {
        string Number { get; }
        string Name { get; }
        decimal Price { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    using Resto.Front.Api.Data.Common;
    using Resto.Front.Api.Editors.Stubs;

    public interface IPaymentType : IEntity
    {
        string Name { get; }
    }

    public interface IPaymentItem : IPaymentItemStub
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    using Resto.Front.Api.Data.Common;

    public interface IUser : IEntity
    {
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
    }

    public interface IRestaurant
    {
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.View
{
    public class ExtendedInputDialogSettings
    {
        public bool EnableBarcode { get; set; }
        public bool EnableNumericString { get; set; }
        public bool EnableCardSlider { get; set; }
        public string TabTitleNumericString { get; set; }
        public string TabTitleBarcode { get; set; }
    }

    public abstract class InputDialogResult
    {
    }

    public class BarcodeInputDialogResult : InputDialogResult
    {
        public BarcodeInputDialogResult(string barcode)
        {
            Barcode = barcode;
        }

        public string Barcode { get; }
    }

    public class CardInputDialogResult : InputDialogResult
    {
        public CardInputDialogResult(string track2)
        {
            Track2 = track2;
        }

        public string Track2 { get; }
    }

    public class StringInputDialogResult : InputDialogResult
    {
        public StringInputDialogResult(string result)
        {
            Result = result;
        }

        public string Result { get; }
    }
}
