/*
 * Runs the plug-in once outside the till: starts a local SailPlay server, points settings.json at
 * it, fills an in-memory till with three products and one order carrying a guest phone, loads
 * SailPlayPlugin and prints the markup that its cheque processor puts after the cheque.
 */
using Plugin.App;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device.Tasks;
using SailPlay;
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            using var sailPlay = new SailPlayServer();
            var settingsPath = Path.Combine(AppContext.BaseDirectory, "settings.json");
            var settings = JsonNode.Parse(File.ReadAllText(settingsPath));
            settings["SailPlayAddress"] = sailPlay.Address;
            // This has to happen before LoadPlugin, because the plug-in reads settings.json from
            // its assembly's folder, which is the same file when that folder is the base
            // directory; the other settings keep their values.
            File.WriteAllText(settingsPath, settings.ToJsonString());

            var host = new InMemoryOperationService();
            host.Products.Add(new Product { Id = Guid.NewGuid(), Number = "1", Name = "Пицца" });
            host.Products.Add(new Product { Id = Guid.NewGuid(), Number = "2", Name = "Паста" });
            host.Products.Add(new Product { Id = Guid.NewGuid(), Number = "3", Name = "Тирамису" });
            // Items total 600 + 400 + 150 = 1150, with 100 paid in SailPlay points and a discount
            // of 40, the same order as in OrderChequeGetsSailPlayBlock.
            var order = new Order
            {
                Id = Guid.NewGuid(),
                Number = 1,
                Items =
                {
                    new OrderItem { Product = host.Products[0], Amount = 1, Price = 600 },
                    new OrderItem { Product = host.Products[1], Amount = 2, Price = 200 },
                    new OrderItem { Product = host.Products[2], Amount = 1, Price = 150 }
                },
                Payments = { new Payment { TypeName = "SailPlay", Sum = 100 } },
                DiscountSum = 40
            };
            host.Orders.Add(order);
            host.ExternalData[(order.Id, "phone")] = "79990000001";

            using var plugin = host.LoadPlugin<SailPlayPlugin>();
            var result = host.ChequeTaskProcessors.Single().BeforeDoCheckAction(
                new ChequeTask { OrderId = order.Id, OrderNumber = order.Number }, null, null, null);
            Console.WriteLine(result.AfterCheque.Single().Markup);
        }
    }
}
