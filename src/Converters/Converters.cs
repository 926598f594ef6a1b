/*
 * Value converters that bindings use to turn frames, statuses, checksum modes, probes and field
 * kinds into display text, booleans and theme brushes. The brushes are looked up by resource key
 * through Ui.Brush. Most are one-way FuncValueConverters. The gate converters are two-way, so two
 * checkable controls can drive one bool.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Fieldbench.App.ViewModels;
using Fieldbench.Core.Lenses;
using Fieldbench.Core.Modbus;

namespace Fieldbench.App.Converters;

public static class FrameConverters
{
    public static readonly IValueConverter Time = new FuncValueConverter<DateTime, string>(t => t.ToString("HH:mm:ss.fff"));
    /// <summary>
    /// Deltas under 10 ms keep one decimal and larger ones none, so 3.46 shows as "3.5" and 12.7 as
    /// "13".
    /// </summary>
    public static readonly IValueConverter Delta = new FuncValueConverter<double, string>(d => d.ToString(d < 10 ? "0.0" : "0", CultureInfo.InvariantCulture));
    public static readonly IValueConverter DirText = new FuncValueConverter<Frame?, string>(f => f?.DirText ?? "");
    public static readonly IValueConverter IsNotNull = new FuncValueConverter<object?, bool>(o => o != null);
    /// <summary>
    /// Shows at most the first 32 bytes as uppercase hex pairs and appends an ellipsis when the
    /// frame is longer.
    /// </summary>
    public static readonly IValueConverter HexPreview = new FuncValueConverter<Frame?, string>(f =>
        f == null ? "" : string.Join(' ', f.Bytes.Take(32).Select(b => b.ToString("X2"))) + (f.Bytes.Length > 32 ? " …" : ""));
}

public static class StatusConverters
{
    public static readonly IValueConverter IsWarning = new FuncValueConverter<FrameStatus, bool>(s => s == FrameStatus.Warning);
    public static readonly IValueConverter IsError = new FuncValueConverter<FrameStatus, bool>(s => s == FrameStatus.Error);
    /// <summary>
    /// Anything that is not Tx, a null frame included, gets the receive colour.
    /// </summary>
    public static readonly IValueConverter DirBrush = new FuncValueConverter<Frame?, IBrush>(f =>
        Ui.Brush(f?.Direction == FrameDirection.Tx ? "FbBlue" : "FbRx"));
    /// <summary>
    /// Errors get red and warnings amber; Ok and a null frame fall through to the blue default.
    /// </summary>
    public static readonly IValueConverter TagBackground = new FuncValueConverter<Frame?, IBrush>(f =>
        Ui.Brush(f?.Status switch { FrameStatus.Error => "FbRedTint", FrameStatus.Warning => "FbAmberTint", _ => "FbBlueTint" }));
    public static readonly IValueConverter TagForeground = new FuncValueConverter<Frame?, IBrush>(f =>
        Ui.Brush(f?.Status switch { FrameStatus.Error => "FbRed", FrameStatus.Warning => "FbAmber", _ => "FbBlueOn" }));
}

public static class MiscConverters
{
    public static readonly IValueConverter TrueGate = new GateConverter(true);
    public static readonly IValueConverter FalseGate = new GateConverter(false);
    public static readonly IValueConverter ChecksumLabel = new FuncValueConverter<ChecksumMode, string>(m => m switch
    {
        ChecksumMode.Crc16 => "CRC-16 (Modbus)",
        ChecksumMode.Lrc => "LRC (Modbus ASCII)",
        _ => "No checksum",
    });
    public static readonly IValueConverter ProbeFcLabel = new FuncValueConverter<ScanProbe?, string>(p => p?.Label ?? "");
    public static readonly IValueConverter TimeoutLabel = new FuncValueConverter<int, string>(ms => ms + " ms");

    /// <summary>Checked when the flag equals its side; checking it sets the flag to that side.</summary>
    private sealed class GateConverter(bool side) : IValueConverter
    {
        /// <summary>
        /// Any value that is not a bool, including null, reads as unchecked.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is bool b && b == side;

        /// <summary>
        /// Only a true value writes back. Unchecking returns DoNothing and leaves the source alone,
        /// so the flag is set by whichever side gets checked.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is true ? side : BindingOperations.DoNothing;
    }
}

/// <summary>A field kind's brush (FbField*), or with Tint its pale tint.</summary>
public sealed class FieldKindBrushConverter : IValueConverter
{
    /// <summary>
    /// Picks the pale tint keys instead of the full field colours.
    /// </summary>
    public bool Tint { get; set; }

    /// <summary>
    /// A value that is not a FieldKind, such as null, falls to the data keys. Crc reuses the shared
    /// red and red tint.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Ui.Brush((value as FieldKind?) switch
        {
            FieldKind.Addr => Tint ? "FbAddrTint" : "FbFieldAddr",
            FieldKind.Func => Tint ? "FbFuncTint" : "FbFieldFunc",
            FieldKind.Len => Tint ? "FbLenTint" : "FbFieldLen",
            FieldKind.Crc => Tint ? "FbRedTint" : "FbRed",
            _ => Tint ? "FbAsh" : "FbFieldData",
        });

    /// <summary>
    /// One-way only.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
