/*
 * Decodes a Modbus RTU frame into fields: the unit address, the PDU through the shared decoder,
 * and a CRC-16 check over everything before the last two bytes. A CRC mismatch replaces the PDU's
 * status with Error and its tag with "CRC", but keeps its summary.
 */
using System;
using System.Collections.Generic;
using Fieldbench.Core.Modbus;

namespace Fieldbench.Core.Lenses;

/// <summary>Modbus RTU: unit, PDU, CRC-16 low byte first.</summary>
public sealed class ModbusRtuLens : IFrameLens
{
    public string Name => "Modbus RTU";

    public Decoded Decode(byte[] bytes, FrameDirection direction, SessionRole role)
    {
        var f = new List<FrameField>();
        var n = bytes.Length;
        if (n == 0) return new(null, null, "Empty frame", ModbusPduDecoder.Malformed, FrameStatus.Error, f);
        f.Add(new(FieldKind.Addr, "Address", bytes[0].ToString(), 0, 1));
        // Under four bytes there is no room for address, function and CRC, so the rest is shown as
        // raw data.
        if (n < 4)
        {
            if (n > 1) f.Add(new(FieldKind.Data, "Data", ModbusPduDecoder.Hex(bytes, 1, n - 1), 1, n - 1));
            return new(bytes[0], null, $"Too short ({n} bytes)", ModbusPduDecoder.Malformed, FrameStatus.Error, f);
        }
        var r = ModbusPduDecoder.Decode(bytes, 1, n - 2, ModbusPduDecoder.IsRequest(direction, role), f);
        var crc = Checksums.Crc16(bytes.AsSpan(0, n - 2));
        // The CRC travels low byte first, so a computed 0x1234 is expected as "3412".
        var expected = $"{(byte)crc:X2}{(byte)(crc >> 8):X2}";
        var got = $"{bytes[n - 2]:X2}{bytes[n - 1]:X2}";
        var ok = got == expected;
        f.Add(new(FieldKind.Crc, "CRC", ok ? got : $"{got}, expected {expected}", n - 2, 2, !ok));
        return ok
            ? new(bytes[0], r.Function, r.Summary, r.Tag, r.Status, f)
            : new(bytes[0], r.Function, r.Summary, "CRC", FrameStatus.Error, f);
    }
}
