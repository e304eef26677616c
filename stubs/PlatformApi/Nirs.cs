// Stands in for the platform's web API, which can't be had here: goods receipts (NIR), their
// stock movements and lot codes, the ZPL lot labels, and box sizes per supplier and ingredient.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using static PlatformApi.PlatformData;

namespace PlatformApi;

static class Nirs
{
    record Layout(double LabelWidthMm, double LabelHeightMm, List<LayoutElement> Elements);
    record LayoutElement(string Id, double XMm, double YMm, int FontSize, double? WidthMm, double? HeightMm);

    /// <summary>
    /// The label designer's own default layout, used when no layout is sent.
    /// </summary>
    static readonly Layout DefaultLayout = new(100, 50, new()
    {
        new("product_name", 5, 5, 12, null, null),
        new("supplier", 5, 12, 10, null, null),
        new("lot_code", 5, 19, 14, null, null),
        new("expiry_week", 5, 28, 12, null, null),
        new("expiry_date", 5, 35, 10, null, null),
        new("qr_code", 35, 30, 0, 20, 20)
    });

    public static void Map(WebApplication app, PlatformData data)
    {
        app.MapGet("/api/nir", (string? status, int? supplier_id, string? date_from, string? date_to) =>
            data.Table("nirs").Where(n =>
                (status == null || Str(n["status"]) == status)
                && (supplier_id == null || Int(n["supplier_id"]) == supplier_id)
                && (date_from == null || string.CompareOrdinal(Str(n["reception_date"]), date_from) >= 0)
                && (date_to == null || string.CompareOrdinal(Str(n["reception_date"]), date_to) <= 0)));

        app.MapGet("/api/nir/{id:int}", (int id) =>
            data.Find("nirs", id) is { } nir ? Results.Json(nir) : PlatformServer.Missing("NIR-ul"));

        app.MapPost("/api/nir", (JsonObject body) =>
        {
            var nir = Create(data, body);
            return new { id = Int(nir["id"]), nir_number = Str(nir["nir_number"]) };
        });

        app.MapPut("/api/nir/{id:int}", (int id, JsonObject body) =>
        {
            var nir = data.Find("nirs", id);
            if (nir == null) return PlatformServer.Missing("NIR-ul");
            foreach (var (key, value) in body)
                if (key is not ("id" or "nir_number" or "status" or "created_at"))
                    nir[key] = value?.DeepClone();
            nir["updated_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Fill(data, nir);
            return Results.Json(nir);
        });

        app.MapDelete("/api/nir/{id:int}", (int id) =>
            data.Find("nirs", id) is { } nir && data.Table("nirs").Remove(nir) ? Results.NoContent() : PlatformServer.Missing("NIR-ul"));

        // Loads the received quantities into stock and gives every line its lot code.
        app.MapPost("/api/nir/{id:int}/confirm", (int id, JsonObject? body) =>
        {
            var nir = data.Find("nirs", id);
            if (nir == null) return PlatformServer.Missing("NIR-ul");
            if (Str(nir["status"]) != "draft") return PlatformServer.Fail("Doar un NIR ciorna poate fi confirmat.");

            var boxQtys = body?["box_qtys"] as JsonObject;
            var lots = new JsonArray();
            foreach (var item in Objects(nir["items"]))
            {
                var itemId = Int(item["id"]);
                MoveStock(data, item, +1);
                item["lot_code"] = $"LOT-{Today:yyyy}-{itemId:D4}";
                if (boxQtys?[itemId.ToString()] is { } boxQty) item["box_qty"] = boxQty.DeepClone();
                lots.Add(new JsonObject { ["item_id"] = itemId, ["lot_code"] = item["lot_code"]!.DeepClone(), ["ingredient"] = Str(item["ingredient_name"]) });
            }
            nir["status"] = "confirmed";
            return Results.Json(new JsonObject { ["success"] = true, ["message"] = "NIR confirmat.", ["lot_codes"] = lots });
        });

        app.MapPost("/api/nir/{id:int}/cancel", (int id) =>
        {
            var nir = data.Find("nirs", id);
            if (nir == null) return PlatformServer.Missing("NIR-ul");
            if (Str(nir["status"]) != "confirmed") return PlatformServer.Fail("Doar un NIR confirmat poate fi anulat.");
            foreach (var item in Objects(nir["items"]))
                MoveStock(data, item, -1);
            nir["status"] = "cancelled";
            return Results.Json(new { success = true });
        });

        // Empty until the receipt is confirmed, since the lines have no lot codes before that.
        app.MapPost("/api/nir/{id:int}/labels", (int id, JsonObject? body) =>
        {
            var nir = data.Find("nirs", id);
            if (nir == null) return PlatformServer.Missing("NIR-ul");
            if (Str(nir["status"]) != "confirmed") return Results.Json(new { zpl = "" });

            var layout = body?["layout"]?.Deserialize<Layout>(new JsonSerializerOptions(JsonSerializerDefaults.Web));
            if (layout?.Elements is not { Count: > 0 }) layout = DefaultLayout;
            return Results.Json(new { zpl = string.Concat(Objects(nir["items"]).Select(item => Label(layout, nir, item))) });
        });

        app.MapGet("/api/nir/packaging-default", (int supplier_id, int ingredient_id) =>
            Results.Json(FindPackaging(data, supplier_id, ingredient_id)));

        app.MapPost("/api/nir/packaging-default", (JsonObject body) =>
        {
            var row = FindPackaging(data, Int(body["supplier_id"]), Int(body["ingredient_id"])) ?? data.Insert("packaging", new JsonObject());
            foreach (var (key, value) in body)
                if (key != "id") row[key] = value?.DeepClone();
            row["ingredient_name"] = Str(data.Find("ingredients", Int(body["ingredient_id"]))?["name"]);
            return Results.Json(row);
        });
    }

    /// <summary>
    /// A new draft receipt with the next number.
    /// </summary>
    internal static JsonObject Create(PlatformData data, JsonObject body)
    {
        var nir = data.Insert("nirs", body);
        nir["nir_number"] = $"NIR-{Int(nir["id"]):D4}";
        nir["status"] = "draft";
        nir["created_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        Fill(data, nir);
        return nir;
    }

    static JsonObject? FindPackaging(PlatformData data, int supplierId, int ingredientId) =>
        data.Table("packaging").FirstOrDefault(p => Int(p["supplier_id"]) == supplierId && Int(p["ingredient_id"]) == ingredientId);

    static void MoveStock(PlatformData data, JsonObject item, int sign)
    {
        if (data.Find("ingredients", Int(item["ingredient_id"])) is { } ingredient)
            ingredient["stock_qty"] = Num(ingredient["stock_qty"]) + sign * Num(item["received_qty"]);
    }

    /// <summary>
    /// Line ids, names and the totals (value of the received quantity, and its VAT), worked out
    /// again on every save.
    /// </summary>
    internal static void Fill(PlatformData data, JsonObject nir)
    {
        nir["supplier_name"] = Str(data.Find("suppliers", Int(nir["supplier_id"]))?["name"]);
        decimal value = 0, tva = 0;
        foreach (var item in Objects(nir["items"]))
        {
            if (Int(item["id"]) <= 0)
                item["id"] = data.Table("nirs").SelectMany(n => Objects(n["items"])).Max(i => Int(i["id"])) + 1;
            item["nir_id"] = Int(nir["id"]);
            if (data.Find("ingredients", Int(item["ingredient_id"])) is { } ingredient)
            {
                item["ingredient_name"] = Str(ingredient["name"]);
                item["unit"] ??= Str(ingredient["unit"]);
            }
            var lineValue = Num(item["received_qty"]) * Num(item["unit_price"]);
            value += lineValue;
            tva += lineValue * Num(item["tva_rate"]) / 100;
        }
        nir["total_value"] = Math.Round(value, 2);
        nir["total_tva"] = Math.Round(tva, 2);
    }

    /// <summary>
    /// One label in ZPL at 8 dots per mm (203 dpi): each field where the layout puts it, font
    /// sizes turned from points into dots, the QR code holding the lot code.
    /// </summary>
    static string Label(Layout layout, JsonObject nir, JsonObject item)
    {
        static int Dots(double mm) => (int)Math.Round(mm * 8);
        var lot = Str(item["lot_code"]) ?? "";
        var values = new Dictionary<string, string>
        {
            ["product_name"] = Str(item["ingredient_name"]) ?? "",
            ["supplier"] = Str(nir["supplier_name"]) ?? "",
            ["lot_code"] = lot,
            ["expiry_week"] = Str(item["expiry_week"]) ?? "",
            ["expiry_date"] = DateTime.TryParse(Str(item["expiry_date"]), out var expiry) ? expiry.ToString("dd.MM.yyyy") : ""
        };

        var zpl = new StringBuilder($"^XA^CI28^PW{Dots(layout.LabelWidthMm)}^LL{Dots(layout.LabelHeightMm)}\n");
        foreach (var element in layout.Elements)
        {
            var at = $"^FO{Dots(element.XMm)},{Dots(element.YMm)}";
            if (element.Id == "qr_code")
                zpl.Append($"{at}^BQN,2,{Math.Clamp(Dots(element.WidthMm ?? 20) / 25, 1, 10)}^FDQA,{lot}^FS\n");
            else if (values.TryGetValue(element.Id, out var text))
            {
                var height = (int)Math.Round(element.FontSize * 203 / 72.0);
                zpl.Append($"{at}^A0N,{height},{height}^FD{text}^FS\n");
            }
        }
        return zpl.Append("^XZ\n").ToString();
    }
}
