/*
 * Drives MainWindow headlessly through its checks, install, play, verify, cancel and links. Each
 * test gets a temp folder holding a config folder and an install folder, saved as settings before
 * any window opens, plus a patch server built from the sample folder on a loopback port. The
 * default proxy first points where nothing answers, so the window's first check fails until
 * UseServer routes requests to the server, or until Silent routes them to a listener that never
 * replies. Buttons are pressed by raising Click, and waits poll the status text.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace GalbeVio.Tests;

public sealed class WindowTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("solneto-test").FullName;
    readonly WebApplication _server;

    public WindowTests()
    {
        // Settings live under a folder of the test's own, pointing at an install folder of its own.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_dir, "config"));
        Install = Path.Combine(_dir, "install");
        new LauncherSettings { InstallPath = Install }.Save();
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:9"); // nothing listens there

        _server = PatchServer.Build([.. PatcherTests.Loopback, "--root", Sample()]);
        // Starting on the thread pool and blocking there keeps the wait from depending on a
        // continuation queued to this thread's synchronization context.
        Task.Run(() => _server.StartAsync()).GetAwaiter().GetResult();
    }

    string Install { get; }

    public void Dispose()
    {
        HttpClient.DefaultProxy = new WebProxy();
        Task.Run(() => _server.StopAsync()).GetAwaiter().GetResult();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// CallerFilePath fills in this source file's path at compile time. The first ".." removes
    /// WindowTests.cs, the second leaves tests, and the rest leads to stubs/PatchServer/sample
    /// under the project root.
    /// </summary>
    internal static string Sample([CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(here, "..", "..", "stubs", "PatchServer", "sample"));

    /// <summary>The launcher reaches patch.game.example through the stand-in, as with http_proxy.</summary>
    void UseServer() => HttpClient.DefaultProxy = new WebProxy(_server.Urls.First());

    /// <summary>Lays the sample's files into the install folder as an update would.</summary>
    void InstallSample()
    {
        var files = Path.Combine(Sample(), "files");
        foreach (var f in Directory.EnumerateFiles(files, "*", SearchOption.AllDirectories))
        {
            // Only the name matters here; the empty hashes and zero size are never read. "-"
            // entries are skipped as deletions, and the others are copied under their real names,
            // so "+settings.cfg" lands as settings.cfg. Files for every platform are copied.
            var r = new RemoteFile(Path.GetRelativePath(files, f), "", "", 0);
            if (r.Prefix == "-")
                continue;
            var to = Path.Combine(Install, r.RealName);
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
    }

    /// <summary>A server that takes each request and never answers, holding a check or download open.</summary>
    static TcpListener Silent()
    {
        // Port 0 lets the system pick a free port. The listener is started but nothing ever reads
        // from it, so connections open and requests wait for an answer.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}");
        return silent;
    }

    static string Text(Window w, string name) => w.FindControl<TextBlock>(name)!.Text ?? "";

    /// <summary>Clears the status first, so that a wait sees the press's own outcome.</summary>
    static void Press(Window w, string button)
    {
        w.FindControl<TextBlock>("StatusText")!.Text = "";
        w.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    static async Task Until(Window w, Func<bool> done)
    {
        // Polls up to 200 times, 25 ms apart, about five seconds in all. Awaiting lets the window
        // keep working in between, and the final assert shows the last status if the wait ran out.
        for (var i = 0; i < 200 && !done(); i++)
            await Task.Delay(25);
        Assert.True(done(), "Status: " + Text(w, "StatusText"));
    }

    static Task Status(Window w, string start) => Until(w, () => Text(w, "StatusText").StartsWith(start));

    static MainWindow Open()
    {
        var w = new MainWindow();
        // Showing the window starts a check, as every test expects a check status right after
        // opening.
        w.Show();
        return w;
    }

    [AvaloniaFact]
    public async Task RetryChecksAgainAfterAFailedCheck()
    {
        var w = Open();
        // The first check goes to the dead proxy, so the same button turns into Retry.
        await Status(w, "Could not check for updates: ");
        Assert.Equal("Retry", Text(w, "PlayText"));

        // Pressing that button after the proxy is fixed runs a new check instead of an install.
        UseServer();
        Press(w, "PlayButton");
        await Status(w, "Install available: 5 files, 0.0 MB.");
        Assert.Equal("Install", Text(w, "PlayText"));
    }

    [AvaloniaFact]
    public async Task InstallDownloadsDeletesAndLeavesAPresentPlusFile()
    {
        // The sample lists data/old.mul for deletion and settings.cfg with "+", so the first must
        // vanish and the second keep "mine".
        Directory.CreateDirectory(Path.Combine(Install, "data"));
        File.WriteAllText(Path.Combine(Install, "data", "old.mul"), "retired");
        File.WriteAllText(Path.Combine(Install, "settings.cfg"), "mine");
        UseServer();
        var w = Open();
        await Status(w, "Install available: 5 files");

        Press(w, "PlayButton");
        await Status(w, "Up to date (version 1.0.0). Ready to play!");
        Assert.Equal("Play", Text(w, "PlayText"));
        Assert.False(File.Exists(Path.Combine(Install, "data", "old.mul")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(Install, "settings.cfg")));
        Assert.Equal(File.ReadAllText(Path.Combine(Sample(), "files", "data", "sound.mul")),
            File.ReadAllText(Path.Combine(Install, "data", "sound.mul")));
        // The Linux client is installed and the Windows-only Razor.dll is not, so the test expects
        // the Linux target.
        Assert.True(File.Exists(Path.Combine(Install, "ClassicUO-linux", "cuo")));
        Assert.False(File.Exists(Path.Combine(Install, "Razor.dll")));
    }

    [AvaloniaFact]
    public async Task PlayStartsTheClientAndCloses()
    {
        InstallSample();
        UseServer();
        var w = Open();
        await Status(w, "Up to date");

        Press(w, "PlayButton");
        var args = Path.Combine(Install, "ClassicUO-linux", "cuo.args");
        // The sample's client records its arguments in cuo.args, and the window hides once it has
        // launched the client.
        await Until(w, () => File.Exists(args) && !w.IsVisible);
        // The install folder is passed as -uopath, along with the host, the port and an empty
        // plugins value.
        Assert.Equal(["-uopath", Install, "-ip", "shard.example", "-port", "2595", "-plugins", ""], File.ReadAllLines(args));
    }

    [AvaloniaFact]
    public async Task VerifyFindsAChangeTheHashCacheHid()
    {
        UseServer();
        var w = Open();
        await Status(w, "Install available");
        // Verify with no install folder must leave the check result unchanged rather than fail.
        Press(w, "VerifyButton"); // before the install folder exists
        await Status(w, "Install available");

        InstallSample();
        Press(w, "VerifyButton");
        await Status(w, "Up to date");

        // Same size and time: only a fresh hash tells the file changed.
        var map = Path.Combine(Install, "map0.mul");
        var time = File.GetLastWriteTimeUtc(map);
        File.WriteAllText(map, File.ReadAllText(map).ToUpperInvariant());
        File.SetLastWriteTimeUtc(map, time);

        // A plain check trusts the cached hash when size and time match, so only Verify hashing
        // every file anew finds this change.
        Press(w, "VerifyButton");
        await Status(w, "Update available: 1 files");
    }

    [AvaloniaFact]
    public async Task CancelStopsADownload()
    {
        UseServer();
        var w = Open();
        await Status(w, "Install available");

        // The check ran against the real server. Rerouting now makes the download that Play starts
        // hang, so there is time to cancel it.
        using var silent = Silent();
        Press(w, "PlayButton");
        w.UpdateLayout(); // lays out the x beside the status, shown while busy
        // A single mouse down at this point, on the x shown while busy, is enough to cancel.
        w.MouseDown(new Point(630, 494), MouseButton.Left);
        await Status(w, "Cancelled. Press Update to continue later.");
        Assert.Equal("Install", Text(w, "PlayText"));
    }

    [AvaloniaFact]
    public async Task TheSavedFolderIsLoadedAndShownByTheNextWindow()
    {
        // The constructor's Save wrote launcher.json under config/solneto, and a new window reads
        // the install folder back from it.
        Assert.True(File.Exists(Path.Combine(_dir, "config", "solneto", "launcher.json")));
        var w = Open();
        await Until(w, () => Text(w, "FolderText") == "Installing to: " + Install);
    }

    [AvaloniaFact]
    public async Task WebsiteAndDiscordOpenInTheBrowser()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        var log = Path.Combine(_dir, "urls.txt");
        // Sample's "../.." is the stubs folder. Putting it first on PATH makes the link opener
        // found there log each URL to the file named by XDG_OPEN_LOG.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Sample(), "..", "..") + ":" + path);
        Environment.SetEnvironmentVariable("XDG_OPEN_LOG", log);
        try
        {
            var w = Open();
            // Buttons are looked up by their text content, so "Website" and "Discord" name the
            // link buttons.
            var links = w.GetVisualDescendants().OfType<Button>().ToDictionary(b => b.Content as string ?? "");
            links["Website"].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(w, () => File.Exists(log));
            links["Discord"].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(w, () => File.ReadAllLines(log).Length == 2);
            Assert.Equal(["https://game.example", "https://discord.gg/INVITE_CODE"], File.ReadAllLines(log));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("XDG_OPEN_LOG", null);
        }
    }

    [AvaloniaFact]
    public async Task MinimizeAndCloseImagesControlTheWindow()
    {
        // The check never gets an answer, so the window stays at "Contacting" while the title-bar
        // images are clicked.
        using var silent = Silent();
        var w = Open();
        await Status(w, "Contacting");

        w.MouseDown(new Point(734, 24), MouseButton.Left);
        w.MouseUp(new Point(734, 24), MouseButton.Left);
        Assert.Equal(WindowState.Minimized, w.WindowState);

        // Closing in the middle of a check cancels it and hides the window.
        w.MouseDown(new Point(774, 24), MouseButton.Left);
        await Status(w, "Cancelled.");
        Assert.False(w.IsVisible);
    }
}
