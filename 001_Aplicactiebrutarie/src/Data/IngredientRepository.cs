using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Aplicactie_brutarie.Data
{
    public static class IngredientRepository
    {
        public static Task<List<IngredientModel>> GetAllAsync(CancellationToken ct = default) => throw new NotImplementedException();

        public static Task<int> AddAsync(string name, string unit, string category, double stockQty, double minStock, int orderIndex,
            CancellationToken ct = default) => throw new NotImplementedException();

        public static Task UpdateAsync(int id, string name, string unit, string category, double stockQty, double minStock, int orderIndex,
            CancellationToken ct = default) => throw new NotImplementedException();

        public static Task DeleteAsync(int id, CancellationToken ct = default) => throw new NotImplementedException();
    }
}
