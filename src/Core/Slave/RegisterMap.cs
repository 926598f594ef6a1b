/*
 * Keeps each area's defined addresses in its own sorted dictionary, all behind one lock, so calls
 * from different threads do not interleave. Define creates or overwrites an address, while Set
 * only updates one that already exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fieldbench.Core.Modbus;

namespace Fieldbench.Core.Slave;

/// <summary>Sparse slave memory: per area, defined addresses and their values; bits are stored as 0/1.</summary>
public sealed class RegisterMap
{
    /// <summary>
    /// There is one dictionary per Area, indexed by the enum's value.
    /// </summary>
    private readonly SortedDictionary<ushort, ushort>[] _areas =
        Enumerable.Range(0, 4).Select(_ => new SortedDictionary<ushort, ushort>()).ToArray();
    private readonly object _lock = new();

    private SortedDictionary<ushort, ushort> Of(Area a) => _areas[(int)a];

    private static ushort Norm(Area a, ushort v) => a is Area.Coils or Area.Discrete ? (ushort)(v != 0 ? 1 : 0) : v;

    public void Define(Area a, ushort addr, ushort value = 0)
    {
        lock (_lock) Of(a)[addr] = Norm(a, value);
    }

    public bool Remove(Area a, ushort addr)
    {
        lock (_lock) return Of(a).Remove(addr);
    }

    public bool TryGet(Area a, ushort addr, out ushort value)
    {
        lock (_lock) return Of(a).TryGetValue(addr, out value);
    }

    public bool Set(Area a, ushort addr, ushort value)
    {
        lock (_lock)
        {
            var m = Of(a);
            if (!m.ContainsKey(addr)) return false;
            m[addr] = Norm(a, value);
            return true;
        }
    }

    public IEnumerable<ushort> Addresses(Area a)
    {
        // Returns a copy, so callers can iterate over it without holding the lock.
        lock (_lock) return Of(a).Keys.ToArray();
    }

    public ushort NextFree(Area a)
    {
        lock (_lock)
        {
            var m = Of(a);
            // Returns one past the highest defined address, not the first gap, capped at 65535. An
            // empty area gives 0.
            return m.Count == 0 ? (ushort)0 : (ushort)Math.Min(m.Keys.Last() + 1, ushort.MaxValue);
        }
    }
}
