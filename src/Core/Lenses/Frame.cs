using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Fieldbench.Core.Lenses;

public enum FrameDirection { Rx, Tx }

public enum FrameStatus { Ok, Warning, Error }

public enum FieldKind { Addr, Func, Len, Data, Crc }

/// <summary>How the session takes part on the line; a lens reads requests and replies by it.</summary>
public enum SessionRole { Monitor, Master, Slave }

/// <summary>One decoded part of a frame: the bytes [Offset, Offset+Length).</summary>
public sealed record FrameField(FieldKind Kind, string Name, string Value, int Offset, int Length, bool IsInvalid = false);

/// <summary>What a lens reads from a frame's bytes.</summary>
public sealed record Decoded(
    byte? Address,
    byte? Function,
    string Summary,
    string? Tag,
    FrameStatus Status,
    IReadOnlyList<FrameField> Fields);

public interface IFrameLens
{
    string Name { get; }
    Decoded Decode(byte[] bytes, FrameDirection direction, SessionRole role);
}

/// <summary>A captured frame: its raw bytes and time, and what the active lens reads from them.</summary>
public sealed partial class Frame : ObservableObject
{
    public Frame(long index, DateTime timestamp, double delta, FrameDirection direction, byte[] bytes)
    {
        Index = index;
        Timestamp = timestamp;
        Delta = delta;
        Direction = direction;
        Bytes = bytes;
    }

    public long Index { get; }
    public DateTime Timestamp { get; }
    /// <summary>Milliseconds since the previous frame.</summary>
    public double Delta { get; }
    public FrameDirection Direction { get; }
    public byte[] Bytes { get; }

    [ObservableProperty] private string? _address;
    [ObservableProperty] private string? _function;
    [ObservableProperty] private string? _summary;
    [ObservableProperty] private string? _tag;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanExplain))] private FrameStatus _status;
    [ObservableProperty] private IReadOnlyList<FrameField> _fields = Array.Empty<FrameField>();

    public bool CanExplain => Status != FrameStatus.Ok;

    /// <summary>True when the lens read fields from the bytes.</summary>
    public bool IsDecoded => Fields.Count > 0;

    public string DirText => Direction == FrameDirection.Tx ? "TX" : "RX";

    public void Apply(IFrameLens lens, SessionRole role)
    {
        var d = lens.Decode(Bytes, Direction, role);
        Address = d.Address?.ToString();
        Function = d.Function?.ToString("X2");
        Summary = d.Summary;
        Tag = d.Tag;
        Status = d.Status;
        Fields = d.Fields;
    }

    public string Hex => BitConverter.ToString(Bytes).Replace('-', ' ');
}
