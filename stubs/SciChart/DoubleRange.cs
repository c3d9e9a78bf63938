// Stand-in for SciChart (WPF charts): the package registry does not serve it here.
// Written from this project's callers only.
namespace SciChart.Data.Model
{
    /// <summary>
    /// A range of doubles from Min to Max.
    /// </summary>
    public class DoubleRange
    {
        public DoubleRange()
        {
        }

        public DoubleRange(double min, double max)
        {
            this.Min = min;
            this.Max = max;
        }

        public double Min { get; }

        public double Max { get; }

        public double Diff => this.Max - this.Min;

        public bool IsValueWithinRange(double value) => value >= this.Min && value <= this.Max;

        public DoubleRange AsDoubleRange() => this;
    }
}
