/*
 * Decodes a Modbus TCP frame: the seven-byte MBAP header as fields, then the PDU from offset 7
 * through the shared decoder. A nonzero protocol id, or a length that disagrees with the frame,
 * marks the frame Error and Malformed while keeping the PDU's summary and fields.
 */
using System.Collections.Generic;
using Fieldbench.Core.Modbus;

namespace Fieldbench.Core.Lenses;

/// <summary>Modbus TCP: MBAP header (transaction, protocol, length, unit), then the PDU; no checksum.</summary>
public sealed class ModbusTcpLens : IFrameLens
{
    public string Name => "Modbus TCP";

    public Decoded Decode(byte[] bytes, FrameDirection direction, SessionRole role)
    {
        var f = new List<FrameField>();
        var n = bytes.Length;
        // Eight bytes is the header plus a function code; anything shorter is shown as raw data.
        if (n < 8)
        {
            if (n > 0) f.Add(new(FieldKind.Data, "Data", ModbusPduDecoder.Hex(bytes, 0, n), 0, n));
            return new(null, null, $"Too short ({n} bytes)", ModbusPduDecoder.Malformed, FrameStatus.Error, f);
        }
        var protocol = ModbusPdu.Get(bytes, 2);
        var length = ModbusPdu.Get(bytes, 4);
        var badProtocol = protocol != 0;
        // The length counts the unit byte and the PDU, that is, everything after the first six
        // bytes: a 12-byte frame must carry 6.
        var badLength = length != n - 6;
        f.Add(new(FieldKind.Data, "Transaction", ModbusPdu.Get(bytes, 0).ToString(), 0, 2));
        f.Add(new(FieldKind.Data, "Protocol", protocol.ToString(), 2, 2, badProtocol));
        f.Add(new(FieldKind.Len, "Length", badLength ? $"{length}, actual {n - 6}" : length.ToString(), 4, 2, badLength));
        f.Add(new(FieldKind.Addr, "Unit", bytes[6].ToString(), 6, 1));
        var r = ModbusPduDecoder.Decode(bytes, 7, n, ModbusPduDecoder.IsRequest(direction, role), f);
        return badProtocol || badLength
            ? new(bytes[6], r.Function, r.Summary, ModbusPduDecoder.Malformed, FrameStatus.Error, f)
            : new(bytes[6], r.Function, r.Summary, r.Tag, r.Status, f);
    }
}
