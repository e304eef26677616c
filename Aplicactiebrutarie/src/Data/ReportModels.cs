/*
 * Defines the shapes that report code passes around: column descriptions, filters, formula
 * columns, a savable report configuration, a fetch result and a template description. In the
 * classes that carry JSON attributes, the attribute fixes the stored field name, so renaming a
 * property keeps its saved name as long as the attribute stays.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.Json.Serialization;

namespace Aplicactie_brutarie.Data
{
    /// <summary>
    /// Describes a single column available in a report template.
    /// </summary>
    public sealed class ReportColumnDef
    {
        [JsonPropertyName("key")]
        public string Key { get; set; } = "";

        [JsonPropertyName("label")]
        public string Label { get; set; } = "";

        /// <summary>
        /// DataType is not serialized, so a loaded column definition reports string until code sets
        /// it again.
        /// </summary>
        [JsonIgnore]
        public Type DataType { get; set; } = typeof(string);

        [JsonPropertyName("formatString")]
        public string? FormatString { get; set; }

        [JsonPropertyName("defaultVisible")]
        public bool DefaultVisible { get; set; } = true;

        [JsonPropertyName("groupable")]
        public bool Groupable { get; set; } = true;

        [JsonPropertyName("sortable")]
        public bool Sortable { get; set; } = true;
    }

    /// <summary>
    /// Filter parameters passed to the data service when fetching report data.
    /// </summary>
    public sealed class ReportFilters
    {
        /// <summary>
        /// The defaults come from the local clock when the object is created: the last 30 days up
        /// to today, both at midnight. A loaded object that lacks these fields keeps the defaults
        /// from the moment it was loaded.
        /// </summary>
        [JsonPropertyName("dateFrom")]
        public DateTime DateFrom { get; set; } = DateTime.Today.AddDays(-30);

        [JsonPropertyName("dateTo")]
        public DateTime DateTo { get; set; } = DateTime.Today;

        /// <summary>
        /// ReportDataService writes Shift into every Orders row and uses "zi" when Shift is null.
        /// </summary>
        [JsonPropertyName("shift")]
        public string? Shift { get; set; }

        [JsonPropertyName("storeIds")]
        public List<int>? StoreIds { get; set; }

        [JsonPropertyName("routeIds")]
        public List<int>? RouteIds { get; set; }

        /// <summary>
        /// For the Inventory template, a null or empty list means no category filtering.
        /// </summary>
        [JsonPropertyName("categoryNames")]
        public List<string>? CategoryNames { get; set; }
    }

    /// <summary>
    /// Defines a user-supplied formula column with a name and expression string.
    /// </summary>
    public sealed class FormulaColumn
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("expression")]
        public string Expression { get; set; } = "";

        [JsonPropertyName("formatString")]
        public string? FormatString { get; set; }
    }

    /// <summary>
    /// Persisted report configuration that can be saved/loaded via ReportConfigStore.
    /// </summary>
    public sealed class ReportConfig
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("templateType")]
        public ReportTemplateType TemplateType { get; set; }

        [JsonPropertyName("visibleColumnKeys")]
        public List<string> VisibleColumnKeys { get; set; } = new();

        [JsonPropertyName("filters")]
        public ReportFilters Filters { get; set; } = new();

        [JsonPropertyName("groupByColumn")]
        public string? GroupByColumn { get; set; }

        [JsonPropertyName("sortColumn")]
        public string? SortColumn { get; set; }

        [JsonPropertyName("sortAscending")]
        public bool SortAscending { get; set; } = true;

        /// <summary>
        /// Formulas run in list order, so a later formula can use the columns that earlier ones
        /// create.
        /// </summary>
        [JsonPropertyName("formulaColumns")]
        public List<FormulaColumn> FormulaColumns { get; set; } = new();

        [JsonPropertyName("isCompareMode")]
        public bool IsCompareMode { get; set; }

        [JsonPropertyName("compareDateFrom")]
        public DateTime? CompareDateFrom { get; set; }

        [JsonPropertyName("compareDateTo")]
        public DateTime? CompareDateTo { get; set; }

        [JsonPropertyName("showChart")]
        public bool ShowChart { get; set; } = true;
    }

    /// <summary>
    /// Result of a report data fetch operation — the raw data table plus metadata.
    /// </summary>
    public sealed class ReportData
    {
        public DataTable DataTable { get; set; } = new();
        public DataTable? CompareDataTable { get; set; }
        public string TemplateName { get; set; } = "";
        public ReportFilters Filters { get; set; } = new();
    }

    /// <summary>
    /// Describes a report template: its data source, default columns, and available filters.
    /// </summary>
    public sealed class ReportTemplateDescriptor
    {
        /// <summary>
        /// The properties are init-only, so a descriptor cannot change after it is built.
        /// </summary>
        public ReportTemplateType Type { get; init; }
        public string DisplayName { get; init; } = "";
        public string Description { get; init; } = "";
        public List<ReportColumnDef> AvailableColumns { get; init; } = new();
        public string DefaultChartType { get; init; } = "line";
        public string? DefaultGroupBy { get; init; }
    }
}
