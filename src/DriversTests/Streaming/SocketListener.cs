using System.Net.Sockets;
using DriversTests;
using Lantedor.UnitCertificationTool.TestEngine;
using Lantedor.UnitCertificationTool.Utils;

namespace DriversTests.Streaming
{
    /// <summary>
    /// Result of a SocketListener operation.
    /// </summary>
    public enum SocketListenerResult
    {
        Undefined,
        PacketsReceived,
        FailedToStart,
        FailedWhileListening,
    }
}
