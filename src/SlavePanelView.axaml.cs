/*
 * Code-behind for a panel where pressing Enter or Escape in a text box bound to a row view model
 * commits or cancels that row's edit.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace Fieldbench.App.Views;

public partial class SlavePanelView : UserControl
{
    public SlavePanelView()
    {
        InitializeComponent();
    }

    private void OnEditKeyDown(object? sender, KeyEventArgs e)
    {
        // Only a text box whose data context is a row view model is handled; other keys are left
        // unhandled so they keep routing.
        if (sender is not TextBox { DataContext: ViewModels.SlaveRowViewModel vm }) return;
        if (e.Key == Key.Enter) { vm.CommitEditCommand.Execute(null); e.Handled = true; }
        else if (e.Key == Key.Escape) { vm.CancelEditCommand.Execute(null); e.Handled = true; }
    }
}
