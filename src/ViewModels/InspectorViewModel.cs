/*
 * Backs the byte inspector. Show takes a frame and lays out one cell per byte, tagged with the
 * field covering it, and one row per decoded field with the bytes it spans. With no decoded
 * fields, every byte is plain data and HasNoLens is set.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Fieldbench.Core.Lenses;

namespace Fieldbench.App.ViewModels;

/// <summary>
/// One hex cell, with the kind of field it belongs to and a tooltip naming that field.
/// </summary>
public sealed record ByteCellViewModel(FieldKind Kind, string Tip, string Label);

public sealed record FieldRowViewModel(FieldKind Kind, string Name, string Raw, string Value, bool IsInvalid);

/// <summary>The byte inspector: the selected frame byte by byte and field by field.</summary>
public partial class InspectorViewModel : ObservableObject
{
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasSelection), nameof(HasNoSelection))]
    private Frame? _frame;

    [ObservableProperty] private string _frameLabel = "";
    [ObservableProperty] private IReadOnlyList<ByteCellViewModel> _bytes = new List<ByteCellViewModel>();
    [ObservableProperty] private IReadOnlyList<FieldRowViewModel> _fields = new List<FieldRowViewModel>();
    [ObservableProperty] private string _rawHex = "";
    [ObservableProperty] private bool _hasNoLens;

    public bool HasSelection => Frame != null;
    public bool HasNoSelection => Frame == null;

    /// <summary>Shows a frame; under the raw lens (or a frame the lens could not read) only its hex.</summary>
    public void Show(Frame? frame, bool raw)
    {
        // Set first, so HasSelection and HasNoSelection notify before the content fills in.
        Frame = frame;
        if (frame == null)
        {
            FrameLabel = "";
            Bytes = new List<ByteCellViewModel>();
            Fields = new List<FieldRowViewModel>();
            RawHex = "";
            HasNoLens = false;
            return;
        }
        FrameLabel = $"#{frame.Index} · {frame.DirText} · {frame.Bytes.Length} B";
        var fields = raw ? new List<FrameField>() : frame.Fields.ToList();
        HasNoLens = fields.Count == 0;
        RawHex = frame.Hex;
        Bytes = frame.Bytes.Select((b, i) =>
        {
            // A byte takes the first field whose span [Offset, Offset+Length) holds it. Uncovered
            // bytes get a "byte i" tip and the Data kind.
            var field = fields.FirstOrDefault(f => i >= f.Offset && i < f.Offset + f.Length);
            return new ByteCellViewModel(field?.Kind ?? FieldKind.Data, field == null ? $"byte {i}" : $"{field.Name}: {field.Value}", b.ToString("X2"));
        }).ToList();
        // The raw column is the field's bytes in hex. For example, Offset 1 and Length 2 over 01
        // 03 00 0A give "03 00".
        Fields = fields.Select(f => new FieldRowViewModel(f.Kind, f.Name,
            string.Join(' ', frame.Bytes.Skip(f.Offset).Take(f.Length).Select(b => b.ToString("X2"))), f.Value, f.IsInvalid)).ToList();
    }
}
