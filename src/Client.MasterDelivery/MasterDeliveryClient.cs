/*
 * Wraps the MasterDelivery HTTP API in blocking calls that share one HttpClient with a fixed base
 * address. Every public method goes through Send, which serializes an optional body to JSON, waits
 * for the response, throws MasterDeliveryException on a non-success status and parses the body as
 * a JSON object. CheckOrderStatus reuses GetOrder and keeps only its status.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using Client.MasterDelivery.Enums;
using Client.MasterDelivery.Exceptions;
using Client.MasterDelivery.Interfaces;
using Client.MasterDelivery.Models.Courier;
using Client.MasterDelivery.Models.Order;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Client.MasterDelivery
{
    /// <summary>
    /// Клиент сервиса MasterDelivery по HTTP
    /// </summary>
    public class MasterDeliveryClient : IMasterDeliveryClient
    {
        private readonly HttpClient _httpClient;

        public MasterDeliveryClient(string url)
        {
            // The trailing slash makes relative paths append to the base: a url ending in /api or
            // /api/ both become .../api/, so "orders" resolves to .../api/orders rather than
            // replacing the last segment.
            _httpClient = new HttpClient { BaseAddress = new Uri(url.TrimEnd('/') + "/") };
        }

        public Guid? GetPlaceId(string departmentId)
        {
            // This is the only call that sets notFoundIsNull, so a 404 gives null, which the
            // null-conditionals carry through. A body without "id" also gives null.
            return Send(HttpMethod.Get, "places?departmentId=" + Uri.EscapeDataString(departmentId), null, true)?["id"]
                ?.ToObject<Guid?>();
        }

        public Guid? CreateOrder(OrderRequest order)
        {
            // A failed request throws. Null comes back only when the body lacks "id" or holds null
            // there.
            return Send(HttpMethod.Post, "orders", order)["id"]?.ToObject<Guid?>();
        }

        public StatusOrder CheckOrderStatus(Guid orderId)
        {
            return GetOrder(orderId).Status;
        }

        public CourierInfo GetCourier(Guid orderId)
        {
            return Send(HttpMethod.Get, $"orders/{orderId}/courier").ToObject<CourierInfo>();
        }

        public OrderInfo GetOrder(Guid orderId)
        {
            return Send(HttpMethod.Get, $"orders/{orderId}").ToObject<OrderInfo>();
        }

        public bool CancelOrder(Guid orderId, CancelCode code, string comment)
        {
            return Send(HttpMethod.Post, $"orders/{orderId}/cancel", new { Code = code, Comment = comment })
                .Value<bool>("accepted");
        }

        /// <summary>
        /// With notFoundIsNull set, a 404 returns null. Any other non-success status throws with
        /// the code, method, path and raw body in the message.
        /// </summary>
        private JObject Send(HttpMethod method, string path, object body = null, bool notFoundIsNull = false)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using (var response = _httpClient.SendAsync(request).GetAwaiter().GetResult())
            {
                // The 404 check runs before the body is read, so its body is ignored.
                if (notFoundIsNull && response.StatusCode == HttpStatusCode.NotFound)
                    return null;
                var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                    throw new MasterDeliveryException(
                        $"MasterDelivery ответил {(int)response.StatusCode} на {method} {path}: {text}");
                // A success body that is not a JSON object, including an empty one, makes Parse
                // throw rather than return null.
                return JObject.Parse(text);
            }
        }
    }
}
