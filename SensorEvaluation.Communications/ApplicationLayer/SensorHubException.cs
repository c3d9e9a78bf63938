/*
 * Exception that carries a message, plus the serialization constructor that the base Exception
 * uses when deserializing.
 */
using System;

namespace SensorEvaluation.Communications.ApplicationLayer
{
    [Serializable()]
    class SensorHubException : System.Exception
    {
        public SensorHubException(string message) : base(message)
        {
        }

        protected SensorHubException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {

        }
    }
}
