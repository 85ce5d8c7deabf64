/*
 * Holds per-server connection settings: the protocol name, the operation timeout and the event-log
 * RPC flag.
 */
using System;

namespace OblaLin.Servers
{
    public sealed class ServerConnectionOptions
    {
        public static readonly TimeSpan MinOperationTimeout = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan MaxOperationTimeout = TimeSpan.FromMinutes(5);
        public string Protocol { get; set; } = "Auto";
        public TimeSpan OperationTimeout { get; set; } = TimeSpan.FromSeconds(30);
        public bool EventLogRpc { get; set; } = true;
        /// <summary>
        /// Clamps into 5 seconds to 5 minutes: 2 s becomes 5 s, 10 min becomes 5 min, 30 s is
        /// unchanged.
        /// </summary>
        public static TimeSpan BoundTimeout(TimeSpan timeout)
            => timeout < MinOperationTimeout ? MinOperationTimeout : timeout > MaxOperationTimeout ? MaxOperationTimeout : timeout;
    }
}
