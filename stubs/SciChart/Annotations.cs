// Stand-in for SciChart (WPF charts): the package registry does not serve it here.
// Written from this project's callers only.
namespace SciChart.Charting.Visuals.Annotations
{
    using System;
    using System.Collections.ObjectModel;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// A mark placed on a chart.
    /// </summary>
    public interface IAnnotation
    {
    }

    public class AnnotationCollection : ObservableCollection<IAnnotation>
    {
    }

    /// <summary>
    /// An annotation at data position X1, Y1; the stand-in keeps the settings and draws nothing.
    /// </summary>
    public abstract class AnnotationBase : Control, IAnnotation
    {
        public IComparable X1 { get; set; }

        public IComparable Y1 { get; set; }
    }

    public class TextAnnotation : AnnotationBase
    {
        public string Text { get; set; }
    }

    public class VerticalLineAnnotation : AnnotationBase
    {
        public Brush Stroke { get; set; }

        public double StrokeThickness { get; set; }

        public bool ShowLabel { get; set; }

        public IComparable LabelValue { get; set; }
    }
}
