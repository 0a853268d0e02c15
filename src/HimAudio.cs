using REPOLib.Modules;
using UnityEngine;

namespace REPO.Him;

/// <summary>
/// Scare stingers taken from the game's own AudioScare pools. Clips are picked at play time and never modified.</summary>
internal static class HimAudio
{
    /// <summary>Start loading the clips now, so the first scare has nothing to load.</summary>
    internal static void Prewarm()
    {
        if (AudioScare.instance == null)
            return;

        foreach (AudioClip[] pool in new[] { AudioScare.instance.impactSounds, AudioScare.instance.softSounds })
        {
            if (pool == null)
                continue;
            foreach (AudioClip clip in pool)
            {
                // Only Unloaded clips are started; clips already loading or loaded are left alone.
                if (clip != null && clip.loadState == AudioDataLoadState.Unloaded)
                    clip.LoadAudioData();
            }
        }
    }

    private static AudioClip _last;

    /// <summary>A random loaded clip from the soft pool, or null if none is ready yet.</summary>
    internal static AudioClip RandomSoft() { return Pick(false); }

    /// <summary>A random loaded clip from the impact pool, or null if none is ready yet.</summary>
    internal static AudioClip RandomImpact() { return Pick(true); }

    private static AudioClip Pick(bool impact)
    {
        if (AudioScare.instance == null)
            return null;

        var pool = impact ? AudioScare.instance.impactSounds : AudioScare.instance.softSounds;
        if (pool == null || pool.Length == 0)
            return null;

        // A random start with wrap-around tries each clip at most once. Example: length 5 with
        // start 3 visits 3, 4, 0, 1, 2.
        int start = Random.Range(0, pool.Length);
        AudioClip repeat = null;
        for (int i = 0; i < pool.Length; i++)
        {
            AudioClip c = pool[(start + i) % pool.Length];
            if (c == null)
                continue;

            // The load is started but the clip is skipped this time. Until something finishes
            // loading, Pick returns null and nothing plays.
            if (c.loadState == AudioDataLoadState.Unloaded)
            {
                c.LoadAudioData();
                continue;
            }
            if (c.loadState != AudioDataLoadState.Loaded)
                continue;

            // Never the same clip twice running when there is any choice at all.
            if (c == _last) { repeat = c; continue; }

            _last = c;
            return c;
        }

        // Reached only when the previous clip is the sole ready one; otherwise null.
        return repeat;
    }

    /// <summary>Play it at a world position. <paramref name="impact"/> selects the impact pool.</summary>
    internal static void PlayAt(Vector3 position, bool impact, float volume = 1f, float pitch = 1f, float range = 60f)
    {
        AudioClip clip = Pick(impact);
        if (clip == null)
            return;

        // Its own object, so overlapping stingers don't cut each other off.
        var go = new GameObject("HimStinger") { transform = { position = position } };
        var source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.volume = volume;
        source.pitch = pitch;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        // The full-volume radius is a quarter of the range, capped at 3. Example: range 60 gives 3
        // and range 8 gives 2.
        source.minDistance = Mathf.Min(3f, range * 0.25f);
        source.maxDistance = range;
        source.dopplerLevel = 0f;
        source.Play();
        // One-shots need an end-of-life
        Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.5f);
    }

    internal static void PlayAll(Vector3 position, bool impact, float volume = 1f, float pitch = 1f, float range = 60f)
    {
        // In multiplayer the sound goes out only through the event, with no direct PlayAt here.
        if (SemiFunc.IsMultiplayer())
            HimPlugin.SoundEvent.RaiseEvent(new object[] { position, impact, volume, pitch, range }, NetworkingEvents.RaiseAll, ExitGames.Client.Photon.SendOptions.SendReliable);
        else
            PlayAt(position, impact, volume, pitch, range);
    }

    /// <summary>
    /// Local only, with the range fixed at 60. A delay of zero or less plays as soon as the routine
    /// starts.
    /// </summary>
    internal static void PlayDelayed(Vector3 position, float delay, bool impact, float volume, float pitch)
    {
        HimRunner.Run(DelayedRoutine(position, delay, impact, volume, pitch));
    }

    private static System.Collections.IEnumerator DelayedRoutine(Vector3 position, float delay, bool impact, float volume, float pitch)
    {
        if (delay > 0f)
            yield return new WaitForSeconds(delay);
        PlayAt(position, impact, volume, pitch, 60f);
    }
}
