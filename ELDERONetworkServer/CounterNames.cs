/*
 * Lists the counter keys. Counter102's static constructor registers one counter per public
 * constant here, so adding a constant adds a counter to every report.
 */
namespace ELDERO.Network.Server
{
    public class CounterNames
    {
        public const string Connection = "Connection";
        public const string Kick = "Kick";
        public const string Receive = "Receive";
        public const string Header = "Header";
        public const string Response = "Response";
        public const string Timeout = "Timeout";
        public const string ReadByte = "ReadByte";
        public const string WriteByte = "WriteByte";
        public const string HelperLoop = "HelperLoop";
        public const string ClientPool = "ClientPool";
        public const string ConnectedClient = "ConnectedClient";
        public const string TimeoutedClient = "TimeoutedClient";
        /// <summary>
        /// These three are fed through Accumulate and reported as averages in milliseconds; the
        /// rest are summed or set.
        /// </summary>
        public const string ReceiveTime = "ReceiveTime";
        public const string ResponseTime = "ResponseTime";
        public const string RecycleTime = "RecycleTime";
        public const string Exception = "Exception";
    }
}
