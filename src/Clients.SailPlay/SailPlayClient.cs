/*
 * Posts JSON requests to SailPlay and reads its answers. Calc and GetUserInfo build an anonymous
 * request with the token and phone. Post serializes it with snake_case names, sends it
 * synchronously to a path under the base address and parses the reply, and IsOk checks the reply's
 * status field. A failed calc gives CalcData with Error and no cart, and a failed user lookup
 * gives null.
 */
using Clients.SailPlay.Enums;
using Clients.SailPlay.Models;
using Clients.SailPlay.ResponceContent;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Clients.SailPlay
{
    /// <summary>Calls SailPlay's API over HTTP with snake_case JSON.</summary>
    public sealed class SailPlayClient
    {
        /// <summary>
        /// Web defaults plus snake_case: TotalPoints maps to total_points and reading ignores case,
        /// but the keys of TextBlocks are left as they are.
        /// </summary>
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        };

        private static readonly HttpClient Http = new HttpClient();

        private readonly Uri _address;
        private readonly string _token;

        public SailPlayClient(string address, string token)
        {
            _address = new Uri(address);
            _token = token;
        }

        public CalcData Calc(IEnumerable<Product> cart, decimal points, string phone)
        {
            var answer = Post("calc", new { Token = _token, Phone = phone, Points = points, Cart = cart });
            return IsOk(answer)
                ? new CalcData { Status = ResponceStatus.Success, Cart = answer["cart"].Deserialize<Cart>(Options) }
                : new CalcData { Status = ResponceStatus.Error };
        }

        public UserData GetUserInfo(string phone)
        {
            var answer = Post("users/info", new { Token = _token, Phone = phone });
            return IsOk(answer) ? answer.Deserialize<UserData>(Options) : null;
        }

        private JsonNode Post(string path, object request)
        {
            var content = new StringContent(JsonSerializer.Serialize(request, Options), Encoding.UTF8, "application/json");
            using var response = Http.Send(new HttpRequestMessage(HttpMethod.Post, new Uri(_address, path)) { Content = content });
            return JsonNode.Parse(response.Content.ReadAsStream());
        }

        private static bool IsOk(JsonNode answer)
        {
            // A missing status field reads as null and counts as failure.
            return (string)answer["status"] == "ok";
        }
    }
}
