/*
 * Wraps the platform's /api/stores endpoints through ApiHttp to list every store or one route's
 * stores, and to create, update and delete a store. A null list reply becomes an empty list, and a
 * null create reply gives id 0. Bodies are anonymous objects with snake_case keys, and cui,
 * cloud_id and local_updated_at are passed through exactly as the caller gives them.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Aplicactie_brutarie.Data
{
    /// <summary>
    /// The stores the routes deliver to. On update a null value leaves that field as it is.
    /// </summary>
    public static class StoreRepository
    {
        public static async Task<List<Store>> GetAllAsync(CancellationToken ct = default)
            => await ApiHttp.GetAsync<List<Store>>("/api/stores", ct) ?? new List<Store>();

        /// <summary>
        /// The route id is filtered through the query string, so routeId 3 requests
        /// /api/stores?route_id=3.
        /// </summary>
        public static async Task<List<Store>> GetForRouteAsync(int routeId, CancellationToken ct = default)
            => await ApiHttp.GetAsync<List<Store>>($"/api/stores?route_id={routeId}", ct) ?? new List<Store>();

        public static async Task<int> AddAsync(int routeId, string name, string address, string phone, string email, bool isDirect,
            string? cui, string? cloudId, long localUpdatedAt, CancellationToken ct = default)
            => (await ApiHttp.PostAsync<object, Store>("/api/stores", new
            {
                route_id = routeId, name, address, phone, email, is_direct = isDirect, cui,
                cloud_id = cloudId, local_updated_at = localUpdatedAt
            }, ct))?.Id ?? 0;

        /// <summary>
        /// Unlike AddAsync, routeId is nullable here, so route_id can be sent as null.
        /// </summary>
        public static Task UpdateAsync(int id, string name, int? routeId, string address, string phone, string email, bool isDirect,
            string? cui, string? cloudId, long localUpdatedAt, CancellationToken ct = default)
            => ApiHttp.PutAsync($"/api/stores/{id}", new
            {
                route_id = routeId, name, address, phone, email, is_direct = isDirect, cui,
                cloud_id = cloudId, local_updated_at = localUpdatedAt
            }, ct);

        public static Task DeleteAsync(int id, CancellationToken ct = default)
            => ApiHttp.DeleteAsync($"/api/stores/{id}", ct);
    }
}
