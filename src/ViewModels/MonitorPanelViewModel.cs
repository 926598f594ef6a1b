namespace Fieldbench.App.ViewModels;

/// <summary>The Monitor role: listens, and sends by hand from its Send tab.</summary>
public sealed class MonitorPanelViewModel
{
    public MonitorPanelViewModel(SendPanelViewModel send) => Send = send;

    public SendPanelViewModel Send { get; }
}
