using Avalonia;
using Avalonia.Headless;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(GalbeVio.Tests.TestApp))]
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
