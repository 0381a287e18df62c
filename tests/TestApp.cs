using Avalonia;
using Avalonia.Headless;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(GalbeVio.Tests.TestApp))]
// One application for all tests: per-test isolation disposes the fonts while an earlier test's
// window may still be drawing, which left later windows without system fonts.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
// The tests share the settings folder variable and HttpClient.DefaultProxy, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalbeVio.Tests;

public static class TestApp
{
    // The headless drawing stub cannot load the window's font, so Skia draws.
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
