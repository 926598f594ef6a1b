/*
 * Connects to host:port with a 5-second timeout; a background ReadLoop then raises DataReceived
 * for each chunk read. The TcpClient instance itself identifies the link: Fail and Dispose detach
 * it only while it is still the current _client. Because of this, Lost is raised once even when a
 * read and a write fail together.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Fieldbench.Core.Transport;

/// <summary>A TCP connection to a device. Peer close or I/O failure ends it with Lost (raised once); they are not thrown.</summary>
public sealed class TcpClientConnection : IConnection
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    private readonly object _gate = new();
    private readonly string _host;
    private readonly int _port;
    private TcpClient? _client;

    public TcpClientConnection(string host, int port)
    {
        _host = host;
        _port = port;
    }

    public ConnectionKind Kind => ConnectionKind.TcpClient;
    public string PortName => $"{_host}:{_port}";
    public bool HasPeer => _client is not null;

    public event Action<byte[], DateTime>? DataReceived;
    public event Action<string>? Lost;
    public event Action? PeerChanged;

    public async Task OpenAsync()
    {
        // NoDelay turns off Nagle batching, so short request frames go out at once.
        var client = new TcpClient { NoDelay = true };
        try
        {
            // The token cancels the connect after ConnectTimeout, and the resulting
            // OperationCanceledException is reported as "timed out".
            using var cts = new CancellationTokenSource(ConnectTimeout);
            await client.ConnectAsync(_host, _port, cts.Token);
        }
        catch (Exception ex)
        {
            client.Dispose();
            var why = ex is OperationCanceledException ? "timed out" : ex.Message;
            throw new IOException($"Cannot connect to {PortName}: {why}", ex);
        }
        lock (_gate)
            _client = client;
        _ = Task.Run(() => ReadLoop(client));
        PeerChanged?.Invoke();
    }

    public async Task SendAsync(byte[] data)
    {
        // Throws when not connected; a failing write goes to Fail instead.
        var client = _client ?? throw new InvalidOperationException($"{PortName} is not connected");
        try
        {
            await client.GetStream().WriteAsync(data);
        }
        catch (Exception ex)
        {
            Fail(client, $"Write to {PortName} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Detaches the current client without raising Lost. Its read loop then fails on a client that
    /// is no longer current and does nothing.
    /// </summary>
    public void Dispose() => Take(_client);

    private async Task ReadLoop(TcpClient client)
    {
        var buf = new byte[4096];
        // Used when a read returns zero bytes; an exception replaces it with its own message.
        string reason = "Connection closed by peer";
        try
        {
            var stream = client.GetStream();
            int n;
            while ((n = await stream.ReadAsync(buf)) > 0)
                DataReceived?.Invoke(buf.AsSpan(0, n).ToArray(), DateTime.Now);
        }
        catch (Exception ex)
        {
            reason = $"Connection lost: {ex.Message}";
        }
        Fail(client, reason);
    }

    private void Fail(TcpClient client, string reason)
    {
        if (Take(client))
            Lost?.Invoke(reason);
    }

    /// <summary>
    /// Clears _client under the lock only when the given client is still current; disposal happens
    /// outside the lock.
    /// </summary>
    private bool Take(TcpClient? client)
    {
        lock (_gate)
        {
            if (client is null || _client != client)
                return false;
            _client = null;
        }
        client.Dispose();
        return true;
    }
}
