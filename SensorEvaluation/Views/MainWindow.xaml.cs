using System.Collections.ObjectModel;
using System.ComponentModel;
using SensorEvaluation.EventAggregator;
using SensorEvaluation.ViewModels;
using Xceed.Wpf.AvalonDock;
using Xceed.Wpf.AvalonDock.Layout;

namespace SensorEvaluation.Views
{
    /// <summary>
    /// The main window: menus, device connector, sensor explorer, Sensor Data and comparison tabs, the chart
    /// documents and side panes, the output log and the status bar.
    /// </summary>
    public partial class MainWindow
    {
        public MainWindow()
        {
            this.InitializeComponent();

            var main = MainViewModel.Instance;
            var panes = new ObservableCollection<LayoutContent>
            {
                NewPane("Filter Settings", main.FilterSettings, main.FilterSettingsDispatcher),
                NewPane("Comparison Settings", main.MultiChartSettingsTab, main.MultiChartSettingsDispatcher),
            };
            // This is checked once, at construction; the Registers pane cannot appear later.
            if (main.SensorRegistersAvailability)
            {
                panes.Add(NewPane("Registers", main.SensorRegistersTab, main.SensorRegistersDispatcher));
            }

            this.DockManager.AnchorablesSource = panes;

            // the log view model lives on as a subscriber of the event aggregator
            new OutputLogViewModel();
            // Published after the log view model exists, so that it receives the OutputLog
            // control.
            EventAggregator.EventAggregator.Instance.PublishEvent(new OutputLogInitEvent { OutputLogObj = this.OutputLog });
        }

        /// <summary>
        /// A side pane showing the view model, brought forward by its dispatcher.
        /// </summary>
        private static LayoutAnchorable NewPane(string title, object content, LayoutAnchorableDispatcher dispatcher)
        {
            var pane = new LayoutAnchorable { Title = title, Content = content };
            // The view model reaches the pane only through these delegates. Each one captures the
            // pane, so it reads live state.
            dispatcher.ToggleAutoHide = pane.ToggleAutoHide;
            dispatcher.IsAutoHidden = new System.Func<bool>(() => pane.IsAutoHidden);
            dispatcher.IsSelected = new System.Func<bool>(() => pane.IsSelected);
            dispatcher.IsActive = new System.Func<bool>(() => pane.IsActive);
            // This activates whatever content is passed, not only this pane.
            dispatcher.SetActive = new System.Action<LayoutContent>(c => c.IsActive = true);
            dispatcher.Content = pane;
            return pane;
        }

        private void OnDocumentClosed(object sender, DocumentClosedEventArgs e)
        {
            // The document's Content is the chart view model that was shown.
            EventAggregator.EventAggregator.Instance.PublishEvent(new RemoveChartInDock { ChartViewModel = e.Document.Content });
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // AppClosingEvent is published only when closing goes ahead.
            if (!MainViewModel.Instance.CanCloseMainWnd())
            {
                e.Cancel = true;
                return;
            }

            EventAggregator.EventAggregator.Instance.PublishEvent(new AppClosingEvent());
        }
    }
}
