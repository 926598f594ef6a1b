/*
 * Main window that also acts as the session's dialog service. It creates the SessionViewModel with
 * itself as the IDialogService. Each Show method opens the matching window modally over it, with
 * the given view model as that window's DataContext.
 */
using Avalonia.Controls;
using Fieldbench.App.ViewModels;

namespace Fieldbench.App.Views;

/// <summary>The session window: toolbar, timeline and role panel, inspector and assistant, status bar.</summary>
public partial class MainWindow : Window, IDialogService
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new SessionViewModel(this);
    }

    /// <summary>
    /// The ShowDialog task is not awaited, so these methods return as soon as the dialog opens.
    /// </summary>
    public void ShowNewConnection(NewConnectionViewModel vm) => new NewConnectionWindow { DataContext = vm }.ShowDialog(this);

    public void ShowScan(ScanViewModel vm) => new ScanWindow { DataContext = vm }.ShowDialog(this);

    public void ShowImport(ImportReviewViewModel vm) => new ImportReviewWindow { DataContext = vm }.ShowDialog(this);

    public void ShowMessage(string title, string message) => new MessageWindow(title, message).ShowDialog(this);
}
