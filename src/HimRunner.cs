/*
 * Runs coroutines for code that has no MonoBehaviour of its own, on a host GameObject created the
 * first time one is needed and kept across scene loads. If creating the host throws, Run starts
 * the routine on the plugin instead, and StopOne sends the stop to the same kind of host. When the
 * host is destroyed, OnDestroy clears the static, so the next Run builds a new one.
 */
#pragma warning disable 0436

using System.Collections;
using UnityEngine;

namespace REPO.Him;

internal sealed class HimRunner : MonoBehaviour
{
    private static HimRunner _instance;
    private static HimRunner Instance
    {
        get
        {
            // A destroyed host compares equal to null under Unity's overloaded equality, so it
            // gets rebuilt here as well.
            if (_instance != null) return _instance;

            try
            {
                var go = new GameObject("HimRunner");
                // Without this, the host would be destroyed on the next scene change along with
                // every coroutine running on it.
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<HimRunner>();
                HimTrace.Write("HimRunner created");
                return _instance;
            }
            catch (System.Exception e)
            {
                HimPlugin.Log.Error($"[Him] Could not create the coroutine host: {e.Message}");
                return null;
            }
        }
    }

    internal static Coroutine Run(IEnumerator routine)
    {
        var runner = Instance;
        if (runner != null)
            return runner.StartCoroutine(routine);

        // No runner object available: run it on the plugin itself, which is always alive while
        // the mod is loaded. Sloppy, but better than silence.
        var plugin = HimPlugin.Instance;
        return plugin != null ? plugin.StartCoroutine(routine) : null;
    }

    /// <summary>
    /// Clears the caller's handle, so calling Stop again on the same field does nothing.
    /// </summary>
    internal static void Stop(ref Coroutine routine)
    {
        StopOne(routine);
        routine = null;
    }

    internal static void StopOne(Coroutine routine)
    {
        if (routine == null) return;
        if (_instance != null) _instance.StopCoroutine(routine);
        else
        {
            var plugin = HimPlugin.Instance;
            if (plugin != null) plugin.StopCoroutine(routine);
        }
    }

    private void OnDestroy()
    {
        HimTrace.Write("HimRunner destroyed");
        // Only the current host clears the static, so a stale object being destroyed cannot wipe a
        // newer one.
        if (_instance == this) _instance = null;
    }
}
