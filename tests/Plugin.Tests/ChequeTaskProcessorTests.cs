/*
 * Runs the plug-in end to end. xUnit builds a new instance per test, so each test gets its own
 * local SailPlay server and an in-memory till with three products, and rewrites settings.json with
 * that server's address. Tests then add orders, load SailPlayPlugin and call its one registered
 * cheque processor, checking the printed markup, split-order balances, live settings changes and
 * failures. All tests share settings.json and the cache folder in the output directory.
 */
using Plugin.App;
using Plugin.App.Models;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using SailPlay;
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Plugin.Tests
{
    public sealed class ChequeTaskProcessorTests : IDisposable
    {
        private const string Phone = "79990000001";
        private readonly SailPlayServer _sailPlay = new SailPlayServer();
        private readonly InMemoryOperationService _host = new InMemoryOperationService();

        public ChequeTaskProcessorTests()
        {
            WriteSettings(false, true);
            foreach (var name in new[] { "Пицца", "Паста", "Тирамису" })
            {
                // Numbers come out 1, 2 and 3, which serve as SKUs unless settings.json turns
                // SkuFromProductId on.
                _host.Products.Add(new Product { Id = Guid.NewGuid(), Number = $"{_host.Products.Count + 1}", Name = name });
            }
        }

        [Fact]
        public void OrderChequeGetsSailPlayBlock()
        {
            var order = AddOrder(Phone, 100, 40, 1, 2, 1);
            var plugin = _host.LoadPlugin<SailPlayPlugin>();

            // Balances read 500 before, 43 accrued, 100 spent and 443 after, since 500 - 100 + 43
            // = 443.
            Assert.Equal("<left><line /><left>Подробнее о заказе:</left><left>Скидка 10% на Паста</left><np />" +
                         "<left>Подарок: Тирамису</left><line /><left>Подарки:</left><left> Тирамису</left><line />" +
                         "<pair left=\"Списано бонусов:\" right=\"-100\" /><pair left=\"Скидка по акциям:\" right=\"-40.00\" />" +
                         "<pair left=\" Паста\" right=\"-40.00\" /><pair left=\" Тирамису\" right=\"-150.00\" /><line />" +
                         "<pair left=\"Итого скидка:\" right=\"-140.00\" /><line />" +
                         "<pair left=\"Бонусов (до операции):\" right=\"500\" /><pair left=\"Накоплено бонусов:\" right=\"43\" />" +
                         "<pair left=\"Списано бонусов:\" right=\"100\" /><line />" +
                         "<pair left=\"Бонусов (после операции):\" right=\"443\" /></left>",
                Markup(Cheque(order)).ToString(SaveOptions.DisableFormatting));
            // Disposing the plug-in must take its processor off the till.
            plugin.Dispose();
            Assert.Empty(_host.ChequeTaskProcessors);
        }

        [Fact]
        public void SplitOrderChequesShareAccrualAndCarryBalance()
        {
            var first = AddOrder(Phone, 100, 0, 1);
            // The first child pays 100 points for a pizza at 600; the second has two pastas, 400
            // in all, and a discount of 40.
            var second = AddOrder(Phone, 0, 40, 0, 2);
            var parentId = Guid.NewGuid();
            // Written to the cache folder the plug-in uses when its assembly sits in the output
            // directory.
            new LocalCacheService(Path.Combine(AppContext.BaseDirectory, "cache"))
                .Insert("order", new SailPlayOrder { ChildOrderIds = { first.Id, second.Id } }, parentId);
            _host.ExternalData[(first.Id, "parentId")] = _host.ExternalData[(second.Id, "parentId")] = $"{parentId}";
            using var plugin = _host.LoadPlugin<SailPlayPlugin>();

            // Both children go into one calc with the same pizza, pastas and 100 points as the
            // first test, so 43 accrues, shared 600:400 as 26 and 17. The second cheque starts at
            // 400, the guest's 500 less the 100 spent, and ends at 443, the first cheque's 426
            // plus 17.
            Assert.Equal(new[] { "500", "26", "100", "426" }, Balance(Cheque(first)));
            Assert.Equal(new[] { "400", "17", "0", "443" }, Balance(Cheque(second)));
        }

        [Fact]
        public void SettingsTurnBlockOffAndFileChangesApplyToNextCheque()
        {
            var order = AddOrder(Phone, 0, 0, 1);
            WriteSettings(false, false);
            using var plugin = _host.LoadPlugin<SailPlayPlugin>();
            Assert.Null(Cheque(order).AfterCheque);

            // The loaded plug-in takes up file changes with a delay, so each change is awaited by
            // polling rather than checked at once.
            WriteSettings(false, true);
            Assert.True(WaitFor(() => Cheque(order).AfterCheque != null));
            WriteSettings(true, true);
            Assert.True(WaitFor(() => Cheque(order).AfterCheque == null));
        }

        [Fact]
        public void FailuresGiveWhatTheProcessorHandles()
        {
            // A phone the server doesn't know makes the whole result null.
            var unknownGuest = AddOrder("70000000000", 0, 0, 1);
            // With no phone the cheque still prints, but without the balance lines.
            var noGuest = AddOrder(null, 0, 0, 1);
            using var plugin = _host.LoadPlugin<SailPlayPlugin>();

            Assert.Null(Cheque(unknownGuest));
            Assert.DoesNotContain("Бонусов", Markup(Cheque(noGuest)).ToString());
            // An order never added to the till gives no AfterCheque.
            Assert.Null(Cheque(new Order { Id = Guid.NewGuid() }).AfterCheque);
        }

        private Order AddOrder(string phone, decimal points, decimal discount, params decimal[] amounts)
        {
            // Amounts pair with products and prices by index, and zero amounts add no item, so
            // amounts 0, 2 give two pastas only.
            var prices = new[] { 600m, 200m, 150m };
            // Points go in as a payment typed SailPlay and count only if settings.json names that
            // type as PointsPaymentTypeName.
            var order = new Order
            {
                Id = Guid.NewGuid(),
                Payments = { new Payment { TypeName = "SailPlay", Sum = points } },
                DiscountSum = discount
            };
            order.Items.AddRange(amounts
                .Select((amount, index) => new OrderItem { Product = _host.Products[index], Amount = amount, Price = prices[index] })
                .Where(item => item.Amount > 0));
            _host.Orders.Add(order);
            // No phone means no entry, so the in-memory read throws and SafeExternalDataService
            // turns that into null.
            if (phone != null)
            {
                _host.ExternalData[(order.Id, "phone")] = phone;
            }

            return order;
        }

        private BeforeDoCheckActionResult Cheque(Order order)
        {
            return _host.ChequeTaskProcessors.Single().BeforeDoCheckAction(
                new ChequeTask { OrderId = order.Id, OrderNumber = order.Number }, null, null, null);
        }

        private static XElement Markup(BeforeDoCheckActionResult result)
        {
            return result.AfterCheque.Single().Markup;
        }

        private static string[] Balance(BeforeDoCheckActionResult result)
        {
            // The last four pairs are the balances before, accrued, spent and after.
            return Markup(result).Elements("pair").TakeLast(4).Select(pair => pair.Attribute("right").Value).ToArray();
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms for up to 10 seconds and gives false on timeout.
            return SpinWait.SpinUntil(() =>
            {
                Thread.Sleep(100);
                return condition();
            }, 10000);
        }

        private void WriteSettings(bool pluginDisabled, bool printAdditionalInformation)
        {
            var path = Path.Combine(AppContext.BaseDirectory, "settings.json");
            // Other settings in the file keep their values.
            var settings = JsonNode.Parse(File.ReadAllText(path));
            settings["SailPlayAddress"] = _sailPlay.Address;
            settings["PluginDisabled"] = pluginDisabled;
            settings["PrintAdditionalInformation"] = printAdditionalInformation;
            File.WriteAllText(path, settings.ToJsonString());
        }

        public void Dispose()
        {
            _sailPlay.Dispose();
        }
    }
}
