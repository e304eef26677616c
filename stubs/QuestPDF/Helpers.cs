// Stands in for the QuestPDF package, which no registry here serves: the page sizes and colours
// the invoice generator names.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

public static class PageSizes
{
    public static PageSize A4 { get; } = new(595.4f, 842f);
}

public static class Colors
{
    public const string White = "#FFFFFF";
}
