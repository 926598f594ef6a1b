using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace CompiledAvaloniaXaml {
    public partial class ColorBrushResources {
        /// <summary>The templates of the seg-item and ptab radio buttons.</summary>
        internal static class ControlTemplateBuilders {
            /// <summary>A segment: the content inside a Border named segBg, which the :checked style tints.</summary>
            public static object BuildSegmentItemTemplate(IServiceProvider services) {
                var segBg = new Border {
                    Name = "segBg",
                    Padding = new Thickness(12, 0, 12, 0),
                    Child = Presenter(),
                };
                // Template priority, so the :checked style's tint wins over it.
                segBg.SetValue(Border.BackgroundProperty, Brushes.Transparent, BindingPriority.Template);
                return segBg;
            }

            /// <summary>A page tab: the content above a Border named line, whose bottom edge the :checked style colours.</summary>
            public static object BuildPageTabTemplate(IServiceProvider services) {
                var presenter = Presenter();
                presenter.Margin = new Thickness(0, 0, 0, 6);
                var line = new Border {
                    Name = "line",
                    Height = 2,
                    BorderThickness = new Thickness(0, 0, 0, 2),
                };
                line.SetValue(Border.BorderBrushProperty, Brushes.Transparent, BindingPriority.Template);
                DockPanel.SetDock(line, Dock.Bottom);
                return new DockPanel {
                    Background = Brushes.Transparent,
                    Children = { line, presenter },
                };
            }

            private static ContentPresenter Presenter() {
                var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
                presenter[!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty);
                presenter[!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty);
                presenter[!ContentPresenter.HorizontalContentAlignmentProperty] = new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty);
                presenter.VerticalAlignment = VerticalAlignment.Center;
                return presenter;
            }
        }
    }
}
