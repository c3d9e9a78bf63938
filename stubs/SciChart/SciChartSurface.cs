// Stand-in for SciChart (WPF charts): the package registry does not serve it here.
// Written from this project's callers only.
namespace SciChart.Charting.Visuals
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using SciChart.Charting.Model.ChartSeries;
    using SciChart.Charting.Model.DataSeries;
    using SciChart.Charting.Visuals.Annotations;
    using SciChart.Charting.Visuals.Axes;
    using SciChart.Data.Model;

    /// <summary>
    /// The chart control. The stand-in draws nothing: it holds the series, axes and annotations bound to it
    /// and makes itself their parent surface. Its area takes mouse clicks, as the drawn chart's would.
    /// </summary>
    public class SciChartSurface : Control
    {
        public static readonly DependencyProperty SeriesSourceProperty = DependencyProperty.Register(
            nameof(SeriesSource), typeof(ObservableCollection<IChartSeriesViewModel>), typeof(SciChartSurface), new PropertyMetadata(null, OnSeriesSourceChanged));

        public static readonly DependencyProperty XAxisProperty = DependencyProperty.Register(
            nameof(XAxis), typeof(IAxis), typeof(SciChartSurface), new PropertyMetadata(null, OnXAxisChanged));

        public static readonly DependencyProperty YAxisProperty = DependencyProperty.Register(
            nameof(YAxis), typeof(IAxis), typeof(SciChartSurface), new PropertyMetadata(null, OnYAxisChanged));

        public static readonly DependencyProperty YAxesProperty = DependencyProperty.Register(
            nameof(YAxes), typeof(AxisCollection), typeof(SciChartSurface), new PropertyMetadata(null, OnYAxesChanged));

        public static readonly DependencyProperty AnnotationsProperty = DependencyProperty.Register(
            nameof(Annotations), typeof(AnnotationCollection), typeof(SciChartSurface));

        public SciChartSurface()
        {
            this.YAxes = new AxisCollection();
            this.Annotations = new AnnotationCollection();
        }

        public ObservableCollection<IChartSeriesViewModel> SeriesSource
        {
            get => (ObservableCollection<IChartSeriesViewModel>)this.GetValue(SeriesSourceProperty);
            set => this.SetValue(SeriesSourceProperty, value);
        }

        /// <summary>
        /// Gets or sets the X axis; it is also the one entry of XAxes.
        /// </summary>
        public IAxis XAxis
        {
            get => (IAxis)this.GetValue(XAxisProperty);
            set => this.SetValue(XAxisProperty, value);
        }

        /// <summary>
        /// Gets or sets the Y axis; setting it also adds it to YAxes.
        /// </summary>
        public IAxis YAxis
        {
            get => (IAxis)this.GetValue(YAxisProperty);
            set => this.SetValue(YAxisProperty, value);
        }

        public AxisCollection XAxes { get; } = new AxisCollection();

        public AxisCollection YAxes
        {
            get => (AxisCollection)this.GetValue(YAxesProperty);
            set => this.SetValue(YAxesProperty, value);
        }

        public AnnotationCollection Annotations
        {
            get => (AnnotationCollection)this.GetValue(AnnotationsProperty);
            set => this.SetValue(AnnotationsProperty, value);
        }

        /// <summary>
        /// This stub only fills its area with a transparent rectangle, so the control takes mouse
        /// clicks but shows nothing; SciChart itself renders the series, axes and gridlines on the
        /// surface.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext) =>
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(this.RenderSize));

        /// <summary>
        /// The range of the values shown on the axis (X of all series, or Y of the series on that Y axis); null without data.
        /// </summary>
        internal DoubleRange GetDataRange(IAxis axis, bool isXAxis)
        {
            var values = (this.SeriesSource ?? new ObservableCollection<IChartSeriesViewModel>())
                .Where(s => isXAxis || s.RenderSeries.YAxisId == axis.Id)
                .SelectMany(s => ((ISurfaceSeries)s.DataSeries).Points)
                .Select(p => isXAxis ? p.X : p.Y)
                .ToList();
            return values.Count == 0 ? null : new DoubleRange(values.Min(), values.Max());
        }

        private static void OnSeriesSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var surface = (SciChartSurface)d;
            if (e.OldValue is ObservableCollection<IChartSeriesViewModel> old)
            {
                old.CollectionChanged -= surface.OnSeriesChanged;
            }

            if (e.NewValue is ObservableCollection<IChartSeriesViewModel> series)
            {
                series.CollectionChanged += surface.OnSeriesChanged;
                surface.Attach(series);
            }
        }

        private static void OnXAxisChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var surface = (SciChartSurface)d;
            surface.XAxes.Clear();
            if (e.NewValue is IAxis axis)
            {
                surface.XAxes.Add(axis);
                surface.Attach(axis);
            }
        }

        private static void OnYAxisChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var surface = (SciChartSurface)d;
            surface.YAxes?.Remove((IAxis)e.OldValue);
            if (e.NewValue is IAxis axis)
            {
                surface.YAxes?.Add(axis);
                surface.Attach(axis);
            }
        }

        private static void OnYAxesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var surface = (SciChartSurface)d;
            if (e.OldValue is AxisCollection old)
            {
                old.CollectionChanged -= surface.OnAxesChanged;
            }

            if (e.NewValue is AxisCollection axes)
            {
                axes.CollectionChanged += surface.OnAxesChanged;
                axes.ToList().ForEach(surface.Attach);
            }
        }

        private void OnSeriesChanged(object sender, NotifyCollectionChangedEventArgs e) =>
            this.Attach(e.NewItems?.Cast<IChartSeriesViewModel>());

        private void OnAxesChanged(object sender, NotifyCollectionChangedEventArgs e) =>
            e.NewItems?.Cast<IAxis>().ToList().ForEach(this.Attach);

        private void Attach(IEnumerable<IChartSeriesViewModel> series)
        {
            foreach (var s in series ?? Enumerable.Empty<IChartSeriesViewModel>())
            {
                s.RenderSeries.ParentSurface = this;
                ((ISurfaceSeries)s.DataSeries).ParentSurface = this;
            }
        }

        private void Attach(IAxis axis)
        {
            if (axis is NumericAxis numericAxis)
            {
                numericAxis.ParentSurface = this;
            }
        }
    }
}
