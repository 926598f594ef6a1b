/*
 * Wraps a serial port as an IConnection. Open applies the settings, opens the port, and starts a
 * background ReadLoop that raises DataReceived with a copy of each read and the local time. Each
 * open gets a new generation number. ReadLoop and SendAsync remember the generation they started
 * under, so a failure on a port that has since been closed or replaced ends nothing and raises no
 * Lost. Take is the one place the port is detached and disposed under _gate, which keeps Lost to
 * at most once per open.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading.Tasks;

namespace Fieldbench.Core.Transport;

/// <summary>
/// Line settings. The defaults give 9600 baud, 8 data bits, no parity, one stop bit and no
/// handshake.
/// </summary>
public sealed record SerialSettings(
    string Port,
    int BaudRate = 9600,
    int DataBits = 8,
    Parity Parity = Parity.None,
    StopBits StopBits = StopBits.One,
    Handshake Handshake = Handshake.None)
{
    /// <summary>
    /// Compact framing text; for example DataBits 8, Parity.Even and StopBits.One give "8E1".
    /// </summary>
    public string FramingText => $"{DataBits}{ParityLetter}{StopText}";

    /// <summary>
    /// With the defaults this reads "9600 8N1"; it appears in the open and reconfigure error
    /// messages.
    /// </summary>
    public string LineSettings => $"{BaudRate} {FramingText}";

    private char ParityLetter => Parity switch
    {
        Parity.Even => 'E',
        Parity.Odd => 'O',
        Parity.Mark => 'M',
        Parity.Space => 'S',
        _ => 'N',
    };

    private string StopText => StopBits switch
    {
        StopBits.OnePointFive => "1.5",
        StopBits.Two => "2",
        StopBits.None => "0",
        _ => "1",
    };
}

/// <summary>A serial port. I/O failures end the link with Lost (raised once per open); they are not thrown.</summary>
public sealed class SerialConnection : IConnection
{
    /// <summary>
    /// Guards _port and _generation, which the read loop, senders and Close reach from different
    /// threads.
    /// </summary>
    private readonly object _gate = new();
    private SerialPort? _port;
    /// <summary>
    /// Incremented on every open and every Take, so a generation captured earlier never matches
    /// again once its port is gone.
    /// </summary>
    private int _generation;

    public SerialConnection(SerialSettings s) => Settings = s;

    public SerialSettings Settings { get; private set; }
    public ConnectionKind Kind => ConnectionKind.Serial;
    public string PortName => Settings.Port;
    public bool HasPeer => _port?.IsOpen == true;

    public event Action<byte[], DateTime>? DataReceived;
    public event Action<string>? Lost;
    public event Action? PeerChanged;

    public Task OpenAsync()
    {
        Open(Settings);
        return Task.CompletedTask;
    }

    /// <summary>Applies new settings to the open port (reopening it if the name changed); on failure the old settings stay.</summary>
    public void Reconfigure(SerialSettings s)
    {
        SerialPort? port;
        // Takes a snapshot of the current port. With no port open, only the stored settings
        // change, and they are used by the next open.
        lock (_gate) port = _port;
        if (port is null)
        {
            Settings = s;
            return;
        }
        // A different port name needs a new SerialPort: the old one is closed, and its read loop
        // then fails under an old generation without raising Lost. If Open then throws, the link
        // stays closed.
        if (s.Port != port.PortName)
        {
            Close();
            Open(s);
            return;
        }
        try
        {
            Apply(port, s);
            Settings = s;
        }
        catch (Exception ex)
        {
            // Rolls the port back to the previous settings, ignoring a second failure, before
            // reporting the first failure as an IOException.
            try { Apply(port, Settings); } catch (Exception) { }
            throw new IOException($"Cannot set {s.Port} to {s.LineSettings}: {ex.Message}", ex);
        }
    }

    public async Task SendAsync(byte[] data)
    {
        SerialPort port;
        int gen;
        lock (_gate)
        {
            // Throws when no port is open; a failing write instead ends the link through Fail.
            port = _port ?? throw new InvalidOperationException($"{PortName} is not open");
            gen = _generation;
        }
        try
        {
            await port.BaseStream.WriteAsync(data);
            await port.BaseStream.FlushAsync();
        }
        catch (Exception ex)
        {
            // Uses the generation captured before the write, so a write failing on a port that was
            // already replaced does not close the new one.
            Fail(gen, $"Write to {port.PortName} failed: {ex.Message}");
        }
    }

    public void Dispose() => Close();

    private void Open(SerialSettings s)
    {
        // Settings are applied before Open. On any failure the half-made port is disposed and the
        // error is rethrown as an IOException naming the port and its line settings.
        var port = new SerialPort(s.Port);
        int gen;
        try
        {
            Apply(port, s);
            port.Open();
        }
        catch (Exception ex)
        {
            port.Dispose();
            throw new IOException($"Cannot open {s.Port} at {s.LineSettings}: {ex.Message}", ex);
        }
        lock (_gate)
        {
            _port = port;
            // This generation is handed to the port's own read loop.
            gen = ++_generation;
        }
        Settings = s;
        // Not awaited; the loop ends only through an exception, which goes to Fail.
        _ = Task.Run(() => ReadLoop(port, gen));
        PeerChanged?.Invoke();
    }

    private static void Apply(SerialPort port, SerialSettings s)
    {
        port.BaudRate = s.BaudRate;
        port.DataBits = s.DataBits;
        port.Parity = s.Parity;
        port.StopBits = s.StopBits;
        port.Handshake = s.Handshake;
    }

    private async Task ReadLoop(SerialPort port, int gen)
    {
        // One 4096-byte buffer is reused, and each event gets its own copy of the n bytes read.
        var buf = new byte[4096];
        try
        {
            while (true)
            {
                int n = await port.BaseStream.ReadAsync(buf);
                // A read of zero bytes is treated as the port going away.
                if (n <= 0)
                    throw new IOException("end of stream");
                DataReceived?.Invoke(buf.AsSpan(0, n).ToArray(), DateTime.Now);
            }
        }
        catch (Exception ex)
        {
            Fail(gen, $"{port.PortName} lost: {ex.Message}");
        }
    }

    private void Fail(int gen, string reason)
    {
        if (Take(gen))
            Lost?.Invoke(reason);
    }

    private void Close() => Take(null);

    /// <summary>
    /// A null gen (Close) takes any open port; a number takes it only if it is still the current
    /// generation. Returns true only for the call that actually detached it.
    /// </summary>
    private bool Take(int? gen)
    {
        SerialPort? port;
        lock (_gate)
        {
            if (_port is null || (gen is int g && g != _generation))
                return false;
            port = _port;
            _port = null;
            _generation++;
        }
        // Dispose errors are ignored because the port is already detached.
        try { port.Dispose(); } catch (Exception) { }
        return true;
    }
}
