/*
 * A Master poll task row. It holds one read target (unit, area, start, count), lets the user edit
 * that target as text, and carries the per-cycle status that the master panel's loop writes. The
 * text is parsed into the target properties on each edit, and the loop skips the task while
 * TargetInvalid is set.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fieldbench.Core.Modbus;

namespace Fieldbench.App.ViewModels;

/// <summary>A poll task: reads one range of one unit at its interval while enabled and connected.</summary>
public partial class PollTaskRowViewModel : ObservableObject
{
    private static readonly Regex TargetPattern = new(@"^@(\d+)\s+(HR|IR|CO|DI)\s+(\d+)(?:\s*[–-]\s*(\d+))?$", RegexOptions.IgnoreCase);
    private readonly MasterPanelViewModel _master;

    public PollTaskRowViewModel(MasterPanelViewModel master, string name, byte unitId, Area area, ushort start, ushort count, int intervalMs)
    {
        _master = master;
        _name = name;
        UnitId = unitId;
        Area = area;
        Start = start;
        Count = count;
        _intervalMs = intervalMs;
        // Set on the field, so the constructor's target is taken as valid without parsing.
        _targetText = FormatTarget();
    }

    public byte UnitId { get; private set; }
    public Area Area { get; private set; }
    public ushort Start { get; private set; }
    public ushort Count { get; private set; }
    public DateTime NextRun { get; set; }

    [ObservableProperty] private string _name;
    [ObservableProperty] private string _targetText;
    [ObservableProperty] private bool _targetInvalid;
    [ObservableProperty] private int _intervalMs;
    [ObservableProperty] private string _lastCycleText = "—";
    [ObservableProperty] private int _errors;
    [ObservableProperty] private bool _isEnabled = true;
    [ObservableProperty] private bool _lastOk;

    public string FormatTarget() => $"@{UnitId} {AreaCode(Area)} {Start}–{Start + Count - 1}";

    public static string AreaCode(Area a) => a switch { Area.Holding => "HR", Area.Input => "IR", Area.Coils => "CO", _ => "DI" };

    /// <summary>Reads a target such as "@1 HR 0–9"; a text that does not parse is marked and left unapplied.</summary>
    partial void OnTargetTextChanged(string value)
    {
        var m = TargetPattern.Match(value.Trim());
        // The unit must fit a byte and the start a ushort.
        TargetInvalid = !m.Success || !byte.TryParse(m.Groups[1].Value, out _) || !ushort.TryParse(m.Groups[3].Value, out _);
        if (TargetInvalid) return;
        var start = ushort.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
        var end = m.Groups[4].Success ? int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture) : start;
        // Ranges are inclusive and span at most 2000 items: "@2 co 5" reads one coil at 5, and "@1
        // HR 10–5" is rejected.
        if (end < start || end - start >= 2000) { TargetInvalid = true; return; }
        // Only a valid text replaces the target; an invalid one leaves the last valid target in
        // force.
        UnitId = byte.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        Area = m.Groups[2].Value.ToUpperInvariant() switch { "HR" => Area.Holding, "IR" => Area.Input, "CO" => Area.Coils, _ => Area.Discrete };
        Start = start;
        Count = (ushort)(end - start + 1);
    }

    [RelayCommand] private void Remove() => _master.Tasks.Remove(this);
}
