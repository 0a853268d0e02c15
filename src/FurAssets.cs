/*
 * Loads the fur shaders from an asset bundle in a coroutine. Locate finds the file, Load opens it
 * and keeps the two shaders it knows by name, and every completed path ends in Finish, which sets
 * Status and Done. Pick then chooses a shader for a quality level from whatever survived the
 * support checks.
 */
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace REPO.Him;

/// <summary>
/// Loads the fur shaders from <c>himfur.bundle</c>, which sits next to the plugin. Without the bundle the creature
/// gets geometry bristles instead.</summary>
internal static class FurAssets
{
    internal const string BundleFile = "himfur.bundle";
    private const string FullName = "Him/SpiderFur";
    private const string LiteName = "Him/SpiderFurLite";

    internal static Shader Full { get; private set; }
    internal static Shader Lite { get; private set; }
    internal static bool Done { get; private set; }
    internal static string Status { get; private set; } = "not loaded";

    private static bool _started;

    /// <summary>Idempotent. Safe to yield this from several coroutines; only the first call does the work.</summary>
    internal static IEnumerator Load()
    {
        // A second caller returns at once, even while the first load is still running, so callers
        // should check Done rather than assume the shaders are set.
        if (_started) yield break;
        _started = true;

        string path = Locate();
        if (path == null)
        {
            Finish("himfur.bundle not found next to the plugin - using geometry bristles (normal)");
            yield break;
        }

        AssetBundleCreateRequest bundleRequest = AssetBundle.LoadFromFileAsync(path);
        yield return bundleRequest;
        AssetBundle bundle = bundleRequest.assetBundle;
        if (bundle == null)
        {
            Finish("himfur.bundle could not be opened (built with a different Unity version?)");
            yield break;
        }

        AssetBundleRequest assetsRequest = bundle.LoadAllAssetsAsync<Shader>();
        yield return assetsRequest;
        foreach (Object asset in assetsRequest.allAssets)
        {
            if (!(asset is Shader shader))
                continue;
            // Stops the shader from being unloaded as unused once the bundle below is released.
            shader.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            if (shader.name == FullName) Full = shader;
            else if (shader.name == LiteName) Lite = shader;
        }
        // Passing false releases the bundle's file data but keeps the shaders already loaded from
        // it.
        bundle.Unload(false);

        // A shader the current GPU cannot run is dropped, so Pick falls back to the other one.
        if (Full != null && !Full.isSupported) Full = null;
        if (Lite != null && !Lite.isSupported) Lite = null;

        Finish(Full == null && Lite == null
            ? "bundle loaded but no supported fur shader in it"
            : $"ok (full={Full != null}, lite={Lite != null})");
    }

    /// <summary>The shader to use for the current FurQuality, falling back to whatever is available.</summary>
    internal static Shader Pick(int quality)
    {
        // For example, quality 1 with only Full loaded gives Full, quality 2 with nothing loaded
        // gives null, and 0 or below always gives null.
        return quality switch
        {
            <= 0 => null,
            1 => Lite ?? Full,
            _ => Full ?? Lite
        };
    }

    private static void Finish(string status)
    {
        Status = status;
        Done = true;
    }

    private static string Locate()
    {
        // Looks beside the plugin's own assembly first, then in the BepInEx plugins folder.
        string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (dir != null)
        {
            string next = Path.Combine(dir, BundleFile);
            if (File.Exists(next)) return next;
        }

        string inPlugins = Path.Combine(Paths.PluginPath, BundleFile);
        return File.Exists(inPlugins) ? inPlugins : null;
    }
}
