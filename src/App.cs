/*
 * Starts the Avalonia app: merges the design tokens and the code-built English strings into the
 * application resources, adds the Fluent theme and the control styles, and opens the main window
 * under a classic desktop lifetime.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using CompiledAvaloniaXaml;
using Fieldbench.App.Views;

namespace Fieldbench.App;

public class App : Application
{
    /// <summary>Tokens, the English strings, the Fluent theme and the control styles, in that order.</summary>
    public override void Initialize()
    {
        var tokens = (ResourceDictionary)AvaloniaXamlLoader.Load(new Uri("avares://Fieldbench.App/Themes/Tokens.axaml"));
        Resources.MergedDictionaries.Add(tokens);
        // The XAML service context has this app as its root and the tokens dictionary pushed as
        // parent, and both code-built calls below receive it.
        var services = new XamlIlContext.Context<App>(null, this);
        services.PushParent(tokens);
        Resources.MergedDictionaries.Add(ColorBrushResources.CreateStrings(services));
        Styles.Add(new FluentTheme());
        ColorBrushResources.ApplyControlStyles(services, Styles);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a main window; any other lifetime gets none here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
