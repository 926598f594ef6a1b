/*
 * Simulates a device and an in-process link to it. DemoDevice defines three holding registers in a
 * SlaveEngine and moves them every 200 ms with generators. DemoConnection feeds each sent frame to
 * that engine as RTU and raises the reply shortly after. Both lock on the engine object, so a step
 * and a request do not interleave.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Fieldbench.Core.Modbus;
using Fieldbench.Core.Slave;

namespace Fieldbench.Core.Transport;

/// <summary>The demo's simulated slave: the Slave role's engine with a few tags moved by generators.</summary>
public sealed class DemoDevice : IDisposable
{
    /// <summary>Holding registers from 0: name, scale and unit of each (U16).</summary>
    public static readonly (ushort Address, string Name, double Scale, string Unit)[] Tags =
    {
        (0, "Temperature", 0.1, "°C"),
        (1, "Pressure", 0.01, "bar"),
        (2, "Counter", 1, ""),
    };

    /// <summary>
    /// These are paired by index with Tags: 20.0–30.0 °C, 0.95–1.05 bar, and a counter that climbs
    /// by 1 per second and wraps from above 1000 to 0.
    /// </summary>
    private readonly Generator[] _generators =
    {
        new() { Kind = GeneratorKind.Sine, SineMin = 200, SineMax = 300, SinePeriod = 20 },
        new() { Kind = GeneratorKind.Random, RandomMin = 95, RandomMax = 105 },
        new() { Kind = GeneratorKind.Increment, IncrementStep = 1, IncrementWrapMin = 0, IncrementWrapMax = 1000 },
    };
    /// <summary>
    /// Values are kept as doubles so fractional increments add up, while each register gets the
    /// rounded U16.
    /// </summary>
    private readonly double[] _values = new double[Tags.Length];
    private readonly Random _random = new();
    private readonly DateTime _started = DateTime.Now;
    private DateTime _last = DateTime.Now;
    private Timer? _timer;

    public SlaveEngine Engine { get; } = new();

    public static DemoDevice Create()
    {
        var device = new DemoDevice();
        // The registers must be defined first, because Set ignores undefined addresses.
        foreach (var tag in Tags) device.Engine.Map.Define(Area.Holding, tag.Address);
        // One step runs before the timer starts, so the registers hold values at once.
        device.Step();
        device._timer = new Timer(_ => device.Step(), null, 200, 200);
        return device;
    }

    /// <summary>Moves each tag's value on by the time since the last step.</summary>
    public void Step()
    {
        lock (Engine)
        {
            var now = DateTime.Now;
            for (var i = 0; i < Tags.Length; i++)
            {
                _values[i] = _generators[i].Next(_values[i], (now - _started).TotalSeconds, (now - _last).TotalSeconds, _random);
                Engine.Map.Set(Area.Holding, Tags[i].Address, ValueCodec.Encode(_values[i], DataType.U16, WordOrder.ABCD)[0]);
            }
            _last = now;
        }
    }

    public void Dispose() => _timer?.Dispose();
}

/// <summary>An in-process link to a <see cref="DemoDevice"/>: what is sent is answered as the device would, RTU-framed.</summary>
public sealed class DemoConnection : IConnection
{
    private readonly DemoDevice _device;
    private bool _open;

    public DemoConnection(DemoDevice device) => _device = device;

    public ConnectionKind Kind => ConnectionKind.Demo;
    public string PortName => "demo";
    public bool HasPeer => _open;
    public event Action<byte[], DateTime>? DataReceived;
    public event Action<string>? Lost;
    public event Action? PeerChanged;

    public Task OpenAsync()
    {
        _open = true;
        return Task.CompletedTask;
    }

    public Task SendAsync(byte[] data)
    {
        if (!_open) throw new InvalidOperationException("The demo link is closed.");
        byte[]? reply;
        lock (_device.Engine) reply = _device.Engine.Handle(data, false);
        if (reply != null)
            _ = Task.Delay(5).ContinueWith(_ => { if (_open) DataReceived?.Invoke(reply, DateTime.Now); });
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _open = false;
        // Closing the link also stops the device's timer.
        _device.Dispose();
    }
}
