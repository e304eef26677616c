/*
 * Shapes that the platform's web API sends and takes as JSON: catalogue entries, stock, order
 * lines and issued invoices. ApiHttp reads them ignoring case, but that does not bridge
 * underscores. So the JsonPropertyName attributes carry the snake_case keys, while InvoiceRow and
 * InvoiceItemRow bind only because their property names are the keys themselves. The types hold
 * data only, and a key missing from a reply leaves the property's initial value.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Aplicactie_brutarie.Data
{
    /// <summary>
    /// Supplier of raw materials; the JSON names are fixed by the attributes.
    /// </summary>
    public sealed class Supplier
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("cui")] public string? Cui { get; set; }
        [JsonPropertyName("address")] public string? Address { get; set; }
        [JsonPropertyName("phone")] public string? Phone { get; set; }
        [JsonPropertyName("email")] public string? Email { get; set; }
        [JsonPropertyName("contact_person")] public string? ContactPerson { get; set; }
    }

    public sealed class Product
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("price")] public decimal Price { get; set; }
        [JsonPropertyName("category")] public string? Category { get; set; }
        /// <summary>
        /// Emoji starts as "" rather than null, so a product whose reply has no emoji key still
        /// gives a non-null string.
        /// </summary>
        [JsonPropertyName("emoji")] public string Emoji { get; set; } = "";
        [JsonPropertyName("barcode")] public string? Barcode { get; set; }
        [JsonPropertyName("tva_rate")] public decimal TvaRate { get; set; }
    }

    public sealed class Store
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("address")] public string Address { get; set; } = "";
        [JsonPropertyName("phone")] public string Phone { get; set; } = "";
        [JsonPropertyName("email")] public string Email { get; set; } = "";
        [JsonPropertyName("cui")] public string? Cui { get; set; }
        /// <summary>
        /// RouteId is a plain int, so a store reply without route_id binds it to 0 rather than
        /// null.
        /// </summary>
        [JsonPropertyName("route_id")] public int RouteId { get; set; }
    }

    public sealed class Route
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("driver_name")] public string DriverName { get; set; } = "";
        [JsonPropertyName("description")] public string Description { get; set; } = "";
        [JsonPropertyName("vehicle_info")] public string VehicleInfo { get; set; } = "";
    }

    /// <summary>
    /// Raw material with its current stock; the same shape serves the NIR lines and the inventory
    /// report.
    /// </summary>
    public sealed class IngredientModel
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("unit")] public string Unit { get; set; } = "";
        [JsonPropertyName("category")] public string Category { get; set; } = "";
        /// <summary>
        /// Stock amounts are double, unlike the decimal quantities of orders and invoices; the
        /// inventory report types stoc_curent and stoc_minim as double to match.
        /// </summary>
        [JsonPropertyName("stock_qty")] public double StockQty { get; set; }
        [JsonPropertyName("min_stock")] public double MinStock { get; set; }
    }

    /// <summary>
    /// A saved line of an order as the platform returns it.
    /// </summary>
    public sealed class OrderItem
    {
        [JsonPropertyName("product_id")] public int ProductId { get; set; }
        /// <summary>
        /// Saved quantities come back as decimal, while OrderLineVM sends whole numbers, so a
        /// fractional saved quantity cannot pass through an OrderLineVM unchanged.
        /// </summary>
        [JsonPropertyName("qty")] public decimal Qty { get; set; }
    }

    /// <summary>
    /// An order line as it is sent for saving.
    /// </summary>
    public sealed class OrderLineVM
    {
        [JsonPropertyName("product_id")] public int ProductId { get; set; }
        [JsonPropertyName("qty")] public int Qty { get; set; }
        /// <summary>
        /// The price travels with each line because BulkSaveItemsAsync sets a product's quantity
        /// and price together.
        /// </summary>
        [JsonPropertyName("price")] public decimal Price { get; set; }
    }

    /// <summary>
    /// Issued invoice; the property names are the platform's own keys.
    /// </summary>
    public sealed class InvoiceRow
    {
        /// <summary>
        /// No attribute fixes these keys, so renaming a property changes the JSON key it binds to
        /// and breaks reading that field.
        /// </summary>
        public string invoice_number { get; set; } = "";
        public string? issued_date { get; set; }
        public string? due_date { get; set; }
        public string status { get; set; } = "";
        public string? client_name { get; set; }
        public string? client_cui { get; set; }
        public string? client_address { get; set; }
        public List<InvoiceItemRow> items { get; set; } = new();
        public decimal subtotal { get; set; }
        public decimal tva_rate { get; set; }
        public decimal tva_amount { get; set; }
        /// <summary>
        /// subtotal, tva_amount and total are taken as the platform sends them; nothing here
        /// recomputes them from the items.
        /// </summary>
        public decimal total { get; set; }
        public string? notes { get; set; }
    }

    /// <summary>
    /// One invoice line; its total is read as given, not derived from quantity times unit_price.
    /// </summary>
    public sealed class InvoiceItemRow
    {
        public string? description { get; set; }
        public decimal quantity { get; set; }
        public decimal unit_price { get; set; }
        public decimal total { get; set; }
    }
}
