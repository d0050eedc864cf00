using System;
using Galvoza.Core.Data;

namespace Galvoza.Core.DataConn
{
    /// <summary>
    /// Receives the bytes of one read; the array is the connection's buffer, so the data starts at
    /// offset and runs for length bytes.
    /// </summary>
    internal delegate void RxDataHandler(byte[] data, int offset, int length, DateTime timestamp);

    /// <summary>
    /// As RxDataHandler, with the end point that sent the data.
    /// </summary>
    internal delegate void RxDataHandler2(byte[] data, int offset, int length, DateTime timestamp, object remote);

    /// <summary>
    /// Receives the pooled buffer itself; the connection releases it when the handler returns.
    /// </summary>
    internal delegate void RxDataHandler3(CSDataBuffer data, DateTime timestamp, object remote);

    /// <summary>
    /// Hands a newly accepted connection to its owner.
    /// </summary>
    internal delegate void TcpConnHandler(TcpConn conn);
}
