/*
 * Ties each tag to words in a SlaveEngine's register map and moves the map's values on over time.
 * A SlaveRowViewModel defines its words when built, encodes writes with ValueCodec and reads them
 * back in Refresh. SlavePanelViewModel owns the engine and every row; Rows holds those of the
 * selected area, sorted by address. The session passes each received request in slave mode to
 * OnRequest, the engine builds the reply and it goes back out through the session. The engine's
 * Written event refreshes the rows covering the written address, and a 200 ms timer calls Tick to
 * advance each row that has a generator.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fieldbench.Core.Lenses;
using Fieldbench.Core.Modbus;
using Fieldbench.Core.Slave;

namespace Fieldbench.App.ViewModels;

/// <summary>One tag of the simulated device: its value lives in the engine's register map.</summary>
public partial class SlaveRowViewModel : ObservableObject
{
    private readonly SlaveEngine _engine;

    public SlaveRowViewModel(SlaveEngine engine, Area area, ushort address, string tag, DataType type = DataType.U16)
    {
        _engine = engine;
        Area = area;
        Address = address;
        _tag = tag;
        // Coil and discrete rows are always Bool, whatever type is passed in.
        Type = area is Area.Coils or Area.Discrete ? DataType.Bool : type;
        // Defines one address per word of the type: a two-word type at 100 defines 100 and 101.
        for (var i = 0; i < ValueCodec.WordCount(Type); i++) engine.Map.Define(area, (ushort)(address + i));
        Refresh();
    }

    public Area Area { get; }
    public ushort Address { get; }
    public DataType Type { get; }
    /// <summary>
    /// Holds the generator parameters; the Sine, Random and Increment properties below read and
    /// write it and refresh GeneratorTip.
    /// </summary>
    public Generator Gen { get; } = new();
    public string AddressText => ModbusAddress.Format(Area, Address);
    public string TypeText => Type.ToString();
    public GeneratorKind[] Generators { get; } = Enum.GetValues<GeneratorKind>();

    [ObservableProperty] private string _tag;
    [ObservableProperty] private double _value;
    [ObservableProperty] private string _valueText = "";
    [ObservableProperty] private string _rawText = "";
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string _editText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasGeneratorParams), nameof(IsSine), nameof(IsRandom), nameof(IsIncrement), nameof(GeneratorTip))]
    private GeneratorKind _generator;

    public bool HasGeneratorParams => Generator != GeneratorKind.None;
    public bool IsSine => Generator == GeneratorKind.Sine;
    public bool IsRandom => Generator == GeneratorKind.Random;
    public bool IsIncrement => Generator == GeneratorKind.Increment;
    public string GeneratorTip => Generator switch
    {
        GeneratorKind.Sine => $"sine {SineMin}–{SineMax}, {SinePeriod} s",
        GeneratorKind.Random => $"random {RandomMin}–{RandomMax}",
        GeneratorKind.Increment => $"+{IncrementStep}/s, wrap {IncrementWrapMin}–{IncrementWrapMax}",
        _ => "",
    };

    public double SineMin { get => Gen.SineMin; set { Gen.SineMin = value; OnPropertyChanged(nameof(GeneratorTip)); } }
    public double SineMax { get => Gen.SineMax; set { Gen.SineMax = value; OnPropertyChanged(nameof(GeneratorTip)); } }
    public double SinePeriod { get => Gen.SinePeriod; set { Gen.SinePeriod = value; OnPropertyChanged(nameof(GeneratorTip)); } }
    public double RandomMin { get => Gen.RandomMin; set { Gen.RandomMin = value; OnPropertyChanged(nameof(GeneratorTip)); } }
    public double RandomMax { get => Gen.RandomMax; set { Gen.RandomMax = value; OnPropertyChanged(nameof(GeneratorTip)); } }
    public double IncrementStep { get => Gen.IncrementStep; set { Gen.IncrementStep = value; OnPropertyChanged(nameof(GeneratorTip)); } }
    public double IncrementWrapMin { get => Gen.IncrementWrapMin; set { Gen.IncrementWrapMin = value; OnPropertyChanged(nameof(GeneratorTip)); } }
    public double IncrementWrapMax { get => Gen.IncrementWrapMax; set { Gen.IncrementWrapMax = value; OnPropertyChanged(nameof(GeneratorTip)); } }

    /// <summary>
    /// Keeps the generator's kind in step with the selection that Tick filters on.
    /// </summary>
    partial void OnGeneratorChanged(GeneratorKind value) => Gen.Kind = value;

    /// <summary>The generator's unrounded value, so slow steps add up on integer types.</summary>
    public double? Generated { get; set; }

    /// <summary>Writes a value into the map (encoded by the tag's type).</summary>
    public void SetValue(double value)
    {
        // A manual write drops the unrounded value, so a running generator carries on from the
        // stored value; Tick sets it again after its own SetValue.
        Generated = null;
        // Bool writes one word, 1 for any non-zero value, so 0.2 stores 1; other types are encoded
        // in ABCD word order.
        var words = Type == DataType.Bool ? new[] { (ushort)(value != 0 ? 1 : 0) } : ValueCodec.Encode(value, Type, WordOrder.ABCD);
        for (var i = 0; i < words.Length; i++) _engine.Map.Set(Area, (ushort)(Address + i), words[i]);
        Refresh();
    }

    /// <summary>Reads the value back from the map (after a master's write, say).</summary>
    public void Refresh()
    {
        var words = new ushort[ValueCodec.WordCount(Type)];
        // The TryGet result is ignored, so a word the map does not return stays 0.
        for (var i = 0; i < words.Length; i++) _engine.Map.TryGet(Area, (ushort)(Address + i), out words[i]);
        // A Bool row's value is its word as stored.
        Value = Type == DataType.Bool ? words[0] : ValueCodec.Decode(words, Type, WordOrder.ABCD);
        ValueText = RegisterRowViewModel.FormatValue(Value, Type);
        // Each word shows as four hex digits, so 31 shows as 001F.
        RawText = string.Join(' ', words.Select(w => w.ToString("X4")));
    }

    [RelayCommand]
    private void BeginEdit()
    {
        // Up to three decimals with a dot, whatever the user's culture.
        EditText = Value.ToString("0.###", CultureInfo.InvariantCulture);
        IsEditing = true;
    }

    [RelayCommand]
    private void CommitEdit()
    {
        // Text that does not parse leaves the editor open with the text as typed.
        if (!RegisterRowViewModel.TryParseValue(EditText, Type, out var value)) return;
        SetValue(value);
        IsEditing = false;
    }

    [RelayCommand] private void CancelEdit() => IsEditing = false;
}

/// <summary>The Slave role: one simulated device (unit 1) answering the master on the connection.</summary>
public partial class SlavePanelViewModel : ObservableObject
{
    private readonly SessionViewModel _session;
    private readonly Random _random = new();
    /// <summary>
    /// Time base for the generators: Tick passes the seconds elapsed since this.
    /// </summary>
    private readonly DateTime _started = DateTime.Now;
    private DateTime _lastTick = DateTime.Now;

    public SlavePanelViewModel(SessionViewModel session)
    {
        _session = session;
        // The handler is posted to the UI thread; it refreshes each row whose words include the
        // address, so a two-word row at 100 refreshes on writes to 100 or 101.
        Engine.Written += (area, address) => Ui.Post(() =>
        {
            foreach (var row in AllRows.Where(r => r.Area == area && address >= r.Address && address < r.Address + ValueCodec.WordCount(r.Type)))
                row.Refresh();
        });
        DispatcherTimer.Run(() => { Tick(); return true; }, TimeSpan.FromMilliseconds(200));
    }

    public SlaveEngine Engine { get; } = new();
    public ObservableCollection<SlaveRowViewModel> AllRows { get; } = new();
    public ObservableCollection<SlaveRowViewModel> Rows { get; } = new();

    [ObservableProperty] private Area _area = Area.Holding;

    partial void OnAreaChanged(Area value) => ShowArea();

    private void ShowArea()
    {
        Rows.Clear();
        // Rows of the selected area, ordered by address whatever order they were added in.
        foreach (var r in AllRows.Where(r => r.Area == Area).OrderBy(r => r.Address)) Rows.Add(r);
    }

    [RelayCommand]
    private void AddTag() => AddRow(new SlaveRowViewModel(Engine, Area, Engine.Map.NextFree(Area), "Tag " + (AllRows.Count + 1)));

    public SlaveRowViewModel AddRow(SlaveRowViewModel row)
    {
        AllRows.Add(row);
        ShowArea();
        return row;
    }

    /// <summary>Answers a request addressed to this device; the reply leaves as a TX frame.</summary>
    public void OnRequest(Frame frame)
    {
        // IsTcp selects the framing the engine handles; a null reply means nothing is sent.
        var reply = Engine.Handle(frame.Bytes, _session.IsTcp);
        // The empty continuation lets a failed reply send end quietly, with no error shown.
        if (reply != null) _ = _session.SendAsync(reply).ContinueWith(_ => { });
    }

    /// <summary>Moves each generated value on by the time since the last tick.</summary>
    public void Tick()
    {
        var now = DateTime.Now;
        // Seconds since the previous tick; the first tick measures from construction.
        var dt = (now - _lastTick).TotalSeconds;
        _lastTick = now;
        foreach (var row in AllRows.Where(r => r.Generator != GeneratorKind.None))
        {
            // Next starts from the unrounded Generated when set, otherwise from the value read
            // back from the map.
            var next = row.Gen.Next(row.Generated ?? row.Value, (now - _started).TotalSeconds, dt, _random);
            row.SetValue(next);
            // Set after SetValue, because SetValue clears it.
            row.Generated = next;
        }
    }
}
