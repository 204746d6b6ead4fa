// Stand-in for SailPlay's server, a hosted loyalty service that can't be had here: an HTTP server on loopback that
// answers the two calls that Clients.SailPlay makes, computed from the request and from sailplay.json
// (guests with their confirmed points, gift SKUs, a percent discount by SKU, an accrual percent).
using Clients.SailPlay;
using Clients.SailPlay.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace SailPlay
{
    public sealed class SailPlayServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly JsonNode _data =
            JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sailplay.json")));

        public SailPlayServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = $"http://127.0.0.1:{((IPEndPoint) probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Address);
            _listener.Start();
            Task.Run(Serve);
        }

        public string Address { get; }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var request = JsonNode.Parse(context.Request.InputStream);
                var answer = context.Request.Url.AbsolutePath == "/calc" ? Calc(request) : GetUserInfo(request);
                context.Response.ContentType = "application/json";
                context.Response.Close(JsonSerializer.SerializeToUtf8Bytes(answer, SailPlayClient.Options), false);
            }
        }

        /// <summary>
        /// The token in the request is never checked here, whereas SailPlay's API refuses a call
        /// whose token it doesn't accept.
        /// </summary>
        private object Calc(JsonNode request)
        {
            var products = request["cart"].Deserialize<List<Product>>(SailPlayClient.Options);
            var phone = (string) request["phone"];
            if (products.Count == 0 || phone != null && _data["users"][phone] == null)
            {
                return new { Status = "error" };
            }

            var cart = new Cart();
            var points = (decimal) request["points"];
            foreach (var product in products)
            {
                var price = product.Price * product.Quantity;
                var position = new CartPosition { Price = price, NewPrice = price, Product = product };
                if (_data["gifts"].AsArray().Any(sku => (string) sku == product.Sku))
                {
                    position.NewPrice = 0;
                    cart.TextBlocks[$"gift-{product.Sku}"] = $"Подарок: {product.Name}";
                }
                else if (_data["discounts"][product.Sku] is JsonNode percent)
                {
                    position.NewPrice = price * (100 - (decimal) percent) / 100;
                    cart.TextBlocks[$"discount-{product.Sku}"] = $"Скидка {percent}% на {product.Name}";
                }

                position.Discount = price - position.NewPrice;
                position.DiscountPoints = Math.Min(points, position.NewPrice);
                points -= position.DiscountPoints;
                cart.Positions.Add(position);
            }

            cart.TotalPoints = Math.Round(cart.Positions.Sum(item => item.NewPrice - item.DiscountPoints) *
                (decimal) _data["accrual_percent"] / 100);
            return new { Status = "ok", Cart = cart };
        }

        private object GetUserInfo(JsonNode request)
        {
            var confirmed = _data["users"][(string) request["phone"]];
            return confirmed == null
                ? new { Status = "error" }
                : new { Status = "ok", Points = new Points { Confirmed = (decimal) confirmed } };
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
