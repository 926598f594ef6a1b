using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace Fieldbench.App.ViewModels;

/// <summary>The few things view models take from the running app: the UI thread and its resources.</summary>
public static class Ui
{
    /// <summary>Runs an action on the UI thread; tests may run it in place.</summary>
    public static Action<Action> Post { get; set; } = a => Dispatcher.UIThread.Post(a);

    /// <summary>The app's string for an L.* key, or the key's own name when no app holds it.</summary>
    public static string Text(string key) =>
        Application.Current?.TryFindResource(key, out var v) == true && v is string s ? s : key[2..];

    /// <summary>Where captures and exports go: the user's documents folder (home where there is none).</summary>
    public static string DocumentsFolder => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) is { Length: > 0 } docs
            ? docs : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Fieldbench");

    public static IBrush Brush(string key) =>
        Application.Current?.TryFindResource(key, Application.Current.ActualThemeVariant, out var v) == true && v is IBrush b ? b : Brushes.Gray;
}

/// <summary>The windows a view model asks for; the main window shows them.</summary>
public interface IDialogService
{
    void ShowNewConnection(NewConnectionViewModel vm);
    void ShowScan(ScanViewModel vm);
    void ShowImport(ImportReviewViewModel vm);
    void ShowMessage(string title, string message);
}
