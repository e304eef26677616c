/*
 * Holds a summary of AI insights as a plain JSON data object, with each property mapped to a
 * snake_case JSON key through JsonPropertyName.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Aplicactie_brutarie.Models
{
    /// <summary>
    /// Summary of AI insights: level, prediction and anomaly counts, and feature flags.
    /// </summary>
    public sealed class AiInsightsSummary
    {
        [JsonPropertyName("level")]
        public int Level { get; set; }

        [JsonPropertyName("predictions_count")]
        public int PredictionsCount { get; set; }

        [JsonPropertyName("anomalies_count")]
        public int AnomaliesCount { get; set; }

        [JsonPropertyName("critical_anomalies_count")]
        public int CriticalAnomaliesCount { get; set; }

        /// <summary>
        /// Starts as an empty dictionary, so JSON without a "features" key leaves it empty rather
        /// than null.
        /// </summary>
        [JsonPropertyName("features")]
        public Dictionary<string, string> Features { get; set; } = new();
    }
}
