using System;
using System.Collections.Generic;
using System.Threading;

namespace Fieldbench.Core.Transport;

/// <summary>Cuts a received byte stream into frames, each stamped with the time of its first byte.</summary>
public interface IFrameSplitter : IDisposable
{
    void Push(byte[] data, DateTime time);
    event Action<byte[], DateTime>? FrameReady;
}

/// <summary>Ends a frame when the line has been silent for GapMs (serial).</summary>
public sealed class GapSplitter : IFrameSplitter
{
    private readonly object _gate = new();
    private readonly List<byte> _buffer = new();
    private readonly Timer _timer;
    private DateTime _first;
    private DateTime _last;
    private int _gapMs;
    private bool _disposed;

    public GapSplitter(int gapMs)
    {
        GapMs = gapMs;
        _timer = new Timer(_ => Flush());
    }

    public int GapMs
    {
        get => _gapMs;
        set => _gapMs = Math.Max(1, value);
    }

    public event Action<byte[], DateTime>? FrameReady;

    /// <summary>Adds bytes read at time; a gap longer than GapMs since the last bytes ends the frame before them.</summary>
    public void Push(byte[] data, DateTime time)
    {
        if (data.Length == 0)
            return;
        byte[]? done = null;
        DateTime doneTime = default;
        lock (_gate)
        {
            if (_disposed)
                return;
            if (_buffer.Count > 0 && (time - _last).TotalMilliseconds > _gapMs)
            {
                done = _buffer.ToArray();
                doneTime = _first;
                _buffer.Clear();
            }
            if (_buffer.Count == 0)
                _first = time;
            _last = time;
            _buffer.AddRange(data);
            _timer.Change(_gapMs, Timeout.Infinite);
        }
        if (done is not null)
            FrameReady?.Invoke(done, doneTime);
    }

    public void Flush()
    {
        byte[] frame;
        DateTime time;
        lock (_gate)
        {
            if (_disposed || _buffer.Count == 0)
                return;
            frame = _buffer.ToArray();
            time = _first;
            _buffer.Clear();
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
        FrameReady?.Invoke(frame, time);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _timer.Dispose();
        }
    }
}

/// <summary>Splits a Modbus TCP stream by its MBAP headers; data that is not MBAP passes through by read.</summary>
public sealed class MbapSplitter : IFrameSplitter
{
    private readonly object _gate = new();
    private readonly List<byte> _buffer = new();
    private DateTime _first;

    public event Action<byte[], DateTime>? FrameReady;

    public void Push(byte[] data, DateTime time)
    {
        var frames = new List<(byte[], DateTime)>();
        lock (_gate)
        {
            if (_buffer.Count == 0)
                _first = time;
            _buffer.AddRange(data);
            while (_buffer.Count > 0)
            {
                int size = FrameSize();
                if (size < 0)
                    size = _buffer.Count;
                else if (size == 0 || size > _buffer.Count)
                    break;
                frames.Add((_buffer.GetRange(0, size).ToArray(), _first));
                _buffer.RemoveRange(0, size);
                _first = time;
            }
        }
        foreach (var (frame, t) in frames)
            FrameReady?.Invoke(frame, t);
    }

    /// <summary>Whole frame size from the header; 0 if more bytes are needed to tell; -1 if not MBAP.</summary>
    private int FrameSize()
    {
        if (!Plausible())
            return -1;
        if (_buffer.Count < 6)
            return 0;
        return 6 + (_buffer[4] << 8 | _buffer[5]);
    }

    private bool Plausible()
    {
        if (_buffer.Count > 2 && _buffer[2] != 0 || _buffer.Count > 3 && _buffer[3] != 0)
            return false;
        if (_buffer.Count < 6)
            return true;
        int length = _buffer[4] << 8 | _buffer[5];
        return length is >= 1 and <= 254;
    }

    public void Dispose() { }
}
