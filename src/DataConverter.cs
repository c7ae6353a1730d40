/*
 * Flattens an order into the list of MenuItem objects that the cloud requests carry. Combos are
 * handled first: each becomes one item named after the combo, its members become that item's
 * modifiers, and their ids are remembered so the second pass over order.Items skips them. The
 * second pass converts the remaining non-deleted product and compound items, copying their
 * modifiers, and only logs any other kind. An item gets a copy of a gift discount when gifts holds
 * its key and its actual price equals the price Utils.CalculateGiftPrice computes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using IEntity = Resto.Front.Api.Data.Common.IEntity;
using Resto.Front.Api.SyveTor.Data;
namespace Resto.Front.Api.SyveTor
{
    internal class DataConverter
    {
        /// <summary>
        /// gifts is looked up by combo name for combos and by product number for all other items,
        /// with exact-key matching.
        /// </summary>
        public static List<Data.MenuItem> ConvertItemsFromOrder(IOrder order, Dictionary<string, Discount> gifts)
        {
            var result = new List<Data.MenuItem>();
            // Collects the order item ids of every combo member so the main loop can skip them.
            var comboMemberIds = new List<Guid>();

            if (order.Combos != null && order.Combos.Count > 0)
            {
                foreach (var combo in order.Combos)
                {
                    // Example: a combo grouping items A and B adds both ids here, so the result
                    // holds one combo item with two modifiers rather than three separate items.
                    comboMemberIds.AddRange(combo.OrderRootItemsByGroups.Select(a => a.Value));
                    var item = new MenuItem
                    {
                        ItemId = combo.Name,
                        Title = combo.Name,
                        Price = combo.Price,
                        Quantity = combo.Amount,
                        Modifiers = new List<Modifier>(),
                        Discounts = new List<Discount>()
                    };
                    // For a combo the gift price is computed from the combo price itself and then
                    // compared with that same combo price.
                    if (gifts.ContainsKey(combo.Name) && combo.Price == Utils.CalculateGiftPrice(gifts[combo.Name], combo.Price))
                    {
                        // The discount fields are copied into a new Discount object for each item,
                        // so items do not share the dictionary's Discount instance.
                        item.Discounts.Add(new Discount()
                        {
                            DiscountId = gifts[combo.Name].DiscountId,
                            Type = gifts[combo.Name].Type,
                            Value = gifts[combo.Name].Value
                        });
                    }
                    foreach (var pair in combo.OrderRootItemsByGroups)
                    {
                        // Members are looked up by id among all root items of the order.
                        var memberItem = order.Items.FirstOrDefault(a => a.Id == pair.Value);
                        if (memberItem is IOrderProductItem)
                        {
                            var modifier = memberItem as IOrderProductItem;
                            // A combo member's modifier takes the order item's own Price, while
                            // other modifiers below take the product list price.
                            item.Modifiers.Add(new Modifier()
                            {
                                ItemId = modifier.Product.Number,
                                Title = modifier.Product.Name,
                                Price = modifier.Price,
                                Quantity = modifier.Amount
                            });
                        }
                        else
                        {
                            // A member that is not a product item is logged and left out of the
                            // modifiers, but the combo item is still added.
                            PluginContext.Log.ErrorFormat("Unknown type {0}", memberItem.GetType().Name);
                        }
                    }
                    result.Add(item);
                }
            }
            foreach (IOrderRootItem rootItem in order.Items)
            {
                // Deleted items are dropped before any other check.
                if (!rootItem.Deleted)
                {
                    // Items already emitted as combo modifiers are skipped so they are not counted
                    // twice.
                    if (comboMemberIds.Contains(rootItem.Id)) { continue; }
                    if (rootItem is IOrderProductItem)
                    {
                        var orderitem = rootItem as IOrderProductItem;
                        // The item reports the product list price, while the gift check below
                        // compares the order item's actual price with the gift price computed from
                        // the list price. Example: list price 100, and a gift that yields 0; an
                        // order price of 0 attaches the discount and the item still reports 100.
                        var item = new MenuItem()
                        {
                            ItemId = orderitem.Product.Number,
                            Title = orderitem.Product.Name,
                            Price = orderitem.Product.Price,
                            Quantity = orderitem.Amount,
                            Modifiers = new List<Modifier>(),
                            Discounts = new List<Discount>()
                        };
                        foreach (var modifier in orderitem.AssignedModifiers)
                        {
                            // Assigned modifiers also report their product list price and their
                            // own amount.
                            item.Modifiers.Add(new Modifier() { ItemId = modifier.Product.Number, Title = modifier.Product.Name, Price = modifier.Product.Price, Quantity = modifier.Amount });
                        }
                        if (gifts.ContainsKey(orderitem.Product.Number) && orderitem.Price == Utils.CalculateGiftPrice(gifts[orderitem.Product.Number], orderitem.Product.Price))
                        {
                            item.Discounts.Add(new Discount()
                            {
                                DiscountId = gifts[orderitem.Product.Number].DiscountId,
                                Type = gifts[orderitem.Product.Number].Type,
                                Value = gifts[orderitem.Product.Number].Value
                            });
                        }
                        result.Add(item);
                    }
                    else if (rootItem is IOrderCompoundItem)
                    {
                        // Stays null when a compound has neither component, and then nothing is
                        // added for it.
                        MenuItem item = null;
                        var compound = rootItem as IOrderCompoundItem;
                        if (compound.PrimaryComponent != null)
                        {
                            // Quantity is fixed at 1; the compound item's own amount is not read.
                            item = new MenuItem()
                            {
                                ItemId = compound.PrimaryComponent.Product.Number,
                                Title = compound.PrimaryComponent.Product.Name,
                                Price = compound.PrimaryComponent.Product.Price,
                                Quantity = 1,
                                Modifiers = new List<Modifier>(),
                                Discounts = new List<Discount>()
                            };
                            if (gifts.ContainsKey(compound.PrimaryComponent.Product.Number) && compound.PrimaryComponent.Price == Utils.CalculateGiftPrice(gifts[compound.PrimaryComponent.Product.Number], compound.PrimaryComponent.Product.Price))
                            {
                                item.Discounts.Add(new Discount()
                                {
                                    DiscountId = gifts[compound.PrimaryComponent.Product.Number].DiscountId,
                                    Type = gifts[compound.PrimaryComponent.Product.Number].Type,
                                    Value = gifts[compound.PrimaryComponent.Product.Number].Value
                                });
                            }
                            if (compound.PrimaryComponent.Modifiers.Count > 0)
                            {
                                foreach (var modifier in compound.PrimaryComponent.Modifiers)
                                {
                                    item.Modifiers.Add(new Modifier()
                                    {
                                        ItemId = modifier.Product.Number,
                                        Title = modifier.Product.Name,
                                        Price = modifier.Product.Price,
                                        Quantity = modifier.Amount
                                    });
                                }
                            }
                        }

                        // The secondary component is used only when there is no primary one.
                        if (compound.PrimaryComponent == null && compound.SecondaryComponent != null)
                        {
                            item = new MenuItem()
                            {
                                ItemId = compound.SecondaryComponent.Product.Number,
                                Title = compound.SecondaryComponent.Product.Name,
                                Price = compound.SecondaryComponent.Product.Price,
                                Quantity = 1,
                                Modifiers = new List<Modifier>(),
                                Discounts = new List<Discount>()
                            };
                            if (gifts.ContainsKey(compound.SecondaryComponent.Product.Number) && compound.SecondaryComponent.Price == Utils.CalculateGiftPrice(gifts[compound.SecondaryComponent.Product.Number], compound.SecondaryComponent.Product.Price))
                            {
                                item.Discounts.Add(new Discount()
                                {
                                    DiscountId = gifts[compound.SecondaryComponent.Product.Number].DiscountId,
                                    Type = gifts[compound.SecondaryComponent.Product.Number].Type,
                                    Value = gifts[compound.SecondaryComponent.Product.Number].Value
                                });
                            }
                            if (compound.SecondaryComponent.Modifiers?.Count > 0)
                            {
                                foreach (var modifier in compound.SecondaryComponent.Modifiers)
                                {
                                    item.Modifiers.Add(new Modifier()
                                    {
                                        ItemId = modifier.Product.Number,
                                        Title = modifier.Product.Name,
                                        Price = modifier.Product.Price,
                                        Quantity = modifier.Amount
                                    });
                                }
                            }
                        }
                        // Common modifiers are appended after the chosen component's own
                        // modifiers, and only when a component was found.
                        if (item != null)
                        {
                            foreach (var modifier in compound.CommonModifiers)
                            {
                                item.Modifiers.Add(new Modifier()
                                {
                                    ItemId = modifier.Product.Number,
                                    Title = modifier.Product.Name,
                                    Price = modifier.Product.Price,
                                    Quantity = modifier.Amount
                                });
                            }
                            result.Add(item);
                        }
                    }
                    else
                    {
                        // Root items of any other type are logged with id and type name and left
                        // out of the result.
                        PluginContext.Log.Info(rootItem.Id.ToString() + " " + rootItem.GetType().FullName);
                    }
                }
            }
            // Combo items come first, then the remaining items in order.Items order.
            return result;
        }
    }
}
