/*
 * Holds host-specific details. Current picks Windows, Mac arm64 or x64 by OS architecture, or
 * Linux otherwise; Patcher's Target and ClientRelativePath both follow it. StartClient requires
 * the client file, adds execute bits outside Windows, and on macOS clears quarantine and ad-hoc
 * signs through Run before starting the client with fixed connection arguments.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GalbeVio;

/// <summary>
/// Everything host-specific lives here: install location, client path and how to start it.
/// </summary>
public static class Platform
{
    public const string LinuxClientFolder = "ClassicUO-linux";
    public const string MacClientFolder = "ClassicUO-mac";

    /// <summary>
    /// Any OS other than Windows and macOS counts as Linux.
    /// </summary>
    public static TargetPlatform Current =>
        OperatingSystem.IsWindows() ? TargetPlatform.Windows :
        OperatingSystem.IsMacOS() ? (RuntimeInformation.OSArchitecture == Architecture.Arm64 ? TargetPlatform.MacArm64 : TargetPlatform.MacX64) :
        TargetPlatform.Linux;

    public static string DefaultInstallPath => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolneTo")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "SolneTo");

    /// <summary>
    /// Where the client lives relative to the install root.
    /// </summary>
    public static string ClientRelativePath => Current switch
    {
        TargetPlatform.Windows => Path.Combine("ClassicUO", "ClassicUO.exe"),
        TargetPlatform.MacArm64 => Path.Combine(MacClientFolder, "arm64", "cuo"),
        TargetPlatform.MacX64 => Path.Combine(MacClientFolder, "x64", "cuo"),
        _ => Path.Combine(LinuxClientFolder, "cuo"),
    };

    /// <summary>Launch the game client window.</summary>
    public static void StartClient(string installPath)
    {
        var exe = Path.Combine(installPath, ClientRelativePath);
        if (!File.Exists(exe))
            throw new FileNotFoundException("The game client is not installed yet. Run the update first.", exe);

        // Execute bits are added for user, group and others while the existing mode is kept; files
        // written by File.Create lack them.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) |
                UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);

        if (OperatingSystem.IsMacOS())
            PrepareMacClient(exe);

        // UseShellExecute is off so the binary runs directly, with its own folder as working
        // directory.
        Process.Start(new ProcessStartInfo(exe)
        {
            WorkingDirectory = Path.GetDirectoryName(exe)!,
            UseShellExecute = false,
            ArgumentList =
            {
                "-uopath", installPath,
                "-ip", "shard.example",
                "-port", "2595",
                "-plugins", "",
            },
        });
    }

    /// <summary>
    /// Clears the quarantine flag and ad-hoc signs the client and its native libraries
    /// when the client lacks a valid signature.
    /// </summary>
    static void PrepareMacClient(string exe)
    {
        var dir = Path.GetDirectoryName(exe)!;

        // Exit codes are ignored here; -r covers the whole client folder and -d deletes the
        // attribute.
        Run("xattr", "-dr", "com.apple.quarantine", dir);

        // A client that already has a valid signature is left alone.
        if (Run("codesign", "-v", exe) == 0)
            return;

        // Only .dylib files directly in the client folder are checked, not subfolders, and they
        // are signed before the executable.
        foreach (var dylib in Directory.EnumerateFiles(dir, "*.dylib"))
            if (Run("codesign", "-v", dylib) != 0)
                Run("codesign", "--force", "--sign", "-", dylib);

        Run("codesign", "--force", "--sign", "-", exe);
    }

    static int Run(string program, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(program) { UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardError = true, RedirectStandardOutput = true };
            foreach (var a in args)
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // Output from both streams is read and discarded.
            p.StandardOutput.ReadToEnd();
            p.StandardError.ReadToEnd();
            // If the process has not exited within 60 seconds, reading ExitCode throws and the
            // catch returns -1.
            p.WaitForExit(60000);
            return p.ExitCode;
        }
        catch
        {
            // A start failure, such as the program not being found, also returns -1, which callers
            // treat as failure.
            return -1;
        }
    }

    public static void OpenUrl(string url)
    {
        try
        {
            // Windows opens the URL through the shell, macOS through "open" and others through
            // "xdg-open".
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            else if (OperatingSystem.IsMacOS())
                Process.Start(new ProcessStartInfo("open") { ArgumentList = { url } });
            else
                Process.Start(new ProcessStartInfo("xdg-open") { ArgumentList = { url } });
        }
        catch { /* no browser available */ }
    }
}
