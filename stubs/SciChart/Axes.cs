// Stand-in for SciChart (WPF charts): the package registry does not serve it here.
// Written from this project's callers only.
namespace SciChart.Charting.Visuals.Axes
{
    using System.Collections.ObjectModel;
    using SciChart.Charting.Numerics.CoordinateCalculators;
    using SciChart.Charting.Visuals.Axes.LabelProviders;
    using SciChart.Data.Model;

    /// <summary>
    /// When an axis' visible range follows the data.
    /// </summary>
    public enum AutoRange
    {
        Auto,
        Once,
        Always,
        Never,
    }

    public enum AxisAlignment
    {
        Left,
        Right,
    }

    public enum ScientificNotation
    {
        None,
        LogarithmicBase,
    }

    /// <summary>
    /// A chart axis.
    /// </summary>
    public interface IAxis
    {
        string Id { get; set; }

        string AxisTitle { get; set; }

        AutoRange AutoRange { get; set; }

        DoubleRange VisibleRange { get; set; }

        ILabelProvider LabelProvider { get; set; }

        ICoordinateCalculator<double> GetCurrentCoordinateCalculator();
    }

    public class AxisCollection : ObservableCollection<IAxis>
    {
    }

    /// <summary>
    /// A numeric axis; the stand-in keeps the settings and draws nothing.
    /// </summary>
    public class NumericAxis : IAxis
    {
        private ILabelProvider labelProvider;
        private AutoRange autoRange;

        public string Id { get; set; }

        public string Name { get; set; }

        public string AxisTitle { get; set; }

        /// <summary>
        /// Gets or sets when the visible range follows the data; set to Never, the axis keeps the range it last showed.
        /// </summary>
        public AutoRange AutoRange
        {
            get => this.autoRange;
            set
            {
                if (value == AutoRange.Never)
                {
                    this.GetCurrentCoordinateCalculator();
                }

                this.autoRange = value;
            }
        }

        public DoubleRange VisibleRange { get; set; } = new DoubleRange();

        public DoubleRange GrowBy { get; set; }

        public double MajorDelta { get; set; }

        public AxisAlignment AxisAlignment { get; set; }

        public ScientificNotation ScientificNotation { get; set; }

        public bool DrawMajorBands { get; set; }

        public bool DrawMajorTicks { get; set; } = true;

        public bool DrawMinorTicks { get; set; } = true;

        public bool DrawMinorGridLines { get; set; } = true;

        public ILabelProvider LabelProvider
        {
            get => this.labelProvider;
            set
            {
                this.labelProvider = value;
                this.labelProvider.ParentAxis = this;
            }
        }

        internal SciChartSurface ParentSurface { get; set; }

        /// <summary>
        /// Maps the surface's pixels to the visible range; unless AutoRange is Never, the visible range first
        /// becomes the range of the data shown on this axis.
        /// </summary>
        public ICoordinateCalculator<double> GetCurrentCoordinateCalculator()
        {
            bool isXAxis = this.ParentSurface?.XAxes.Contains(this) == true;
            if (this.ParentSurface != null && this.AutoRange != AutoRange.Never)
            {
                this.VisibleRange = this.ParentSurface.GetDataRange(this, isXAxis) ?? this.VisibleRange;
            }

            double size = this.ParentSurface == null ? 0 : isXAxis ? this.ParentSurface.ActualWidth : this.ParentSurface.ActualHeight;
            return this.CreateCalculator(size, isXAxis);
        }

        internal virtual ICoordinateCalculator<double> CreateCalculator(double size, bool isHorizontal) =>
            new LinearCoordinateCalculator(this.VisibleRange.Min, this.VisibleRange.Max, size, isHorizontal);
    }
}
