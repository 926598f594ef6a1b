/*
 * Computes and checks the two Modbus checksums, the CRC-16 used by RTU frames and the LRC, and
 * appends the chosen one to a payload as a new array.
 */
using System;

namespace Fieldbench.Core.Modbus;

public enum ChecksumMode { None, Crc16, Lrc }

public static class Checksums
{
    public static ushort Crc16(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            // This is a reflected CRC-16 with polynomial 0xA001, started at 0xFFFF and shifted one
            // bit at a time.
            for (var i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }

    public static byte Lrc(ReadOnlySpan<byte> data)
    {
        byte sum = 0;
        foreach (var b in data) sum += b;
        // The LRC is the two's complement of the byte sum, so the sum plus the LRC is 0 mod 256.
        // Bytes 01 02 give FD.
        return (byte)-sum;
    }

    public static byte[] Append(byte[] payload, ChecksumMode mode)
    {
        switch (mode)
        {
            case ChecksumMode.Crc16:
            {
                var crc = Crc16(payload);
                var r = new byte[payload.Length + 2];
                payload.CopyTo(r, 0);
                // The CRC goes low byte first, which is the order CrcOk checks.
                r[^2] = (byte)crc;
                r[^1] = (byte)(crc >> 8);
                return r;
            }
            case ChecksumMode.Lrc:
            {
                var r = new byte[payload.Length + 1];
                payload.CopyTo(r, 0);
                r[^1] = Lrc(payload);
                return r;
            }
            default:
                return (byte[])payload.Clone();
        }
    }

    public static bool CrcOk(ReadOnlySpan<byte> frameWithCrc)
    {
        if (frameWithCrc.Length < 3) return false;
        var crc = Crc16(frameWithCrc[..^2]);
        return frameWithCrc[^2] == (byte)crc && frameWithCrc[^1] == (byte)(crc >> 8);
    }
}
