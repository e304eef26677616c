// Stands in for the OxyPlot.Wpf package, which no registry here serves: only the PNG export that
// the reports call, handed on to OxyPlot.SkiaSharp's exporter.
namespace OxyPlot.Wpf;

public class PngExporter
{
    public int Width { get; set; }
    public int Height { get; set; }

    public void Export(IPlotModel model, Stream stream) =>
        new OxyPlot.SkiaSharp.PngExporter { Width = Width, Height = Height }.Export(model, stream);
}
