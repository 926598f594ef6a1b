using Avalonia.Controls;
using Fieldbench.App.ViewModels;
using Fieldbench.Core.Lenses;

namespace Fieldbench.App.Views;

/// <summary>
/// The session lens's chart panel: a live data plot.
/// Clicking a marker jumps the source's timeline cursor.
/// </summary>
public partial class ChartPanelView : UserControl
{
    public ChartPanelView()
    {
        InitializeComponent();
        // Runs after InitializeComponent, which creates "Plot".
        var plot = this.FindControl<Controls.FieldChart>("Plot");
        // DataContext is read on each click, so a later view model still gets the jumps.
        if (plot != null)
            plot.MarkerClicked += frame =>
                (DataContext as ChartPanelViewModel)?.JumpToFrameCommand.Execute(frame);
    }
}
