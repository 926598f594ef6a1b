/*
 * Exercises the Modbus slave engine and its register map: request PDUs are wrapped in RTU or TCP
 * frames and the replies from Handle are checked. Slave() defines holding registers 0 and 1 with
 * values 11 and 22, plus coil 0. Ask sends a PDU to unit 1 over RTU, requires the reply to unwrap
 * successfully, and returns the reply PDU. Requests the engine should not answer are checked for a
 * null reply instead. The last tests cover RegisterMap.NextFree and Set, and the Generator value
 * sources.
 */
using System;
using System.Collections.Generic;
using Fieldbench.Core.Modbus;
using Fieldbench.Core.Slave;
using Xunit;

namespace Fieldbench.Tests;

public class SlaveTests
{
    private static SlaveEngine Slave()
    {
        var s = new SlaveEngine();
        s.Map.Define(Area.Holding, 0, 11);
        s.Map.Define(Area.Holding, 1, 22);
        s.Map.Define(Area.Coils, 0);
        return s;
    }

    private static byte[] Ask(SlaveEngine s, byte[] pdu)
    {
        Assert.True(ModbusFraming.TryUnwrap(s.Handle(ModbusFraming.Rtu(1, pdu), false)!, false, out _, out var reply, out _));
        return reply;
    }

    [Fact]
    public void Slave_ReadsDefinedHoldingRegisters()
    {
        // A function 3 reply: byte count 4, then the values 11 and 22 as big-endian words.
        Assert.Equal(new byte[] { 3, 4, 0, 11, 0, 22 }, Ask(Slave(), ModbusPdu.Read(Area.Holding, 0, 2)));
    }

    [Fact]
    public void Slave_UndefinedAddressIsException02()
    {
        // Registers 1–2 include the undefined register 2, so the whole read fails with exception
        // 02 under 0x83 (3 | 0x80). The write to undefined register 9 fails the same way under
        // 0x86.
        Assert.Equal(new byte[] { 0x83, 2 }, Ask(Slave(), ModbusPdu.Read(Area.Holding, 1, 2)));
        Assert.Equal(new byte[] { 0x86, 2 }, Ask(Slave(), ModbusPdu.WriteSingleRegister(9, 1)));
    }

    [Fact]
    public void Slave_BadCountIsException03AndUnknownFunction01()
    {
        // 126 registers is more than the 125 a single Modbus read allows, which gives exception
        // 03. The unknown function 0x41 comes back as 0xC1 with code 01.
        Assert.Equal(new byte[] { 0x83, 3 }, Ask(Slave(), ModbusPdu.Read(Area.Holding, 0, 126)));
        Assert.Equal(new byte[] { 0xC1, 1 }, Ask(Slave(), new byte[] { 0x41 }));
    }

    [Fact]
    public void Slave_WritesChangeMapAndRaiseWritten()
    {
        var s = Slave();
        var written = new List<(Area, ushort)>();
        s.Written += (a, addr) => written.Add((a, addr));
        // A single-register write is answered with an exact echo of the request.
        Assert.Equal(ModbusPdu.WriteSingleRegister(1, 99), Ask(s, ModbusPdu.WriteSingleRegister(1, 99)));
        Assert.Equal(new byte[] { 0x10, 0, 0, 0, 2 }, Ask(s, ModbusPdu.WriteMultipleRegisters(0, new ushort[] { 7, 8 })));
        Assert.Equal(new byte[] { 0x0F, 0, 0, 0, 1 }, Ask(s, ModbusPdu.WriteMultipleCoils(0, new[] { true })));
        Assert.True(s.Map.TryGet(Area.Holding, 1, out var v) && v == 8);
        Assert.True(s.Map.TryGet(Area.Coils, 0, out var c) && c == 1);
        // Written fires once per address written: register 1 from the single write, then 0 and 1
        // from the multiple write, then coil 0.
        Assert.Equal(new[] { (Area.Holding, (ushort)1), (Area.Holding, (ushort)0), (Area.Holding, (ushort)1), (Area.Coils, (ushort)0) }, written);
    }

    [Fact]
    public void Slave_IgnoresOtherUnitsBadCrcAndExceptionResponsesAndEchoesTcpTransaction()
    {
        var s = Slave();
        // Unit 2 is not this slave, so no reply is produced.
        Assert.Null(s.Handle(ModbusFraming.Rtu(2, ModbusPdu.Read(Area.Holding, 0, 1)), false));
        var bad = ModbusFraming.Rtu(1, ModbusPdu.Read(Area.Holding, 0, 1));
        // Flipping one bit of the last CRC byte makes the frame invalid, and it gets no reply.
        bad[^1] ^= 1;
        Assert.Null(s.Handle(bad, false));
        // A frame that is itself an exception response (0x83) gets no reply.
        Assert.Null(s.Handle(ModbusFraming.Rtu(1, new byte[] { 0x83, 1 }), false));
        var reply = s.Handle(ModbusFraming.Tcp(0xBEEF, 1, ModbusPdu.Read(Area.Holding, 0, 1)), true)!;
        // The TCP reply echoes transaction 0xBEEF. Its MBAP length is 5, covering unit, function,
        // byte count and one two-byte register holding 11.
        Assert.Equal(new byte[] { 0xBE, 0xEF, 0, 0, 0, 5, 1, 3, 2, 0, 11 }, reply);
    }

    [Fact]
    public void Map_NextFreeIsOnePastHighest()
    {
        var m = new RegisterMap();
        Assert.Equal(0, m.NextFree(Area.Input));
        m.Define(Area.Input, 5);
        m.Define(Area.Input, 2);
        // The next free address is one past the highest defined address, 5, not the number of
        // definitions.
        Assert.Equal(6, m.NextFree(Area.Input));
        // Set fails on address 3, which was never defined.
        Assert.False(m.Set(Area.Input, 3, 1));
    }

    [Fact]
    public void Generator_SineStaysInRange()
    {
        var g = new Generator { Kind = GeneratorKind.Sine, SineMin = -5, SineMax = 20, SinePeriod = 3 };
        for (var t = 0.0; t < 10; t += 0.05) Assert.InRange(g.Next(0, t, 0.05, new Random(1)), -5, 20);
        // At t = 0.75, a quarter of the 3-unit period, the sine reaches its top value, 20.
        Assert.Equal(20, g.Next(0, 0.75, 0.05, new Random(1)), 9);
    }

    [Fact]
    public void Generator_IncrementWrapsAndRandomStaysInRange()
    {
        var g = new Generator { Kind = GeneratorKind.Increment, IncrementStep = 2, IncrementWrapMin = 10, IncrementWrapMax = 15 };
        // The step scales with the time delta: 13 + 2 × 0.5 = 14.
        Assert.Equal(14, g.Next(13, 0, 0.5, new Random(1)));
        // 14 + 2 = 16 passes IncrementWrapMax 15, so the value wraps to IncrementWrapMin 10.
        Assert.Equal(10, g.Next(14, 0, 1, new Random(1)));
        var r = new Generator { Kind = GeneratorKind.Random, RandomMin = 3, RandomMax = 4 };
        // One seeded Random is shared across calls, so all 100 checks see different draws.
        var rng = new Random(1);
        for (var i = 0; i < 100; i++) Assert.InRange(r.Next(0, 0, 0, rng), 3, 4);
    }
}
