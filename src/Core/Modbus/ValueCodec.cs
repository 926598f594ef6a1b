/*
 * Converts between raw register words and numbers for 16-bit, 32-bit and float types, with four
 * byte layouts for the 32-bit ones. Decode and Encode undo each other through Join and Split,
 * except that Encode rounds and clamps. The scale helpers map raw values to engineering values and
 * back.
 */
using System;

namespace Fieldbench.Core.Modbus;

public enum DataType { U16, I16, U32, I32, F32, Bool }

/// <summary>ABCD = big-endian, high word first; CDAB = words swapped; BADC = bytes swapped in each word; DCBA = full reverse.</summary>
public enum WordOrder { ABCD, CDAB, BADC, DCBA }

/// <summary>Register words to values and back. The word order applies to 32-bit types only.</summary>
public static class ValueCodec
{
    public static int WordCount(DataType t) => t is DataType.U32 or DataType.I32 or DataType.F32 ? 2 : 1;

    public static double Decode(ReadOnlySpan<ushort> words, DataType t, WordOrder order)
    {
        // Too few words give NaN instead of throwing.
        if (words.Length < WordCount(t)) return double.NaN;
        switch (t)
        {
            case DataType.U16: return words[0];
            // The word is reinterpreted as signed, so 0xFFFF decodes as -1.
            case DataType.I16: return (short)words[0];
            case DataType.Bool: return words[0] != 0 ? 1 : 0;
        }
        var bits = Join(words[0], words[1], order);
        return t switch
        {
            DataType.U32 => bits,
            DataType.I32 => (int)bits,
            _ => BitConverter.UInt32BitsToSingle(bits),
        };
    }

    public static ushort[] Encode(double value, DataType t, WordOrder order)
    {
        switch (t)
        {
            case DataType.U16: return [(ushort)RoundClamp(value, ushort.MinValue, ushort.MaxValue)];
            // The value is clamped to the signed range, then stored as its bit pattern, so -1
            // becomes 0xFFFF.
            case DataType.I16: return [(ushort)(short)RoundClamp(value, short.MinValue, short.MaxValue)];
            case DataType.Bool: return [(ushort)(value != 0 && !double.IsNaN(value) ? 1 : 0)];
        }
        // F32 is narrowed to float, so digits beyond single precision are lost.
        var bits = t switch
        {
            DataType.U32 => (uint)RoundClamp(value, uint.MinValue, uint.MaxValue),
            DataType.I32 => (uint)(int)RoundClamp(value, int.MinValue, int.MaxValue),
            _ => BitConverter.SingleToUInt32Bits((float)value),
        };
        return Split(bits, order);
    }

    /// <summary>
    /// A scale of 0 counts as 1. Raw 235 with scale 0.1 gives 23.5.
    /// </summary>
    public static double ToEngineering(double raw, double scale) => raw * (scale == 0 ? 1 : scale);

    public static double ToRaw(double eng, double scale) => eng / (scale == 0 ? 1 : scale);

    /// <summary>
    /// Halves round away from zero (2.5 to 3, -2.5 to -3), and NaN becomes 0.
    /// </summary>
    private static double RoundClamp(double v, double min, double max) =>
        double.IsNaN(v) ? 0 : Math.Clamp(Math.Round(v, MidpointRounding.AwayFromZero), min, max);

    private static ushort Swap(ushort w) => (ushort)((w << 8) | (w >> 8));

    /// <summary>
    /// With words 0x1234 and 0x5678, ABCD gives 0x12345678, CDAB gives 0x56781234, BADC gives
    /// 0x34127856, and DCBA gives 0x78563412.
    /// </summary>
    private static uint Join(ushort w0, ushort w1, WordOrder order) => order switch
    {
        WordOrder.ABCD => (uint)w0 << 16 | w1,
        WordOrder.CDAB => (uint)w1 << 16 | w0,
        WordOrder.BADC => (uint)Swap(w0) << 16 | Swap(w1),
        _ => (uint)Swap(w1) << 16 | Swap(w0),
    };

    /// <summary>
    /// Reverses Join for the same order.
    /// </summary>
    private static ushort[] Split(uint bits, WordOrder order)
    {
        ushort hi = (ushort)(bits >> 16), lo = (ushort)bits;
        return order switch
        {
            WordOrder.ABCD => [hi, lo],
            WordOrder.CDAB => [lo, hi],
            WordOrder.BADC => [Swap(hi), Swap(lo)],
            _ => [Swap(lo), Swap(hi)],
        };
    }
}
