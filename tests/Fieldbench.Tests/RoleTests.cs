/*
 * End-to-end tests of a session in master, slave and monitor roles, run on Avalonia's headless UI
 * thread. Master tests connect through DemoConnection to a DemoDevice, seeding its SlaveEngine map
 * directly. The slave test talks to a real TcpServerConnection through a TcpClient, and the scan
 * test runs a TCP listener that answers through a SlaveEngine. Polling and frame logging happen
 * asynchronously, so Harness.Until waits for conditions. The connected tests end by disconnecting
 * or losing the device. The assistant test drives AiGatewayClient against OneShot servers and a
 * shown SessionSideView.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Fieldbench.App.ViewModels;
using Fieldbench.App.Views;
using Fieldbench.Core.Ai;
using Fieldbench.Core.Lenses;
using Fieldbench.Core.Modbus;
using Fieldbench.Core.Slave;
using Fieldbench.Core.Transport;
using Xunit;
using static Fieldbench.Tests.Harness;

namespace Fieldbench.Tests;

public class RoleTests
{
    /// <summary>
    /// Connects a fresh session as master to a new demo device and returns both, so tests can seed
    /// the device's map.
    /// </summary>
    private static async Task<(SessionViewModel, DemoDevice)> MasterOnDemoLink()
    {
        var device = DemoDevice.Create();
        var session = new SessionViewModel(new FakeDialogs());
        Assert.True(await session.ConnectAsync(() => new DemoConnection(device), SessionRole.Master));
        return (session, device);
    }

    [AvaloniaFact]
    public async Task MasterPollsScalesWritesAndReportsExceptionsAndTimeouts()
    {
        var (session, device) = await MasterOnDemoLink();
        var map = device.Engine.Map;
        // The seeded values are 234 for the scaled U16 row, 0xFFFB which is −5 as I16, and 0x4148
        // 0x0000 which is 12.5 as F32. Register 14 starts at 0 for the default row.
        foreach (var (address, value) in new (ushort, ushort)[] { (10, 234), (11, 0xFFFB), (12, 0x4148), (13, 0), (14, 0) })
            map.Define(Area.Holding, address, value);
        var master = session.Master;
        var rows = new[]
        {
            new RegisterRowViewModel(master, 1, Area.Holding, 10, "U16", DataType.U16, WordOrder.ABCD, 0.1, "°C"),
            new RegisterRowViewModel(master, 1, Area.Holding, 11, "I16", DataType.I16),
            new RegisterRowViewModel(master, 1, Area.Holding, 12, "F32", DataType.F32),
            new RegisterRowViewModel(master, 1, Area.Holding, 14, "Out"),
        };
        foreach (var row in rows) master.AddRow(row);
        // This task reads holding 10–14 from unit 1. RunTaskAsync runs one cycle and updates every
        // row that the range covers.
        var task = new PollTaskRowViewModel(master, "T", 1, Area.Holding, 10, 5, 500);
        await master.RunTaskAsync(task);
        // 234 × 0.1 = 23.4 for the scaled row. The F32 row shows both raw registers and gains one
        // trend sample per cycle.
        Assert.Equal(new[] { "23.4", "-5", "12.5", "0" }, rows.Select(r => r.ValueText));
        Assert.Equal(("4148 0000", 1), (rows[2].RawText, rows[2].Trend.Count));
        // The export goes to a fresh temp folder. WriteCsv returns the file path, and the file
        // holds a header plus one line for the single poll.
        master.Chart.ExportFolder = Path.Combine(Path.GetTempPath(), $"fb-csv-{Guid.NewGuid():N}");
        var csv = File.ReadAllLines(master.Chart.WriteCsv());
        Assert.Equal(2, csv.Length);
        Assert.EndsWith(",23.4,-5,12.5,0", csv[1]);
        // Committing an edit sends a single-register write, which is logged as function 06. The
        // next poll then reads the new value back from the device map.
        rows[3].BeginEditCommand.Execute(null);
        rows[3].EditText = "1234";
        await rows[3].CommitEditCommand.ExecuteAsync(null);
        // The write completes asynchronously, so the test waits for its frame before polling
        // again.
        await Until(() => session.Frames.Any(f => f.Function == "06"));
        await master.RunTaskAsync(task);
        Assert.Equal(("1234", (ushort)1234), (rows[3].ValueText, map.TryGet(Area.Holding, 14, out var v) ? v : (ushort)0));
        rows[3].BeginEditCommand.Execute(null);
        rows[3].EditText = "abc";
        await rows[3].CommitEditCommand.ExecuteAsync(null);
        await master.RunTaskAsync(task);
        Assert.Equal((false, "Not a number: abc", "1234"), (rows[3].IsEditing, rows[3].ErrorText, rows[3].ValueText));
        // Register 100 is not defined on the device, so the read gets exception 02. The row shows
        // its text and the task counts one error.
        master.AddRow(new RegisterRowViewModel(master, 1, Area.Holding, 100, "Missing"));
        var missing = new PollTaskRowViewModel(master, "M", 1, Area.Holding, 100, 1, 500);
        await master.RunTaskAsync(missing);
        Assert.Equal(("illegal data address", 1), (master.Rows.Last().ErrorText, missing.Errors));
        // Unit 9 does not answer on the demo link, so the read times out. Both the task and the
        // master status then read TIMEOUT.
        var silent = new PollTaskRowViewModel(master, "S", 9, Area.Holding, 0, 1, 500);
        await master.RunTaskAsync(silent);
        Assert.Equal(("TIMEOUT", "TIMEOUT", 1), (silent.LastCycleText, master.StatusText, silent.Errors));
        // After disconnecting, the same task's cycle fails, giving FAILED and this task's first
        // error.
        session.Disconnect("Disconnected");
        await master.RunTaskAsync(task);
        Assert.Equal(("FAILED", 1), (master.StatusText, task.Errors));
    }

    [AvaloniaFact]
    public async Task EveryPollTaskGetsItsTurnWhenNoDeviceAnswers()
    {
        var (session, _) = await MasterOnDemoLink();
        // Three tasks all target the silent unit 9. Each must record an error within 6 s, so
        // repeated timeouts on one task cannot starve the others.
        var tasks = Enumerable.Range(1, 3).Select(i => new PollTaskRowViewModel(session.Master, "T" + i, 9, Area.Holding, 0, 1, 1000)).ToList();
        foreach (var task in tasks) session.Master.Tasks.Add(task);
        await Until(() => tasks.All(t => t.Errors > 0), 6000);
        session.Disconnect("Disconnected");
    }

    [AvaloniaFact]
    public async Task DemoPollsTheGeneratorsValues()
    {
        var session = new SessionViewModel(new FakeDialogs());
        var vm = new NewConnectionViewModel();
        // Completed hands over the chosen open function, role and demo setup. The connect task is
        // discarded because the test waits on the rows instead.
        vm.Completed += r => _ = session.ConnectAsync(r!.Open, r.Role, r.Demo);
        vm.RunDemoCommand.Execute(null);
        // The demo defines three rows, and the test waits until each has a value. Row 0 must lie
        // in 20–30, row 1 near 1, and row 2 must keep increasing.
        await Until(() => session.Master.Rows.Count == 3 && session.Master.Rows.All(r => r.Value != null));
        Assert.Equal(SessionRole.Master, session.Role);
        Assert.InRange(session.Master.Rows[0].Value!.Value, 20, 30);
        Assert.InRange(session.Master.Rows[1].Value!.Value, 0.95, 1.05);
        var counter = session.Master.Rows[2];
        var first = counter.Value!.Value;
        await Until(() => counter.Value > first, 5000);
        // The demo reads holding 0–2 in a single request.
        Assert.Contains(session.Frames, f => f.Direction == FrameDirection.Tx && f.Summary == "Read holding 0–2");
        session.Disconnect("Disconnected");
    }

    [AvaloniaFact]
    public async Task ChartCutsToItsWindowExportsCsvAndJumpsToTheFrame()
    {
        var (session, _) = await MasterOnDemoLink();
        var master = session.Master;
        var row = new RegisterRowViewModel(master, 1, Area.Holding, 0, "Temp");
        master.AddRow(row);
        var chart = master.Chart;
        var now = DateTime.Now;
        // All three frames share one timestamp. AddSample's time argument stamps the samples 120
        // s, 30 s and 0 s ago.
        var frames = Enumerable.Range(0, 3).Select(i => session.AddFrame(new byte[] { 1, 3, 2, 0, (byte)i }, now, FrameDirection.Rx)).ToList();
        foreach (var (seconds, value, frame) in new[] { (-120, 1, frames[0]), (-30, 2, frames[1]), (0, 3, frames[2]) })
        {
            row.Update(new ushort[] { (ushort)value });
            chart.AddSample(row, frame, now.AddSeconds(seconds));
        }
        var channel = Assert.Single(chart.Channels);
        // The default window drops the sample from 120 s ago, leaving values 2 and 3.
        // ChartWindow.All keeps all three samples.
        Assert.Equal(new double[] { 2, 3 }, chart.InWindow(channel).Select(s => s.Value));
        chart.Window = ChartWindow.All;
        Assert.Equal(3, chart.InWindow(channel).Count());
        chart.Window = ChartWindow.Sixty;
        chart.ExportFolder = Path.Combine(Path.GetTempPath(), $"fb-csv-{Guid.NewGuid():N}");
        var lines = File.ReadAllLines(chart.WriteCsv());
        Assert.Equal("time,Temp", lines[0]);
        // The export follows the window: the header uses the row name, and only the two in-window
        // values follow the time column.
        Assert.Equal(new[] { ",2", ",3" }, lines.Skip(1).Select(l => l[l.IndexOf(',')..]));
        // While paused, AddSample adds nothing, so the channel still holds three samples.
        chart.TogglePauseCommand.Execute(null);
        row.Update(new ushort[] { 9 });
        chart.AddSample(row, null);
        Assert.Equal(3, channel.Samples.Count);
        // The FF filter is set before the jump. The jump must still select the frame, show it in
        // the inspector as #2 with 5 bytes, and leave it in the visible Frames list.
        session.FilterText = "FF";
        chart.JumpToFrameCommand.Execute(frames[1]);
        Assert.Equal((frames[1], "#2 · RX · 5 B"), (session.SelectedFrame, session.Inspector.FrameLabel));
        Assert.Contains(frames[1], session.Frames);
        session.Disconnect("Disconnected");
    }

    [AvaloniaFact]
    public async Task SlaveAnswersAPeerAndShowsItsWrites()
    {
        var session = new SessionViewModel(new FakeDialogs());
        // Port 0 lets the OS choose the port, and LocalPort reports the one in use.
        var server = new TcpServerConnection(0);
        Assert.True(await session.ConnectAsync(() => server, SessionRole.Slave));
        var slave = session.Slave;
        // Two new tags get consecutive addresses 40001 and 40002. The first is then set to 77,
        // which is 0x004D.
        slave.AddTagCommand.Execute(null);
        slave.AddTagCommand.Execute(null);
        Assert.Equal(new[] { "40001", "40002" }, slave.Rows.Select(r => r.AddressText));
        slave.Rows[0].EditText = "77";
        slave.Rows[0].CommitEditCommand.Execute(null);
        using var peer = new TcpClient();
        await peer.ConnectAsync("127.0.0.1", server.LocalPort);
        var stream = peer.GetStream();
        // Wraps a PDU in MBAP with transaction 7 and unit 1. It returns the reply's PDU as hex by
        // skipping the 7-byte header, and reads each reply with a single read.
        async Task<string> Ask(string pdu)
        {
            var request = ModbusFraming.Tcp(7, 1, Hex(pdu));
            await stream.WriteAsync(request);
            var reply = new byte[64];
            var n = await stream.ReadAsync(reply);
            return Convert.ToHexString(reply, 7, n - 7);
        }
        // Reading two registers returns byte count 4 with values 77 and 0. Register 5 is
        // undefined, giving exception 02. Function 0x41 comes back as 0xC1 with exception 01. The
        // single-register write is echoed unchanged.
        Assert.Equal("0304004D0000", await Ask("03 0000 0002"));
        Assert.Equal("8302", await Ask("03 0005 0001"));
        Assert.Equal("C101", await Ask("41 0000"));
        Assert.Equal("060001 04D2".Replace(" ", ""), await Ask("06 0001 04D2"));
        // The peer's write of 0x04D2 (1234) to register 1 must show in the second tag. The
        // exception reply sent back must be logged with tag EXC 02.
        await Until(() => slave.Rows[1].ValueText == "1234");
        Assert.Contains(session.Frames, f => f.Direction == FrameDirection.Tx && f.Tag == "EXC 02");
        session.Disconnect("Disconnected");
    }

    [AvaloniaFact]
    public async Task ScanFindsExactlyTheAnsweringUnitAndOpensItAsMaster()
    {
        var engine = new SlaveEngine { UnitId = 3 };
        engine.Map.Define(Area.Holding, 0, 42);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        TcpClient? client = null;
        // Acts as a minimal TCP device: each chunk read is handed to the engine as one TCP frame.
        // The single hit expected later shows the engine stays silent for units other than 3.
        _ = Task.Run(async () =>
        {
            client = await listener.AcceptTcpClientAsync();
            var s = client.GetStream();
            var buffer = new byte[260];
            int n;
            while ((n = await s.ReadAsync(buffer)) > 0)
                if (engine.Handle(buffer[..n], true) is { } reply) await s.WriteAsync(reply);
        });
        var session = new SessionViewModel(new FakeDialogs());
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Assert.True(await session.ConnectAsync(() => new TcpClientConnection("127.0.0.1", port), SessionRole.Monitor));
        // Scans units 1–10 with a 200 ms timeout per probe.
        var scan = new ScanViewModel(session) { From = 1, To = 10, SelectedTimeout = 200 };
        ScanHitHolder opened = new();
        scan.OpenAsMasterRequested += h => opened.Hit = h;
        await scan.ScanAsync();
        // Progress is awaited until it reaches 1 before the hits are checked.
        await Until(() => scan.Progress >= 1);
        var hit = Assert.Single(scan.Hits);
        Assert.Equal((byte)3, hit.Address);
        Assert.False(scan.IsScanning);
        // Opening a hit switches the session to master targeting that unit and raises
        // OpenAsMasterRequested with the same hit. A new task then defaults to that unit, holding
        // 0–9.
        scan.OpenAsMasterCommand.Execute(hit);
        Assert.Equal((SessionRole.Master, (byte)3, hit), (session.Role, session.Master.TargetUnit, opened.Hit));
        session.Master.AddTaskCommand.Execute(null);
        Assert.Equal("@3 HR 0–9", session.Master.Tasks[0].TargetText);
        // Closing the device's side of the connection must show as Device lost and leave the
        // session disconnected.
        client!.Close();
        listener.Stop();
        await Until(() => session.ConnectionTitle == "Device lost");
        Assert.False(session.IsConnected);
    }

    /// <summary>
    /// Holds the hit raised by OpenAsMasterRequested for the later assertion.
    /// </summary>
    private sealed class ScanHitHolder { public Fieldbench.Core.Master.ScanHit? Hit; }

    [AvaloniaFact]
    public async Task AssistantShowsAnswerQuotaAndOfflineStates()
    {
        var session = new SessionViewModel(new FakeDialogs());
        var assistant = session.Assistant;
        var frame = session.AddFrame(Hex("01 83 02 C0 F1"), DateTime.Now, FrameDirection.Rx);
        // A received exception frame offers an explanation.
        Assert.True(frame.CanExplain);
        // With nothing selected, the explain command reports a prompt as its error.
        await assistant.ExplainCommand.ExecuteAsync(null);
        Assert.Equal("Select one or more frames to begin.", assistant.ErrorText);
        // A client with no URL fails as Offline. The assistant shows the network message and
        // returns to idle.
        assistant.Client = new AiGatewayClient(null);
        await assistant.ExplainFrameAsync(frame);
        Assert.Equal((true, "AI needs a network connection — core features are unaffected."), (assistant.IsIdle, assistant.ErrorText));
        const string answer = """{"model":"m1","summary":"s","causes":[{"code":"EXC","label":"l","valueText":"v","fraction":0.5}],"checks":[{"code":"C","label":"l","valueText":"v"}],"notes":[{"field":"unit","text":"1"}],"trialLeft":4}""";
        using (var gateway = new AiGatewayClientTests.OneShot(200, answer))
        {
            assistant.Client = new AiGatewayClient(gateway.Url);
            // Both selected frames and the question must appear in the single request body.
            session.SelectedFrames = new[] { frame, session.AddFrame(Hex("01 03 00 00 00 0A C5 CD"), DateTime.Now, FrameDirection.Tx) };
            assistant.Question = "why?";
            await assistant.ExplainCommand.ExecuteAsync(null);
            var sent = (await gateway.Request).Body;
            Assert.Contains("01 83 02 C0 F1", sent);
            Assert.Contains("01 03 00 00 00 0A C5 CD", sent);
            Assert.Contains("why?", sent);
        }
        // The answer fills causes, checks and notes, and exposes the model and remaining trials as
        // text.
        Assert.Equal((true, false, "m1", "4", 1, 1, 1), (assistant.HasAnswer, assistant.HasError, assistant.ModelLabel, assistant.TrialLeft,
            assistant.Causes.Count, assistant.Checks.Count, assistant.Notes.Count));
        // Changing the selection returns the assistant to idle.
        session.SelectedFrames = new[] { frame };
        Assert.True(assistant.IsIdle);
        using (var gateway = new AiGatewayClientTests.OneShot(429, """{"error":"quota"}"""))
        {
            assistant.Client = new AiGatewayClient(gateway.Url);
            await assistant.ExplainFrameAsync(frame);
        }
        // A 429 quota reply shows the subscribe message and sets the trial count to 0.
        Assert.Equal(("Trial quota exhausted — subscribe for 1000 explanations / month.", "0"), (assistant.ErrorText, assistant.TrialLeft));
        // The idle panel's identify button asks the gateway to identify the selection.
        var side = new SessionSideView { DataContext = session };
        // Showing the view in a window builds its content so the button can be found in the
        // logical tree.
        new Avalonia.Controls.Window { Content = side }.Show();
        // Single fails unless exactly one button contains the identify text.
        var identify = side.GetLogicalDescendants().OfType<Avalonia.Controls.Button>().Single(b =>
            b.GetLogicalDescendants().OfType<Avalonia.Controls.TextBlock>().Any(t => t.Text == "Identify unknown protocol"));
        using (var gateway = new AiGatewayClientTests.OneShot(200, answer))
        {
            assistant.Client = new AiGatewayClient(gateway.Url);
            // Runs the button's own command with its parameter, as a click would. The request body
            // must carry the identify text.
            identify.Command!.Execute(identify.CommandParameter);
            Assert.Contains("Identify unknown protocol", (await gateway.Request).Body);
        }
    }
}
