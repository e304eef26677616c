using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Aplicactie_brutarie.Data
{
    public static class ProductRepository
    {
        public static Task<List<Product>> GetAllAsync(CancellationToken ct = default) => throw new NotImplementedException();

        public static Task<int> AddAsync(string name, decimal price, string? category, int? defaultStock, bool isActive,
            string? barcode, int? toPreparaQty, string? emoji, decimal tvaRate, string? cloudId, long? localUpdatedAt,
            CancellationToken ct = default) => throw new NotImplementedException();

        public static Task UpdateAsync(int id, string name, decimal price, int? defaultStock, string? category, bool? isActive,
            string? barcode, int? toPreparaQty, string? emoji, decimal tvaRate, string? cloudId, long? localUpdatedAt,
            CancellationToken ct = default) => throw new NotImplementedException();

        public static Task DeleteAsync(int id, CancellationToken ct = default) => throw new NotImplementedException();
    }
}
