using System;

static class UpdateSettings
{
    internal const string Target = "VeldeTro";
    /// <summary>
    /// The feed must end with '/' for the relative file URLs to resolve beneath it. VELDETRO_FEED,
    /// when set, takes the place of the given address.
    /// </summary>
    internal static string Feed
    {
        get { return Environment.GetEnvironmentVariable("VELDETRO_FEED") ?? "https://updates.example/update/windows/binary/il2cpp/"; }
    }
    /// <summary>
    /// Selects which runtime files Complete requires.
    /// </summary>
    internal static readonly bool Il2Cpp = true;
}
