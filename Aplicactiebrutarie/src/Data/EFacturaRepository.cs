/*
 * Exposes the back end's e-Factura routes as static async calls through ApiHttp, each sending a
 * fixed or templated path and returning the deserialized reply. PollAuthStatusAsync builds on
 * GetAuthStatusAsync, repeating it until it reports connected or a deadline passes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Aplicactie_brutarie.Data
{
    public static class EFacturaRepository
    {
        public static async Task<EFacturaAuthStatus> GetAuthStatusAsync(CancellationToken ct = default)
            => await ApiHttp.GetAsync<EFacturaAuthStatus>("/api/efactura/auth/status", ct);

        public static async Task<EFacturaAuthInit> InitAuthAsync(string cif, CancellationToken ct = default)
            => await ApiHttp.PostAsync<object, EFacturaAuthInit>("/api/efactura/auth/init", new { cif }, ct);

        public static async Task<List<EFacturaReceivedInvoice>> GetReceivedInvoicesAsync(int days = 7, CancellationToken ct = default)
            => await ApiHttp.GetAsync<List<EFacturaReceivedInvoice>>($"/api/efactura/received?days={days}", ct) ?? new List<EFacturaReceivedInvoice>();

        public static async Task<EFacturaDownloadResult> DownloadInvoiceAsync(string anafId, CancellationToken ct = default)
            => await ApiHttp.PostAsync<object, EFacturaDownloadResult>(
                $"/api/efactura/download/{Uri.EscapeDataString(anafId)}", new { }, ct);

        public static async Task<EFacturaToNirResult> CreateNirFromInvoiceAsync(string anafId, CancellationToken ct = default)
            => await ApiHttp.PostAsync<object, EFacturaToNirResult>(
                $"/api/efactura/to-nir/{Uri.EscapeDataString(anafId)}", new { }, ct);

        public static async Task<bool> SaveProductMappingAsync(int? supplierId, string? efacturaProductName, int ingredientId, CancellationToken ct = default)
        {
            try
            {
                await ApiHttp.PostAsync<object, object>("/api/efactura/save-mapping",
                    new { supplierId, efacturaProductName, ingredientId }, ct);
                return true;
            }
            catch { return false; }
        }

        public static async Task<bool> PollAuthStatusAsync(int maxWaitSeconds = 300, int pollIntervalMs = 3000, CancellationToken ct = default)
        {
            // With the defaults, 300 seconds at 3000 ms intervals allows about 100 status checks.
            var deadline = DateTime.UtcNow.AddSeconds(maxWaitSeconds);
            while (DateTime.UtcNow < deadline)
            {
                ct.ThrowIfCancellationRequested();
                var status = await GetAuthStatusAsync(ct);
                // A null status counts as not connected, so polling continues.
                if (status?.Connected == true) return true;
                // Cancelling during the wait throws instead of returning false.
                await Task.Delay(pollIntervalMs, ct);
            }
            return false;
        }
    }
}
