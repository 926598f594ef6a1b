/*
 * Code-behind for a row bound to a Frame, whose click handler asks the enclosing session's
 * assistant to explain that frame.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Fieldbench.App.ViewModels;
using Fieldbench.Core.Lenses;

namespace Fieldbench.App.Views;

public partial class FrameRow : UserControl
{
    public FrameRow() => InitializeComponent();

    private async void OnAiClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not Frame f) return;
        // If the row has no SessionCenterView ancestor, or that view's DataContext is not a
        // SessionViewModel, the click does nothing.
        var host = this.FindAncestorOfType<SessionCenterView>();
        if (host?.DataContext is SessionViewModel vm)
            await vm.Assistant.ExplainFrameAsync(f);
    }
}
