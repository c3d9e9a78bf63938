// Stand-in for SciChart (WPF charts): the package registry does not serve it here.
// Written from this project's callers only.
namespace SciChart.Charting
{
    using System.Collections.Generic;

    /// <summary>
    /// The chart themes. The stand-in draws nothing, so it offers only the theme the callers name.
    /// </summary>
    public static class ThemeManager
    {
        public static IEnumerable<string> AllThemes { get; } = new[] { "BrightSpark" };
    }
}
