/*
 * A master tag row. It has a fixed location and decoding settings, plus the last value, raw words
 * and a short trend, all fed by poll replies through Update. Read failures arrive through Fail.
 * CommitEdit parses the edited text and writes it via the master panel, showing any write error on
 * the row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fieldbench.Core.Modbus;

namespace Fieldbench.App.ViewModels;

/// <summary>One register tag of the master: where it lives, how to read it, and its last value.</summary>
public partial class RegisterRowViewModel : ObservableObject
{
    private const int TrendLength = 40;
    private readonly MasterPanelViewModel _master;
    /// <summary>
    /// Holds a parse error from the last commit. Update restores ErrorText to it, so it outlives
    /// polls, while read and write errors are cleared by the next good read.
    /// </summary>
    private string? _editError;

    public RegisterRowViewModel(MasterPanelViewModel master, byte unitId, Area area, ushort address, string tag,
        DataType type = DataType.U16, WordOrder order = WordOrder.ABCD, double scale = 1, string unit = "")
    {
        _master = master;
        UnitId = unitId;
        Area = area;
        Address = address;
        _tag = tag;
        // Coil and discrete tags are always Bool, whatever type is passed in.
        Type = area is Area.Coils or Area.Discrete ? DataType.Bool : type;
        Order = order;
        Scale = scale;
        Unit = unit;
    }

    public byte UnitId { get; }
    public Area Area { get; }
    public ushort Address { get; }
    public DataType Type { get; }
    public WordOrder Order { get; }
    public double Scale { get; }
    public string Unit { get; }
    public int WordCount => ValueCodec.WordCount(Type);
    public string AddressText => ModbusAddress.Format(Area, Address);
    /// <summary>
    /// Two-word types also show their word order.
    /// </summary>
    public string TypeText => WordCount == 2 ? $"{Type} {Order}" : Type.ToString();
    public bool IsWritable => Area is Area.Holding or Area.Coils;
    public string AccessText => IsWritable ? "R/W" : "R";

    [ObservableProperty] private string _tag;
    [ObservableProperty] private string _valueText = "—";
    [ObservableProperty] private string _rawText = "";
    [ObservableProperty] private string? _errorText;
    [ObservableProperty] private IReadOnlyList<double> _trend = Array.Empty<double>();
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string _editText = "";

    /// <summary>The last engineering value read, if any.</summary>
    public double? Value { get; private set; }

    /// <summary>Takes this tag's words (or bit, as 0/1) from a poll reply.</summary>
    public void Update(ReadOnlySpan<ushort> words)
    {
        // A bit is taken as its 0/1 word with no scaling. Other types are decoded with their word
        // order, then scaled to engineering units.
        var value = Type == DataType.Bool ? words[0] : ValueCodec.ToEngineering(ValueCodec.Decode(words, Type, Order), Scale);
        Value = value;
        ValueText = FormatValue(value, Type);
        RawText = string.Join(' ', words.ToArray().Select(w => w.ToString("X4")));
        ErrorText = _editError;
        // A new array each time, so the binding sees a changed value. It keeps the latest 40
        // samples.
        Trend = Trend.Append(value).TakeLast(TrendLength).ToArray();
    }

    public void Fail(string error) => ErrorText = error;

    [RelayCommand]
    private void BeginEdit()
    {
        // Input and discrete tags can't be edited.
        if (!IsWritable) return;
        _editError = null;
        // Seeds the editor with up to three decimals, so 12.34567 shows as "12.346". A tag never
        // read starts empty.
        EditText = Value?.ToString("0.###", CultureInfo.InvariantCulture) ?? "";
        IsEditing = true;
    }

    [RelayCommand]
    private async Task CommitEdit()
    {
        if (!TryParseValue(EditText, Type, out var value))
        {
            // Shown on the row (its warning mark) until the row is edited again; nothing is written.
            ErrorText = _editError = "Not a number: " + EditText.Trim();
            IsEditing = false;
            return;
        }
        // The editor closes before the write is awaited. The write's error, or null on success,
        // then replaces ErrorText.
        IsEditing = false;
        ErrorText = await _master.WriteAsync(this, value);
    }

    [RelayCommand] private void CancelEdit() => IsEditing = false;

    /// <summary>A value as the tables show it: ON/OFF for bits, else the number.</summary>
    public static string FormatValue(double value, DataType type) =>
        type == DataType.Bool ? (value != 0 ? "ON" : "OFF") : value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Reads an edited value: a number, or ON/OFF for bits.</summary>
    public static bool TryParseValue(string text, DataType type, out double value)
    {
        text = text.Trim();
        if (type == DataType.Bool && (text.Equals("on", StringComparison.OrdinalIgnoreCase) || text.Equals("off", StringComparison.OrdinalIgnoreCase)))
        {
            // For Bool, "on" and "off" are accepted in any case. Numbers also work, and any
            // non-zero value writes ON.
            value = text.Equals("on", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            return true;
        }
        // Uses the invariant culture without thousands separators: "1.5" and "1e3" parse, "1,5"
        // does not.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
