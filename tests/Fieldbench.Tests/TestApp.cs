using Avalonia;
using Avalonia.Headless;
using Fieldbench.Tests;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]

namespace Fieldbench.Tests;

/// <summary>The program's own App, on the headless platform.</summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Fieldbench.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
