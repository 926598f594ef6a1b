/*
 * Runs the Master role. A background loop picks the most overdue enabled poll task and reads its
 * range through a ModbusMaster that sends over the session. It decodes the reply into the register
 * tags lying wholly inside that range, feeding the chart as it goes. Received frames reach the
 * client through OnReceived, which also keeps the last frame for its timestamp, and
 * OnSessionStateChanged starts or stops the loop as connection and role change. Writes from edited
 * rows go through WriteAsync, and both reads and writes pass through Guard, so a send failure
 * becomes a failed result.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fieldbench.Core.Lenses;
using Fieldbench.Core.Master;
using Fieldbench.Core.Modbus;

namespace Fieldbench.App.ViewModels;

/// <summary>The Master panel's settings actions.</summary>
public partial class MasterSettingsViewModel : ObservableObject
{
    private readonly MasterPanelViewModel _master;
    public MasterSettingsViewModel(MasterPanelViewModel master) => _master = master;

    [RelayCommand]
    private void ImportPointMap() => _master.Session.Dialogs?.ShowImport(new ImportReviewViewModel(_master));
}

/// <summary>
/// The Master role: polls devices on the session's connection, one request at a time, and writes
/// edited values back.
/// </summary>
public partial class MasterPanelViewModel : ObservableObject
{
    public static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(1000);
    private CancellationTokenSource? _loop;
    /// <summary>
    /// The most recent received frame. RunTaskAsync takes it, after a read, as the reply for its
    /// timestamp and the chart.
    /// </summary>
    private Frame? _lastRx;

    public MasterPanelViewModel(SessionViewModel session, SendPanelViewModel send)
    {
        Session = session;
        Send = send;
        // Every request the client builds leaves through the session's SendAsync.
        Client = new ModbusMaster(bytes => session.SendAsync(bytes), false);
        Chart = new ChartPanelViewModel(this);
        Settings = new MasterSettingsViewModel(this);
    }

    public SessionViewModel Session { get; }
    public ModbusMaster Client { get; }
    public SendPanelViewModel Send { get; }
    public ChartPanelViewModel Chart { get; }
    public MasterSettingsViewModel Settings { get; }
    public ObservableCollection<RegisterRowViewModel> Rows { get; } = new();
    public ObservableCollection<PollTaskRowViewModel> Tasks { get; } = new();

    /// <summary>The unit id new tags and tasks address (a scan's "Open as Master" sets it).</summary>
    public byte TargetUnit { get; set; } = 1;

    [ObservableProperty] private int _selectedTab;
    [ObservableProperty] private bool _hasResult;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _statusDetail = "";

    [RelayCommand]
    private void AddTag()
    {
        // The new tag follows the highest holding tag of the target unit: one at 10 taking two
        // words puts the next at 12. With no such tag, it starts at 0.
        var last = Rows.Where(r => r.UnitId == TargetUnit && r.Area == Area.Holding).OrderBy(r => r.Address).LastOrDefault();
        var address = last == null ? (ushort)0 : (ushort)(last.Address + last.WordCount);
        AddRow(new RegisterRowViewModel(this, TargetUnit, Area.Holding, address, "Tag " + (Rows.Count + 1)));
    }

    public void AddRow(RegisterRowViewModel row)
    {
        Rows.Add(row);
        Chart.SyncChannels();
    }

    [RelayCommand]
    private void AddTask() =>
        Tasks.Add(new PollTaskRowViewModel(this, "Task " + (Tasks.Count + 1), TargetUnit, Area.Holding, 0, 10, 1000));

    public void OnReceived(Frame frame)
    {
        _lastRx = frame;
        // Stored before the client sees the bytes, so a read completing on this reply finds it
        // already in _lastRx.
        Client.OnReceived(frame.Bytes);
    }

    /// <summary>Polls while the session is connected in the Master role.</summary>
    public void OnSessionStateChanged()
    {
        // TCP framing follows the session on every state change, even while the loop runs.
        Client.Tcp = Session.IsTcp;
        var run = Session.Connection != null && Session.Role == SessionRole.Master;
        // Only one loop runs: one is started only when none exists, and a stop cancels it and
        // clears the source.
        if (run && _loop == null)
        {
            _loop = new CancellationTokenSource();
            _ = RunLoop(_loop.Token);
        }
        else if (!run && _loop != null)
        {
            _loop.Cancel();
            _loop = null;
        }
    }

    private async Task RunLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The longest-overdue task first, so each gets its turn even when a cycle takes its whole interval.
            var due = Tasks.Where(t => t.IsEnabled && !t.TargetInvalid && t.NextRun <= DateTime.Now).MinBy(t => t.NextRun);
            // A task not yet run has NextRun at DateTime's default, the minimum, so it is due at
            // once.
            if (due != null)
            {
                // NextRun is set before the read, so intervals count from the start of a cycle: a
                // 1000 ms task starting at t is due again at t + 1000, whatever the latency.
                // Intervals below 50 ms run at 50.
                due.NextRun = DateTime.Now.AddMilliseconds(Math.Max(50, due.IntervalMs));
                // The token is not passed to the read, so a stop lets the current cycle finish.
                await RunTaskAsync(due);
            }
            // The 20 ms pause throttles the loop. Its cancellation just ends the wait, and the
            // while condition then exits.
            try { await Task.Delay(20, ct); }
            catch (OperationCanceledException) { }
        }
    }

    /// <summary>Runs one cycle of a task and hands its reply to the tags it covers.</summary>
    public async Task RunTaskAsync(PollTaskRowViewModel task)
    {
        var result = await Guard(() => Client.ReadAsync(task.UnitId, task.Area, task.Start, task.Count, Timeout));
        // Taken after the read returns, so it is the latest frame received, used as the reply.
        var reply = _lastRx;
        var time = reply?.Timestamp ?? DateTime.Now;
        task.LastOk = result.Ok;
        task.LastCycleText = result.TimedOut ? Ui.Text("L.Timeout") : $"{result.LatencyMs:0} ms";
        HasResult = true;
        // Failure text is, in this order of preference: timeout, the exception code in hex, or the
        // error text in capitals.
        StatusText = result.Ok ? "OK" : result.TimedOut ? Ui.Text("L.Timeout")
            : result.ExceptionCode is { } code ? $"EXC {code:X2}" : result.ErrorText!.ToUpperInvariant();
        StatusDetail = result.Ok ? $"{result.LatencyMs:0} ms" : "@" + task.UnitId;
        // Only tags wholly inside the range are updated. With HR 0 count 10, a two-word tag at 9
        // ends at 11 and is left out.
        var rows = Rows.Where(r => r.UnitId == task.UnitId && r.Area == task.Area
                                   && r.Address >= task.Start && r.Address + r.WordCount <= task.Start + task.Count).ToList();
        if (!result.Ok)
        {
            task.Errors++;
            // Every covered tag shows the same error, and the task's error count rises once per
            // failed cycle.
            foreach (var row in rows) row.Fail(ErrorOf(result));
            return;
        }
        // Bit replies become one word per bit, 0 or 1, so bit and register tags are sliced the
        // same way.
        var words = task.Area is Area.Coils or Area.Discrete
            ? ModbusPdu.ParseBits(result.ResponsePdu!, task.Count).Select(b => (ushort)(b ? 1 : 0)).ToArray()
            : ModbusPdu.ParseRegisters(result.ResponsePdu!);
        foreach (var row in rows)
        {
            var offset = row.Address - task.Start;
            // Skips a tag that the reply is too short to cover.
            if (offset + row.WordCount > words.Length) continue;
            row.Update(words.AsSpan(offset, row.WordCount));
            Chart.AddSample(row, reply, time);
        }
    }

    /// <summary>Writes an edited engineering value: FC05 for a coil, FC06 for one register, FC16 for two.</summary>
    public async Task<string?> WriteAsync(RegisterRowViewModel row, double value)
    {
        // Bool rows write a coil, with any non-zero value as ON. Other rows convert the
        // engineering value back to raw through the row's scale, then encode it by type and word
        // order.
        var result = await Guard(() => row.Type == DataType.Bool
            ? Client.WriteCoilAsync(row.UnitId, row.Address, value != 0, Timeout)
            : Client.WriteRegistersAsync(row.UnitId, row.Address,
                ValueCodec.Encode(ValueCodec.ToRaw(value, row.Scale), row.Type, row.Order), Timeout));
        // Null on success; otherwise the text the row shows as its error.
        return result.Ok ? null : ErrorOf(result);
    }

    private static string ErrorOf(ModbusResult result) =>
        result.TimedOut ? Ui.Text("L.Timeout") : result.ExceptionCode is { } code ? ModbusPdu.ExceptionName(code) : result.ErrorText!;

    /// <summary>A request the connection could not send (it went away, say) is a failed result, not a crash.</summary>
    private static async Task<ModbusResult> Guard(Func<Task<ModbusResult>> request)
    {
        try
        {
            return await request();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Cancellation still propagates; any other exception becomes a result whose Ok is
            // false.
            return new ModbusResult(false, null, null, false, 0);
        }
    }

    /// <summary>The demo's tags and poll task, matching the simulated slave's map.</summary>
    public void SetUpDemo()
    {
        Rows.Clear();
        Tasks.Clear();
        // Rows are added directly and the chart is synced once afterwards, rather than through
        // AddRow for each tag.
        foreach (var (address, name, scale, unit) in Core.Transport.DemoDevice.Tags)
            Rows.Add(new RegisterRowViewModel(this, 1, Area.Holding, address, name, DataType.U16, WordOrder.ABCD, scale, unit));
        Chart.SyncChannels();
        // The demo task starts at address 0, covers as many registers as there are demo tags and
        // polls every 500 ms.
        Tasks.Add(new PollTaskRowViewModel(this, "Demo poll", 1, Area.Holding, 0, (ushort)Core.Transport.DemoDevice.Tags.Length, 500));
    }
}
