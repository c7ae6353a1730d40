// Stand-in for the SyveTor loyalty cloud and its configuration server. It serves, on loopback, the
// calls that CloudRequester and ConfigurationRequester make, and works out every answer from what it
// receives and from cloud.json; its state lives in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.SyveTor.Data;

namespace Resto.Front.Api.SyveTor.Cloud
{
    /// <summary>
    /// Answers HTTP calls on a background thread, one at a time under a lock, routing on the path
    /// after the prefix. The config call returns a copy of a restaurant's settings with the API key
    /// encrypted by TripleDES; every other api call except the salt fetch must present a fresh salt
    /// id and its token, and each salt works once. A scanned code binds a customer to the order,
    /// offers each gift once per order and holds free points up to the order total. A close spends
    /// only that order's holds and credits a floored percentage of the rest; a refund reverses it.
    /// </summary>
    public class CloudData
    {
        [JsonProperty("apiKey")]
        public string ApiKey { get; set; }

        [JsonProperty("rewardPercent")]
        public decimal RewardPercent { get; set; }

        [JsonProperty("restaurants")]
        public Dictionary<string, Configuration> Restaurants { get; set; }

        [JsonProperty("customers")]
        public List<CloudCustomer> Customers { get; set; }
    }

    public class CloudCustomer
    {
        [JsonProperty("qr")]
        public string Qr { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("points")]
        public decimal Points { get; set; }

        [JsonProperty("gifts")]
        public List<CloudGift> Gifts { get; set; }
    }

    public class CloudGift
    {
        [JsonProperty("itemId")]
        public string ItemId { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("discount")]
        public Discount Discount { get; set; }
    }

    /// <summary>
    /// An order close that was accepted, with what it did to the customer's balance.
    /// </summary>
    public class RecordedClose
    {
        public OrderCloseRequest Request { get; set; }
        public CloudCustomer Customer { get; set; }
        public decimal PointsSpent { get; set; }
        public decimal PointsReward { get; set; }
    }

    public class CloudServer : IDisposable
    {
        // The key and vector that CloudRequester decrypts the API key with.
        private static readonly byte[] SharedKey = Enumerable.Range(1, 24).Select(i => (byte)i).ToArray();
        private static readonly byte[] SharedVector = Enumerable.Range(0, 8).Select(i => (byte)i).ToArray();
        private const string PayWithPoints = "PAY_WITH_POINTS";

        private class Hold
        {
            public string OrderId;
            public CloudCustomer Customer;
            public decimal Amount;
        }

        private class OrderState
        {
            public CloudCustomer Customer;
            public HashSet<string> GivenGifts = new HashSet<string>();
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _prefix;
        private readonly string _basePath;
        private readonly Dictionary<int, string> _salts = new Dictionary<int, string>();
        private readonly Dictionary<string, Hold> _holds = new Dictionary<string, Hold>();
        private readonly Dictionary<string, OrderState> _orders = new Dictionary<string, OrderState>();
        private int _lastSaltId;

        public CloudServer(string prefix, string dataFile)
        {
            _prefix = prefix.EndsWith("/") ? prefix : prefix + "/";
            _basePath = new Uri(_prefix.Replace("+", "localhost").Replace("*", "localhost")).AbsolutePath;
            Data = JsonConvert.DeserializeObject<CloudData>(File.ReadAllText(dataFile));
        }

        public CloudData Data { get; }

        /// <summary>
        /// Accepted closes by order id.
        /// </summary>
        public Dictionary<string, RecordedClose> Closes { get; } = new Dictionary<string, RecordedClose>();

        public void Start()
        {
            _listener.Prefixes.Add(_prefix);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                var path = ctx.Request.Url.AbsolutePath.Substring(Math.Min(_basePath.Length, ctx.Request.Url.AbsolutePath.Length)).TrimEnd('/');
                Console.WriteLine($"--> {ctx.Request.HttpMethod} /{path} {body}");
                int status;
                object answer;
                try
                {
                    lock (this)
                    {
                        answer = Handle(path, ctx.Request.Headers, body, out status);
                    }
                }
                catch (Exception e)
                {
                    status = 400;
                    answer = new { accepted = false, errorCode = 400, errorText = e.Message };
                }
                var json = JsonConvert.SerializeObject(answer);
                Console.WriteLine($"<-- {status} {json}");
                var bytes = Encoding.UTF8.GetBytes(json);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        private object Handle(string path, System.Collections.Specialized.NameValueCollection headers, string body, out int status)
        {
            status = 200;
            if (path == "config")
                return Configure(HttpUtility.ParseQueryString(body)["identifier"]);
            if (path == "api/one-time-salt/1.5")
            {
                var salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                _salts[++_lastSaltId] = salt;
                return new { saltId = _lastSaltId, salt };
            }
            if (!path.StartsWith("api/"))
            {
                status = 404;
                return Refusal(404, "Unknown path /" + path);
            }
            if (!Authorized(headers["SaltId"], headers["AuthorizationToken"]))
            {
                status = 401;
                return Refusal(401, "Unknown or used salt, or a wrong authorization token");
            }
            switch (path)
            {
                case "api/qr-code/1.5":
                    return ScanCode(JsonConvert.DeserializeObject<QrCodeRequest>(body));
                case "api/order-closed/1.5":
                    return CloseOrder(JsonConvert.DeserializeObject<OrderCloseRequest>(body));
                case "api/refund/1.5":
                    return Refund((string)JObject.Parse(body)["orderId"]);
            }
            status = 404;
            return Refusal(404, "Unknown path /" + path);
        }

        private static object Refusal(int code, string text)
        {
            return new
            {
                accepted = false,
                errorCode = code,
                errorText = text,
                messages = new[] { new Message { Type = Message.TypeEnum.error, Code = code, Text = text } }
            };
        }

        private ConfigurationResponse Configure(string identifier)
        {
            if (identifier == null || !Data.Restaurants.TryGetValue(identifier, out var known))
                return new ConfigurationResponse { Accepted = false };
            var config = JsonConvert.DeserializeObject<Configuration>(JsonConvert.SerializeObject(known));
            config.ApiUrl = config.ApiUrl ?? _prefix + "api";
            using (var des = TripleDES.Create())
            using (var encryptor = des.CreateEncryptor(SharedKey, SharedVector))
            {
                var plain = Encoding.UTF8.GetBytes(Data.ApiKey);
                config.Password = Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
            return new ConfigurationResponse { Accepted = true, Config = config };
        }

        /// <summary>
        /// A salt authorizes one call: the token is the hex SHA-256 of the API key and the salt.
        /// </summary>
        private bool Authorized(string saltId, string token)
        {
            if (!int.TryParse(saltId, out var id) || !_salts.Remove(id, out var salt))
                return false;
            var expected = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Data.ApiKey + salt))).ToLowerInvariant();
            return expected == token;
        }

        private QrCodeResponse ScanCode(QrCodeRequest request)
        {
            var customer = Data.Customers.FirstOrDefault(c => c.Qr == request.QrCode || c.Code == request.QrCode);
            if (customer == null)
            {
                return new QrCodeResponse
                {
                    Accepted = false,
                    Messages = new List<Message> { new Message { Type = Message.TypeEnum.error, Code = 404, Text = $"Unknown guest code {request.QrCode}" } }
                };
            }
            if (!_orders.TryGetValue(request.OrderId, out var order))
                _orders[request.OrderId] = order = new OrderState();
            order.Customer = customer;

            var response = new QrCodeResponse
            {
                Accepted = true,
                customer = new Customer { SyveTorId = Data.Customers.IndexOf(customer) + 1, CustomerName = customer.Name },
                Messages = new List<Message> { new Message { Type = Message.TypeEnum.info, Text = $"{customer.Name}: {customer.Points} points" } },
                MenuItems = new List<MenuItem>()
            };
            foreach (var gift in customer.Gifts.Where(g => order.GivenGifts.Add(g.ItemId)))
            {
                response.MenuItems.Add(new MenuItem { ItemId = gift.ItemId, Title = gift.Title, Quantity = 1, Discounts = new List<Discount> { gift.Discount } });
            }

            DropHolds(request.OrderId);
            var free = customer.Points - _holds.Values.Where(h => h.Customer == customer).Sum(h => h.Amount);
            if (free > 0)
            {
                var hold = new Hold { OrderId = request.OrderId, Customer = customer, Amount = Math.Min(free, request.Total) };
                var transactionId = Guid.NewGuid().ToString();
                _holds[transactionId] = hold;
                response.payment = new Payment { TransactionId = transactionId, Type = PayWithPoints, Amount = hold.Amount };
            }
            return response;
        }

        private object CloseOrder(OrderCloseRequest request)
        {
            if (!_orders.TryGetValue(request.OrderId, out var order))
                return new OrderCloseResponse { Accepted = false, errorCode = 404, ErrorText = $"No guest code was accepted for order {request.OrderId}" };

            var spent = (request.Payments ?? new List<Payment>())
                .Where(p => p.Type == PayWithPoints && p.TransactionId != null && _holds.TryGetValue(p.TransactionId, out var h) && h.OrderId == request.OrderId)
                .Sum(p => p.Amount);
            DropHolds(request.OrderId);
            var reward = Math.Floor((request.OrderTotal - spent) * Data.RewardPercent / 100);
            order.Customer.Points += reward - spent;
            Closes[request.OrderId] = new RecordedClose { Request = request, Customer = order.Customer, PointsSpent = spent, PointsReward = reward };
            return new OrderCloseResponse { Accepted = true, PointsSpent = (int)Math.Round(spent), PointsReward = (int)reward };
        }

        private object Refund(string orderId)
        {
            if (orderId == null || !_orders.Remove(orderId))
                return new { accepted = false, errorCode = 404, errorText = $"Unknown order {orderId}" };
            DropHolds(orderId);
            if (Closes.Remove(orderId, out var close))
                close.Customer.Points += close.PointsSpent - close.PointsReward;
            return new { accepted = true };
        }

        private void DropHolds(string orderId)
        {
            foreach (var key in _holds.Where(h => h.Value.OrderId == orderId).Select(h => h.Key).ToList())
                _holds.Remove(key);
        }
    }
}
