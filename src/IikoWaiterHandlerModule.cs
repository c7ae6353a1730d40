/*
 * Handles POST requests to the module root. The body is read as text, logged, and parsed into an
 * IikoWaiterRequest; its order id, client id and QR code then drive ProcessQrCode. That method
 * finds the order through PluginContext.Operations, then the guest within it. It passes both, with
 * the code, to SyveTorPlugin.CloudService.SendQrCode and maps the returned status to an HTTP
 * response, which is logged before being returned. JSON conversion both ways logs and swallows
 * errors.
 */
namespace Resto.Front.Api.SyveTor
{
    using System;
    using System.IO;
    using System.Linq;
    using Data.IikoWaiter;
    using Nancy;
    using Nancy.Extensions;
    using Newtonsoft.Json;

    public class IikoWaiterHandlerModule : NancyModule
    {
        public IikoWaiterHandlerModule()
        {
            Post("/", parameters =>
            {
                string content = Context.Request.Body.AsString();
                PluginContext.Log.Info($"Request from IikoWaiter: {content}");
                
                // Deserialize never returns null: unparsable JSON yields a default-constructed
                // request, so the lookups below run with its default values instead of failing
                // here.
                var request = Deserialize<IikoWaiterRequest>(content);

                return ProcessQrCode(request.OrderId, request.ClientId, request.QrCode);
            });
        }

        private Response ProcessQrCode(Guid OrderId, Guid ClientId, string QrCode)
        {
            try
            {
                PluginContext.Log.Info("QrCode: " + QrCode);

                var cloudService = SyveTorPlugin.CloudService;

                var order = PluginContext.Operations.GetOrderById(OrderId);
                if (order == null)
                {
                    var orderNotFound = (Response)($"Can't found order with id {OrderId}");
                    orderNotFound.StatusCode = HttpStatusCode.InternalServerError;
                    PluginContext.Log.Info($"Response to IikoWaiter: Can't found order with id {OrderId}");
                    return orderNotFound;
                }

                // SingleOrDefault throws if two guests share this id, and the catch below turns
                // that into a 500 response.
                var guestItem = order.Guests.SingleOrDefault(g => g.Id.Equals(ClientId));
                if (guestItem == null)
                {
                    var guestNotFound = (Response)($"Can't found guest with id {ClientId}");
                    guestNotFound.StatusCode = HttpStatusCode.InternalServerError;
                    PluginContext.Log.Info($"Response to IikoWaiter: Can't found guest with id {ClientId}");
                    return guestNotFound;
                }


                var qrCodeStatus = cloudService.SendQrCode(order, guestItem, PluginContext.Operations, QrCode);

                
                Response response;
                // There are three outcomes. A missing status or an error flag gives a 500 with
                // plain text. A rejected code gives a 400 with JSON carrying false and the cloud
                // message. An accepted code gives a 200 with true.
                if (qrCodeStatus == null || qrCodeStatus.IsError)
                {
                    response = "Invalid or empty answer from LP cloud";
                    response.StatusCode = HttpStatusCode.InternalServerError;
                }
                else if (!qrCodeStatus.IsAccepted)
                {
                    response = Serialize(new IikoWaiterResponse(false, qrCodeStatus.Message));
                    response.StatusCode = HttpStatusCode.BadRequest;
                }
                else
                {
                    response = Serialize(new IikoWaiterResponse(true, qrCodeStatus.Message));
                    response.StatusCode = HttpStatusCode.OK;
                }

                // Contents writes the body into a scratch stream only so it can be logged as UTF-8
                // text; the response itself is returned as built.
                using (var stream = new MemoryStream())
                {
                    response.Contents(stream);
                    PluginContext.Log.Info($"Response to IikoWaiter: {System.Text.Encoding.UTF8.GetString(stream.ToArray())}");
                }

                return response;
            }
            catch (Exception ex)
            {
                // Exceptions from the lookups or the cloud call end here, and their message is
                // echoed to the caller with status 500.
                PluginContext.Log.Error($"Internal error: {ex.Message}");

                var response = (Response)($"Internal error: {ex.Message}");
                response.StatusCode = HttpStatusCode.InternalServerError;
                return response;
            }
        }

        private string Serialize(object Request)
        {
            try
            {
                return JsonConvert.SerializeObject(Request);
            }
            catch (Exception ex)
            {
                // The error is logged and null is returned in place of JSON text.
                PluginContext.Log.Error($"Convert exception: {ex.Message}");
                return null;
            }
        }

        private T Deserialize<T>(string content) where T : new()
        {
            try
            {
                // JSON that parses to null, such as the literal null, falls back to a new T so
                // callers always get an object.
                return JsonConvert.DeserializeObject<T>(content) ?? new T();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Convert exception: {ex.Message}");
                return new T();
            }
        }
    }
}
