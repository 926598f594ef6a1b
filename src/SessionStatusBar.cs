/*
 * Code-behind for an Avalonia user control whose content is defined in XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Fieldbench.App.ViewModels;

namespace Fieldbench.App.Views;

public partial class SessionStatusBar : UserControl
{
    public SessionStatusBar()
    {
        // Loads this type's XAML, building the control's child elements at construction.
        AvaloniaXamlLoader.Load(this);
    }
}
