/*
 * Builds the master panel's control tree in code: a grid whose 34 px top row holds a tab bar with
 * a status strip, and whose remaining row holds four pages stacked in one cell. Every control
 * takes its values through bindings against the view's DataContext, and its text and brushes come
 * from dynamic resource keys. One property, SelectedTab, drives both each tab button's checked
 * state and its page's visibility, through one converter instance per tab, so the checked tab and
 * the shown page follow the same value. The two list pages get their rows from ViewTreeBuilder's
 * row builders, and the last two pages are separate views with their own DataContext.
 */
namespace Fieldbench.App.Views;

using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Fieldbench.App.ViewModels;

public partial class MasterPanelView : UserControl
{
    /// <summary>
    /// Fills rootInstance in place and returns nothing. The provider is not read here; it is only
    /// handed to both item-template factories, so the row builders run with the same service
    /// provider. The unsafe context is needed only for the function-pointer casts in those
    /// templates.
    /// </summary>
    private static unsafe void Populate(IServiceProvider provider, MasterPanelView rootInstance)
    {
        // Row 0 is a fixed 34 px tab bar and row 1 is star-sized, so it takes all the height left
        // over, e.g. 566 px in a 600 px tall view.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions
            {
                new RowDefinition(34, GridUnitType.Pixel),
                new RowDefinition(1, GridUnitType.Star),
            },
        };
        // The grid becomes Content before any children are added; the children added afterwards
        // still appear, because they go into this same grid instance.
        rootInstance.Content = root;

        // Tab bar
        var tabBar = new Border
        {
            BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
        };
        Grid.SetRow(tabBar, 0);
        // Bound as a dynamic resource, so the brush follows later changes to that resource entry;
        // with the bottom-only thickness above, it draws a 1 px line under the tabs.
        tabBar.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("FbCloud"));
        root.Children.Add(tabBar);

        // LastChildFill is off, so the status strip docked right keeps its natural width instead
        // of stretching over the gap between the tab buttons and the right edge.
        var tabDock = new DockPanel
        {
            Margin = new Avalonia.Thickness(14, 0, 14, 0),
            LastChildFill = false,
        };
        tabBar.Child = tabDock;

        // Docked left, the tab buttons sit in order from the left edge, inside the 14 px margin.
        var tabs = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(tabs, Dock.Left);
        tabDock.Children.Add(tabs);

        // All four tab buttons share this group name, so checking one unchecks the others.
        var registersTab = new RadioButton { GroupName = "mtab" };
        registersTab.Classes.Add("ptab");
        registersTab.Bind(ContentControl.ContentProperty, new DynamicResourceExtension("L.Registers"));
        // The converter instance for tab 0 is also used for the registers page's IsVisible, so
        // this button and that page read SelectedTab through the same conversion; keep the
        // pairings Zero through Three in step when adding or reordering tabs.
        registersTab.Bind(ToggleButton.IsCheckedProperty, new Binding("SelectedTab") { Converter = ViewModels.TabIndex.Zero });
        tabs.Children.Add(registersTab);

        var pollTasksTab = new RadioButton { GroupName = "mtab" };
        pollTasksTab.Classes.Add("ptab");
        pollTasksTab.Bind(ContentControl.ContentProperty, new DynamicResourceExtension("L.PollTasks"));
        pollTasksTab.Bind(ToggleButton.IsCheckedProperty, new Binding("SelectedTab") { Converter = ViewModels.TabIndex.One });
        tabs.Children.Add(pollTasksTab);

        var sendTab = new RadioButton { GroupName = "mtab" };
        sendTab.Classes.Add("ptab");
        sendTab.Bind(ContentControl.ContentProperty, new DynamicResourceExtension("L.Send"));
        sendTab.Bind(ToggleButton.IsCheckedProperty, new Binding("SelectedTab") { Converter = ViewModels.TabIndex.Two });
        tabs.Children.Add(sendTab);

        var chartTab = new RadioButton { GroupName = "mtab" };
        chartTab.Classes.Add("ptab");
        chartTab.Bind(ContentControl.ContentProperty, new DynamicResourceExtension("L.Chart"));
        chartTab.Bind(ToggleButton.IsCheckedProperty, new Binding("SelectedTab") { Converter = ViewModels.TabIndex.Three });
        tabs.Children.Add(chartTab);

        // Status area
        var status = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Docked right with no fill, this strip sits at the right edge of the tab bar, with its
        // children spaced 10 px apart.
        DockPanel.SetDock(status, Dock.Right);
        tabDock.Children.Add(status);

        var importButton = new Button { FontSize = 11.5 };
        importButton.Classes.Add("act");
        importButton.Bind(ContentControl.ContentProperty, new DynamicResourceExtension("L.ImportPointMap"));
        importButton.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FbBlue"));
        // The path goes through the Settings property of the DataContext, so the command belongs
        // to that sub-object, not to the panel's own view model.
        importButton.Bind(Button.CommandProperty, new Binding("Settings.ImportPointMapCommand"));
        status.Children.Add(importButton);

        var resultDot = new Ellipse
        {
            Width = 6,
            Height = 6,
        };
        resultDot.Bind(Shape.FillProperty, new DynamicResourceExtension("FbGreen"));
        // The dot shows only while HasResult is true; while it is hidden it takes no space, so the
        // strip narrows.
        resultDot.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("HasResult"));
        status.Children.Add(resultDot);

        var statusText = new TextBlock
        {
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // StatusText and StatusDetail sit side by side with the same mono style and colour and
        // differ only in the bound property.
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        statusText.Classes.Add("mono");
        statusText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("FbSilver"));
        status.Children.Add(statusText);

        var statusDetail = new TextBlock
        {
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        statusDetail.Bind(TextBlock.TextProperty, new Binding("StatusDetail"));
        statusDetail.Classes.Add("mono");
        statusDetail.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("FbSilver"));
        status.Children.Add(statusDetail);

        // Tab content
        var content = new Panel();
        // A plain Panel lays every child over the whole cell, so all four pages occupy the same
        // space and only IsVisible decides which one shows; the pages are built once here and are
        // not rebuilt when the tab changes.
        Grid.SetRow(content, 1);
        root.Children.Add(content);

        // Registers tab
        var registersPage = new Grid
        {
            RowDefinitions = new RowDefinitions
            {
                new RowDefinition(26, GridUnitType.Pixel),
                new RowDefinition(1, GridUnitType.Star),
            },
        };
        // A hidden page stays in the tree but is neither laid out nor drawn.
        registersPage.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("SelectedTab") { Converter = ViewModels.TabIndex.Zero });
        content.Children.Add(registersPage);

        // Column widths here must match the row template built by BuildRegisterRow, or header
        // captions will not line up with row cells; the star column takes whatever width the fixed
        // ones leave.
        var registersHeader = new Grid
        {
            Margin = new Avalonia.Thickness(14, 0, 14, 0),
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(80, GridUnitType.Pixel),
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(128, GridUnitType.Pixel),
                new ColumnDefinition(128, GridUnitType.Pixel),
                new ColumnDefinition(92, GridUnitType.Pixel),
                new ColumnDefinition(148, GridUnitType.Pixel),
                new ColumnDefinition(44, GridUnitType.Pixel),
            },
        };
        // The fixed columns sum to 620 px; with the 14 px margins on each side, a 1000 px wide
        // view leaves 1000 - 28 - 620 = 352 px for column 1.
        Grid.SetRow(registersHeader, 0);
        registersPage.Children.Add(registersHeader);

        // Each caption is placed by column index, 0 to 6, in the order of the resource keys below.
        var addressHeader = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(addressHeader, 0);
        addressHeader.Bind(TextBlock.TextProperty, new DynamicResourceExtension("L.Address"));
        addressHeader.Classes.Add("micro");
        registersHeader.Children.Add(addressHeader);

        var tagHeader = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(tagHeader, 1);
        tagHeader.Bind(TextBlock.TextProperty, new DynamicResourceExtension("L.Tag"));
        tagHeader.Classes.Add("micro");
        registersHeader.Children.Add(tagHeader);

        var typeHeader = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(typeHeader, 2);
        typeHeader.Bind(TextBlock.TextProperty, new DynamicResourceExtension("L.Type"));
        typeHeader.Classes.Add("micro");
        registersHeader.Children.Add(typeHeader);

        var valueHeader = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(valueHeader, 3);
        valueHeader.Bind(TextBlock.TextProperty, new DynamicResourceExtension("L.Value"));
        valueHeader.Classes.Add("micro");
        registersHeader.Children.Add(valueHeader);

        var trendHeader = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(trendHeader, 4);
        trendHeader.Bind(TextBlock.TextProperty, new DynamicResourceExtension("L.Trend"));
        trendHeader.Classes.Add("micro");
        registersHeader.Children.Add(trendHeader);

        var rawHeader = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(rawHeader, 5);
        rawHeader.Bind(TextBlock.TextProperty, new DynamicResourceExtension("L.RawCol"));
        rawHeader.Classes.Add("micro");
        registersHeader.Children.Add(rawHeader);

        var accessHeader = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(accessHeader, 6);
        accessHeader.Bind(TextBlock.TextProperty, new DynamicResourceExtension("L.RW"));
        accessHeader.Classes.Add("micro");
        registersHeader.Children.Add(accessHeader);

        var registersLine = new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Height = 1,
        };
        // The divider shares row 0 with the header, is bottom-aligned and is 1 px high, so it
        // overlays the header's lower edge instead of taking a row of its own; it is added after
        // the header, so it draws above it.
        Grid.SetRow(registersLine, 0);
        registersLine.Bind(Border.BackgroundProperty, new DynamicResourceExtension("FbCloud"));
        registersPage.Children.Add(registersLine);

        // Only row 1 scrolls; the header in row 0 stays in place while the rows move under it.
        var registersScroll = new ScrollViewer();
        Grid.SetRow(registersScroll, 1);
        registersPage.Children.Add(registersScroll);

        // The list and the add button share one StackPanel inside the scroller, so the button
        // follows the last row and scrolls with the list.
        var registersStack = new StackPanel();
        registersScroll.Content = registersStack;

        var registerList = new ItemsControl();
        registerList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        // The template builds rows on demand: the factory calls BuildRegisterRow through a
        // function pointer with provider, producing one control per item of Rows, and DataType
        // restricts the template to RegisterRowViewModel items.
        registerList.ItemTemplate = new DataTemplate
        {
            DataType = typeof(RegisterRowViewModel),
            Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>(
                (nint)(delegate*<IServiceProvider, object>)&ViewTreeBuilder.BuildRegisterRow, provider),
        };
        registersStack.Children.Add(registerList);

        var addTagButton = new Button
        {
            FontWeight = FontWeight.Medium,
            Margin = new Avalonia.Thickness(14, 4, 14, 4),
        };
        addTagButton.Classes.Add("act");
        addTagButton.Bind(ContentControl.ContentProperty, new DynamicResourceExtension("L.NewTag"));
        addTagButton.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FbBlue"));
        // AddTagCommand is resolved on the same DataContext that supplies Rows.
        addTagButton.Bind(Button.CommandProperty, new Binding("AddTagCommand"));
        registersStack.Children.Add(addTagButton);

        // Poll tasks tab
        var pollTasksPage = new Grid
        {
            RowDefinitions = new RowDefinitions
            {
                new RowDefinition(26, GridUnitType.Pixel),
                new RowDefinition(1, GridUnitType.Star),
            },
        };
        // The same pattern as the registers page, keyed to tab 1 through the converter shared with
        // the second tab button.
        pollTasksPage.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("SelectedTab") { Converter = ViewModels.TabIndex.One });
        content.Children.Add(pollTasksPage);

        // Column 0 (26 px) has no caption and stays blank on purpose; the header columns must
        // track the widths used by the row template built by BuildPollTaskRow.
        var pollTasksHeader = new Grid
        {
            Margin = new Avalonia.Thickness(14, 0, 14, 0),
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(26, GridUnitType.Pixel),
                new ColumnDefinition(96, GridUnitType.Pixel),
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(90, GridUnitType.Pixel),
                new ColumnDefinition(92, GridUnitType.Pixel),
                new ColumnDefinition(70, GridUnitType.Pixel),
                new ColumnDefinition(64, GridUnitType.Pixel),
                new ColumnDefinition(96, GridUnitType.Pixel),
            },
        };
        // The fixed columns here sum to 534 px, so in a 1000 px wide view column 2 gets 1000 - 28
        // - 534 = 438 px.
        Grid.SetRow(pollTasksHeader, 0);
        pollTasksPage.Children.Add(pollTasksHeader);

        var taskHeader = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(taskHeader, 1);
        taskHeader.Bind(TextBlock.TextProperty, new DynamicResourceExtension("L.Task"));
        taskHeader.Classes.Add("micro");
        pollTasksHeader.Children.Add(taskHeader);

        var targetHeader = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(targetHeader, 2);
        targetHeader.Bind(TextBlock.TextProperty, new DynamicResourceExtension("L.Target"));
        targetHeader.Classes.Add("micro");
        pollTasksHeader.Children.Add(targetHeader);

        var intervalHeader = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(intervalHeader, 3);
        intervalHeader.Bind(TextBlock.TextProperty, new DynamicResourceExtension("L.Interval"));
        intervalHeader.Classes.Add("micro");
        pollTasksHeader.Children.Add(intervalHeader);

        var lastCycleHeader = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(lastCycleHeader, 4);
        lastCycleHeader.Bind(TextBlock.TextProperty, new DynamicResourceExtension("L.LastCycle"));
        lastCycleHeader.Classes.Add("micro");
        pollTasksHeader.Children.Add(lastCycleHeader);

        var errorsHeader = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(errorsHeader, 5);
        errorsHeader.Bind(TextBlock.TextProperty, new DynamicResourceExtension("L.Errors"));
        errorsHeader.Classes.Add("micro");
        pollTasksHeader.Children.Add(errorsHeader);

        var enabledHeader = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(enabledHeader, 6);
        enabledHeader.Bind(TextBlock.TextProperty, new DynamicResourceExtension("L.Enabled"));
        enabledHeader.Classes.Add("micro");
        pollTasksHeader.Children.Add(enabledHeader);

        // Only this caption is right-aligned, so it sits against the right edge of the 96 px last
        // column while the other captions start at the left.
        var actionsHeader = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
        };
        Grid.SetColumn(actionsHeader, 7);
        actionsHeader.Bind(TextBlock.TextProperty, new DynamicResourceExtension("L.Actions"));
        actionsHeader.Classes.Add("micro");
        pollTasksHeader.Children.Add(actionsHeader);

        // The same overlaid 1 px divider as on the registers page.
        var pollTasksLine = new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Height = 1,
        };
        Grid.SetRow(pollTasksLine, 0);
        pollTasksLine.Bind(Border.BackgroundProperty, new DynamicResourceExtension("FbCloud"));
        pollTasksPage.Children.Add(pollTasksLine);

        var pollTasksScroll = new ScrollViewer();
        Grid.SetRow(pollTasksScroll, 1);
        pollTasksPage.Children.Add(pollTasksScroll);

        var pollTasksStack = new StackPanel();
        pollTasksScroll.Content = pollTasksStack;

        var pollTaskList = new ItemsControl();
        pollTaskList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tasks"));
        // Mirrors the registers template: BuildPollTaskRow creates one control for each
        // PollTaskRowViewModel in Tasks.
        pollTaskList.ItemTemplate = new DataTemplate
        {
            DataType = typeof(PollTaskRowViewModel),
            Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>(
                (nint)(delegate*<IServiceProvider, object>)&ViewTreeBuilder.BuildPollTaskRow, provider),
        };
        pollTasksStack.Children.Add(pollTaskList);

        var addTaskButton = new Button
        {
            FontWeight = FontWeight.Medium,
            Margin = new Avalonia.Thickness(14, 4, 14, 4),
        };
        addTaskButton.Classes.Add("act");
        addTaskButton.Bind(ContentControl.ContentProperty, new DynamicResourceExtension("L.NewTask"));
        addTaskButton.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FbBlue"));
        // AddTaskCommand comes from the same DataContext that supplies Tasks.
        addTaskButton.Bind(Button.CommandProperty, new Binding("AddTaskCommand"));
        pollTasksStack.Children.Add(addTaskButton);

        // Send tab
        var sendPanel = new SendPanelView();
        // Binding DataContext to Send gives this view a context of its own, so bindings set on
        // this element afterwards resolve against Send rather than against the panel's view model.
        sendPanel.Bind(DataContextProperty, new Binding("Send"));
        // For that reason SelectedTab cannot be read from this element's DataContext; the binding
        // walks up to the enclosing MasterPanelView and reads SelectedTab from that view's
        // DataContext, using the tab 2 converter.
        sendPanel.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("DataContext.SelectedTab")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(MasterPanelView) },
            Converter = ViewModels.TabIndex.Two,
        });
        content.Children.Add(sendPanel);

        // Chart tab
        var chartPanel = new ChartPanelView();
        // The same scheme as the send panel: the chart view takes Chart as its context, and its
        // visibility looks up to the MasterPanelView for SelectedTab with the tab 3 converter.
        chartPanel.Bind(DataContextProperty, new Binding("Chart"));
        chartPanel.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("DataContext.SelectedTab")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(MasterPanelView) },
            Converter = ViewModels.TabIndex.Three,
        });
        content.Children.Add(chartPanel);

        // A new name scope is attached to the root view; none of the controls built above are
        // registered in it by name.
        var nameScope = new NameScope();
        NameScope.SetNameScope(rootInstance, nameScope);
        // Complete marks the scope as finished, after which no further names can be registered in
        // it.
        nameScope.Complete();
    }
}
