/*
 * Holds the chart tab's data: one ChartChannelViewModel for each non-Bool register row of the
 * master panel, each keeping its samples in arrival order. AddSample appends a row's current value
 * unless the chart is paused. Range and InWindow pick the time span to draw, and WriteCsv exports
 * that span. Revision is incremented on each change that needs a redraw, so the view can watch
 * that one property.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fieldbench.Core.Lenses;
using Fieldbench.Core.Modbus;

namespace Fieldbench.App.ViewModels;

/// <summary>One polled value and the reply frame it came from.</summary>
public sealed record ChartSample(DateTime Time, double Value, Frame? Frame);

public partial class ChartChannelViewModel : ObservableObject
{
    public ChartChannelViewModel(RegisterRowViewModel source, Color color)
    {
        Source = source;
        Color = color;
    }

    public RegisterRowViewModel Source { get; }
    public Color Color { get; }
    public string Label => Source.Tag;
    public string Unit => Source.Unit;
    public List<ChartSample> Samples { get; } = new();

    [ObservableProperty] private string _value = "—";
}

/// <summary>The Master panel's Chart tab: one channel a numeric tag, sampled at each poll.</summary>
public partial class ChartPanelViewModel : ObservableObject
{
    /// <summary>
    /// Six colors used in turn. A new channel takes the color at the current channel count modulo
    /// 6, so the seventh channel reuses the first color.
    /// </summary>
    private static readonly Color[] Palette =
        { Color.Parse("#3E6AE1"), Color.Parse("#1FA463"), Color.Parse("#D9870A"), Color.Parse("#8A56D6"), Color.Parse("#D9342B"), Color.Parse("#00B386") };
    private readonly MasterPanelViewModel _master;

    public ChartPanelViewModel(MasterPanelViewModel master) => _master = master;

    public ObservableCollection<ChartChannelViewModel> Channels { get; } = new();

    [ObservableProperty] private ChartWindow _window = ChartWindow.Sixty;
    [ObservableProperty] private bool _isPaused;
    [ObservableProperty] private int _revision;

    /// <summary>The folder CSV exports go to (the user's documents).</summary>
    public string ExportFolder { get; set; } = Ui.DocumentsFolder;

    /// <summary>
    /// A new window changes only what is drawn, so a redraw is all it needs.
    /// </summary>
    partial void OnWindowChanged(ChartWindow value) => Revision++;

    /// <summary>Keeps one channel for each numeric register tag.</summary>
    public void SyncChannels()
    {
        // Channels whose row is gone are dropped first, then one is added for each new non-Bool
        // row. ToList copies each selection so Channels can change inside the loop.
        foreach (var c in Channels.Where(c => !_master.Rows.Contains(c.Source)).ToList()) Channels.Remove(c);
        foreach (var row in _master.Rows.Where(r => r.Type != DataType.Bool && Channels.All(c => c.Source != r)).ToList())
            Channels.Add(new ChartChannelViewModel(row, Palette[Channels.Count % Palette.Length]));
        Revision++;
    }

    public void AddSample(RegisterRowViewModel row, Frame? frame, DateTime? time = null)
    {
        var channel = Channels.FirstOrDefault(c => c.Source == row);
        // The sample is skipped when the row has no channel, the chart is paused, or the row has
        // no value.
        if (channel == null || IsPaused || row.Value is not { } value) return;
        // Uses the current time when no time is given.
        channel.Samples.Add(new ChartSample(time ?? DateTime.Now, value, frame));
        channel.Value = row.ValueText;
        Revision++;
    }

    /// <summary>The time span drawn: the window back from the newest sample, or everything.</summary>
    public (DateTime From, DateTime To) Range()
    {
        // Each channel's samples are appended in time order: its first and last bound it.
        var sampled = Channels.Where(c => c.Samples.Count > 0).ToList();
        // The span ends at the newest sample of any channel, or at the current time when nothing
        // has been sampled.
        var to = sampled.Count > 0 ? sampled.Max(c => c.Samples[^1].Time) : DateTime.Now;
        // For example, with the newest sample at 10:00:30, Sixty gives 09:59:30 to 10:00:30;
        // windows other than Sixty and TenMin start at the oldest sample.
        var from = Window switch
        {
            ChartWindow.Sixty => to.AddSeconds(-60),
            ChartWindow.TenMin => to.AddMinutes(-10),
            _ => sampled.Count > 0 ? sampled.Min(c => c.Samples[0].Time) : to,
        };
        return (from, to);
    }

    public IEnumerable<ChartSample> InWindow(ChartChannelViewModel channel)
    {
        var (from, to) = Range();
        // Range is worked out again on every call.
        return channel.Samples.Where(s => s.Time >= from && s.Time <= to);
    }

    [RelayCommand]
    private void TogglePause() => IsPaused = !IsPaused;

    /// <summary>Writes the samples in the window as CSV: a time column, then one column a channel.</summary>
    [RelayCommand]
    private void ExportCsv()
    {
        var path = WriteCsv();
        // Shows the written path only when the session has a dialog service.
        _master.Session.Dialogs?.ShowMessage(Ui.Text("L.ExportCsv"), path);
    }

    public string WriteCsv()
    {
        // Keyed and sorted by time, so samples from several channels at the same instant share one
        // row. Cells with no sample stay null and are written empty.
        var rows = new SortedDictionary<DateTime, string?[]>();
        for (var i = 0; i < Channels.Count; i++)
            foreach (var s in InWindow(Channels[i]))
            {
                if (!rows.TryGetValue(s.Time, out var cells)) rows[s.Time] = cells = new string?[Channels.Count];
                // Formats each value the way the register row formats values of its type.
                cells[i] = RegisterRowViewModel.FormatValue(s.Value, Channels[i].Source.Type);
            }
        // Commas in labels become spaces, so the header keeps one column per channel.
        var csv = new StringBuilder("time," + string.Join(',', Channels.Select(c => c.Label.Replace(',', ' '))) + "\n");
        foreach (var (time, cells) in rows)
            csv.Append(time.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(',').AppendJoin(',', cells).Append('\n');
        Directory.CreateDirectory(ExportFolder);
        // The file name is stamped with the local time to the second.
        var path = Path.Combine(ExportFolder, $"chart-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
        File.WriteAllText(path, csv.ToString());
        return path;
    }

    [RelayCommand]
    private void JumpToFrame(Frame? frame)
    {
        // A sample with no reply frame does nothing.
        if (frame != null) _master.Session.SelectFrame(frame);
    }
}
