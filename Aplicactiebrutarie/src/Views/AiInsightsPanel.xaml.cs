/*
 * Shows AI status, product demand predictions and non-dismissed anomalies from the shared
 * AiInsightsService instance on a dashboard panel. While the control is loaded, it listens to the
 * service's summary and prediction events, moves each one to the UI thread and rebuilds the
 * matching section. On load it also draws any data the service already holds. Each section's items
 * are turned into small binding objects with preformatted text and brushes. Dismissing an anomaly
 * calls the service, then flags the cached item and redraws the list.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Aplicactie_brutarie.Models;
using Aplicactie_brutarie.Services;

namespace Aplicactie_brutarie.Views;

/// <summary>
/// Panoul de predictii si anomalii AI pentru dashboard.
/// </summary>
public partial class AiInsightsPanel : UserControl
{
    public AiInsightsPanel()
    {
        InitializeComponent();
        // Subscribing on Loaded and unsubscribing on Unloaded keeps the singleton service from
        // holding this control's handlers once it leaves the visual tree, and avoids duplicate
        // handlers if it is loaded again.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var svc = AiInsightsService.Instance;
        svc.SummaryUpdated    += OnSummaryUpdated;
        svc.PredictionsUpdated += OnPredictionsUpdated;

        // Afiseaza datele disponibile imediat daca exista
        if (svc.Status != null) UpdateStatus(svc.Status);
        if (svc.Predictions != null) UpdatePredictions(svc.Predictions);
        if (svc.Anomalies != null) UpdateAnomalies(svc.Anomalies);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        var svc = AiInsightsService.Instance;
        svc.SummaryUpdated    -= OnSummaryUpdated;
        svc.PredictionsUpdated -= OnPredictionsUpdated;
    }

    // ==================== Handlerele evenimentelor ====================

    private void OnSummaryUpdated(object? sender, AiInsightsSummary summary)
    {
        // The summary argument is ignored; status and anomalies are re-read from the service.
        // Dispatcher.Invoke runs the update on the UI thread and blocks the raising thread until
        // it finishes.
        Dispatcher.Invoke(() =>
        {
            var svc = AiInsightsService.Instance;
            if (svc.Status != null)   UpdateStatus(svc.Status);
            if (svc.Anomalies != null) UpdateAnomalies(svc.Anomalies);
        });
    }

    private void OnPredictionsUpdated(object? sender, AiPredictionsResponse preds)
    {
        Dispatcher.Invoke(() => UpdatePredictions(preds));
    }

    // ==================== Actualizare UI ====================

    private void UpdateStatus(AiStatus status)
    {
        LevelText.Text = $"Nivel {status.Level} • {status.DaysOfData} zile de date";

        // Levels below 3 count as cold start and show the progress panel. When NextLevelInDays is
        // 0 or less, the message switches to the all-active text.
        if (status.Level < 3) // cold start
        {
            ColdStartPanel.Visibility = Visibility.Visible;
            ColdStartMessage.Text = status.NextLevelInDays > 0
                ? $"Mai sunt necesare ~{status.NextLevelInDays} zile de date."
                : "Toate functiile sunt active.";

            // TryGetValue leaves the out value at 0 when a key is missing, so an absent entry
            // shows as 0%.
            status.DataProgress.TryGetValue("predictions", out int predPct);
            status.DataProgress.TryGetValue("anomaly_detection", out int anomPct);
            PredProgress.Value = predPct;
            PredProgressText.Text = $"{predPct}%";
            AnomalyProgress.Value = anomPct;
            AnomalyProgressText.Text = $"{anomPct}%";
        }
        else
        {
            ColdStartPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void UpdatePredictions(AiPredictionsResponse preds)
    {
        // An empty prediction list hides the header and list rather than showing an empty grid.
        bool hasPreds = preds.Predictions.Count > 0;
        PredictionsHeader.Visibility = hasPreds ? Visibility.Visible : Visibility.Collapsed;
        PredictionsList.Visibility   = hasPreds ? Visibility.Visible : Visibility.Collapsed;
        // Of the two updates, whichever runs later decides the final empty-state visibility.
        EmptyState.Visibility        = !hasPreds && AnomaliesList.Visibility != Visibility.Visible
                                       ? Visibility.Visible : Visibility.Collapsed;

        // Trend text example: rising with 12.34 gives "↑ 12.3%", and falling with -5.06 gives "↓
        // 5.1%" through Math.Abs. Any other trend value shows the grey stable text. The cast
        // truncates confidence, so 0.876 becomes 87.
        PredictionsList.ItemsSource = preds.Predictions
            .Select(p => new PredictionVM
            {
                ProductName      = p.ProductName,
                PredictedQuantity = p.PredictedQuantity,
                TrendDisplay     = p.Trend == "rising"  ? $"↑ {p.TrendPercent:F1}%"
                                 : p.Trend == "falling" ? $"↓ {Math.Abs(p.TrendPercent):F1}%"
                                 : "→ stabil",
                TrendColor       = p.Trend == "rising"  ? new SolidColorBrush(Color.FromRgb(72, 187, 120))
                                 : p.Trend == "falling" ? new SolidColorBrush(Color.FromRgb(252, 86, 86))
                                 : new SolidColorBrush(Color.FromRgb(153, 153, 153)),
                ConfidencePercent = (int)(p.Confidence * 100)
            })
            .ToList();
    }

    private void UpdateAnomalies(AiAnomaliesResponse anomalies)
    {
        // Dismissed anomalies are filtered out on every redraw, so flagging an item and calling
        // this again removes it from view.
        var visible = anomalies.Anomalies.Where(a => !a.IsDismissed).ToList();
        bool hasItems = visible.Count > 0;

        AnomaliesHeader.Visibility = hasItems ? Visibility.Visible : Visibility.Collapsed;
        AnomaliesList.Visibility   = hasItems ? Visibility.Visible : Visibility.Collapsed;
        // The empty-state text only shows when neither anomalies nor predictions are listed; each
        // update sets it from its own list and the other list's visibility.
        EmptyState.Visibility      = !hasItems && PredictionsList.Visibility != Visibility.Visible
                                     ? Visibility.Visible : Visibility.Collapsed;

        // Critical anomalies are red and warnings orange; any other severity string falls back to
        // blue. The alpha (64, 48, 32) drops with severity, giving lighter tints.
        AnomaliesList.ItemsSource = visible.Select(a => new AnomalyVM
        {
            Id            = a.Id,
            Title         = a.Title,
            Description   = a.Description,
            SeverityBackground = a.Severity switch
            {
                "critical" => new SolidColorBrush(Color.FromArgb(64, 252, 86, 86)),
                "warning"  => new SolidColorBrush(Color.FromArgb(48, 237, 138, 54)),
                _          => new SolidColorBrush(Color.FromArgb(32, 102, 126, 234)),
            }
        }).ToList();
    }

    // ==================== Click Dismiss ====================

    private async void DismissAnomaly_Click(object sender, RoutedEventArgs e)
    {
        // Only clicks whose button Tag holds an int id are handled; anything else is ignored.
        if (sender is Button btn && btn.Tag is int anomalyId)
        {
            try
            {
                // The cached anomaly is flagged only after the service call completes. If it
                // throws, the catch swallows the error and the list stays unchanged, so the
                // exception never escapes this async void handler.
                await AiInsightsService.Instance.DismissAnomalyAsync(anomalyId);
                // Elimina anomalia din lista curenta si reafiseaza
                if (AiInsightsService.Instance.Anomalies != null)
                {
                    var existing = AiInsightsService.Instance.Anomalies.Anomalies
                        .FirstOrDefault(x => x.Id == anomalyId);
                    if (existing != null) existing.IsDismissed = true;
                    UpdateAnomalies(AiInsightsService.Instance.Anomalies);
                }
            }
            catch { /* dismissarea e silentioasa */ }
        }
    }
}

// ==================== ViewModels pentru Binding ====================

internal class PredictionVM
{
    /// <summary>
    /// Flattened display values for PredictionsList item bindings, built fresh on each prediction
    /// update.
    /// </summary>
    public string ProductName      { get; set; } = "";
    public int    PredictedQuantity { get; set; }
    public string TrendDisplay      { get; set; } = "";
    public System.Windows.Media.Brush TrendColor { get; set; } = System.Windows.Media.Brushes.Gray;
    public int    ConfidencePercent { get; set; }
}

/// <summary>
/// Display values for AnomaliesList items; Id is kept so a dismiss button can identify its anomaly.
/// </summary>
internal class AnomalyVM
{
    public int    Id          { get; set; }
    public string Title       { get; set; } = "";
    public string Description { get; set; } = "";
    public System.Windows.Media.Brush SeverityBackground { get; set; }
        = System.Windows.Media.Brushes.Transparent;
}
