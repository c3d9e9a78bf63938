/*
 * Holds one sensor reading: an id, a data id, a typed value and two timestamps, all fixed at
 * construction and read back through getter methods.
 */
namespace SensorEvaluation.Communications.ApplicationLayer
{
    public class SensorData<T> : ISensorData<T>
    {
        private readonly string _id;
        private readonly string _dataId;
        private readonly T _data;
        private readonly long _timestamp;
        private readonly long _utcTimeStamp;

        /// <summary>
        /// Only the value is set; both ids stay null and both timestamps stay zero.
        /// </summary>
        public SensorData(T data)
        {
            _data = data;
        }

        public SensorData(string id, string dataId, T data, long timestamp, long utcTimeStamp)
        {
            _id = id;
            _dataId = dataId;
            _data = data;
            _timestamp = timestamp;
            _utcTimeStamp = utcTimeStamp;
        }

        public string GetId()
        {
            return _id;
        }

        public string GetDataId()
        {
            return _dataId;
        }

        public T GetData()
        {
            return _data;
        }

        public long GetTimeStamp()
        {
            return _timestamp;
        }


        /// <summary>
        /// Gives id, data id, value and timestamp separated by semicolons and ended by a newline,
        /// and leaves out the UTC timestamp; a null id prints as empty text. Example: id s1, data
        /// id t, data 5 and timestamp 100 give "s1;t;5;100" followed by a newline.
        /// </summary>
        public override string ToString()
        {
            return _id + ';' + _dataId + ';' + _data + ';' + _timestamp + '\n';
        }
    }
}
