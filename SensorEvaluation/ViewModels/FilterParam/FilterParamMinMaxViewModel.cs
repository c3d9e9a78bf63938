using System;
using SensorEvaluation.Filters;

namespace SensorEvaluation.ViewModels.FilterParam
{
    /// <summary>
    /// A filter parameter entered between its min and max.
    /// </summary>
    public class FilterParamMinMaxViewModel : FilterParamViewModel
    {
        public FilterParamMinMaxViewModel(IFilterParam param) : base(param)
        {
        }

        public double Min => Param.Min();

        public double Max => Param.Max();

        /// <summary>
        /// The value, kept between Min and Max when the parameter has them.
        /// </summary>
        public override double Value
        {
            get => base.Value;
            // The entered value is clamped before the base setter scales it, so Min and Max are
            // compared in entered units; with Min 0 and Max 10, entering 12 gives 10.
            set => base.Value = Param.HasMinMax() ? Math.Max(Min, Math.Min(Max, value)) : value;
        }
    }
}
