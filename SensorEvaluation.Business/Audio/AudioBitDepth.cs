namespace SensorEvaluation.Business
{
    /// <summary>
    /// Number of valid bits of an audio sample.
    /// </summary>
    public enum AudioBitDepth
    {
        /// <summary>
        /// 24 bit are valid.
        /// </summary>
        DEPTH_24_BIT = 24
    }
}
