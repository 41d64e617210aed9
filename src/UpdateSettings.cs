static class UpdateSettings
{
    internal const string Target = "VeldeTro";
    /// <summary>
    /// The feed must end with '/' for the relative file URLs to resolve beneath it.
    /// </summary>
    internal const string Feed = "https://updates.example/update/windows/binary/il2cpp/";
    /// <summary>
    /// Selects which runtime files Complete requires.
    /// </summary>
    internal static readonly bool Il2Cpp = true;
}
