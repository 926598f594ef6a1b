/*
 * Window that stops its ScanViewModel when closing, and closes itself on the view model's
 * OpenAsMasterRequested event or the OnClose handler.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Fieldbench.App.ViewModels;

namespace Fieldbench.App.Views;

public partial class ScanWindow : Window
{
    public ScanWindow()
    {
        InitializeComponent();
        // Does nothing if DataContext is not a ScanViewModel.
        Closing += (_, _) => (DataContext as ScanViewModel)?.Stop();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is ScanViewModel vm)
                vm.OpenAsMasterRequested += _ => Close();
        };
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
