using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/// <summary>
/// Game folders and packages for the tests: every file that Play.Complete requires, blank but for
/// version.ver, which holds the build's version, and VeldeTro.exe, which may be the game's stand-in.
/// </summary>
static class Game
{
    internal const string Record = "1\nVeldeTro.exe\nUnityPlayer.dll\nGameAssembly.dll\nVeldeTro_Data\n";
    internal const string Version = "VeldeTro_Data/StreamingAssets/version.ver";
    internal static readonly string[] Files = { "VeldeTro.exe", "UnityPlayer.dll", "GameAssembly.dll",
        "VeldeTro_Data/globalgamemanagers", Version, "VeldeTro_Data/StreamingAssets/bundle.ver",
        "VeldeTro_Data/Plugins/x86_64/xlua.dll", "VeldeTro_Data/Plugins/x86_64/nav.dll",
        "VeldeTro_Data/Plugins/x86_64/gamecppDll.dll", "VeldeTro_Data/il2cpp_data/Metadata/global-metadata.dat" };

    static byte[] Content(string name, long version, byte[] game)
    {
        if (name == Version) return Encoding.ASCII.GetBytes(version.ToString());
        return name == "VeldeTro.exe" && game != null ? game : new byte[0];
    }

    /// <summary>
    /// A new temporary folder with build 1 installed.
    /// </summary>
    internal static string Folder(byte[] game = null)
    {
        var root = Path.Combine(Path.GetTempPath(), "veldetro-" + Guid.NewGuid().ToString("N"));
        foreach (var name in Files)
        {
            var path = Path.Combine(root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Content(name, 1, game));
        }
        Directory.CreateDirectory(Path.Combine(root, "Temp"));
        File.WriteAllText(Path.Combine(root, "Temp", "installed.txt"), Record);
        return root;
    }

    /// <summary>
    /// A package of the given build holding the given entries, by default the whole build.
    /// </summary>
    internal static byte[] Zip(long version, IEnumerable<string> names = null, byte[] game = null)
    {
        using (var stream = new MemoryStream())
        {
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                foreach (var name in names ?? Files)
                    using (var entry = archive.CreateEntry(name).Open())
                    {
                        var data = Content(name, version, game);
                        entry.Write(data, 0, data.Length);
                    }
            return stream.ToArray();
        }
    }

    /// <summary>
    /// Every path under root with the text of each file, to compare a folder before and after.
    /// </summary>
    internal static string[] Snapshot(string root)
    {
        return Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories).Select(path =>
            path.Substring(root.Length) + ":" + (File.Exists(path) ? File.ReadAllText(path) : "/"))
            .OrderBy(line => line, StringComparer.Ordinal).ToArray();
    }

    internal static string Read(string root, string name) { return File.ReadAllText(Path.Combine(root, name)); }
}

/// <summary>
/// An update feed on 127.0.0.1 serving latest.txt and builds/VERSION.zip, or answering every
/// request with a redirect.
/// </summary>
sealed class Feed : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
    internal readonly string Url;
    internal bool Redirect;
    internal int Downloads;

    internal Feed()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Offers the package as the given version, with its own size and SHA-256 unless a manifest is given.
    /// </summary>
    internal void Offer(long version, byte[] package, string manifest = null)
    {
        using (var sha = SHA256.Create())
            manifest = manifest ?? version + "\n" + package.Length + "\n"
                + BitConverter.ToString(sha.ComputeHash(package)).Replace("-", "").ToLowerInvariant() + "\n";
        files["/builds/" + version + ".zip"] = package;
        files["/latest.txt"] = Encoding.ASCII.GetBytes(manifest);
    }

    void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception) { return; }
            using (var response = context.Response)
            {
                byte[] data;
                var path = context.Request.Url.AbsolutePath;
                if (path.EndsWith(".zip")) Interlocked.Increment(ref Downloads);
                if (Redirect) response.Redirect(Url + "elsewhere/");
                else if (!files.TryGetValue(path, out data)) response.StatusCode = 404;
                else
                {
                    response.ContentLength64 = data.Length;
                    response.OutputStream.Write(data, 0, data.Length);
                }
            }
        }
    }

    public void Dispose() { listener.Close(); }
}
