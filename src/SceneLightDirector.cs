using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace REPO.Him;

// drives the game's own PropLight/PropLightEmission objects (the level lamps
// and neon/sign strips) together with the scene's ambient light.
//
// Two effects live here:
//   * an erratic ambient flicker that ends on a dim floor.
//   * the shutdown and its restore: the bulbs and the emissive neon signs
//     flicker and go out one after another in a random order, rather than
//     all at once.
//
// The original ambient color and per-light values are captured when an effect
// starts and restored at the end, so the level's own lighting is never
// permanently changed.
internal static class SceneLightDirector
{
    private static readonly List<PropLight> _lights = [];
    private static readonly List<PropLightEmission> _emissions = [];

    // per-object original values, captured alongside the lists above, so that a
    // restore always has the correct base to go back to. originalIntensity/
    // originalEmission are only the fallback.
    private static readonly Dictionary<PropLight, float> _lightIntensities = [];
    private static readonly Dictionary<PropLightEmission, Color> _emissionColors = [];

    private static readonly List<Coroutine> _fades = [];

    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

    private static int _lastApplyFrame = -1;

    /// <summary>
    /// True while a capture is held, an ambient override is active, or a shutdown or restore
    /// coroutine is still running. Any of these means the level's lighting may differ from its
    /// originals.
    /// </summary>
    internal static bool HasWorkToUndo => _captured || _overriding || _shutdown != null || _restore != null;

    internal static Color OriginalAmbientColor { get; private set; } = Color.white;

    private static bool _overriding;
    private static Color _ambientColor;
    private static bool _captured;
    private static int _capturedScene;

    private static Coroutine _shutdown;
    private static Coroutine _restore;
    /// <summary>
    /// The arrival's ambient flicker, kept here so a restore stops it before it dims the scene
    /// again.
    /// </summary>
    internal static Coroutine Flicker;

    /// <summary>
    /// This overwrites every stored original with the current values. If it is called after an
    /// effect has already dimmed or blown lights, a later restore returns to those altered values,
    /// not the level's own.
    /// </summary>
    internal static void CaptureOriginals()
    {
        OriginalAmbientColor = RenderSettings.ambientLight;
        _captured = true;
        _capturedScene = SceneManager.GetActiveScene().handle;

        _lights.Clear();
        _emissions.Clear();
        _lightIntensities.Clear();
        _emissionColors.Clear();

        // prefer the LightManager's own list of PropLights, fall back to a
        // scene search.
        LightManager lightManager = Object.FindAnyObjectByType<LightManager>();
        if (lightManager != null && lightManager.propLights != null)
        {
            _lights.AddRange(lightManager.propLights);
        }
        else
        {
            _lights.AddRange(Object.FindObjectsByType<PropLight>(FindObjectsSortMode.None));
        }

        _emissions.AddRange(Object.FindObjectsByType<PropLightEmission>(FindObjectsSortMode.None));

        // A light without a lightComponent gets no entry here, so RestoreImmediate falls back to
        // its originalIntensity.
        foreach (PropLight l in _lights)
        {
            if (l != null && l.lightComponent != null)
            {
                _lightIntensities[l] = l.lightComponent.intensity;
            }
        }

        foreach (PropLightEmission e in _emissions)
        {
            if (e != null && e.material != null)
            {
                _emissionColors[e] = e.material.GetColor(EmissionColorId);
            }
        }
    }

    /// <summary>
    /// This only records the color. Nothing reaches the scene until ApplyAmbient runs.
    /// </summary>
    internal static void SetAmbientColor(Color color)
    {
        _overriding = true;
        _ambientColor = color;
    }

    internal static void SetAmbientScaled(float multiplier)
    {
        Color color = OriginalAmbientColor * multiplier;
        // Scaling a Color scales alpha too, so 1 * 0.2 would leave alpha at 0.2. It is forced back
        // to 1.
        color.a = 1f;
        SetAmbientColor(color);
    }

    internal static void ClearAmbientOverride()
    {
        _overriding = false;
    }

    internal static void ApplyAmbient()
    {
        if (!_overriding)
        {
            return;
        }

        // once per frame.
        if (_lastApplyFrame == Time.frameCount)
        {
            return;
        }
        _lastApplyFrame = Time.frameCount;

        EnvironmentDirector director = EnvironmentDirector.Instance;
        if (director != null)
        {
            director.OverrideAmbientColor(_ambientColor, 0.2f);
        }
        else if (RenderSettings.ambientLight != _ambientColor)
        {
            // Written only when it differs, so a steady override does not rewrite RenderSettings
            // every frame.
            RenderSettings.ambientLight = _ambientColor;
        }
    }

    // despair: an erratic flicker of the whole scene, not a gentle breathing
    // pulse. most of the time it stays down near a half-dead glow;
    // occasionally it snaps up for an instant before slamming back down, the
    // way a tired fluorescent tube stutters.
    internal static IEnumerator AmbientFlicker(float duration)
    {
        float deadline = Time.time + duration;
        // The deadline is checked only between cycles. The flicker can overrun duration by one
        // whole cycle plus its trailing pause. If duration is zero or less, it goes straight to
        // the 0.3 floor.
        while (Time.time < deadline)
        {
            float roll = Random.value;
            if (roll < 0.30f)
            {
                // rapid rattle burst (3-5 quick off/on cuts).
                int strikes = Random.Range(3, 6);
                for (int i = 0; i < strikes; i++)
                {
                    SetAmbientScaled(Random.Range(0.15f, 0.25f));
                    yield return new WaitForSeconds(Random.Range(0.03f, 0.07f));
                    // There is a 25% chance to flash above the original brightness.
                    SetAmbientScaled(Random.value > 0.75f ? 1.6f : 0.9f);
                    yield return new WaitForSeconds(Random.Range(0.03f, 0.07f));
                }
            }
            else if (roll < 0.70f)
            {
                // repeated deep dim cuts.
                int strikes = Random.Range(2, 4);
                for (int i = 0; i < strikes; i++)
                {
                    SetAmbientScaled(Random.Range(0.15f, 0.25f));
                    yield return new WaitForSeconds(Random.Range(0.15f, 0.38f));
                    SetAmbientScaled(Random.Range(0.5f, 1.1f));
                    yield return new WaitForSeconds(Random.Range(0.18f, 0.35f));
                }
            }
            else
            {
                // one long dim hold, with an occasional brief stutter further
                // down and back up halfway through.
                float dim = Random.Range(0.2f, 0.35f);
                SetAmbientScaled(dim);
                // Each half is 0.5 to 1.1s, so the whole hold lasts 1 to 2.2s.
                float half = Random.Range(1f, 2.2f) * 0.5f;
                yield return new WaitForSeconds(half);
                if (Random.value > 0.4f)
                {
                    SetAmbientScaled(Random.Range(0.1f, 0.15f));
                    yield return new WaitForSeconds(0.06f);
                    SetAmbientScaled(dim);
                }
                yield return new WaitForSeconds(half);
            }
            SetAmbientScaled(Random.Range(0.15f, 0.25f));
            yield return new WaitForSeconds(Random.Range(0.35f, 0.8f));
        }

        // left at a dim floor rather than restored all the way back to bright
        SetAmbientScaled(0.3f);
    }

    // a plain straight-line slide of the ambient from its current value to a
    // multiple of the original.
    internal static IEnumerator FadeAmbientTo(float targetMultiplier, float duration)
    {
        // Continues from an active override so the slide starts with no jump.
        Color start = _overriding ? _ambientColor : OriginalAmbientColor;
        Color target = OriginalAmbientColor * targetMultiplier;
        target.a = 1f;
        // The step is frame-based. If duration is zero or less, this skips straight to the target.
        for (float t = 0f; t < duration; t += Time.deltaTime)
        {
            SetAmbientColor(Color.Lerp(start, target, Mathf.Clamp01(t / duration)));
            yield return null;
        }
        SetAmbientColor(target);
    }

    internal static void BeginShutdown(float totalDuration)
    {
        // Restarting also cancels the previous run's blowouts still in flight.
        StopShutdown();
        _shutdown = HimRunner.Run(SequentialShutdown(totalDuration));
    }

    internal static void StopShutdown()
    {
        HimRunner.Stop(ref _shutdown);
        StopFades();
    }

    private static void StopFades()
    {
        foreach (Coroutine c in _fades) { HimRunner.StopOne(c); }
        _fades.Clear();
    }

    // blows the bulbs and emissive strips one at a time in a shuffled order,
    // spread across the full shutdown duration rather than all at once.
    private static IEnumerator SequentialShutdown(float totalDuration)
    {
        // Shuffling copies leaves the captured lists in their original order for the restore pass.
        var lights = new List<PropLight>(_lights);
        var emissions = new List<PropLightEmission>(_emissions);
        HimUtil.Shuffle(lights);
        HimUtil.Shuffle(emissions);

        int total = lights.Count + emissions.Count;
        if (total == 0)
        {
            yield break;
        }

        // Each item gets an equal share of the duration, clamped to 0.3-3s. For example, 20s over
        // 10 items gives 2s each. 100 items would give 0.2s, which clamps to 0.3s, so the shutdown
        // then runs about 30s instead of 20s.
        float interval = Mathf.Clamp(totalDuration / total, 0.3f, 3f);

        int li = 0, ei = 0;
        while (li < lights.Count || ei < emissions.Count)
        {
            yield return new WaitForSeconds(interval * Random.Range(0.5f, 1.5f));
            // While both lists have items left, a light is picked about 65% of the time. Once one
            // list is used up, every remaining pick comes from the other.
            bool pickLight =
                li < lights.Count && (ei >= emissions.Count || Random.value > 0.35f);
            if (pickLight)
            {
                PropLight l = lights[li++];
                if (l != null)
                {
                    Coroutine c = HimRunner.Run(BlowLight(l));
                    if (c != null)
                    {
                        // Blowouts are tracked so StopFades can cancel ones still in flight.
                        // Finished coroutines stay in the list until StopFades clears it.
                        _fades.Add(c);
                    }
                }
            }
            else if (ei < emissions.Count)
            {
                PropLightEmission e = emissions[ei++];
                if (e != null)
                {
                    Coroutine c = HimRunner.Run(BlowEmission(e));
                    if (c != null)
                    {
                        _fades.Add(c);
                    }
                }
            }
        }
    }

    private static IEnumerator BlowLight(PropLight light)
    {
        if (light == null || light.lightComponent == null)
        {
            yield break;
        }
        // The flicker scales from the intensity at the moment it blows, not from the captured
        // original. The restore uses the dictionary instead.
        float start = light.lightComponent.intensity;

        // a burst of hard flickers first, then a short fade to black
        int flickers = Random.Range(3, 7);
        for (int i = 0; i < flickers; i++)
        {
            // Unity's null check also catches objects destroyed between yields, for example on a
            // scene change.
            if (light == null)
            {
                yield break;
            }
            light.SetIntensity(start * Random.Range(0.2f, 1.8f));
            yield return new WaitForSeconds(Random.Range(0.02f, 0.06f));
            if (light == null)
            {
                yield break;
            }
            light.SetIntensity(0f);
            yield return new WaitForSeconds(Random.Range(0.02f, 0.06f));
        }

        for (float t = 0f; t < 0.15f; t += Time.deltaTime)
        {
            if (light == null)
            {
                yield break;
            }
            light.SetIntensity(Mathf.Lerp(start, 0f, t / 0.15f));
            yield return null;
        }
        if (light != null)
        {
            light.SetIntensity(0f);
        }
    }

    private static IEnumerator BlowEmission(PropLightEmission emission)
    {
        if (emission == null || emission.material == null)
        {
            yield break;
        }
        Color start = emission.material.GetColor(EmissionColorId);

        int flickers = Random.Range(3, 7);
        for (int i = 0; i < flickers; i++)
        {
            if (emission == null || emission.material == null)
            {
                yield break;
            }
            emission.material.SetColor(EmissionColorId, start * Random.Range(0.2f, 1.8f));
            yield return new WaitForSeconds(Random.Range(0.02f, 0.06f));
            if (emission == null || emission.material == null)
            {
                yield break;
            }
            emission.material.SetColor(EmissionColorId, Color.black);
            yield return new WaitForSeconds(Random.Range(0.02f, 0.06f));
        }

        for (float t = 0f; t < 0.15f; t += Time.deltaTime)
        {
            if (emission == null || emission.material == null)
            {
                yield break;
            }
            emission.material.SetColor(EmissionColorId, Color.Lerp(start, Color.black, t / 0.15f));
            yield return null;
        }
        if (emission != null && emission.material != null)
        {
            emission.material.SetColor(EmissionColorId, Color.black);
        }
    }

    internal static void RestoreOverTime(float duration)
    {
        if (!_captured)
        {
            return;
        }

        // Stops any blowout so no light is driven dark while the restore runs.
        StopShutdown();
        HimRunner.Stop(ref _restore);
        _restore = HimRunner.Run(RestoreRoutine(duration));
    }

    private static IEnumerator RestoreRoutine(float duration)
    {
        // SmoothStep (cubic ease), so the return to normal reads as a fade
        // instead of a hard cut at the very end
        Color start = _overriding ? _ambientColor : OriginalAmbientColor;
        for (float t = 0f; t < duration; t += Time.deltaTime)
        {
            float u = Mathf.Clamp01(t / duration);
            // Smoothstep, 3u^2 - 2u^3. For example, u = 0.25 gives 0.156, u = 0.5 gives 0.5, u =
            // 0.75 gives 0.844.
            float eased = u * u * (3f - 2f * u);
            SetAmbientColor(Color.Lerp(start, OriginalAmbientColor, eased));
            yield return null;
        }
        // Only the ambient is eased. Bulbs and emissive strips snap back to their originals here
        // in one step.
        RestoreImmediate();
    }

    internal static void RestoreImmediate()
    {
        StopShutdown();
        HimRunner.Stop(ref _restore);
        HimRunner.Stop(ref Flicker);
        // The original ambient goes back before the override ends, or the scene keeps the dimmed
        // colour; only in the scene it was captured in, since a new level brings its own. The
        // frame mark is cleared first, so an apply made earlier this frame does not skip it.
        if (_overriding && _capturedScene == SceneManager.GetActiveScene().handle)
        {
            _lastApplyFrame = -1;
            SetAmbientColor(OriginalAmbientColor);
            ApplyAmbient();
        }
        _overriding = false;
        // Reset so the next ApplyAmbient is not skipped when it comes in the same frame.
        _lastApplyFrame = -1;

        foreach (PropLight l in _lights)
        {
            if (l != null)
            {
                l.SetIntensity(_lightIntensities.TryGetValue(l, out float v) ? v : l.originalIntensity);
            }
        }
        foreach (PropLightEmission e in _emissions)
        {
            if (e != null && e.material != null)
            {
                e.material.SetColor(EmissionColorId, _emissionColors.TryGetValue(e, out Color c) ? c : e.originalEmission);
            }
        }

        _lights.Clear();
        _emissions.Clear();
        _lightIntensities.Clear();
        _emissionColors.Clear();
        // After this, RestoreOverTime does nothing until CaptureOriginals runs again.
        _captured = false;
    }
}
