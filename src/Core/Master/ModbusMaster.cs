/*
 * Modbus master that runs one request at a time. ExecuteAsync holds a one-slot semaphore, records
 * the request as pending, frames the PDU for RTU or TCP, sends it and awaits the reply. The
 * session feeds received frames to OnReceived, which completes the pending reply only when the
 * unit, the function and, for TCP, the transaction id match. The result carries the reply PDU, any
 * exception code, a timeout flag and the latency.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Fieldbench.Core.Modbus;

namespace Fieldbench.Core.Master;

public sealed record ModbusResult(bool Ok, byte[]? ResponsePdu, byte? ExceptionCode, bool TimedOut, double LatencyMs)
{
    /// <summary>
    /// A timeout wins over an exception code, which wins over plain failure; a successful result
    /// has no text.
    /// </summary>
    public string? ErrorText =>
        TimedOut ? "Timeout"
        : ExceptionCode is { } c ? $"Exception {c:X2} {ModbusPdu.ExceptionName(c)}"
        : Ok ? null : "Failed";
}

/// <summary>Sends one request at a time and pairs it with its reply, which the session feeds to <see cref="OnReceived"/>.</summary>
public sealed class ModbusMaster
{
    private sealed record Pending(byte Unit, byte Function, ushort TransactionId, bool Tcp, TaskCompletionSource<byte[]> Reply);

    private readonly Func<byte[], Task> _send;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Volatile because OnReceived may read it on another thread while ExecuteAsync sets and clears
    /// it.
    /// </summary>
    private volatile Pending? _pending;
    private ushort _transactionId;

    public ModbusMaster(Func<byte[], Task> send, bool tcp)
    {
        _send = send;
        Tcp = tcp;
    }

    public bool Tcp { get; set; }

    public void OnReceived(byte[] frame)
    {
        var p = _pending;
        if (p == null || !ModbusFraming.TryUnwrap(frame, p.Tcp, out var unit, out var pdu, out var tid)) return;
        // The exception bit is masked off, so an exception reply still completes the request: 0x83
        // pairs with a pending 0x03.
        if (unit != p.Unit || pdu.Length == 0 || (pdu[0] & 0x7F) != p.Function || (p.Tcp && tid != p.TransactionId)) return;
        p.Reply.TrySetResult(pdu);
    }

    /// <summary>Exception replies and timeouts come back as results; cancellation throws <see cref="OperationCanceledException"/>.</summary>
    public async Task<ModbusResult> ExecuteAsync(byte unit, byte[] pdu, TimeSpan timeout, CancellationToken ct = default)
    {
        if (pdu.Length == 0) throw new ArgumentException("Empty PDU", nameof(pdu));
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Tcp is read once, so changing it mid-request does not affect framing or reply
            // matching for that request.
            var tcp = Tcp;
            // The transaction id counts up per TCP request and wraps from 65535 to 0; RTU uses 0.
            var tid = tcp ? ++_transactionId : (ushort)0;
            // RunContinuationsAsynchronously keeps TrySetResult in OnReceived from running the
            // awaiting code inline on the receiver's call.
            var p = new Pending(unit, (byte)(pdu[0] & 0x7F), tid, tcp, new(TaskCreationOptions.RunContinuationsAsynchronously));
            // Pending is set before sending, so a reply that arrives before the send completes
            // still finds its request.
            _pending = p;
            var sw = Stopwatch.StartNew();
            await _send(tcp ? ModbusFraming.Tcp(tid, unit, pdu) : ModbusFraming.Rtu(unit, pdu)).ConfigureAwait(false);
            byte[] reply;
            try
            {
                // WaitAsync throws TimeoutException when the timeout elapses, which becomes a
                // TimedOut result with the elapsed time; cancellation propagates.
                reply = await p.Reply.Task.WaitAsync(timeout, ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                return new(false, null, null, true, sw.Elapsed.TotalMilliseconds);
            }
            var ms = sw.Elapsed.TotalMilliseconds;
            // In an exception reply the second byte is the exception code; a one-byte reply gives
            // code 0.
            return (reply[0] & 0x80) != 0
                ? new(false, reply, reply.Length > 1 ? reply[1] : (byte)0, false, ms)
                : new(true, reply, null, false, ms);
        }
        finally
        {
            // Cleared before releasing the gate, so a late reply is dropped instead of completing
            // the next request.
            _pending = null;
            _gate.Release();
        }
    }

    public Task<ModbusResult> ReadAsync(byte unit, Area area, ushort start, ushort count, TimeSpan timeout, CancellationToken ct = default) =>
        ExecuteAsync(unit, ModbusPdu.Read(area, start, count), timeout, ct);

    public Task<ModbusResult> WriteRegistersAsync(byte unit, ushort start, ushort[] values, TimeSpan timeout, CancellationToken ct = default) =>
        ExecuteAsync(unit, values.Length == 1 ? ModbusPdu.WriteSingleRegister(start, values[0]) : ModbusPdu.WriteMultipleRegisters(start, values), timeout, ct);

    public Task<ModbusResult> WriteCoilAsync(byte unit, ushort addr, bool on, TimeSpan timeout, CancellationToken ct = default) =>
        ExecuteAsync(unit, ModbusPdu.WriteSingleCoil(addr, on), timeout, ct);
}
