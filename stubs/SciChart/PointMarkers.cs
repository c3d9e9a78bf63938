// Stand-in for SciChart (WPF charts): the package registry does not serve it here.
// Written from this project's callers only.
namespace SciChart.Charting.Visuals.PointMarkers
{
    using System.Windows.Media;

    /// <summary>
    /// A round marker on each point; the stand-in keeps the settings and draws nothing.
    /// </summary>
    public class EllipsePointMarker
    {
        public double Width { get; set; }

        public double Height { get; set; }

        public Color Stroke { get; set; }

        public double StrokeThickness { get; set; }
    }
}
