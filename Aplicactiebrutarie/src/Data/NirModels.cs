/*
 * Defines the JSON data shapes for goods receptions (NIR records and their line items), stock
 * lots, box units, consumption and adjustment results, and stock movements. Each shape is mapped
 * to snake_case keys through System.Text.Json attributes. Most dates arrive and stay as raw
 * strings; only BoxUnit.TransferredAt is parsed into a DateTime. NirItemModel is the only class
 * that raises change notifications, so edits to its quantities or price in bound UI refresh its
 * computed Value, DifferenceQty and BoxCount. NirModel nests its items, and the result classes
 * carry per-lot outcomes back as lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Aplicactie_brutarie.Data
{
    /// <summary>
    /// Reception header. Status starts as "draft" until the JSON supplies another value, and items
    /// starts as an empty list, so a missing items key leaves an empty collection rather than null.
    /// </summary>
    public sealed class NirModel
    {
        [JsonPropertyName("id")] public int id { get; set; }
        [JsonPropertyName("nir_number")] public string NirNumber { get; set; } = "";
        [JsonPropertyName("supplier_id")] public int SupplierId { get; set; }
        [JsonPropertyName("supplier_name")] public string? SupplierName { get; set; }
        [JsonPropertyName("reception_date")] public string ReceptionDate { get; set; } = "";
        [JsonPropertyName("invoice_number")] public string? InvoiceNumber { get; set; }
        [JsonPropertyName("invoice_date")] public string? InvoiceDate { get; set; }
        [JsonPropertyName("status")] public string status { get; set; } = "draft";
        [JsonPropertyName("total_value")] public decimal TotalValue { get; set; }
        [JsonPropertyName("total_tva")] public decimal TotalTva { get; set; }
        /// <summary>
        /// Gross total is computed on read from the two stored sums, e.g. 100 value plus 19 TVA
        /// gives 119; it is not recalculated from the items.
        /// </summary>
        public decimal Total => TotalValue + TotalTva;
        [JsonPropertyName("notes")] public string? notes { get; set; }
        [JsonPropertyName("received_by")] public string? ReceivedBy { get; set; }
        [JsonPropertyName("efactura_id")] public string? EfacturaId { get; set; }
        [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
        [JsonPropertyName("updated_at")] public string? UpdatedAt { get; set; }
        [JsonPropertyName("items")] public List<NirItemModel> items { get; set; } = new();

        /// <summary>
        /// Maps the three known status codes to their display labels; any other code, including an
        /// empty string, is shown unchanged.
        /// </summary>
        public string StatusDisplay => status switch
        {
            "draft" => "Ciorna",
            "confirmed" => "Confirmat",
            "cancelled" => "Anulat",
            _ => status
        };
    }

    /// <summary>
    /// Line item of a reception, built for editable data binding: the quantity, price and box
    /// setters go through backing fields so they can notify dependent computed properties.
    /// </summary>
    public sealed class NirItemModel : INotifyPropertyChanged
    {
        decimal _invoiceQty;
        decimal _receivedQty;
        decimal _unitPrice;
        /// <summary>
        /// TvaRate defaults to 19 when tva_rate is absent from the JSON or the item is created in
        /// code.
        /// </summary>
        decimal _tvaRate = 19m;

        [JsonPropertyName("id")] public int id { get; set; }
        [JsonPropertyName("nir_id")] public int NirId { get; set; }
        [JsonPropertyName("ingredient_id")] public int IngredientId { get; set; }
        [JsonPropertyName("ingredient_name")] public string? IngredientName { get; set; }
        /// <summary>
        /// Changing the invoiced quantity also notifies DifferenceQty; Value is not notified
        /// because it uses only the received quantity.
        /// </summary>
        [JsonPropertyName("invoice_qty")]
        public decimal InvoiceQty { get => _invoiceQty; set { _invoiceQty = value; OnPropertyChanged(nameof(InvoiceQty)); OnPropertyChanged(nameof(DifferenceQty)); } }
        /// <summary>
        /// ReceivedQty feeds three computed properties, so its setter notifies DifferenceQty, Value
        /// and BoxCount as well as itself; dropping one would leave that value stale in a bound
        /// grid.
        /// </summary>
        [JsonPropertyName("received_qty")]
        public decimal ReceivedQty { get => _receivedQty; set { _receivedQty = value; OnPropertyChanged(nameof(ReceivedQty)); OnPropertyChanged(nameof(DifferenceQty)); OnPropertyChanged(nameof(Value)); OnPropertyChanged(nameof(BoxCount)); } }
        [JsonPropertyName("unit")] public string? unit { get; set; }
        /// <summary>
        /// UnitPrice affects only Value among the computed properties, so only that one is notified
        /// besides itself.
        /// </summary>
        [JsonPropertyName("unit_price")]
        public decimal UnitPrice { get => _unitPrice; set { _unitPrice = value; OnPropertyChanged(nameof(UnitPrice)); OnPropertyChanged(nameof(Value)); } }
        /// <summary>
        /// TvaRate notifies only itself, since no computed property in this class reads it.
        /// </summary>
        [JsonPropertyName("tva_rate")]
        public decimal TvaRate { get => _tvaRate; set { _tvaRate = value; OnPropertyChanged(nameof(TvaRate)); } }
        /// <summary>
        /// Value is priced on what was received, not what was invoiced: invoice 10, received 8 and
        /// price 2.5 give Value 20 and DifferenceQty 2. A positive difference means a shortfall and
        /// a negative one an excess.
        /// </summary>
        public decimal Value => ReceivedQty * UnitPrice;
        public decimal DifferenceQty => InvoiceQty - ReceivedQty;
        [JsonPropertyName("expiry_date")] public string? ExpiryDate { get; set; }
        [JsonPropertyName("expiry_week")] public string? ExpiryWeek { get; set; }
        [JsonPropertyName("lot_code")] public string? LotCode { get; set; }
        [JsonPropertyName("difference_notes")] public string? DifferenceNotes { get; set; }
        [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }

        // ── Box/Unit tracking ──
        decimal? _boxQty;

        /// <summary>
        /// Quantity per box; null means the item is not tracked in boxes. Its setter also notifies
        /// BoxCount.
        /// </summary>
        [JsonPropertyName("box_qty")]
        public decimal? BoxQty
        {
            get => _boxQty;
            set { _boxQty = value; OnPropertyChanged(nameof(BoxQty)); OnPropertyChanged(nameof(BoxCount)); }
        }

        [JsonPropertyName("box_unit_label")]
        public string? BoxUnitLabel { get; set; }

        /// <summary>
        /// Number of boxes, rounded up: 25 received with 10 per box gives 2.5, so 3. A null, zero
        /// or negative BoxQty yields 0, which also avoids dividing by zero.
        /// </summary>
        public int BoxCount => BoxQty.HasValue && BoxQty.Value > 0
            ? (int)Math.Ceiling(ReceivedQty / BoxQty.Value)
            : 0;

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raised on every setter call, even when the new value equals the old one; with no
        /// subscribers, the null-conditional call does nothing.
        /// </summary>
        void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// One physical box within a stock lot, numbered by BoxNumber and identified by BoxCode.
    /// Location and Status start as "depozit" and "full" when the JSON omits them.
    /// </summary>
    public class BoxUnit
    {
        /// <summary>
        /// Id carries no JsonPropertyName, so its key is matched by the serializer's naming
        /// settings rather than a fixed snake_case name.
        /// </summary>
        public int Id { get; set; }
        [JsonPropertyName("lot_id")]
        public int LotId { get; set; }
        [JsonPropertyName("box_number")]
        public int BoxNumber { get; set; }
        [JsonPropertyName("box_code")]
        public string BoxCode { get; set; } = "";
        [JsonPropertyName("initial_qty")]
        public decimal InitialQty { get; set; }
        [JsonPropertyName("current_qty")]
        public decimal CurrentQty { get; set; }
        [JsonPropertyName("location")]
        public string Location { get; set; } = "depozit";
        [JsonPropertyName("status")]
        public string Status { get; set; } = "full";
        /// <summary>
        /// Unlike the string dates elsewhere, this value is parsed by System.Text.Json, which
        /// expects an ISO 8601 value; it is null when absent.
        /// </summary>
        [JsonPropertyName("transferred_at")]
        public DateTime? TransferredAt { get; set; }
    }

    /// <summary>
    /// Packaging size stored per supplier and ingredient pair, using the same box_qty and
    /// box_unit_label keys as NirItemModel. Here BoxQty is not nullable, so a missing value reads
    /// as 0.
    /// </summary>
    public class SupplierPackagingDefault
    {
        public int Id { get; set; }
        [JsonPropertyName("supplier_id")]
        public int SupplierId { get; set; }
        [JsonPropertyName("ingredient_id")]
        public int IngredientId { get; set; }
        [JsonPropertyName("ingredient_name")]
        public string? IngredientName { get; set; }
        [JsonPropertyName("box_qty")]
        public decimal BoxQty { get; set; }
        [JsonPropertyName("box_unit_label")]
        public string? BoxUnitLabel { get; set; }
    }

    /// <summary>
    /// Outcome of confirming a reception. LotCodes is null when the response omits lot_codes, so
    /// callers must check it before iterating.
    /// </summary>
    public sealed class NirConfirmResult
    {
        [JsonPropertyName("success")] public bool success { get; set; }
        [JsonPropertyName("message")] public string message { get; set; } = "";
        [JsonPropertyName("lot_codes")] public List<LotCodeInfo>? LotCodes { get; set; }
    }

    public sealed class LotCodeInfo
    {
        /// <summary>
        /// One lot code per reception item, matched through item_id.
        /// </summary>
        [JsonPropertyName("item_id")] public int ItemId { get; set; }
        [JsonPropertyName("lot_code")] public string LotCode { get; set; } = "";
        [JsonPropertyName("ingredient")] public string ingredient { get; set; } = "";
    }

    /// <summary>
    /// Per-ingredient stock total, with its minimum level and its count of active lots.
    /// </summary>
    public sealed class StockSummaryModel
    {
        [JsonPropertyName("id")] public int id { get; set; }
        [JsonPropertyName("name")] public string name { get; set; } = "";
        [JsonPropertyName("unit")] public string unit { get; set; } = "";
        [JsonPropertyName("min_stock")] public decimal MinStock { get; set; }
        [JsonPropertyName("total_qty")] public decimal TotalQty { get; set; }
        [JsonPropertyName("active_lots")] public int ActiveLots { get; set; }
    }

    /// <summary>
    /// A stock lot holding both the quantity it started with and the quantity remaining; status
    /// starts as "active" when the JSON omits it.
    /// </summary>
    public sealed class StockLotModel
    {
        [JsonPropertyName("id")] public int id { get; set; }
        [JsonPropertyName("lot_code")] public string LotCode { get; set; } = "";
        [JsonPropertyName("ingredient_id")] public int IngredientId { get; set; }
        [JsonPropertyName("ingredient_name")] public string? IngredientName { get; set; }
        [JsonPropertyName("unit")] public string? unit { get; set; }
        [JsonPropertyName("nir_item_id")] public int NirItemId { get; set; }
        [JsonPropertyName("expiry_week")] public string? ExpiryWeek { get; set; }
        [JsonPropertyName("expiry_date")] public string? ExpiryDate { get; set; }
        [JsonPropertyName("initial_qty")] public decimal InitialQty { get; set; }
        [JsonPropertyName("current_qty")] public decimal CurrentQty { get; set; }
        [JsonPropertyName("unit_cost")] public decimal UnitCost { get; set; }
        [JsonPropertyName("status")] public string status { get; set; } = "active";
        [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
    }

    /// <summary>
    /// Lot lookup result that adds the supplier and reception number to the lot's own fields. Here
    /// status defaults to an empty string, not "active".
    /// </summary>
    public sealed class ScanLotResult
    {
        [JsonPropertyName("id")] public int id { get; set; }
        [JsonPropertyName("lot_code")] public string LotCode { get; set; } = "";
        [JsonPropertyName("ingredient_name")] public string? IngredientName { get; set; }
        [JsonPropertyName("unit")] public string? unit { get; set; }
        [JsonPropertyName("current_qty")] public decimal CurrentQty { get; set; }
        [JsonPropertyName("expiry_date")] public string? ExpiryDate { get; set; }
        [JsonPropertyName("expiry_week")] public string? ExpiryWeek { get; set; }
        [JsonPropertyName("supplier_name")] public string? SupplierName { get; set; }
        [JsonPropertyName("nir_number")] public string? NirNumber { get; set; }
        [JsonPropertyName("status")] public string status { get; set; } = "";
    }

    /// <summary>
    /// Consumed lists each lot drawn from with the quantity taken; it is null when the response
    /// omits it.
    /// </summary>
    public sealed class ConsumeResult
    {
        [JsonPropertyName("success")] public bool success { get; set; }
        [JsonPropertyName("ingredient_id")] public int IngredientId { get; set; }
        [JsonPropertyName("consumed")] public List<ConsumedLotInfo>? Consumed { get; set; }
    }

    public sealed class ConsumedLotInfo
    {
        [JsonPropertyName("lot_code")] public string LotCode { get; set; } = "";
        [JsonPropertyName("qty_taken")] public decimal QtyTaken { get; set; }
    }

    /// <summary>
    /// Before and after quantities of a single lot adjustment.
    /// </summary>
    public sealed class AdjustResult
    {
        [JsonPropertyName("success")] public bool success { get; set; }
        [JsonPropertyName("lot_code")] public string LotCode { get; set; } = "";
        [JsonPropertyName("old_qty")] public decimal OldQty { get; set; }
        [JsonPropertyName("new_qty")] public decimal NewQty { get; set; }
    }

    /// <summary>
    /// One stock movement row; type, source and date are kept as the raw strings received.
    /// </summary>
    public sealed class StockMovementItem
    {
        [JsonPropertyName("id")] public int id { get; set; }
        [JsonPropertyName("ingredient_id")] public int IngredientId { get; set; }
        [JsonPropertyName("ingredient_name")] public string IngredientName { get; set; } = "";
        [JsonPropertyName("type")] public string type { get; set; } = "";
        [JsonPropertyName("quantity")] public decimal quantity { get; set; }
        [JsonPropertyName("lot_code")] public string? LotCode { get; set; }
        [JsonPropertyName("source")] public string? source { get; set; }
        [JsonPropertyName("operator_name")] public string? OperatorName { get; set; }
        [JsonPropertyName("notes")] public string? notes { get; set; }
        [JsonPropertyName("date")] public string date { get; set; } = "";
    }
}
