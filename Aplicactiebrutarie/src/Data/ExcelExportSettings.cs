using System;
using System.Collections.Generic;

namespace Aplicactie_brutarie.Data
{
    /// <summary>
    /// Layout and formatting of the Excel exports, shared by the settings dialog, the export
    /// preview and the report export. The defaults are the dialog's fallbacks and the preview's
    /// starting values; colours, sizes and heights left empty or 0 keep the exporters' own.
    /// </summary>
    public sealed record ExcelExportSettings
    {
        public bool StoresAsColumns { get; set; } = true;
        public bool VerticalStoreHeaders { get; set; }
        public bool FreezeHeaderRow { get; set; } = true;
        public bool AutoFitColumns { get; set; }
        public bool MergeStoreHeaders { get; set; }
        public string? PageOrientation { get; set; } = "Landscape";

        public string FontFamily { get; set; } = "Segoe UI";
        public double FontSize { get; set; } = 9;
        public bool BoldHeaders { get; set; } = true;
        public double HeaderFontSize { get; set; }
        public string HeaderFontColor { get; set; } = "";
        public string? HeaderAlignment { get; set; } = "Center";
        public double HeaderRowHeight { get; set; }
        public string TitleFontColor { get; set; } = "";
        public string TitleBackgroundColor { get; set; } = "";

        public string? DataAlignment { get; set; } = "Left";
        public double RowHeight { get; set; }
        public string? NumberFormatQuantity { get; set; } = "#,##0";
        public string? NumberFormatCurrency { get; set; } = "#,##0.00";

        public bool ShowCompanyLogo { get; set; }
        public string? CompanyLogoPath { get; set; }

        public bool ShowBorders { get; set; } = true;
        public string BorderStyle { get; set; } = "Thin";
        public string BorderColor { get; set; } = "";
        public bool UseAlternatingRows { get; set; }
        public string AlternatingRowColor { get; set; } = "";

        public bool HighlightZeros { get; set; }
        public string HighlightZeroColor { get; set; } = "";
        public bool HighlightNegatives { get; set; }
        public string HighlightNegativeColor { get; set; } = "";
        public bool HighlightAboveTarget { get; set; }
        public string HighlightAboveTargetColor { get; set; } = "";
        public int TargetThreshold { get; set; }
        public bool BlankForZero { get; set; } = true;

        public bool ShowDate { get; set; } = true;
        public bool ShowTotal { get; set; } = true;
        public bool ShowPrice { get; set; }
        public bool HideZeroProducts { get; set; } = true;
        public string? DateMode { get; set; }
        public DateTime? CustomDate { get; set; }

        /// <summary>
        /// Null until the user orders the columns; the dialog then shows GetDefaultColumns.
        /// </summary>
        public List<ExcelColumn>? Columns { get; set; }

        /// <summary>
        /// The columns of the order table: product, price, one per store, total.
        /// </summary>
        public static List<ExcelColumn> GetDefaultColumns() => new()
        {
            new ExcelColumn { Key = "product", Label = "Produs", Order = 0 },
            new ExcelColumn { Key = "price", Label = "Pret", Order = 1 },
            new ExcelColumn { Key = "stores", Label = "Magazine", Order = 2 },
            new ExcelColumn { Key = "total", Label = "TOTAL", Order = 3 }
        };
    }

    public sealed class ExcelColumn
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        public bool Visible { get; set; } = true;
        public int Order { get; set; }
    }

    /// <summary>
    /// A named editor template; templates are identified by name.
    /// </summary>
    public sealed class EditorTemplate
    {
        public string Name { get; set; } = "";
    }
}
