/*
 * Shows a title and message in a themed window, chaining to the parameterless constructor so the
 * named text blocks exist before they are filled.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Fieldbench.App.Views;

/// <summary>Fixed-size, app-themed message window (replaces ugly OS dialogs).</summary>
public partial class MessageWindow : Window
{
    public MessageWindow() => InitializeComponent();

    public MessageWindow(string title, string message) : this()
    {
        Title = title;
        // The null-forgiving lookups assume the layout defines both TitleText and MessageText.
        this.FindControl<TextBlock>("TitleText")!.Text = title;
        this.FindControl<TextBlock>("MessageText")!.Text = message;
    }

    private void OnOk(object? sender, RoutedEventArgs e) => Close();
}
