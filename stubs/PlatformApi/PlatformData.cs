// Stands in for the platform's web API, which can't be had here: its data, kept in memory.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PlatformApi;

/// <summary>
/// Tables of JSON objects, each with an "id", loaded from the seed file's arrays. A seed row may give
/// "day" (days from today) instead of "date", so the seed data stays recent.
/// </summary>
public sealed class PlatformData
{
    readonly Dictionary<string, List<JsonObject>> _tables = new();

    public static DateTime Today => DateTime.Today;

    public static PlatformData Load(string seedPath)
    {
        var data = new PlatformData();
        foreach (var (name, node) in JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject())
        {
            if (node is not JsonArray rows) continue;
            data._tables[name] = rows.Select(r => r!.DeepClone().AsObject()).ToList();
            foreach (var row in data._tables[name].Where(r => r.ContainsKey("day")))
            {
                row["date"] = Today.AddDays(Int(row["day"])).ToString("yyyy-MM-dd");
                row.Remove("day");
            }
        }
        return data;
    }

    public List<JsonObject> Table(string name) =>
        _tables.TryGetValue(name, out var rows) ? rows : _tables[name] = new List<JsonObject>();

    public JsonObject? Find(string table, int id) => Table(table).FirstOrDefault(r => Int(r["id"]) == id);

    public JsonObject Insert(string table, JsonObject row)
    {
        row["id"] = Table(table).Select(r => Int(r["id"])).DefaultIfEmpty(0).Max() + 1;
        Table(table).Add(row);
        return row;
    }

    public static decimal Num(JsonNode? node) =>
        node is JsonValue value && value.GetValueKind() == JsonValueKind.Number
            ? decimal.Parse(value.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture)
            : 0;

    public static int Int(JsonNode? node) => (int)Num(node);

    public static string? Str(JsonNode? node) =>
        node is JsonValue value && value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : null;

    public static IEnumerable<JsonObject> Objects(JsonNode? array) =>
        array is JsonArray items ? items.OfType<JsonObject>() : Enumerable.Empty<JsonObject>();
}
