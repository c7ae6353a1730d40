// Stand-in for the front program's plug-in API: the edit session through which a plug-in changes orders,
// and the attributes, exceptions and view service that the plug-in names.
using System;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Editors
{
    /// <summary>
    /// Records changes; nothing is applied until IOperationService.SubmitChanges.
    /// </summary>
    public interface IEditSession
    {
        INewPaymentItemStub AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order);
        void ChangePaymentItemSum(decimal sum, decimal? tipsSum, decimal? processedSum, IPaymentItemStub paymentItem, IOrder order);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order);
        INewOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuestItem guest);
        void ChangeOrderItemPrice(decimal price, INewOrderProductItemStub orderItem, IOrder order);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface IPaymentItemStub : IEntity
    {
    }

    public interface INewPaymentItemStub : IPaymentItemStub
    {
    }

    public interface INewOrderProductItemStub : IEntity
    {
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        /// <summary>
        /// Returns null when the dialog is cancelled.
        /// </summary>
        InputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings);
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Thrown by SubmitChanges when the order changed after the edit session read it.
    /// </summary>
    public class EntityModifiedException : Exception
    {
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class PluginNameAttribute : Attribute
    {
        public PluginNameAttribute(string name)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    public class NotNullAttribute : Attribute
    {
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class FrontApiExtensions
    {
    }
}
