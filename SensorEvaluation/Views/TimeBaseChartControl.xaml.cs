using System.Windows;
using System.Windows.Input;
using SensorEvaluation.ViewModels;

namespace SensorEvaluation.Views
{
    /// <summary>
    /// The chart of one data type over time (a ChartViewModel).
    /// </summary>
    public partial class TimeBaseChartControl
    {
        public TimeBaseChartControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// The point is relative to the clicked surface. The cast assumes a ChartViewModel
        /// DataContext.
        /// </summary>
        private void OnSurfaceDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ((ChartViewModel)this.DataContext).AddAnnotationCommand.Execute(e.GetPosition((IInputElement)sender));
        }
    }
}
