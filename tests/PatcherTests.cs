/*
 * Tests the Patcher and RemoteFile with small cases: the prefix and real name drawn from a listed
 * path, the files each TargetPlatform wants, parsing of the manifest and hash list, the plan built
 * from local files, the hash cache, and refusal of a bad download. Each test plans against its own
 * empty temp folder as the install folder. Network tests start a loopback web app and point
 * HttpClient.DefaultProxy at it, so the patcher's requests to its host reach that app.
 */
using System.Net;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace GalbeVio.Tests;

public sealed class PatcherTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("solneto-patcher").FullName;

    public void Dispose()
    {
        // The proxy and Patcher.Target are static and outlive the test, so both are reset before
        // the folder is removed.
        HttpClient.DefaultProxy = new WebProxy();
        Patcher.Target = Platform.Current;
        Directory.Delete(_dir, true);
    }

    Patcher NewPatcher() => new("patch.game.example", 2596, _dir);

    string Put(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    static string Md5(string text) => Convert.ToHexString(MD5.HashData(System.Text.Encoding.UTF8.GetBytes(text)));

    /// <summary>Arguments that start a test server on a free loopback port, quietly.</summary>
    internal static readonly string[] Loopback = ["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"];

    /// <summary>
    /// StartAsync must come first: with port 0 the real address is known only once the app listens,
    /// and Urls.First() then hands it to the proxy.
    /// </summary>
    static async Task<WebApplication> Serve(WebApplication app)
    {
        await app.StartAsync();
        HttpClient.DefaultProxy = new WebProxy(app.Urls.First());
        return app;
    }

    [Fact]
    public void NamesDropPrefixesOnlyFromTheFileName()
    {
        // The prefix comes only from the last path segment: "+maps/-x/+map0.mul" keeps "+maps/-x/"
        // and loses just the "+" before map0.mul, while "-maps/map0.mul" has none. Backslashes
        // become slashes and a leading slash is dropped.
        var cases = new (string Prefixed, string Prefix, string Real)[]
        {
            (@"data\-old.mul", "-", "data/old.mul"),
            ("/+settings.cfg", "+", "settings.cfg"),
            ("+maps/-x/+map0.mul", "+", "+maps/-x/map0.mul"),
            ("-maps/map0.mul", "", "-maps/map0.mul"),
        };
        foreach (var (prefixed, prefix, real) in cases)
        {
            var f = new RemoteFile(prefixed, "", "", 0);
            Assert.Equal((prefix, real), (f.Prefix, f.RealName));
        }
    }

    [Fact]
    public void EachPlatformTakesItsOwnClientTreeAndTheSharedFiles()
    {
        string[] all = ["map0.mul", "data/sound.mul", "Razor.dll", "Setup.EXE", "ClassicUO/ClassicUO.exe", "Razor/Razor.exe",
            "RazorEnhanced/a.cfg", "ClassicUO-linux/cuo", "ClassicUO-mac/arm64/cuo", "ClassicUO-mac/x64/lib/a.dylib"];
        // Windows takes the first seven names. The other targets keep only the two shared files
        // and their own client subtree, so MacArm64 gets ClassicUO-mac/arm64 but not the x64
        // folder.
        var wanted = new Dictionary<TargetPlatform, string[]>
        {
            [TargetPlatform.Windows] = all[..7],
            [TargetPlatform.Linux] = ["map0.mul", "data/sound.mul", "ClassicUO-linux/cuo"],
            [TargetPlatform.MacArm64] = ["map0.mul", "data/sound.mul", "ClassicUO-mac/arm64/cuo"],
            [TargetPlatform.MacX64] = ["map0.mul", "data/sound.mul", "ClassicUO-mac/x64/lib/a.dylib"],
        };

        foreach (var (target, names) in wanted)
        {
            Patcher.Target = target;
            Assert.Equal(names, all.Where(Patcher.IsWanted).ToArray());
        }
    }

    [Fact]
    public async Task ManifestAndHashListSkipBomCrlfAndShortLines()
    {
        // The stand-in writes clean lists, so this server sends the text as it is.
        await using var app = WebApplication.Create(Loopback);
        app.MapGet("/manifest", () => "\uFEFF[2.1.0]\r\nnotes\r\n");
        // Only two of the five lines survive: the blank line, the line with two fields and the
        // line whose name is a space are all dropped. The BOM is stripped from the first name, and
        // data\-b.mul stays as sent.
        app.MapGet("/hashes", () => "\uFEFFa.mul\tAA\tL1\t5\r\n\r\nshort\tBB\r\n \tCC\tL\t1\r\ndata\\-b.mul\tDD\tL2\t7\r\n");
        await Serve(app);

        Assert.Equal("2.1.0", await NewPatcher().GetManifestVersionAsync(default));
        Assert.Equal([new RemoteFile("a.mul", "AA", "L1", 5), new RemoteFile(@"data\-b.mul", "DD", "L2", 7)],
            await NewPatcher().GetRemoteFilesAsync(default));
    }

    [Fact]
    public async Task PlanFollowsPrefixesThenSizeThenHash()
    {
        Put("gone.mul", "x");
        Put("kept.cfg", "mine");
        Put("short.mul", "abc");
        Put("other.mul", "abcd");
        Put("same.mul", "same");
        // Expected trace, in list order: -gone.mul exists, so Delete. -absent.mul is missing, so
        // nothing. +kept.cfg exists, so it is kept despite its other hash. +new.cfg is missing, so
        // Download. short.mul is 3 bytes against 4, so Download. other.mul has the same size but a
        // different MD5, so Download. same.mul matches, so nothing.
        RemoteFile[] remote =
        [
            new("-gone.mul", "", "", 1), new("-absent.mul", "", "", 1),
            new("+kept.cfg", Md5("theirs"), "", 6), new("+new.cfg", "", "", 1),
            new("short.mul", Md5("abcd"), "", 4), new("other.mul", Md5("wxyz"), "", 4), new("same.mul", Md5("same"), "", 4),
        ];

        var plan = await NewPatcher().PlanAsync(remote, null, default);

        Assert.Equal(["gone.mul Delete", "new.cfg Download", "short.mul Download", "other.mul Download"],
            plan.Select(p => $"{p.File.RealName} {p.Action}"));

        // The path resolves above the install folder, so planning fails, and the message shows the
        // name with its "-" removed.
        var ex = await Assert.ThrowsAsync<IOException>(() => NewPatcher().PlanAsync([new("data/../../-gone.mul", "", "", 1)], null, default));
        Assert.Equal("data/../../gone.mul is outside the install folder", ex.Message);
    }

    [Fact]
    public async Task PlanTrustsTheHashCacheWhileSizeAndTimeStand()
    {
        var path = Put("map0.mul", "good");
        RemoteFile[] remote = [new("map0.mul", Md5("good"), "", 4)];
        Assert.Empty(await NewPatcher().PlanAsync(remote, null, default));

        var time = File.GetLastWriteTimeUtc(path);
        // "evil" has the same 4 bytes as "good", and the old write time is restored. A fresh
        // Patcher still plans nothing, so the cached hash outlives the instance and is trusted
        // while size and time match.
        File.WriteAllText(path, "evil");
        File.SetLastWriteTimeUtc(path, time);
        Assert.Empty(await NewPatcher().PlanAsync(remote, null, default));

        // A one-second change in write time is enough to force a rehash, which finds the mismatch.
        File.SetLastWriteTimeUtc(path, time.AddSeconds(1));
        Assert.Single(await NewPatcher().PlanAsync(remote, null, default));
    }

    [Fact]
    public async Task ApplyRejectsAChecksumMismatchAndKeepsTheOldFile()
    {
        await using var app = await Serve(PatchServer.Build([.. Loopback, "--root", WindowTests.Sample()]));
        var path = Put("map0.mul", "old");
        var bad = new RemoteFile("map0.mul", Md5("not what is served"), "", 18);

        // The served map0.mul cannot match this MD5, so the download must be refused.
        var ex = await Assert.ThrowsAsync<IOException>(() => NewPatcher().ApplyAsync([new PatchItem(bad, PatchAction.Download)], null, default));

        Assert.Equal("Checksum mismatch for map0.mul", ex.Message);
        Assert.Equal("old", File.ReadAllText(path));
        // After the refusal the old content is still there and no ".part" file is left behind.
        Assert.False(File.Exists(path + ".part"));
    }
}
