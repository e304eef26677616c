/*
 * Wraps /api/suppliers through ApiHttp. A null list reply becomes an empty list. CreateAsync
 * returns the supplier the platform sends back, or the caller's own object unchanged when that
 * reply is null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Aplicactie_brutarie.Data
{
    /// <summary>
    /// The active suppliers; deleting one deactivates it, so its receipts keep their supplier.
    /// </summary>
    public static class SupplierRepository
    {
        public static async Task<List<Supplier>> GetAllAsync()
            => await ApiHttp.GetAsync<List<Supplier>>("/api/suppliers") ?? new List<Supplier>();

        public static async Task<Supplier> CreateAsync(Supplier supplier)
            => await ApiHttp.PostAsync<Supplier, Supplier>("/api/suppliers", supplier) ?? supplier;

        public static Task UpdateAsync(int id, Supplier supplier)
            => ApiHttp.PutAsync($"/api/suppliers/{id}", supplier);

        public static Task DeleteAsync(int id)
            => ApiHttp.DeleteAsync($"/api/suppliers/{id}");
    }
}
