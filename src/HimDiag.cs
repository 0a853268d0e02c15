namespace REPO.Him;

// No-op in release builds, like HimTrace: diagnostics notes are compiled out.
internal static class HimDiag
{
    internal static void Note(string message)
    {
    }
}
