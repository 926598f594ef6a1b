using Avalonia.Controls;
using Avalonia.Input;

namespace Fieldbench.App.Views;

/// <summary>
/// The session strip under the window chrome. On the left it shows the port and baud settings and the
/// raw/protocol lens switch. Next come the frame-gap setting and the scan, record, clear and pause actions.
/// On the right sit the connection indicator and its label.
/// </summary>
public partial class SessionToolbar : UserControl
{
    public SessionToolbar()
    {
        // Loads the markup, whose bindings are typed against SessionViewModel, so the DataContext
        // should be one.
        InitializeComponent();
    }
}
