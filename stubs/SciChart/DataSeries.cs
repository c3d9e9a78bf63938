// Stand-in for SciChart (WPF charts): the package registry does not serve it here.
// Written from this project's callers only.
namespace SciChart.Charting.Model.DataSeries
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using SciChart.Charting.Visuals;
    using SciChart.Data.Model;

    /// <summary>
    /// A series of points shown by a chart.
    /// </summary>
    public interface IDataSeries
    {
        string SeriesName { get; set; }

        int Count { get; }

        DoubleRange XRange { get; }

        SciChartSurface ParentSurface { get; }

        void Clear();
    }

    /// <summary>
    /// What the surface and the renderable series read from a data series.
    /// </summary>
    internal interface ISurfaceSeries
    {
        SciChartSurface ParentSurface { set; }

        Point[] Points { get; }
    }

    /// <summary>
    /// X/Y points, kept in the order appended; with FifoCapacity set the oldest points are dropped.
    /// A new SeriesName is announced, so a legend bound to it follows.
    /// </summary>
    public class XyDataSeries<TX, TY> : IDataSeries, ISurfaceSeries, INotifyPropertyChanged
    {
        private readonly Queue<Point> points = new Queue<Point>();
        private int? fifoCapacity;
        private double lastX;
        private string seriesName;

        public event PropertyChangedEventHandler PropertyChanged;

        public string SeriesName
        {
            get => this.seriesName;
            set
            {
                this.seriesName = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.SeriesName)));
            }
        }

        /// <summary>
        /// Gets or sets whether X values may go back; when false, appending an earlier X throws.
        /// </summary>
        public bool AcceptsUnsortedData { get; set; }

        public int? FifoCapacity
        {
            get => this.fifoCapacity;
            set
            {
                lock (this.points)
                {
                    this.fifoCapacity = value;
                    this.DropOldest();
                }
            }
        }

        public int Count
        {
            get
            {
                lock (this.points)
                {
                    return this.points.Count;
                }
            }
        }

        /// <summary>
        /// Gets the range of the X values held (0..0 when empty).
        /// </summary>
        public DoubleRange XRange
        {
            get
            {
                lock (this.points)
                {
                    return this.points.Count == 0 ? new DoubleRange() : new DoubleRange(this.points.Min(p => p.X), this.points.Max(p => p.X));
                }
            }
        }

        public SciChartSurface ParentSurface { get; private set; }

        SciChartSurface ISurfaceSeries.ParentSurface
        {
            set => this.ParentSurface = value;
        }

        Point[] ISurfaceSeries.Points
        {
            get
            {
                lock (this.points)
                {
                    return this.points.ToArray();
                }
            }
        }

        public void Append(TX x, TY y)
        {
            lock (this.points)
            {
                this.Add(Convert.ToDouble(x), Convert.ToDouble(y));
                this.DropOldest();
            }
        }

        public void Append(IEnumerable<TX> x, IEnumerable<TY> y)
        {
            lock (this.points)
            {
                using (var ey = y.GetEnumerator())
                {
                    foreach (var vx in x)
                    {
                        ey.MoveNext();
                        this.Add(Convert.ToDouble(vx), Convert.ToDouble(ey.Current));
                    }
                }

                this.DropOldest();
            }
        }

        public void Clear()
        {
            lock (this.points)
            {
                this.points.Clear();
            }
        }

        private void Add(double x, double y)
        {
            if (!this.AcceptsUnsortedData && this.points.Count > 0 && x < this.lastX)
            {
                throw new InvalidOperationException($"Data series '{this.SeriesName}' does not accept unsorted data: X {x} comes after {this.lastX}.");
            }

            this.points.Enqueue(new Point(x, y));
            this.lastX = x;
        }

        private void DropOldest()
        {
            while (this.fifoCapacity.HasValue && this.points.Count > this.fifoCapacity.Value)
            {
                this.points.Dequeue();
            }
        }
    }
}
