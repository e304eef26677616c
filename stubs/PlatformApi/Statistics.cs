// Stands in for the platform's web API, which can't be had here: the statistics the reports read,
// worked out over the orders (and production runs) dated within the period asked for.
using System.Text.Json.Nodes;
using static PlatformApi.PlatformData;

namespace PlatformApi;

static class Statistics
{
    public static void Map(WebApplication app, PlatformData data)
    {
        IEnumerable<JsonObject> InPeriod(string table, string from, string to) => data.Table(table).Where(r =>
            string.CompareOrdinal(Str(r["date"]), from) >= 0 && string.CompareOrdinal(Str(r["date"]), to) <= 0);

        IEnumerable<(JsonObject Order, JsonObject Item)> Lines(string from, string to) =>
            InPeriod("orders", from, to).SelectMany(o => Objects(o["items"]).Select(i => (o, i)));

        string ProductName(JsonNode? id) => Str(data.Find("products", Int(id))?["name"]) ?? "";

        app.MapGet("/api/statistics/daily-orders", (string from, string to) =>
            InPeriod("orders", from, to).GroupBy(o => Str(o["date"])).OrderBy(g => g.Key)
                .Select(g => new { date = g.Key, orderCount = g.Count() }));

        app.MapGet("/api/statistics/top-products", (string from, string to, int? limit) =>
            Lines(from, to).GroupBy(l => ProductName(l.Item["product_id"]))
                .Select(g => new { name = g.Key, quantity = (int)g.Sum(l => Num(l.Item["qty"])) })
                .OrderByDescending(p => p.quantity).Take(limit ?? 10));

        app.MapGet("/api/statistics/avg-production-time", (string from, string to) =>
            InPeriod("production_runs", from, to).GroupBy(r => ProductName(r["product_id"]))
                .Select(g => new { productName = g.Key, totalRuns = g.Count(), avgMinutes = g.Average(r => (double)Num(r["minutes"])) }));

        // Revenue is the ordered quantities at the products' prices.
        app.MapGet("/api/statistics/top-routes", (string from, string to, int? limit) =>
            Lines(from, to).GroupBy(l => Str(data.Find("routes", Int(l.Order["route_id"]))?["name"]) ?? "")
                .Select(g => new
                {
                    name = g.Key,
                    orderCount = g.Select(l => l.Order).Distinct().Count(),
                    revenue = g.Sum(l => Num(l.Item["qty"]) * Num(data.Find("products", Int(l.Item["product_id"]))?["price"])),
                    totalProducts = (int)g.Sum(l => Num(l.Item["qty"]))
                })
                .OrderByDescending(r => r.revenue).Take(limit ?? 10));
    }
}
