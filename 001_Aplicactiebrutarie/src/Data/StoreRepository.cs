using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Aplicactie_brutarie.Data
{
    public static class StoreRepository
    {
        public static Task<List<Store>> GetAllAsync(CancellationToken ct = default) => throw new NotImplementedException();

        public static Task<List<Store>> GetForRouteAsync(int routeId, CancellationToken ct = default) => throw new NotImplementedException();

        public static Task<int> AddAsync(int routeId, string name, string address, string phone, string email, bool isDirect,
            string? cui, string? cloudId, long localUpdatedAt, CancellationToken ct = default) => throw new NotImplementedException();

        public static Task UpdateAsync(int id, string name, int? routeId, string address, string phone, string email, bool isDirect,
            string? cui, string? cloudId, long localUpdatedAt, CancellationToken ct = default) => throw new NotImplementedException();

        public static Task DeleteAsync(int id, CancellationToken ct = default) => throw new NotImplementedException();
    }
}
