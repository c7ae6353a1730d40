/*
 * Works out gift prices from discounts, abbreviates time zone names, and saves and loads the
 * plugin's order flow state. The state sits in two JSON files in the plugin data storage
 * directory. The main file holds transaction ids, gift barcodes, discounts and tracked orders,
 * while the split info is kept out of it by JsonIgnore and written to its own file. Loading turns
 * unreadable or empty content into empty data. It also drops split entries older than the
 * retention window, saving again after removals or a failed split file.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.SyveTor.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Resto.Front.Api.SyveTor
{
    public static class Utils
    {
        /// <summary>
        /// Example for percent: 20 on a price of 250 gives 250 - 250/100*20 = 200. Exactly 100
        /// percent uses the configured GiftPrice instead of zero, and fixedPrice ignores the item
        /// price. An unknown type is logged and throws ArgumentException.
        /// </summary>
        public static decimal CalculateGiftPrice(Discount Discount, decimal itemPrice)
        {
            decimal giftPrice;
            switch (Discount.Type)
            {
                case Discount.TypeEnum.percent:
                    if (Discount.Value != 100) giftPrice = itemPrice - itemPrice / 100 * Discount.Value;
                    else giftPrice = Properties.Settings.Default.GiftPrice;
                    break;
                case Discount.TypeEnum.amount:
                    // A discount larger than the item price yields zero, not a negative price.
                    giftPrice = Math.Max(0, itemPrice - Discount.Value);
                    break;
                case Discount.TypeEnum.fixedPrice:
                    giftPrice = Discount.Value;
                    break;
                default:
                    PluginContext.Log.Error("Unknown discount type: " + Discount.Type);
                    throw new ArgumentException();
            }

            return giftPrice;
        }

        /// <summary>
        /// Keeps only the ASCII capital letters of the standard name, e.g. "Pacific Standard Time"
        /// becomes "PST"; a name with no such letters gives an empty string.
        /// </summary>
        public static string ToAbbreviation(this TimeZone theTimeZone)
        {
            var standardNameCapitalLetters =
                Regex.Matches(theTimeZone.StandardName, @"[A-Z]")
                .OfType<Match>()
                .Select(match => match.Value);

            return string.Concat(standardNameCapitalLetters);
        }

        /// <summary>
        /// Every dictionary and set in this state is keyed by order id.
        /// </summary>
        public class OrderFlowData
        {
            [JsonProperty("paymentOrdersTransactionIds")]
            public Dictionary<Guid, string> PaymentOrdersTransactionIds { get; set; }
            [JsonProperty("giftInOrders")]
            public Dictionary<Guid, List<string>/* barcode */> GiftInOrders { get; set; }
            [JsonProperty("giftWithDiscountInOrders")]
            public Dictionary<Guid, Dictionary<string/* barcode */, Discount>> GiftWithDiscountInOrders { get; set; }
            [JsonProperty("trackingOrders")]
            public HashSet<Guid> TrackingOrders { get; set; }
            [JsonIgnore]
            public Utils.SplittedOrdersData SplittedOrdersData { get; set; }
        }

        /// <summary>
        /// Nothing is written if either the state or its split data is null. The main file is
        /// written before the split file, so a failure on the second still leaves the first
        /// updated.
        /// </summary>
        public static void SaveOrdersFlowData(OrderFlowData FlowData)
        {
            if (FlowData == null)
            {
                PluginContext.Log.Error("Can't save empty flow data into JSON files");
                return;
            }

            if (FlowData.SplittedOrdersData == null)
            {
                PluginContext.Log.Error("Can't save empty flow data into JSON files");
                return;
            }

            try
            {
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "syvetor-flow-data.json"), JsonConvert.SerializeObject(FlowData));
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "syvetor-splitted-orders.json"), JsonConvert.SerializeObject(FlowData.SplittedOrdersData));
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Can't save flow data into JSON file: " + e.Message);
            }
        }

        public class SplittedOrdersData
        {
            [JsonProperty("splittedOrders")]
            public HashSet<Info> SplittedOrders { get; set; }

            public SplittedOrdersData() { SplittedOrders = new HashSet<Info>(); }

            public SplittedOrdersData(HashSet<Info> splittedOrders)
            {
                SplittedOrders = splittedOrders;
            }

            /// <summary>
            /// Info does not override equality, so the HashSet compares by reference; removal
            /// during loading works because the items come from the same set.
            /// </summary>
            public class Info
            {
                [JsonProperty("timestamp")]
                public DateTime Added;
                [JsonProperty("originalOrderId")]
                public Guid OriginalOrderId;
                [JsonProperty("splittedOrderIds")]
                public Guid[] SplittedOrderIds;
            }
        }

        public static OrderFlowData LoadOrdersFlowData()
        {
            OrderFlowData flowData = new OrderFlowData { SplittedOrdersData = new SplittedOrdersData() };

            try
            {
                // If the main file is missing or bad, the exception is logged and the default
                // empty state built above is kept.
                flowData = JsonConvert.DeserializeObject<OrderFlowData>(File.ReadAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "syvetor-flow-data.json")));
                if (flowData == null)
                    flowData = new OrderFlowData { SplittedOrdersData = new SplittedOrdersData() };
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Can't load data from JSON file, saving empty: " + e.Message);
            }

            try
            {
                string jsonFile = File.ReadAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "syvetor-splitted-orders.json"));

                flowData.SplittedOrdersData = JsonConvert.DeserializeObject<SplittedOrdersData>(jsonFile);
                if (flowData.SplittedOrdersData == null)
                {
                    flowData.SplittedOrdersData = new SplittedOrdersData();
                }
                else
                {
                    // A file without the "splittedOrders" list loads as empty; one whose list is
                    // null throws, and the exception is caught below and the data reset to empty.
                    PluginContext.Log.Info("Loaded " + flowData.SplittedOrdersData.SplittedOrders.Count + " splitted order info items from datastore");

                    // TimeSpan.Days counts whole days, so 2 days 23 hours gives 2 and is kept,
                    // while 3 days gives 3 and is removed.
                    SplittedOrdersData.Info[] toDelete = flowData.SplittedOrdersData.SplittedOrders
                        .Where(i => DateTime.Now.Subtract(i.Added).Days > 2) // удаляем по описанию - 3 дня
                        .ToArray();

                    if (toDelete.Length > 0)
                    {
                        PluginContext.Log.Info("Removing " + toDelete.Length + " outdated splitted order info items from datastore");

                        foreach (SplittedOrdersData.Info i in toDelete)
                            flowData.SplittedOrdersData.SplittedOrders.Remove(i);

                        // Saves back only when entries were actually removed.
                        SaveOrdersFlowData(flowData);
                    }
                }
                return flowData;
            }
            catch (Exception e)
            {
                // A missing or unreadable split file, as on first run, resets the split data and
                // writes both files.
                PluginContext.Log.Error("Can't load data from JSON file, saving empty: " + e.Message);
                flowData.SplittedOrdersData = new SplittedOrdersData();
                SaveOrdersFlowData(flowData);
                return flowData;
            }
        }
    }
}
