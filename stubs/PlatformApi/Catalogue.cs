// Stands in for the platform's web API, which can't be had here: suppliers, the catalogue
// (ingredients with their stock, products, routes, stores) and draft orders.
using System.Text.Json.Nodes;
using static PlatformApi.PlatformData;

namespace PlatformApi;

static class Catalogue
{
    public static void Map(WebApplication app, PlatformData data)
    {
        foreach (var table in new[] { "suppliers", "ingredients", "products", "routes", "stores" })
        {
            // Deactivated suppliers are kept for their receipts but no longer listed.
            app.MapGet($"/api/{table}", (int? route_id) => data.Table(table).Where(r =>
                (table != "suppliers" || r["is_active"]?.GetValue<bool>() != false)
                && (route_id == null || Int(r["route_id"]) == route_id)));

            app.MapPost($"/api/{table}", (JsonObject body) =>
            {
                if (table == "suppliers") body["is_active"] = true;
                return data.Insert(table, body);
            });

            // A supplier is saved whole; elsewhere a null leaves the field as it is.
            app.MapPut($"/api/{table}/{{id:int}}", (int id, JsonObject body) =>
            {
                var row = data.Find(table, id);
                if (row == null) return PlatformServer.Missing("Inregistrarea");
                foreach (var (key, value) in body)
                    if (key != "id" && key != "is_active" && (value != null || table == "suppliers"))
                        row[key] = value?.DeepClone();
                if (table != "suppliers" && body["is_active"] is { } active) row["is_active"] = active.DeepClone();
                return Results.Json(row);
            });

            app.MapDelete($"/api/{table}/{{id:int}}", (int id) =>
            {
                var row = data.Find(table, id);
                if (row == null) return PlatformServer.Missing("Inregistrarea");
                if (table == "suppliers") row["is_active"] = false;
                else data.Table(table).Remove(row);
                return Results.NoContent();
            });
        }

        app.MapPost("/api/orders/draft", (JsonObject body) =>
        {
            var storeId = Int(body["store_id"]);
            var shift = Str(body["shift"]) ?? "DAY";
            var order = data.Table("orders").FirstOrDefault(o =>
                            Str(o["status"]) == "draft" && Int(o["store_id"]) == storeId && Str(o["shift"]) == shift)
                        ?? data.Insert("orders", new JsonObject
                        {
                            ["store_id"] = storeId, ["route_id"] = Int(body["route_id"]), ["shift"] = shift,
                            ["date"] = Today.ToString("yyyy-MM-dd"), ["status"] = "draft", ["items"] = new JsonArray()
                        });
            return new { id = Int(order["id"]) };
        });

        app.MapGet("/api/orders/{id:int}/items", (int id) =>
            data.Find("orders", id) is { } order ? Results.Json(order["items"]) : PlatformServer.Missing("Comanda"));

        // Each line replaces the order's line for the same product.
        app.MapPut("/api/orders/{id:int}/items", (int id, JsonArray lines) =>
        {
            if (data.Find("orders", id)?["items"] is not JsonArray items) return PlatformServer.Missing("Comanda");
            foreach (var line in Objects(lines))
            {
                var existing = Objects(items).FirstOrDefault(i => Int(i["product_id"]) == Int(line["product_id"]));
                if (existing != null) items.Remove(existing);
                items.Add(line.DeepClone());
            }
            return Results.NoContent();
        });
    }
}
