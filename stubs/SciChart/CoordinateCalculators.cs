// Stand-in for SciChart (WPF charts): the package registry does not serve it here.
// Written from this project's callers only.
namespace SciChart.Charting.Numerics.CoordinateCalculators
{
    using System;

    /// <summary>
    /// Maps between pixels on an axis and data values in the axis' visible range.
    /// </summary>
    public interface ICoordinateCalculator<T>
    {
        T GetDataValue(double pixelCoordinate);

        double GetCoordinate(T dataValue);
    }

    /// <summary>
    /// Linear mapping: pixel 0 is Min on a horizontal axis and Max on a vertical one.
    /// </summary>
    internal class LinearCoordinateCalculator : ICoordinateCalculator<double>
    {
        private readonly double min;
        private readonly double max;
        private readonly double size;
        private readonly bool isHorizontal;

        public LinearCoordinateCalculator(double min, double max, double size, bool isHorizontal)
        {
            this.min = min;
            this.max = max;
            this.size = size;
            this.isHorizontal = isHorizontal;
        }

        public double GetDataValue(double pixelCoordinate)
        {
            double fraction = pixelCoordinate / this.size;
            return this.min + ((this.isHorizontal ? fraction : 1 - fraction) * (this.max - this.min));
        }

        public double GetCoordinate(double dataValue)
        {
            double fraction = (dataValue - this.min) / (this.max - this.min);
            return (this.isHorizontal ? fraction : 1 - fraction) * this.size;
        }
    }

    /// <summary>
    /// Logarithmic mapping: linear in the logarithm of the value.
    /// </summary>
    internal class LogarithmicCoordinateCalculator : ICoordinateCalculator<double>
    {
        private readonly LinearCoordinateCalculator linear;
        private readonly double logBase;

        public LogarithmicCoordinateCalculator(double min, double max, double size, bool isHorizontal, double logBase)
        {
            this.logBase = logBase;
            this.linear = new LinearCoordinateCalculator(Math.Log(min, logBase), Math.Log(max, logBase), size, isHorizontal);
        }

        public double GetDataValue(double pixelCoordinate) => Math.Pow(this.logBase, this.linear.GetDataValue(pixelCoordinate));

        public double GetCoordinate(double dataValue) => this.linear.GetCoordinate(Math.Log(dataValue, this.logBase));
    }
}
