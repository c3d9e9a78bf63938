using System;
using SensorEvaluation.ViewModels;

namespace SensorEvaluation.Views
{
    /// <summary>
    /// Theme and stroke thickness of the active chart (a ChartStylingViewModel).
    /// </summary>
    public partial class ChartStylingWnd
    {
        public ChartStylingWnd()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// This tells the view model the window is gone. The cast throws unless DataContext is a
        /// ChartStylingViewModel.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            ((ChartStylingViewModel)this.DataContext).IsShown = false;
        }
    }
}
