/*
 * Binding converters for Avalonia views. MatchConverter turns equality with one fixed value into a
 * checked state, and back again. The static classes each hold one shared instance per tab index,
 * chart window and register area, so a group of toggles bound to the same property acts as one
 * choice. UiMath scales a 0–1 fraction to a bar width in pixels.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Fieldbench.Core.Modbus;

namespace Fieldbench.App.ViewModels;

/// <summary>Checked while the bound value equals its own value; checking it sets that value.</summary>
public sealed class MatchConverter : IValueConverter
{
    private readonly object _value;
    public MatchConverter(object value) => _value = value;

    /// <summary>
    /// Equals compares the boxed values, so the bound value must have the same type as the match
    /// value: an int tab index of 1 matches One, but an enum whose value is 1 does not.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => Equals(value, _value);

    /// <summary>
    /// Only a toggle turning on writes its value. Turning off yields DoNothing, so when one toggle
    /// is unchecked as another is checked, the source is left alone.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? _value : BindingOperations.DoNothing;
}

public static class TabIndex
{
    public static readonly IValueConverter Zero = new MatchConverter(0);
    public static readonly IValueConverter One = new MatchConverter(1);
    public static readonly IValueConverter Two = new MatchConverter(2);
    public static readonly IValueConverter Three = new MatchConverter(3);
}

public enum ChartWindow { Sixty, TenMin, All }

public static class ChartWindowConv
{
    public static readonly IValueConverter Sixty = new MatchConverter(ChartWindow.Sixty);
    public static readonly IValueConverter TenMin = new MatchConverter(ChartWindow.TenMin);
    public static readonly IValueConverter All = new MatchConverter(ChartWindow.All);
}

public static class AreaConv
{
    public static readonly IValueConverter Holding = new MatchConverter(Area.Holding);
    public static readonly IValueConverter Input = new MatchConverter(Area.Input);
    public static readonly IValueConverter Coils = new MatchConverter(Area.Coils);
    public static readonly IValueConverter Discrete = new MatchConverter(Area.Discrete);
}

/// <summary>A fraction (0–1) times a bar's full width.</summary>
public static class UiMath
{
    public static readonly IValueConverter Times44 = Times(44);
    public static readonly IValueConverter Times56 = Times(56);
    public static readonly IValueConverter Times480 = Times(480);

    /// <summary>
    /// NaN counts as 0, and the fraction is clamped to 0–1 before scaling. Under Times480, 0.5
    /// gives 240 and 1.7 gives the full 480.
    /// </summary>
    private static IValueConverter Times(double width) =>
        new FuncValueConverter<double, double>(f => Math.Clamp(double.IsNaN(f) ? 0 : f, 0, 1) * width);
}
