using SensorEvaluation.Filters;

namespace SensorEvaluation.ViewModels.FilterParam
{
    /// <summary>
    /// A filter parameter chosen from its allowed values.
    /// </summary>
    public class FilterParamListViewModel : FilterParamViewModel
    {
        public FilterParamListViewModel(IFilterParam param) : base(param)
        {
        }

        /// <summary>
        /// This is read from the parameter on every access, so the bound list always shows the
        /// parameter's current allowed values.
        /// </summary>
        public double[] AllowedValues => Param.AllowedValues();
    }
}
