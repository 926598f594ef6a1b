/*
 * Opens the real windows and views on the headless platform and checks what they show. MainWindow
 * must contain its four named parts and the visible strings of its empty state. Every other window
 * and panel is shown with view models taken from one SessionViewModel or created fresh. Finally,
 * the master panel's tab radio buttons are checked against SelectedTab.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Fieldbench.App.ViewModels;
using Fieldbench.App.Views;
using Xunit;

namespace Fieldbench.Tests;

public class ViewTests
{
    [AvaloniaFact]
    public void MainWindowShowsItsFourPartsWithTheirStrings()
    {
        var window = new MainWindow();
        // Show makes the window build its visual tree, which the searches below walk.
        window.Show();
        Assert.NotNull(window.FindControl<SessionToolbar>("Toolbar"));
        Assert.NotNull(window.FindControl<SessionStatusBar>("StatusBar"));
        Assert.NotNull(window.FindControl<SessionSideView>("SideView"));
        Assert.NotNull(window.FindControl<SessionCenterView>("CenterView"));
        // Only effectively visible text blocks are collected, so strings inside hidden parts do
        // not match.
        var texts = window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Contains("No connection", texts);
        Assert.Contains("Create a connection to start capturing.", texts);
        Assert.Contains("Select a frame to inspect.", texts);
        Assert.Contains("AI EXPLAIN", texts);
        // A seg-item got its template, with the part its :checked style reaches.
        Assert.Contains(window.GetVisualDescendants().OfType<Border>(), b => b.Name == "segBg");
    }

    [AvaloniaFact]
    public void EveryOtherWindowAndPanelOpens()
    {
        // A session created without dialogs supplies the child view models that the panels bind
        // to.
        var session = new SessionViewModel();
        new NewConnectionWindow { DataContext = new NewConnectionViewModel() }.Show();
        new ScanWindow { DataContext = new ScanViewModel(session) }.Show();
        new ImportReviewWindow { DataContext = new ImportReviewViewModel(session.Master) }.Show();
        new MessageWindow("Title", "Message").Show();
        var master = new MasterPanelView { DataContext = session.Master };
        foreach (var view in new Control[] { new MonitorPanelView { DataContext = session.Monitor }, master,
                     new SlavePanelView { DataContext = session.Slave }, new ChartPanelView { DataContext = session.Master.Chart },
                     new SendPanelView { DataContext = session.Send } })
            new Window { Content = view }.Show();
        // Each of the four tab indices must check the radio at that position in the mtab group.
        for (var tab = 0; tab < 4; tab++)
        {
            session.Master.SelectedTab = tab;
            var tabs = master.GetLogicalDescendants().OfType<RadioButton>().Where(r => r.GroupName == "mtab").ToList();
            Assert.Equal(tab, tabs.FindIndex(r => r.IsChecked == true));
        }
    }
}
