using System;
using System.IO;

/// <summary>
/// Stand-in for the game VeldeTro.exe, a Unity game that is not rebuilt here. It prints one line
/// naming the build in VeldeTro_Data/StreamingAssets/version.ver of its working folder and exits.
/// </summary>
static class Stub
{
    static void Main()
    {
        var version = File.ReadAllText(Path.Combine("VeldeTro_Data", "StreamingAssets", "version.ver")).Trim();
        Console.WriteLine("VeldeTro build " + version + " started");
    }
}
