/*
 * Turns pasted point-map text into Modbus tags and poll tasks. Extract sends the text to the
 * assistant gateway, builds one row per extracted point and sets the address base from the
 * gateway's suggestion. Each row resolves its address against that base and reports whether it is
 * ready. The owner and its rows share state both ways: rows read BaseIndex and call UpdateCounts
 * whenever they resolve or their Include changes, and a base change re-resolves every row. Import
 * adds the included ready rows to the master panel as tags and covers them with poll tasks built
 * by Segment.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fieldbench.Core.Ai;
using Fieldbench.Core.Modbus;

namespace Fieldbench.App.ViewModels;

/// <summary>One extracted point: what the gateway read, checked against the chosen address base.</summary>
public partial class ImportPointRowViewModel : ObservableObject
{
    /// <summary>
    /// The window's view model: it supplies BaseIndex and is told to recount after each resolve.
    /// </summary>
    private readonly ImportReviewViewModel _owner;

    public ImportPointRowViewModel(ImportReviewViewModel owner, AiPoint point)
    {
        _owner = owner;
        // Assigned to the field, so OnAddressTextChanged does not fire here. The explicit Resolve
        // at the end of the constructor does that work once every other field is set.
        _addressText = point.Address;
        _name = point.Name;
        // The type name is parsed case-insensitively. An unknown name leaves DataType null, which
        // keeps the row out of the ready state whatever its address.
        DataType = Enum.TryParse<DataType>(point.Type, true, out var t) ? t : null;
        Type = point.Type;
        Order = point.Order;
        // A scale of 0 is read as missing and becomes 1, so values are not multiplied to zero.
        Scale = point.Scale == 0 ? 1 : point.Scale;
        Unit = point.Unit;
        Access = point.Access;
        Resolve();
    }

    public DataType? DataType { get; }
    public string Type { get; }
    public string Order { get; }
    public double Scale { get; }
    public string ScaleText => Scale.ToString("0.####", CultureInfo.InvariantCulture);
    public string Unit { get; }
    public string Access { get; }
    public Area Area { get; private set; }
    public ushort WireAddress { get; private set; }
    /// <summary>
    /// A row with no known type counts as one word, so its address can still be range-checked.
    /// </summary>
    public int WordCount => DataType is { } t ? ValueCodec.WordCount(t) : 1;

    [ObservableProperty] private bool _include = true;
    [ObservableProperty] private string _addressText;
    [ObservableProperty] private string _name;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(NeedsReview))] private bool _isReady;
    [ObservableProperty] private bool _addressInvalid;
    [ObservableProperty] private string _statusText = "";

    public bool NeedsReview => !IsReady;

    partial void OnAddressTextChanged(string value) => Resolve();
    partial void OnIncludeChanged(bool value) => _owner.UpdateCounts();

    /// <summary>
    /// Works out the wire address under the chosen base: 1-based addresses carry their area
    /// (40001 = holding 0); 0-based ones are the protocol address, the area taken from the type
    /// and access. An address that fits neither is bad, and the row needs review.
    /// </summary>
    public void Resolve()
    {
        var bits = DataType == Core.Modbus.DataType.Bool;
        var readOnly = Access.Trim().ToUpperInvariant() is "R" or "RO";
        bool ok;
        if (_owner.BaseIndex == 0)
        {
            ok = ModbusAddress.TryParse(AddressText.Trim(), out var area, out var address)
                 && (area is Area.Coils or Area.Discrete) == bits;
            Area = area;
            WireAddress = address;
        }
        else
        {
            // NumberStyles.None accepts digits only, so signs, separators and values above 65535
            // fail.
            ok = ushort.TryParse(AddressText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var address);
            // A Bool point with access "R" goes to discrete inputs and with "RW" to coils. A
            // non-Bool point with "RO" goes to input registers, otherwise to holding registers.
            Area = bits ? (readOnly ? Area.Discrete : Area.Coils) : readOnly ? Area.Input : Area.Holding;
            WireAddress = address;
        }
        // The whole value must fit below the top of the address space. A two-word point at 65535
        // ends at 65536 and fails; at 65534 it passes.
        ok &= WireAddress + WordCount - 1 <= ushort.MaxValue;
        AddressInvalid = !ok;
        // A row is ready only with a good address, a known type and a non-blank name.
        IsReady = ok && DataType != null && Name.Trim().Length > 0;
        StatusText = IsReady ? $"{PollTaskRowViewModel.AreaCode(Area)} {WireAddress}" : Ui.Text("L.NeedReview");
        _owner.UpdateCounts();
    }
}

/// <summary>The Import point map window: paste, extract through the gateway, confirm the base, import.</summary>
public partial class ImportReviewViewModel : ObservableObject
{
    /// <summary>
    /// The per-task register limit that Segment applies; it equals the Modbus limit for a register
    /// read.
    /// </summary>
    public const int MaxRegistersPerTask = 125;
    private readonly MasterPanelViewModel _master;

    public ImportReviewViewModel(MasterPanelViewModel master) => _master = master;

    public ObservableCollection<ImportPointRowViewModel> Rows { get; } = new();

    /// <summary>Raised when the window is to close (after Import or Cancel).</summary>
    public event Action? Completed;

    [ObservableProperty] private string _sourceText = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ExtractLabel))] private bool _hasRows;
    [ObservableProperty] private bool _isExtracting;
    /// <summary>0: 4xxxx, PLC 1-based; 1: 0-based protocol addresses.</summary>
    [ObservableProperty] private int _baseIndex;
    [ObservableProperty] private string _suggestion = "";
    [ObservableProperty] private string _countsText = "";
    [ObservableProperty] private int _importCount;
    [ObservableProperty] private string? _errorText;

    public string ExtractLabel => Ui.Text(HasRows ? "L.ReExtract" : "L.Extract");

    /// <summary>
    /// Rows keep their address text, so switching the base re-reads the same text under the other
    /// rule.
    /// </summary>
    partial void OnBaseIndexChanged(int value)
    {
        foreach (var r in Rows) r.Resolve();
    }

    [RelayCommand]
    private async Task Extract()
    {
        IsExtracting = true;
        try
        {
            var result = await _master.Session.Assistant.Client.ExtractPointsAsync(SourceText);
            ErrorText = null;
            // A gateway suggestion of 1 selects BaseIndex 0 (the 1-based form); anything else
            // selects the 0-based form. BaseIndex is set before the new rows are built because
            // each row resolves against it in its constructor.
            BaseIndex = result.SuggestedBase == 1 ? 0 : 1;
            Suggestion = Ui.Text(result.SuggestedBase == 1 ? "L.Base1" : "L.Base0");
            Rows.Clear();
            foreach (var p in result.Points) Rows.Add(new ImportPointRowViewModel(this, p));
            HasRows = Rows.Count > 0;
            UpdateCounts();
        }
        catch (AiGatewayException e)
        {
            // Only AiGatewayException is caught here. When it is, the previous rows and base stay
            // as they were.
            ErrorText = Ui.Text(e.Failure == AiFailure.QuotaOut ? "L.AiQuotaOut" : "L.AiOffline");
        }
        finally
        {
            IsExtracting = false;
        }
    }

    public void UpdateCounts()
    {
        var ready = Rows.Count(r => r.IsReady);
        // ImportCount counts what Import will add, while the totals text counts every row,
        // included or not.
        ImportCount = Rows.Count(r => r.IsReady && r.Include);
        CountsText = $"{Rows.Count} {Ui.Text("L.PointsExtracted")} · {ready} {Ui.Text("L.Ready")} · {Rows.Count - ready} {Ui.Text("L.NeedReview")}";
    }

    /// <summary>Adds the included ready rows as tags, and poll tasks over each contiguous run.</summary>
    [RelayCommand]
    private void Import()
    {
        var rows = Rows.Where(r => r.Include && r.IsReady).ToList();
        var unit = _master.TargetUnit;
        // All tags go to the panel's current TargetUnit. Word order is parsed case-insensitively
        // and falls back to ABCD. DataType is non-null here because only ready rows are kept.
        foreach (var r in rows)
            _master.AddRow(new RegisterRowViewModel(_master, unit, r.Area, r.WireAddress, r.Name.Trim(), r.DataType!.Value,
                Enum.TryParse<WordOrder>(r.Order, true, out var o) ? o : WordOrder.ABCD, r.Scale, r.Unit));
        // Each segment becomes a task polling every 1000 ms, named by area code and range, such as
        // "HR 0–2".
        foreach (var (area, start, count) in Segment(rows.Select(r => (r.Area, r.WireAddress, r.WordCount))))
            _master.Tasks.Add(new PollTaskRowViewModel(_master, $"{PollTaskRowViewModel.AreaCode(area)} {start}–{start + count - 1}",
                unit, area, start, count, 1000));
        Completed?.Invoke();
    }

    [RelayCommand] private void Cancel() => Completed?.Invoke();

    /// <summary>Splits points into read ranges: one per contiguous run of an area, each at most 125 registers.</summary>
    public static List<(Area Area, ushort Start, ushort Count)> Segment(IEnumerable<(Area Area, ushort Address, int Words)> points)
    {
        var segments = new List<(Area, ushort, ushort)>();
        // Each area is segmented separately, with its points taken in address order. end is
        // exclusive.
        foreach (var group in points.GroupBy(p => p.Area))
        {
            int start = -1, end = -1;
            foreach (var p in group.OrderBy(p => p.Address))
            {
                // A point joins the open run if it starts at or before the run's end (so adjacent
                // or overlapping points merge) and the run would still fit the limit. For example,
                // points HR 0 (1 word), HR 1 (2 words) and HR 10 (1 word) give HR 0 count 3, then
                // HR 10 count 1.
                if (start >= 0 && p.Address <= end && p.Address + p.Words - start <= MaxRegistersPerTask)
                {
                    // Max keeps the existing end when a short point lies inside a longer one
                    // already in the run.
                    end = Math.Max(end, p.Address + p.Words);
                    continue;
                }
                if (start >= 0) segments.Add((group.Key, (ushort)start, (ushort)(end - start)));
                start = p.Address;
                end = p.Address + p.Words;
            }
            if (start >= 0) segments.Add((group.Key, (ushort)start, (ushort)(end - start)));
        }
        return segments;
    }
}
