namespace SensorEvaluation.ViewModels.SensorDataViewModels.SubViewModels
{
    /// <summary>
    /// A register the hub reports for a sensor, as shown on its card.
    /// </summary>
    public class SensorRegisterValueHolder
    {
        public string SensorId { get; set; }

        public string RegisterName { get; set; }

        public string RegisterAddress { get; set; }

        public string RegisterValue { get; set; }
    }
}
