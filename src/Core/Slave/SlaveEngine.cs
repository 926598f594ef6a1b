/*
 * Acts as one simulated Modbus slave. Handle unwraps an RTU or TCP request, Process answers the
 * PDU from the register map, and the reply is framed the same way with the same unit and
 * transaction id. Reads and writes reach only addresses defined in the map, and any undefined
 * address in a request gives exception 2 without changing anything. Written fires only after a
 * master's writes are stored.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Fieldbench.Core.Modbus;

namespace Fieldbench.Core.Slave;

/// <summary>Answers Modbus requests from a <see cref="RegisterMap"/>.</summary>
public sealed class SlaveEngine
{
    public byte UnitId { get; set; } = 1;
    public RegisterMap Map { get; } = new();

    /// <summary>Raised for each address a master writes.</summary>
    public event Action<Area, ushort>? Written;

    /// <summary>The reply frame, framed like the request; null when the request is not for this unit, is malformed, is an
    /// exception response (another slave's), or is an RTU broadcast.</summary>
    public byte[]? Handle(byte[] requestFrame, bool tcp)
    {
        if (!ModbusFraming.TryUnwrap(requestFrame, tcp, out var unit, out var pdu, out var tid) || pdu.Length == 0 || pdu[0] >= 0x80) return null;
        // Unit 0 on RTU is a broadcast: it is processed, so writes still apply, but it gets no
        // reply. On TCP, unit 0 must match UnitId like any other unit.
        var broadcast = !tcp && unit == 0;
        if (unit != UnitId && !broadcast) return null;
        var reply = Process(pdu);
        if (broadcast) return null;
        return tcp ? ModbusFraming.Tcp(tid, unit, reply) : ModbusFraming.Rtu(unit, reply);
    }

    private byte[] Process(byte[] q)
    {
        var fc = q[0];
        switch (fc)
        {
            case ModbusPdu.ReadCoils or ModbusPdu.ReadDiscrete or ModbusPdu.ReadHolding or ModbusPdu.ReadInput:
            {
                if (q.Length != 5) return Exception(fc, 3);
                var area = ModbusPdu.AreaOf(fc)!.Value;
                var bits = area is Area.Coils or Area.Discrete;
                var (start, count) = (ModbusPdu.Get(q, 1), ModbusPdu.Get(q, 3));
                // Allowed counts are 1–2000 bits or 1–125 registers. Other counts give exception
                // 3.
                if (count < 1 || count > (bits ? 2000 : 125)) return Exception(fc, 3);
                var values = ReadAll(area, start, count);
                if (values == null) return Exception(fc, 2);
                // Reading 10 coils packs into 2 bytes, with the lowest address in the lowest bit.
                var n = bits ? (count + 7) / 8 : count * 2;
                var r = new byte[2 + n];
                r[0] = fc;
                r[1] = (byte)n;
                for (var i = 0; i < count; i++)
                    if (!bits) ModbusPdu.Put(r, 2 + i * 2, values[i]);
                    else if (values[i] != 0) r[2 + i / 8] |= (byte)(1 << (i % 8));
                return r;
            }
            case ModbusPdu.WriteCoil or ModbusPdu.WriteRegister:
            {
                if (q.Length != 5) return Exception(fc, 3);
                var (addr, value) = (ModbusPdu.Get(q, 1), ModbusPdu.Get(q, 3));
                var area = fc == ModbusPdu.WriteCoil ? Area.Coils : Area.Holding;
                if (area == Area.Coils)
                {
                    // Only 0xFF00 (ON) and 0 (OFF) are valid, and the map stores them as 1 and 0.
                    if (value is not (0xFF00 or 0)) return Exception(fc, 3);
                    value = (ushort)(value != 0 ? 1 : 0);
                }
                if (!Map.Set(area, addr, value)) return Exception(fc, 2);
                Written?.Invoke(area, addr);
                // A successful single write echoes the request.
                return (byte[])q.Clone();
            }
            case ModbusPdu.WriteCoils or ModbusPdu.WriteRegisters:
            {
                var bits = fc == ModbusPdu.WriteCoils;
                if (q.Length < 6) return Exception(fc, 3);
                var (start, count) = (ModbusPdu.Get(q, 1), ModbusPdu.Get(q, 3));
                var n = bits ? (count + 7) / 8 : count * 2;
                // Limits are 1–1968 coils or 1–123 registers, and both the byte count and the PDU
                // length must match the count.
                if (count < 1 || count > (bits ? 1968 : 123) || q[5] != n || q.Length != 6 + n) return Exception(fc, 3);
                var area = bits ? Area.Coils : Area.Holding;
                // Every target address is checked first, so a rejected request writes none of
                // them.
                if (ReadAll(area, start, count) == null) return Exception(fc, 2);
                for (var i = 0; i < count; i++)
                {
                    var v = bits ? (ushort)(q[6 + i / 8] >> (i % 8) & 1) : ModbusPdu.Get(q, 6 + i * 2);
                    Map.Set(area, (ushort)(start + i), v);
                }
                // Written is raised only after all the values are stored.
                for (var i = 0; i < count; i++) Written?.Invoke(area, (ushort)(start + i));
                // The reply is the function, start and count.
                return q[..5];
            }
            case ModbusPdu.ReportId:
            {
                var data = new List<byte> { UnitId, 0xFF };
                data.AddRange(Encoding.ASCII.GetBytes("Fieldbench"));
                // The byte count covers the unit id, the run indicator 0xFF and the ASCII name: 2
                // + 10 = 12.
                data.Insert(0, (byte)data.Count);
                data.Insert(0, fc);
                return data.ToArray();
            }
            default:
                return Exception(fc, 1);
        }
    }

    private ushort[]? ReadAll(Area area, ushort start, int count)
    {
        // A range that runs past address 65535 fails, as does any undefined address inside it.
        if (start + count > 0x10000) return null;
        var values = new ushort[count];
        for (var i = 0; i < count; i++)
            if (!Map.TryGet(area, (ushort)(start + i), out values[i])) return null;
        return values;
    }

    private static byte[] Exception(byte fc, byte code) => [(byte)(fc | 0x80), code];
}
