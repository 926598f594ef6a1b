/*
 * Checks the transport layer that sits below the sessions: TCP server and client connections,
 * serial over a socat pty pair, loss reporting, and the splitters that cut received bytes into
 * frames. Received data and frames are gathered under a lock in Receive and Collect. The tests
 * wait on TaskCompletionSource objects, each bounded by Wait. Req and Reply are a Modbus TCP read
 * request and its reply, used both as payloads and as splitter input.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Fieldbench.Core.Transport;
using Xunit;
using Xunit.Abstractions;

namespace Fieldbench.Tests;

public class TransportTests(ITestOutputHelper output)
{
    /// <summary>
    /// Upper bound for every wait, so a missing event fails the test after 3 s instead of hanging
    /// it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(3);
    private static readonly byte[] Req = [0, 1, 0, 0, 0, 6, 1, 3, 0, 0, 0, 2];
    /// <summary>
    /// MBAP length 7 covers unit, function, byte count 4, and two registers holding 5 and 6.
    /// </summary>
    private static readonly byte[] Reply = [0, 1, 0, 0, 0, 7, 1, 3, 4, 0, 5, 0, 6];

    /// <summary>
    /// Subscribes before running act so no early bytes are missed. It completes once at least count
    /// bytes have arrived, however many DataReceived calls that takes.
    /// </summary>
    private static async Task<byte[]> Receive(IConnection c, Func<Task> act, int count)
    {
        var got = new List<byte>();
        var done = new TaskCompletionSource();
        c.DataReceived += (d, _) => { lock (got) { got.AddRange(d); if (got.Count >= count) done.TrySetResult(); } };
        await act();
        await done.Task.WaitAsync(Wait);
        lock (got) return got.ToArray();
    }

    private static async Task<byte[]> ReadExactly(Stream s, int count)
    {
        var buf = new byte[count];
        // Reads exactly count bytes from the given stream, failing once Wait has passed.
        await s.ReadExactlyAsync(buf).AsTask().WaitAsync(Wait);
        return buf;
    }

    [Fact]
    public async Task TcpServer_ReceivesFromPeerAndSendsBack()
    {
        using var server = new TcpServerConnection(0);
        await server.OpenAsync();
        Assert.False(server.HasPeer);
        // Sending before any peer has connected throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => server.SendAsync(Req));
        var peer = new TaskCompletionSource();
        server.PeerChanged += () => peer.TrySetResult();
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, server.LocalPort);
        // The test waits for PeerChanged before asserting HasPeer.
        await peer.Task.WaitAsync(Wait);
        Assert.True(server.HasPeer);
        var stream = client.GetStream();
        Assert.Equal(Req, await Receive(server, () => stream.WriteAsync(Req).AsTask(), Req.Length));
        await server.SendAsync(Reply);
        Assert.Equal(Reply, await ReadExactly(stream, Reply.Length));
    }

    [Fact]
    public async Task TcpClient_TalksToListener()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            using var conn = new TcpClientConnection("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            // Accept is started before OpenAsync and awaited after it, which yields the
            // server-side socket used as the peer.
            var accept = listener.AcceptTcpClientAsync();
            await conn.OpenAsync();
            using var peer = await accept.WaitAsync(Wait);
            Assert.True(conn.HasPeer);
            await conn.SendAsync(Req);
            Assert.Equal(Req, await ReadExactly(peer.GetStream(), Req.Length));
            Assert.Equal(Reply, await Receive(conn, () => peer.GetStream().WriteAsync(Reply).AsTask(), Reply.Length));
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task PeerClose_RaisesLost()
    {
        using var server = new TcpServerConnection(0);
        await server.OpenAsync();
        var serverLost = new TaskCompletionSource<string>();
        server.Lost += r => serverLost.TrySetResult(r);
        using var conn = new TcpClientConnection("127.0.0.1", server.LocalPort);
        var clientLost = new TaskCompletionSource<string>();
        conn.Lost += r => clientLost.TrySetResult(r);
        var peer = new TaskCompletionSource();
        server.PeerChanged += () => peer.TrySetResult();
        await conn.OpenAsync();
        await peer.Task.WaitAsync(Wait);
        // Disposing the server drops the client's peer, which must raise Lost on the client.
        server.Dispose();
        await clientLost.Task.WaitAsync(Wait);
        Assert.False(conn.HasPeer);

        using var server2 = new TcpServerConnection(0);
        await server2.OpenAsync();
        var lost = new TaskCompletionSource<string>();
        server2.Lost += r => lost.TrySetResult(r);
        // Two rounds show that the server survives a lost peer and accepts the next one.
        for (int i = 0; i < 2; i++)
        {
            var joined = new TaskCompletionSource();
            // A local handler so it can be removed after each round; otherwise it would keep
            // pointing at an earlier round's source.
            void OnPeer() => joined.TrySetResult();
            server2.PeerChanged += OnPeer;
            using (var c = new TcpClient())
            {
                await c.ConnectAsync(IPAddress.Loopback, server2.LocalPort);
                await joined.Task.WaitAsync(Wait);
            }
            server2.PeerChanged -= OnPeer;
            Assert.Equal("Peer disconnected", await lost.Task.WaitAsync(Wait));
            Assert.False(server2.HasPeer);
            // A fresh source each round, because a completed one cannot be set again.
            lost = new TaskCompletionSource<string>();
        }
    }

    private static List<byte[]> Collect(IFrameSplitter s)
    {
        var frames = new List<byte[]>();
        // The handler locks the list, and the Gap test below reads that list under the same lock.
        s.FrameReady += (f, _) => { lock (frames) frames.Add(f); };
        return frames;
    }

    [Fact]
    public void Mbap_SplitsBackToBackFrames()
    {
        using var s = new MbapSplitter();
        var frames = Collect(s);
        // A single read holding both frames comes out as two, cut by their MBAP length fields.
        s.Push([.. Req, .. Reply], DateTime.Now);
        Assert.Equal([Req, Reply], frames);
    }

    [Fact]
    public void Mbap_JoinsFrameSplitAcrossReads()
    {
        using var s = new MbapSplitter();
        var times = new List<DateTime>();
        s.FrameReady += (_, t) => times.Add(t);
        var frames = Collect(s);
        var t0 = new DateTime(2025, 1, 1);
        // The first 4 bytes stop short of the length field, so nothing is emitted yet.
        s.Push(Reply[..4], t0);
        Assert.Empty(frames);
        s.Push(Reply[4..], t0.AddMilliseconds(5));
        Assert.Equal([Reply], frames);
        // The frame carries the time of its first bytes, t0, not the time of the read that
        // completed it.
        Assert.Equal([t0], times);
    }

    [Fact]
    public void Mbap_PassesImplausibleReadWhole()
    {
        using var s = new MbapSplitter();
        var frames = Collect(s);
        // Text whose first bytes do not form a plausible MBAP header.
        byte[] text = "hello, device\r\n"u8.ToArray();
        s.Push(text, DateTime.Now);
        s.Push(Req, DateTime.Now);
        // The text is passed through as one frame, and the splitter still cuts the following Req
        // correctly.
        Assert.Equal([text, Req], frames);
    }

    [Fact]
    public async Task Gap_SeparatesBurstsAndJoinsWithinGap()
    {
        using var s = new GapSplitter(200);
        var frames = Collect(s);
        var flushed = new TaskCompletionSource();
        s.FrameReady += (f, _) => { if (f.Length == 2) flushed.TrySetResult(); };
        var t0 = DateTime.Now;
        s.Push([1, 2], t0);
        // 150 ms after the first bytes, inside the 200 ms gap, so 3 joins the first frame.
        s.Push([3], t0.AddMilliseconds(150));
        // 250 ms after the previous bytes, past the gap, so this starts a new frame.
        s.Push([4, 5], t0.AddMilliseconds(400));
        // [4, 5] is emitted only after Push returns, and it is the only 2-byte frame, so the test
        // waits for it.
        await flushed.Task.WaitAsync(Wait);
        lock (frames) Assert.Equal([[1, 2, 3], [4, 5]], frames);
    }

    [Fact]
    public async Task Serial_RoundTripOverPtyPair()
    {
        if (!File.Exists("/usr/bin/socat") && !File.Exists("/usr/local/bin/socat"))
        {
            output.WriteLine("socat not installed; serial test skipped");
            return;
        }
        // b is a with its final A replaced by B.
        string a = $"/tmp/fb-{Guid.NewGuid():N}-A", b = a[..^1] + "B";
        using var socat = Process.Start("socat", $"pty,raw,echo=0,link={a} pty,raw,echo=0,link={b}");
        try
        {
            // Waits up to 60 × 50 ms = 3 s for socat to create both links.
            for (int i = 0; i < 60 && !(File.Exists(a) && File.Exists(b)); i++)
                await Task.Delay(50);
            using var conn = new SerialConnection(new SerialSettings(a, 19200));
            await conn.OpenAsync();
            Assert.True(conn.HasPeer);
            using var other = new FileStream(b, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            Assert.Equal(Req, await Receive(conn, async () => { await other.WriteAsync(Req); await other.FlushAsync(); }, Req.Length));
            await conn.SendAsync(Reply);
            Assert.Equal(Reply, await ReadExactly(other, Reply.Length));

            // Reconfiguring the open connection to 115200 baud must update LineSettings and leave
            // it able to send.
            conn.Reconfigure(conn.Settings with { BaudRate = 115200 });
            Assert.Equal("115200 8N1", conn.Settings.LineSettings);
            await conn.SendAsync(Req);
            Assert.Equal(Req, await ReadExactly(other, Req.Length));

            var lost = new TaskCompletionSource<string>();
            conn.Lost += r => lost.TrySetResult(r);
            // Killing socat removes the ptys, which must raise Lost; the reason is written to the
            // test output.
            socat.Kill();
            output.WriteLine(await lost.Task.WaitAsync(Wait));
            Assert.False(conn.HasPeer);
        }
        finally
        {
            // The second Kill covers failures that happen before the first one is reached.
            socat.Kill();
            File.Delete(a);
            File.Delete(b);
        }
    }
}
