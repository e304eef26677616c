using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Aplicactie_brutarie.Data
{
    public static class SupplierRepository
    {
        public static Task<List<Supplier>> GetAllAsync() => throw new NotImplementedException();

        public static Task<Supplier> CreateAsync(Supplier supplier) => throw new NotImplementedException();

        public static Task UpdateAsync(int id, Supplier supplier) => throw new NotImplementedException();

        public static Task DeleteAsync(int id) => throw new NotImplementedException();
    }
}
