/*
 * Builds the application's control theme as Avalonia styles and appends them, in order, to a
 * caller-supplied Styles collection. ApplyControlStyles pairs each selector with setters,
 * including text, buttons, inputs, scroll bars, segmented and tab radio buttons, status dots and
 * tooltips. Colours are DynamicResourceExtension values, which Avalonia re-resolves whenever the
 * resource changes. Fonts and the corner radius go through ResolveStaticResource, which looks each
 * key up once while the method runs. Two radio-button styles replace the control template with a
 * ControlTemplate whose content comes from a builder in ControlTemplateBuilders.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml {
    public partial class ColorBrushResources {
        /// <summary>
        /// Each call adds a fresh set of styles, so calling it twice on the same collection adds
        /// duplicates. The order of the Add calls matters: when two added styles match the same
        /// control and set the same property, the later one wins. That is how state and modifier
        /// styles here override the base style before them. The method is unsafe only because it
        /// takes the address of the template builder methods as function pointers. The services
        /// provider must be able to reach FbSans, FbMono and FbRadius when this runs, since those
        /// are fetched immediately.
        /// </summary>
        public static unsafe void ApplyControlStyles(IServiceProvider services, Styles styles) {
            // Base style for every TextBlock; the class styles below are added later, so they
            // replace its font and colour when a class is present.
            styles.Add(new Style(x => x.OfType<TextBlock>()) {
                Setters = {
                    new Setter(TextBlock.FontFamilyProperty, ResolveStaticResource(services, "FbSans")),
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("FbCarbon")),
                }
            });

            // The micro class overrides the base font and foreground because it is added after it.
            // A TextBlock with class micro gets FbMono at size 10, letter spacing 1.2 and FbSilver
            // instead of FbSans and FbCarbon.
            styles.Add(new Style(x => x.OfType<TextBlock>().Class("micro")) {
                Setters = {
                    new Setter(TextBlock.FontFamilyProperty, ResolveStaticResource(services, "FbMono")),
                    new Setter(TextBlock.FontSizeProperty, 10d),
                    new Setter(TextBlock.LetterSpacingProperty, 1.2d),
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("FbSilver")),
                }
            });

            // Changes only the font family, so size and colour still come from the base style or
            // from micro if both classes are set.
            styles.Add(new Style(x => x.OfType<TextBlock>().Class("mono")) {
                Setters = {
                    new Setter(TextBlock.FontFamilyProperty, ResolveStaticResource(services, "FbMono")),
                }
            });

            // Padding is Thickness(left, top, right, bottom), so 20 px of horizontal padding and
            // none vertically. Height is fixed at 32, so vertical centring of the content is what
            // places the text.
            styles.Add(new Style(x => x.OfType<Button>().Class("primary")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("FbBlue")),
                    new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
                    new Setter(TemplatedControl.FontSizeProperty, 12.5d),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium),
                    new Setter(Layoutable.HeightProperty, 32d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(20, 0, 20, 0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, ResolveStaticResource(services, "FbRadius")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                }
            });

            // Targets the ContentPresenter inside the button's template rather than the Button
            // itself. The override therefore lands on the element that paints the button. Hover
            // keeps the same FbBlue and signals the state only through opacity 0.92.
            styles.Add(new Style(x => x.OfType<Button>().Class("primary").Class(":pointerover").Template().OfType<ContentPresenter>()) {
                Setters = {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("FbBlue")),
                    new Setter(Visual.OpacityProperty, 0.92d),
                    new Setter(ContentPresenter.ForegroundProperty, Brushes.White),
                }
            });

            // Added after the hover style, so a button that is both hovered and pressed ends at
            // opacity 0.85 rather than 0.92.
            styles.Add(new Style(x => x.OfType<Button>().Class("primary").Class(":pressed").Template().OfType<ContentPresenter>()) {
                Setters = {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("FbBlue")),
                    new Setter(Visual.OpacityProperty, 0.85d),
                    new Setter(ContentPresenter.ForegroundProperty, Brushes.White),
                }
            });

            // Transparent at rest, with the same 32 px height as primary but 16 px side padding.
            // Unlike primary, it sets no horizontal content alignment.
            styles.Add(new Style(x => x.OfType<Button>().Class("ghost")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FbPewter")),
                    new Setter(TemplatedControl.FontSizeProperty, 12.5d),
                    new Setter(Layoutable.HeightProperty, 32d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(16, 0, 16, 0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, ResolveStaticResource(services, "FbRadius")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                }
            });

            // On hover, the template's presenter gets FbAsh behind FbCarbon text. This replaces
            // the FbPewter foreground from the resting style.
            styles.Add(new Style(x => x.OfType<Button>().Class("ghost").Class(":pointerover").Template().OfType<ContentPresenter>()) {
                Setters = {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("FbAsh")),
                    new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("FbCarbon")),
                }
            });

            // Compact variant of the ghost look: height 28, font 12 and 11 px side padding, with
            // the same transparent, borderless resting state.
            styles.Add(new Style(x => x.OfType<Button>().Class("act")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FbPewter")),
                    new Setter(TemplatedControl.FontSizeProperty, 12d),
                    new Setter(Layoutable.HeightProperty, 28d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(11, 0, 11, 0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, ResolveStaticResource(services, "FbRadius")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                }
            });

            // Same hover colours as the ghost button, applied to the template presenter.
            styles.Add(new Style(x => x.OfType<Button>().Class("act").Class(":pointerover").Template().OfType<ContentPresenter>()) {
                Setters = {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("FbAsh")),
                    new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("FbCarbon")),
                }
            });

            // Fixed 22 by 22 square with no padding and a 1 px FbCloud border. Content is centred
            // both ways, so a short label sits in the middle.
            styles.Add(new Style(x => x.OfType<Button>().Class("mini")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FbPewter")),
                    new Setter(TemplatedControl.FontSizeProperty, 10d),
                    new Setter(Layoutable.WidthProperty, 22d),
                    new Setter(Layoutable.HeightProperty, 22d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, ResolveStaticResource(services, "FbRadius")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("FbCloud")),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                }
            });

            // Changes only the hover background, so the resting FbPewter foreground and FbCloud
            // border stay in effect.
            styles.Add(new Style(x => x.OfType<Button>().Class("mini").Class(":pointerover").Template().OfType<ContentPresenter>()) {
                Setters = {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("FbAsh")),
                }
            });

            // Base look for every TextBox. MinHeight 30 rather than Height lets a multi-line box
            // grow, and text selection uses FbBlueTint.
            styles.Add(new Style(x => x.OfType<TextBox>()) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("FbPanel")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FbCarbon")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("FbCloud")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, ResolveStaticResource(services, "FbRadius")),
                    new Setter(TemplatedControl.FontSizeProperty, 12d),
                    new Setter(Layoutable.MinHeightProperty, 30d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 0, 10, 0)),
                    new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TextBox.SelectionBrushProperty, new DynamicResourceExtension("FbBlueTint")),
                }
            });

            // Matches only a Border named PART_BorderElement inside the TextBox template. A
            // template without a border of that name gets no focus colour. The thickness stays at
            // 1, so focusing changes only the colour and does not shift the layout.
            styles.Add(new Style(x => x.OfType<TextBox>().Class(":focus").Template().OfType<Border>().Name("PART_BorderElement")) {
                Setters = {
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("FbBlue")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                }
            });

            // The hover brush skips a focused box, so one that is both focused and under the
            // pointer keeps FbBlue.
            styles.Add(new Style(x => x.OfType<TextBox>().Class(":pointerover").Not(y => y.Class(":focus")).Template().OfType<Border>().Name("PART_BorderElement")) {
                // FbSilver is the only border change on hover, with the thickness left at the base
                // value.
                Setters = {
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("FbSilver")),
                }
            });

            // Adds only the mono font, so it combines with the base TextBox style instead of
            // replacing it.
            styles.Add(new Style(x => x.OfType<TextBox>().Class("mono")) {
                Setters = {
                    new Setter(TemplatedControl.FontFamilyProperty, ResolveStaticResource(services, "FbMono")),
                }
            });

            // Uses the same colours, border, radius, font size, minimum height and padding as the
            // base TextBox, so the two controls line up in a row.
            styles.Add(new Style(x => x.OfType<ComboBox>()) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("FbPanel")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FbCarbon")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("FbCloud")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, ResolveStaticResource(services, "FbRadius")),
                    new Setter(TemplatedControl.FontSizeProperty, 12d),
                    new Setter(Layoutable.MinHeightProperty, 30d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 0, 10, 0)),
                    new Setter(ComboBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                }
            });

            // Only font size and colour are set; the check glyph keeps its default look.
            styles.Add(new Style(x => x.OfType<CheckBox>()) {
                Setters = {
                    new Setter(TemplatedControl.FontSizeProperty, 12d),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FbGraphite")),
                }
            });

            // Clearing both the on and off content removes the text labels next to the switch and
            // leaves only the switch itself.
            styles.Add(new Style(x => x.OfType<ToggleSwitch>()) {
                Setters = {
                    new Setter(ToggleSwitch.OnContentProperty, null),
                    new Setter(ToggleSwitch.OffContentProperty, null),
                }
            });

            // The pseudo-class picks the orientation, so a vertical bar gets an 8 px width and its
            // length stays free.
            styles.Add(new Style(x => x.OfType<ScrollBar>().Class(":vertical")) {
                Setters = {
                    new Setter(Layoutable.WidthProperty, 8d),
                }
            });

            // Mirrors the vertical rule: a horizontal bar gets an 8 px height.
            styles.Add(new Style(x => x.OfType<ScrollBar>().Class(":horizontal")) {
                Setters = {
                    new Setter(Layoutable.HeightProperty, 8d),
                }
            });

            // Outer frame of a segmented control. ClipToBounds keeps the children from painting
            // outside the border.
            styles.Add(new Style(x => x.OfType<Border>().Class("seg")) {
                Setters = {
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("FbCloud")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(Border.CornerRadiusProperty, ResolveStaticResource(services, "FbRadius")),
                    new Setter(Visual.ClipToBoundsProperty, true),
                }
            });

            // The template content is supplied as a pointer to BuildSegmentItemTemplate plus the
            // services provider. The controls come from that builder when the template is applied,
            // not here. One template object is shared by every seg-item style application.
            var segmentItemTemplate = new ControlTemplate {
                Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>(
                    (nint)(delegate*<IServiceProvider, object>)&ControlTemplateBuilders.BuildSegmentItemTemplate, services)
            };
            // Replacing TemplateProperty means seg-item radio buttons do not use the standard
            // radio button visuals, only what BuildSegmentItemTemplate builds.
            styles.Add(new Style(x => x.OfType<RadioButton>().Class("seg-item")) {
                Setters = {
                    new Setter(TemplatedControl.TemplateProperty, segmentItemTemplate),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FbPewter")),
                }
            });

            // Needs a Border named segBg inside the template; the checked segment fills it with
            // FbBlueTint.
            styles.Add(new Style(x => x.OfType<RadioButton>().Class("seg-item").Class(":checked").Template().OfType<Border>().Name("segBg")) {
                Setters = {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("FbBlueTint")),
                }
            });

            // The checked segment's text switches from FbPewter to FbBlueOn and becomes medium
            // weight. This style is added after the resting seg-item style, so it takes
            // precedence.
            styles.Add(new Style(x => x.OfType<RadioButton>().Class("seg-item").Class(":checked")) {
                Setters = {
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FbBlueOn")),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium),
                }
            });

            // Built the same way as the segment template but from BuildPageTabTemplate.
            var pageTabTemplate = new ControlTemplate {
                Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>(
                    (nint)(delegate*<IServiceProvider, object>)&ControlTemplateBuilders.BuildPageTabTemplate, services)
            };
            // Tabs use FbSilver text at rest and a 20 px right margin that spaces neighbouring
            // tabs.
            styles.Add(new Style(x => x.OfType<RadioButton>().Class("ptab")) {
                Setters = {
                    new Setter(TemplatedControl.TemplateProperty, pageTabTemplate),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FbSilver")),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 20, 0)),
                }
            });

            // The checked tab colours a Border named line in its template with FbBlue. If the
            // template has no border by that name, no indicator appears.
            styles.Add(new Style(x => x.OfType<RadioButton>().Class("ptab").Class(":checked").Template().OfType<Border>().Name("line")) {
                Setters = {
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("FbBlue")),
                }
            });

            // The checked tab's text moves from FbSilver to FbCarbon in medium weight.
            styles.Add(new Style(x => x.OfType<RadioButton>().Class("ptab").Class(":checked")) {
                Setters = {
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FbCarbon")),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium),
                }
            });

            // A 5 by 5 ellipse filled with FbDotIdle by default.
            styles.Add(new Style(x => x.OfType<Ellipse>().Class("dot")) {
                Setters = {
                    new Setter(Layoutable.WidthProperty, 5d),
                    new Setter(Layoutable.HeightProperty, 5d),
                    new Setter(Shape.FillProperty, new DynamicResourceExtension("FbDotIdle")),
                }
            });

            // Requires both classes. It comes after the plain dot style, so a dot with class on is
            // filled with FbGreen instead of FbDotIdle, and its size is unchanged.
            styles.Add(new Style(x => x.OfType<Ellipse>().Class("dot").Class("on")) {
                Setters = {
                    new Setter(Shape.FillProperty, new DynamicResourceExtension("FbGreen")),
                }
            });

            // Tooltips reuse the panel background, cloud border and shared radius of the inputs.
            // Thickness(10, 6, 10, 6) gives 10 px padding at the sides and 6 px at the top and
            // bottom.
            styles.Add(new Style(x => x.OfType<ToolTip>()) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("FbPanel")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FbGraphite")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("FbCloud")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, ResolveStaticResource(services, "FbRadius")),
                    new Setter(TemplatedControl.FontSizeProperty, 11.5d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 6, 10, 6)),
                }
            });
        }

        /// <summary>
        /// Resolves the key through StaticResourceExtension at the moment of the call, using the
        /// supplied services for the lookup. The value is then stored directly in the setter.
        /// Unlike the DynamicResourceExtension setters, a later change to FbSans, FbMono or
        /// FbRadius does not reach styles that were already built.
        /// </summary>
        private static object? ResolveStaticResource(IServiceProvider services, string key) {
            // A new extension is created per call, so each setter that uses this helper does its
            // own lookup of the key.
            return new StaticResourceExtension(key).ProvideValue(services);
        }
    }
}
