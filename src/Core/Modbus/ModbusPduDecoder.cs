/*
 * Turns the bytes of one PDU into a list of labelled fields for display, plus a Result carrying
 * the function code, a one-line summary, an optional tag and a status. Decode appends fields to
 * the caller's list as it goes. When a length or byte count does not fit the expected layout, Bad
 * dumps the remaining bytes as one Data field and marks the frame MALFORMED. Whether the PDU is a
 * request or a response comes from IsRequest or, when that is null, from the PDU's length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fieldbench.Core.Lenses;

namespace Fieldbench.Core.Modbus;

/// <summary>Reads a PDU for the Modbus lenses; its fields cover each PDU byte once, in order.</summary>
internal static class ModbusPduDecoder
{
    /// <summary>
    /// Tag is null on well-formed frames, MALFORMED on bad ones, and "EXC nn" on exception
    /// responses.
    /// </summary>
    internal sealed record Result(byte? Function, string Summary, string? Tag, FrameStatus Status);

    public const string Malformed = "MALFORMED";

    /// <summary>
    /// A master transmits requests and a slave receives them. Any other role gives null, which
    /// leaves Decode to guess from the PDU.
    /// </summary>
    public static bool? IsRequest(FrameDirection direction, SessionRole role) => role switch
    {
        SessionRole.Master => direction == FrameDirection.Tx,
        SessionRole.Slave => direction == FrameDirection.Rx,
        _ => null,
    };

    /// <summary>
    /// Shows bytes as spaced hex pairs such as "01 0A", and returns an empty string for a
    /// non-positive length.
    /// </summary>
    public static string Hex(byte[] b, int offset, int length) =>
        length <= 0 ? "" : BitConverter.ToString(b, offset, length).Replace('-', ' ');

    /// <summary>Decodes bytes [off, end) as a PDU; request null means guess from the shape.</summary>
    public static Result Decode(byte[] b, int off, int end, bool? request, List<FrameField> f)
    {
        // An empty range has no function byte, so Function is null.
        if (off >= end) return new(null, "No PDU", Malformed, FrameStatus.Error);
        var fc = b[off];
        var len = end - off;
        var name = ModbusPdu.FunctionName(fc);
        var p = off + 1;
        if ((fc & 0x80) != 0)
        {
            f.Add(new(FieldKind.Func, "Function", $"{fc:X2} {name} (exception)", off, 1));
            // An exception reply must be exactly the function byte plus one code byte.
            if (len != 2) return Bad(b, p, end, f, fc, name);
            var code = b[p];
            var text = $"{code:X2} {ModbusPdu.ExceptionName(code)}";
            f.Add(new(FieldKind.Data, "Exception", text, p, 1));
            return new(fc, "Exception " + text, $"EXC {code:X2}", FrameStatus.Warning);
        }
        f.Add(new(FieldKind.Func, "Function", $"{fc:X2} {name}", off, 1));
        switch (fc)
        {
            case ModbusPdu.ReadCoils or ModbusPdu.ReadDiscrete or ModbusPdu.ReadHolding or ModbusPdu.ReadInput:
            {
                var area = ModbusPdu.AreaOf(fc)!.Value;
                var regs = area is Area.Holding or Area.Input;
                // With no direction given, a 5-byte PDU is read as a request and any other length
                // as a response.
                if (request ?? len == 5)
                {
                    if (len != 5) return Bad(b, p, end, f, fc, name);
                    var (start, count) = (ModbusPdu.Get(b, p), ModbusPdu.Get(b, p + 2));
                    f.Add(new(FieldKind.Data, "Start", AddrText(area, start), p, 2));
                    f.Add(new(FieldKind.Data, "Count", count.ToString(), p + 2, 2));
                    return Ok(fc, $"{name} {Range(start, count)}");
                }
                // A response's byte count must equal the number of bytes after it, and must be
                // even for registers. For example, 03 04 00 0A 00 0B decodes as 2 registers, 10
                // and 11.
                if (len < 2 || b[p] != len - 2 || (regs && b[p] % 2 != 0)) return Bad(b, p, end, f, fc, name);
                var n = b[p];
                f.Add(new(FieldKind.Len, "Byte count", n.ToString(), p, 1));
                // Bit responses do not carry the requested count, so all n*8 bits are shown.
                if (n > 0) f.Add(new(FieldKind.Data, "Data", regs ? Registers(b, p + 1, n / 2) : Bits(b, p + 1, n * 8), p + 1, n));
                return Ok(fc, regs ? Plural(n / 2, "register") : Plural(n * 8, "bit"));
            }
            case ModbusPdu.WriteCoil or ModbusPdu.WriteRegister:
            {
                if (len != 5) return Bad(b, p, end, f, fc, name);
                var coil = fc == ModbusPdu.WriteCoil;
                var (addr, value) = (ModbusPdu.Get(b, p), ModbusPdu.Get(b, p + 2));
                var area = coil ? Area.Coils : Area.Holding;
                // A coil value other than 0xFF00 or 0 is shown in hex rather than rejected.
                var valueText = !coil ? value.ToString() : value switch { 0xFF00 => "ON", 0 => "OFF", _ => $"0x{value:X4}" };
                f.Add(new(FieldKind.Data, coil ? "Coil" : "Register", AddrText(area, addr), p, 2));
                f.Add(new(FieldKind.Data, "Value", valueText, p + 2, 2));
                return Ok(fc, $"Write {(coil ? "coil " : "")}{ModbusAddress.Format(area, addr)} = {valueText}");
            }
            case ModbusPdu.WriteCoils or ModbusPdu.WriteRegisters:
            {
                var coil = fc == ModbusPdu.WriteCoils;
                var area = coil ? Area.Coils : Area.Holding;
                if (len < 5) return Bad(b, p, end, f, fc, name);
                var (start, count) = (ModbusPdu.Get(b, p), ModbusPdu.Get(b, p + 2));
                // With no direction given, a 5-byte PDU is taken as the echo reply, and anything
                // longer as a request with a byte count and values.
                if (request ?? len != 5)
                {
                    if (len < 6 || b[p + 4] != len - 6) return Bad(b, p, end, f, fc, name);
                    f.Add(new(FieldKind.Data, "Start", AddrText(area, start), p, 2));
                    f.Add(new(FieldKind.Data, "Count", count.ToString(), p + 2, 2));
                    var n = b[p + 4];
                    f.Add(new(FieldKind.Len, "Byte count", n.ToString(), p + 4, 1));
                    // Coil values are cut to the count, because the last byte may contain padding
                    // bits.
                    if (n > 0) f.Add(new(FieldKind.Data, "Values", coil ? Bits(b, p + 5, Math.Min(count, n * 8)) : Registers(b, p + 5, n / 2), p + 5, n));
                    var first = ModbusAddress.Format(area, start);
                    // A count of 0 is treated as 1 so the range still names a single address.
                    // Start 100 with count 3 gives 40101–40103.
                    var last = ModbusAddress.Format(area, (ushort)(start + Math.Max(count, (ushort)1) - 1));
                    return Ok(fc, $"Write {(coil ? "coils " : "")}{first}–{last} ({count} {(coil ? "coils" : "regs")})");
                }
                if (len != 5) return Bad(b, p, end, f, fc, name);
                f.Add(new(FieldKind.Data, "Start", AddrText(area, start), p, 2));
                f.Add(new(FieldKind.Data, "Count", count.ToString(), p + 2, 2));
                return Ok(fc, $"Wrote {Plural(count, coil ? "coil" : "register")}");
            }
            case ModbusPdu.ReportId:
            {
                // A 1-byte PDU is the request. The response is a byte count followed by that many
                // data bytes.
                if (request ?? len == 1)
                    return len == 1 ? Ok(fc, name) : Bad(b, p, end, f, fc, name);
                if (len < 2 || b[p] != len - 2) return Bad(b, p, end, f, fc, name);
                f.Add(new(FieldKind.Len, "Byte count", b[p].ToString(), p, 1));
                if (b[p] > 0) f.Add(new(FieldKind.Data, "Data", Hex(b, p + 1, b[p]), p + 1, b[p]));
                return Ok(fc, name);
            }
            default:
                // Unknown functions are accepted, with their data dumped as hex.
                if (len > 1) f.Add(new(FieldKind.Data, "Data", Hex(b, p, end - p), p, end - p));
                return Ok(fc, name);
        }
    }

    private static Result Ok(byte fc, string summary) => new(fc, summary, null, FrameStatus.Ok);

    private static Result Bad(byte[] b, int p, int end, List<FrameField> f, byte fc, string name)
    {
        // Dumps the undecoded tail as one field, so the byte-coverage rule holds even for bad
        // frames.
        if (end > p) f.Add(new(FieldKind.Data, "Data", Hex(b, p, end - p), p, end - p));
        return new(fc, name + ", malformed", Malformed, FrameStatus.Error);
    }

    private static string AddrText(Area area, ushort a) => $"{a} ({ModbusAddress.Format(area, a)})";

    /// <summary>
    /// Start 10 with count 3 gives "10–12", and count 0 gives "10 (none)".
    /// </summary>
    private static string Range(ushort start, ushort count) => count switch
    {
        0 => $"{start} (none)",
        1 => start.ToString(),
        _ => $"{start}–{start + count - 1}",
    };

    private static string Plural(int n, string word) => $"{n} {word}{(n == 1 ? "" : "s")}";

    private static string Registers(byte[] b, int p, int n) =>
        string.Join(" ", Enumerable.Range(0, n).Select(i => ModbusPdu.Get(b, p + i * 2)));

    /// <summary>
    /// Bits are read lowest first within each byte, matching the packing used in ModbusPdu.
    /// </summary>
    private static string Bits(byte[] b, int p, int n) =>
        string.Concat(Enumerable.Range(0, n).Select(i => (b[p + i / 8] >> (i % 8) & 1) == 1 ? '1' : '0'));
}
