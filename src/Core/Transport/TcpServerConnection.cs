/*
 * Listens on all interfaces and keeps a single peer: each newly accepted client replaces and
 * disposes the one before. Every peer gets its own ReadLoop. When that loop ends or a send fails,
 * Drop clears the peer only if it is still current and raises Lost, while accepting goes on.
 * Dispose stops the listener, which ends AcceptLoop, and closes the peer.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Fieldbench.Core.Transport;

/// <summary>Listens on a port and talks to the newest peer. A peer leaving raises Lost; listening goes on.</summary>
public sealed class TcpServerConnection : IConnection
{
    private readonly object _gate = new();
    private readonly int _port;
    private TcpListener? _listener;
    private TcpClient? _peer;

    /// <summary>
    /// Port 0 lets the system pick a free port; LocalPort reports the one actually bound.
    /// </summary>
    public TcpServerConnection(int port) => _port = port;

    public ConnectionKind Kind => ConnectionKind.TcpServer;
    public string PortName => $":{_port}";
    public bool HasPeer => _peer is not null;
    public int LocalPort { get; private set; }

    public event Action<byte[], DateTime>? DataReceived;
    public event Action<string>? Lost;
    public event Action? PeerChanged;

    public Task OpenAsync()
    {
        var listener = new TcpListener(IPAddress.Any, _port);
        try
        {
            listener.Start();
        }
        catch (Exception ex)
        {
            throw new IOException($"Cannot listen on port {_port}: {ex.Message}", ex);
        }
        _listener = listener;
        // Read after Start, once the listener is bound.
        LocalPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = Task.Run(() => AcceptLoop(listener));
        return Task.CompletedTask;
    }

    public async Task SendAsync(byte[] data)
    {
        // Throws when there is no peer; a failed write drops the peer and raises Lost rather than
        // throwing.
        var peer = _peer ?? throw new InvalidOperationException("No peer connected");
        try
        {
            await peer.GetStream().WriteAsync(data);
        }
        catch (Exception)
        {
            Drop(peer);
        }
    }

    public void Dispose()
    {
        TcpClient? peer;
        lock (_gate)
        {
            // Stopping the listener makes the pending accept throw, so AcceptLoop returns.
            _listener?.Stop();
            _listener = null;
            peer = _peer;
            _peer = null;
        }
        peer?.Dispose();
    }

    private async Task AcceptLoop(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync();
            }
            catch (Exception)
            {
                // An accept failure, such as the listener having been stopped, ends the loop.
                return;
            }
            client.NoDelay = true;
            TcpClient? old;
            lock (_gate)
            {
                // A client accepted by a listener that is no longer current is closed at once.
                if (_listener != listener)
                {
                    client.Dispose();
                    return;
                }
                old = _peer;
                _peer = client;
            }
            // The replaced peer is disposed. Its read loop then calls Drop on a client that is no
            // longer current, which raises no Lost.
            old?.Dispose();
            _ = Task.Run(() => ReadLoop(client));
            PeerChanged?.Invoke();
        }
    }

    private async Task ReadLoop(TcpClient client)
    {
        var buf = new byte[4096];
        try
        {
            var stream = client.GetStream();
            int n;
            while ((n = await stream.ReadAsync(buf)) > 0)
                DataReceived?.Invoke(buf.AsSpan(0, n).ToArray(), DateTime.Now);
        }
        catch (Exception) { }
        // Both end of stream and a read error end up here.
        Drop(client);
    }

    private void Drop(TcpClient client)
    {
        lock (_gate)
        {
            if (_peer != client)
                return;
            _peer = null;
        }
        client.Dispose();
        // Raised outside the lock, after the client is disposed.
        Lost?.Invoke("Peer disconnected");
    }
}
