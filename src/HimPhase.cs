namespace REPO.Him;

/// <summary>
/// Where the round stands. Dormant comes first so a fresh round starts in it.
/// </summary>
internal enum HimPhase
{
    Dormant,
    Infected,
    Stalking,
    Arriving,
    Hunting,
    Aftermath
}
