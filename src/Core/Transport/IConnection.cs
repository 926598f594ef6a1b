using System;
using System.Threading.Tasks;

namespace Fieldbench.Core.Transport;

public enum ConnectionKind { Serial, TcpClient, TcpServer, Demo }

/// <summary>A byte link to a device: it hands on what it receives with its time, and sends bytes.</summary>
public interface IConnection : IDisposable
{
    ConnectionKind Kind { get; }
    /// <summary>Port name, host:port, or :port for a server.</summary>
    string PortName { get; }
    /// <summary>False for a server that has no peer yet.</summary>
    bool HasPeer { get; }
    event Action<byte[], DateTime>? DataReceived;
    /// <summary>The port or peer went away; the argument tells why.</summary>
    event Action<string>? Lost;
    event Action? PeerChanged;
    Task OpenAsync();
    Task SendAsync(byte[] data);
}
