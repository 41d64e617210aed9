/*
 * Installs a new build into a flat game folder as a recoverable swap. The package is extracted and
 * checked in a staging folder, the current top-level entries are zipped and moved aside, and the
 * new ones are moved in. Replacing the installation record is the commit. A plan written before
 * any move lets Recover keep the backup after a commit or move everything back after a crash, and
 * Install ends by calling Recover.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;

sealed class FlatInstall
{
    /// <summary>
    /// Paths under the root: the record and the kept backup live in Temp, while old, next, the plan
    /// and the new backup sit in the staging folder.
    /// </summary>
    readonly string root, temp, work, installed, previous, old, next, plan, backup;
    readonly string game = "VeldeTro.exe";

    internal FlatInstall(string root)
    {
        this.root = root;
        temp = Path.Combine(root, "Temp");
        work = Path.Combine(temp, "Install");
        installed = Path.Combine(temp, "installed.txt");
        previous = Path.Combine(temp, "PreviousBuild.zip");
        old = Path.Combine(work, "old");
        next = Path.Combine(work, "next");
        plan = Path.Combine(work, "plan.txt");
        backup = Path.Combine(work, "backup.zip");
    }

    internal long Current { get { return ReadState(installed).Version; } }

    /// <summary>
    /// Throws if a live process runs this root's executable. A process whose path can't be read is
    /// treated as the game, and one that exits during the check is ignored.
    /// </summary>
    internal void EnsureGameClosed()
    {
        var executable = Path.Combine(root, game);
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(game)))
        using (process)
        {
            try
            {
                if (!process.HasExited && Names.Equals(process.MainModule.FileName, executable))
                    throw new IOException("Close the game before checking for updates.");
            }
            catch (System.ComponentModel.Win32Exception)
            { if (!process.HasExited) throw new IOException("Close the running game before checking for updates."); }
            catch (InvalidOperationException)
            { if (!process.HasExited) throw; }
        }
    }

    internal void Recover()
    {
        RejectLink(temp); RejectLink(work); RejectLink(installed); RejectLink(previous);
        if (!Directory.Exists(work)) return;
        // Without a plan nothing was moved yet, so deleting the staging folder is enough.
        if (File.Exists(plan))
        {
            var rollback = ReadState(plan);
            var state = ReadState(installed);
            // A record at the plan's version means the commit ran, so the old build's backup
            // becomes the previous build.
            if (state.Version == rollback.Version)
            { if (File.Exists(backup)) Replace(backup, previous); }
            else
            {
                foreach (var item in rollback.Roots)
                {
                    var target = Path.Combine(root, item);
                    // A new entry goes back to staging only if it isn't there already and the root
                    // copy must be the new one: either the old build didn't own the name, or the
                    // old copy still sits in old.
                    if (!Exists(Path.Combine(next, item)) && (!state.Roots.Contains(item, Names)
                        || Exists(Path.Combine(old, item))) && Exists(target))
                        Move(target, Path.Combine(next, item));
                }
                foreach (var item in state.Roots.OrderBy(name => Names.Equals(name, game)))
                {
                    var archived = Path.Combine(old, item);
                    if (Exists(archived)) Move(archived, Path.Combine(root, item));
                }
            }
        }
        // After a commit this also discards the moved-aside old build.
        Directory.Delete(work, true);
    }

    internal void Install(long version, Action<string> download, IProgress<string> progress)
    {
        var current = ReadState(installed);
        Directory.CreateDirectory(work);
        try
        {
            var archive = Path.Combine(work, "VeldeTro-Build-" + version + ".zip");
            download(archive);
            progress.Report("Preparing game update...");
            Directory.CreateDirectory(next);
            Play.Extract(archive, next);
            if (!Play.Complete(next)) throw new InvalidDataException("The update package is missing game files.");
            var roots = Directory.GetFileSystemEntries(next).Select(Path.GetFileName).ToArray();
            foreach (var name in roots)
            {
                ValidateRoot(name);
                // A name the current build doesn't own must not exist yet, so user files are not
                // overwritten and Recover may safely take such names back.
                if (!current.Roots.Contains(name, Names) && Exists(Path.Combine(root, name)))
                    throw new IOException("The update would overwrite an existing file: " + name);
            }

            // Checked again here and after the backup, because the download and the backup can
            // take a long time.
            EnsureGameClosed();
            progress.Report("Backing up the previous build...");
            using (var stream = File.Create(backup))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                foreach (var name in current.Roots)
                    AddBackup(zip, Path.Combine(root, name), name);
                using (var state = zip.CreateEntry("Temp/installed.txt").Open())
                using (var writer = new StreamWriter(state))
                    writer.Write(StateText(current.Version, current.Roots));
            }

            EnsureGameClosed();
            progress.Report("Installing game update...");
            Directory.CreateDirectory(old);
            var pending = Path.Combine(work, "pending.txt");
            // Written under another name and then renamed, so a plan that exists is complete.
            File.WriteAllText(pending, StateText(version, roots));
            File.Move(pending, plan);
            // Old entries leave with the executable first and new ones arrive with it last, so the
            // executable is absent while builds are mixed.
            foreach (var name in current.Roots.OrderByDescending(item => Names.Equals(item, game)))
            {
                var item = Path.Combine(root, name);
                if (Exists(item)) Move(item, Path.Combine(old, name));
            }
            foreach (var name in roots.OrderBy(item => Names.Equals(item, game)))
                Move(Path.Combine(next, name), Path.Combine(root, name));
            // Replacing the record is the commit point; the plan stays so Recover sees matching
            // versions.
            File.Copy(plan, pending);
            Replace(pending, installed);
        }
        finally { Recover(); }
    }

    /// <summary>
    /// Zips a file or tree under '/'-joined names, refusing links at every level; missing paths are
    /// skipped and empty folders add no entry.
    /// </summary>
    static void AddBackup(ZipArchive zip, string path, string name)
    {
        if (!Exists(path)) return;
        RejectLink(path);
        if (Directory.Exists(path))
        {
            foreach (var item in Directory.GetFileSystemEntries(path))
                AddBackup(zip, item, name + "/" + Path.GetFileName(item));
            return;
        }
        using (var input = File.OpenRead(path))
        using (var output = zip.CreateEntry(name, CompressionLevel.Fastest).Open())
            input.CopyTo(output);
    }

    static bool Exists(string path) { return File.Exists(path) || Directory.Exists(path); }

    static void RejectLink(string path)
    {
        if (Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The updater cannot use a linked path: " + path);
    }

    static void Move(string source, string destination)
    {
        RejectLink(source);
        if (Directory.Exists(source)) Directory.Move(source, destination);
        else File.Move(source, destination);
    }

    /// <summary>
    /// File.Replace needs an existing destination, so otherwise the file is simply moved.
    /// </summary>
    static void Replace(string source, string destination)
    {
        if (File.Exists(destination)) File.Replace(source, destination, null);
        else File.Move(source, destination);
    }

    /// <summary>
    /// Example: "7\nVeldeTro.exe\nVeldeTro_Data\n".
    /// </summary>
    static string StateText(long version, string[] roots)
    { return version.ToString(CultureInfo.InvariantCulture) + "\n" + string.Join("\n", roots) + "\n"; }

    /// <summary>
    /// Also rejects the launcher's own files, Temp and the error log, so no update or record can
    /// move them.
    /// </summary>
    static void ValidateRoot(string name)
    {
        if (!Play.SafePart(name) || new[] { "Launcher.exe", "GameUpdater.exe", "GameLauncher.exe",
            "GameUpdater.dll", "Temp", "update-error.log" }.Contains(name, Names))
            throw new InvalidDataException("Invalid game file in update: " + name);
    }

    /// <summary>
    /// Needs a digits-only version and at least one entry, each passing ValidateRoot and unique
    /// ignoring case. The StateText example reads as version 7 with two entries, and its trailing
    /// newline adds no empty line.
    /// </summary>
    static State ReadState(string path)
    {
        var lines = File.ReadAllLines(path);
        long version;
        if (lines.Length < 2 || !long.TryParse(lines[0], NumberStyles.None,
            CultureInfo.InvariantCulture, out version))
            throw new InvalidDataException("The Windows installation record is invalid.");
        var roots = lines.Skip(1).ToArray();
        foreach (var name in roots) ValidateRoot(name);
        if (roots.Distinct(Names).Count() != roots.Length)
            throw new InvalidDataException("Duplicate Windows installation record.");
        return new State { Version = version, Roots = roots };
    }

    /// <summary>
    /// Case-insensitive, like Windows file names.
    /// </summary>
    static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;
    sealed class State { internal long Version; internal string[] Roots; }
}
