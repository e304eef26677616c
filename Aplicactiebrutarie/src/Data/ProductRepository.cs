/*
 * Product create, read, update and delete against /api/products through ApiHttp, with the
 * anonymous bodies spelling out the snake_case keys. Replies bind into Product, which keeps only
 * id, name, price, category, emoji, barcode and tva rate. Fields sent on save, such as
 * default_stock or is_active, are therefore never read back.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Aplicactie_brutarie.Data
{
    /// <summary>
    /// The platform's product catalogue. On update a null value leaves that field as it is.
    /// </summary>
    public static class ProductRepository
    {
        /// <summary>
        /// An empty reply gives an empty list rather than null.
        /// </summary>
        public static async Task<List<Product>> GetAllAsync(CancellationToken ct = default)
            => await ApiHttp.GetAsync<List<Product>>("/api/products", ct) ?? new List<Product>();

        /// <summary>
        /// Returns the new product's id, or 0 when the platform answers without one.
        /// </summary>
        public static async Task<int> AddAsync(string name, decimal price, string? category, int? defaultStock, bool isActive,
            string? barcode, int? toPreparaQty, string? emoji, decimal tvaRate, string? cloudId, long? localUpdatedAt,
            CancellationToken ct = default)
            => (await ApiHttp.PostAsync<object, Product>("/api/products", new
            {
                name, price, category, default_stock = defaultStock, is_active = isActive, barcode,
                to_prepara_qty = toPreparaQty, emoji, tva_rate = tvaRate, cloud_id = cloudId, local_updated_at = localUpdatedAt
            }, ct))?.Id ?? 0;

        /// <summary>
        /// The argument order differs from AddAsync, with defaultStock before category, and
        /// isActive is nullable here. A call copied positionally from AddAsync would swap those
        /// values.
        /// </summary>
        public static Task UpdateAsync(int id, string name, decimal price, int? defaultStock, string? category, bool? isActive,
            string? barcode, int? toPreparaQty, string? emoji, decimal tvaRate, string? cloudId, long? localUpdatedAt,
            CancellationToken ct = default)
            => ApiHttp.PutAsync($"/api/products/{id}", new
            {
                name, price, category, default_stock = defaultStock, is_active = isActive, barcode,
                to_prepara_qty = toPreparaQty, emoji, tva_rate = tvaRate, cloud_id = cloudId, local_updated_at = localUpdatedAt
            }, ct);

        /// <summary>
        /// A failed status throws HttpRequestException carrying the platform's error or message
        /// text when present.
        /// </summary>
        public static Task DeleteAsync(int id, CancellationToken ct = default)
            => ApiHttp.DeleteAsync($"/api/products/{id}", ct);
    }
}
