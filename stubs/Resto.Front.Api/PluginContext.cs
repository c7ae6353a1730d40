// Stand-in for the front program's plug-in API: the services the host hands to a plug-in.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>
    /// Set by the host before it creates the plug-in.
    /// </summary>
    public static class PluginContext
    {
        /// <summary>
        /// Static slots through which the plug-in reaches the host's log, operations, notifications
        /// and data directory; each stays null until the host assigns it. A payment processor
        /// registers itself with the operation service, and each later call gives it the cashier,
        /// printer, dialogs and a rollback context for that payment.
        /// </summary>
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static IIntegrationService Integration { get; set; }
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface IOperationService
    {
        void RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
        IEnumerable<IPaymentType> GetActivePaymentTypes(IPaymentProcessor paymentProcessor);
        IEnumerable<IProduct> GetActiveProducts();
        void AddErrorMessage(string message, string source, TimeSpan? timeout = null);
        void AddNotificationMessage(string message, string source, TimeSpan? timeout = null);
        IOrder GetOrderById(Guid orderId);
        IEditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, IEditSession editSession);
        ICredentials AuthenticateByPin(string pin);
        IRestaurant GetHostRestaurant();
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<Tuple<IOrder, Guid[]>> OrderSplittedByCashRegisters { get; }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void InfoFormat(string format, params object[] args);
        void ErrorFormat(string format, params object[] args);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }

    public interface IPaymentDataContext
    {
        void SetRollbackData(string data);
        string GetRollbackData();
    }

    public interface IReceiptPrinter
    {
    }

    public interface ICredentials
    {
    }
}
