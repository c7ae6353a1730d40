using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Resto.Front.Api.SyveTor.Cloud;
using Resto.Front.Api.SyveTor.Host;
using Resto.Front.Api.SyveTor.Properties;
using Xunit;

// The plug-in keeps statics (its cloud service, settings, listener), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Resto.Front.Api.SyveTor.Tests
{
    /// <summary>
    /// Each test gets fresh settings pointed at a cloud stand-in on a test port, and hosts with their
    /// own data directory; everything is stopped afterwards.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        protected const string WaiterUrl = "http://localhost:18085/";
        protected readonly CloudServer Cloud = new CloudServer("http://localhost:15080/", Path.Combine(AppContext.BaseDirectory, "cloud.json"));
        protected readonly string DataDirectory = Path.Combine(Path.GetTempPath(), "syvetor-test-" + Guid.NewGuid());
        private readonly List<FrontHost> _hosts = new List<FrontHost>();

        protected HostTest()
        {
            Settings.Default.Reset();
            Settings.Default.ConfigUrl = "http://localhost:15080/config";
            Settings.Default.HttpServerPort = 18085;
            Cloud.Start();
        }

        /// <summary>
        /// A host with front.json's data, changed by the test, that has started the plug-in.
        /// </summary>
        protected FrontHost Start(Action<FrontData> change = null)
        {
            var host = NewHost(change);
            host.StartPlugin();
            return host;
        }

        /// <summary>
        /// A host that has not started the plug-in yet; the plug-in of an earlier host is stopped
        /// first, as it keeps statics and a port.
        /// </summary>
        protected FrontHost NewHost(Action<FrontData> change = null)
        {
            _hosts.ForEach(h => h.StopPlugin());
            var data = JsonConvert.DeserializeObject<FrontData>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "front.json")));
            change?.Invoke(data);
            var host = new FrontHost(data, DataDirectory, TextReader.Null, TextWriter.Null);
            _hosts.Add(host);
            // The waiter listener is an async void loop that ends when the plug-in stops; started
            // outside xunit's context, the test does not wait for it before its Dispose.
            SynchronizationContext.SetSynchronizationContext(null);
            return host;
        }

        /// <summary>
        /// A new order of those products, paid with SyveTor, the dialog answered with the given line.
        /// </summary>
        protected static Order OrderAndPay(FrontHost host, string products, string answer)
        {
            host.Execute("order " + products);
            var order = host.Orders.Last();
            host.Input = new StringReader(answer);
            host.Execute("pay " + order.Number);
            return order;
        }

        protected static PaymentItem SyveTorPayment(Order order) =>
            order.PaymentList.OfType<PaymentItem>().SingleOrDefault(p => p.Type.Name == "SyveTor");

        protected CloudCustomer Customer(string name) => Cloud.Data.Customers.Single(c => c.Name == name);

        public void Dispose()
        {
            _hosts.ForEach(h => h.StopPlugin());
            Cloud.Dispose();
            // The host writes its log under a lock on this same string, so a stopped listener that
            // still logs its end never finds the directory gone between creating and writing it.
            lock (DataDirectory)
            {
                try
                {
                    Directory.Delete(DataDirectory, true);
                }
                catch (IOException)
                {
                    // A stopped listener may still log its end; the directory is a temporary one.
                }
            }
        }
    }
}
