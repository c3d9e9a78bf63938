// Stand-in for SciChart (WPF charts): the package registry does not serve it here.
// Written from this project's callers only.
namespace SciChart.Charting.Visuals.RenderableSeries
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Media;
    using SciChart.Charting.Model.DataSeries;
    using SciChart.Charting.Visuals.PointMarkers;

    /// <summary>
    /// How a data series is drawn as a line; the stand-in keeps the settings and draws nothing.
    /// </summary>
    public class FastLineRenderableSeries
    {
        private bool isVisible = true;

        /// <summary>
        /// Raised when IsVisible changes while the series is on a surface.
        /// </summary>
        public event EventHandler IsVisibleChanged;

        public Color Stroke { get; set; }

        public int StrokeThickness { get; set; } = 1;

        public double[] StrokeDashArray { get; set; }

        public bool IsSelected { get; set; }

        public bool IsVisible
        {
            get => this.isVisible;
            set
            {
                if (this.isVisible == value)
                {
                    return;
                }

                this.isVisible = value;
                if (this.ParentSurface != null)
                {
                    this.IsVisibleChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public string YAxisId { get; set; }

        public EllipsePointMarker PointMarker { get; set; }

        public IDataSeries DataSeries { get; set; }

        internal SciChartSurface ParentSurface { get; set; }

        public SciChartSurface GetParentSurface() => this.ParentSurface;

        /// <summary>
        /// Finds the point nearest in X to the given pixel; its pixel position is the HitTestPoint.
        /// </summary>
        /// <param name="point">Pixel position on the surface.</param>
        /// <param name="interpolate">Unused: the stand-in always takes the nearest point.</param>
        public HitTestInfo HitTest(Point point, bool interpolate)
        {
            Point[] points = (this.DataSeries as ISurfaceSeries)?.Points;
            if (this.ParentSurface == null || points == null || points.Length == 0)
            {
                return new HitTestInfo();
            }

            var xCalc = this.ParentSurface.XAxis.GetCurrentCoordinateCalculator();
            var yCalc = this.ParentSurface.YAxis.GetCurrentCoordinateCalculator();
            double x = xCalc.GetDataValue(point.X);
            Point nearest = points.Aggregate((a, b) => Math.Abs(b.X - x) < Math.Abs(a.X - x) ? b : a);
            return new HitTestInfo
            {
                IsWithinDataBounds = x >= points.Min(p => p.X) && x <= points.Max(p => p.X),
                HitTestPoint = new Point(xCalc.GetCoordinate(nearest.X), yCalc.GetCoordinate(nearest.Y)),
            };
        }
    }

    /// <summary>
    /// The result of a hit test.
    /// </summary>
    public class HitTestInfo
    {
        public bool IsWithinDataBounds { get; set; }

        public Point HitTestPoint { get; set; }
    }
}
