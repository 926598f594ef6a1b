/*
 * Builds the session side panel entirely in code: a byte inspector above an assistant area, each a
 * tree of controls wired to view-model properties through two helpers. BindPath attaches a path
 * binding resolved against the element's inherited data context, and BindResource attaches a
 * dynamic resource lookup for localized text and brushes. The inspector rebinds its data context
 * to Inspector, so its paths are relative to that object, while assistant paths are written from
 * the view's own context with an Assistant prefix. Visibility flags on the view models choose
 * which sibling controls show.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Fieldbench.App.ViewModels;

namespace Fieldbench.App.Views;

public partial class SessionSideView : UserControl
{
    /// <summary>
    /// Loads the compiled XAML that belongs to this control into this instance.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Registers two lazily created converters, then places the inspector in row 0 and the
    /// assistant in row 1 of a three-row root grid. Each builder sets its own Grid.Row, so the
    /// order of the Add calls does not decide placement. Nothing is put in row 2, and as an Auto
    /// row it takes no height.
    /// </summary>
    private static void BuildView(IServiceProvider services, SessionSideView view)
    {
        var resources = (ResourceDictionary)view.Resources;
        // AddDeferred stores a factory, so each converter is built on first lookup with the
        // provider handed to it then.
        resources.AddDeferred("FieldBrush", provider => SessionRowBuilders.CreateFieldKindConverter(provider!));
        resources.AddDeferred("FieldTint", provider => SessionRowBuilders.CreateTintedFieldKindConverter(provider!));

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        view.Content = root;

        root.Children.Add(BuildInspector(services));
        root.Children.Add(BuildAssistant());
    }

    /// <summary>
    /// Builds the inspector's pieces: a header with a frame label, a hint shown when nothing is
    /// selected, byte cells, field rows, a raw hex line, a no-lens message, and a colour legend.
    /// All of them sit in one stack panel whose data context is the Inspector object.
    /// </summary>
    private static Border BuildInspector(IServiceProvider services)
    {
        var title = new TextBlock { Classes = { "micro" } };
        BindResource(title, TextBlock.TextProperty, "L.ByteInspector");

        var frameLabel = new TextBlock
        {
            Classes = { "mono" },
            FontSize = 10.5,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // With DockPanel's default last-child fill, this label is the last child and takes the
        // remaining width, so Dock.Right is ignored for it and HorizontalAlignment.Right is what
        // pushes the text to the edge.
        BindPath(frameLabel, TextBlock.TextProperty, "FrameLabel");
        BindResource(frameLabel, TextBlock.ForegroundProperty, "FbSilver");
        DockPanel.SetDock(frameLabel, Dock.Right);

        var header = new DockPanel
        {
            Margin = new Thickness(0, 0, 0, 10),
            Children = { title, frameLabel }
        };

        var selectHint = new TextBlock
        {
            FontSize = 11.5,
            Margin = new Thickness(0, 6, 0, 6)
        };
        BindResource(selectHint, TextBlock.TextProperty, "L.SelectFrame");
        BindResource(selectHint, TextBlock.ForegroundProperty, "FbGhostText");
        // HasNoSelection here and HasSelection on the bytes, fields and legend make the hint and
        // the selection details take turns.
        BindPath(selectHint, Visual.IsVisibleProperty, "HasNoSelection");

        var bytes = new ItemsControl
        {
            Margin = new Thickness(0, 0, 0, 12),
            ItemsPanel = new FuncTemplate<Panel?>(() => SessionRowBuilders.CreateUniformGrid(services) as Panel),
            ItemTemplate = new FuncDataTemplate<ByteCellViewModel>((_, _) => SessionRowBuilders.CreateStatusBorder(services) as Control)
        };
        BindPath(bytes, ItemsControl.ItemsSourceProperty, "Bytes");
        BindPath(bytes, Visual.IsVisibleProperty, "HasSelection");

        var fields = new ItemsControl
        {
            Margin = new Thickness(0, 0, 0, 11),
            ItemTemplate = new FuncDataTemplate<FieldRowViewModel>((_, _) => SessionRowBuilders.CreateRowBorder(services) as Control)
        };
        BindPath(fields, ItemsControl.ItemsSourceProperty, "Fields");
        BindPath(fields, Visual.IsVisibleProperty, "HasSelection");

        var rawHex = new TextBlock
        {
            Classes = { "mono" },
            FontSize = 11,
            LetterSpacing = 1.4,
            Margin = new Thickness(0, 0, 0, 8),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        BindPath(rawHex, TextBlock.TextProperty, "RawHex");
        BindResource(rawHex, TextBlock.ForegroundProperty, "FbGhostText");
        // The raw hex line and the no-lens message share the HasNoLens flag, so they appear and
        // disappear together.
        BindPath(rawHex, Visual.IsVisibleProperty, "HasNoLens");

        var noLens = new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 10)
        };
        BindResource(noLens, TextBlock.TextProperty, "L.NoLens");
        BindResource(noLens, TextBlock.ForegroundProperty, "FbSilver");
        BindPath(noLens, Visual.IsVisibleProperty, "HasNoLens");

        // The top border line separates the legend from the rows above. Each of its five entries
        // pairs a field brush key with its label key.
        var legend = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 10, 0, 0),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 14,
                Children =
                {
                    LegendItem("FbFieldAddr", "L.Addr"),
                    LegendItem("FbFieldFunc", "L.Func"),
                    LegendItem("FbFieldLen", "L.Len"),
                    LegendItem("FbFieldData", "L.Data"),
                    LegendItem("FbRed", "L.Crc")
                }
            }
        };
        BindResource(legend, Border.BorderBrushProperty, "FbCloud");
        BindPath(legend, Visual.IsVisibleProperty, "HasSelection");

        var inspector = new StackPanel
        {
            Children = { header, selectHint, bytes, fields, rawHex, noLens, legend }
        };
        // This path resolves against the context inherited from the view, and the result becomes
        // the context for every child binding above.
        BindPath(inspector, StyledElement.DataContextProperty, "Inspector");

        var frame = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 13, 16, 14),
            Child = inspector
        };
        BindResource(frame, Border.BorderBrushProperty, "FbCloud");
        Grid.SetRow(frame, 0);
        return frame;
    }

    /// <summary>
    /// Builds a grid with a header row, a middle row shared by the idle prompt and the answer view,
    /// and a bottom row holding the error text, the question box and the trial footer. The idle
    /// panel and the answer both go in row 1, and the IsIdle and HasAnswer flags decide which of
    /// them shows.
    /// </summary>
    private static Grid BuildAssistant()
    {
        var spark = new TextBlock
        {
            Text = "✦",
            FontSize = 12,
            Margin = new Thickness(0, 0, 8, 0)
        };
        BindResource(spark, TextBlock.ForegroundProperty, "FbBlue");

        var title = new TextBlock { Classes = { "micro" } };
        BindResource(title, TextBlock.TextProperty, "L.AiExplain");
        BindResource(title, TextBlock.ForegroundProperty, "FbBlue");

        var modelLabel = new TextBlock
        {
            Classes = { "mono" },
            FontSize = 10.5,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        BindPath(modelLabel, TextBlock.TextProperty, "Assistant.ModelLabel");
        BindResource(modelLabel, TextBlock.ForegroundProperty, "FbSilver");
        DockPanel.SetDock(modelLabel, Dock.Right);

        var header = new DockPanel
        {
            Margin = new Thickness(16, 13, 16, 10),
            Children = { spark, title, modelLabel }
        };
        Grid.SetRow(header, 0);

        var emptyText = new TextBlock
        {
            FontSize = 12.5,
            Margin = new Thickness(0, 0, 0, 8)
        };
        BindResource(emptyText, TextBlock.TextProperty, "L.AiEmpty");
        BindResource(emptyText, TextBlock.ForegroundProperty, "FbGraphite");

        var explainButton = AskButton("01", "L.AiExplainSelection");
        // AskButton always wraps its content in a Border, so this cast reaches that frame and
        // draws a divider under the first option.
        var explainFrame = (Border)explainButton.Content!;
        BindResource(explainFrame, Border.BorderBrushProperty, "FbRowLine");
        explainFrame.BorderThickness = new Thickness(0, 0, 0, 1);

        var identifyButton = AskButton("02", "L.AiIdentify");
        // The explain button has no visibility binding and stays shown while the idle panel is
        // shown, while the identify option also depends on CanIdentify.
        BindPath(identifyButton, Visual.IsVisibleProperty, "CanIdentify");
        // Its label goes to the explain command as the request, so the gateway is asked to identify.
        BindResource(identifyButton, Button.CommandParameterProperty, "L.AiIdentify");

        var idlePanel = new StackPanel
        {
            Margin = new Thickness(16, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children = { emptyText, explainButton, identifyButton }
        };
        Grid.SetRow(idlePanel, 1);
        BindPath(idlePanel, Visual.IsVisibleProperty, "Assistant.IsIdle");

        var summary = new TextBlock
        {
            FontSize = 12,
            LineHeight = 19,
            TextWrapping = TextWrapping.Wrap
        };
        BindPath(summary, TextBlock.TextProperty, "Assistant.Summary");
        BindResource(summary, TextBlock.ForegroundProperty, "FbGraphite");

        var causes = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<AiCauseRow>((_, _) => SessionRowBuilders.BuildAccentRow(null!) as Control)
        };
        BindPath(causes, ItemsControl.ItemsSourceProperty, "Assistant.Causes");

        var checks = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<AiCheckRow>((_, _) => SessionRowBuilders.BuildPlainRow(null!) as Control)
        };
        BindPath(checks, ItemsControl.ItemsSourceProperty, "Assistant.Checks");

        var notes = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<FieldNoteViewModel>((_, _) => SessionRowBuilders.BuildNoteRow(null!) as Control)
        };
        BindPath(notes, ItemsControl.ItemsSourceProperty, "Assistant.Notes");

        var answer = new ScrollViewer
        {
            Margin = new Thickness(16, 0, 16, 0),
            Content = new StackPanel
            {
                Spacing = 12,
                Children = { summary, causes, checks, notes }
            }
        };
        Grid.SetRow(answer, 1);
        BindPath(answer, Visual.IsVisibleProperty, "Assistant.HasAnswer");

        var error = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(16, 8, 16, 0)
        };
        BindPath(error, TextBlock.TextProperty, "Assistant.ErrorText");
        BindResource(error, TextBlock.ForegroundProperty, "FbAmber");
        BindPath(error, Visual.IsVisibleProperty, "Assistant.HasError");

        var question = new TextBox
        {
            Margin = new Thickness(16, 10, 16, 12),
            MinHeight = 30,
            Height = 30,
            FontSize = 11.5
        };
        // TextBox.Text binds two-way by default, so Assistant.Question already holds the typed
        // text when Enter fires the command below.
        BindPath(question, TextBox.TextProperty, "Assistant.Question");
        BindResource(question, TextBox.WatermarkProperty, "L.AiAsk");
        BindResource(question, Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, "FbAsh");
        // Enter asks, like the explain button.
        question.KeyDown += (_, e) =>
        {
            // The type check makes Enter do nothing unless the inherited context is a
            // SessionViewModel. The command runs with a null parameter, unlike the identify
            // button, which passes its label.
            if (e.Key == Avalonia.Input.Key.Enter && question.DataContext is SessionViewModel vm)
                vm.Assistant.ExplainCommand.Execute(null);
        };

        var trialLabel = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(trialLabel, TextBlock.TextProperty, "L.AiTrial");
        BindResource(trialLabel, TextBlock.ForegroundProperty, "FbSilver");

        var trialCount = new TextBlock
        {
            Classes = { "mono" },
            FontSize = 11,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindPath(trialCount, TextBlock.TextProperty, "Assistant.TrialLeft");
        BindResource(trialCount, TextBlock.ForegroundProperty, "FbBlue");

        var leftLabel = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(leftLabel, TextBlock.TextProperty, "L.AiLeft");
        BindResource(leftLabel, TextBlock.ForegroundProperty, "FbSilver");

        var subscribe = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Medium,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(subscribe, TextBlock.TextProperty, "L.Subscribe");
        BindResource(subscribe, TextBlock.ForegroundProperty, "FbBlue");
        DockPanel.SetDock(subscribe, Dock.Right);

        // The footer reads as label, count, label in a left-hand row. The subscribe text is the
        // DockPanel's last child, fills the rest of the width, and is held at the right by its
        // alignment.
        var footer = new Border
        {
            Height = 32,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = new DockPanel
            {
                Margin = new Thickness(16, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 4,
                        Children = { trialLabel, trialCount, leftLabel }
                    },
                    subscribe
                }
            }
        };
        BindResource(footer, Border.BorderBrushProperty, "FbCloud");

        // A stack panel keeps the error text, the question box and the footer in that order inside
        // the single Auto row at the bottom.
        var bottom = new StackPanel
        {
            Children = { error, question, footer }
        };
        Grid.SetRow(bottom, 2);

        var assistant = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0),
            Children = { header, idlePanel, answer, bottom }
        };
        Grid.SetRow(assistant, 1);
        return assistant;
    }

    /// <summary>
    /// Makes one legend entry: a 2 by 10 rectangle filled from brushKey, followed by the text found
    /// under labelKey, spaced 6 apart.
    /// </summary>
    private static StackPanel LegendItem(string brushKey, string labelKey)
    {
        var swatch = new Rectangle { Width = 2, Height = 10 };
        BindResource(swatch, Shape.FillProperty, brushKey);

        var label = new TextBlock { Classes = { "micro" } };
        BindResource(label, TextBlock.TextProperty, labelKey);

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { swatch, label }
        };
    }

    /// <summary>
    /// Builds a flat, full-width row button showing a number on the left, an arrow on the right and
    /// a label filling the middle. The label fills because it is the last child of the DockPanel.
    /// </summary>
    private static Button AskButton(string number, string labelKey)
    {
        var index = new TextBlock
        {
            Text = number,
            Classes = { "mono" },
            FontSize = 10,
            Margin = new Thickness(0, 0, 10, 0)
        };
        BindResource(index, TextBlock.ForegroundProperty, "FbBlue");

        var arrow = new TextBlock
        {
            Text = "→",
            FontSize = 10,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        BindResource(arrow, TextBlock.ForegroundProperty, "FbSilver");
        DockPanel.SetDock(arrow, Dock.Right);

        var label = new TextBlock { FontSize = 11.5 };
        BindResource(label, TextBlock.TextProperty, labelKey);
        BindResource(label, TextBlock.ForegroundProperty, "FbGraphite");

        var button = new Button
        {
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = new Border
            {
                Height = 30,
                Child = new DockPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Children = { index, arrow, label }
                }
            }
        };
        // Every button made here binds the same command path. The number and label only change what
        // is displayed; a caller that needs a request sets the parameter.
        BindPath(button, Button.CommandProperty, "Assistant.ExplainCommand");
        // The command path is resolved from the button's inherited context, so the button works
        // only where an Assistant property is reachable.
        return button;
    }

    /// <summary>
    /// The dynamic resource lookup searches up the element's logical tree and reapplies whenever
    /// the resource under key changes, so localized text and brushes update without rebuilding the
    /// controls.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        target.Bind(property, new DynamicResourceExtension(key));
    }

    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path)
    {
        // A Binding with only a path uses the element's own data context as its source, so the
        // same path can resolve differently depending on where the element sits.
        target.Bind(property, new Binding(path));
    }
}
