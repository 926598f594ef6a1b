using Avalonia.Controls;

namespace Fieldbench.App.Views;

/// <summary>
/// Monitor panel with a Send tab that hosts the send panel.
/// </summary>
public partial class MonitorPanelView : UserControl
{
    /// <summary>
    /// The hosted send panel gets the view model's Send property as its DataContext.
    /// </summary>
    public MonitorPanelView() => InitializeComponent();
}
