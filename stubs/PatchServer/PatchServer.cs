/*
 * Patch server stand-in, for local runs and the tests; the real patch server cannot be had here.
 * It serves the three requests the launcher's Patcher makes, from a folder ("root", by default
 * sample/ beside this project) that holds manifest.txt and files/, read and hashed on every request:
 *   GET /manifest      manifest.txt as it is; its first line is the version in brackets.
 *   GET /hashes        a line per file under files/: the prefixed name, its MD5, the MD5 of its
 *                      length, and its size, tab-separated.
 *   GET /<real name>   the bytes of that file (its name without a "-" or "+" prefix); else 404.
 * Point the launcher at it with http_proxy=http://127.0.0.1:2596.
 */
using System.Security.Cryptography;
using System.Text;

public static class PatchServer
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var root = app.Configuration["root"] ?? Path.Combine(app.Environment.ContentRootPath, "sample");
        var files = Path.GetFullPath(Path.Combine(root, "files"));

        IEnumerable<string> Names() => Directory.EnumerateFiles(files, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(files, f).Replace('\\', '/'))
            .Order(StringComparer.Ordinal);

        app.MapGet("/manifest", () => Results.Text(File.ReadAllText(Path.Combine(root, "manifest.txt"))));

        app.MapGet("/hashes", () => Results.Text(string.Concat(Names().Select(name =>
        {
            var bytes = File.ReadAllBytes(Path.Combine(files, name));
            var lengthHash = Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(bytes.Length.ToString())));
            return $"{name}\t{Convert.ToHexString(MD5.HashData(bytes))}\t{lengthHash}\t{bytes.Length}\n";
        }))));

        app.MapGet("/{**name}", (string name) =>
        {
            var match = Names().FirstOrDefault(n => !IsDeletion(n) && RealName(n) == name);
            return match is null ? Results.NotFound() : Results.File(Path.Combine(files, match), "application/octet-stream");
        });

        return app;
    }

    static bool IsDeletion(string name) => name[(name.LastIndexOf('/') + 1)..].StartsWith('-');

    static string RealName(string name)
    {
        var i = name.LastIndexOf('/') + 1;
        return name[..i] + name[i..].TrimStart('-', '+');
    }
}
