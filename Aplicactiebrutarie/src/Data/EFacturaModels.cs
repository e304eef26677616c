using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Aplicactie_brutarie.Data
{
    /// <summary>
    /// Whether the company has authorized the platform to read its e-Factura inbox.
    /// </summary>
    public sealed class EFacturaAuthStatus
    {
        [JsonPropertyName("connected")] public bool Connected { get; set; }
        [JsonPropertyName("cif")] public string? Cif { get; set; }
    }

    /// <summary>
    /// The address where the user authorizes the connection, in the browser.
    /// </summary>
    public sealed class EFacturaAuthInit
    {
        [JsonPropertyName("auth_url")] public string AuthUrl { get; set; } = "";
    }

    public sealed class EFacturaReceivedInvoice
    {
        [JsonPropertyName("anaf_id")] public string AnafId { get; set; } = "";
        [JsonPropertyName("supplier_name")] public string SupplierName { get; set; } = "";
        [JsonPropertyName("supplier_cif")] public string SupplierCif { get; set; } = "";
        [JsonPropertyName("invoice_number")] public string InvoiceNumber { get; set; } = "";
        [JsonPropertyName("invoice_date")] public string InvoiceDate { get; set; } = "";
        [JsonPropertyName("total")] public decimal Total { get; set; }
        [JsonPropertyName("downloaded")] public bool Downloaded { get; set; }
        [JsonPropertyName("lines")] public List<EFacturaInvoiceLine> Lines { get; set; } = new();
    }

    public sealed class EFacturaInvoiceLine
    {
        [JsonPropertyName("product_name")] public string ProductName { get; set; } = "";
        [JsonPropertyName("quantity")] public decimal Quantity { get; set; }
        [JsonPropertyName("unit")] public string? Unit { get; set; }
        [JsonPropertyName("unit_price")] public decimal UnitPrice { get; set; }
        [JsonPropertyName("tva_rate")] public decimal TvaRate { get; set; }
    }

    public sealed class EFacturaDownloadResult
    {
        [JsonPropertyName("success")] public bool Success { get; set; }
        [JsonPropertyName("invoice")] public EFacturaReceivedInvoice? Invoice { get; set; }
    }

    /// <summary>
    /// Either the draft NIR made from the invoice, or, when some invoice products are not yet
    /// mapped to ingredients, their names and the supplier to save the mappings for.
    /// </summary>
    public sealed class EFacturaToNirResult
    {
        [JsonPropertyName("success")] public bool Success { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
        [JsonPropertyName("nir_id")] public int NirId { get; set; }
        [JsonPropertyName("nir_number")] public string? NirNumber { get; set; }
        [JsonPropertyName("supplier_id")] public int? SupplierId { get; set; }
        [JsonPropertyName("unmapped_products")] public List<string> UnmappedProducts { get; set; } = new();
    }
}
