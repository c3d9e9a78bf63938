namespace SensorEvaluation.Communications.ApplicationLayer
{
    using DataLinkLayer;

    /// <summary>
    /// Represents sensor data.
    /// </summary>
    /// <typeparam name="T">data type.</typeparam>
    public interface ISensorData<T>
    {
        /// <summary>
        /// Gets Id.
        /// </summary>
        /// <returns>Id string.</returns>
        string GetId();

        /// <summary>
        /// Gets DataId.
        /// </summary>
        /// <returns>data id string.</returns>
        string GetDataId();

        /// <summary>
        /// GetData.
        /// </summary>
        /// <returns>Data object.</returns>
        T GetData();

        /// <summary>
        /// Gets TimeStamp.
        /// </summary>
        /// <returns>time stamp in long.</returns>
        long GetTimeStamp();
    }
}
