using System.Net;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Xunit;

namespace GalbeVio.Tests;

public sealed class WindowTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("solneto-test").FullName;

    public WindowTests()
    {
        // Settings live under a folder of the test's own, pointing at an install folder of its own.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_dir, "config"));
        Install = Path.Combine(_dir, "install");
        new LauncherSettings { InstallPath = Install }.Save();
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:9"); // nothing listens there
    }

    string Install { get; }

    public void Dispose()
    {
        HttpClient.DefaultProxy = new WebProxy();
        Directory.Delete(_dir, true);
    }

    static string Text(Window w, string name) => w.FindControl<TextBlock>(name)!.Text ?? "";

    static async Task Until(Window w, Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++)
            await Task.Delay(25);
        Assert.True(done(), "Status: " + Text(w, "StatusText"));
    }

    [AvaloniaFact]
    public async Task CheckWithNoServerOffersRetry()
    {
        var w = new MainWindow();
        w.Show();

        await Until(w, () => Text(w, "StatusText").StartsWith("Could not check for updates: "));
        Assert.Equal("Retry", Text(w, "PlayText"));
    }
}
