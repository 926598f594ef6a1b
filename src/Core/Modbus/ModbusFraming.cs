/*
 * Wraps a PDU into an RTU frame (unit, PDU, CRC) or a TCP frame (7-byte header, PDU), and unwraps
 * either back to unit, PDU and transaction id.
 */
using System;

namespace Fieldbench.Core.Modbus;

public static class ModbusFraming
{
    public static byte[] Rtu(byte unit, byte[] pdu)
    {
        var b = new byte[pdu.Length + 1];
        b[0] = unit;
        pdu.CopyTo(b, 1);
        return Checksums.Append(b, ChecksumMode.Crc16);
    }

    public static byte[] Tcp(ushort transactionId, byte unit, byte[] pdu)
    {
        var b = new byte[7 + pdu.Length];
        ModbusPdu.Put(b, 0, transactionId);
        // The protocol id in bytes 2–3 stays 0. The length counts the unit byte plus the PDU.
        ModbusPdu.Put(b, 4, (ushort)(pdu.Length + 1));
        b[6] = unit;
        pdu.CopyTo(b, 7);
        return b;
    }

    public static bool TryUnwrap(byte[] frame, bool tcp, out byte unit, out byte[] pdu, out ushort transactionId)
    {
        unit = 0;
        pdu = [];
        transactionId = 0;
        if (tcp)
        {
            // The frame needs at least one PDU byte, protocol id 0, and a length field matching
            // the number of bytes after it.
            if (frame.Length < 8 || ModbusPdu.Get(frame, 2) != 0 || ModbusPdu.Get(frame, 4) != frame.Length - 6) return false;
            transactionId = ModbusPdu.Get(frame, 0);
            unit = frame[6];
            pdu = frame[7..];
            return true;
        }
        if (frame.Length < 4 || !Checksums.CrcOk(frame)) return false;
        unit = frame[0];
        pdu = frame[1..^2];
        return true;
    }
}
