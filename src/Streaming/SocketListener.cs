using System.Net.Sockets;
using DriversTests;
using Genetec.UnitCertificationTool.Utils;

namespace DriversTests.Streaming
{
    /// <summary>
    /// Result of a SocketListener operation.
    /// </summary>
    public enum SocketListenerResult
    {
        /// <summary>
        /// Default value; mapped to ABORTED when converted to a status.
        /// </summary>
        Undefined,
        PacketsReceived,
        FailedToStart,
        FailedWhileListening,
    }
}
