/*
 * Plugs the bonus program into the front's payment pipeline as a payment system. When a payment of
 * this type is chosen, CollectData asks the cashier for a QR code, a card track or a typed code
 * and stores it as JSON rollback data in the payment context. OnPaymentAdded later reads that data
 * back and hands the code, together with the reloaded order, to the cloud service. The other
 * IPaymentProcessor members either do nothing or simply allow the action, so paying, returning and
 * cancelling have no effect here.
 */
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using System;
using System.Threading;
using Newtonsoft.Json;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.SyveTor.GiftsFlow;
using Resto.Front.Api.Attributes;

using IEntity = Resto.Front.Api.Data.Common.IEntity;
using Guid = System.Guid;
using Resto.Front.Api.SyveTor;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Extensions;

namespace Resto.Front.Api.SyveTor
{
    public class SyveTorPaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        public string PaymentSystemKey => "SyveTor";
        public string PaymentSystemName => "Облачная программа бонусов";
        /// <summary>
        /// Returning null gives this MarshalByRefObject an unlimited remoting lease, so the proxy
        /// the front holds does not expire.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
        #region Methods

        public void Dispose()
        {
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {

                // The dialog offers barcode, numeric string and card swipe input; the runtime type
                // of the result shows which one the cashier used.
                var userInput = viewManager.ShowExtendedInputDialog(StringsI18N.ReadQr, StringsI18N.ReadQrDigital, new ExtendedInputDialogSettings
                {
                    EnableBarcode = true,
                    EnableNumericString = true,
                    EnableCardSlider = true,
                    TabTitleNumericString = StringsI18N.Digital,
                    TabTitleBarcode = StringsI18N.Barcode
                });
                // qr stays null unless one of the branches below sets it.
                ContextData data = new ContextData();
                if (userInput is BarcodeInputDialogResult)
                {
                    var barcode = userInput as BarcodeInputDialogResult;
                    if (!(userInput is BarcodeInputDialogResult))
                    {
                        throw new PaymentActionFailedException(StringsI18N.QrFailed);
                    }
                    data.qr = barcode.Barcode ?? throw new PaymentActionFailedException(StringsI18N.QrFailed);
                    data.type = ContextDataType.qr;
                }
                if (userInput is CardInputDialogResult)
                {
                    CardInputDialogResult card;
                    if ((card = userInput as CardInputDialogResult) == null)
                    {
                        throw new PaymentActionFailedException(StringsI18N.QrFailed);
                    }
                    // Card track 2 is stored with the qr type, the same as a scanned barcode; a
                    // missing track is caught by the null check below.
                    data.qr = card.Track2;
                    data.type = ContextDataType.qr;

                }
                if (userInput is StringInputDialogResult)
                {
                    var str = (userInput as StringInputDialogResult)?.Result;
                    data.qr = str ?? throw new PaymentActionFailedException(StringsI18N.DigitalFailed);
                    // Only typed input is marked as code; the other two inputs are marked as qr.
                    data.type = ContextDataType.code;
                }
                // Catches any result type not handled above, as well as an empty card track.
                if (data.qr == null)
                {
                    throw new PaymentActionFailedException(StringsI18N.QrDigitalFailed);
                }
                // Rollback data is the only channel that carries the input from here to
                // OnPaymentAdded.
                context.SetRollbackData(JsonConvert.SerializeObject(data));

            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.ToString());
                // PaymentActionFailedException is rethrown unchanged, so its localized message
                // reaches the front.
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                // Any other exception is logged in full, then rethrown as
                // PaymentActionFailedException with the original message.
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

            try
            {
                // If no rollback data was stored, data is null and the resulting exception is
                // handled by the catch below.
                var data = JsonConvert.DeserializeObject<ContextData>(context.GetRollbackData());
                // Pauses the calling thread for one second before the order is read again.
                Thread.Sleep(1000);
                // The order is fetched again by id through PluginContext.Operations instead of
                // using the passed instance, and only the stored qr value is sent.
                SyveTorPlugin.CloudService.SendQrCode(PluginContext.Operations.GetOrderById(order.Id), null, operationService, data.qr);
            }
            catch (Exception e)
            {
                // Errors are shown to the cashier and logged but not rethrown, so the payment
                // stays added even when sending fails.
                PluginContext.Operations.AddErrorMessage(e.Message, "SyveTor");
                PluginContext.Log.Error(e.ToString());
            }
        }
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Always allows editing of the preliminary payment.
            return true;
        }

        #endregion
        #region LegacyAPI 
        public void ReturnPaymentWithoutOrder(decimal sum, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // Always reports that silent payment is possible; PaySilently itself does nothing.
            return true;
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {   
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {   
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
        }
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        #endregion
    };

    /// <summary>
    /// Carries the cashier's input as JSON from CollectData to OnPaymentAdded through the payment
    /// context's rollback data.
    /// </summary>
    public class ContextData
    {
        public string qr { get; set; }
        public ContextDataType type { get; set; }
    }
}
