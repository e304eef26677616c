using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Aplicactie_brutarie.Data
{
    public static class RouteRepository
    {
        public static Task<List<Route>> GetAllAsync(CancellationToken ct = default) => throw new NotImplementedException();

        public static Task<int> AddAsync(string name, string description, string driverName, string vehicleInfo,
            CancellationToken ct = default) => throw new NotImplementedException();

        public static Task UpdateAsync(int id, string name, string description, bool isActive, string driverName, string vehicleInfo,
            CancellationToken ct = default) => throw new NotImplementedException();

        public static Task DeleteAsync(int id, CancellationToken ct = default) => throw new NotImplementedException();
    }
}
