using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;

#nullable disable
namespace Fieldbench.App.Views {
    public partial class SessionSideView : global::Avalonia.Controls.UserControl {
        private partial class SessionRowBuilders {
            private static IValueConverter FindConverter(IServiceProvider serviceProvider, string key) {
                SessionSideView root = null;
                if (serviceProvider != null && serviceProvider.GetService(typeof(IRootObjectProvider)) is IRootObjectProvider provider)
                    root = provider.RootObject as SessionSideView;
                return root?.FindResource(key) as IValueConverter;
            }
            static public object CreateFieldKindConverter(IServiceProvider serviceProvider) {
                return new global::Fieldbench.App.Converters.FieldKindBrushConverter();
            }
            static public object CreateTintedFieldKindConverter(IServiceProvider serviceProvider) {
                return new global::Fieldbench.App.Converters.FieldKindBrushConverter() {
                    Tint = true
                };
            }
            static public object CreateUniformGrid(IServiceProvider serviceProvider) {
                var grid = new UniformGrid();
                grid.SetValue(UniformGrid.ColumnsProperty, 8, BindingPriority.Template);
                return grid;
            }
            static public object CreateStatusBorder(IServiceProvider serviceProvider) {
                var border = new Border {
                    Height = 22,
                    Margin = new Thickness(1),
                    CornerRadius = new CornerRadius(3)
                };
                border.Bind(Border.BackgroundProperty, new Binding("Kind") { Converter = FindConverter(serviceProvider, "FieldTint") });
                border.Bind(ToolTip.TipProperty, new Binding("Tip"));

                var text = new TextBlock();
                border.Child = text;
                text.Bind(TextBlock.TextProperty, new Binding("Label"));
                text.Classes.Add("mono");
                text.FontSize = 11;
                text.Bind(TextBlock.ForegroundProperty, new Binding("Kind") { Converter = FindConverter(serviceProvider, "FieldBrush") });
                text.HorizontalAlignment = HorizontalAlignment.Center;
                text.VerticalAlignment = VerticalAlignment.Center;
                return border;
            }
            static public object CreateRowBorder(IServiceProvider serviceProvider) {
                var border = new Border {
                    Height = 25
                };
                border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("FbRowLine"));
                border.BorderThickness = new Thickness(0, 0, 0, 1);

                var dock = new DockPanel();
                border.Child = dock;
                dock.VerticalAlignment = VerticalAlignment.Center;

                var marker = new Rectangle();
                dock.Children.Add(marker);
                marker.Width = 2;
                marker.Height = 12;
                marker.RadiusX = 1;
                marker.RadiusY = 1;
                DockPanel.SetDock(marker, Dock.Left);
                marker.Bind(Shape.FillProperty, new Binding("Kind") { Converter = FindConverter(serviceProvider, "FieldBrush") });

                var name = new TextBlock();
                dock.Children.Add(name);
                name.Bind(TextBlock.TextProperty, new Binding("Name"));
                name.FontSize = 11;
                name.Width = 94;
                name.Margin = new Thickness(10, 0, 0, 0);
                name.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("FbSilver"));
                DockPanel.SetDock(name, Dock.Left);
                name.VerticalAlignment = VerticalAlignment.Center;

                var raw = new TextBlock();
                dock.Children.Add(raw);
                raw.Bind(TextBlock.TextProperty, new Binding("Raw"));
                raw.Classes.Add("mono");
                raw.FontSize = 10.5;
                raw.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("FbSilver"));
                DockPanel.SetDock(raw, Dock.Right);
                raw.HorizontalAlignment = HorizontalAlignment.Right;
                raw.VerticalAlignment = VerticalAlignment.Center;

                var value = new TextBlock();
                dock.Children.Add(value);
                value.Bind(TextBlock.TextProperty, new Binding("Value"));
                value.FontSize = 11.5;
                value.Bind(TextBlock.ForegroundProperty, value.GetResourceObservable("FbCarbon"), BindingPriority.Style);
                value.Margin = new Thickness(0, 0, 8, 0);
                value.Classes.Add("mono");
                value.BindClass("bad", new Binding("IsInvalid"), null);
                value.VerticalAlignment = VerticalAlignment.Center;

                var badStyle = new Style {
                    Selector = Selectors.Class(Selectors.OfType(null, typeof(TextBlock)), "bad")
                };
                badStyle.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("FbRed")));
                value.Styles.Add(badStyle);
                return border;
            }
        }
    }
}
