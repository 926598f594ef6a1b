/*
 * Builds, in code, the row templates for a session side panel's answer list, and declares the Side
 * styled property that tells which side the panel stands on. Each row builder returns a 26-high
 * Border with a bottom rule around a DockPanel whose text blocks bind Code, Label and ValueText on
 * the row's data context. The accent row adds a thin track whose inner bar is sized from Fraction,
 * the plain row shows only text, and the note row reuses the plain one. Colors come from dynamic
 * resources, so they follow resource changes after a row is built.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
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
    /// Registered with Left as default, so a view that never sets Side reports Left.
    /// </summary>
    public static readonly StyledProperty<SessionSide> SideProperty =
        AvaloniaProperty.Register<SessionSideView, SessionSide>(
            nameof(Side), SessionSide.Left);

    public SessionSide Side
    {
        get => GetValue(SideProperty);
        set => SetValue(SideProperty, value);
    }

    private void InitializeComponent(bool loadXaml)
    {
        if (loadXaml) AvaloniaXamlLoader.Load(this);
    }

    /// <summary>Built in code: the services' root object is this view, where FindConverter looks.</summary>
    public SessionSideView() => BuildView(new CompiledAvaloniaXaml.XamlIlContext.Context<SessionSideView>(null, this), this);

    private partial class SessionRowBuilders
    {
        public static object BuildAccentRow(IServiceProvider serviceProvider)
        {
            // Only the bottom border is 1 wide, so stacked rows are split by a single line.
            var row = new Border
            {
                Height = 26,
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
            // A dynamic resource binding instead of a fixed brush, so the line color updates when
            // FbRowLine changes.
            row[!Border.BorderBrushProperty] = new DynamicResourceExtension("FbRowLine");

            var dock = new DockPanel { VerticalAlignment = VerticalAlignment.Center };
            row.Child = dock;

            var code = new TextBlock
            {
                FontSize = 10,
                Margin = new Thickness(0, 0, 10, 0),
            };
            // Added first with no Dock set, so it takes the DockPanel's default left dock.
            dock.Children.Add(code);
            code[!TextBlock.TextProperty] = new Binding("Code");
            code.Classes.Add("mono");
            code[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("FbSilver");

            var value = new TextBlock
            {
                Width = 52,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            };
            dock.Children.Add(value);
            value[!TextBlock.TextProperty] = new Binding("ValueText");
            value.Classes.Add("micro");
            // Right-docked children are placed from the outer edge inward in the order they were
            // added: value sits at the far right, the track just to its left.
            DockPanel.SetDock(value, Dock.Right);

            var track = new Border
            {
                Width = 56,
                Height = 2,
                CornerRadius = new CornerRadius(1),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            dock.Children.Add(track);
            DockPanel.SetDock(track, Dock.Right);
            track[!Border.BackgroundProperty] = new DynamicResourceExtension("FbCloud");

            // Left-aligned, so the bar grows from the track's left edge as its width rises.
            var bar = new Rectangle { HorizontalAlignment = HorizontalAlignment.Left };
            track.Child = bar;
            bar[!Shape.FillProperty] = new DynamicResourceExtension("FbBlue");
            // The width comes from Fraction through UiMath.Times56, drawn inside a track fixed at
            // 56 wide.
            bar[!Layoutable.WidthProperty] = new Binding("Fraction") { Converter = UiMath.Times56 };

            var label = new TextBlock
            {
                FontSize = 11.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // Added last, and the DockPanel fills its last child, so the label takes all space
            // left between code and track and ends in an ellipsis when too long.
            dock.Children.Add(label);
            label[!TextBlock.TextProperty] = new Binding("Label");
            label[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("FbCarbon");

            return row;
        }

        /// <summary>
        /// Same layout as the accent row without track and bar; the colors differ, with code in
        /// FbBlue and the label in FbGraphite.
        /// </summary>
        public static object BuildPlainRow(IServiceProvider serviceProvider)
        {
            var row = new Border
            {
                Height = 26,
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
            row[!Border.BorderBrushProperty] = new DynamicResourceExtension("FbRowLine");

            var dock = new DockPanel { VerticalAlignment = VerticalAlignment.Center };
            row.Child = dock;

            var code = new TextBlock
            {
                FontSize = 10,
                Margin = new Thickness(0, 0, 10, 0),
            };
            dock.Children.Add(code);
            code[!TextBlock.TextProperty] = new Binding("Code");
            code.Classes.Add("mono");
            code[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("FbBlue");

            // No fixed width here, unlike the accent row's 52, so the right-docked value takes the
            // width of its text.
            var value = new TextBlock
            {
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            dock.Children.Add(value);
            value[!TextBlock.TextProperty] = new Binding("ValueText");
            value[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("FbSilver");
            DockPanel.SetDock(value, Dock.Right);

            var label = new TextBlock
            {
                FontSize = 11.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // Added last, so it fills whatever space code and value leave and is trimmed with an
            // ellipsis.
            dock.Children.Add(label);
            label[!TextBlock.TextProperty] = new Binding("Label");
            label[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("FbGraphite");

            return row;
        }

        /// <summary>A note row of the answer: the field it is about, then the note (a plain row).</summary>
        public static object BuildNoteRow(IServiceProvider serviceProvider) => BuildPlainRow(serviceProvider);
    }
}

/// <summary>Which side of the window a session panel stands on.</summary>
public enum SessionSide { Left, Right }
