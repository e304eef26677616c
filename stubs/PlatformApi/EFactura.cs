// Stands in for the platform's web API, which can't be had here, and, behind it, for the tax
// authority's e-Factura service: a plain stand-in over the received invoices of the seed file.
// The authorization address points back at this stand-in, and visiting it connects.
using System.Text.Json.Nodes;
using static PlatformApi.PlatformData;

namespace PlatformApi;

static class EFactura
{
    public static void Map(WebApplication app, PlatformData data)
    {
        var connection = new JsonObject { ["connected"] = false, ["cif"] = null };

        app.MapGet("/api/efactura/auth/status", () => connection);

        app.MapPost("/api/efactura/auth/init", (JsonObject body, HttpRequest request) =>
        {
            connection["cif"] = Str(body["cif"]);
            return new { auth_url = $"{request.Scheme}://{request.Host}/efactura/authorize" };
        });

        // Opened in the user's browser.
        app.MapGet("/efactura/authorize", () =>
        {
            connection["connected"] = true;
            return Results.Text("Autorizare e-Factura reusita. Puteti inchide aceasta fereastra.");
        });

        app.MapGet("/api/efactura/received", (int? days) =>
        {
            if (connection["connected"]!.GetValue<bool>() != true)
                return PlatformServer.Fail("Compania nu este conectata la e-Factura.");
            var from = Today.AddDays(-(days ?? 7)).ToString("yyyy-MM-dd");
            return Results.Json(data.Table("efactura_invoices")
                .Where(i => string.CompareOrdinal(Str(i["date"]), from) >= 0)
                .Select(Summary));
        });

        app.MapPost("/api/efactura/download/{anafId}", (string anafId) =>
        {
            if (Invoice(data, anafId) is not { } invoice) return PlatformServer.Missing("Factura");
            invoice["downloaded"] = true;
            var full = Summary(invoice);
            full["lines"] = invoice["lines"]!.DeepClone();
            return Results.Json(new JsonObject { ["success"] = true, ["invoice"] = full });
        });

        // The supplier is found by CIF, or added; every line must be mapped to an ingredient.
        app.MapPost("/api/efactura/to-nir/{anafId}", (string anafId) =>
        {
            if (Invoice(data, anafId) is not { } invoice) return PlatformServer.Missing("Factura");
            var supplier = data.Table("suppliers").FirstOrDefault(s => Str(s["cui"]) == Str(invoice["supplier_cif"]))
                           ?? data.Insert("suppliers", new JsonObject
                           {
                               ["name"] = Str(invoice["supplier_name"]), ["cui"] = Str(invoice["supplier_cif"]), ["is_active"] = true
                           });
            var supplierId = Int(supplier["id"]);

            var lines = Objects(invoice["lines"]).Select(l => (Line: l, Ingredient: Mapping(data, supplierId, Str(l["product_name"])))).ToList();
            var unmapped = lines.Where(l => l.Ingredient == null).Select(l => Str(l.Line["product_name"])).ToList();
            if (unmapped.Count > 0)
                return Results.Json(new
                {
                    success = false, message = "Unele produse nu sunt asociate cu ingrediente.",
                    supplier_id = supplierId, unmapped_products = unmapped
                });

            var nir = Nirs.Create(data, new JsonObject
            {
                ["supplier_id"] = supplierId,
                ["reception_date"] = Today.ToString("yyyy-MM-dd"),
                ["invoice_number"] = Str(invoice["invoice_number"]),
                ["invoice_date"] = Str(invoice["date"]),
                ["efactura_id"] = anafId,
                ["items"] = new JsonArray(lines.Select(l => (JsonNode)new JsonObject
                {
                    ["ingredient_id"] = l.Ingredient,
                    ["invoice_qty"] = l.Line["quantity"]!.DeepClone(),
                    ["received_qty"] = l.Line["quantity"]!.DeepClone(),
                    ["unit"] = Str(l.Line["unit"]),
                    ["unit_price"] = l.Line["unit_price"]!.DeepClone(),
                    ["tva_rate"] = l.Line["tva_rate"]!.DeepClone()
                }).ToArray())
            });
            return Results.Json(new { success = true, nir_id = Int(nir["id"]), nir_number = Str(nir["nir_number"]), supplier_id = supplierId });
        });

        app.MapPost("/api/efactura/save-mapping", (JsonObject body) =>
        {
            var supplierId = Int(body["supplierId"]);
            var name = Str(body["efacturaProductName"]);
            var row = data.Table("efactura_mappings").FirstOrDefault(m => Int(m["supplier_id"]) == supplierId && Same(Str(m["product_name"]), name))
                      ?? data.Insert("efactura_mappings", new JsonObject { ["supplier_id"] = supplierId, ["product_name"] = name });
            row["ingredient_id"] = Int(body["ingredientId"]);
            return Results.Json(new { success = true });
        });
    }

    static JsonObject? Invoice(PlatformData data, string anafId) =>
        data.Table("efactura_invoices").FirstOrDefault(i => Str(i["anaf_id"]) == anafId);

    static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    static int? Mapping(PlatformData data, int supplierId, string? productName) =>
        data.Table("efactura_mappings").Where(m => Int(m["supplier_id"]) == supplierId && Same(Str(m["product_name"]), productName))
            .Select(m => (int?)Int(m["ingredient_id"])).FirstOrDefault();

    static JsonObject Summary(JsonObject invoice) => new()
    {
        ["anaf_id"] = Str(invoice["anaf_id"]),
        ["supplier_name"] = Str(invoice["supplier_name"]),
        ["supplier_cif"] = Str(invoice["supplier_cif"]),
        ["invoice_number"] = Str(invoice["invoice_number"]),
        ["invoice_date"] = Str(invoice["date"]),
        ["total"] = Objects(invoice["lines"]).Sum(l => Num(l["quantity"]) * Num(l["unit_price"]) * (1 + Num(l["tva_rate"]) / 100)),
        ["downloaded"] = invoice["downloaded"]?.GetValue<bool>() == true
    };
}
