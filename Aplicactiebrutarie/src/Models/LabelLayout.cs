using System.Collections.Generic;
using System.Windows.Media;

namespace Aplicactie_brutarie
{
    /// <summary>
    /// Lot label layout as the designer saves it to label_layout.json; all sizes and positions
    /// are in millimetres.
    /// </summary>
    public sealed class LabelLayout
    {
        public double LabelWidthMm { get; set; }
        public double LabelHeightMm { get; set; }
        public List<LabelElement> Elements { get; set; } = new();
    }

    /// <summary>
    /// One field of the label. Text fields use FontSize; the QR code uses WidthMm and HeightMm.
    /// </summary>
    public sealed class LabelElement
    {
        public string Id { get; set; } = "";
        public double XMm { get; set; }
        public double YMm { get; set; }
        public int FontSize { get; set; }
        public string Label { get; set; } = "";
        public double? WidthMm { get; set; }
        public double? HeightMm { get; set; }
    }

    /// <summary>
    /// A row of the designer's element list.
    /// </summary>
    public sealed class ElementListItem
    {
        public string Id { get; set; } = "";
        public string Label { get; set; } = "";
        public Brush Color { get; set; } = Brushes.Gray;
    }
}
