using BepInEx.Configuration;

namespace REPO.Him;

/// <summary>
/// All settings.
/// </summary>
internal static class HimConfig
{
    internal static ConfigEntry<bool> Enabled;

    internal static ConfigEntry<float> InfectDelayMin;
    internal static ConfigEntry<float> InfectDelayMax;
    internal static ConfigEntry<float> TriggerTimeMin;
    internal static ConfigEntry<float> TriggerTimeMax;

    /// <summary>Chance (0-1) that a level has a fake valuable at all; rises after every level without one.</summary>
    internal static ConfigEntry<float> LevelChance;

    /// <summary>Another player within this distance of the carrier keeps the carrier safe.</summary>
    internal static ConfigEntry<float> IsolationRadius;

    /// <summary>Max distance between carrier and the infected valuable while tracking.</summary>
    internal static ConfigEntry<float> TrackingRadius;

    internal static ConfigEntry<float> HuntDuration;
    internal static ConfigEntry<float> ChaseSpeed;
    internal static ConfigEntry<int> MonsterHealth;

    /// <summary>Let him go through the door instead of standing behind it.</summary>
    internal static ConfigEntry<bool> CanOpenDoors;

    /// <summary>Chance a door merely in his way is torn off instead of opening. Hiding spots are always pried open.</summary>
    internal static ConfigEntry<float> DoorRipChance;

    /// <summary>Pull a hiding player out of a locker/crate/wardrobe, carry them off and attack after a tease period.</summary>
    internal static ConfigEntry<bool> DragOutOfHiding;
    /// <summary>While chasing/attacking, he can also grab whoever he reaches, subject to the same 30 s cooldown.</summary>
    internal static ConfigEntry<bool> GrabWhileChasing;
    /// <summary>End of hunt without a kill: go to a room away from everyone, hang from the ceiling, drop on whoever passes; then next room.</summary>
    internal static ConfigEntry<bool> CeilingAmbush;

    /// <summary>Master switch for the full-screen glitch text/static. Disable if anyone is photosensitive.</summary>
    internal static ConfigEntry<bool> ScreenEffects;

    /// <summary>How many times per second the overlay redraws.</summary>
    internal static ConfigEntry<float> GlitchRate;

    internal static ConfigEntry<float> ScreamVolume;

    /// <summary>0 = none, 1 = geometry bristles, 2 = shader fur when the bundle is installed.</summary>
    internal static ConfigEntry<int> FurQuality;
    internal static ConfigEntry<float> HairLength;

    /// <summary>Per cm². 16 is a thick pelt; a slow PC can live on 8.</summary>
    internal static ConfigEntry<float> HairDensity;

    internal static ConfigEntry<int> FurStyle;

    /// <summary>Lit rim light on his silhouette; fades with the room.</summary>
    internal static ConfigEntry<float> FurRim;

    /// <summary>Unlit part of the rim, visible without any light at all.</summary>
    internal static ConfigEntry<float> FurRimGlow;

    internal static ConfigEntry<bool> VerboseLogging;
    internal static ConfigEntry<bool> DebugHotkeys;

    /// <summary>A debug build forces Verbose and DebugKeys on, regardless of what the config says.</summary>
    internal const bool IsDebugBuild =
#if HIM_DEBUG
        true;
#else
        false;
#endif

    internal static bool DebugKeysActive { get { return IsDebugBuild || (DebugHotkeys?.Value ?? false); } }
    internal static bool Verbose { get { return IsDebugBuild || (VerboseLogging?.Value ?? false); } }

    internal static void Bind(ConfigFile cfg)
    {
        Enabled = cfg.Bind("General", "Enabled", true,
            "Master switch. When false the mod never infects anything.");

        InfectDelayMin = cfg.Bind("Infection", "DelayMin", 45f,
            new ConfigDescription("Shortest wait (seconds) before a new valuable can be infected.",
                new AcceptableValueRange<float>(10f, 600f)));
        InfectDelayMax = cfg.Bind("Infection", "DelayMax", 90f,
            new ConfigDescription("Longest wait (seconds) before a new valuable can be infected.",
                new AcceptableValueRange<float>(10f, 600f)));
        TriggerTimeMin = cfg.Bind("Infection", "TriggerTimeMin", 15f,
            new ConfigDescription("Shortest time the carrier must stay isolated and turned away before he comes.",
                new AcceptableValueRange<float>(5f, 300f)));
        TriggerTimeMax = cfg.Bind("Infection", "TriggerTimeMax", 60f,
            new ConfigDescription("Longest time the carrier must stay isolated and turned away before he comes.",
                new AcceptableValueRange<float>(5f, 300f)));
        LevelChance = cfg.Bind("Infection", "LevelChance", 0.15f,
            new ConfigDescription("Chance that a level has a fake valuable at all (0.15 = about 1 in 7). Every level without one adds 5%, so a run never goes long without him. 1 = every level.",
                new AcceptableValueRange<float>(0f, 1f)));

        IsolationRadius = cfg.Bind("Infection", "IsolationRadius", 7f,
            new ConfigDescription("Another player within this radius keeps the carrier safe.",
                new AcceptableValueRange<float>(0f, 50f)));
        TrackingRadius = cfg.Bind("Infection", "TrackingRadius", 15f,
            new ConfigDescription("The carrier must be within this distance of the infected valuable for the countdown to start.",
                new AcceptableValueRange<float>(1f, 100f)));

        HuntDuration = cfg.Bind("Hunt", "Duration", 60f,
            new ConfigDescription("How long he stays in the level once he has arrived.",
                new AcceptableValueRange<float>(10f, 600f)));
        ChaseSpeed = cfg.Bind("Hunt", "ChaseSpeed", 9.5f,
            new ConfigDescription("Top chase speed. The vanilla Upscream runs at about 5.",
                new AcceptableValueRange<float>(1f, 30f)));
        MonsterHealth = cfg.Bind("Hunt", "Health", 1500,
            new ConfigDescription("Hit points. High on purpose: he is not meant to be killed.",
                new AcceptableValueRange<int>(1, 100000)));
        CanOpenDoors = cfg.Bind("Hunt", "CanOpenDoors", true,
            "Let him get through hinged things instead of being stopped by them. Doors in his way get thrown open; anything you are hiding inside gets worked open slowly, and torn off if you hold it shut.");
        DragOutOfHiding = cfg.Bind("Hunt", "DragOutOfHiding", true,
            "When you hide in a locker, wardrobe or crate, he teases the door, then tears it off, grabs you with his legs and carries you to another room before he attacks.");
        GrabWhileChasing = cfg.Bind("Hunt", "GrabWhileChasing", true,
            "When he catches up with you in the open he can grab you and carry you off too (at most once every 30 seconds; the other times he just attacks).");
        CeilingAmbush = cfg.Bind("Hunt", "CeilingAmbush", true,
            "When the hunt ends he does not leave. He runs to a room away from everyone, hangs upside down from the ceiling and watches. Anyone who walks under him is dropped on and attacked three times; then he moves to another room and waits again, until the level ends. No new infection starts while he is up there.");
        DoorRipChance = cfg.Bind("Hunt", "DoorRipChance", 0.15f,
            new ConfigDescription("Chance that a door merely in his way is torn off its hinges instead of thrown open. Hiding spots are always pried open first, and only torn off if you hold them shut or they jam.",
                new AcceptableValueRange<float>(0f, 1f)));

        ScreenEffects = cfg.Bind("Presentation", "ScreenEffects", true,
            "Full-screen glitch text and static during the build-up. Disable if you are photosensitive.");
        GlitchRate = cfg.Bind("Presentation", "GlitchRate", 24f,
            new ConfigDescription("How many times per second the glitch overlay redraws. Lower is cheaper and looks more like film.",
                new AcceptableValueRange<float>(6f, 60f)));
        ScreamVolume = cfg.Bind("Presentation", "ScreamVolume", 1f,
            new ConfigDescription("Volume of the custom scream loop.",
                new AcceptableValueRange<float>(0f, 1f)));
        FurQuality = cfg.Bind("Appearance", "FurQuality", 2,
            new ConfigDescription("Spider bristles on his legs. 0 = none (bare black chitin), 1 = geometry bristles (real 3D spikes, no extra files needed), 2 = shader fur if himfur.bundle is installed, otherwise geometry bristles. Only drawn within 20 m, never casts shadows.",
                new AcceptableValueRange<int>(0, 2)));
        HairLength = cfg.Bind("Appearance", "HairLength", 0.04f,
            new ConfigDescription("Guard hair length in metres; the undercoat is a bit over half of it.",
                new AcceptableValueRange<float>(0.01f, 0.08f)));

        HairDensity = cfg.Bind("Appearance", "HairDensity", 16f,
            new ConfigDescription("Undercoat hairs per square centimetre. 16 is a thick pelt. Lower it on slow PCs (8 is still a coat); the guard hairs scale with it.",
                new AcceptableValueRange<float>(2f, 30f)));
        FurStyle = cfg.Bind("Appearance", "FurStyle", 0,
            new ConfigDescription("0 = tarantula (flat dark velvet + sparse long pale bristles), 1 = shaggy (long, standing up, very full), 2 = the 1.2.0 coat.",
                new AcceptableValueRange<int>(0, 2)));
        FurRim = cfg.Bind("Appearance", "FurRim", 0.18f,
            new ConfigDescription("Rim light on his silhouette, tinting his surface. Lit, so it fades with the room. 0 disables.",
                new AcceptableValueRange<float>(0f, 1f)));
        FurRimGlow = cfg.Bind("Appearance", "FurRimGlow", 0.22f,
            new ConfigDescription("Unlit part of the rim. This is the setting that makes a black creature readable in a pitch-dark corridor, because it survives having no light at all. Raise it if he is still hard to see, lower it if he glows.",
                new AcceptableValueRange<float>(0f, 1f)));

        VerboseLogging = cfg.Bind("Diagnostics", "VerboseLogging", false,
            "Write the full step-by-step trace to the BepInEx console. Always on in a debug build, whatever this says.");
        DebugHotkeys = cfg.Bind("Diagnostics", "DebugHotkeys", false,
            "Numpad debug keys, host only. Always on in a debug build, whatever this says.\n" +
            "  *  infect the nearest valuable and drop it in front of you\n" +
            "  -  skip the countdown: he arrives now, with the full light and text sequence\n" +
            "  +  skip everything: he spawns immediately, straight into the hunt\n" +
            "  /  print diagnostics (resolved shaders, mesh readability, round state)");
    }
}
