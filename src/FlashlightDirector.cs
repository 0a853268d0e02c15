using UnityEngine;

namespace REPO.Him;

/// <summary>
/// Owns the local player's flashlight while an event is running, so there is exactly one writer.
///
/// The game's FlashlightController.Update() runs first; right after it, the postfix either switches the beam off or replaces
/// the intensity it produced with our own value.  That is deterministic no matter what order things arrive in.</summary>
internal static class FlashlightDirector
{
    /// <summary>
    /// Normal is the only state in which the Update postfix leaves the beam alone. Every other
    /// state makes IsOverriding true.
    /// </summary>
    internal enum State
    {
        Normal,
        BuildUp,
        FadeOut,
        Off,
        FadeIn,
        Panic,
        FadeRestore
    }

    internal static State Current { get; private set; } = State.Normal;

    /// <summary>Fraction of the normal beam, applied on top of the player's own intensity setting.</summary>
    internal static float IntensityMultiplier { get; private set; } = 1f;

    internal static bool IsOverriding
    {
        get { return Current != State.Normal; }
    }
    internal static bool ForcedOff
    {
        get { return Current == State.Off; }
    }

    /// <summary>Clear everything.  The next FlashlightController.Update() after this gives back full control.</summary>
    internal static void Reset()
    {
        Current = State.Normal;
        IntensityMultiplier = 1f;
        _panicRemaining = 0f;
        _inBurst = false;
        PanicFinished = null;
    }

    /// <summary>Aperiodic flicker during the build-up.</summary>
    internal static void SetBuildUp()
    {
        _noiseSeed = Random.Range(0f, 10000f);
        Current = State.BuildUp;
    }

    /// <summary>Drop to off over <paramref name="duration"/> seconds.</summary>
    internal static void FadeOut(float duration)
    {
        // Starts from the current multiplier rather than 1, so fading out of the build-up flicker
        // has no jump.
        StartFade(State.FadeOut, IntensityMultiplier, 0f, duration);
    }

    /// <summary>Hold dark.</summary>
    internal static void SetOff()
    {
        Current = State.Off;
    }

    /// <summary>Ramp back up with the panic flicker superimposed for <paramref name="panicDuration"/> seconds.</summary>
    internal static void FadeIntoPanic(float duration, float target, float panicDuration)
    {
        // The panic countdown only runs in TickPanic, which runs only in Panic. The window
        // therefore starts when this fade-in completes, not now.
        _panicRemaining = panicDuration;
        _panicIdleTimer = Random.Range(2f, 5f);
        _inBurst = false;
        StartFade(State.FadeIn, 0f, target, duration);
    }

    /// <summary>Back to "ours" but smoothly.  No pop at either end.</summary>
    internal static void FadeRestore(float duration)
    {
        StartFade(State.FadeRestore, IntensityMultiplier, 1f, duration);
    }

    private static void StartFade(State state, float from, float to, float duration)
    {
        Current = state;
        _fadeFrom = from;
        _fadeTo = to;
        _fadeProgress = 0f;
        // The 0.01 s floor keeps the division in Tick finite. A zero or negative duration
        // completes on the first tick.
        _fadeDuration = Mathf.Max(0.01f, duration);
    }

    // --- per-frame -------------------------------------------------------

    internal static void Tick(float dt)
    {
        switch (Current)
        {
            case State.Normal:
                IntensityMultiplier = 1f;
                break;

            case State.BuildUp:
                // Aperiodic flicker.
                float n = Mathf.PerlinNoise(_noiseSeed, Time.time * 25f);
                IntensityMultiplier = Mathf.Lerp(0.2f, 1.2f, n);
                // This is rolled per frame, so at a higher frame rate there are more blackout
                // frames per second.
                if (Random.value > 0.95f)
                    IntensityMultiplier = 0f;
                break;

            case State.FadeOut:
            case State.FadeIn:
            case State.FadeRestore:
                _fadeProgress += dt;
                float t = Mathf.Clamp01(_fadeProgress / _fadeDuration);
                IntensityMultiplier = Mathf.Lerp(_fadeFrom, _fadeTo, t);
                // FadeIn continues into Panic and FadeRestore hands back to Normal. FadeOut lands
                // in Off and stays there until another call.
                if (t >= 1f)
                    Current = (Current == State.FadeIn)
                        ? State.Panic
                        : (Current == State.FadeRestore ? State.Normal : State.Off);
                break;

            case State.Off:
                IntensityMultiplier = 0f;
                break;

            case State.Panic:
                TickPanic(dt);
                break;
        }
    }

    /// <summary>
    /// Alternates idle stretches (2 to 5 s the first time, 3 to 8 s after that) with bursts of 0.3
    /// to 1.2 s.
    /// </summary>
    private static void TickPanic(float dt)
    {
        // A panicDuration of zero or less never counts down, so PanicFinished is never raised.
        // Once the window expires, the flicker carries on in Panic until someone changes the
        // state.
        if (_panicRemaining > 0f)
        {
            _panicRemaining -= dt;
            if (_panicRemaining <= 0f)
            {
                // Cleared before invoking, so a listener that assigns a new PanicFinished keeps it
                // and the old one fires only once.
                var listener = PanicFinished;
                PanicFinished = null;
                listener?.Invoke();
                return;
            }
        }

        if (_inBurst)
        {
            _panicBurstTimer -= dt;
            float n = Mathf.PerlinNoise(_noiseSeed, Time.time * 15f);
            IntensityMultiplier = Mathf.Lerp(0.1f, 0.7f, n);
            if (Random.value > 0.85f)
                IntensityMultiplier = 0f;
            if (_panicBurstTimer <= 0f)
            {
                _inBurst = false;
                _panicIdleTimer = Random.Range(3f, 8f);
            }
        }
        else
        {
            _panicIdleTimer -= dt;
            // Gentle breathing while idle, so the idling light is not a dead constant either.
            float breathe = Mathf.PerlinNoise(_noiseSeed + 100f, Time.time * 2f);
            // This gives 0.4275 to 0.4725 of the normal beam.
            IntensityMultiplier = 0.45f * Mathf.Lerp(0.95f, 1.05f, breathe);
            if (_panicIdleTimer <= 0f)
            {
                _inBurst = true;
                _panicBurstTimer = Random.Range(0.3f, 1.2f);
            }
        }
    }

    private static float _fadeProgress = 0f;
    private static float _fadeFrom = 1f;
    private static float _fadeTo = 1f;
    private static float _fadeDuration = 1f;
    private static float _panicRemaining = 0f;
    private static float _panicIdleTimer = 0f;
    private static float _panicBurstTimer = 0f;
    private static bool _inBurst = false;
    private static float _noiseSeed = 0f;

    /// <summary>Raised once when the panic window expires.</summary>
    internal static System.Action PanicFinished;
}
