/*
 * Models the JSON returned by the AI insights endpoints: a prediction list and an anomaly list,
 * each wrapped in an object with a single array property. JsonPropertyName maps the snake_case
 * keys to these properties. Lists start empty and strings start as empty text, so a missing key
 * leaves a usable default instead of null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Aplicactie_brutarie.Models
{
    public sealed class AiPredictionsResponse
    {
        /// <summary>
        /// The array sits under the "predictions" key; when that key is missing, the list stays
        /// empty.
        /// </summary>
        [JsonPropertyName("predictions")]
        public List<AiPrediction> Predictions { get; set; } = new();
    }

    /// <summary>
    /// Tomorrow's expected quantity of one product; Trend is "rising", "falling" or "stable" and
    /// Confidence runs from 0 to 1.
    /// </summary>
    public sealed class AiPrediction
    {
        [JsonPropertyName("product_name")]
        public string ProductName { get; set; } = "";
        [JsonPropertyName("predicted_quantity")]
        public int PredictedQuantity { get; set; }
        [JsonPropertyName("trend")]
        public string Trend { get; set; } = "";
        [JsonPropertyName("trend_percent")]
        public double TrendPercent { get; set; }
        [JsonPropertyName("confidence")]
        public double Confidence { get; set; }
    }

    public sealed class AiAnomaliesResponse
    {
        [JsonPropertyName("anomalies")]
        public List<AiAnomaly> Anomalies { get; set; } = new();
    }

    /// <summary>
    /// Severity is "critical", "warning" or "info".
    /// </summary>
    public sealed class AiAnomaly
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }
        [JsonPropertyName("title")]
        public string Title { get; set; } = "";
        [JsonPropertyName("description")]
        public string Description { get; set; } = "";
        [JsonPropertyName("severity")]
        public string Severity { get; set; } = "";
        /// <summary>
        /// Dismissed anomalies are deserialized like any other anomaly, and only this flag marks
        /// them.
        /// </summary>
        [JsonPropertyName("is_dismissed")]
        public bool IsDismissed { get; set; }
    }
}
