/*
 * Drives SessionViewModel end to end inside the headless Avalonia test app. Real TCP and serial
 * connections feed frames into its timeline, and the tests check what sits on top of that
 * timeline: counters, delta times, filters, lens decoding, recording and the send panel. Most TCP
 * tests start from ServerSession, which opens a listening server and connects a loopback TcpClient
 * as its peer. Bytes the peer writes arrive as Rx frames, and sends come back to the peer.
 * FakeDialogs collects what the session shows, so tests can read its Messages and Shown lists, and
 * waits go through Until on a condition except where a delay is itself being tested.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Fieldbench.App.ViewModels;
using Fieldbench.Core.Lenses;
using Fieldbench.Core.Modbus;
using Fieldbench.Core.Transport;
using Xunit;
using static Fieldbench.Tests.Harness;

namespace Fieldbench.Tests;

public class SessionTests
{
    /// <summary>
    /// Returns a session that is already connected as a TCP server with one loopback peer attached.
    /// Port 0 lets the OS pick a free port, which is read back through server.LocalPort.
    /// ConnectAsync succeeds and reports "Listening" before any peer exists, so the helper waits on
    /// IsConnected after the peer connects. The caller owns the returned peer and must close it.
    /// </summary>
    private static async Task<(SessionViewModel Session, TcpClient Peer)> ServerSession(SessionRole role = SessionRole.Monitor)
    {
        var session = new SessionViewModel(new FakeDialogs());
        var server = new TcpServerConnection(0);
        Assert.True(await session.ConnectAsync(() => server, role));
        Assert.Equal("Listening", session.ConnectionTitle);
        var peer = new TcpClient();
        await peer.ConnectAsync("127.0.0.1", server.LocalPort);
        await Until(() => session.IsConnected);
        return (session, peer);
    }

    [AvaloniaFact]
    public async Task TcpServerCapturesRxAndTxWithDeltasAndCounts()
    {
        var (session, peer) = await ServerSession();
        // A 12-byte Modbus TCP request: an MBAP header with length 6, then unit 1, function 3,
        // start 0 and count 2. The Rx assertion below expects it to be summarised as "Read holding
        // 0–1".
        await peer.GetStream().WriteAsync(Hex("00 01 00 00 00 06 01 03 00 00 00 02"));
        await Until(() => session.Frames.Count == 1);
        // Keeps at least 50 ms between the Rx frame and the Tx frame, so the Tx delta can be
        // checked against a lower bound of 40.
        await Task.Delay(50);
        session.Send.Payload = "AA BB";
        await session.Send.SendCommand.ExecuteAsync(null);
        await Until(() => session.Frames.Count == 2);
        var buffer = new byte[2];
        // Reading the two bytes on the peer side proves the Tx frame actually went out over the
        // socket, not only into the timeline.
        Assert.Equal(2, await peer.GetStream().ReadAsync(buffer));
        var (rx, tx) = (session.Frames[0], session.Frames[1]);
        Assert.Equal((FrameDirection.Rx, 12, "Read holding 0–1"), (rx.Direction, rx.Bytes.Length, rx.Summary));
        Assert.Equal(FrameDirection.Tx, tx.Direction);
        Assert.Equal(Hex("AABB"), buffer);
        Assert.InRange(tx.Delta, 40, 2000);
        // Byte totals are kept per direction: 12 bytes received and 2 sent, across 2 frames.
        Assert.Equal(("12 B", "2 B", 2), (session.RxBytesText, session.TxBytesText, session.FrameCount));
        peer.Close();
        // Losing the peer returns a server session to "Listening" instead of disconnecting it.
        await Until(() => session.ConnectionTitle == "Listening");
    }

    [AvaloniaFact]
    public async Task SerialSessionSplitsBurstsByTheGap()
    {
        // Returns early when socat is not installed, because this test needs socat's
        // pseudo-terminal pair.
        if (!File.Exists("/usr/bin/socat")) return;
        var a = $"/tmp/fbs-{Guid.NewGuid():N}";
        // socat links two raw ptys at the A and B paths; the session opens A while the test writes
        // to B.
        using var socat = System.Diagnostics.Process.Start("socat", $"pty,raw,echo=0,link={a}A pty,raw,echo=0,link={a}B");
        await Until(() => File.Exists(a + "A") && File.Exists(a + "B"));
        // With a 30 ms gap, two 8-byte writes sent 200 ms apart must arrive as two frames rather
        // than one 16-byte frame.
        var session = new SessionViewModel(new FakeDialogs()) { FrameGapMs = 30 };
        Assert.True(await session.ConnectAsync(() => new SerialConnection(new SerialSettings(a + "A", 19200)), SessionRole.Monitor));
        Assert.Equal(("19200 8N1", true), (session.LineSettings, session.ShowSplitSettings));
        using (var other = new FileStream(a + "B", FileMode.Open, FileAccess.Write))
        {
            other.Write(Hex("01 03 00 00 00 0A C5 CD")); other.Flush();
            await Task.Delay(200);
            // The same request with the last CRC byte changed from CD to CE, which makes this
            // second frame the one marked Error.
            other.Write(Hex("01 03 00 00 00 0A C5 CE")); other.Flush();
        }
        await Until(() => session.Frames.Count >= 2);
        Assert.Equal(new[] { 8, 8 }, session.Frames.Select(f => f.Bytes.Length));
        // A count of 0x000A registers starting at address 0 gives the range 0–9.
        Assert.Equal("Read holding 0–9", session.Frames[0].Summary);
        Assert.Equal((FrameStatus.Error, 1), (session.Frames[1].Status, session.ErrorCount));
        session.Disconnect("Disconnected");
        socat.Kill();
        File.Delete(a + "A"); File.Delete(a + "B");
    }

    [AvaloniaFact]
    public void TimelineRulesPauseFilterErrorsClearAndRecord()
    {
        var dialogs = new FakeDialogs();
        var session = new SessionViewModel(dialogs);
        var now = DateTime.Now;
        // Recording starts before any frame is added, so every frame below goes into the file,
        // including the one added while paused.
        session.IsRecording = true;
        session.AddFrame(Hex("01 03 00 00 00 0A C5 CD"), now, FrameDirection.Rx);
        // The plain text "hello" counts as an error frame, which is why the ErrorsOnly view below
        // shows only this Tx frame.
        session.AddFrame(Encodings("hello"), now.AddMilliseconds(5), FrameDirection.Tx);
        // While paused, frames are still counted and still reach the recording, but they are not
        // added to the visible list.
        session.IsPaused = true;
        session.AddFrame(Hex("01 03 00 00 00 0A C5 CE"), now.AddMilliseconds(9), FrameDirection.Rx);
        // Three frames are counted but only two are listed. The two errors are the text frame and
        // the frame with the bad CRC byte CE.
        Assert.Equal((2, 3, 2), (session.Frames.Count, session.FrameCount, session.ErrorCount));
        session.IsPaused = false;
        // A Modbus exception response (function 0x83, code 02). It does not appear in the
        // ErrorsOnly view below.
        session.AddFrame(Hex("01 83 02 C0 F1"), now.AddMilliseconds(12), FrameDirection.Rx);
        Assert.Equal(3, session.Frames.Count);
        // Delta is measured from the previous frame added, even a paused one: 12 ms minus 9 ms
        // gives 3.0, not 12 minus 5.
        Assert.Equal(3.0, session.Frames[2].Delta, 3);
        // The filter "ell" selects only the hello frame.
        session.FilterText = "ell";
        Assert.Equal(FrameDirection.Tx, Assert.Single(session.Frames).Direction);
        // "0A C5" matches only the first frame, because the other frame containing those bytes was
        // added while paused and never listed.
        session.FilterText = "0A C5";
        Assert.Single(session.Frames);
        session.FilterText = "";
        session.ErrorsOnly = true;
        Assert.Equal(FrameDirection.Tx, Assert.Single(session.Frames).Direction);
        session.ErrorsOnly = false;
        // Stopping the recording reports the file path through a message, and the test opens that
        // path.
        session.IsRecording = false;
        var lines = File.ReadAllLines(Assert.Single(dialogs.Messages).Message);
        // One line per frame, four in total including the paused one. There is no header line,
        // since index 1 holds the second frame.
        Assert.Equal(4, lines.Length);
        Assert.EndsWith("TX 68 65 6C 6C 6F", lines[1]);
        session.ClearCommand.Execute(null);
        // Clear resets the list and every counter, byte totals included.
        Assert.Equal((0, 0, 0, "0 B"), (session.Frames.Count, session.FrameCount, session.ErrorCount, session.RxBytesText));
    }

    private static byte[] Encodings(string s) => System.Text.Encoding.ASCII.GetBytes(s);

    [AvaloniaFact]
    public void LensSwitchRedecodesAndInspectorShowsFieldsOrRawHex()
    {
        var session = new SessionViewModel(new FakeDialogs());
        // The CRC byte CE is wrong for this frame, so under the Modbus lens it decodes as Error.
        var frame = session.AddFrame(Hex("01 03 00 00 00 0A C5 CE"), DateTime.Now, FrameDirection.Rx);
        session.SelectedFrame = frame;
        var inspector = session.Inspector;
        Assert.Equal("#1 · RX · 8 B", inspector.FrameLabel);
        // Every byte is given a kind: the address, the function, four data bytes and two CRC
        // bytes.
        Assert.Equal(new[] { FieldKind.Addr, FieldKind.Func, FieldKind.Data, FieldKind.Data, FieldKind.Data, FieldKind.Data, FieldKind.Crc, FieldKind.Crc },
            inspector.Bytes.Select(b => b.Kind));
        Assert.True(inspector.Fields.Single(f => f.Kind == FieldKind.Crc).IsInvalid);
        session.ShowRawCommand.Execute(null);
        // With no lens nothing is checked, so the frame becomes Ok, the error count drops to 0,
        // and the frame can be identified.
        Assert.Equal((FrameStatus.Ok, 0, true, true), (frame.Status, session.ErrorCount, inspector.HasNoLens, session.CanIdentify));
        Assert.Equal("01 03 00 00 00 0A C5 CE", inspector.RawHex);
        // Switching back decodes the frame again and restores the Error status with the CRC tag.
        session.ShowProtocolCommand.Execute(null);
        Assert.Equal((FrameStatus.Error, 1, "CRC"), (frame.Status, session.ErrorCount, frame.Tag));
        // The inspector object stays the same; clearing the selection switches it to its
        // no-selection state.
        session.SelectedFrame = null;
        Assert.True(inspector.HasNoSelection);
    }

    [AvaloniaFact]
    public void NewConnectionKeepsTheWindowOnAMissingHostOrPort()
    {
        // Kind 1 needs a host, and a host made of one space counts as missing.
        var vm = new NewConnectionViewModel { KindIndex = 1, Host = " " };
        NewConnectionResult? result = null;
        var completed = 0;
        vm.Completed += r => { result = r; completed++; };
        // A failed check sets Error without raising Completed, so the window stays open.
        vm.ConnectCommand.Execute(null);
        Assert.Equal((0, "Enter a host."), (completed, vm.Error));
        // Changing the kind clears the previous error.
        vm.KindIndex = 0;
        Assert.Null(vm.Error);
        // Kind 0 needs a selected port; with none selected, Connect does not raise Completed.
        vm.SelectedPort = null;
        vm.ConnectCommand.Execute(null);
        Assert.Equal(0, completed);
        vm.KindIndex = 2;
        // StartAsIndex 2 maps to SessionRole.Slave in the result.
        vm.StartAsIndex = 2;
        vm.ConnectCommand.Execute(null);
        Assert.Equal((1, SessionRole.Slave), (completed, result!.Role));
        // Cancel also raises Completed, but with a null result.
        vm.CancelCommand.Execute(null);
        Assert.Equal(2, completed);
        Assert.Null(result);
    }

    [AvaloniaFact]
    public async Task ConnectionButtonDisconnectsThenAsksForANewConnection()
    {
        var dialogs = new FakeDialogs();
        var session = new SessionViewModel(dialogs);
        Assert.True(await session.ConnectAsync(() => new TcpServerConnection(0), SessionRole.Monitor));
        // While connected, the button disconnects and shows no dialog. Only a second press, from
        // the disconnected state, opens the new-connection dialog.
        session.ToggleConnectionCommand.Execute(null);
        Assert.Equal(("Disconnected", null), (session.ConnectionTitle, session.Connection));
        Assert.Empty(dialogs.Shown);
        session.ToggleConnectionCommand.Execute(null);
        Assert.IsType<NewConnectionViewModel>(Assert.Single(dialogs.Shown));
    }

    [AvaloniaFact]
    public async Task SendPanelParsesAppendsChecksumsAndCyclesUntilStopped()
    {
        var (session, peer) = await ServerSession();
        var send = session.Send;
        // "G" is not a hex digit, so the payload is rejected with an error and no frame is sent.
        send.Payload = "0G";
        await send.SendCommand.ExecuteAsync(null);
        Assert.NotNull(send.PayloadError);
        Assert.Empty(session.Frames);
        send.Payload = "01 03 00 00 00 02";
        // The CRC16 is appended after parsing, so 01 03 00 00 00 02 goes out as 8 bytes ending in
        // C4 0B.
        send.SelectedChecksum = ChecksumMode.Crc16;
        await send.SendCommand.ExecuteAsync(null);
        // Text mode sends the payload's ASCII bytes exactly as written.
        send.IsHexMode = false;
        send.SelectedChecksum = ChecksumMode.None;
        send.Payload = "hello";
        await send.SendCommand.ExecuteAsync(null);
        await Until(() => session.Frames.Count == 2);
        Assert.Equal(Hex("01 03 00 00 00 02 C4 0B"), session.Frames[0].Bytes);
        Assert.Equal(Encodings("hello"), session.Frames[1].Bytes);
        // Recent payloads are listed newest first and kept as typed, without the appended CRC.
        Assert.Equal(new[] { "hello", "01 03 00 00 00 02" }, send.RecentPayloads);
        send.UseRecentCommand.Execute("01 03 00 00 00 02");
        Assert.Equal("01 03 00 00 00 02", send.Payload);
        send.IsCyclic = true;
        send.CyclicIntervalMs = 20;
        // Not awaited: with IsCyclic on, this call keeps sending every 20 ms until it is stopped.
        var cycling = send.SendCommand.ExecuteAsync(null);
        await Until(() => session.Frames.Count >= 5);
        Assert.True(send.IsCyclicRunning);
        // While cycling, SendCommand stays executable. Invoking it again stops the loop, which
        // lets the first call complete.
        Assert.True(send.SendCommand.CanExecute(null));
        await send.SendCommand.ExecuteAsync(null);
        await cycling;
        var count = session.FrameCount;
        // If no frame is counted in the 100 ms after stopping, the cycle has really ended.
        await Task.Delay(100);
        Assert.Equal((false, count), (send.IsCyclicRunning, session.FrameCount));
        session.Disconnect("Disconnected");
        send.Payload = "01";
        await send.SendCommand.ExecuteAsync(null);
        // Sending without a connection reports "No connection" through PayloadError.
        Assert.Equal("No connection", send.PayloadError);
        peer.Close();
    }

    [AvaloniaFact]
    public async Task FavoritesComeBackAtTheNextStartAndSend()
    {
        // A fresh account: the application-data folder does not exist yet.
        var config = Path.Combine(Path.GetTempPath(), $"fb-cfg-{Guid.NewGuid():N}");
        // The current value is saved so it can be put back; favorites are stored under
        // XDG_CONFIG_HOME, as the file check below shows.
        var original = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        var (session, peer) = await ServerSession();
        var first = new SendPanelViewModel(session) { Payload = "01 03 00 00 00 02", SelectedChecksum = ChecksumMode.Crc16 };
        // Saving has to create the Fieldbench folder itself, because the config folder does not
        // exist yet.
        first.SaveFavoriteCommand.Execute(null);
        Assert.True(File.Exists(Path.Combine(config, "Fieldbench", "favorites.json")));
        // A new panel on the same session represents the next start and loads its favorites from
        // that file.
        var again = new SendPanelViewModel(session);
        // Restored right after loading, so later code in the process does not see the temporary
        // folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", original);
        var favorite = Assert.Single(again.Favorites);
        await again.SendFavoriteCommand.ExecuteAsync(favorite);
        await Until(() => session.Frames.Count == 1);
        // The favorite kept its checksum mode, so the sent bytes carry the CRC.
        Assert.Equal(Hex("01 03 00 00 00 02 C4 0B"), session.Frames[0].Bytes);
        session.Disconnect("Disconnected");
        peer.Close();
        Directory.Delete(config, true);
    }
}
