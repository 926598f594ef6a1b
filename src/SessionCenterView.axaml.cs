using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Fieldbench.App.ViewModels;
using Fieldbench.Core.Lenses;

namespace Fieldbench.App.Views;

/// <summary>The frame timeline above the session's role panel (Monitor, Master or Slave).</summary>
public partial class SessionCenterView : UserControl
{
    public SessionCenterView()
    {
        InitializeComponent();
        var timeline = this.FindControl<ListBox>("Timeline")!;
        timeline.SelectionChanged += (_, e) =>
        {
            if (DataContext is not SessionViewModel vm) return;
            vm.SelectedFrames = timeline.SelectedItems!.OfType<Frame>().OrderBy(f => f.Index).ToList();
            // The inspector follows the frame last added to the selection.
            if (e.AddedItems.OfType<Frame>().LastOrDefault() is { } added) vm.Inspector.Show(added, vm.IsRawLens);
        };
        DataContextChanged += (_, _) =>
        {
            if (DataContext is SessionViewModel vm)
                vm.PropertyChanged += (_, e) =>
                {
                    // A chart jump selects a frame: bring it into view.
                    if (e.PropertyName == nameof(SessionViewModel.SelectedFrame) && vm.SelectedFrame != null)
                        timeline.ScrollIntoView(vm.SelectedFrame);
                };
        };
    }
}
