/*
 * Runs a small HTTP server that accepts QR code submissions for a guest of an order and forwards
 * them to the cloud service. Run creates and starts the static listener on the configured port,
 * then awaits HandleIncomingConnections. That method loops forever, reads each POST body as JSON,
 * passes the order id, guest id and code to ProcessQrCode, and writes back the resulting status
 * and JSON body. A request that is not a POST, or a POST with no body, gets 404 with the message
 * Not found. Dispose closes the listener.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Resto.Front.Api.SyveTor.Data;
using Resto.Front.Api.SyveTor.Data.IikoWaiter;
using Newtonsoft.Json;
using System.Text;
using Resto.Front.Api.SyveTor.Properties;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Orders;
using System.Runtime.CompilerServices;

namespace Resto.Front.Api.SyveTor
{
    public class IikoWaiterConnector : IDisposable
    {
        /// <summary>
        /// Pairs the HTTP status to send with the body text, which is serialized JSON in every case
        /// except the default not-found message.
        /// </summary>
        internal class Response
        {
            public HttpStatusCode Code { get; set; }
            public string Message { get; set; }
            public Response(HttpStatusCode code, string message) { Code = code; Message = message; }
        };

        /// <summary>
        /// The + host wildcard makes HttpListener accept requests for any host name on this port;
        /// the port is read when the type initializes.
        /// </summary>
        public static String url = "http://+:" + Settings.Default.HttpServerPort + "/";
        public static HttpListener listener;

        public async Task HandleIncomingConnections()
        {
            // Requests are handled one at a time: the next context is awaited only after the
            // current response has been written and closed.
            while (true) {
                HttpListenerContext ctx = await listener.GetContextAsync();
                HttpListenerRequest req = ctx.Request;
                HttpListenerResponse response = ctx.Response;
                PluginContext.Log.Info("Request from IikoWaiter: " + req.HttpMethod + " " + req.Url.ToString());

                // This default reply is kept for anything that is not a POST with a body.
                Response res = new Response(HttpStatusCode.NotFound, "Not found");

                if (req.HttpMethod == "POST") {
                    if (!req.HasEntityBody) {
                        PluginContext.Log.Info("No client data was sent with the request.");
                    } else {
                        System.IO.Stream body = req.InputStream;
                        Encoding encoding = req.ContentEncoding;
                        System.IO.StreamReader reader = new System.IO.StreamReader(body, encoding);
                        string reqBody = reader.ReadToEnd();
                        PluginContext.Log.Info("Content: " + reqBody);
                        // A body that fails to parse yields a new IikoWaiterRequest holding
                        // default values, so the failure surfaces later as an order-lookup miss
                        // instead of an exception here.
                        var request = Deserialize<IikoWaiterRequest>(reqBody);
                        res = ProcessQrCode(request.OrderId, request.ClientId, request.QrCode);
                    }
                }

                byte[] buf = Encoding.UTF8.GetBytes(res.Message);
                response.ContentType = "application/json";
                response.ContentEncoding = Encoding.UTF8;
                // Set from the byte count rather than the string length, because UTF-8 can use
                // several bytes per character.
                response.ContentLength64 = buf.Length;
                response.StatusCode = (int)res.Code;
                await response.OutputStream.WriteAsync(buf, 0, buf.Length);
                response.Close();
            }
        }

        Response ProcessQrCode(Guid OrderId, Guid ClientId, String QrCode)
        {
            try {
                PluginContext.Log.Info("QrCode: " + QrCode);
                CloudService cs = SyveTorPlugin.CloudService;

                var order = PluginContext.Operations.GetOrderById(OrderId);
                if (order == null) {
                    var result = new Response(HttpStatusCode.InternalServerError, Serialize(new IikoWaiterResponse(false, "Can't found order with id " + OrderId)));
                    PluginContext.Log.Info("Response to IikoWaiter: Can't found order with id " + OrderId);
                    return result;
                }

                // SingleOrDefault throws if two guests share the id; the catch below turns that
                // into a 500 reply.
                var client = order.Guests.SingleOrDefault(g => g.Id.Equals(ClientId));
                if (client == null) {
                    var result = new Response(HttpStatusCode.InternalServerError, Serialize(new IikoWaiterResponse(false, "Can't found guest with id " + ClientId)));
                    PluginContext.Log.Info("Response to IikoWaiter: Can't found guest with id " + ClientId);
                    return result;
                }

                QrCodeStatus res = cs.SendQrCode(order, client, PluginContext.Operations, QrCode);
                Response response;
                // Status mapping: a null result or an error gives 500, a rejected code gives 400
                // with the cloud's message, and an accepted code gives 200 with the cloud's
                // message.
                if (res == null || res.IsError) {
                    response = new Response(HttpStatusCode.InternalServerError, Serialize(new IikoWaiterResponse(false, "Invalid or empty answer from LP cloud")));
                } else if (!res.IsAccepted) {
                    response = new Response(HttpStatusCode.BadRequest, Serialize(new IikoWaiterResponse(false, res.Message)));
                } else {
                    response = new Response(HttpStatusCode.OK, Serialize(new IikoWaiterResponse(true, res.Message)));
                }
                PluginContext.Log.Info("Response to IikoWaiter: " + response.Code + " " + response.Message);
                return response;
            } catch (Exception ex) {
                PluginContext.Log.Error("Internal error: " + ex.Message);
                return new Response(HttpStatusCode.InternalServerError, Serialize(new IikoWaiterResponse(false, "Internal error: " + ex.Message)));
            }
        }

        private string Serialize(Object Request)
        {
            try {
                return JsonConvert.SerializeObject(Request);
            } catch (Exception ex) {
                PluginContext.Log.Error("Convert exception: " + ex.Message);
                return null;
            }
        }
        private T Deserialize<T>(String content) where T : new()
        {
            try {
                // A JSON null body deserializes to null, so the ?? fallback means callers never
                // receive null; T needs a parameterless constructor for both fallbacks.
                return JsonConvert.DeserializeObject<T>(content) ?? new T();
            } catch (Exception ex) {
                PluginContext.Log.Error("Convert exception: " + ex.Message);
                return new T();
            }
        }

        /// <summary>
        /// Being async void, it returns to the caller at the first await; a failure while starting
        /// the listener or inside the loop can only end up in the catch log below.
        /// </summary>
        public async void Run()
        {
            PluginContext.Log.Info("Starting IikoWaiter listener on port " + Settings.Default.HttpServerPort);
            try {
                listener = new HttpListener();
                listener.Prefixes.Add(url);
                listener.Start();
                PluginContext.Log.Info("Listening for connections on " + url);
                await HandleIncomingConnections();
            } catch (Exception ex) {
                PluginContext.Log.Error("Failed to initialize IikoWaiter connector: " + ex.Message);
            }
        }

        public void Dispose()
        {
            PluginContext.Log.Info("Stopping IikoWaiter listener...");
            // Closing the listener makes the pending GetContextAsync fail, which ends the loop in
            // HandleIncomingConnections, and Run logs the exception.
            listener.Close();
        }
    }
}
