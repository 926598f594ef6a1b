/*
 * Unit tests for the Modbus core: CRC and LRC checksums, five- and six-digit address notation,
 * value encoding across the four word orders, PDU building and parsing, RTU and TCP framing, and
 * the two frame lenses. The lenses turn raw bytes into a summary, tag, status and a list of byte
 * fields. Expected bytes follow the Modbus protocol, with big-endian 16-bit fields and the CRC
 * written low byte first.
 */
using System;
using System.Linq;
using Fieldbench.Core.Lenses;
using Fieldbench.Core.Modbus;
using Xunit;

namespace Fieldbench.Tests;

public class ModbusTests
{
    /// <summary>
    /// Converts ints to bytes so frames can be written as plain numbers.
    /// </summary>
    private static byte[] B(params int[] v) => v.Select(x => (byte)x).ToArray();

    /// <summary>
    /// Decodes with the RTU lens, by default as a received frame in monitor role.
    /// </summary>
    private static Decoded Rtu(byte[] b, SessionRole role = SessionRole.Monitor, FrameDirection dir = FrameDirection.Rx) =>
        new ModbusRtuLens().Decode(b, dir, role);

    /// <summary>
    /// The fields must tile the frame exactly. Each field starts where the previous one ended, none
    /// is empty, and together they cover length bytes.
    /// </summary>
    private static void AssertCoversAll(Decoded d, int length)
    {
        var pos = 0;
        foreach (var f in d.Fields)
        {
            Assert.Equal(pos, f.Offset);
            Assert.True(f.Length > 0);
            pos += f.Length;
        }
        Assert.Equal(length, pos);
    }

    [Fact]
    public void Checksums_MatchKnownVectors()
    {
        // Append writes the CRC low byte first. Crc16 gives 0xCDC5 for the ten-register request,
        // which appears as C5 CD at the end of the frame in RtuLens_DecodesReadRequest.
        Assert.Equal(B(1, 3, 0, 0, 0, 2, 0xC4, 0x0B), Checksums.Append(B(1, 3, 0, 0, 0, 2), ChecksumMode.Crc16));
        Assert.Equal(0xCDC5, Checksums.Crc16(B(1, 3, 0, 0, 0, 0x0A)));
        Assert.Equal(0x7E, Checksums.Lrc(B(0x11, 0x03, 0x00, 0x6B, 0x00, 0x03)));
        // LRC is the two's complement of the byte sum. For 1 and 2, the sum is 3 and 0x100 − 3 =
        // 0xFD. For the 0x11 vector, the sum is 0x82, which gives 0x7E.
        Assert.Equal(B(1, 2, 0xFD), Checksums.Append(B(1, 2), ChecksumMode.Lrc));
    }

    [Fact]
    public void Address_FormatsAndParsesFiveAndSixDigitForms()
    {
        // Register 0 of each area formats 1-based with a leading area digit: 4 for holding, 3 for
        // input, 0 for coils and 1 for discrete inputs. The list is in Area's value order.
        Assert.Equal(new[] { "40001", "30001", "00001", "10001" }, Enum.GetValues<Area>().Select(a => ModbusAddress.Format(a, 0)));
        // Six-digit 400001 parses as holding register 0. 50001 has no valid area digit, and 40000
        // would mean register −1, so both are rejected.
        Assert.True(ModbusAddress.TryParse("400001", out var a, out var n) && a == Area.Holding && n == 0);
        Assert.False(ModbusAddress.TryParse("50001", out _, out _));
        Assert.False(ModbusAddress.TryParse("40000", out _, out _));
    }

    [Fact]
    public void Codec_32BitWordOrdersRoundTripAndMatchKnownFloat()
    {
        ushort[] F(WordOrder o) => ValueCodec.Encode(123.456, DataType.F32, o);
        // ABCD keeps the big-endian float words as they are. CDAB swaps the two words, BADC swaps
        // the bytes inside each word, and DCBA reverses all four bytes.
        Assert.Equal(new ushort[] { 0x42F6, 0xE979 }, F(WordOrder.ABCD));
        Assert.Equal(new ushort[] { 0xE979, 0x42F6 }, F(WordOrder.CDAB));
        Assert.Equal(new ushort[] { 0xF642, 0x79E9 }, F(WordOrder.BADC));
        Assert.Equal(new ushort[] { 0x79E9, 0xF642 }, F(WordOrder.DCBA));
        double Trip(double v, DataType t, WordOrder o) => ValueCodec.Decode(ValueCodec.Encode(v, t, o), t, o);
        // Every word order must round-trip a negative I32, a U32 above int.MaxValue, and an F32
        // compared at float precision.
        foreach (var o in Enum.GetValues<WordOrder>())
        {
            Assert.Equal(-123456, Trip(-123456, DataType.I32, o));
            Assert.Equal(3000000000, Trip(3000000000, DataType.U32, o));
            Assert.Equal(123.456f, (float)Trip(123.456, DataType.F32, o));
        }
    }

    [Fact]
    public void Codec_RoundsClampsAndScales()
    {
        // 2.5 encodes as 3, so halves are not rounded to even. 1e9 clamps to the I16 maximum
        // 0x7FFF, and 0xFFFF decodes as I16 to −1.
        Assert.Equal(new ushort[] { 3 }, ValueCodec.Encode(2.5, DataType.U16, WordOrder.ABCD));
        Assert.Equal(new ushort[] { 0x7FFF }, ValueCodec.Encode(1e9, DataType.I16, WordOrder.ABCD));
        Assert.Equal(-1, ValueCodec.Decode(new ushort[] { 0xFFFF }, DataType.I16, WordOrder.ABCD));
        // The engineering value is raw × scale, so 125 × 0.1 = 12.5, and ToRaw divides back. A
        // scale of 0 leaves the value unchanged rather than dividing.
        Assert.Equal(12.5, ValueCodec.ToEngineering(125, 0.1), 9);
        Assert.Equal(125, ValueCodec.ToRaw(12.5, 0.1), 9);
        Assert.Equal(7, ValueCodec.ToRaw(7, 0));
    }

    [Fact]
    public void Pdu_RequestsEncodeEachFunctionCode()
    {
        // A read request is the function code followed by start and count, each as a big-endian
        // 16-bit value.
        Assert.Equal(B(1, 0, 0x13, 0, 0x25), ModbusPdu.Read(Area.Coils, 0x13, 0x25));
        Assert.Equal(B(2, 0, 0, 0, 8), ModbusPdu.Read(Area.Discrete, 0, 8));
        Assert.Equal(B(3, 0, 0x6B, 0, 3), ModbusPdu.Read(Area.Holding, 0x6B, 3));
        Assert.Equal(B(4, 0, 8, 0, 1), ModbusPdu.Read(Area.Input, 8, 1));
        // Writing a single coil ON sends FF 00 as the value.
        Assert.Equal(B(5, 0, 0xAC, 0xFF, 0), ModbusPdu.WriteSingleCoil(0xAC, true));
        Assert.Equal(B(6, 0, 1, 0, 3), ModbusPdu.WriteSingleRegister(1, 3));
        // Ten coils pack least-significant bit first. The first eight (1,0,1,1,0,0,1,1) give 0xCD,
        // and the last two (1,0) give 0x01, preceded by byte count 2.
        Assert.Equal(B(0x0F, 0, 0x13, 0, 10, 2, 0xCD, 0x01),
            ModbusPdu.WriteMultipleCoils(0x13, new[] { true, false, true, true, false, false, true, true, true, false }));
        // Function 16 carries start, register count 2 and byte count 4, then each register
        // big-endian.
        Assert.Equal(B(0x10, 0, 1, 0, 2, 4, 0, 0x0A, 1, 2), ModbusPdu.WriteMultipleRegisters(1, new ushort[] { 0x0A, 0x0102 }));
        Assert.Equal(B(0x11), ModbusPdu.ReportSlaveId());
    }

    [Fact]
    public void Pdu_ParsesReadResponses()
    {
        // Register data starts after the function and byte-count bytes. An exception response
        // (0x83) parses to an empty array.
        Assert.Equal(new ushort[] { 0x022B, 0, 0x64 }, ModbusPdu.ParseRegisters(B(3, 6, 2, 0x2B, 0, 0, 0, 0x64)));
        Assert.Equal(new[] { true, false, true, true, false, false, true, true, true, false },
            ModbusPdu.ParseBits(B(1, 2, 0xCD, 0x01), 10));
        Assert.Empty(ModbusPdu.ParseRegisters(B(0x83, 2)));
    }

    [Fact]
    public void Framing_WrapsAndRejectsBadFrames()
    {
        // The MBAP header holds transaction id 0x1234, protocol 0 and length 6, which counts the
        // unit byte plus the five PDU bytes.
        var tcp = ModbusFraming.Tcp(0x1234, 9, ModbusPdu.Read(Area.Holding, 0, 2));
        Assert.Equal(B(0x12, 0x34, 0, 0, 0, 6, 9, 3, 0, 0, 0, 2), tcp);
        Assert.True(ModbusFraming.TryUnwrap(tcp, true, out var unit, out var pdu, out var tid));
        Assert.Equal((9, 0x1234), (unit, tid));
        Assert.Equal(ModbusPdu.Read(Area.Holding, 0, 2), pdu);
        // The rejected frames are: an RTU frame whose last CRC byte is off by one, an RTU frame
        // too short to hold a CRC, a TCP frame with a non-zero protocol id, and a TCP frame whose
        // length field says 7 while only 6 bytes follow.
        Assert.False(ModbusFraming.TryUnwrap(B(1, 3, 0, 0, 0, 2, 0xC4, 0x0C), false, out _, out _, out _));
        Assert.False(ModbusFraming.TryUnwrap(B(1, 3), false, out _, out _, out _));
        Assert.False(ModbusFraming.TryUnwrap(B(0, 1, 0, 1, 0, 6, 9, 3, 0, 0, 0, 2), true, out _, out _, out _));
        Assert.False(ModbusFraming.TryUnwrap(B(0, 1, 0, 0, 0, 7, 9, 3, 0, 0, 0, 2), true, out _, out _, out _));
    }

    [Fact]
    public void RtuLens_DecodesReadRequest()
    {
        // Ten registers from 0 are summarised as 0–9, with the end inclusive.
        var d = Rtu(B(1, 3, 0, 0, 0, 0x0A, 0xC5, 0xCD));
        Assert.Equal("Read holding 0–9", d.Summary);
        Assert.Equal(((byte?)1, (byte?)3, (string?)null, FrameStatus.Ok), (d.Address, d.Function, d.Tag, d.Status));
        Assert.Equal(new[] { "Address", "Function", "Start", "Count", "CRC" }, d.Fields.Select(f => f.Name));
    }

    [Fact]
    public void RtuLens_DecodesReadResponseByRole()
    {
        // In master role, a received function-3 frame is read as a response, with byte count 4 and
        // the data shown as the register values 1 and 2.
        var d = Rtu(ModbusFraming.Rtu(1, B(3, 4, 0, 1, 0, 2)), SessionRole.Master);
        Assert.Equal("2 registers", d.Summary);
        Assert.Equal(new[] { (FieldKind.Len, "4"), (FieldKind.Data, "1 2") }, d.Fields.Skip(2).Take(2).Select(f => (f.Kind, f.Value)));
        // In the default monitor role, a function-1 reply with byte count 2 is summarised as 2 × 8
        // = 16 bits.
        Assert.Equal("16 bits", Rtu(ModbusFraming.Rtu(1, B(1, 2, 0xFF, 0))).Summary);
    }

    [Fact]
    public void RtuLens_SummarisesWrites()
    {
        // Summaries of writes sent by the master, with addresses in 1-based notation. A received
        // function-16 echo reads as Wrote, and an unknown function falls back to its hex code.
        string S(byte[] pdu, FrameDirection dir = FrameDirection.Tx) => Rtu(ModbusFraming.Rtu(1, pdu), SessionRole.Master, dir).Summary;
        Assert.Equal("Write 40001 = 5", S(ModbusPdu.WriteSingleRegister(0, 5)));
        Assert.Equal("Write coil 00001 = ON", S(ModbusPdu.WriteSingleCoil(0, true)));
        Assert.Equal("Write 40001–40002 (2 regs)", S(ModbusPdu.WriteMultipleRegisters(0, new ushort[] { 1, 2 })));
        Assert.Equal("Wrote 2 registers", S(B(0x10, 0, 0, 0, 2), FrameDirection.Rx));
        Assert.Equal("Report slave id", S(ModbusPdu.ReportSlaveId()));
        Assert.Equal("Function 0x41", S(B(0x41, 1, 2)));
    }

    [Fact]
    public void RtuLens_ExceptionIsWarning()
    {
        // 0x83 is function 3 with the exception bit set. Exception 02 yields a warning rather than
        // an error, and Function keeps the raw 0x83.
        var d = Rtu(B(1, 0x83, 2, 0xC0, 0xF1));
        Assert.Equal(("Exception 02 illegal data address", "EXC 02", FrameStatus.Warning, (byte?)0x83),
            (d.Summary, d.Tag, d.Status, d.Function));
    }

    [Fact]
    public void RtuLens_BadCrcIsErrorWithInvalidField()
    {
        // This is the ten-register read with its last CRC byte changed, so the CRC field must
        // report the expected value.
        var d = Rtu(B(1, 3, 0, 0, 0, 0x0A, 0xC5, 0xCE));
        Assert.Equal(("CRC", FrameStatus.Error), (d.Tag, d.Status));
        var crc = d.Fields.Last();
        Assert.Equal((FieldKind.Crc, true), (crc.Kind, crc.IsInvalid));
        Assert.Contains("expected C5CD", crc.Value);
    }

    [Fact]
    public void TcpLens_DecodesMbapHeader()
    {
        // Transaction 7 and unit 1 are used, and Length 6 covers the unit byte and the five-byte
        // PDU.
        var frame = ModbusFraming.Tcp(7, 1, ModbusPdu.Read(Area.Input, 0, 10));
        var d = new ModbusTcpLens().Decode(frame, FrameDirection.Tx, SessionRole.Master);
        Assert.Equal(new[] { "Transaction", "Protocol", "Length", "Unit", "Function", "Start", "Count" }, d.Fields.Select(f => f.Name));
        Assert.Equal(new[] { "7", "0", "6", "1" }, d.Fields.Take(4).Select(f => f.Value));
        Assert.Equal(("Read input 0–9", FrameStatus.Ok, (byte?)1), (d.Summary, d.Status, d.Address));
        // Byte 3 is the low byte of the protocol id, so the frame is no longer protocol 0 and must
        // be tagged MALFORMED.
        frame[3] = 1;
        Assert.Equal("MALFORMED", new ModbusTcpLens().Decode(frame, FrameDirection.Tx, SessionRole.Master).Tag);
    }

    [Fact]
    public void Lenses_NeverThrowAndCoverEveryByte()
    {
        // The fixed seed makes the 2000 random frames identical on every run.
        var rng = new Random(1);
        IFrameLens[] lenses = { new ModbusRtuLens(), new ModbusTcpLens() };
        for (var i = 0; i < 2000; i++)
        {
            var bytes = new byte[rng.Next(0, 14)];
            rng.NextBytes(bytes);
            // On even iterations the second byte is forced into 0–19, so RTU decoding reaches
            // small function codes more often. Every third iteration wraps the bytes with a valid
            // CRC so decoding gets past the checksum.
            if (bytes.Length > 1 && i % 2 == 0) bytes[1] = (byte)rng.Next(0, 20);
            if (i % 3 == 0 && bytes.Length > 2) bytes = ModbusFraming.Rtu(bytes[0], bytes[1..]);
            foreach (var lens in lenses)
            foreach (var role in Enum.GetValues<SessionRole>())
                AssertCoversAll(lens.Decode(bytes, (FrameDirection)(i % 2), role), bytes.Length);
        }
        // A single byte is too short to be any frame, and it is tagged MALFORMED.
        Assert.Equal("MALFORMED", Rtu(B(1)).Tag);
    }
}
