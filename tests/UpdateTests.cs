/*
 * Each test gets a fresh build 1 folder, its own Feed and a Reports list. The constructor sets
 * VELDETRO_FEED for the whole process, so Play.CheckForUpdate reaches this test's feed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public sealed class UpdateTests : IDisposable
{
    readonly string root = Game.Folder();
    readonly Feed feed = new Feed();
    readonly Reports reports = new Reports();

    public UpdateTests() { Environment.SetEnvironmentVariable("VELDETRO_FEED", feed.Url); }

    public void Dispose() { feed.Dispose(); Directory.Delete(root, true); }

    void Check() { Play.CheckForUpdate(root, reports); }

    [Fact]
    public void ANewerBuildIsDownloadedAndInstalled()
    {
        feed.Offer(2, Game.Zip(2));

        Check();

        Assert.StartsWith("2\n", Game.Read(root, "Temp/installed.txt"));
        Assert.Equal("2", Game.Read(root, Game.Version));
        Assert.Contains("Downloading game update… 100%", reports);
    }

    [Fact]
    public void NothingIsDownloadedForABadManifestOrNoNewerBuild()
    {
        // A size written as "+1" must be rejected with this message before any package is
        // requested.
        feed.Offer(2, Game.Zip(2), "2\n+1\n" + new string('a', 64) + "\n");
        Assert.Equal("Invalid Windows update manifest.", Assert.Throws<InvalidDataException>(() => Check()).Message);

        // Version 1 equals the installed build, so the check must do nothing.
        feed.Offer(1, Game.Zip(1));
        Check();

        // Downloads counts .zip requests, so zero here covers both checks above.
        Assert.Equal(0, feed.Downloads);
        Assert.Equal(Game.Record, Game.Read(root, "Temp/installed.txt"));
    }

    [Fact]
    public void ADownloadThatFailsVerificationLeavesTheBuild()
    {
        var package = Game.Zip(2);
        // The size is right but the digest does not match the package.
        feed.Offer(2, package, "2\n" + package.Length + "\n" + new string('0', 64) + "\n");
        var before = Game.Snapshot(root);

        var error = Assert.Throws<InvalidDataException>(() => Check());

        Assert.Equal("The downloaded update failed verification.", error.Message);
        Assert.Equal(before, Game.Snapshot(root));
    }

    [Fact]
    public void ARedirectIsRefused()
    {
        feed.Offer(2, Game.Zip(2));
        // Every request, latest.txt included, now gets a redirect, which must be refused rather
        // than followed.
        feed.Redirect = true;

        var error = Assert.Throws<IOException>(() => Check());

        Assert.Equal("The update server did not return the requested file.", error.Message);
    }

    /// <summary>
    /// Keeps every progress string so tests can search for a given report.
    /// </summary>
    sealed class Reports : List<string>, IProgress<string>
    {
        public void Report(string value) { Add(value); }
    }
}
