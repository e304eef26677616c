/*
 * Holds the JSON shapes of the AI status and of the product, store and quantity suggestions,
 * mapped to snake_case keys for System.Text.Json. The two response wrappers each hold a list that
 * starts empty when the key is absent. The quantity suggestion keeps its numbers nullable, so an
 * absent or null value stays null instead of turning into 0.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Aplicactie_brutarie.Models
{
    /// <summary>
    /// Level and day counts describe progress; Features and DataProgress start as empty
    /// dictionaries when their keys are absent.
    /// </summary>
    public sealed class AiStatus
    {
        [JsonPropertyName("level")]
        public int Level { get; set; }

        [JsonPropertyName("days_of_data")]
        public int DaysOfData { get; set; }

        [JsonPropertyName("next_level_in_days")]
        public int NextLevelInDays { get; set; }

        [JsonPropertyName("features")]
        public Dictionary<string, string> Features { get; set; } = new();

        [JsonPropertyName("data_progress")]
        public Dictionary<string, int> DataProgress { get; set; } = new();
    }

    /// <summary>
    /// Candidate product with a floating-point Score; LastOrdered stays an unparsed string and may
    /// be null.
    /// </summary>
    public sealed class AiProductSuggestion
    {
        [JsonPropertyName("product_id")]
        public int ProductId { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
        [JsonPropertyName("score")]
        public double Score { get; set; }
        [JsonPropertyName("last_ordered")]
        public string? LastOrdered { get; set; }
    }

    public sealed class AiProductSuggestionsResponse
    {
        [JsonPropertyName("suggestions")]
        public List<AiProductSuggestion> Suggestions { get; set; } = new();
    }

    /// <summary>
    /// Same shape as the product suggestion, keyed by store instead of product.
    /// </summary>
    public sealed class AiStoreSuggestion
    {
        [JsonPropertyName("store_id")]
        public int StoreId { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
        [JsonPropertyName("score")]
        public double Score { get; set; }
        [JsonPropertyName("last_ordered")]
        public string? LastOrdered { get; set; }
    }

    public sealed class AiStoreSuggestionsResponse
    {
        [JsonPropertyName("suggestions")]
        public List<AiStoreSuggestion> Suggestions { get; set; } = new();
    }

    /// <summary>
    /// Each field may be null on its own, so callers should check HasValue before using a number.
    /// </summary>
    public sealed class AiQuantitySuggestion
    {
        [JsonPropertyName("recommended_quantity")]
        public int? RecommendedQuantity { get; set; }

        [JsonPropertyName("last_quantity")]
        public int? LastQuantity { get; set; }

        [JsonPropertyName("average_quantity")]
        public double? AverageQuantity { get; set; }

        [JsonPropertyName("last_ordered")]
        public string? LastOrdered { get; set; }
    }
}
