/*
 * Chooses a data template per view model: the audio chart, any other chart and the sensor explorer
 * each get their own template, and anything else falls back to the default selector.
 */
using System.Windows;
using System.Windows.Controls;
using SensorEvaluation.ViewModels;

namespace SensorEvaluation.Views.Helpers {
  public class SesTemplateSelector : DataTemplateSelector {
    public SesTemplateSelector() {

    }

    public DataTemplate ChartTemplate { private get; set; }
    public DataTemplate AudioChartTemplate { private get; set; }
    public DataTemplate SensorExplorerTemplate { private get; set; }
    
    /// <summary>
    /// Gets the Control template based on the ViewModel.
    /// </summary>
    /// <param name="item">The ViewModel along with its properties</param>
    public override DataTemplate SelectTemplate(object item, DependencyObject container) {
      // Checked before ChartViewModel because AudioChartViewModel derives from it and would
      // otherwise get ChartTemplate.
      if (item is AudioChartViewModel) {
        return AudioChartTemplate;
      }
      if (item is ChartViewModel) {
        return ChartTemplate;
      }
      if (item is SensorExplorerViewModel) {
        return SensorExplorerTemplate;
      }

      return base.SelectTemplate(item, container);
    }
  }
}
