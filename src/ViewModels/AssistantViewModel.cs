/*
 * Backs the AI explain panel. Explain gathers the timeline's selected frames, or else the single
 * selected frame. ExplainAsync turns each into an AiFrame and sends them with a question to the
 * AiGatewayClient. The answer fills the observable summary, causes, checks, notes, model label and
 * trial count. A gateway failure sets ErrorText instead; HasAnswer and ErrorText drive IsIdle and
 * HasError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fieldbench.Core.Ai;
using Fieldbench.Core.Lenses;

namespace Fieldbench.App.ViewModels;

public sealed record AiCauseRow(string Code, string Label, string ValueText, double Fraction);

public sealed record AiCheckRow(string Code, string Label, string ValueText);

/// <summary>A note on one field: the field as its code, the note as its label.</summary>
public sealed record FieldNoteViewModel(string Code, string Label, string ValueText = "");

/// <summary>The AI EXPLAIN panel: asks the gateway to explain frames and shows its answer.</summary>
public partial class AssistantViewModel : ObservableObject
{
    private readonly SessionViewModel _session;

    public AssistantViewModel(SessionViewModel session, AiGatewayClient? client = null)
    {
        _session = session;
        // With no client given, one is made from the environment.
        Client = client ?? AiGatewayClient.FromEnvironment();
    }

    public AiGatewayClient Client { get; set; }

    [ObservableProperty] private string _modelLabel = "";
    /// <summary>
    /// IsIdle is derived from HasAnswer, so a change to it is announced together with HasAnswer.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsIdle))] private bool _hasAnswer;
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private IReadOnlyList<AiCauseRow> _causes = Array.Empty<AiCauseRow>();
    [ObservableProperty] private IReadOnlyList<AiCheckRow> _checks = Array.Empty<AiCheckRow>();
    [ObservableProperty] private IReadOnlyList<FieldNoteViewModel> _notes = Array.Empty<FieldNoteViewModel>();
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasError))] private string? _errorText;
    [ObservableProperty] private string _question = "";
    [ObservableProperty] private string _trialLeft = "—";

    public bool IsIdle => !HasAnswer;
    public bool HasError => ErrorText != null;

    /// <summary>Explains the timeline's selected frames, with the button's request (identify), else the typed question.</summary>
    [RelayCommand]
    private Task Explain(string? ask)
    {
        // A multi-selection comes first, then the single SelectedFrame. With neither, an error
        // text is shown and no request is sent.
        var frames = _session.SelectedFrames.Count > 0 ? _session.SelectedFrames
            : _session.SelectedFrame is { } one ? new[] { one } : Array.Empty<Frame>();
        if (frames.Count == 0)
        {
            ErrorText = Ui.Text("L.AiEmpty");
            return Task.CompletedTask;
        }
        return ExplainAsync(frames, ask);
    }

    /// <summary>
    /// Passes no ask, so the typed question is used if there is one.
    /// </summary>
    public Task ExplainFrameAsync(Frame frame) => ExplainAsync(new[] { frame });

    private async Task ExplainAsync(IReadOnlyList<Frame> frames, string? ask = null)
    {
        // Each frame becomes its time as HH:mm:ss.fff, direction, hex, summary (only when decoded)
        // and status in lower case.
        var request = frames.Select(f => new AiFrame(f.Timestamp.ToString("HH:mm:ss.fff"),
            f.DirText, f.Hex,
            f.IsDecoded ? f.Summary : null, f.Status.ToString().ToLowerInvariant())).ToList();
        try
        {
            // The button's ask comes first; otherwise the trimmed Question, or null when Question
            // is blank.
            var answer = await Client.ExplainAsync(request, ask ?? (string.IsNullOrWhiteSpace(Question) ? null : Question.Trim()));
            ModelLabel = answer.Model;
            Summary = answer.Summary;
            Causes = answer.Causes.Select(c => new AiCauseRow(c.Code, c.Label, c.ValueText, c.Fraction)).ToList();
            Checks = answer.Checks.Select(c => new AiCheckRow(c.Code, c.Label, c.ValueText)).ToList();
            Notes = answer.Notes.Select(n => new FieldNoteViewModel(n.Field, n.Text)).ToList();
            TrialLeft = answer.TrialLeft.ToString();
            // A successful answer clears any earlier error.
            ErrorText = null;
            HasAnswer = true;
        }
        catch (AiGatewayException e)
        {
            // Only AiGatewayException is caught. QuotaOut shows the quota message and sets the
            // trial count to 0; any other failure shows the offline message. The fields from an
            // earlier answer are left as they were.
            ErrorText = Ui.Text(e.Failure == AiFailure.QuotaOut ? "L.AiQuotaOut" : "L.AiOffline");
            if (e.Failure == AiFailure.QuotaOut) TrialLeft = "0";
        }
    }
}
