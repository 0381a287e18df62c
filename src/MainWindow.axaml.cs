/*
 * Drives the launcher window: on opening it runs a check that fetches the server's version and
 * file list, works out which local files need work, and stores that plan in _pending. The Play
 * button then applies the plan, launches the client, or retries, depending on that field and the
 * button text. CheckAsync and ApplyAsync share one busy flag and one cancellation source that
 * SetBusy resets, so only one runs at a time and the cancel and close controls stop whichever is
 * active. Progress is drawn by widening two clipping borders, with text and bar changes sent to
 * the UI thread.
 */
namespace GalbeVio;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

public partial class MainWindow : Window
{
    /// <summary>
    /// Matches the 492-pixel bar images inside the clipping borders, so a fraction of 1 reveals the
    /// whole image.
    /// </summary>
    private const double BarWidth = 492.0;

    private readonly LauncherSettings _settings = LauncherSettings.Load();
    /// <summary>
    /// Null means no successful check yet, an empty list means up to date, and a non-empty list
    /// holds the work Play will apply.
    /// </summary>
    private List<PatchItem>? _pending;
    /// <summary>
    /// Replaced by SetBusy(true) at the start of every run, so the cancel and close handlers reach
    /// the current operation.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _busy;

    public MainWindow()
    {
        this.InitializeComponent();
        Opened += async (_, _) => await this.CheckAsync(false);
    }

    /// Compares the local files with the server's list and decides whether there is an update.
    private async Task CheckAsync(bool fullVerify)
    {
        if (this._busy)
        {
            return;
        }

        // SetBusy must run before any use of _cts, because it creates the token source the calls
        // below use.
        this.SetBusy(true);
        this.UpdateFolderText();

        try
        {
            var patcher = new Patcher("patch.game.example", 2596, this._settings.InstallPath);
            this.Status("Contacting the SolneTo patch server...");

            var version = await patcher.GetManifestVersionAsync(this._cts!.Token);
            var remote = await patcher.GetRemoteFilesAsync(this._cts.Token);

            if (fullVerify)
            {
                // Forget what we think we know about local files.
                var cache = Path.Combine(this._settings.InstallPath, ".galbevio-cache.json");
                // File.Delete throws when the install folder does not exist yet, so an absent cache
                // is skipped. The fresh Patcher is built after the delete, while the version and
                // remote list from the first instance are kept.
                if (File.Exists(cache))
                {
                    File.Delete(cache);
                }

                patcher = new Patcher("patch.game.example", 2596, this._settings.InstallPath);
            }

            this.Status($"Checking game files (version {version})...");

            // Bar 1 doubles as the progress bar while checking local files.
            var hashProgress = new Progress<(int Done, int Total)>(p => SetBar(this.Bar1Clip, p.Done, p.Total));
            this._pending = await patcher.PlanAsync(remote, hashProgress, this._cts.Token);

            // Only download actions count toward the size: downloads of 3,145,728 and 2,097,152
            // bytes show as 5.0 MB.
            var downloadBytes = this._pending.Where(p => p.Action == PatchAction.Download).Sum(p => p.File.Size);
            var installed = File.Exists(Path.Combine(this._settings.InstallPath, Platform.ClientRelativePath));

            if (this._pending.Count == 0)
            {
                this.Status($"Up to date (version {version}). Ready to play!");
                this.PlayText.Text = "Play";
            }
            else
            {
                this.Status($"{(installed ? "Update" : "Install")} available: " +
                            $"{this._pending.Count:#,0} files, {downloadBytes / (1024.0 * 1024.0):#,0.0} MB.");
                this.PlayText.Text = installed ? "Update" : "Install";
            }
        }
        catch (OperationCanceledException)
        {
            this.Status("Cancelled.");
        }
        catch (Exception ex)
        {
            this.Status("Could not check for updates: " + ex.Message);
            // With no plan, the next Play press takes the launch-or-retry path. The label reads
            // Play when the client already exists, so an installed game can still start, and Retry
            // otherwise.
            this._pending = null;
            var installed = File.Exists(Path.Combine(this._settings.InstallPath, Platform.ClientRelativePath));
            this.PlayText.Text = installed ? "Play" : "Retry";
        }
        finally
        {
            this.SetBusy(false);
            ClearBar(this.Bar1Clip);
        }
    }

    /// Downloads the pending files, then checks again.
    private async Task ApplyAsync()
    {
        if (this._pending is null || this._pending.Count == 0 || this._busy)
        {
            return;
        }

        this.SetBusy(true);

        try
        {
            Directory.CreateDirectory(this._settings.InstallPath);
            var patcher = new Patcher("patch.game.example", 2596, this._settings.InstallPath);

            var progress = new Progress<(int DoneFiles, int TotalFiles, string CurrentFile, long DoneBytes, long TotalBytes)>(p =>
            {
                // DoneFiles counts finished files, so adding 1 numbers the one in progress: 0 done
                // of 5 shows as 1 of 5.
                this.Status($"Downloading {p.CurrentFile} ({p.DoneFiles + 1:#,0} of {p.TotalFiles:#,0})");
                SetBar(this.Bar1Clip, p.DoneFiles, p.TotalFiles);
                SetBar(this.Bar2Clip, p.DoneBytes, Math.Max(1, p.TotalBytes));
            });

            await patcher.ApplyAsync(this._pending, progress, this._cts!.Token);
            // The plan is cleared only on success. After a cancel or failure it stays, so pressing
            // Update again goes back to ApplyAsync with the same list.
            this._pending = null;
        }
        catch (OperationCanceledException)
        {
            this.Status("Cancelled. Press Update to continue later.");
            this.SetBusy(false);
            return;
        }
        catch (Exception ex)
        {
            this.Status("Update failed: " + ex.Message);
            this.SetBusy(false);
            return;
        }

        // The busy flag must be cleared before the follow-up check, because CheckAsync returns at
        // once while busy.
        this.SetBusy(false);
        ClearBar(this.Bar1Clip);
        ClearBar(this.Bar2Clip);
        await this.CheckAsync(false);
    }

    private async void OnPlay(object? sender, RoutedEventArgs e)
    {
        if (this._pending is null)
        {
            // Not checked yet (or failed checking).
            if (this.PlayText.Text == "Retry")
            {
                await this.CheckAsync(false);
                return;
            }

            try
            {
                Platform.StartClient(this._settings.InstallPath);
                this.Status("Starting SolneTo...");
                await Task.Delay(1500);
                this.Close();
            }
            catch (Exception ex)
            {
                this.Status(ex.Message);
            }

            return;
        }

        if (this._pending.Count > 0)
        {
            await this.ApplyAsync();
        }
        else
        {
            // An empty plan means everything is current, so clearing it and re-entering the
            // handler takes the launch branch above.
            this._pending = null;
            this.OnPlay(sender, e);
        }
    }

    private async void OnVerify(object? sender, RoutedEventArgs e) => await this.CheckAsync(true);

    private async void OnFolder(object? sender, RoutedEventArgs e)
    {
        if (this._busy)
        {
            return;
        }

        var folders = await this.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose where SolneTo is installed",
            AllowMultiple = false,
        });

        // An empty selection, or a folder with no local path, gives null and leaves the settings
        // unchanged.
        var folder = folders.FirstOrDefault()?.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(folder))
        {
            this._settings.InstallPath = folder;
            this._settings.Save();
            await this.CheckAsync(false);
        }
    }

    private void OnWebsite(object? sender, RoutedEventArgs e) => Platform.OpenUrl("https://game.example");

    private void OnDiscord(object? sender, RoutedEventArgs e) => Platform.OpenUrl("https://discord.gg/INVITE_CODE");

    private void OnCancel(object? sender, PointerPressedEventArgs e) => this._cts?.Cancel();

    private void OnMinimize(object? sender, PointerPressedEventArgs e)
    {
        this.WindowState = WindowState.Minimized;
        // Marking the press handled stops it from bubbling to the canvas, which would otherwise
        // start a window drag.
        e.Handled = true;
    }

    private void OnClose(object? sender, PointerPressedEventArgs e)
    {
        this._cts?.Cancel();
        this.Close();
        e.Handled = true;
    }

    private void OnDragWindow(object? sender, PointerPressedEventArgs e)
    {
        // Presses on buttons are left to the buttons. Any other left press moves the borderless
        // window.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && e.Source is not Button)
        {
            this.BeginMoveDrag(e);
        }
    }

    private void SetBusy(bool busy)
    {
        this._busy = busy;
        if (busy)
        {
            this._cts = new CancellationTokenSource();
        }

        this.PlayButton.IsEnabled = !busy;
        this.VerifyButton.IsEnabled = !busy;
        this.CancelButton.IsVisible = busy;
    }

    private void Status(string text) => Dispatcher.UIThread.Post(() => this.StatusText.Text = text);

    private static void SetBar(Border clip, double value, double max)
    {
        // Width is the clamped fraction of BarWidth: 250 of 1000 gives 0.25 × 492 = 123 pixels. A
        // max of zero or less gives 0, and values past max stay at full width.
        var width = max <= 0 ? 0 : Math.Clamp(value / max, 0.0, 1.0) * BarWidth;
        if (Dispatcher.UIThread.CheckAccess())
        {
            clip.Width = width;
        }
        else
        {
            Dispatcher.UIThread.Post(() => clip.Width = width);
        }
    }

    /// <summary>
    /// Background priority makes the reset wait behind normal-priority work already queued, such as
    /// pending progress updates.
    /// </summary>
    private static void ClearBar(Border clip) => Dispatcher.UIThread.Post(() => clip.Width = 0, DispatcherPriority.Background);

    private void UpdateFolderText() => this.FolderText.Text = "Installing to: " + this._settings.InstallPath;
}
