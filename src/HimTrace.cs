namespace REPO.Him;

// No-op in release builds: tracing is compiled out.
internal static class HimTrace
{
    /// <summary>
    /// Every member is empty here, so calls cost nothing and write nothing.
    /// </summary>
    internal static void Start()
    {
    }

    internal static void Write(string message)
    {
    }

    internal static string Path => "<release build: tracing compiled out>";
}
