/*
 * Builds parts of the Master panel in code. The constructor fills the view through Populate.
 * OnEditKeyDown maps keys in a register row's edit box to that row's commands.
 * ViewTreeBuilder.BuildPollTaskRow makes one poll-task row whose controls bind by name to the
 * row's data context, with small helpers for placing cells and making text boxes and text cells.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Fieldbench.App.ViewModels;

namespace Fieldbench.App.Views;

public partial class MasterPanelView
{
    /// <summary>
    /// Passes this view both as the context root and as the object to fill.
    /// </summary>
    public MasterPanelView() => Populate(new CompiledAvaloniaXaml.XamlIlContext.Context<MasterPanelView>(null, this), this);

    /// <summary>Enter commits, Escape cancels the register row's inline edit.</summary>
    private void OnEditKeyDown(object? sender, KeyEventArgs e)
    {
        // Only text boxes whose DataContext is a RegisterRowViewModel are handled; other senders
        // are ignored.
        if (sender is not TextBox { DataContext: RegisterRowViewModel vm }) return;
        // Marking the key handled stops Enter and Escape from reaching parent controls.
        if (e.Key == Key.Enter) { vm.CommitEditCommand.Execute(null); e.Handled = true; }
        else if (e.Key == Key.Escape) { vm.CancelEditCommand.Execute(null); e.Handled = true; }
    }

    private partial class ViewTreeBuilder
    {
        /// <summary>A context for a row built under <paramref name="c"/>, rooted at the view.</summary>
        private static CompiledAvaloniaXaml.XamlIlContext.Context<MasterPanelView> CreateContext(IServiceProvider c) =>
            new(c, (MasterPanelView)((IRootObjectProvider)c.GetService(typeof(IRootObjectProvider))!).RootObject);

        /// <summary>The poll-task row, in the header's eight columns.</summary>
        public static object BuildPollTaskRow(IServiceProvider c)
        {
            // Column widths are 26 for the dot, 96 for the name, star for the target, 90 for the
            // interval, 92 for the last cycle, 70 for errors, 64 for the switch and 96 for the
            // remove button.
            var grid = new Grid
            {
                Margin = new Thickness(14, 0, 14, 0),
                ColumnDefinitions = new ColumnDefinitions("26,96,*,90,92,70,64,96"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // A 29-pixel row with a one-pixel bottom line whose brush follows the FbRowLine
            // resource.
            var root = new Border { Height = 29, BorderThickness = new Thickness(0, 0, 0, 1), Child = grid };
            root.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("FbRowLine"));

            var dot = new Ellipse { VerticalAlignment = VerticalAlignment.Center };
            dot.Classes.Add("dot");
            // The dot has class "on" while LastOk is true.
            dot.BindClass("on", new Binding("LastOk"), null);
            Add(grid, 0, dot);

            Add(grid, 1, Box(new Binding("Name"), false));
            var target = Box(new Binding("TargetText"), true);
            target.BindClass("bad", new Binding("TargetInvalid"), null);
            // A local style turns the target text FbRed while TargetInvalid sets class "bad".
            target.Styles.Add(new Style(x => x.OfType<TextBox>().Class("bad"))
            {
                Setters = { new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FbRed")) },
            });
            Add(grid, 2, target);
            Add(grid, 3, Box(new Binding("IntervalMs"), true));
            Add(grid, 4, Cell(new Binding("LastCycleText")));
            Add(grid, 5, Cell(new Binding("Errors")));

            var enabled = new ToggleSwitch { VerticalAlignment = VerticalAlignment.Center };
            enabled.Bind(ToggleButton.IsCheckedProperty, new Binding("IsEnabled"));
            Add(grid, 6, enabled);

            // A right-aligned remove button bound to the row's RemoveCommand.
            var remove = new Button { Content = "✕", HorizontalAlignment = HorizontalAlignment.Right };
            remove.Classes.Add("mini");
            remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
            Add(grid, 7, remove);
            return root;
        }

        private static void Add(Grid grid, int column, Control child)
        {
            // The column is set before the child is added, so the grid places the child in that
            // column.
            Grid.SetColumn(child, column);
            grid.Children.Add(child);
        }

        /// <summary>
        /// An editable 24-pixel text box with an 8-pixel right margin; mono adds the "mono" class.
        /// </summary>
        private static TextBox Box(Binding binding, bool mono)
        {
            var box = new TextBox { MinHeight = 24, Height = 24, FontSize = 11.5, Margin = new Thickness(0, 0, 8, 0) };
            if (mono) box.Classes.Add("mono");
            box.Bind(TextBox.TextProperty, binding);
            return box;
        }

        /// <summary>
        /// A read-only monospaced cell for the status columns.
        /// </summary>
        private static TextBlock Cell(Binding binding)
        {
            var text = new TextBlock { FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center };
            text.Classes.Add("mono");
            text.Bind(TextBlock.TextProperty, binding);
            return text;
        }
    }
}
