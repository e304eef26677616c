// Stands in for the platform's web API, which can't be had here: AI insights worked out from the
// order history. The level follows the days of data; predictions and anomaly detection start at
// 14 days. A product's prediction is its average over the last 7 days with data, its trend the
// change against the 7 days before; a day is an anomaly when its quantity is at least half again
// away from the product's median day.
using System.Text.Json.Nodes;
using static PlatformApi.PlatformData;

namespace PlatformApi;

static class Ai
{
    const int DaysForFeatures = 14;
    static readonly int[] LevelStarts = { 0, 7, DaysForFeatures, 28 };

    public static void Map(WebApplication app, PlatformData data)
    {
        app.MapGet("/api/ai/status", () => Status(data));
        app.MapGet("/api/ai/predictions", () => new JsonObject { ["predictions"] = Predictions(data) });
        app.MapGet("/api/ai/anomalies", () => new JsonObject { ["anomalies"] = Anomalies(data) });

        app.MapGet("/api/ai/summary", () =>
        {
            var status = Status(data);
            var anomalies = Objects(Anomalies(data)).Where(a => a["is_dismissed"]!.GetValue<bool>() == false).ToList();
            return new JsonObject
            {
                ["level"] = status["level"]!.DeepClone(),
                ["predictions_count"] = Predictions(data).Count,
                ["anomalies_count"] = anomalies.Count,
                ["critical_anomalies_count"] = anomalies.Count(a => Str(a["severity"]) == "critical"),
                ["features"] = status["features"]!.DeepClone()
            };
        });

        app.MapPost("/api/ai/anomalies/{id:int}/dismiss", (int id) =>
        {
            if (data.Find("ai_anomalies", id) is not { } anomaly) return PlatformServer.Missing("Anomalia");
            anomaly["is_dismissed"] = true;
            return Results.NoContent();
        });
    }

    /// <summary>
    /// Every product's total quantity per day with orders, in date order.
    /// </summary>
    static Dictionary<int, List<(string Date, decimal Qty)>> DailyQuantities(PlatformData data, out List<string> days)
    {
        days = data.Table("orders").Select(o => Str(o["date"])!).Distinct().Order(StringComparer.Ordinal).ToList();
        var dates = days;
        return data.Table("orders")
            .SelectMany(o => Objects(o["items"]).Select(i => (Date: Str(o["date"])!, Product: Int(i["product_id"]), Qty: Num(i["qty"]))))
            .GroupBy(l => l.Product)
            .ToDictionary(g => g.Key, g => dates.Select(d => (d, g.Where(l => l.Date == d).Sum(l => l.Qty))).ToList());
    }

    static JsonObject Status(PlatformData data)
    {
        DailyQuantities(data, out var days);
        var level = LevelStarts.Count(start => days.Count >= start);
        var next = level < LevelStarts.Length ? LevelStarts[level] - days.Count : 0;
        var progress = Math.Min(100, days.Count * 100 / DaysForFeatures);
        var feature = days.Count >= DaysForFeatures ? "active" : "locked";
        return new JsonObject
        {
            ["level"] = level,
            ["days_of_data"] = days.Count,
            ["next_level_in_days"] = next,
            ["features"] = new JsonObject { ["predictions"] = feature, ["anomaly_detection"] = feature },
            ["data_progress"] = new JsonObject { ["predictions"] = progress, ["anomaly_detection"] = progress }
        };
    }

    static string ProductName(PlatformData data, int id) => Str(data.Find("products", id)?["name"]) ?? $"Produs {id}";

    static JsonArray Predictions(PlatformData data)
    {
        var daily = DailyQuantities(data, out var days);
        var predictions = new JsonArray();
        if (days.Count < DaysForFeatures) return predictions;

        foreach (var (product, quantities) in daily)
        {
            var recent = quantities.TakeLast(7).Average(q => q.Qty);
            var before = quantities.SkipLast(7).TakeLast(7).Average(q => q.Qty);
            var percent = before == 0 ? 0 : Math.Round((recent - before) / before * 100, 1);
            predictions.Add(new JsonObject
            {
                ["product_name"] = ProductName(data, product),
                ["predicted_quantity"] = (int)Math.Round(recent),
                ["trend"] = percent > 5 ? "rising" : percent < -5 ? "falling" : "stable",
                ["trend_percent"] = percent,
                ["confidence"] = Math.Round(Math.Min(0.95, days.Count / 30.0), 2)
            });
        }
        return predictions;
    }

    /// <summary>
    /// Each anomaly keeps one id, so that a dismissal stays.
    /// </summary>
    static JsonArray Anomalies(PlatformData data)
    {
        var daily = DailyQuantities(data, out var days);
        var anomalies = new JsonArray();
        if (days.Count < DaysForFeatures) return anomalies;

        foreach (var (product, quantities) in daily)
        {
            var sorted = quantities.Select(q => q.Qty).Order().ToList();
            var usual = sorted[sorted.Count / 2];
            if (usual == 0) continue;
            foreach (var (date, qty) in quantities)
            {
                var change = (qty - usual) / usual;
                if (Math.Abs(change) < 0.5m) continue;

                var row = data.Table("ai_anomalies").FirstOrDefault(a => Int(a["product_id"]) == product && Str(a["date"]) == date)
                          ?? data.Insert("ai_anomalies", new JsonObject { ["product_id"] = product, ["date"] = date, ["is_dismissed"] = false });
                anomalies.Add(new JsonObject
                {
                    ["id"] = Int(row["id"]),
                    ["title"] = $"{ProductName(data, product)}: {qty:0} buc. pe {DateTime.Parse(date):dd.MM}",
                    ["description"] = $"De obicei se comanda {usual:0} buc. pe zi ({change:+0%;-0%}).",
                    ["severity"] = Math.Abs(change) >= 1 ? "critical" : "warning",
                    ["is_dismissed"] = row["is_dismissed"]!.DeepClone()
                });
            }
        }
        return anomalies;
    }
}
