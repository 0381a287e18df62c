/*
 * Works out which client files are out of date on an HTTP patch server and brings them up to date.
 * GetRemoteFilesAsync parses a tab-separated hash list into RemoteFile rows. PlanAsync keeps the
 * rows IsWanted accepts for the current Target, maps each to disk through LocalPath, and turns
 * mismatches into download or delete items. ApplyAsync carries those items out, streaming each
 * download to a ".part" file and checking its MD5 before it replaces the target. The nested
 * HashCache serves both passes, remembers MD5s by size and write time, and is written back when
 * each pass completes.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace GalbeVio;

/// <summary>One row from the update hash list.</summary>
public sealed record RemoteFile(string PrefixedName, string Hash, string LengthHash, long Size)
{
    public string Prefix
    {
        get
        {
            // The prefix is read from the file name only, so "data/-old.mul" has prefix "-" and a
            // marker on a directory name is ignored; backslashes are normalised first so the name
            // splits the same way on every OS.
            var n = Path.GetFileName(PrefixedName.Replace('\\', '/'));
            // Only the first character counts. PlanAsync treats "-" as delete-if-present, "+" as
            // download-if-missing and "" as an ordinary hash-checked file.
            return n.StartsWith('-') ? "-" : n.StartsWith('+') ? "+" : "";
        }
    }

    /// <summary>Path on disk relative to the install root, '/' separated.</summary>
    public string RealName
    {
        get
        {
            // Example: "maps\+map0.mul" becomes "maps/+map0.mul", with directory "maps" and file
            // "map0.mul", giving "maps/map0.mul"; leading slashes are trimmed so the result stays
            // relative.
            var p = PrefixedName.Replace('\\', '/').TrimStart('/');
            // GetDirectoryName gives "" for a bare name and backslashes on Windows, hence the
            // second Replace.
            var d = Path.GetDirectoryName(p)?.Replace('\\', '/') ?? "";
            var f = Path.GetFileName(p).TrimStart('-', '+');
            return d.Length > 0 ? $"{d}/{f}" : f;
        }
    }
}

public enum PatchAction { Download, Delete }

public sealed record PatchItem(RemoteFile File, PatchAction Action);

/// <summary>
/// Talks to the patch server: text manifest + hash list for figuring out
/// what's out of date, then prefixed files for downloading.
/// </summary>
public sealed class Patcher
{
    readonly HttpClient _http;
    readonly string _root; // == UO install path
    readonly HashCache _cache;
    public string Host { get; }
    public int Port { get; }

    /// <summary>Architecture-specific UO clients are mutually exclusive.</summary>
    public static TargetPlatform Target { get; set; } = Platform.Current;

    public Patcher(string host, int port, string installRoot, string? cacheFile = null)
    {
        Host = host;
        Port = port;
        _root = installRoot;
        // The trailing slash on BaseAddress lets relative names such as "manifest" or "data/x.mul"
        // resolve under the server root.
        _http = new HttpClient
        {
            BaseAddress = new Uri($"http://{host}:{port}/"),
            Timeout = TimeSpan.FromMinutes(30),
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("SolneToLauncher/1.0");
        // Cache keys are the absolute paths from LocalPath, so a cache written for a different
        // root gets no hits.
        _cache = HashCache.Load(cacheFile ?? Path.Combine(installRoot, ".galbevio-cache.json"));
    }

    /// <summary>
    /// The shard folder is the UO folder itself; only the client folders differ per platform.
    /// </summary>
    public static bool IsWanted(string realName)
    {
        // top is the first path segment, or "" for a file at the root; e.g.
        // "ClassicUO-mac/arm64/cuo" gives "ClassicUO-mac".
        var top = realName.Contains('/') ? realName[..realName.IndexOf('/')] : "";
        bool Is(string folder) => top.Equals(folder, StringComparison.OrdinalIgnoreCase);

        // Windows needs neither of the other platforms' client trees.
        if (Target == TargetPlatform.Windows)
            return !Is(Platform.LinuxClientFolder) && !Is(Platform.MacClientFolder);

        // On Linux the Mac tree is dropped, on Mac the Linux tree.
        if (Target == TargetPlatform.Linux ? Is(Platform.MacClientFolder) : Is(Platform.LinuxClientFolder))
            return false;

        // Mac has two builds but one install folder at a time: only the running architecture's tree comes down.
        if (Target is TargetPlatform.MacArm64 or TargetPlatform.MacX64 && Is(Platform.MacClientFolder))
        {
            // Strips "top/" to look at the next segment: "ClassicUO-mac/arm64/cuo" gives "arm64",
            // kept only on MacArm64. A file directly under the Mac folder has no further '/', so
            // archTop is "" and the file is dropped.
            var arch = realName[(top.Length + 1)..];
            var archTop = arch.Contains('/') ? arch[..arch.IndexOf('/')] : "";
            return archTop.Equals(Target == TargetPlatform.MacArm64 ? "arm64" : "x64",
                StringComparison.OrdinalIgnoreCase);
        }

        // Windows-only folders are skipped.
        string[] windowsOnly = ["ClassicUO", "Razor", "RazorCE", "RazorEnhanced", "Steam", "GDF", "patcher", "notes"];
        // Reached only for Linux and Mac targets; matching is case-insensitive.
        if (windowsOnly.Any(Is))
            return false;

        // Only root-level files are filtered by extension; an .exe inside a kept folder still
        // passes.
        if (top.Length == 0)
        {
            var ext = Path.GetExtension(realName);
            // .exe/.dll at the top level is of no use outside Windows.
            if (ext.Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".dll", StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    public async Task<string> GetManifestVersionAsync(CancellationToken ct)
    {
        var text = await _http.GetStringAsync("manifest", ct);
        // Only the first line matters, with the BOM removed and "\r" trimmed; "[1.0.0]\r\n..."
        // yields "1.0.0".
        var line = text.TrimStart('\uFEFF').Split('\n')[0].Trim();
        return line.Trim('[', ']'); // [1.0.0]
    }

    public async Task<List<RemoteFile>> GetRemoteFilesAsync(CancellationToken ct)
    {
        var text = await _http.GetStringAsync("hashes", ct);
        var list = new List<RemoteFile>();
        foreach (var raw in text.Split('\n'))
        {
            // Fields are name, hash, length hash and size; the BOM is stripped from every line and
            // fields past the fourth are ignored.
            var line = raw.TrimStart('\uFEFF').TrimEnd('\r');
            var parts = line.Split('\t');
            if (parts.Length < 4 || string.IsNullOrWhiteSpace(parts[0]))
                continue;
            // An unparsable size becomes 0, which skips the hash check both when planning and
            // after downloading.
            long.TryParse(parts[3], out var size);
            list.Add(new RemoteFile(parts[0].Trim(), parts[1].Trim(), parts[2].Trim(), size));
        }
        return list;
    }

    public string LocalPath(RemoteFile f)
    {
        // The path is combined first so the containment check sees the resolved result.
        var path = Path.Combine(_root, f.RealName.Replace('/', Path.DirectorySeparatorChar));
        // A name with ".." segments or a root would reach files outside the install folder.
        var rel = Path.GetRelativePath(_root, path);
        // Comparing against ".." plus a separator keeps names like "..foo" legal. A rooted result
        // means the path is on another drive. The exception aborts the whole plan or apply.
        if (rel == ".." || rel.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(rel))
            throw new IOException($"{f.RealName} is outside the install folder");
        return path;
    }

    /// <summary>Compare manifest against local files and return what needs to change.</summary>
    public async Task<List<PatchItem>> PlanAsync(
        IReadOnlyList<RemoteFile> remote,
        IProgress<(int done, int total)>? progress,
        CancellationToken ct)
    {
        var plan = new List<PatchItem>();
        // Filtering first makes the progress total count only wanted files.
        var wanted = remote.Where(r => IsWanted(r.RealName)).ToList();
        int done = 0;

        foreach (var r in wanted)
        {
            ct.ThrowIfCancellationRequested();
            var local = LocalPath(r);
            var exists = File.Exists(local);

            switch (r.Prefix)
            {
                // A delete is planned only while the file exists, so later runs stop listing it.
                case "-":
                    if (exists)
                        plan.Add(new PatchItem(r, PatchAction.Delete));
                    break;

                // "+" files are never compared, so an existing local copy is kept whatever its
                // contents.
                case "+":
                    // Download only when missing.
                    if (!exists)
                        plan.Add(new PatchItem(r, PatchAction.Download));
                    break;

                default:
                    // The size check is done first and the hash only when sizes agree and are
                    // non-zero. A missing file never matches, and a 0-byte local file matches a
                    // 0-byte entry without hashing.
                    bool match = exists && new FileInfo(local).Length == r.Size;
                    if (match && r.Size > 0)
                        match = string.Equals(await LocalHashAsync(local, ct), r.Hash, StringComparison.OrdinalIgnoreCase);

                    if (!match)
                        plan.Add(new PatchItem(r, PatchAction.Download));
                    break;
            }

            if (progress != null)
                progress.Report((++done, wanted.Count));
        }

        // Persists hashes computed during planning so unchanged files are not re-hashed on the
        // next run; this is a no-op when nothing changed.
        _cache.Save();
        return plan;
    }

    /// <summary>Execute a plan; progress reports the files done before the current one out of total, with current file name and bytes.</summary>
    public async Task ApplyAsync(
        IReadOnlyList<PatchItem> plan,
        IProgress<(int done, int total, string file, long readBytes, long totalBytes)>? progress,
        CancellationToken ct)
    {
        int done = 0;
        foreach (var item in plan)
        {
            ct.ThrowIfCancellationRequested();
            var path = LocalPath(item.File);

            if (item.Action == PatchAction.Delete)
            {
                File.Delete(path);
                // done++ reports the count of items finished before this one, then advances it.
                progress?.Report((done++, plan.Count, item.File.RealName, 0, 0));
                continue;
            }

            // Parent folders are created for files in new subfolders.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            // Writing to a sibling ".part" keeps an interrupted or rejected download from
            // replacing the existing file.
            var part = path + ".part";
            // Each segment is escaped on its own so '/' stays a separator: "Data Files/a b.mul"
            // becomes "Data%20Files/a%20b.mul".
            var url = string.Join('/', item.File.RealName.Split('/').Select(Uri.EscapeDataString));

            // ResponseHeadersRead streams the body instead of buffering it. The using block closes
            // both streams before the .part file is hashed and moved.
            using (var res = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                res.EnsureSuccessStatusCode();
                await using var src = await res.Content.ReadAsStreamAsync(ct);
                await using var dst = File.Create(part);
                var buf = new byte[80 * 1024];
                long total = 0;
                int read;
                while ((read = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, read), ct);
                    total += read;
                    // totalBytes is the listed size, which can differ from the bytes actually
                    // received.
                    progress?.Report((done, plan.Count, item.File.RealName, total, item.File.Size));
                }
            }

            // A mismatch deletes the .part file and throws, which stops the remaining items.
            if (item.File.Size > 0 &&
                !string.Equals(await ComputeMd5Async(part, ct), item.File.Hash, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(part);
                throw new IOException($"Checksum mismatch for {item.File.RealName}");
            }

            File.Move(part, path, overwrite: true);
            // The new file has a new write time, so its stale hash is dropped; the next PlanAsync
            // hashes it once and caches it again.
            _cache.Forget(path);
            progress?.Report((done++, plan.Count, item.File.RealName, item.File.Size, item.File.Size));
        }
        // Reached only when every item completes.
        _cache.Save();
    }

    async Task<string> LocalHashAsync(string path, CancellationToken ct)
    {
        var info = new FileInfo(path);
        // A hit needs both size and write time to match to the tick.
        if (_cache.TryGet(path, info, out var cached))
            return cached;
        var hash = await ComputeMd5Async(path, ct);
        _cache.Set(path, info, hash);
        return hash;
    }

    static async Task<string> ComputeMd5Async(string path, CancellationToken ct)
    {
        // A 1 MiB buffer with SequentialScan suits one pass over large files; FileShare.Read
        // allows other readers.
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
        var bytes = await MD5.HashDataAsync(fs, ct);
        // Produces uppercase hex, so every caller compares hashes case-insensitively.
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Caches hashes keyed by size+mtime so unchanged files are not re-hashed.
    /// </summary>
    sealed class HashCache
    {
        readonly string _file;
        readonly Dictionary<string, Entry> _entries;
        /// <summary>
        /// Set and Forget raise this flag and a successful write clears it, so Save writes only
        /// after a change.
        /// </summary>
        bool _dirty;

        public sealed record Entry(long Size, long Ticks, string Hash);

        HashCache(string file, Dictionary<string, Entry> entries)
        {
            _file = file;
            _entries = entries;
        }

        /// <summary>
        /// A missing or unreadable file yields an empty cache.
        /// </summary>
        public static HashCache Load(string file)
        {
            try
            {
                if (File.Exists(file))
                {
                    var entries = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(file));
                    return new HashCache(file, entries ?? new());
                }
            }
            catch { /* corrupt cache just means we re-hash */ }
            return new HashCache(file, new());
        }

        public bool TryGet(string path, FileInfo info, out string hash)
        {
            hash = "";
            if (_entries.TryGetValue(path, out var e) &&
                e.Size == info.Length &&
                e.Ticks == info.LastWriteTimeUtc.Ticks)
            {
                hash = e.Hash;
                return true;
            }
            return false;
        }

        public void Set(string path, FileInfo info, string hash)
        {
            _entries[path] = new Entry(info.Length, info.LastWriteTimeUtc.Ticks, hash);
            _dirty = true;
        }

        public void Forget(string path)
        {
            // Only a removal that actually happened marks the cache dirty.
            if (_entries.Remove(path))
                _dirty = true;
        }

        public void Save()
        {
            if (!_dirty)
                return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                File.WriteAllText(_file, JsonSerializer.Serialize(_entries));
                // If the write throws, _dirty stays set and the next Save tries again.
                _dirty = false;
            }
            catch { /* cache is only an optimization */ }
        }
    }
}
