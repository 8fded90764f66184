using System.Collections.Generic;

namespace SyncDB.model
{
    /// <summary>
    /// Base type for messages on the hub. MessageType tells the receiver which Mode the payload
    /// carries.
    /// </summary>
    public class Message
    {
        public Mode MessageType { get; set; }

        /**
         * List of Request and return messages
         * 
         * GET_PARAMETERS
         * GET_PARAMETERS_RESULT
         * GET_PARAMETERS_LOGPULLER
         * SET_EXECUTION_TIME
         */
        public enum Mode
        {
            /// <summary>
            /// These numeric values matter because an enum is serialized as its number by default.
            /// </summary>
            GET_PARAMETERS=0,
            GET_PARAMETERS_RESULT=1,
            GET_PARAMETERS_LOGPULLER=2,
            SET_EXECUTION_TIME=3
        }
    }
}
