using SensorEvaluation.Filters;

namespace SensorEvaluation.ViewModels.FilterParam
{
    /// <summary>
    /// A parameter of a filter, its value shown in the parameter's representing scale.
    /// </summary>
    public abstract class FilterParamViewModel : ViewModelBase
    {
        protected FilterParamViewModel(IFilterParam param)
        {
            Param = param;
        }

        protected IFilterParam Param { get; }

        public string Name => Param.Name();

        /// <summary>
        /// The value in representing scale units, written back to the parameter.
        /// </summary>
        public virtual double Value
        {
            // Value and Param differ by RepresentingScale. With scale 1000, a stored Param of 0.5
            // shows as 0.0005, and entering 2 stores 2000.
            get => Param.Param / Param.RepresentingScale();
            set
            {
                Param.Param = value * Param.RepresentingScale();
                OnPropertyChanged(nameof(Value));
            }
        }
    }
}
