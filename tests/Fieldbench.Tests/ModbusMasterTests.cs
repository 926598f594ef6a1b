/*
 * Tests ModbusMaster's reply matching and timeouts, and Scanner's sweep over unit addresses, with
 * no transport involved. Wired gives the master a send callback that hands each outgoing frame to
 * in-memory SlaveEngine instances. Any reply goes straight back through OnReceived, so replies
 * arrive before the send task completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Fieldbench.Core.Master;
using Fieldbench.Core.Modbus;
using Fieldbench.Core.Slave;
using Xunit;

namespace Fieldbench.Tests;

public class ModbusMasterTests
{
    /// <summary>
    /// The short timeout keeps the timeout cases quick. Wired replies arrive during the send, so
    /// the timeout does not limit the success cases.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(50);

    private static ModbusMaster Wired(bool tcp, params SlaveEngine[] slaves)
    {
        // The callback refers to master, so the variable is declared before it is assigned. It is
        // read with ! because the callback only runs after construction.
        ModbusMaster? master = null;
        master = new ModbusMaster(frame =>
        {
            foreach (var s in slaves)
                if (s.Handle(frame, master!.Tcp) is { } reply) master.OnReceived(reply);
            return Task.CompletedTask;
        }, tcp);
        return master;
    }

    [Fact]
    public async Task Master_MatchesReplyOnRtuAndTcp()
    {
        var slave = new SlaveEngine { UnitId = 3 };
        slave.Map.Define(Area.Holding, 10, 1234);
        // The same read runs once with RTU framing and once with TCP framing, so matching is
        // checked for both.
        foreach (var tcp in new[] { false, true })
        {
            var r = await Wired(tcp, slave).ReadAsync(3, Area.Holding, 10, 1, Timeout);
            Assert.True(r.Ok);
            Assert.Null(r.ErrorText);
            Assert.Equal(new ushort[] { 1234 }, ModbusPdu.ParseRegisters(r.ResponsePdu!));
        }
    }

    [Fact]
    public async Task Master_IgnoresNonMatchingFramesAndTimesOut()
    {
        ModbusMaster? master = null;
        master = new ModbusMaster(_ =>
        {
            // Unit 2 replies first, then unit 1 replies with function 4 instead of the requested
            // 3. Neither matches the request, so the read must time out.
            master!.OnReceived(ModbusFraming.Rtu(2, new byte[] { 3, 2, 0, 1 }));
            master.OnReceived(ModbusFraming.Rtu(1, new byte[] { 4, 2, 0, 1 }));
            return Task.CompletedTask;
        }, false);
        var r = await master.ReadAsync(1, Area.Holding, 0, 1, Timeout);
        Assert.Equal((false, true, "Timeout"), (r.Ok, r.TimedOut, r.ErrorText));
    }

    [Fact]
    public async Task Master_ExceptionReplyIsResult()
    {
        // A default SlaveEngine has no registers defined, so the write gets exception 02. The
        // exception comes back as a failed result, not as a thrown exception.
        var r = await Wired(false, new SlaveEngine()).WriteRegistersAsync(1, 0, new ushort[] { 5 }, Timeout);
        Assert.Equal((false, false, (byte?)2), (r.Ok, r.TimedOut, r.ExceptionCode));
        Assert.Equal("Exception 02 illegal data address", r.ErrorText);
    }

    [Fact]
    public async Task Scanner_CountsAnyReplyAsHitAndCoversRange()
    {
        var ok = new SlaveEngine { UnitId = 5 };
        ok.Map.Define(Area.Holding, 0, 1);
        // Unit 7 defines nothing and answers with an exception. It still counts as a hit, because
        // any reply shows a device is present.
        var master = Wired(false, ok, new SlaveEngine { UnitId = 7 });
        var hits = new List<ScanHit>();
        var probed = new List<int>();
        var last = (0, 0);
        await Scanner.ScanAsync(master, 4, 8, ModbusPdu.Read(Area.Holding, 0, 1), Timeout,
            (a, done, total) => { probed.Add(a); last = (done, total); }, hits.Add, CancellationToken.None);
        Assert.Equal(new byte[] { 5, 7 }, hits.Select(h => h.Address));
        Assert.StartsWith("exception 02", hits[1].Detail);
        Assert.Equal(new[] { 4, 5, 6, 7, 8 }, probed);
        Assert.Equal((5, 5), last);
    }

    [Fact]
    public async Task Scanner_StopsOnCancelWithoutThrowing()
    {
        // The send never produces a reply, so each probe would wait the full 5 s. Cancelling after
        // 100 ms must end the sweep of 247 addresses within 3 s, without throwing.
        var master = new ModbusMaster(_ => Task.CompletedTask, false);
        using var cts = new CancellationTokenSource(100);
        var started = DateTime.UtcNow;
        await Scanner.ScanAsync(master, 1, 247, ModbusPdu.ReportSlaveId(), TimeSpan.FromSeconds(5), (_, _, _) => { }, _ => { }, cts.Token);
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(3));
    }
}
