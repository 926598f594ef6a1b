/*
 * Code-behind for a panel whose Enter-key handler runs the send command of a SendPanelViewModel
 * data context, ignoring other keys and contexts.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Fieldbench.App.ViewModels;

namespace Fieldbench.App.Views;

public partial class SendPanelView : UserControl
{
    public SendPanelView()
    {
        InitializeComponent();
    }

    private void OnPayloadKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && DataContext is SendPanelViewModel vm)
        {
            vm.SendCommand.Execute(null);
            // Marking the event handled keeps Enter from reaching later routed-event handlers.
            e.Handled = true;
        }
    }
}
