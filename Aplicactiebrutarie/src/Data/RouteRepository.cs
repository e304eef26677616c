/*
 * Wraps the platform's /api/routes endpoints through ApiHttp to list, create, update and delete
 * routes. A null list reply becomes an empty list, and request bodies are anonymous objects whose
 * keys are sent in snake_case.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Aplicactie_brutarie.Data
{
    public static class RouteRepository
    {
        public static async Task<List<Route>> GetAllAsync(CancellationToken ct = default)
            => await ApiHttp.GetAsync<List<Route>>("/api/routes", ct) ?? new List<Route>();

        /// <summary>
        /// Returns the Id of the Route the platform sends back, or 0 when that reply is null.
        /// </summary>
        public static async Task<int> AddAsync(string name, string description, string driverName, string vehicleInfo,
            CancellationToken ct = default)
            => (await ApiHttp.PostAsync<object, Route>("/api/routes", new
            {
                name, description, driver_name = driverName, vehicle_info = vehicleInfo
            }, ct))?.Id ?? 0;

        public static Task UpdateAsync(int id, string name, string description, bool isActive, string driverName, string vehicleInfo,
            CancellationToken ct = default)
            => ApiHttp.PutAsync($"/api/routes/{id}", new
            {
                name, description, is_active = isActive, driver_name = driverName, vehicle_info = vehicleInfo
            }, ct);

        public static Task DeleteAsync(int id, CancellationToken ct = default)
            => ApiHttp.DeleteAsync($"/api/routes/{id}", ct);
    }
}
