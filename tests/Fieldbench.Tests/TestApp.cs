using Avalonia;
using Avalonia.Headless;
using Fieldbench.Tests;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]
// The UI tests share one dispatcher thread; run one test at a time so none waits on another's work.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Fieldbench.Tests;

/// <summary>The program's own App, on the headless platform.</summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Fieldbench.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
