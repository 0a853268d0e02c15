/*
 * Loads a sound file named by a base name plus .ogg, .wav or .mp3 through a Unity web request on a
 * file URL and stores it in ScreamClip. Being a coroutine, ScreamClip is only set once the request
 * has finished.
 */
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;

namespace REPO.Him;

/// <summary>Loads the scream audio file from disk.</summary>
internal static class CustomAudioLoader
{
    internal static AudioClip? ScreamClip { get; private set; }

    private static string Resolve(string fileName)
    {
        var pluginPath = Path.Combine(Paths.PluginPath, fileName);
        if (File.Exists(pluginPath)) return pluginPath;
        // If the plugins folder lacks the file, the running assembly's folder is used instead.
        string? dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        return dir == null ? pluginPath : Path.Combine(dir, fileName);
    }

    internal static IEnumerator LoadScreamAudio(string baseName)
    {
        // The array order sets the priority, so .ogg wins when several exist.
        var formats = new[]
        {
            (ext: ".ogg", type: AudioType.OGGVORBIS),
            (ext: ".wav", type: AudioType.WAV),
            (ext: ".mp3", type: AudioType.MPEG),
        };
        foreach (var (ext, type) in formats)
        {
            string path = Resolve(baseName + ext);
            if (!File.Exists(path)) continue;

            using var req = UnityWebRequestMultimedia.GetAudioClip("file://" + path, type);
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
                ScreamClip = DownloadHandlerAudioClip.GetContent(req);
            else
                HimPlugin.Log.Warning($"[Him] Could not load {Path.GetFileName(path)}: {req.error}");
            // Stops after the first existing file, even if it failed to load, so later formats are
            // never tried.
            yield break;
        }
    }
}
