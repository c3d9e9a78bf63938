using System;

namespace SensorEvaluation.Communications
{
    public class ReceivedDataTimestamp
    {
        private static readonly DateTime UTC_START = new DateTime(1970, 1, 1);
        private long _receivedFw100MicroSeconds;
        /// <summary>
        /// Milliseconds since 1970-01-01, taken when this object is created.
        /// </summary>
        private readonly double _receivedUtcTimestamp = (DateTime.UtcNow - UTC_START).TotalMilliseconds;

        public void SetReceivedFwTimeStamp(long fw100MicroSeconds)
        {
            _receivedFw100MicroSeconds = fw100MicroSeconds;
        }

        /// <summary>
        ///     Calculate msg receive time in UTC
        /// </summary>
        /// <param name="msgFw100MicroSeconds">Fw timestamp in 100microseconds</param>
        /// <returns>Receiving time of the msg in UTC milliseconds</returns>
        public double GetUtcTimeStamp(long msgFw100MicroSeconds)
        {
            // Firmware ticks are 100 µs, so dividing by 10 gives ms. Example: message 12345 and
            // reception 12000 give +34.5 ms.
            return _receivedUtcTimestamp + (msgFw100MicroSeconds - _receivedFw100MicroSeconds) / 10d;
        }
    }
}
