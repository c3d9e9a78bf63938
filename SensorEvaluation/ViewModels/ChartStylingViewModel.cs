/*
 * Exposes the theme and stroke thickness of whichever ChartViewModel is assigned to ActiveChart,
 * reading and writing them straight through to that chart. Assigning a chart refreshes the bound
 * properties while IsShown is true. Otherwise it closes the window through the delegate given to
 * SetCloseWnd.
 */
using System.Collections.Generic;
using System.Windows;

namespace SensorEvaluation.ViewModels
{
    internal class ChartStylingViewModel : ViewModelBase
	{
		private ChartStylingCloseWnd _closeWnd;

		private ChartViewModel _chartViewModel;

		#region Public Properties

		/// <summary>
		/// The property is write-only. The properties below dereference the chart, so reading them
		/// before a chart is assigned throws NullReferenceException.
		/// </summary>
		public ChartViewModel ActiveChart
		{
			set
			{
				_chartViewModel = value;
                if (IsShown)
                {
                    // Update the properties 
                    OnPropertyChanged(nameof(SelectedTheme));
                    OnPropertyChanged("YAxisAutoRangeSelected");
                    OnPropertyChanged("YAxisAutoRangeComBoxSelectedItem");

                    OnPropertyChanged(nameof(SelectedStrokeThickness));
                }
                else
                {
                    CloseWnd();
                }
            }
        }

		public void SetCloseWnd(ChartStylingCloseWnd cwnd) => _closeWnd = cwnd;
		public void CloseWnd()
		{
			if (_closeWnd != null)
			{
				// Posts the close delegate asynchronously to the UI dispatcher, so it runs later
				// on that thread.
				Application.Current.Dispatcher.BeginInvoke(_closeWnd);
			}
		}

		public IEnumerable<int> StrokeThicknesses
		{
			get { return _chartViewModel.StrokeThicknesses; }
		}

		public IEnumerable<string> AllThemes
		{
			get { return _chartViewModel.AllThemes; }
		}

		public bool IsShown { get; set; }

		public string SelectedTheme
		{
			get => _chartViewModel.ChartTheme;
			set => _chartViewModel.ChartTheme = value;
		}

		public int SelectedStrokeThickness
		{
			get => _chartViewModel.SelectedStrokeThickness;
			set
			{
				_chartViewModel.SelectedStrokeThickness = value;
				OnPropertyChanged(nameof(SelectedStrokeThickness));
			}
		}
		#endregion
	}
}
