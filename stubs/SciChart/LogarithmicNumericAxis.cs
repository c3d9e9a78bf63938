// Stand-in for SciChart (WPF charts): the package registry does not serve it here.
// Written from this project's callers only.
namespace SciChart.Charting.Visuals.Axes.LogarithmicAxis
{
    using SciChart.Charting.Numerics.CoordinateCalculators;

    /// <summary>
    /// A numeric axis with a logarithmic scale.
    /// </summary>
    public class LogarithmicNumericAxis : NumericAxis
    {
        public double LogarithmicBase { get; set; } = 10;

        internal override ICoordinateCalculator<double> CreateCalculator(double size, bool isHorizontal) =>
            new LogarithmicCoordinateCalculator(this.VisibleRange.Min, this.VisibleRange.Max, size, isHorizontal, this.LogarithmicBase);
    }
}
