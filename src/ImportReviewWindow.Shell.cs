/*
 * Dialog for reviewing import rows: RowList shows each ImportPointRowViewModel with a point row
 * control. The window closes when its ImportReviewViewModel raises Completed.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Fieldbench.App.ViewModels;

namespace Fieldbench.App.Views;

public partial class ImportReviewWindow
{
    public ImportReviewWindow()
    {
        InitializeComponent();
        this.FindControl<ItemsControl>("RowList")!.ItemTemplate =
            new FuncDataTemplate<ImportPointRowViewModel>((_, _) => (Control)XamlContextFactory.BuildPointRow(null!));
        // Import and Cancel both close the window.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is ImportReviewViewModel vm)
                vm.Completed += Close;
        };
    }
}
