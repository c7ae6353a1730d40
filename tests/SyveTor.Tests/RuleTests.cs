/*
 * Tests the rules below the jobs directly. ConvertItemsFromOrder is given hand-built OrderDTOs
 * with a dictionary of gift discounts keyed by product number, and its output is checked item by
 * item. A hosted order checks the gift minimum, and the Nancy module's route is invoked with a
 * built context and no HTTP listener at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Nancy;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.SyveTor.Data;
using Resto.Front.Api.SyveTor.Host;
using Xunit;

namespace Resto.Front.Api.SyveTor.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: how an order is reported, the gift minimum, and the Nancy
    /// form of the waiter handler.
    /// </summary>
    public class RuleTests : HostTest
    {
        /// <summary>
        /// Modifier, Component, Compound and Combo are minimal implementations of the front API
        /// interfaces, so that an OrderDTO can hold compound items and combos without a running
        /// host.
        /// </summary>
        private class Modifier : IOrderModifierItem
        {
            public IProduct Product { get; set; }
            public decimal Amount { get; set; }
        }

        private class Component : IOrderCompoundItemComponent
        {
            public IProduct Product { get; set; }
            public decimal Price { get; set; }
            public IReadOnlyList<IOrderModifierItem> Modifiers { get; set; } = new List<IOrderModifierItem>();
        }

        private class Compound : IOrderCompoundItem
        {
            /// <summary>
            /// A fresh Id for each instance, so that no two compound items share an id.
            /// </summary>
            public Guid Id { get; } = Guid.NewGuid();
            public bool Deleted { get; set; }
            public IOrderCompoundItemComponent PrimaryComponent { get; set; }
            public IOrderCompoundItemComponent SecondaryComponent { get; set; }
            public IReadOnlyList<IOrderModifierItem> CommonModifiers { get; set; } = new List<IOrderModifierItem>();
        }

        private class Combo : IOrderCombo
        {
            public string Name { get; set; }
            public decimal Price { get; set; }
            public int Amount { get; set; }
            public IReadOnlyDictionary<Guid, Guid> OrderRootItemsByGroups { get; set; }
        }

        private static Product Product(string number, decimal price) => new Product { Number = number, Name = "Dish " + number, Price = price };

        /// <summary>
        /// Amount 1 and a price equal to the menu price; tests change Price or Amount afterwards to
        /// build the case they need.
        /// </summary>
        private static ProductItem Item(string number, decimal price) => new ProductItem { Product = Product(number, price), Amount = 1, Price = price };

        [Fact]
        public void OrderItemsReportCombosOnceSkipDeletedAndTakeOneCompoundComponent()
        {
            var soup = Item("1", 100);
            var bread = Item("2", 20);
            var deleted = Item("3", 70);
            deleted.Deleted = true;
            // Both halves are priced, and the modifier is common to the whole item.
            var halves = new Compound
            {
                PrimaryComponent = new Component { Product = Product("4", 300), Price = 300 },
                SecondaryComponent = new Component { Product = Product("5", 300), Price = 300 },
                CommonModifiers = new List<IOrderModifierItem> { new Modifier { Product = Product("6", 50), Amount = 1 } }
            };
            // No primary component, so only the secondary one can be reported.
            var secondaryOnly = new Compound { SecondaryComponent = new Component { Product = Product("7", 280), Price = 280 } };
            var weighed = Item("8", 400);
            weighed.Amount = 0.35m;
            // The combo refers to soup and bread by their ids.
            var order = new OrderDTO
            {
                Items = new List<IOrderRootItem> { soup, bread, deleted, halves, secondaryOnly, weighed },
                Combos = new List<IOrderCombo> { new Combo { Name = "Lunch", Price = 110, Amount = 1, OrderRootItemsByGroups = new Dictionary<Guid, Guid> { { Guid.NewGuid(), soup.Id }, { Guid.NewGuid(), bread.Id } } } }
            };

            // The empty gift dictionary means no item gets a discount.
            var items = DataConverter.ConvertItemsFromOrder(order, new Dictionary<string, Discount>());

            // Soup and bread fold into Lunch, the deleted item is dropped, halves is reported as
            // its primary 4, secondaryOnly as 7, and weighed as 8; the combo comes first.
            Assert.Equal(new[] { "Lunch", "4", "7", "8" }, items.Select(i => i.ItemId));
            // A weighed amount is kept as a fractional quantity.
            Assert.Equal(0.35m, items[3].Quantity);
            Assert.Equal(new[] { "1", "2" }, items[0].Modifiers.Select(m => m.ItemId));
            // The compound's common modifier 6 goes to the component that is reported.
            Assert.Equal(new[] { "6" }, items[1].Modifiers.Select(m => m.ItemId));
            Assert.Empty(items[2].Modifiers);
        }

        [Fact]
        public void GiftDiscountIsReportedOnlyAtTheGiftPrice()
        {
            // 3001 carries a fixed-price discount of 10.
            var gifts = new Dictionary<string, Discount> { { "3001", new Discount { DiscountId = "GIFT", Type = Discount.TypeEnum.fixedPrice, Value = 10 } } };
            var atGiftPrice = Item("3001", 250);
            // Priced at the discount's value, so this one counts as the gift.
            atGiftPrice.Price = 10;
            // Left at the full price of 250, so it counts as an ordinary sale.
            var atFullPrice = Item("3001", 250);

            var items = DataConverter.ConvertItemsFromOrder(new OrderDTO { Items = new List<IOrderRootItem> { atGiftPrice, atFullPrice } }, gifts);

            Assert.Equal("GIFT", Assert.Single(items[0].Discounts).DiscountId);
            Assert.Empty(items[1].Discounts);
        }

        [Fact]
        public void GiftBelowTheMinimumSumIsNotAddedAndTheErrorNamesIt()
        {
            var host = Start();
            // A single 1001 makes an order too small for the gift.
            var order = OrderAndPay(host, "1001", "qr GUEST-ANNA");

            Assert.DoesNotContain(order.ItemList.OfType<ProductItem>(), i => i.Product.Number == "3001");
            var errors = host.Messages.Where(m => m.StartsWith("ERROR")).ToList();
            // Exactly two errors, and each of them names the gift 3001.
            Assert.Equal(2, errors.Count);
            Assert.All(errors, e => Assert.Contains("3001", e));
        }

        [Fact]
        public void NancyWaiterRouteAnswersInternalServerErrorForAnUnknownOrder()
        {
            Start();
            // Property names match IikoWaiterRequest, and the order id is random, so no order is
            // found.
            var body = Encoding.UTF8.GetBytes($"{{\"OrderId\": \"{Guid.NewGuid()}\", \"ClientId\": \"{Guid.NewGuid()}\", \"QrCode\": \"1111\"}}");
            var module = new IikoWaiterHandlerModule { Context = new NancyContext { Request = new Request { Body = new MemoryStream(body) } } };

            // The "/" POST route is called directly with null parameters, and its result is cast
            // to Response.
            var response = (Response)module.PostRoutes["/"](null);

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        }
    }
}
