using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Serilog;

namespace Aplicactie_brutarie.Data
{
    /// <summary>
    /// Goods receipts (NIR): drafts are edited, confirming loads the stock and gives each line a
    /// lot code, cancelling a confirmed receipt takes the stock back.
    /// </summary>
    public static class NirRepository
    {
        /// <summary>
        /// The layout saved by LabelDesignerWindow, shared by every reader of this path.
        /// </summary>
        private static string LabelLayoutPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GestHub", "label_layout.json");

        /// <summary>
        /// Null filters are left out; dates are "yyyy-MM-dd" and bound the reception date.
        /// </summary>
        public static async Task<List<NirModel>> GetAllAsync(string? status, int? supplierId, string? dateFrom, string? dateTo)
        {
            var query = new List<string>();
            if (status != null) query.Add("status=" + Uri.EscapeDataString(status));
            if (supplierId != null) query.Add("supplier_id=" + supplierId);
            if (dateFrom != null) query.Add("date_from=" + Uri.EscapeDataString(dateFrom));
            if (dateTo != null) query.Add("date_to=" + Uri.EscapeDataString(dateTo));
            var path = query.Count == 0 ? "/api/nir" : "/api/nir?" + string.Join("&", query);
            return await ApiHttp.GetAsync<List<NirModel>>(path) ?? new List<NirModel>();
        }

        public static Task<NirModel?> GetByIdAsync(int id) => ApiHttp.GetAsync<NirModel>($"/api/nir/{id}");

        public static async Task<NirCreateResult> CreateAsync(NirModel model)
            => await ApiHttp.PostAsync<NirModel, NirCreateResult>("/api/nir", model) ?? new NirCreateResult();

        public static Task UpdateAsync(int id, NirModel model) => ApiHttp.PutAsync($"/api/nir/{id}", model);

        public static Task DeleteAsync(int id) => ApiHttp.DeleteAsync($"/api/nir/{id}");

        public static Task<NirConfirmResult?> ConfirmAsync(int id)
            => ApiHttp.PostAsync<object, NirConfirmResult>($"/api/nir/{id}/confirm", new { });

        /// <summary>
        /// boxQtys maps a line id to the quantity in one box of that line.
        /// </summary>
        public static Task<NirConfirmResult?> ConfirmAsync(int id, Dictionary<int, decimal> boxQtys)
            => ApiHttp.PostAsync<object, NirConfirmResult>($"/api/nir/{id}/confirm", new { box_qtys = boxQtys });

        public static Task CancelAsync(int id) => ApiHttp.PostAsync<object, object>($"/api/nir/{id}/cancel", new { });

        /// <summary>
        /// One ZPL label per line of a confirmed receipt, placed as the saved label layout says;
        /// empty for a receipt that is not confirmed.
        /// </summary>
        public static async Task<string?> GetLabelsZplAsync(int id)
        {
            var result = await ApiHttp.PostAsync<object, Dictionary<string, string>>($"/api/nir/{id}/labels",
                new { layout = LoadLabelLayout() });
            return result?.GetValueOrDefault("zpl");
        }

        /// <summary>
        /// Null when no layout was saved or the file can't be read; the platform then uses its
        /// default layout.
        /// </summary>
        private static LabelLayout? LoadLabelLayout()
        {
            try
            {
                if (File.Exists(LabelLayoutPath))
                    return JsonSerializer.Deserialize<LabelLayout>(File.ReadAllText(LabelLayoutPath));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[NirRepository] Label layout unreadable: {Path}", LabelLayoutPath);
            }
            return null;
        }

        public static Task<SupplierPackagingDefault?> GetPackagingDefaultAsync(int supplierId, int ingredientId)
            => ApiHttp.GetAsync<SupplierPackagingDefault>(
                $"/api/nir/packaging-default?supplier_id={supplierId}&ingredient_id={ingredientId}");

        public static Task SavePackagingDefaultAsync(int supplierId, int ingredientId, decimal boxQty, string? boxUnitLabel)
            => ApiHttp.PostAsync<object, object>("/api/nir/packaging-default", new
            {
                supplier_id = supplierId, ingredient_id = ingredientId, box_qty = boxQty, box_unit_label = boxUnitLabel
            });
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
