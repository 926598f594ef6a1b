/*
 * Closes this window when its view model reports completion, wiring this up whenever the data
 * context changes.
 */
using Avalonia.Controls;
using Fieldbench.App.ViewModels;

namespace Fieldbench.App.Views;

public partial class NewConnectionWindow : Window
{
    public NewConnectionWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Any other data context type is ignored.
            if (DataContext is NewConnectionViewModel vm)
                vm.Completed += _ => Close();
        };
    }
}
