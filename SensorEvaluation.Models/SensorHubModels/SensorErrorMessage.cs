/*
 * Carries an error message, its class and the related sensor id.
 */
namespace SensorEvaluation.Models.SensorHubModels
{
    public class SensorErrorMessage
    {
        public string Message { get; set; }
        public string SensorId { get; set; }
        public string MessageClass { get; set; }
    }
}
