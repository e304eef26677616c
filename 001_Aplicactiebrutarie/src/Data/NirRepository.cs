using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Aplicactie_brutarie.Data
{
    public static class NirRepository
    {
        public static Task<List<NirModel>> GetAllAsync(string? status, int? supplierId, string? dateFrom, string? dateTo)
            => throw new NotImplementedException();

        public static Task<NirModel?> GetByIdAsync(int id) => throw new NotImplementedException();

        public static Task<NirCreateResult> CreateAsync(NirModel model) => throw new NotImplementedException();

        public static Task UpdateAsync(int id, NirModel model) => throw new NotImplementedException();

        public static Task DeleteAsync(int id) => throw new NotImplementedException();

        public static Task<NirConfirmResult?> ConfirmAsync(int id) => throw new NotImplementedException();

        public static Task<NirConfirmResult?> ConfirmAsync(int id, Dictionary<int, decimal> boxQtys) => throw new NotImplementedException();

        public static Task CancelAsync(int id) => throw new NotImplementedException();

        public static Task<string?> GetLabelsZplAsync(int id) => throw new NotImplementedException();

        public static Task<SupplierPackagingDefault?> GetPackagingDefaultAsync(int supplierId, int ingredientId)
            => throw new NotImplementedException();

        public static Task SavePackagingDefaultAsync(int supplierId, int ingredientId, decimal boxQty, string? boxUnitLabel)
            => throw new NotImplementedException();
    }

    /// <summary>
    /// Id and number the platform gives a new NIR.
    /// </summary>
    public sealed class NirCreateResult
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("nir_number")] public string? NirNumber { get; set; }
    }
}
