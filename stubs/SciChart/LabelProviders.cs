// Stand-in for SciChart (WPF charts): the package registry does not serve it here.
// Written from this project's callers only.
namespace SciChart.Charting.Visuals.Axes.LabelProviders
{
    using System;

    /// <summary>
    /// Formats an axis' labels; the axis sets itself as ParentAxis.
    /// </summary>
    public interface ILabelProvider
    {
        IAxis ParentAxis { get; set; }

        string FormatLabel(IComparable dataValue);

        string FormatCursorLabel(IComparable dataValue);
    }

    /// <summary>
    /// Formats numbers.
    /// </summary>
    public class NumericLabelProvider : ILabelProvider
    {
        public IAxis ParentAxis { get; set; }

        public virtual string FormatLabel(IComparable dataValue) => Convert.ToDouble(dataValue).ToString();

        public virtual string FormatCursorLabel(IComparable dataValue) => this.FormatLabel(dataValue);
    }
}
