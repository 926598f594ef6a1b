/*
 * Holds one connection and the capture of its traffic. Received bytes pass from the connection
 * through a splitter (gap-based for serial, MBAP for the other non-demo kinds, none for demo) into
 * AddFrame on the UI thread; sent bytes reach AddFrame through SendAsync. AddFrame decodes each
 * frame with the active lens and role, updates counters and the recorder, keeps at most
 * BufferCapacity frames in _captured, mirrors those passing the filter into Frames and routes
 * received frames to the master and slave panels. Changing lens or role re-decodes the whole
 * capture, and changing the filter rebuilds Frames. A one-second timer keeps Fps current.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fieldbench.Core.Lenses;
using Fieldbench.Core.Transport;

namespace Fieldbench.App.ViewModels;

/// <summary>
/// One session: a connection, its capture (the frame timeline), the lens that reads it and the role
/// panels that act on it.
/// </summary>
public partial class SessionViewModel : ObservableObject
{
    /// <summary>
    /// Once the capture exceeds this, the oldest frame is dropped; BufferFill is the ratio, so 2500
    /// frames give 0.5.
    /// </summary>
    public const int BufferCapacity = 5000;

    /// <summary>
    /// Every kept frame in arrival order, unfiltered; Frames is its filtered view.
    /// </summary>
    private readonly List<Frame> _captured = new();
    /// <summary>
    /// Arrival times of recent frames, paused ones included, trimmed to the last second by
    /// UpdateFps.
    /// </summary>
    private readonly Queue<DateTime> _recent = new();
    private IConnection? _connection;
    private IFrameSplitter? _splitter;
    private DateTime? _lastFrameTime;
    /// <summary>
    /// Frame numbers start at 1 and Clear does not reset them, so numbering carries on after a
    /// clear.
    /// </summary>
    private long _nextIndex = 1;
    private long _txBytes, _rxBytes;
    private StreamWriter? _recorder;
    private string? _recordPath;
    private IReadOnlyList<Frame> _selectedFrames = Array.Empty<Frame>();

    public SessionViewModel(IDialogService? dialogs = null)
    {
        Dialogs = dialogs;
        Inspector = new InspectorViewModel();
        Assistant = new AssistantViewModel(this);
        Send = new SendPanelViewModel(this);
        // Monitor and Master take the Send panel, so Send has to be created before them.
        Monitor = new MonitorPanelViewModel(Send);
        Master = new MasterPanelViewModel(this, Send);
        Slave = new SlavePanelViewModel(this);
        _activeDecoder = new ModbusRtuLens();
        // Without this timer Fps would only be recomputed when a frame arrives, so it would never
        // fall to zero once traffic stops.
        DispatcherTimer.Run(() => { UpdateFps(); return true; }, TimeSpan.FromSeconds(1));
    }

    public IDialogService? Dialogs { get; set; }
    public InspectorViewModel Inspector { get; }
    public AssistantViewModel Assistant { get; }
    public SendPanelViewModel Send { get; }
    public MonitorPanelViewModel Monitor { get; }
    public MasterPanelViewModel Master { get; }
    public SlavePanelViewModel Slave { get; }
    public IConnection? Connection => _connection;

    /// <summary>The frames shown in the timeline: the capture through the filter.</summary>
    public ObservableCollection<Frame> Frames { get; } = new();

    public int[] BaudRates { get; } = { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Role), nameof(IsMonitorRole), nameof(IsMasterRole), nameof(IsSlaveRole))]
    private int _roleIndex;

    /// <summary>
    /// The index is cast straight to SessionRole, so the role selector's order must match the
    /// enum's.
    /// </summary>
    public SessionRole Role => (SessionRole)RoleIndex;
    public bool IsMonitorRole => Role == SessionRole.Monitor;
    public bool IsMasterRole => Role == SessionRole.Master;
    public bool IsSlaveRole => Role == SessionRole.Slave;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsRawLens), nameof(IsProtocolLens), nameof(CanIdentify), nameof(IsModbus))]
    private IFrameLens _activeDecoder;

    public bool IsRawLens => ActiveDecoder is RawLens;
    public bool IsProtocolLens => !IsRawLens;
    public bool CanIdentify => IsRawLens;
    /// <summary>
    /// Depends on _connection, which raises no change itself; NotifyConnection raises this name
    /// after a connect or disconnect.
    /// </summary>
    public bool IsModbus => IsProtocolLens && _connection != null;
    public string ProtocolLensName => IsTcp ? "Modbus TCP" : "Modbus RTU";
    public bool IsTcp => _connection?.Kind is ConnectionKind.TcpClient or ConnectionKind.TcpServer;
    public bool IsSerial => _connection?.Kind == ConnectionKind.Serial;
    public bool ShowSplitSettings => IsSerial;

    [ObservableProperty] private int _baudRate = 9600;
    [ObservableProperty] private int _frameGapMs = 20;
    [ObservableProperty] private bool _isPaused;
    [ObservableProperty] private bool _isRecording;
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private string _connectionTitle = Ui.Text("L.NoConnection");
    [ObservableProperty] private string _filterText = "";
    [ObservableProperty] private bool _errorsOnly;
    [ObservableProperty] private Frame? _selectedFrame;
    [ObservableProperty] private int _frameCount;
    [ObservableProperty] private int _errorCount;
    [ObservableProperty] private int _fps;
    [ObservableProperty] private string _txBytesText = "0 B";
    [ObservableProperty] private string _rxBytesText = "0 B";

    /// <summary>The timeline's selected frames, in order (the view sets it); a new selection puts the assistant back to idle.</summary>
    public IReadOnlyList<Frame> SelectedFrames
    {
        get => _selectedFrames;
        set { _selectedFrames = value; Assistant.HasAnswer = false; }
    }

    public string PortName => _connection?.PortName ?? "—";
    public string FramingText => (_connection as SerialConnection)?.Settings.FramingText ?? "";
    public string LineSettings => _connection switch
    {
        SerialConnection s => s.Settings.LineSettings,
        null => "—",
        { Kind: ConnectionKind.Demo } => "demo link",
        _ => "TCP",
    };
    public string ConnectionSummary => _connection == null ? "" : PortName + " · " + LineSettings;
    public double BufferFill => (double)_captured.Count / BufferCapacity;
    public string BufferText => $"{_captured.Count}/{BufferCapacity}";
    public bool IsEmpty => Frames.Count == 0;

    partial void OnSelectedFrameChanged(Frame? value) => Inspector.Show(value, IsRawLens);
    partial void OnActiveDecoderChanged(IFrameLens value) => Redecode();
    partial void OnRoleIndexChanged(int value)
    {
        Redecode();
        Master.OnSessionStateChanged();
    }

    /// <summary>Reads the captured frames again through the lens, as the role tells requests from replies.</summary>
    private void Redecode()
    {
        // Each frame's decoding is rewritten in place; ErrorCount is then recounted from the kept
        // frames only, so errors among dropped or paused frames stop counting.
        foreach (var f in _captured) f.Apply(ActiveDecoder, Role);
        ErrorCount = _captured.Count(f => f.Status == FrameStatus.Error);
        // Showing the inspector's current frame again makes its details follow the new lens.
        Inspector.Show(Inspector.Frame, IsRawLens);
    }
    partial void OnFrameGapMsChanged(int value)
    {
        // Only the gap splitter has a gap; a serial session picks up the change on its live
        // splitter.
        if (_splitter is GapSplitter g) g.GapMs = value;
    }
    partial void OnBaudRateChanged(int value)
    {
        // ConnectAsync copies the port's baud rate into BaudRate, and this equality check keeps
        // that from reconfiguring the port with the rate it already has.
        if (_connection is SerialConnection s && s.Settings.BaudRate != value)
        {
            // A failed reconfigure is reported, and the line texts are refreshed either way.
            try { s.Reconfigure(s.Settings with { BaudRate = value }); }
            catch (Exception e) { Dialogs?.ShowMessage(Ui.Text("L.Connect"), e.Message); }
            OnPropertyChanged(nameof(LineSettings));
            OnPropertyChanged(nameof(ConnectionSummary));
        }
    }
    partial void OnFilterTextChanged(string value) => Refilter();
    partial void OnErrorsOnlyChanged(bool value) => Refilter();
    partial void OnIsRecordingChanged(bool value)
    {
        if (value)
        {
            var dir = Ui.DocumentsFolder;
            Directory.CreateDirectory(dir);
            // Named by local time to the second, so each start of recording opens a new file.
            _recordPath = Path.Combine(dir, $"capture-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
            // AutoFlush puts each line on disk as its frame arrives.
            _recorder = new StreamWriter(_recordPath, false, Encoding.UTF8) { AutoFlush = true };
        }
        else if (_recorder != null)
        {
            _recorder.Dispose();
            _recorder = null;
            // The finished file's path is shown once the writer is closed.
            Dialogs?.ShowMessage(Ui.Text("L.Record"), _recordPath!);
        }
    }

    [RelayCommand] private void ShowRaw() => ActiveDecoder = new RawLens();

    [RelayCommand] private void ShowProtocol() => ActiveDecoder = ProtocolLens();

    /// <summary>
    /// Without a connection IsTcp is false, so the RTU lens is chosen.
    /// </summary>
    private IFrameLens ProtocolLens() => IsTcp ? new ModbusTcpLens() : new ModbusRtuLens();

    [RelayCommand]
    private void Clear()
    {
        _captured.Clear();
        Frames.Clear();
        // Clear leaves _recent and _nextIndex alone, so Fps and frame numbering continue.
        _txBytes = _rxBytes = 0;
        FrameCount = ErrorCount = 0;
        _lastFrameTime = null;
        SelectedFrame = null;
        UpdateCounts();
    }

    [RelayCommand]
    private void ToggleConnection()
    {
        if (_connection == null)
        {
            var vm = new NewConnectionViewModel();
            // ConnectAsync runs without being awaited; it reports its own failure in a dialog.
            vm.Completed += r => { if (r != null) _ = ConnectAsync(r.Open, r.Role, r.Demo); };
            Dialogs?.ShowNewConnection(vm);
        }
        else Disconnect(Ui.Text("L.Disconnected"));
    }

    [RelayCommand]
    private void ScanSlaves()
    {
        if (_connection != null) Dialogs?.ShowScan(new ScanViewModel(this));
    }

    /// <summary>Opens a connection made by <paramref name="open"/> and starts capturing in the given role.</summary>
    public async Task<bool> ConnectAsync(Func<IConnection> open, SessionRole role, bool demo = false)
    {
        if (_connection != null) Disconnect(Ui.Text("L.Disconnected"));
        var connection = open();
        try
        {
            await connection.OpenAsync();
        }
        catch (Exception e)
        {
            // A connection that fails to open is disposed and the session keeps no trace of it.
            connection.Dispose();
            Dialogs?.ShowMessage(Ui.Text("L.Connect"), e.Message);
            return false;
        }
        _connection = connection;
        _splitter = connection.Kind switch
        {
            ConnectionKind.Serial => new GapSplitter(FrameGapMs),
            ConnectionKind.Demo => null,
            _ => new MbapSplitter(),
        };
        // Each callback hops to the UI thread and drops the bytes unless this connection is still
        // the current one, so late events from a replaced connection never enter the capture.
        void Receive(byte[] bytes, DateTime time) => Ui.Post(() => { if (_connection == connection) AddFrame(bytes, time, FrameDirection.Rx); });
        if (_splitter != null)
        {
            _splitter.FrameReady += Receive;
            connection.DataReceived += _splitter.Push;
        }
        else connection.DataReceived += Receive;
        connection.Lost += reason => Ui.Post(() => { if (_connection == connection) OnLost(); });
        connection.PeerChanged += () => Ui.Post(() => { if (_connection == connection) UpdateConnectionState(); });
        // Setting BaudRate raises OnBaudRateChanged, but the value already matches the port, so
        // nothing is reconfigured.
        if (connection is SerialConnection serial) BaudRate = serial.Settings.BaudRate;
        // A protocol lens is swapped to match the new connection kind; a raw lens stays raw.
        if (IsProtocolLens) ActiveDecoder = ProtocolLens();
        RoleIndex = (int)role;
        UpdateConnectionState();
        if (demo) Master.SetUpDemo();
        Master.OnSessionStateChanged();
        return true;
    }

    private void OnLost()
    {
        // A TCP server that loses its peer keeps listening, so only its state text is refreshed.
        if (_connection is TcpServerConnection) { UpdateConnectionState(); return; }
        Disconnect(Ui.Text("L.DeviceLost"));
    }

    public void Disconnect(string title)
    {
        var connection = _connection;
        // Clearing _connection first makes callbacks already posted by the old connection see a
        // mismatch and do nothing.
        _connection = null;
        _splitter?.Dispose();
        _splitter = null;
        connection?.Dispose();
        // A running cyclic send is stopped, since with no connection every further send would
        // throw.
        Send.StopCyclic();
        ConnectionTitle = title;
        IsConnected = false;
        Master.OnSessionStateChanged();
        NotifyConnection();
    }

    private void UpdateConnectionState()
    {
        // A listening server with no peer is not counted as connected.
        IsConnected = _connection != null && _connection.HasPeer;
        ConnectionTitle = _connection == null ? Ui.Text("L.NoConnection")
            : _connection.HasPeer ? Ui.Text("L.Connected") : Ui.Text("L.Listening");
        NotifyConnection();
    }

    private void NotifyConnection()
    {
        foreach (var name in new[] { nameof(PortName), nameof(IsSerial), nameof(IsTcp), nameof(ShowSplitSettings), nameof(FramingText),
                     nameof(LineSettings), nameof(ConnectionSummary), nameof(IsModbus), nameof(ProtocolLensName) })
            OnPropertyChanged(name);
    }

    /// <summary>Sends bytes on the open connection; the sent frame enters the timeline as TX.</summary>
    public async Task SendAsync(byte[] data)
    {
        // Throws without a connection; the send panel catches this and shows the message.
        var connection = _connection ?? throw new InvalidOperationException(Ui.Text("L.NoConnection"));
        // The timestamp is taken before the await, so a TX frame carries the time its send began.
        var time = DateTime.Now;
        await connection.SendAsync(data);
        // The frame is added only once the send succeeds; posting adds it on the UI thread
        // whichever thread the await resumes on.
        Ui.Post(() => AddFrame(data, time, FrameDirection.Tx));
    }

    /// <summary>Takes a frame into the capture: decodes, counts, records, routes and shows it.</summary>
    public Frame AddFrame(byte[] bytes, DateTime time, FrameDirection direction)
    {
        // Gap since the previous frame in either direction, clamped at 0 for times out of order;
        // frames at 10.000 s and 10.045 s give 45 ms, and the first frame after Clear gets 0.
        var delta = _lastFrameTime is { } last ? Math.Max(0, (time - last).TotalMilliseconds) : 0;
        _lastFrameTime = time;
        var frame = new Frame(_nextIndex++, time, delta, direction, bytes);
        frame.Apply(ActiveDecoder, Role);
        // Byte counters, frame counts, Fps and the recorder include frames that arrive while
        // paused.
        if (direction == FrameDirection.Tx) _txBytes += bytes.Length; else _rxBytes += bytes.Length;
        FrameCount++;
        if (frame.Status == FrameStatus.Error) ErrorCount++;
        _recent.Enqueue(time);
        _recorder?.WriteLine($"{time:yyyy-MM-dd HH:mm:ss.fff} {frame.DirText} {frame.Hex}");
        // While paused, frames are neither kept nor shown, but still routed to the panels below.
        if (!IsPaused)
        {
            _captured.Add(frame);
            // The dropped frame is also taken out of Frames if the filter showed it.
            if (_captured.Count > BufferCapacity)
            {
                var dropped = _captured[0];
                _captured.RemoveAt(0);
                Frames.Remove(dropped);
            }
            if (Passes(frame)) Frames.Add(frame);
        }
        UpdateCounts();
        // Only received frames are routed: the master panel gets all of them, the slave panel only
        // in the slave role.
        if (direction == FrameDirection.Rx)
        {
            Master.OnReceived(frame);
            if (Role == SessionRole.Slave) Slave.OnRequest(frame);
        }
        return frame;
    }

    private bool Passes(Frame f)
    {
        if (ErrorsOnly && f.Status != FrameStatus.Error) return false;
        var text = FilterText.Trim();
        if (text.Length == 0) return true;
        // Non-printable bytes show as '.' in the text that the filter searches.
        var ascii = new string(f.Bytes.Select(b => b is >= 32 and < 127 ? (char)b : '.').ToArray());
        // The hex test strips spaces and ignores case, and it is not byte-aligned: "10" matches
        // bytes 01 03 because their hex is "0103".
        return Convert.ToHexString(f.Bytes).Contains(text.Replace(" ", ""), StringComparison.OrdinalIgnoreCase)
               || ascii.Contains(text, StringComparison.OrdinalIgnoreCase);
    }

    private void Refilter()
    {
        Frames.Clear();
        foreach (var f in _captured.Where(Passes)) Frames.Add(f);
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>Selects a frame in the timeline (the chart's jump); the view scrolls it into view.</summary>
    public void SelectFrame(Frame frame)
    {
        // A frame hidden by the filter makes both filters reset, each of which rebuilds Frames, so
        // the frame shows up again before it is selected.
        if (!Frames.Contains(frame) && _captured.Contains(frame))
        {
            FilterText = "";
            ErrorsOnly = false;
        }
        SelectedFrame = frame;
    }

    private void UpdateCounts()
    {
        TxBytesText = FormatBytes(_txBytes);
        RxBytesText = FormatBytes(_rxBytes);
        OnPropertyChanged(nameof(BufferFill));
        OnPropertyChanged(nameof(BufferText));
        OnPropertyChanged(nameof(IsEmpty));
        UpdateFps();
    }

    private void UpdateFps()
    {
        // Times older than one second are dequeued, leaving Fps as the number of frames in the
        // last second.
        var cut = DateTime.Now.AddSeconds(-1);
        while (_recent.Count > 0 && _recent.Peek() < cut) _recent.Dequeue();
        Fps = _recent.Count;
    }

    /// <summary>
    /// 1023 gives "1023 B", 1536 gives "1.5 KB" and 3145728 gives "3.0 MB", always with a dot as
    /// the decimal separator.
    /// </summary>
    private static string FormatBytes(long n) => n < 1024 ? $"{n} B"
        : n < 1024 * 1024 ? (n / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB"
        : (n / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
}
