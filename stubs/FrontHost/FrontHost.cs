// Stand-in for the front (POS) program that loads the plug-in: it implements the plug-in API's
// services in memory (orders, edit sessions, notifications, log, data directory, dialogs) and runs a
// cashier's typed commands. It checks no pins and prints what it shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.SyveTor.Host
{
    /// <summary>
    /// Execute splits a cashier's command line, builds numbered orders from FrontData's products
    /// and announces each change through the OrderChanged subject the plug-in observes. StartPlugin
    /// must run first: it fills PluginContext with this host before the plug-in is created, and the
    /// plug-in's RegisterPaymentSystem call sets the processor that a "pay" with no type name uses.
    /// Such a payment runs CollectData, which may read a dialog answer from Input, then adds a
    /// zero-sum item and calls OnPaymentAdded. Edit sessions queue closures that touch orders only
    /// when SubmitChanges runs, after which every touched order is announced.
    /// </summary>
    public class FrontData
    {
        [JsonProperty("restaurant")]
        public string Restaurant { get; set; }

        [JsonProperty("waiter")]
        public User Waiter { get; set; }

        [JsonProperty("products")]
        public List<Product> Products { get; set; }

        [JsonProperty("paymentTypes")]
        public List<PaymentType> PaymentTypes { get; set; }
    }

    public class User : IUser
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    public class Product : IProduct
    {
        [JsonProperty("number")]
        public string Number { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }
    }

    public class PaymentType : IPaymentType
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("paymentSystemKey")]
        public string PaymentSystemKey { get; set; }
    }

    public class Guest : IOrderGuestItem
    {
        public Guid Id { get; } = Guid.NewGuid();
    }

    public class ProductItem : IOrderProductItem, INewOrderProductItemStub
    {
        public Guid Id { get; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; } = new List<IOrderModifierItem>();
    }

    public class PaymentItem : IPaymentItem, INewPaymentItemStub
    {
        public Guid Id { get; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
    }

    public class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public List<IOrderGuestItem> GuestList { get; } = new List<IOrderGuestItem> { new Guest() };
        public List<IOrderRootItem> ItemList { get; } = new List<IOrderRootItem>();
        public List<IPaymentItem> PaymentList { get; } = new List<IPaymentItem>();
        public IUser Waiter { get; set; }
        public IReadOnlyList<IOrderGuestItem> Guests => GuestList;
        public IReadOnlyList<IOrderRootItem> Items => ItemList;
        public IReadOnlyList<IPaymentItem> Payments => PaymentList;
        public IReadOnlyList<IOrderCombo> Combos { get; } = new List<IOrderCombo>();
        public decimal ResultSum => ItemList.OfType<ProductItem>().Where(i => !i.Deleted).Sum(i => i.Price * i.Amount);
    }

    /// <summary>
    /// Records changes; SubmitChanges applies them to the host's orders.
    /// </summary>
    public class EditSession : IEditSession
    {
        public List<Action<FrontHost>> Changes { get; } = new List<Action<FrontHost>>();
        public HashSet<Guid> OrderIds { get; } = new HashSet<Guid>();

        private void Record(IOrder order, Action<Order> change)
        {
            OrderIds.Add(order.Id);
            Changes.Add(host => change(host.Orders.First(o => o.Id == order.Id)));
        }

        public INewPaymentItemStub AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order)
        {
            var item = new PaymentItem { Type = paymentType, Sum = sum };
            Record(order, o => o.PaymentList.Add(item));
            return item;
        }

        public void ChangePaymentItemSum(decimal sum, decimal? tipsSum, decimal? processedSum, IPaymentItemStub paymentItem, IOrder order)
        {
            Record(order, o => o.PaymentList.OfType<PaymentItem>().First(p => p.Id == paymentItem.Id).Sum = sum);
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order)
        {
            Record(order, o => o.PaymentList.RemoveAll(p => p.Id == paymentItem.Id));
        }

        public INewOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuestItem guest)
        {
            var item = new ProductItem { Product = product, Amount = amount, Price = product.Price };
            Record(order, o => o.ItemList.Add(item));
            return item;
        }

        public void ChangeOrderItemPrice(decimal price, INewOrderProductItemStub orderItem, IOrder order)
        {
            Record(order, o => o.ItemList.OfType<ProductItem>().First(i => i.Id == orderItem.Id).Price = price);
        }
    }

    public class FrontHost : IOperationService, INotificationService, IIntegrationService, ILog, IViewManager, ICredentials, IRestaurant, IReceiptPrinter
    {
        private class PaymentDataContext : IPaymentDataContext
        {
            private string _data;
            public void SetRollbackData(string data) => _data = data;
            public string GetRollbackData() => _data;
        }

        private readonly FrontData _data;
        private readonly string _dataDirectory;
        private readonly TextWriter _out;
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<Tuple<IOrder, Guid[]>> _orderSplitted = new Subject<Tuple<IOrder, Guid[]>>();
        private IPaymentProcessor _processor;
        private IFrontPlugin _plugin;
        private int _lastNumber;

        public FrontHost(FrontData data, string dataDirectory, TextReader input, TextWriter output)
        {
            _data = data;
            _dataDirectory = dataDirectory;
            Input = input;
            _out = output;
        }

        /// <summary>
        /// Where the input dialog reads its answer: the line after the command that opened it.
        /// </summary>
        public TextReader Input { get; set; }
        public List<Order> Orders { get; } = new List<Order>();
        /// <summary>
        /// Every error and notice shown, in order.
        /// </summary>
        public List<string> Messages { get; } = new List<string>();

        public void StartPlugin()
        {
            PluginContext.Log = this;
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
            _plugin = new SyveTorPlugin();
        }

        public void StopPlugin()
        {
            _plugin?.Dispose();
            _plugin = null;
        }

        /// <summary>
        /// Runs one command line and prints what it did; returns false on "quit".
        /// </summary>
        public bool Execute(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return true;
            try
            {
                switch (words[0])
                {
                    case "quit":
                        return false;
                    case "order":
                        var order = new Order { Number = ++_lastNumber, Waiter = _data.Waiter };
                        foreach (var word in words.Skip(1))
                        {
                            var parts = word.Split('x');
                            var product = FindProduct(parts[0]);
                            order.ItemList.Add(new ProductItem { Product = product, Price = product.Price, Amount = parts.Length > 1 ? decimal.Parse(parts[1], CultureInfo.InvariantCulture) : 1 });
                        }
                        Orders.Add(order);
                        _out.WriteLine($"order {order.Number} id {order.Id} guest {order.Guests[0].Id} sum {order.ResultSum}");
                        Changed(order);
                        break;
                    case "show":
                        Show(FindOrder(words[1]));
                        break;
                    case "pay":
                        if (words.Length > 2)
                            PayOther(FindOrder(words[1]), words[2], decimal.Parse(words[3], CultureInfo.InvariantCulture));
                        else
                            Pay(FindOrder(words[1]));
                        break;
                    case "split":
                        Split(FindOrder(words[1]), int.Parse(words[2]));
                        break;
                    case "close":
                    case "delete":
                        var target = FindOrder(words[1]);
                        target.Status = words[0] == "close" ? OrderStatus.Closed : OrderStatus.Deleted;
                        _out.WriteLine($"order {target.Number}: {target.Status}");
                        Changed(target);
                        break;
                    default:
                        _out.WriteLine("unknown command: " + words[0]);
                        break;
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                _out.WriteLine("bad command: " + e.Message);
            }
            return true;
        }

        private Product FindProduct(string number) =>
            _data.Products.FirstOrDefault(p => p.Number == number) ?? throw new ArgumentException("no product " + number);

        private Order FindOrder(string number) =>
            Orders.FirstOrDefault(o => o.Number.ToString() == number) ?? throw new ArgumentException("no order " + number);

        private void Changed(Order order) => _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));

        private void Show(Order order)
        {
            _out.WriteLine($"order {order.Number} id {order.Id} {order.Status} guest {order.Guests[0].Id}");
            foreach (var item in order.ItemList.OfType<ProductItem>().Where(i => !i.Deleted))
                _out.WriteLine($"  {item.Product.Number} {item.Product.Name} x{item.Amount} @ {item.Price}");
            foreach (var payment in order.PaymentList)
                _out.WriteLine($"  paid {payment.Type.Name} {payment.Sum}");
            _out.WriteLine($"  sum {order.ResultSum}");
        }

        /// <summary>
        /// A cashier adding a SyveTor payment: the processor collects the guest's code, then hears
        /// of the payment item added with sum 0.
        /// </summary>
        private void Pay(Order order)
        {
            var type = GetActivePaymentTypes(_processor).First();
            var context = new PaymentDataContext();
            try
            {
                _processor.CollectData(order.Id, type.Id, _data.Waiter, this, this, context);
            }
            catch (PaymentActionFailedException e)
            {
                _out.WriteLine("payment failed: " + e.Message);
                return;
            }
            var item = new PaymentItem { Type = type, Sum = 0 };
            order.PaymentList.Add(item);
            Changed(order);
            _processor.OnPaymentAdded(order, item, _data.Waiter, this, this, this, context);
            Show(order);
        }

        private void PayOther(Order order, string typeName, decimal sum)
        {
            var type = _data.PaymentTypes.FirstOrDefault(t => t.Name == typeName) ?? throw new ArgumentException("no payment type " + typeName);
            order.PaymentList.Add(new PaymentItem { Type = type, Sum = sum });
            Changed(order);
            Show(order);
        }

        /// <summary>
        /// Splits by cash registers: the first K items and the payments go to one new order, the
        /// rest to another; the original leaves the list.
        /// </summary>
        private void Split(Order original, int count)
        {
            var first = new Order { Number = ++_lastNumber, Waiter = original.Waiter };
            var second = new Order { Number = ++_lastNumber, Waiter = original.Waiter };
            first.ItemList.AddRange(original.ItemList.Take(count));
            first.PaymentList.AddRange(original.PaymentList);
            second.ItemList.AddRange(original.ItemList.Skip(count));
            Orders.Add(first);
            Orders.Add(second);
            Orders.Remove(original);
            _out.WriteLine($"order {original.Number} split into {first.Number} (sum {first.ResultSum}) and {second.Number} (sum {second.ResultSum})");
            _orderSplitted.OnNext(Tuple.Create<IOrder, Guid[]>(original, new[] { first.Id, second.Id }));
            Changed(first);
            Changed(second);
        }

        // IOperationService

        public void RegisterPaymentSystem(IPaymentProcessor paymentProcessor) => _processor = paymentProcessor;

        public IEnumerable<IPaymentType> GetActivePaymentTypes(IPaymentProcessor paymentProcessor) =>
            _data.PaymentTypes.Where(t => t.PaymentSystemKey != null && t.PaymentSystemKey == paymentProcessor?.PaymentSystemKey).ToList();

        public IEnumerable<IProduct> GetActiveProducts() => _data.Products;

        public void AddErrorMessage(string message, string source, TimeSpan? timeout = null) => Show("ERROR: " + message);

        public void AddNotificationMessage(string message, string source, TimeSpan? timeout = null) => Show("NOTICE: " + message);

        private void Show(string message)
        {
            Messages.Add(message);
            _out.WriteLine(message);
        }

        public IOrder GetOrderById(Guid orderId) => Orders.FirstOrDefault(o => o.Id == orderId);

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            var session = (EditSession)editSession;
            session.Changes.ForEach(change => change(this));
            foreach (var id in session.OrderIds)
                Changed(Orders.First(o => o.Id == id));
        }

        public ICredentials AuthenticateByPin(string pin) => this;

        public IRestaurant GetHostRestaurant() => this;

        public string Name => _data.Restaurant;

        // INotificationService

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;

        public IObservable<Tuple<IOrder, Guid[]>> OrderSplittedByCashRegisters => _orderSplitted;

        // IIntegrationService

        public string GetDataStorageDirectoryPath()
        {
            Directory.CreateDirectory(_dataDirectory);
            return _dataDirectory;
        }

        // ILog: appends to plugin.log in the data directory.

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void InfoFormat(string format, params object[] args) => Write("INFO", string.Format(format, args));
        public void ErrorFormat(string format, params object[] args) => Write("ERROR", string.Format(format, args));

        private void Write(string level, string message)
        {
            lock (_dataDirectory)
            {
                File.AppendAllText(Path.Combine(GetDataStorageDirectoryPath(), "plugin.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }

        // IViewManager: the answer is the next input line: "qr TEXT", "card TRACK2", "code DIGITS",
        // or an empty line for a cancelled dialog.

        public InputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings)
        {
            _out.WriteLine($"DIALOG: {title} ({hint}) - answer qr TEXT, card TRACK2, code DIGITS or an empty line");
            var answer = Input.ReadLine()?.Trim() ?? "";
            var space = answer.IndexOf(' ');
            var kind = space < 0 ? answer : answer.Substring(0, space);
            var text = space < 0 ? null : answer.Substring(space + 1);
            switch (kind)
            {
                case "qr":
                    return new BarcodeInputDialogResult(text);
                case "card":
                    return new CardInputDialogResult(text);
                case "code":
                    return new StringInputDialogResult(text);
                default:
                    return null;
            }
        }
    }
}
