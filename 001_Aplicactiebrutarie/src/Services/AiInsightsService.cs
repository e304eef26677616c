using System;
using System.Threading.Tasks;
using Aplicactie_brutarie.Models;

namespace Aplicactie_brutarie.Services
{
    public sealed class AiInsightsService
    {
        public static AiInsightsService Instance => throw new NotImplementedException();

        public AiStatus? Status => throw new NotImplementedException();
        public AiPredictionsResponse? Predictions => throw new NotImplementedException();
        public AiAnomaliesResponse? Anomalies => throw new NotImplementedException();

        public event EventHandler<AiInsightsSummary>? SummaryUpdated;
        public event EventHandler<AiPredictionsResponse>? PredictionsUpdated;

        public Task DismissAnomalyAsync(int id) => throw new NotImplementedException();
    }
}
