/*
 * Runs the launcher. A per-folder mutex keeps one copy running, and a small window shows progress
 * while a background task reads a three-line manifest, downloads and verifies a newer build and
 * hands it to FlatInstall. The game starts only if that check ends without error. Downloads are
 * bounded by the manifest's size and SHA-256 digest, and extraction by per-segment name checks and
 * a total size cap; Complete defines the files a usable build needs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

public static class Play
{
    /// <summary>
    /// 2 GiB caps the download size a manifest may state; 8 GiB caps the summed uncompressed size
    /// of all entries.
    /// </summary>
    const long MaxArchive = 2147483648;
    const long MaxExpanded = 8589934592;
    static readonly string Game = "VeldeTro.exe";

    internal static int Run()
    {
        var root = AppDomain.CurrentDomain.BaseDirectory;
        var install = new FlatInstall(root);
        // The name comes from the SHA-256 of the upper-cased base folder, so launchers in
        // different folders don't block each other while casings of one folder share a name.
        using (var hash = SHA256.Create()) using (var gate = new Mutex(false, @"Local\SyroVio-" + Hex(hash.ComputeHash(Encoding.UTF8.GetBytes(root.ToUpperInvariant())))))
        {
            try
            {
                // Zero timeout: a second launcher reports and exits instead of waiting.
                if (!gate.WaitOne(0))
                {
                    MessageBox.Show("The game or updater is already running from this folder.", "VeldeTro");
                    return 1;
                }
            }
            catch (AbandonedMutexException) { }

            try
            {
                var runResult = 0;
                install.EnsureGameClosed();
                install.Recover();
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                Application.EnableVisualStyles();
                using (var icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath))
                using (var window = new Form
                {
                    Text = "VeldeTro",
                    Icon = icon,
                    ClientSize = new Size(360, 80),
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    StartPosition = FormStartPosition.CenterScreen,
                    ControlBox = false
                })
                using (var status = new Label
                {
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Text = "Checking for game updates…"
                })
                {
                    window.Controls.Add(status);
                    window.Shown += async delegate
                    {
                        // Created on the UI thread, so reports from the background task update the
                        // label there.
                        var progress = new Progress<string>(message => status.Text = message);
                        try
                        {
                            await Task.Run(() => CheckForUpdate(root, progress));
                        }
                        catch (Exception ex)
                        {
                            Log(root, "Update skipped: " + ex.Message);
                            // A failed check or install skips the game launch and makes the exit
                            // code 1.
                            runResult = 1;
                            MessageBox.Show(window, "The game could not be updated.\n\n" + ex.Message, "VeldeTro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        finally
                        {
                            // Closing the window ends Application.Run whether or not the update
                            // worked.
                            window.Close();
                        }
                    };
                    Application.Run(window);
                }
                if (runResult == 0) StartGame(root);
                return runResult;
            }
            catch (Exception ex)
            {
                Log(root, ex.Message);
                MessageBox.Show("The launcher could not start the game.\n\n" + ex.Message, "VeldeTro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            finally
            {
                gate.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Refuses an incomplete installation, then starts the executable in the root and releases the
    /// process handle without waiting.
    /// </summary>
    static void StartGame(string root)
    {
        if (!Complete(root)) throw new IOException("The installed game is missing required files.");
        using (Process.Start(new ProcessStartInfo(Path.Combine(root, Game))
        { WorkingDirectory = root, UseShellExecute = false }))
        {
        }
    }

    internal static void CheckForUpdate(string root, IProgress<string> progress)
    {
        var install = new FlatInstall(root);
        install.EnsureGameClosed();
        // Recover runs first so the version read below reflects a finished or rolled-back install.
        install.Recover();
        var current = install.Current;

        var feed = new Uri(UpdateSettings.Feed);
        long version;
        long size;
        string digest;
        using (var response = Request(new Uri(feed, "latest.txt"), 5000))
        using (var stream = response.GetResponseStream())
        {
            // At most 256 bytes are read within 5 seconds; filling the buffer counts as an
            // oversized manifest and is rejected below.
            var buffer = new byte[256];
            var length = 0;
            int count;
            var watch = Stopwatch.StartNew();
            while (length < buffer.Length && (count = stream.Read(buffer, length, buffer.Length - length)) > 0)
            {
                if (watch.ElapsedMilliseconds > 5000) throw new IOException("The update check timed out.");
                length += count;
            }
            // Only trailing line breaks are trimmed and lines split on LF, so a carriage return
            // inside the manifest makes a number fail to parse.
            var lines = Encoding.ASCII.GetString(buffer, 0, length).TrimEnd('\r', '\n').Split('\n');
            if (length == buffer.Length || lines.Length != 3 || !long.TryParse(lines[0],
                NumberStyles.None, CultureInfo.InvariantCulture, out version) || version < 1
                || !long.TryParse(lines[1], NumberStyles.None, CultureInfo.InvariantCulture, out size)
                || size < 1 || size > MaxArchive || !Regex.IsMatch(lines[2], @"\A[0-9a-f]{64}\z"))
                throw new InvalidDataException("Invalid Windows update manifest.");
            digest = lines[2];
        }
        // Nothing is installed unless the feed is strictly newer.
        if (version <= current) return;

        var latest = version.ToString(CultureInfo.InvariantCulture);
        install.Install(version, destination => Download(new Uri(feed, "builds/" + latest + ".zip"),
            destination, size, digest, progress), progress);
    }

    /// <summary>
    /// Sends an uncached request with redirects and keep-alive off, using one timeout for
    /// connecting and reading; only a 200 response is returned, and any other that arrives is
    /// disposed before throwing.
    /// </summary>
    static HttpWebResponse Request(Uri url, int timeout)
    {
        var request = (HttpWebRequest)WebRequest.Create(url);
        if (url.IsLoopback || url.Host == "feed.local.example") request.Proxy = null;
        request.AllowAutoRedirect = false; request.KeepAlive = false;
        request.Timeout = timeout; request.ReadWriteTimeout = timeout;
        request.CachePolicy = new System.Net.Cache.RequestCachePolicy(
            System.Net.Cache.RequestCacheLevel.BypassCache);
        request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
        var response = (HttpWebResponse)request.GetResponse();
        if (response.StatusCode == HttpStatusCode.OK) return response;
        response.Dispose();
        throw new IOException("The update server did not return the requested file.");
    }

    static void Download(Uri url, string path, long bytes, string hash, IProgress<string> progress)
    {
        using (var response = Request(url, 15000))
        using (var stream = response.GetResponseStream())
        using (var output = File.Create(path))
        using (var sha = SHA256.Create())
        {
            // A missing Content-Length (-1) is allowed, because the byte count is enforced while
            // reading.
            if (response.ContentLength >= 0 && response.ContentLength != bytes)
                throw new InvalidDataException("Unexpected update download length.");
            var buffer = new byte[128 * 1024];
            var watch = Stopwatch.StartNew();
            long done = 0; var percent = -1; int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                done += count;
                if (done > bytes || watch.Elapsed > TimeSpan.FromMinutes(15))
                    throw new InvalidDataException("The update download exceeded its size or time limit.");
                output.Write(buffer, 0, count);
                sha.TransformBlock(buffer, 0, count, buffer, 0);
                // The size is at most 2 GiB, so done times 100 fits in a long; 131072 of 1000000
                // bytes gives 13, and a report is sent only when this whole percentage changes.
                var current = (int)(done * 100 / bytes);
                if (current != percent)
                {
                    percent = current;
                    progress.Report("Downloading game update… " + current + "%");
                }
            }
            sha.TransformFinalBlock(buffer, 0, 0);
            // Both the exact length and the digest must match; Hex yields lowercase, the form the
            // manifest requires.
            if (done != bytes || Hex(sha.Hash) != hash)
                throw new InvalidDataException("The downloaded update failed verification.");
            output.Flush(true);
        }
    }

    internal static void Extract(string archivePath, string destination)
    {
        using (var input = File.OpenRead(archivePath))
        using (var archive = new ZipArchive(input, ZipArchiveMode.Read))
        {
            long expanded = 0;
            var copy = new byte[64 * 1024];
            foreach (var entry in archive.Entries)
            {
                // Each '/'-separated segment must pass SafePart, which rejects '..', backslashes
                // and empty segments, so an entry ending in '/' fails.
                var parts = entry.FullName.Split('/');
                if (parts.Any(part => !SafePart(part)))
                    throw new InvalidDataException("Unsafe path in Windows update.");
                // Comparing with the remaining allowance avoids overflowing the running total.
                if (entry.Length > MaxExpanded - expanded)
                    throw new InvalidDataException("Windows update is too large to extract.");
                expanded += entry.Length;
                var target = Path.Combine(destination, Path.Combine(parts));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // CreateNew makes a duplicate entry name fail instead of overwriting.
                using (var source = entry.Open())
                using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write))
                {
                    var remaining = entry.Length;
                    int count;
                    while ((count = source.Read(copy, 0, copy.Length)) != 0)
                    {
                        // The actual bytes must equal the declared length, which the size cap
                        // relies on.
                        remaining -= count;
                        if (remaining < 0) throw new InvalidDataException("Invalid expanded file length.");
                        output.Write(copy, 0, count);
                    }
                    if (remaining != 0) throw new InvalidDataException("Incomplete expanded file.");
                }
            }
        }
    }

    /// <summary>
    /// Accepts one segment only if it is non-empty, has no trailing dot or space, no invalid
    /// file-name characters and no reserved device name with or without an extension; 'nul.txt'
    /// fails while 'CONSOLE' passes.
    /// </summary>
    internal static bool SafePart(string part)
    {
        return part.Length != 0 && !part.EndsWith(".") && !part.EndsWith(" ")
            && part.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
            && !Regex.IsMatch(part, @"\A(?:CON|PRN|AUX|NUL|CONIN\$|CONOUT\$|COM[0-9¹²³]|LPT[0-9¹²³])(?:\.|\z)",
                RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Requires the executable, player library, data files, both .ver files and three native
    /// plugins, plus either the Il2Cpp binary and metadata or the managed assembly, as
    /// UpdateSettings.Il2Cpp selects.
    /// </summary>
    internal static bool Complete(string directory)
    {
        var data = Path.Combine(directory, "VeldeTro_Data");
        return File.Exists(Path.Combine(directory, Game))
            && File.Exists(Path.Combine(directory, "UnityPlayer.dll"))
            && File.Exists(Path.Combine(data, "globalgamemanagers"))
            && File.Exists(Path.Combine(data, "StreamingAssets", "version.ver"))
            && File.Exists(Path.Combine(data, "StreamingAssets", "bundle.ver"))
            && new[] { "xlua.dll", "nav.dll", "gamecppDll.dll" }.All(name => File.Exists(
                Path.Combine(data, "Plugins", "x86_64", name))) &&
            (UpdateSettings.Il2Cpp
                ? File.Exists(Path.Combine(directory, "GameAssembly.dll"))
                  && File.Exists(Path.Combine(data, "il2cpp_data", "Metadata", "global-metadata.dat"))
                : File.Exists(Path.Combine(data, "Managed", "xlua.dll")));
    }

    /// <summary>
    /// A 32-byte SHA-256 hash becomes 64 lowercase hex characters.
    /// </summary>
    static string Hex(byte[] hash) { return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant(); }

    /// <summary>
    /// Overwrites the log with one timestamped line and swallows file errors so logging can't hide
    /// the original failure; ValidateRoot keeps updates from claiming this file.
    /// </summary>
    static void Log(string root, string message)
    {
        try { File.WriteAllText(Path.Combine(root, "update-error.log"), DateTimeOffset.Now + " " + message + "\n"); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
