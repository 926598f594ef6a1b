/*
 * Scans a range of Modbus unit addresses by sending the same probe PDU to each in turn through
 * ModbusMaster.ExecuteAsync, and reports each unit that answers before the timeout with its
 * latency and a one-line description of the reply.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Fieldbench.Core.Lenses;
using Fieldbench.Core.Modbus;

namespace Fieldbench.Core.Master;

public sealed record ScanHit(byte Address, double LatencyMs, string Detail);

public static class Scanner
{
    /// <summary>Probes units from..to in order; any reply, an exception too, is a hit. Progress is reported after each probe.</summary>
    public static async Task ScanAsync(ModbusMaster master, int from, int to, byte[] probePdu, TimeSpan timeout,
        Action<int, int, int> progress, Action<ScanHit> onHit, CancellationToken ct)
    {
        // Both ends are clamped to 0–255. If from ends up above to, total is 0 and no probe is
        // sent.
        from = Math.Clamp(from, 0, 255);
        to = Math.Clamp(to, 0, 255);
        var total = Math.Max(0, to - from + 1);
        for (var a = from; a <= to; a++)
        {
            if (ct.IsCancellationRequested) return;
            ModbusResult r;
            try
            {
                r = await master.ExecuteAsync((byte)a, probePdu, timeout, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            if (!r.TimedOut && r.ResponsePdu != null) onHit(new((byte)a, r.LatencyMs, Detail(r)));
            // The arguments are the address just probed, the number of probes done and the total.
            // Scanning 5–9, address 7 reports (7, 3, 5).
            progress(a, a - from + 1, total);
        }
    }

    private static string Detail(ModbusResult r)
    {
        if (r.ExceptionCode is { } c) return $"exception {c:X2} {ModbusPdu.ExceptionName(c)}";
        var pdu = r.ResponsePdu!;
        return ModbusPduDecoder.Decode(pdu, 0, pdu.Length, false, new List<FrameField>()).Summary;
    }
}
