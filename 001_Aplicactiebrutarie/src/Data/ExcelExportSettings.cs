using System;
using System.Collections.Generic;

namespace Aplicactie_brutarie.Data
{
    /// <summary>
    /// Layout and formatting of the Excel exports, shared by the settings dialog, the export
    /// preview and the report export.
    /// </summary>
    public sealed class ExcelExportSettings
    {
        public bool StoresAsColumns { get; set; }
        public bool VerticalStoreHeaders { get; set; }
        public bool FreezeHeaderRow { get; set; }
        public bool AutoFitColumns { get; set; }
        public bool MergeStoreHeaders { get; set; }
        public string? PageOrientation { get; set; }

        public string FontFamily { get; set; } = "";
        public double FontSize { get; set; }
        public bool BoldHeaders { get; set; }
        public double HeaderFontSize { get; set; }
        public string HeaderFontColor { get; set; } = "";
        public string? HeaderAlignment { get; set; }
        public double HeaderRowHeight { get; set; }
        public string TitleFontColor { get; set; } = "";
        public string TitleBackgroundColor { get; set; } = "";

        public string? DataAlignment { get; set; }
        public double RowHeight { get; set; }
        public string? NumberFormatQuantity { get; set; }
        public string? NumberFormatCurrency { get; set; }

        public bool ShowCompanyLogo { get; set; }
        public string? CompanyLogoPath { get; set; }

        public bool ShowBorders { get; set; }
        public string BorderStyle { get; set; } = "";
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
        public bool BlankForZero { get; set; }

        public bool ShowDate { get; set; }
        public bool ShowTotal { get; set; }
        public bool ShowPrice { get; set; }
        public bool HideZeroProducts { get; set; }
        public string? DateMode { get; set; }
        public DateTime? CustomDate { get; set; }

        /// <summary>
        /// Null until the user orders the columns; the dialog then shows GetDefaultColumns.
        /// </summary>
        public List<ExcelColumn>? Columns { get; set; }

        public static List<ExcelColumn> GetDefaultColumns() => throw new NotImplementedException();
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
