using System;
using System.Threading;
using System.Threading.Tasks;
using Aplicactie_brutarie.Data;
using Aplicactie_brutarie.Models;

namespace Aplicactie_brutarie.Services
{
    /// <summary>
    /// The platform's AI insights for the dashboard: the data level, tomorrow's predictions and
    /// the anomalies, with the latest of each kept here for the panel.
    /// </summary>
    public sealed class AiInsightsService
    {
        private static readonly AiInsightsService _instance = new();
        public static AiInsightsService Instance => _instance;

        private AiInsightsService() { }

        public AiStatus? Status { get; private set; }
        public AiPredictionsResponse? Predictions { get; private set; }
        public AiAnomaliesResponse? Anomalies { get; private set; }
        public AiInsightsSummary? Summary { get; private set; }

        public event EventHandler<AiInsightsSummary>? SummaryUpdated;
        public event EventHandler<AiPredictionsResponse>? PredictionsUpdated;

        /// <summary>
        /// Fetches everything again. The summary event comes last, once the status and the
        /// anomalies it goes with are in place.
        /// </summary>
        public async Task RefreshAsync(CancellationToken ct = default)
        {
            Status = await ApiHttp.GetAsync<AiStatus>("/api/ai/status", ct);
            Predictions = await ApiHttp.GetAsync<AiPredictionsResponse>("/api/ai/predictions", ct);
            if (Predictions != null) PredictionsUpdated?.Invoke(this, Predictions);
            Anomalies = await ApiHttp.GetAsync<AiAnomaliesResponse>("/api/ai/anomalies", ct);
            Summary = await ApiHttp.GetAsync<AiInsightsSummary>("/api/ai/summary", ct);
            if (Summary != null) SummaryUpdated?.Invoke(this, Summary);
        }

        public Task DismissAnomalyAsync(int id) => ApiHttp.PostAsync<object, object>($"/api/ai/anomalies/{id}/dismiss", new { });
    }
}
