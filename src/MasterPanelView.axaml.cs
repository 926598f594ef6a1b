/*
 * Builds the visual tree for one register row: a 29-pixel Border with a bottom rule, holding a
 * seven-column Grid for address, tag, type, value, trend, raw text and access. The value cell
 * stacks a button and an edit box, and the row's IsEditing flag shows one and hides the other.
 * AddChild and EndChild keep the context's parent stack and each control's BeginInit/EndInit in
 * matched, nested pairs. ResourceBinding ties brushes to named dynamic resources. PathBinding
 * binds one property of the row's data context, with optional negation or a converter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Styling;
using Fieldbench.App.Controls;
using Fieldbench.App.Converters;
using System;

namespace Fieldbench.App.Views;

public partial class MasterPanelView : UserControl
{
    private partial class ViewTreeBuilder
    {
        /// <summary>
        /// Every PushParent here is matched by a PopParent before the method returns, so the
        /// context's parent stack ends as it began, and the returned Border is the row's root.
        /// </summary>
        public static object BuildRegisterRow(IServiceProvider c)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<MasterPanelView> context = CreateContext(c);
            Border root = new Border();
            // Set before any binding is provided, since every ResourceBinding and PathBinding call
            // below hands this same context to ProvideValue.
            context.IntermediateRoot = root;
            // The Border stays in its initializing state until its EndInit at the end, which comes
            // after all nested children have ended theirs.
            root.BeginInit();
            context.PushParent(root);
            root.Height = 29.0;
            // A dynamic resource rather than a fixed brush, so the row rule follows changes to the
            // FbRowLine resource.
            root.Bind(Border.BorderBrushProperty, ResourceBinding(context, Border.BorderBrushProperty, "FbRowLine"));
            // Only the bottom edge is drawn, giving one 1-pixel separator under each row.
            root.BorderThickness = new Thickness(0.0, 0.0, 0.0, 1.0);

            Grid grid = new Grid();
            grid.BeginInit();
            root.Child = grid;
            context.PushParent(grid);
            grid.Margin = new Thickness(14.0, 0.0, 14.0, 0.0);
            // The fixed columns sum to 80+128+128+92+148+44 = 620 pixels, plus 28 of horizontal
            // margin. In a 900-pixel row, the star column for the tag gets 900-28-620 = 252
            // pixels.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(80.0, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(128.0, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(128.0, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(92.0, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(148.0, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(44.0, GridUnitType.Pixel)),
            };
            grid.VerticalAlignment = VerticalAlignment.Center;

            // AddChild adds and pushes the control, properties are set while it is on the stack,
            // and EndChild pops it and ends its init; each child below follows this shape.
            TextBlock addressText = AddChild(context, grid, new TextBlock());
            Grid.SetColumn(addressText, 0);
            addressText.Bind(TextBlock.TextProperty, PathBinding(context, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.RegisterRowAddressText()));
            addressText.Classes.Add("mono");
            addressText.FontSize = 11.0;
            addressText.Bind(TextBlock.ForegroundProperty, ResourceBinding(context, TextBlock.ForegroundProperty, "FbSilver"));
            addressText.VerticalAlignment = VerticalAlignment.Center;
            EndChild(context, addressText);

            TextBlock tagText = AddChild(context, grid, new TextBlock());
            Grid.SetColumn(tagText, 1);
            tagText.Bind(TextBlock.TextProperty, PathBinding(context, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.RegisterRowTag()));
            tagText.FontSize = 12.0;
            tagText.Bind(TextBlock.ForegroundProperty, ResourceBinding(context, TextBlock.ForegroundProperty, "FbCarbon"));
            tagText.VerticalAlignment = VerticalAlignment.Center;
            EndChild(context, tagText);

            TextBlock typeText = AddChild(context, grid, new TextBlock());
            Grid.SetColumn(typeText, 2);
            typeText.Bind(TextBlock.TextProperty, PathBinding(context, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.RegisterRowTypeText()));
            typeText.Classes.Add("mono");
            typeText.FontSize = 10.5;
            typeText.Bind(TextBlock.ForegroundProperty, ResourceBinding(context, TextBlock.ForegroundProperty, "FbSilver"));
            typeText.VerticalAlignment = VerticalAlignment.Center;
            EndChild(context, typeText);

            // A plain Panel overlays its children in one cell, so the button and the edit box
            // occupy the same space and only visibility decides which is seen.
            Panel valuePanel = AddChild(context, grid, new Panel());
            Grid.SetColumn(valuePanel, 3);
            valuePanel.VerticalAlignment = VerticalAlignment.Center;

            Button valueButton = AddChild(context, valuePanel, new Button());
            valueButton.Padding = new Thickness(0.0, 0.0, 0.0, 0.0);
            valueButton.Background = Brushes.Transparent;
            valueButton.BorderThickness = new Thickness(0.0, 0.0, 0.0, 0.0);
            // Clicking the displayed value runs the row's BeginEditCommand.
            valueButton.Bind(Button.CommandProperty, PathBinding(context, Button.CommandProperty, CompiledAvaloniaXaml.XamlIlHelpers.RegisterRowBeginEditCommand()));
            // Negated, so the button is visible only while IsEditing is false; the edit box binds
            // the same path without negation, so the two swap as IsEditing flips.
            valueButton.Bind(Visual.IsVisibleProperty, PathBinding(context, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.RegisterRowIsEditing(), negate: true));
            // The tooltip shows the row's ErrorText.
            valueButton.Bind(ToolTip.TipProperty, PathBinding(context, ToolTip.TipProperty, CompiledAvaloniaXaml.XamlIlHelpers.RegisterRowErrorText()));
            valueButton.HorizontalAlignment = HorizontalAlignment.Left;

            // Added as the button's Content rather than through AddChild, which only takes a
            // Panel, so its init and push are done by hand and undone at the PopParent and EndInit
            // below.
            StackPanel valueStack = new StackPanel();
            valueStack.BeginInit();
            valueButton.Content = valueStack;
            context.PushParent(valueStack);
            valueStack.Orientation = Orientation.Horizontal;
            valueStack.Spacing = 4.0;

            TextBlock warningText = AddChild(context, valueStack, new TextBlock());
            warningText.Text = "⚠";
            warningText.FontSize = 10.0;
            warningText.Bind(TextBlock.ForegroundProperty, ResourceBinding(context, TextBlock.ForegroundProperty, "FbRed"));
            warningText.VerticalAlignment = VerticalAlignment.Center;
            // The IsNotNull converter turns ErrorText into visibility: the warning glyph appears
            // only when an error text is set.
            warningText.Bind(Visual.IsVisibleProperty, PathBinding(context, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.RegisterRowErrorText(), converter: FrameConverters.IsNotNull));
            EndChild(context, warningText);

            TextBlock valueText = AddChild(context, valueStack, new TextBlock());
            valueText.Bind(TextBlock.TextProperty, PathBinding(context, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.RegisterRowValueText()));
            valueText.FontSize = 12.0;
            valueText.FontWeight = FontWeight.Medium;
            valueText.Bind(TextBlock.ForegroundProperty, ResourceBinding(context, TextBlock.ForegroundProperty, "FbCarbon"));
            valueText.Classes.Add("mono");
            // Lets IsWritable add the editable class to this text and attaches a style keyed to
            // that class.
            AddEditableStyle(context, valueText);
            EndChild(context, valueText);

            TextBlock unitText = AddChild(context, valueStack, new TextBlock());
            unitText.Bind(TextBlock.TextProperty, PathBinding(context, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.RegisterRowUnit()));
            unitText.FontSize = 10.0;
            unitText.Bind(TextBlock.ForegroundProperty, ResourceBinding(context, TextBlock.ForegroundProperty, "FbSilver"));
            // Aligned to the bottom with a 1-pixel lift, so the smaller unit text sits low beside
            // the 12-point value.
            unitText.VerticalAlignment = VerticalAlignment.Bottom;
            unitText.Margin = new Thickness(0.0, 0.0, 0.0, 1.0);
            EndChild(context, unitText);

            // valueStack is popped and ended before EndChild pops the button, mirroring the order
            // they were pushed.
            context.PopParent();
            valueStack.EndInit();
            EndChild(context, valueButton);

            TextBox editBox = AddChild(context, valuePanel, new TextBox());
            editBox.Bind(TextBox.TextProperty, PathBinding(context, TextBox.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.RegisterRowEditText()));
            editBox.Bind(Visual.IsVisibleProperty, PathBinding(context, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.RegisterRowIsEditing()));
            editBox.MinHeight = 24.0;
            editBox.Height = 24.0;
            editBox.FontSize = 11.5;
            editBox.Width = 110.0;
            editBox.HorizontalAlignment = HorizontalAlignment.Left;
            // Key presses in the edit box go to the view's OnEditKeyDown; with the last argument
            // false, events already marked handled are not delivered.
            editBox.AddHandler(InputElement.KeyDownEvent, context.RootObject.OnEditKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            EndChild(context, editBox);

            EndChild(context, valuePanel);

            // The trend line is 64 by 16 pixels, left-aligned in its 92-pixel column.
            Sparkline trend = AddChild(context, grid, new Sparkline());
            Grid.SetColumn(trend, 4);
            trend.Width = 64.0;
            trend.Height = 16.0;
            trend.HorizontalAlignment = HorizontalAlignment.Left;
            // The sparkline draws the row's Trend values with the FbBlue resource as stroke.
            trend.Bind(Sparkline.ValuesProperty, PathBinding(context, Sparkline.ValuesProperty, CompiledAvaloniaXaml.XamlIlHelpers.RegisterRowTrend()));
            trend.Bind(Sparkline.StrokeProperty, ResourceBinding(context, Sparkline.StrokeProperty, "FbBlue"));
            EndChild(context, trend);

            TextBlock rawText = AddChild(context, grid, new TextBlock());
            Grid.SetColumn(rawText, 5);
            rawText.Bind(TextBlock.TextProperty, PathBinding(context, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.RegisterRowRawText()));
            rawText.Classes.Add("mono");
            rawText.FontSize = 10.5;
            rawText.Bind(TextBlock.ForegroundProperty, ResourceBinding(context, TextBlock.ForegroundProperty, "FbSilver"));
            rawText.VerticalAlignment = VerticalAlignment.Center;
            EndChild(context, rawText);

            TextBlock accessText = AddChild(context, grid, new TextBlock());
            Grid.SetColumn(accessText, 6);
            accessText.Bind(TextBlock.TextProperty, PathBinding(context, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.RegisterRowAccessText()));
            accessText.VerticalAlignment = VerticalAlignment.Center;
            accessText.Classes.Add("micro");
            AddEditableStyle(context, accessText);
            EndChild(context, accessText);

            // The grid and then the root are popped and ended in the reverse of their push order,
            // returning the parent stack to its starting depth.
            context.PopParent();
            grid.EndInit();
            context.PopParent();
            root.EndInit();
            return root;
        }

        /// <summary>
        /// BeginInit runs before the child joins the panel, so it enters the tree while still
        /// initializing. The same instance is returned typed as T so the caller can keep setting
        /// its properties.
        /// </summary>
        private static T AddChild<T>(CompiledAvaloniaXaml.XamlIlContext.Context<MasterPanelView> context, Panel panel, T child) where T : Control
        {
            child.BeginInit();
            panel.Children.Add(child);
            context.PushParent(child);
            return child;
        }

        /// <summary>
        /// Must be called once for each AddChild, innermost first; it pops the stack before ending
        /// the child's init.
        /// </summary>
        private static void EndChild(CompiledAvaloniaXaml.XamlIlContext.Context<MasterPanelView> context, Control child)
        {
            context.PopParent();
            child.EndInit();
        }

        /// <summary>
        /// ProvideTargetProperty is set only for the duration of ProvideValue and cleared
        /// afterwards, so a later call on the same context never sees a stale target.
        /// </summary>
        private static IBinding ResourceBinding(CompiledAvaloniaXaml.XamlIlContext.Context<MasterPanelView> context, object targetProperty, string key)
        {
            DynamicResourceExtension extension = new DynamicResourceExtension(key);
            context.ProvideTargetProperty = targetProperty;
            IBinding binding = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            return binding;
        }

        /// <summary>
        /// A Not step is added ahead of the property step when negate is true, so a true IsEditing
        /// yields false. The property is read through an INotifyPropertyChanged accessor, and the
        /// converter is attached only when one is passed.
        /// </summary>
        private static IBinding PathBinding(CompiledAvaloniaXaml.XamlIlContext.Context<MasterPanelView> context, object targetProperty, IPropertyInfo property, bool negate = false, IValueConverter? converter = null)
        {
            CompiledBindingPathBuilder builder = new CompiledBindingPathBuilder(1);
            if (negate)
                builder = builder.Not();
            CompiledBindingExtension extension = new CompiledBindingExtension(builder.Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            if (converter != null)
                extension.Converter = converter;
            context.ProvideTargetProperty = targetProperty;
            IBinding binding = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            return binding;
        }

        private static void AddEditableStyle(CompiledAvaloniaXaml.XamlIlContext.Context<MasterPanelView> context, TextBlock textBlock)
        {
            // The editable class is added while IsWritable is true and removed while it is false;
            // the string "class:editable" is passed as the binding's target property.
            textBlock.BindClass("editable", PathBinding(context, "class:editable", CompiledAvaloniaXaml.XamlIlHelpers.RegisterRowIsWritable()), null);

            Style style = new Style();
            // Style and setter are pushed so the resource binding below is provided with them as
            // parents, then popped in reverse order.
            context.PushParent(style);
            style.Selector = Selectors.Class(Selectors.OfType(null, typeof(TextBlock)), "editable");
            Setter setter = new Setter();
            context.PushParent(setter);
            setter.Property = TextBlock.ForegroundProperty;
            // The setter's value is a dynamic binding to FbBlueOn, provided against the property
            // returned by EditableForegroundProperty.
            setter.Value = ResourceBinding(context, CompiledAvaloniaXaml.XamlIlHelpers.EditableForegroundProperty(), "FbBlueOn");
            context.PopParent();
            style.Add(setter);
            context.PopParent();
            // Each call adds a new Style to this TextBlock's own Styles. Its selector, TextBlock
            // with class editable, matches the block itself whenever the class is present.
            textBlock.Styles.Add(style);
        }
    }
}
