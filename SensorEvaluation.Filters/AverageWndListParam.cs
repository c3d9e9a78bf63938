/*
 * Describes the window parameter that FiltersAverage reads as its Window: a settable value
 * starting at 1000, five fixed choices, no min/max range, and a display scale of 1000.
 */
namespace SensorEvaluation.Filters
{
    /// <summary>
    ///     Avarage Window average parameter
    /// </summary>
    public class AverageWndListParam : IFilterParam
    {
        public double Param
        {
            set { content = value; }
            get { return content; }
        }

        public double[] AllowedValues()
        {
            // Returns the array itself, not a copy, so writes into it change this instance's
            // choices.
            return paramList;
        }

        public bool HasMinMax()
        {
            return false;
        }

        /// <summary>
        /// Max and Min return 0 because HasMinMax reports that no range applies.
        /// </summary>
        public double Max()
        {
            return 0;
        }

        public double Min()
        {
            return 0;
        }

        public string Name()
        {
            return "Time Window (Seconds)";
        }

        public double RepresentingScale()
        {
            // To show seconds instead of miliseconds
            return 1000;
        }

        #region Members

        private double[] paramList = {1, 5, 10, 50, 100};
        private double content = 1000;

        #endregion
    }
}
