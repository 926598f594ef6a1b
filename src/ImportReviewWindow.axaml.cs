/*
 * Builds one row of the import review list in code: a bordered grid of nine columns whose cells
 * are bound by compiled bindings to properties of the row's point item. The row gets a "warn"
 * class when the point needs review, which switches its background to an amber resource. The
 * address box gets a "bad" class when the address is invalid. The status column stacks a green
 * text and an amber pill whose visibilities are bound to opposite values of the same ready flag.
 * DetailCell and PathBinding keep the repeated cell styling and binding setup in one place, and
 * colours come from dynamic resources so theme changes reach existing rows.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Styling;
using CompiledAvaloniaXaml;

namespace Fieldbench.App.Views;

public partial class ImportReviewWindow : Window
{
    private partial class XamlContextFactory
    {
        /// <summary>
        /// Each call creates a new, separate row tree; none of its bindings name a source, so they
        /// resolve against the data context the row is given.
        /// </summary>
        public static object BuildPointRow(IServiceProvider serviceProvider)
        {
            var row = new Border
            {
                Height = 32,
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
            row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("FbRowLine"));
            row.BindClass("warn", PathBinding(XamlIlHelpers.ImportPointNeedsReview()), null);
            // The style sits in the row's own Styles and matches the Border only while the "warn"
            // class is set, so a row that no longer needs review drops back to its default
            // background.
            row.Styles.Add(new Style(x => x.OfType<Border>().Class("warn"))
            {
                Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("FbAmberRow")) },
            });

            var grid = new Grid
            {
                Margin = new Thickness(22, 0, 22, 0),
                ColumnDefinitions = new ColumnDefinitions("30,76,*,92,66,60,58,40,158"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            row.Child = grid;

            var includeBox = new CheckBox { MinHeight = 20 };
            Grid.SetColumn(includeBox, 0);
            // The check box state follows the point's Include property.
            includeBox.Bind(ToggleButton.IsCheckedProperty, PathBinding(XamlIlHelpers.ImportPointInclude()));
            grid.Children.Add(includeBox);

            var addressBox = new TextBox
            {
                MinHeight = 24,
                Height = 24,
                FontSize = 11,
                Padding = new Thickness(6, 0, 6, 0),
                BorderThickness = new Thickness(0, 0, 0, 0),
                Background = Brushes.Transparent,
            };
            Grid.SetColumn(addressBox, 1);
            addressBox.Bind(TextBox.TextProperty, PathBinding(XamlIlHelpers.ImportPointAddressText()));
            addressBox.Classes.Add("mono");
            // The "bad" class turns the address text red through the style below; the name box has
            // no such check.
            addressBox.BindClass("bad", PathBinding(XamlIlHelpers.ImportPointAddressInvalid()), null);
            addressBox.Styles.Add(new Style(x => x.OfType<TextBox>().Class("bad"))
            {
                Setters = { new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FbRed")) },
            });
            grid.Children.Add(addressBox);

            var nameBox = new TextBox
            {
                MinHeight = 24,
                Height = 24,
                FontSize = 12,
                Padding = new Thickness(6, 0, 6, 0),
                BorderThickness = new Thickness(0, 0, 0, 0),
                Background = Brushes.Transparent,
            };
            Grid.SetColumn(nameBox, 2);
            nameBox.Bind(TextBox.TextProperty, PathBinding(XamlIlHelpers.ImportPointName()));
            grid.Children.Add(nameBox);

            // Columns 3 to 6 are read-only text cells that share the pewter mono styling from
            // DetailCell.
            grid.Children.Add(DetailCell(3, XamlIlHelpers.ImportPointType()));
            grid.Children.Add(DetailCell(4, XamlIlHelpers.ImportPointOrder()));
            grid.Children.Add(DetailCell(5, XamlIlHelpers.ImportPointScaleText()));
            grid.Children.Add(DetailCell(6, XamlIlHelpers.ImportPointUnit()));

            var accessCell = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(accessCell, 7);
            accessCell.Bind(TextBlock.TextProperty, PathBinding(XamlIlHelpers.ImportPointAccess()));
            accessCell.Classes.Add("micro");
            grid.Children.Add(accessCell);

            // A Panel places its children on top of each other, so the plain text and the pill
            // occupy the same spot and only the one whose visibility binding is true shows.
            var statusPanel = new Panel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            Grid.SetColumn(statusPanel, 8);
            grid.Children.Add(statusPanel);

            var okText = new TextBlock { FontSize = 10 };
            okText.Bind(TextBlock.TextProperty, PathBinding(XamlIlHelpers.ImportPointStatusText()));
            okText.Classes.Add("mono");
            okText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("FbGreen"));
            okText.Bind(Visual.IsVisibleProperty, PathBinding(XamlIlHelpers.ImportPointIsReady()));
            statusPanel.Children.Add(okText);

            var pill = new Border
            {
                CornerRadius = new CornerRadius(20, 20, 20, 20),
                Padding = new Thickness(9, 2, 9, 2),
            };
            pill.Bind(Border.BackgroundProperty, new DynamicResourceExtension("FbAmberTint"));
            // The negated path shows the pill exactly when the status text is hidden, so a point
            // that is not ready gets the amber badge.
            pill.Bind(Visual.IsVisibleProperty, PathBinding(XamlIlHelpers.ImportPointIsReady(), negate: true));
            statusPanel.Children.Add(pill);

            var pillText = new TextBlock { FontSize = 10 };
            pillText.Bind(TextBlock.TextProperty, PathBinding(XamlIlHelpers.ImportPointStatusText()));
            pillText.Classes.Add("mono");
            pillText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("FbAmber"));
            pill.Child = pillText;

            return row;
        }

        /// <summary>
        /// The column index passed in must match the position in the grid's column definitions, or
        /// the cell lands under the wrong heading.
        /// </summary>
        private static TextBlock DetailCell(int column, IPropertyInfo property)
        {
            var cell = new TextBlock
            {
                FontSize = 10.5,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(cell, column);
            cell.Bind(TextBlock.TextProperty, PathBinding(property));
            cell.Classes.Add("mono");
            cell.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("FbPewter"));
            return cell;
        }

        private static CompiledBindingExtension PathBinding(IPropertyInfo property, bool negate = false)
        {
            var path = new CompiledBindingPathBuilder(1);
            // With negate set, the built path yields the logical inverse of the property's boolean
            // value, which the pill's visibility uses.
            if (negate)
                path = path.Not();
            // Reading through the INotifyPropertyChanged accessor lets the bound control update
            // whenever the item raises PropertyChanged for that property.
            return new CompiledBindingExtension(path.Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
        }
    }
}
