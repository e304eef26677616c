/*
 * Report builder window. ReadConfig turns the controls into a ReportConfig and ApplyConfig writes
 * one back, so a run and a saved configuration share one shape. Run_Click checks every formula
 * before RunAsync fetches from ReportDataService. For a single period, RunAsync then applies
 * formulas, sorting, the chart, grouping and the column choice, in that order; compare mode
 * fetches a side-by-side table instead. The last result, its template, filters and chart are kept
 * in fields that the Excel and PDF exports read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Aplicactie_brutarie.Data;
using Aplicactie_brutarie.Reports;
using Aplicactie_brutarie.ViewModels;
using OxyPlot;

namespace Aplicactie_brutarie
{
    /// <summary>
    /// Builds a report from a ReportConfig: fetch, formula columns, sorting, grouping and the
    /// chosen columns, or two periods side by side; exports it and keeps named configurations.
    /// </summary>
    public partial class ReportsWindow : Window
    {
        /// <summary>
        /// Editable formula rows bound to the grid; ReadConfig drops rows whose name or expression
        /// is blank.
        /// </summary>
        private readonly ObservableCollection<FormulaColumn> _formulas = new();
        /// <summary>
        /// _result, _resultTemplate and _resultFilters are set together at the end of RunAsync, and
        /// the exports do nothing while _result or _resultTemplate is null.
        /// </summary>
        private DataTable? _result;
        /// <summary>
        /// Null when the last run had the chart option off; the exporters receive it as it is.
        /// </summary>
        private PlotModel? _chart;
        private ReportTemplateDescriptor? _resultTemplate;
        private ReportFilters? _resultFilters;

        /// <summary>
        /// Assumes TemplateBox has a selection; the constructor selects the first template.
        /// </summary>
        private ReportTemplateDescriptor SelectedTemplate => (ReportTemplateDescriptor)TemplateBox.SelectedItem;

        public ReportsWindow()
        {
            InitializeComponent();
            FormulasGrid.ItemsSource = _formulas;
            // The main period runs from 30 days ago to today, 31 days in all.
            FromDate.SelectedDate = DateTime.Today.AddDays(-30);
            ToDate.SelectedDate = DateTime.Today;
            // The comparison period runs from 61 to 31 days ago, the same 31 days ending the day
            // before the main period starts.
            CompareFromDate.SelectedDate = DateTime.Today.AddDays(-61);
            CompareToDate.SelectedDate = DateTime.Today.AddDays(-31);
            TemplateBox.ItemsSource = ReportTemplates.All;
            TemplateBox.SelectedIndex = 0;
            // The configuration names are loaded here and reloaded after each save or delete.
            ConfigsBox.ItemsSource = ReportConfigStore.Instance.GetConfigNames();
            Loaded += async (_, _) =>
            {
                try
                {
                    // Categories load after the window is shown. If loading fails, only the status
                    // line changes and the list stays unset, so ReadConfig sends no category
                    // filter.
                    CategoriesList.ItemsSource = (await ReportDataService.Instance.GetAvailableCategoriesAsync())
                        .Select(c => new FilterCheckItem { Name = c }).ToList();
                }
                catch (Exception ex)
                {
                    StatusText.Text = "Categoriile nu au putut fi incarcate: " + ex.Message;
                }
            };
        }

        /// <summary>
        /// Switching template resets to that template's default columns and grouping and clears the
        /// sort.
        /// </summary>
        private void Template_Changed(object sender, SelectionChangedEventArgs e) => ShowTemplate(null, SelectedTemplate.DefaultGroupBy, null);

        private void ShowTemplate(ICollection<string>? visibleKeys, string? groupBy, string? sortBy)
        {
            DescriptionText.Text = SelectedTemplate.Description;
            // With saved keys, a column is checked only if its key is in the list; with null, the
            // template's DefaultVisible decides.
            ColumnsList.ItemsSource = SelectedTemplate.AvailableColumns
                .Select(c => new ColumnCheckItem { Key = c.Key, Label = c.Label, IsSelected = visibleKeys?.Contains(c.Key) ?? c.DefaultVisible })
                .ToList();
            // The leading empty string stands for no grouping or sorting, and ReadConfig turns it
            // back into null.
            GroupByBox.ItemsSource = new[] { "" }.Concat(SelectedTemplate.AvailableColumns.Where(c => c.Groupable).Select(c => c.Key)).ToList();
            SortBox.ItemsSource = new[] { "" }.Concat(SelectedTemplate.AvailableColumns.Where(c => c.Sortable).Select(c => c.Key)).ToList();
            GroupByBox.SelectedItem = groupBy ?? "";
            SortBox.SelectedItem = sortBy ?? "";
        }

        /// <summary>
        /// Missing dates fall back to the same 30-day default. Shift takes the chosen item's text
        /// only when an item after the first is selected. An empty category selection becomes null,
        /// meaning no category filter.
        /// </summary>
        private ReportConfig ReadConfig() => new()
        {
            Name = ConfigNameBox.Text.Trim(),
            TemplateType = SelectedTemplate.Type,
            VisibleColumnKeys = ((List<ColumnCheckItem>)ColumnsList.ItemsSource).Where(c => c.IsSelected).Select(c => c.Key).ToList(),
            Filters = new ReportFilters
            {
                DateFrom = FromDate.SelectedDate ?? DateTime.Today.AddDays(-30),
                DateTo = ToDate.SelectedDate ?? DateTime.Today,
                Shift = ShiftBox.SelectedIndex > 0 ? (ShiftBox.SelectedItem as ComboBoxItem)?.Content?.ToString() : null,
                CategoryNames = (CategoriesList.ItemsSource as List<FilterCheckItem>)?.Where(c => c.IsSelected).Select(c => c.Name).ToList() is { Count: > 0 } names ? names : null
            },
            GroupByColumn = GroupByBox.SelectedItem as string is { Length: > 0 } group ? group : null,
            SortColumn = SortBox.SelectedItem as string is { Length: > 0 } sort ? sort : null,
            SortAscending = SortAscendingBox.IsChecked == true,
            FormulaColumns = _formulas.Where(f => !string.IsNullOrWhiteSpace(f.Name) && !string.IsNullOrWhiteSpace(f.Expression)).ToList(),
            IsCompareMode = CompareBox.IsChecked == true,
            CompareDateFrom = CompareFromDate.SelectedDate,
            CompareDateTo = CompareToDate.SelectedDate,
            ShowChart = ChartBox.IsChecked == true
        };

        private void ApplyConfig(ReportConfig config)
        {
            // The template is selected first because ShowTemplate reads SelectedTemplate. Calling
            // ShowTemplate directly then restores the saved columns, grouping and sort, whatever
            // Template_Changed had set.
            TemplateBox.SelectedItem = ReportTemplates.Get(config.TemplateType);
            ShowTemplate(config.VisibleColumnKeys, config.GroupByColumn, config.SortColumn);
            FromDate.SelectedDate = config.Filters.DateFrom;
            ToDate.SelectedDate = config.Filters.DateTo;
            // Shift text maps to list positions: "zi" to 1, "noapte" to 2, and anything else,
            // including null, to 0, which ReadConfig reads as no shift filter.
            ShiftBox.SelectedIndex = config.Filters.Shift == "zi" ? 1 : config.Filters.Shift == "noapte" ? 2 : 0;
            // If the categories haven't loaded, there is nothing to tick, and the saved category
            // filter is not restored.
            foreach (var category in CategoriesList.ItemsSource as List<FilterCheckItem> ?? new())
                category.IsSelected = config.Filters.CategoryNames?.Contains(category.Name) == true;
            SortAscendingBox.IsChecked = config.SortAscending;
            // The formula list is replaced, not merged.
            _formulas.Clear();
            foreach (var formula in config.FormulaColumns)
                _formulas.Add(formula);
            CompareBox.IsChecked = config.IsCompareMode;
            CompareFromDate.SelectedDate = config.CompareDateFrom;
            CompareToDate.SelectedDate = config.CompareDateTo;
            ChartBox.IsChecked = config.ShowChart;
            ConfigNameBox.Text = config.Name;
        }

        private async void Run_Click(object sender, RoutedEventArgs e)
        {
            var config = ReadConfig();
            var template = SelectedTemplate;
            var columns = template.AvailableColumns.Select(c => c.Key).ToList();
            // Every formula is checked before any fetch, against the template's column keys only,
            // and the first invalid one stops the run with its error.
            foreach (var formula in config.FormulaColumns)
            {
                if (!ExpressionParser.TryValidate(formula.Expression, columns, out var error))
                {
                    MessageBox.Show($"Formula \"{formula.Name}\": {error}", "Formula invalida", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            try
            {
                await RunAsync(config, template);
            }
            catch (Exception ex)
            {
                // Clears the progress text RunAsync put in the status line.
                StatusText.Text = "";
                MessageBox.Show("Eroare la generarea raportului:\n\n" + ex.Message, "Eroare", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task RunAsync(ReportConfig config, ReportTemplateDescriptor template)
        {
            var service = ReportDataService.Instance;
            StatusText.Text = "Se genereaza...";
            DataTable table;
            if (config.IsCompareMode)
            {
                // The second period reuses the shift and categories; a missing compare date falls
                // back to the main period's date.
                var second = new ReportFilters
                {
                    DateFrom = config.CompareDateFrom ?? config.Filters.DateFrom,
                    DateTo = config.CompareDateTo ?? config.Filters.DateTo,
                    Shift = config.Filters.Shift,
                    CategoryNames = config.Filters.CategoryNames
                };
                table = await service.FetchComparisonDataAsync(template.Type, config.Filters, second);
                // With a chart, both periods are fetched again one by one, so compare mode makes
                // three fetches. The labels use day.month, so 1 to 31 March gives "01.03-31.03".
                // Formulas, sorting, grouping and the column choice are not applied in this
                // branch.
                _chart = config.ShowChart
                    ? ReportChartBuilder.BuildComparisonChart(template.Type,
                        await service.FetchDataAsync(template.Type, config.Filters), await service.FetchDataAsync(template.Type, second),
                        $"{config.Filters.DateFrom:dd.MM}-{config.Filters.DateTo:dd.MM}", $"{second.DateFrom:dd.MM}-{second.DateTo:dd.MM}")
                    : null;
            }
            else
            {
                // Formula columns are added first, so they can be sorted, grouped and shown like
                // fetched columns.
                table = service.ApplyFormulaColumns(await service.FetchDataAsync(template.Type, config.Filters), config.FormulaColumns);
                if (config.SortColumn != null)
                    table = service.ApplySorting(table, config.SortColumn, config.SortAscending);
                // The chart is drawn from the rows before the subtotals are added.
                _chart = config.ShowChart ? ReportChartBuilder.BuildChart(template.Type, table, config.GroupByColumn ?? "") : null;
                // ApplyGrouping receives the rows already sorted.
                if (config.GroupByColumn != null)
                    table = service.ApplyGrouping(table, config.GroupByColumn);
                // Keeps the chosen columns, then the formula columns, in that order, and drops
                // names the table lacks and repeated names. Visible A and B with formula F give A,
                // B, F.
                var shown = config.VisibleColumnKeys.Concat(config.FormulaColumns.Select(f => f.Name)).Where(table.Columns.Contains).Distinct();
                // ToTable with false copies these columns in this order and keeps duplicate rows.
                table = table.DefaultView.ToTable(false, shown.ToArray());
            }

            // The table, template and filters become the export source only after the whole table
            // is built.
            _result = table;
            _resultTemplate = template;
            _resultFilters = config.Filters;
            ResultGrid.ItemsSource = table.DefaultView;
            StatusText.Text = $"{table.Rows.Count} randuri";
        }

        private void ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            if (_result == null || _resultTemplate == null) return;
            // Uses the saved Excel export settings and the last run's chart and filters; when the
            // path is null, the status line is left unchanged.
            var path = ReportExcelExporter.ExportToExcel(_result, _resultTemplate, ExcelExportSettingsService.Instance.Load(), _chart, _resultFilters);
            if (path != null)
                StatusText.Text = "Salvat: " + path;
        }

        private void ExportPdf_Click(object sender, RoutedEventArgs e)
        {
            if (_result != null && _resultTemplate != null)
                ReportPdfExporter.ExportToPdf(_result, _resultTemplate, _chart, _resultFilters);
        }

        private void SaveConfig_Click(object sender, RoutedEventArgs e)
        {
            // Only a blank name is refused; ReadConfig trims the name that is saved.
            if (string.IsNullOrWhiteSpace(ConfigNameBox.Text))
            {
                MessageBox.Show("Introduceti un nume pentru configuratie.", "Validare", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try { ReportConfigStore.Instance.Save(ReadConfig()); }
            catch (Exception ex)
            {
                MessageBox.Show("Configuratia nu a fost salvata:\n\n" + ex.Message, "Eroare", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            ConfigsBox.ItemsSource = ReportConfigStore.Instance.GetConfigNames();
        }

        private void LoadConfig_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no name is selected or the store returns null for it.
            if (ConfigsBox.SelectedItem is string name && ReportConfigStore.Instance.LoadByName(name) is { } config)
                ApplyConfig(config);
        }

        private void DeleteConfig_Click(object sender, RoutedEventArgs e)
        {
            if (ConfigsBox.SelectedItem is not string name) return;
            try { ReportConfigStore.Instance.Delete(name); }
            catch (Exception ex)
            {
                MessageBox.Show("Configuratia nu a fost stearsa:\n\n" + ex.Message, "Eroare", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            ConfigsBox.ItemsSource = ReportConfigStore.Instance.GetConfigNames();
        }
    }
}
