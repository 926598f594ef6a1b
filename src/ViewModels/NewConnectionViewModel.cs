/*
 * Backs the New connection window. The form gathers serial, TCP client or TCP server settings and
 * a start role. Connect hands back a factory for the chosen link rather than an open connection,
 * so opening is left to whoever handles Completed. Values are copied out of the form when Connect
 * runs, so later edits do not change the link. RunDemo hands back a simulated link in the Master
 * role.
 */
using System;
using System.IO.Ports;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fieldbench.Core.Lenses;
using Fieldbench.Core.Transport;

namespace Fieldbench.App.ViewModels;

/// <summary>What the New connection window hands the session: how to open the link, and the role.</summary>
public sealed record NewConnectionResult(Func<IConnection> Open, SessionRole Role, bool Demo = false);

public partial class NewConnectionViewModel : ObservableObject
{
    /// <summary>Raised once with the result, or null for Cancel; the window closes on either.</summary>
    public event Action<NewConnectionResult?>? Completed;

    /// <summary>
    /// 0 is serial and 1 is TCP client; Connect takes any other index as TCP server.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsSerial), nameof(IsTcpClient), nameof(IsTcpServer))]
    private int _kindIndex;

    public bool IsSerial => KindIndex == 0;
    public bool IsTcpClient => KindIndex == 1;
    public bool IsTcpServer => KindIndex == 2;

    /// <summary>The machine's serial ports, and the names in FIELDBENCH_PORTS (e.g. a socat pty).</summary>
    public string[] Ports { get; } = SerialPort.GetPortNames()
        .Concat((Environment.GetEnvironmentVariable("FIELDBENCH_PORTS") ?? "")
            .Split(new[] { ',', ';', ':' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        .Distinct().ToArray();

    public int[] BaudRates { get; } = { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };
    public int[] DataBitsOptions { get; } = { 7, 8 };
    public Parity[] Parities { get; } = { Parity.None, Parity.Even, Parity.Odd };
    public StopBits[] StopBitsOptions { get; } = { StopBits.One, StopBits.Two };
    public Handshake[] FlowControls { get; } = { Handshake.None, Handshake.RequestToSend, Handshake.XOnXOff };

    [ObservableProperty] private string? _selectedPort;
    [ObservableProperty] private int _baudRate = 9600;
    [ObservableProperty] private int _dataBits = 8;
    [ObservableProperty] private Parity _parity = Parity.None;
    [ObservableProperty] private StopBits _stopBits = StopBits.One;
    [ObservableProperty] private Handshake _flowControl = Handshake.None;
    [ObservableProperty] private string _host = "127.0.0.1";
    [ObservableProperty] private int _tcpPort = 502;
    [ObservableProperty] private int _listenPort = 502;
    [ObservableProperty] private int _startAsIndex;
    [ObservableProperty] private string? _error;

    /// <summary>
    /// Preselects the first listed port, or none when there are no ports.
    /// </summary>
    public NewConnectionViewModel() => _selectedPort = Ports.FirstOrDefault();

    /// <summary>
    /// Clears a message left from the previous kind so it does not linger on the new one.
    /// </summary>
    partial void OnKindIndexChanged(int value) => Error = null;

    [RelayCommand] private void Cancel() => Completed?.Invoke(null);

    [RelayCommand]
    private void Connect()
    {
        // The start-as index is cast directly, so the choices must stay in the order of
        // SessionRole.
        var role = (SessionRole)StartAsIndex;
        if (IsSerial)
        {
            // A failed check sets Error and raises nothing, so the window stays open.
            if (string.IsNullOrWhiteSpace(SelectedPort)) { Error = "Choose a serial port."; return; }
            var settings = new SerialSettings(SelectedPort, BaudRate, DataBits, Parity, StopBits, FlowControl);
            Completed?.Invoke(new NewConnectionResult(() => new SerialConnection(settings), role));
        }
        else if (IsTcpClient)
        {
            if (string.IsNullOrWhiteSpace(Host)) { Error = "Enter a host."; return; }
            // Host and port are copied into locals, so the factory captures their current values
            // rather than the properties.
            string host = Host.Trim();
            int port = TcpPort;
            Completed?.Invoke(new NewConnectionResult(() => new TcpClientConnection(host, port), role));
        }
        else
        {
            // Only the listen port is taken; nothing is checked for this kind.
            int port = ListenPort;
            Completed?.Invoke(new NewConnectionResult(() => new TcpServerConnection(port), role));
        }
    }

    /// <summary>A simulated master and slave, wired together: the session as Master on a demo link.</summary>
    [RelayCommand]
    private void RunDemo() =>
        Completed?.Invoke(new NewConnectionResult(() => new DemoConnection(DemoDevice.Create()), SessionRole.Master, true));
}
