/*
 * Drives each plugin job from start to finish through HostTest's Start, OrderAndPay and Execute,
 * which feed the plugin text commands such as order, pay, close, split and delete and record its
 * messages. Cloud.Closes records what each close reported, keyed by order id. Settings.Default is
 * static state shared by every step, and Start loads the restaurant's configuration into it, so a
 * test that overrides a setting must do so after Start. Prices, points and guest codes come from
 * that configuration and the cloud's data: an order of "1001x2 1002" comes to 600 and Anna holds
 * 500 points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.SyveTor.Data.IikoWaiter;
using Resto.Front.Api.SyveTor.Host;
using Resto.Front.Api.SyveTor.Properties;
using Xunit;

namespace Resto.Front.Api.SyveTor.Tests
{
    /// <summary>
    /// One test a job, run through the front program's stand-in and the cloud's.
    /// </summary>
    public class JobTests : HostTest
    {
        [Fact]
        public void StartRegistersThePaymentSystemOrRefusesWithoutAPaymentType()
        {
            var host = Start();
            Assert.Contains("NOTICE: " + StringsI18N.PluginStarted, host.Messages);
            Assert.Equal("SyveTor", SyveTorPlugin.Payment.Name);

            // Clearing every payment type's PaymentSystemKey leaves no type bound to the payment
            // system.
            var unbound = NewHost(d => d.PaymentTypes.ForEach(t => t.PaymentSystemKey = null));
            // The plugin is started by hand here so that the refusal can be caught as an exception
            // and the logged error checked after it.
            Assert.Throws<InvalidOperationException>(unbound.StartPlugin);
            Assert.Contains("ERROR: " + StringsI18N.LPPaymentNotRegistred, unbound.Messages);
        }

        [Fact]
        public void StartLoadsTheRestaurantsConfiguration()
        {
            Start();
            // Each of these values comes from the restaurant's configuration that Start loaded.
            Assert.Equal(50m, Settings.Default.MaxPWPPercent);
            Assert.Equal(101, Settings.Default.EstablismentId);
            Assert.Equal("http://localhost:15080/api", Settings.Default.BaseUrl);
            Assert.NotEmpty(Settings.Default.APIKey);
            Assert.Contains("3001", Settings.Default.GiftCode.Cast<string>());

            // An unknown restaurant is reported as an error message and does not throw.
            var unknown = Start(d => d.Restaurant = "Unknown Bistro");
            Assert.Contains("ERROR: " + StringsI18N.NoConfiguration, unknown.Messages);
        }

        [Fact]
        public void CashierPaymentAddsTheGiftAndACappedPointsPayment()
        {
            var host = Start();
            // Set after Start because Start loads the configuration into Settings.Default.
            Settings.Default.MinCashPayment = 400;

            var order = OrderAndPay(host, "1001x2 1002", "qr GUEST-ANNA");
            // The gift 3001 is added by the payment, at the configured gift price.
            var gift = order.ItemList.OfType<ProductItem>().Single(i => i.Product.Number == "3001");
            Assert.Equal(Settings.Default.GiftPrice, gift.Price);
            // 500 points offered on 600: MaxPWPPercent 50 caps it to 300, MinCashPayment 400 to 200.
            Assert.Equal(200m, SyveTorPayment(order).Sum);

            var unknown = OrderAndPay(host, "1002", "qr NOBODY");
            // An unknown code adds no points payment at all, unlike the zero-sum payment for a
            // known guest below.
            Assert.Null(SyveTorPayment(unknown));
            Assert.Contains("ERROR: Unknown guest code NOBODY", host.Messages);

            // With empty input CollectData has no code to read, so it fails with
            // PaymentActionFailedException instead of returning.
            host.Input = new StringReader("");
            Assert.Throws<PaymentActionFailedException>(() => new SyveTorPaymentProcessor().CollectData(unknown.Id, SyveTorPlugin.Payment.Id, null, host, host, null));

            // 100 points offered on 150: capped to 75, then to nothing, as 150 is below MinCashPayment.
            Customer("Boris").Points = 100;
            // A known guest still gets a points payment, only with a sum of 0.
            Assert.Equal(0m, SyveTorPayment(OrderAndPay(host, "1001", "qr GUEST-BORIS")).Sum);

            // ScriptedCloud answers each endpoint from its Answers dictionary, and BaseUrl is
            // pointed at it so that the following calls go there instead of the usual cloud.
            using (var cloud = new ScriptedCloud("http://localhost:15081/"))
            {
                Settings.Default.BaseUrl = "http://localhost:15081/api";
                // No salt, then a refusal without messages: both read as no answer.
                OrderAndPay(host, "1002", "code 1111");
                // The first "code 1111" ran before any answer was scripted.
                cloud.Answers["one-time-salt"] = "{\"saltId\": 1, \"salt\": \"s\"}";
                cloud.Answers["qr-code"] = "{\"accepted\": false, \"messages\": []}";
                OrderAndPay(host, "1002", "code 1111");
                // Exactly two, one for each of the calls above.
                Assert.Equal(2, host.Messages.Count(m => m == "ERROR: " + StringsI18N.NoAnswerFromLP));

                // Accepted without messages, with a gift that has no discount: added at its price.
                var errors = host.Messages.Count(m => m.StartsWith("ERROR"));
                cloud.Answers["qr-code"] = "{\"accepted\": true, \"menuItems\": [{\"itemId\": \"3001\", \"discounts\": []}]}";
                var bare = OrderAndPay(host, "1002", "code 1111");
                // 250 is the gift's own price, left unchanged because no discount applies.
                Assert.Equal(250m, bare.ItemList.OfType<ProductItem>().Single(i => i.Product.Number == "3001").Price);
                // An unchanged error count shows that an accepted answer without messages is not
                // reported as an error.
                Assert.Equal(errors, host.Messages.Count(m => m.StartsWith("ERROR")));
            }
        }

        [Fact]
        public void WaiterAppCodeIsAcceptedForAKnownOrderOnly()
        {
            var host = Start();
            // The order is created but not paid, so only the waiter request adds a points payment.
            host.Execute("order 1001x2 1002");
            var order = host.Orders.Single();
            // The timeout makes a listener that stops serving fail the test instead of blocking
            // it.
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
            {
                // A body that holds no request is answered, and the listener goes on serving.
                Assert.Equal(HttpStatusCode.InternalServerError, client.PostAsync(WaiterUrl, new StringContent("null")).Result.StatusCode);

                // Only the order id varies between the calls; the guest is the order's first one
                // and the code is always 1111.
                HttpResponseMessage Post(Guid orderId) => client.PostAsync(WaiterUrl, new StringContent(JsonConvert.SerializeObject(new IikoWaiterRequest { OrderId = orderId, ClientId = order.Guests[0].Id, QrCode = "1111" }), Encoding.UTF8)).Result;

                var known = Post(order.Id);
                Assert.Equal(HttpStatusCode.OK, known.StatusCode);
                Assert.True(JsonConvert.DeserializeObject<IikoWaiterResponse>(known.Content.ReadAsStringAsync().Result).Accepted);
                // 300 is the same 50 % cap on 600 as the qr payment.
                Assert.Equal(300m, SyveTorPayment(order).Sum);

                // A random id matches no order the host knows.
                var unknown = Post(Guid.NewGuid());
                Assert.Equal(HttpStatusCode.InternalServerError, unknown.StatusCode);
                // Even the error answer carries a response body that can be read, with Accepted
                // false.
                Assert.False(JsonConvert.DeserializeObject<IikoWaiterResponse>(unknown.Content.ReadAsStringAsync().Result).Accepted);
            }
        }

        [Fact]
        public void CloseReportsThePointsPaymentUnlessARestrictedPaymentIsIn()
        {
            var host = Start();
            var order = OrderAndPay(host, "1001x2 1002", "qr GUEST-ANNA");
            host.Execute("close " + order.Number);

            // Closes is keyed by the order id as a string.
            var close = Cloud.Closes[order.Id.ToString()];
            Assert.Equal(300m, close.Request.Payments.Single(p => p.Type == "PAY_WITH_POINTS").Amount);
            // 601 less 300 in points leaves 301, rewarded with 5 %: 15 points.
            Assert.Equal(500m - 300m + 15m, Customer("Anna").Points);

            var restricted = OrderAndPay(host, "1002", "code 2222");
            // A Cash payment now sits beside the points payment.
            host.Execute($"pay {restricted.Number} Cash 300");
            host.Execute("close " + restricted.Number);
            // Closing such an order reports nothing to the cloud.
            Assert.False(Cloud.Closes.ContainsKey(restricted.Id.ToString()));
        }

        [Fact]
        public void SplitOrderIsReportedOnceUnderTheOriginalId()
        {
            var host = Start();
            var order = OrderAndPay(host, "1001x2 1002", "qr GUEST-ANNA");
            host.Execute($"split {order.Number} 1");
            var parts = host.Orders.ToList();

            // Closing one part alone reports nothing, because the other part of the split is still
            // open.
            host.Execute("close " + parts[0].Number);
            Assert.Empty(Cloud.Closes);

            host.Execute("close " + parts[1].Number);
            // Once the last part closes, a single report is made, under the original order's id.
            var close = Assert.Single(Cloud.Closes);
            Assert.Equal(order.Id.ToString(), close.Key);
            // The reported total is the sum of both parts, and the points spent are not counted
            // twice.
            Assert.Equal(parts[0].ResultSum + parts[1].ResultSum, close.Value.Request.OrderTotal);
            Assert.Equal(300m, close.Value.PointsSpent);
        }

        [Fact]
        public void DeleteGetsTheRefundAcceptedAndReleasesTheHeldPoints()
        {
            var host = Start();
            var order = OrderAndPay(host, "1001x2 1002", "qr GUEST-ANNA");
            host.Execute("delete " + order.Number);

            // The deleted order held all 500 points; once refunded they are offered again.
            var next = OrderAndPay(host, "1001x2 1002", "qr GUEST-ANNA");
            Assert.Equal(300m, SyveTorPayment(next).Sum);
            // plugin.log in DataDirectory records the refund that the cloud accepted.
            Assert.Contains($"Order #{order.Id}: revert accepted.", File.ReadAllText(Path.Combine(DataDirectory, "plugin.log")));
        }

        [Fact]
        public void RestartKeepsTrackedOrdersAndDropsOldSplitRecords()
        {
            var host = Start();
            // The first start finds no split file and writes an empty list.
            var splitFile = Path.Combine(DataDirectory, "syvetor-splitted-orders.json");
            Assert.NotNull(JsonConvert.DeserializeObject<Utils.SplittedOrdersData>(File.ReadAllText(splitFile)).SplittedOrders);
            var order = OrderAndPay(host, "1001x2 1002", "qr GUEST-ANNA");
            // Stopped before the file is rewritten, so that the restart reads the records written
            // below.
            host.StopPlugin();

            // One record is three days old and one is fresh.
            var records = new Utils.SplittedOrdersData(new HashSet<Utils.SplittedOrdersData.Info>
            {
                new Utils.SplittedOrdersData.Info { Added = DateTime.Now.AddDays(-3), OriginalOrderId = Guid.NewGuid(), SplittedOrderIds = new[] { Guid.NewGuid() } },
                new Utils.SplittedOrdersData.Info { Added = DateTime.Now, OriginalOrderId = Guid.NewGuid(), SplittedOrderIds = new[] { Guid.NewGuid() } }
            });
            File.WriteAllText(splitFile, JsonConvert.SerializeObject(records));

            host.StartPlugin();
            var kept = JsonConvert.DeserializeObject<Utils.SplittedOrdersData>(File.ReadAllText(splitFile)).SplittedOrders;
            // Only the fresh record survives the restart.
            Assert.Equal(records.SplittedOrders.Last().OriginalOrderId, Assert.Single(kept).OriginalOrderId);

            // An order that was paid before the restart is still reported when it closes.
            host.Execute("close " + order.Number);
            Assert.True(Cloud.Closes.ContainsKey(order.Id.ToString()));
        }
    }
}
