/*
 * Holds the function codes and builds request PDUs for reads, single and multiple writes, and
 * Report Slave ID, with big-endian 16-bit fields written through Put and Hi/Lo. It also maps
 * between read functions and areas, names functions and exception codes, and pulls register words
 * or bits out of a read response's data. The decoder and the slave engine use these same helpers
 * to read and write fields.
 */
using System;

namespace Fieldbench.Core.Modbus;

/// <summary>Builds and reads PDUs: function code and data, no unit and no checksum.</summary>
public static class ModbusPdu
{
    public const byte ReadCoils = 0x01, ReadDiscrete = 0x02, ReadHolding = 0x03, ReadInput = 0x04,
        WriteCoil = 0x05, WriteRegister = 0x06, WriteCoils = 0x0F, WriteRegisters = 0x10, ReportId = 0x11;

    /// <summary>
    /// Any area other than Coils, Discrete and Holding maps to Read input.
    /// </summary>
    public static byte ReadFunction(Area area) => area switch
    {
        Area.Coils => ReadCoils,
        Area.Discrete => ReadDiscrete,
        Area.Holding => ReadHolding,
        _ => ReadInput,
    };

    public static Area? AreaOf(byte function) => function switch
    {
        ReadCoils => Area.Coils,
        ReadDiscrete => Area.Discrete,
        ReadHolding => Area.Holding,
        ReadInput => Area.Input,
        _ => null,
    };

    /// <summary>
    /// The exception bit 0x80 is masked off, so a reply with function 0x83 is still named Read
    /// holding.
    /// </summary>
    public static string FunctionName(byte function) => (function & 0x7F) switch
    {
        ReadCoils => "Read coils",
        ReadDiscrete => "Read discrete",
        ReadHolding => "Read holding",
        ReadInput => "Read input",
        WriteCoil => "Write coil",
        WriteRegister => "Write register",
        WriteCoils => "Write coils",
        WriteRegisters => "Write registers",
        ReportId => "Report slave id",
        _ => "Function 0x" + (function & 0x7F).ToString("X2"),
    };

    public static byte[] Read(Area area, ushort start, ushort count) =>
        [ReadFunction(area), Hi(start), Lo(start), Hi(count), Lo(count)];

    /// <summary>
    /// ON is sent as the value 0xFF00 and OFF as 0x0000.
    /// </summary>
    public static byte[] WriteSingleCoil(ushort addr, bool on) =>
        [WriteCoil, Hi(addr), Lo(addr), (byte)(on ? 0xFF : 0x00), 0x00];

    public static byte[] WriteSingleRegister(ushort addr, ushort value) =>
        [WriteRegister, Hi(addr), Lo(addr), Hi(value), Lo(value)];

    public static byte[] WriteMultipleCoils(ushort start, bool[] values)
    {
        // Coils are packed eight per byte, lowest bit first. Ten values need 2 bytes, and value 9
        // sets bit 1 of the second data byte.
        var n = (values.Length + 7) / 8;
        var p = new byte[6 + n];
        p[0] = WriteCoils;
        Put(p, 1, start);
        Put(p, 3, (ushort)values.Length);
        p[5] = (byte)n;
        for (var i = 0; i < values.Length; i++)
            if (values[i]) p[6 + i / 8] |= (byte)(1 << (i % 8));
        return p;
    }

    public static byte[] WriteMultipleRegisters(ushort start, ushort[] values)
    {
        var p = new byte[6 + values.Length * 2];
        p[0] = WriteRegisters;
        Put(p, 1, start);
        Put(p, 3, (ushort)values.Length);
        p[5] = (byte)(values.Length * 2);
        for (var i = 0; i < values.Length; i++) Put(p, 6 + i * 2, values[i]);
        return p;
    }

    public static byte[] ReportSlaveId() => [ReportId];

    public static string ExceptionName(byte code) => code switch
    {
        0x01 => "illegal function",
        0x02 => "illegal data address",
        0x03 => "illegal data value",
        0x04 => "slave device failure",
        0x05 => "acknowledge",
        0x06 => "slave device busy",
        0x0A => "gateway path unavailable",
        0x0B => "gateway target failed to respond",
        _ => "exception",
    };

    public static ushort[] ParseRegisters(byte[] responsePdu)
    {
        // An empty or exception response yields an empty array.
        if (responsePdu.Length < 2 || (responsePdu[0] & 0x80) != 0) return [];
        // The register count is the smaller of the declared byte count and the bytes actually
        // present, halved. Byte count 4 with only 3 data bytes yields one register.
        var n = Math.Min(responsePdu[1], responsePdu.Length - 2) / 2;
        var r = new ushort[n];
        for (var i = 0; i < n; i++) r[i] = Get(responsePdu, 2 + i * 2);
        return r;
    }

    public static bool[] ParseBits(byte[] responsePdu, int count)
    {
        if (responsePdu.Length < 2 || (responsePdu[0] & 0x80) != 0) return [];
        // The bit count is capped by both the caller's count and the data present. Count 10 with
        // byte count 2 gives 10 bits, not 16.
        var n = Math.Min(count, Math.Min(responsePdu[1], responsePdu.Length - 2) * 8);
        var r = new bool[Math.Max(n, 0)];
        for (var i = 0; i < r.Length; i++) r[i] = (responsePdu[2 + i / 8] & (1 << (i % 8))) != 0;
        return r;
    }

    internal static byte Hi(ushort v) => (byte)(v >> 8);
    internal static byte Lo(ushort v) => (byte)v;
    /// <summary>
    /// Get reads a big-endian word and Put writes one.
    /// </summary>
    internal static ushort Get(byte[] b, int i) => (ushort)(b[i] << 8 | b[i + 1]);
    internal static void Put(byte[] b, int i, ushort v) { b[i] = Hi(v); b[i + 1] = Lo(v); }
}
