/*
 * Wraps the platform's ingredient endpoints through ApiHttp, so each call runs as the signed-in
 * user and retries once after a token refresh on a 401.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Aplicactie_brutarie.Data
{
    /// <summary>
    /// Raw materials with their current stock, the same list NirEditWindow reads.
    /// </summary>
    public static class IngredientRepository
    {
        /// <summary>
        /// An empty reply gives an empty list rather than null.
        /// </summary>
        public static async Task<List<IngredientModel>> GetAllAsync(CancellationToken ct = default)
            => await ApiHttp.GetAsync<List<IngredientModel>>("/api/ingredients", ct) ?? new List<IngredientModel>();

        /// <summary>
        /// Returns the created ingredient's id, or 0 when the reply is empty; the anonymous body
        /// spells out the snake_case keys the platform expects.
        /// </summary>
        public static async Task<int> AddAsync(string name, string unit, string category, double stockQty, double minStock, int orderIndex,
            CancellationToken ct = default)
            => (await ApiHttp.PostAsync<object, IngredientModel>("/api/ingredients", new
            {
                name, unit, category, stock_qty = stockQty, min_stock = minStock, order_index = orderIndex
            }, ct))?.Id ?? 0;

        /// <summary>
        /// Every field is sent on each update, the stock quantities included, so callers pass the
        /// full current values.
        /// </summary>
        public static Task UpdateAsync(int id, string name, string unit, string category, double stockQty, double minStock, int orderIndex,
            CancellationToken ct = default)
            => ApiHttp.PutAsync($"/api/ingredients/{id}", new
            {
                name, unit, category, stock_qty = stockQty, min_stock = minStock, order_index = orderIndex
            }, ct);

        /// <summary>
        /// A failed status throws HttpRequestException carrying the platform's error text when the
        /// reply has one.
        /// </summary>
        public static Task DeleteAsync(int id, CancellationToken ct = default)
            => ApiHttp.DeleteAsync($"/api/ingredients/{id}", ct);
    }
}
