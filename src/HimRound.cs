using UnityEngine;

namespace REPO.Him;

/// <summary>
/// Whole-round bookkeeping: the phase machine and the one routine that puts the world back.
/// </summary>
internal static class HimRound
{
    internal static HimPhase Phase { get; private set; }

    /// <summary>The event is running with another client as carrier; do not light ours and do not infect.</summary>
    internal static bool SomeoneElseIsCarrier;
    /// <summary>
    /// Stopped by ref in EndRound and ResetAll so the field is cleared along with the routine.
    /// </summary>
    internal static Coroutine ActiveSequence;
    private static float _phaseChangedAt;
    /// <summary>Set while he waits on the ceiling; no new infection starts meanwhile.</summary>
    internal static bool LurkerActive;
    /// <summary>The longest a phase can legitimately last, in seconds.</summary>
    internal const float PhaseTimeout = 300f;
    /// <summary>Seconds since the last phase change.</summary>
    internal static float TimeInPhase { get { return Time.time - _phaseChangedAt; } }

    internal static void SetPhase(HimPhase phase)
    {
        // Setting the same phase again leaves the timestamp, so TimeInPhase keeps counting.
        if (Phase == phase)
            return;
        Phase = phase;
        _phaseChangedAt = Time.time;
    }

    /// <summary>Enabled, nothing running and no lurker up.</summary>
    internal static bool CanInfect { get { return HimConfig.Enabled.Value && Phase == HimPhase.Dormant && !LurkerActive; } }

    /// <summary>Ends the current round and returns to dormant, without touching the scene lights.</summary>
    internal static void EndRound()
    {
        // Scene lights, flashlight, overlay and LurkerActive are left as they are; undoing them is
        // up to the caller or ResetAll.
        HimRunner.Stop(ref ActiveSequence);
        InfectionDirector.ClearInfection();
        HuntDirector.DiscardStagedAssets();
        SomeoneElseIsCarrier = false;
        SetPhase(HimPhase.Dormant);
        ResetLocalManager();
    }

    private static void ResetLocalManager()
    {
        PlayerAvatar player = SemiFunc.PlayerAvatarLocal();
        if (player == null)
            return;
        var manager = player.GetComponent<ParanoiaManager>();
        if (manager != null)
            manager.ResetLocalState();
    }

    /// <summary>
    /// True when there is nothing for <see cref="ResetAll"/> to undo, so it should not run.
    /// </summary>
    private static bool IsAlreadyClean
    {
        get
        {
            return Phase == HimPhase.Dormant
                && !SomeoneElseIsCarrier
                && ActiveSequence == null
                && !InfectionDirector.Active
                && !SceneLightDirector.HasWorkToUndo
                && !FlashlightDirector.IsOverriding
                && !LurkerActive;
        }
    }

    /// <summary>
    /// The ONE place that puts everything back.
    /// Harmless to call when nothing is running.
    /// </summary>
    internal static void ResetAll(string reason)
    {
        if (IsAlreadyClean)
            return;

        // Stopped first, so the sequence cannot re-apply lights or flashlight after the restore
        // below.
        HimRunner.Stop(ref ActiveSequence);

        SceneLightDirector.RestoreImmediate();
        FlashlightDirector.Reset();
        InfectionDirector.ClearInfection();
        HuntDirector.DiscardStagedAssets();
        HorrorOverlay.DestroyActive();

        SomeoneElseIsCarrier = false;
        LurkerActive = false;
        // Assigned directly rather than through SetPhase, so the phase timestamp is not updated
        // here.
        Phase = HimPhase.Dormant;

        ResetLocalManager();
    }
}
