using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Aplicactie_brutarie.Data
{
    /// <summary>
    /// Draft orders, one per store and shift, and their lines.
    /// </summary>
    public static class OrderRepository
    {
        /// <summary>
        /// "DAY" or "NIGHT": the shift new draft orders are taken for.
        /// </summary>
        public static string CurrentShift { get; set; } = "DAY";

        /// <summary>
        /// The store's open draft order for the shift, created when there is none.
        /// </summary>
        public static async Task<int> GetOrCreateDraftOrderIdAsync(int storeId, int routeId, string shift, CancellationToken ct = default)
            => (await ApiHttp.PostAsync<object, OrderIdResult>("/api/orders/draft", new
            {
                store_id = storeId, route_id = routeId, shift
            }, ct))?.Id ?? 0;

        /// <summary>
        /// Each line sets its product's quantity and price in the order; other lines stay.
        /// </summary>
        public static Task BulkSaveItemsAsync(int orderId, List<OrderLineVM> lines, CancellationToken ct = default)
            => ApiHttp.PutAsync($"/api/orders/{orderId}/items", lines, ct);

        public static async Task<List<OrderItem>> GetItemsAsync(int orderId, CancellationToken ct = default)
            => await ApiHttp.GetAsync<List<OrderItem>>($"/api/orders/{orderId}/items", ct) ?? new List<OrderItem>();

        private sealed class OrderIdResult
        {
            [JsonPropertyName("id")] public int Id { get; set; }
        }
    }
}
