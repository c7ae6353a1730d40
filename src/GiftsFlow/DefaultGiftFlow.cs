using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Editors;
using Resto.Front.Api.SyveTor.Data;

namespace Resto.Front.Api.SyveTor.GiftsFlow
{
    /// <summary>
    /// Adds the gift as one more product line for the guest, priced at its gift price so that
    /// DataConverter reports the gift's discount when the order closes.
    /// </summary>
    public class DefaultGiftFlow : IGiftFlow
    {
        public string GetFlowType()
        {
            return "default";
        }

        public bool AddGift(IOperationService service, IEditSession editSession, IOrder order, IOrderGuestItem guest, MenuItem gift)
        {
            var product = service.GetActiveProducts().FirstOrDefault(p => p.Number == gift.ItemId);
            if (product == null)
            {
                PluginContext.Log.Error($"Order #{order.Id}: gift product {gift.ItemId} not found among active products");
                return false;
            }

            var item = editSession.AddOrderProductItem(gift.Quantity == 0 ? 1 : gift.Quantity, product, order, guest);
            // A gift with no discount keeps the product's price.
            if (gift.Discounts?.Count > 0)
                editSession.ChangeOrderItemPrice(Utils.CalculateGiftPrice(gift.Discounts.ElementAt(0), product.Price), item, order);
            return true;
        }
    }
}
