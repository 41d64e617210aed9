/*
 * Runs the built Launcher.exe under mono in a build 1 folder, with VELDETRO_FEED pointing at a
 * local Feed that offers build 2. It then checks that the launcher installed build 2, started its
 * game, and kept a backup of build 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

public sealed class RunTests
{
    [Fact]
    public async Task TheLauncherUpdatesTheGameAndStartsIt()
    {
        var here = AppDomain.CurrentDomain.BaseDirectory;
        var game = File.ReadAllBytes(Path.Combine(here, "VeldeTro.exe"));
        var root = Game.Folder(game);
        File.Copy(Path.Combine(here, "Launcher.exe"), Path.Combine(root, "Launcher.exe"));
        using (var feed = new Feed())
        {
            // The package carries the real VeldeTro.exe bytes so the installed build can run and
            // print its version.
            feed.Offer(2, Game.Zip(2, null, game));
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(root, "Launcher.exe") + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["VELDETRO_FEED"] = feed.Url;
            using (var launcher = Process.Start(start))
            {
                // The game inherits the output, so it ends once the game has written its line too.
                var output = launcher.StandardOutput.ReadToEndAsync();
                // A failed run waits at its message box.
                if (!launcher.WaitForExit(60000)) launcher.Kill();

                Assert.Equal(0, launcher.ExitCode);
                Assert.Contains("VeldeTro build 2 started", await output);
            }
        }
        // These checks run after the Feed is disposed, on files the launcher left behind.
        Assert.StartsWith("2\n", Game.Read(root, "Temp/installed.txt"));
        Assert.Equal("2", Game.Read(root, Game.Version));
        Assert.True(File.Exists(Path.Combine(root, "Temp", "PreviousBuild.zip")));
        Directory.Delete(root, true);
    }
}
