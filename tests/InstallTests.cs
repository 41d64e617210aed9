/*
 * Each test gets a fresh folder holding build 1 from Game.Folder and deletes it in Dispose.
 * Install runs FlatInstall for version 2 with a download step that writes an in-memory package, so
 * no network is involved. The tests check three things: a good package replaces the build and
 * leaves a backup; a bad package throws and leaves every file exactly as it was; and Recover
 * either rolls back a half-moved install under Temp/Install or, once the install has finished,
 * keeps only its backup.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

public sealed class InstallTests : IDisposable
{
    readonly string root = Game.Folder();

    public void Dispose() { Directory.Delete(root, true); }

    void Install(byte[] package)
    {
        // The delegate receives the destination path and writes the package bytes there; the
        // Progress has no handler, so its reports are not observed.
        new FlatInstall(root).Install(2, destination => File.WriteAllBytes(destination, package), new Progress<string>());
    }

    [Fact]
    public void InstallReplacesTheBuildAndKeepsTheOldOneAsPreviousBuild()
    {
        Install(Game.Zip(2));

        Assert.True(Play.Complete(root));
        Assert.Equal("2", Game.Read(root, Game.Version));
        var record = Game.Read(root, "Temp/installed.txt").Split('\n');
        Assert.Equal("2", record[0]);
        // After splitting the record, its first entry is the version and the last is the empty
        // string after the final newline; ordinal sorting puts that empty string first, so only
        // the set of names is checked, not their order.
        Assert.Equal(new[] { "", "GameAssembly.dll", "UnityPlayer.dll", "VeldeTro.exe", "VeldeTro_Data" },
            record.Skip(1).OrderBy(name => name, StringComparer.Ordinal));
        Assert.False(Directory.Exists(Path.Combine(root, "Temp", "Install")));
        using (var backup = ZipFile.OpenRead(Path.Combine(root, "Temp", "PreviousBuild.zip")))
        {
            // The backup holds the ten game files plus Temp/installed.txt, so it must have eleven
            // entries.
            Assert.Equal(Game.Files.Length + 1, backup.Entries.Count);
            Func<string, string> text = name => new StreamReader(backup.GetEntry(name).Open()).ReadToEnd();
            Assert.Equal("1", text(Game.Version));
            Assert.Equal(Game.Record, text("Temp/installed.txt"));
        }
    }

    /// <summary>
    /// Each row either drops a required file or adds one entry: a file that is already in the
    /// folder but not in the record, a path leaving the folder, a bare directory entry, or a
    /// Windows reserved device name.
    /// </summary>
    [Theory]
    [InlineData(null, "UnityPlayer.dll", "missing game files")]
    [InlineData("notes.txt", null, "overwrite an existing file")]
    [InlineData("../notes.txt", null, "Unsafe path")]
    [InlineData("VeldeTro_Data/", null, "Unsafe path")]
    [InlineData("VeldeTro_Data/CON.txt", null, "Unsafe path")]
    public void InstallRefusesABadPackageAndLeavesTheBuild(string extra, string missing, string message)
    {
        // notes.txt stands in the folder but is not the record's, so the package may not overwrite it.
        File.WriteAllText(Path.Combine(root, "notes.txt"), "mine");
        var before = Game.Snapshot(root);
        var names = Game.Files.Where(name => name != missing).Concat(extra == null ? new string[0] : new[] { extra });

        // ThrowsAny accepts any exception type, so only the message text is checked.
        Assert.Contains(message, Assert.ThrowsAny<Exception>(() => Install(Game.Zip(2, names))).Message);

        // An equal snapshot means nothing was added, removed or changed, including notes.txt.
        Assert.Equal(before, Game.Snapshot(root));
    }

    [Fact]
    public void RecoverRollsBackAnInterruptedInstall()
    {
        var before = Game.Snapshot(root);
        var work = Path.Combine(root, "Temp", "Install");
        var next = Path.Combine(work, "next");
        Directory.CreateDirectory(Path.Combine(work, "old"));
        File.WriteAllBytes(Path.Combine(work, "package.zip"), Game.Zip(2));
        Play.Extract(Path.Combine(work, "package.zip"), next);
        // Substring(1) drops the leading "1" and keeps the rest of the record, so the plan names
        // version 2 with the same top-level entries.
        File.WriteAllText(Path.Combine(work, "plan.txt"), "2" + Game.Record.Substring(1));
        // The old build has left the folder and the new one has moved in halfway.
        foreach (var name in new[] { "VeldeTro.exe", "UnityPlayer.dll", "GameAssembly.dll" })
            File.Move(Path.Combine(root, name), Path.Combine(work, "old", name));
        Directory.Move(Path.Combine(root, "VeldeTro_Data"), Path.Combine(work, "old", "VeldeTro_Data"));
        Directory.Move(Path.Combine(next, "VeldeTro_Data"), Path.Combine(root, "VeldeTro_Data"));
        File.Move(Path.Combine(next, "UnityPlayer.dll"), Path.Combine(root, "UnityPlayer.dll"));

        // The snapshot was taken before Temp/Install existed, so Recover must put the old files
        // back and remove the whole work folder.
        new FlatInstall(root).Recover();

        Assert.Equal(before, Game.Snapshot(root));
    }

    [Fact]
    public void RecoverOnlyKeepsTheBackupOfAFinishedInstall()
    {
        // The record already says 2 and is copied as the plan, so the install counts as finished.
        File.WriteAllText(Path.Combine(root, "Temp", "installed.txt"), "2" + Game.Record.Substring(1));
        var before = Game.Snapshot(root);
        var work = Path.Combine(root, "Temp", "Install");
        Directory.CreateDirectory(Path.Combine(work, "old"));
        File.WriteAllText(Path.Combine(work, "old", "VeldeTro.exe"), "old");
        File.WriteAllText(Path.Combine(work, "backup.zip"), "backup");
        File.Copy(Path.Combine(root, "Temp", "installed.txt"), Path.Combine(work, "plan.txt"));

        new FlatInstall(root).Recover();

        // Recover is expected to move backup.zip to PreviousBuild.zip unchanged; once it is
        // deleted, the rest of the folder must match, so the work folder is gone.
        Assert.Equal("backup", Game.Read(root, "Temp/PreviousBuild.zip"));
        File.Delete(Path.Combine(root, "Temp", "PreviousBuild.zip"));
        Assert.Equal(before, Game.Snapshot(root));
    }
}
