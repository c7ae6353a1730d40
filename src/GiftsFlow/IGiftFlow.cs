/*
 * Defines a gift strategy that names its flow type and adds a gift item to an order's guest.
 */
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Editors;
using Resto.Front.Api.SyveTor.Data;

namespace Resto.Front.Api.SyveTor.GiftsFlow
{
    public interface IGiftFlow
    {
        string GetFlowType();

        bool AddGift(IOperationService service, IEditSession editSession, IOrder order, IOrderGuestItem guest, MenuItem gift);
    }
}
