/*
 * Scans unit ids on the session connection by sending one chosen probe to each through the
 * master's client and collecting the units that answer. With Sweep on a serial link, the whole
 * range is repeated for each listed baud rate at no parity and at even parity. The port is
 * reconfigured before each pass and put back afterwards. Progress and hits come from the scanner's
 * callbacks, posted to the UI thread. Stop cancels the running scan, and OpenAsMaster stops it and
 * points the Master role at a found unit.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fieldbench.Core.Master;
using Fieldbench.Core.Modbus;
using Fieldbench.Core.Transport;

namespace Fieldbench.App.ViewModels;

/// <summary>A request a scan sends to each unit.</summary>
public sealed record ScanProbe(string Label, byte[] Pdu);

/// <summary>Scans a range of unit ids on the session's connection for units that answer.</summary>
public partial class ScanViewModel : ObservableObject
{
    /// <summary>
    /// Baud rates tried in a sweep, each at no parity and at even parity.
    /// </summary>
    private static readonly int[] SweepBauds = { 9600, 19200, 38400, 57600, 115200 };
    private readonly SessionViewModel _session;
    private CancellationTokenSource? _scan;

    public ScanViewModel(SessionViewModel session)
    {
        _session = session;
        _selectedProbe = Probes[0];
    }

    public ScanProbe[] Probes { get; } =
    {
        new("FC03 · read holding 0", ModbusPdu.Read(Area.Holding, 0, 1)),
        new("FC04 · read input 0", ModbusPdu.Read(Area.Input, 0, 1)),
        new("FC01 · read coil 0", ModbusPdu.Read(Area.Coils, 0, 1)),
        new("FC11 · report slave id", ModbusPdu.ReportSlaveId()),
    };

    public int[] Timeouts { get; } = { 50, 100, 200, 500, 1000 };
    public ObservableCollection<ScanHit> Hits { get; } = new();

    /// <summary>
    /// Unit ids 1–247, the range of Modbus slave addresses.
    /// </summary>
    private int _from = 1, _to = 247;

    /// <summary>The first unit id; an emptied field keeps the last value.</summary>
    public int? From { get => _from; set => SetProperty(ref _from, value ?? _from); }

    /// <summary>The last unit id; an emptied field keeps the last value.</summary>
    public int? To { get => _to; set => SetProperty(ref _to, value ?? _to); }

    [ObservableProperty] private ScanProbe _selectedProbe;
    [ObservableProperty] private int _selectedTimeout = 200;
    [ObservableProperty] private bool _sweep;
    [ObservableProperty] private bool _isScanning;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _currentAddress = "";
    [ObservableProperty] private string _progressText = "";

    public event Action<ScanHit>? OpenAsMasterRequested;

    [RelayCommand]
    private async Task ToggleScan()
    {
        if (IsScanning) { Stop(); return; }
        await ScanAsync();
    }

    public void Stop() => _scan?.Cancel();

    public async Task ScanAsync()
    {
        // Each scan gets its own source, and Stop cancels whichever is current.
        var cts = _scan = new CancellationTokenSource();
        IsScanning = true;
        Progress = 0;
        Hits.Clear();
        var clock = Stopwatch.StartNew();
        // The bounds are ordered and clamped, so From 300 and To 0 scan 1 to 247.
        int from = Math.Clamp(Math.Min(_from, _to), 1, 247), to = Math.Clamp(Math.Max(_from, _to), 1, 247);
        var serial = _session.Connection as SerialConnection;
        var original = serial?.Settings;
        // A sweep is 5 bauds × 2 parities = 10 passes, each a copy of the current settings.
        // Otherwise, a single null pass leaves the port as it is.
        var passes = Sweep && serial != null
            ? SweepBauds.SelectMany(b => new[] { Parity.None, Parity.Even }, (b, p) => original! with { BaudRate = b, Parity = p }).ToArray()
            : new SerialSettings?[] { null };
        // Over ids 1–247, a sweep totals 2470 probes.
        var total = passes.Length * (to - from + 1);
        try
        {
            for (var pass = 0; pass < passes.Length && !cts.IsCancellationRequested; pass++)
            {
                var settings = passes[pass];
                var done = pass * (to - from + 1);
                // A pass the port refuses is skipped. Since done is computed per pass, progress
                // jumps past it.
                if (settings != null && !TryReconfigure(serial!, settings)) continue;
                // The scanner's callbacks are posted to the UI thread. In a sweep, each hit's
                // detail is prefixed with the line settings that found it.
                await Scanner.ScanAsync(_session.Master.Client, from, to, SelectedProbe.Pdu, TimeSpan.FromMilliseconds(SelectedTimeout),
                    (address, n, _) => Ui.Post(() =>
                    {
                        CurrentAddress = $"@{address:00}";
                        Progress = (double)(done + n) / total;
                        ProgressText = $"{done + n}/{total} · {clock.Elapsed.TotalSeconds:0.0} s {Ui.Text("L.Elapsed")}";
                    }),
                    hit => Ui.Post(() => Hits.Add(settings == null ? hit : hit with { Detail = $"{settings.LineSettings} · {hit.Detail}" })),
                    cts.Token);
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // The connection went away mid-scan: the scan ends with the hits it has.
        }
        finally
        {
            // Puts the port back to the settings it had before the scan, including after a cancel
            // or an error.
            if (original != null && Sweep) TryReconfigure(serial!, original);
            // Only the scan that still owns _scan clears IsScanning, so a scan begun meanwhile
            // keeps the flag.
            if (_scan == cts) IsScanning = false;
        }
    }

    /// <summary>Settings the port refuses are skipped.</summary>
    private static bool TryReconfigure(SerialConnection serial, SerialSettings settings)
    {
        try
        {
            serial.Reconfigure(settings);
            return true;
        }
        catch (System.IO.IOException)
        {
            // Only I/O errors count as a refusal; other exceptions pass to the caller.
            return false;
        }
    }

    [RelayCommand]
    private void OpenAsMaster(ScanHit hit)
    {
        Stop();
        // The unit is set before the role switch, so tags and tasks the Master role adds next
        // address this unit.
        _session.Master.TargetUnit = hit.Address;
        _session.RoleIndex = (int)Fieldbench.Core.Lenses.SessionRole.Master;
        OpenAsMasterRequested?.Invoke(hit);
    }
}
