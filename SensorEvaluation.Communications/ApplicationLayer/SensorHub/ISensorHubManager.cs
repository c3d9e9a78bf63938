namespace SensorEvaluation.Communications.ApplicationLayer
{
    using System.Threading.Tasks;

    /// <summary>
    /// Represents the sensor hub manager.
    /// </summary>
    public interface ISensorHubManager
    {
        /// <summary>
        /// Gets sensor hub.
        /// </summary>
        Models.SensorHubModels.SensorHub SensorHub { get; }

        /// <summary>
        /// Gets sensor hub id.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Gets a value indicating whether IsConnected.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Connect the application layer and data link layer.
        /// </summary>
        /// <returns>Task success.</returns>
        Task<bool> Connect();

        /// <summary>
        /// Disconnect the application layer and data link layer.
        /// </summary>
        /// <returns>Task success.</returns>
        Task<bool> Disconnect();

        /// <summary>
        /// Event for receiving sensor info message.
        /// </summary>
        event SensorHubInfoReceivedHandler SensorHubInfoReceived;

        /// <summary>
        /// SensorDataReceived.
        /// </summary>
        event SensorDataReceivedHandler SensorDataReceived;

        /// <summary>
        /// Event for receiving hub mode message.
        /// </summary>
        event SensorModeChangedHandler SensorModeChanged;

        /// <summary>
        /// Event for receiving error message.
        /// </summary>
        event SensorErrorMessageHandler SensorErrorMessageReceived;

        /// <summary>
        /// Event for receiving sensor binary data. Eg: audio, image sensors.
        /// </summary>
        event SensorBinaryDataReceivedHandler SensorBinaryDataReceived;

        /// <summary>
        /// Tell sensor hub to start all sensors.
        /// </summary>
        /// <returns>Task success.</returns>
        Task<bool> Start();

        /// <summary>
        /// Tell sensor hub to stop all sensors.
        /// </summary>
        /// <returns>Task success.</returns>
        Task<bool> Stop();

        /// <summary>
        /// Tell sensor hub to start a sensor.
        /// </summary>
        /// <param name="sensorId">Sensor id.</param>
        /// <returns>Task success.</returns>
        Task<bool> StartSensor(string sensorId);

        /// <summary>
        /// Tell sensor hub to stop a sensor.
        /// </summary>
        /// <param name="sensorId">Sensor id.</param>
        /// <returns>Task success.</returns>
        Task<bool> StopSensor(string sensorId);

        /// <summary>
        /// Tell sensor hub to set register for a sensor.
        /// </summary>
        /// <param name="sensorId">Sensor id.</param>
        /// <param name="address">Register address.</param>
        /// <param name="value">Register value.</param>
        /// <returns>Task success.</returns>
        Task<bool> SetRegister(string sensorId, int address, int value);

        /// <summary>
        /// Tell sensor hub to set mode.
        /// </summary>
        /// <param name="sensorId">Sensor id.</param>
        /// <param name="mode">Mode type.</param>
        /// <param name="value">mode value.</param>
        /// <returns>Task success.</returns>
        Task<bool> SetMode(string sensorId, string mode, string value);

        /// <summary>
        /// Tell sensor hub to get mode.
        /// </summary>
        /// <param name="sensorId">sensor Id.</param>
        /// <param name="mode">mode tp get.</param>
        /// <returns>ModeValue.</returns>
        Task<Models.SensorHubModels.ModeValue> GetMode(string sensorId, string mode);

        /// <summary>
        /// Tell sensor hub to get a register value.
        /// </summary>
        /// <param name="sensorId">Sensor id.</param>
        /// <param name="address">Register address.</param>
        /// <returns>Task success.</returns>
        Task<int> GetRegisterValue(string sensorId, int address);

        /// <summary>
        /// Tell sensor hub to get register.
        /// </summary>
        /// <param name="sensorId">sensor Id.</param>
        /// <param name="address">address.</param>
        /// <returns>register.</returns>
        Task<Models.Register> GetRegister(string sensorId, int address);

        /// <summary>
        /// Set hub or dds settings.
        /// </summary>
        /// <param name="setting">Setting name or description.</param>
        /// <param name="value">Value to be set.</param>
        /// <returns>Task success.</returns>
        Task<bool> SetSetting(string setting, string value);

        /// <summary>
        /// Tells hub to get all modes.
        /// </summary>
        /// <returns>task.</returns>
        Task<System.Collections.Generic.List<Models.SensorHubModels.ModeValue>> GetAllModes();

        /// <summary>
        /// Gets all Settings.
        /// </summary>
        /// <returns>task.</returns>
        Task<System.Collections.Generic.List<Models.SensorHubModels.Setting>> GetAllSettings();

        /// <summary>
        /// Tells hub to apply to all modes from controller.
        /// </summary>
        /// <param name="sensorId">sensorId.</param>
        /// <returns>task.</returns>
        Task<bool> ApplyAll(string sensorId);

        /// <summary>
        /// Gets sensor data buffer with given index.
        /// </summary>
        /// <param name="inx">inx.</param>
        /// <returns>Sensor data buffer.</returns>
        SensorDataStorage.SensorDataBuffer GetSensorDataBuffer(int inx);
    }
}
