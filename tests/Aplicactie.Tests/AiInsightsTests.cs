/*
 * Checks AiInsightsService.Instance against two histories served by Platform: a short one read
 * from Data/little-history.json and the default one. After RefreshAsync the service exposes
 * Status, Predictions and Anomalies. The second test also records what the PredictionsUpdated and
 * SummaryUpdated events carry, dismisses the only anomaly, refreshes again and checks that the
 * anomaly stays listed but marked dismissed.
 */
using Aplicactie_brutarie.Models;
using Aplicactie_brutarie.Services;
using Xunit;

namespace Aplicactie.Tests;

public class AiInsightsTests
{
    static AiInsightsService Ai => AiInsightsService.Instance;

    [Fact]
    public async Task Little_history_is_a_cold_start_with_its_progress_and_no_insights()
    {
        await using var platform = await Platform.StartAsync(Path.Combine(AppContext.BaseDirectory, "Data", "little-history.json"));

        await Ai.RefreshAsync();

        Assert.Equal((1, 5, 2), (Ai.Status!.Level, Ai.Status.DaysOfData, Ai.Status.NextLevelInDays));
        Assert.Equal(35, Ai.Status.DataProgress["predictions"]);
        Assert.Equal("locked", Ai.Status.Features["anomaly_detection"]);
        Assert.Empty(Ai.Predictions!.Predictions);
        Assert.Empty(Ai.Anomalies!.Anomalies);
    }

    [Fact]
    public async Task Seed_history_brings_predictions_and_anomalies_and_a_dismissal_stays()
    {
        await using var platform = await Platform.StartAsync();
        AiPredictionsResponse? predicted = null;
        AiInsightsSummary? summary = null;
        // The handlers are kept in locals so that finally removes the same delegates. The service
        // is one static instance, so a handler left attached would keep writing into this test's
        // locals during later tests.
        EventHandler<AiPredictionsResponse> onPredictions = (_, p) => predicted = p;
        EventHandler<AiInsightsSummary> onSummary = (_, s) => summary = s;
        Ai.PredictionsUpdated += onPredictions;
        Ai.SummaryUpdated += onSummary;
        try
        {
            await Ai.RefreshAsync();
            var anomaly = Assert.Single(Ai.Anomalies!.Anomalies);
            // This copies the summary raised by the first refresh, before the dismissal. The later
            // assertions compare it (1 anomaly, 1 critical) with the summary from the second
            // refresh (0 anomalies).
            var firstSummary = summary!;
            await Ai.DismissAnomalyAsync(anomaly.Id);
            await Ai.RefreshAsync();

            Assert.Equal((4, 28), (Ai.Status!.Level, Ai.Status.DaysOfData));
            // Same checks identity, not equality: the event handed out the very object the service
            // now exposes.
            Assert.Same(Ai.Predictions, predicted);
            var byName = predicted!.Predictions.ToDictionary(p => p.ProductName);
            Assert.Equal((150, "rising", 9.1), (byName["Paine alba"].PredictedQuantity, byName["Paine alba"].Trend, byName["Paine alba"].TrendPercent));
            Assert.Equal("falling", byName["Covrigi"].Trend);
            Assert.Equal("stable", byName["Croissant"].Trend);
            Assert.Equal(0.93, byName["Croissant"].Confidence);
            Assert.Equal(("critical", false), (anomaly.Severity, anomaly.IsDismissed));
            Assert.StartsWith("Cozonac: 53 buc.", anomaly.Title);
            Assert.Equal((1, 1), (firstSummary.AnomaliesCount, firstSummary.CriticalAnomaliesCount));
            // A dismissed anomaly is not removed from the list. It stays in the list with
            // IsDismissed set, and only the summary count drops to zero.
            Assert.True(Assert.Single(Ai.Anomalies!.Anomalies, a => a.Id == anomaly.Id).IsDismissed);
            Assert.Equal(0, summary!.AnomaliesCount);
        }
        finally
        {
            Ai.PredictionsUpdated -= onPredictions;
            Ai.SummaryUpdated -= onSummary;
        }
    }
}
