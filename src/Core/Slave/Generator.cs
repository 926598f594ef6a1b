/*
 * Computes the next value of a simulated signal from its kind and parameters. Callers pass the
 * time since start, which Sine uses, and the time since the last step, which Increment uses.
 */
using System;

namespace Fieldbench.Core.Slave;

public enum GeneratorKind { None, Sine, Random, Increment }

/// <summary>Makes a value move over time for a simulated register.</summary>
public sealed class Generator
{
    public GeneratorKind Kind { get; set; }
    public double SineMin { get; set; } = 0;
    public double SineMax { get; set; } = 100;
    /// <summary>Seconds.</summary>
    public double SinePeriod { get; set; } = 10;
    public double RandomMin { get; set; } = 0;
    public double RandomMax { get; set; } = 100;
    /// <summary>Per second.</summary>
    public double IncrementStep { get; set; } = 1;
    public double IncrementWrapMin { get; set; } = 0;
    public double IncrementWrapMax { get; set; } = 100;

    public double Next(double current, double elapsedSeconds, double dtSeconds, Random rng)
    {
        switch (Kind)
        {
            case GeneratorKind.Sine:
                // A non-positive period holds the wave at the midpoint. With the defaults at 2.5
                // s, the phase is π/2 and the value is 100.
                var phase = SinePeriod > 0 ? 2 * Math.PI * elapsedSeconds / SinePeriod : 0;
                return SineMin + (SineMax - SineMin) * (1 + Math.Sin(phase)) / 2;
            case GeneratorKind.Random:
                // The value is uniform in [RandomMin, RandomMax).
                return RandomMin + (RandomMax - RandomMin) * rng.NextDouble();
            case GeneratorKind.Increment:
                // Past WrapMax the value jumps to WrapMin. With a negative step, falling below
                // WrapMin makes it jump to WrapMax.
                var v = current + IncrementStep * dtSeconds;
                if (v > IncrementWrapMax) return IncrementWrapMin;
                if (IncrementStep < 0 && v < IncrementWrapMin) return IncrementWrapMax;
                return v;
            default:
                return current;
        }
    }
}
