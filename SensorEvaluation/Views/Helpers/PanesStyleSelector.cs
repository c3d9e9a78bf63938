/*
 * Gives chart view models the ChartStyle set from XAML and leaves every other item to the default
 * StyleSelector behavior.
 */
using System.Windows;
using System.Windows.Controls;
using SensorEvaluation.ViewModels;

namespace SensorEvaluation.Views.Helpers {
  internal class PanesStyleSelector : StyleSelector {
    public Style ChartStyle { private get; set; }

    public override Style SelectStyle(object item, DependencyObject container) {
      if (item is ChartViewModel) {
        return ChartStyle;
      }

      return base.SelectStyle(item, container);
    }
  }
}
