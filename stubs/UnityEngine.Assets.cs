// Stand-in for UnityEngine's assets and animation parts: Resources (the builtin font and the
// prefabs the game registered under their paths), AssetBundle (a placeholder format: a text file
// with one `Shader <name>` a line gives blank shaders of those names), Animator and ParticleSystem.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public sealed class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> _registered = new Dictionary<string, Object>();
        private static readonly Font _builtinFont = new Font("LegacyRuntime");

        /// <summary>The game registers a prefab under its resource path.</summary>
        public static void Register(string path, Object asset) => _registered[path] = asset;

        /// <summary>
        /// Only paths passed to Register load here; Unity loads assets from the project's Resources
        /// folders.
        /// </summary>
        public static T Load<T>(string path) where T : Object => _registered.TryGetValue(path, out Object o) ? o as T : null;

        // The load completes on the next frame.
        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            var request = new ResourceRequest();
            PlayerLoop.NextFrame(() => { request.asset = Load<T>(path); request.isDone = true; });
            return request;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object =>
            path == "LegacyRuntime.ttf" ? _builtinFont as T : null;
    }

    public sealed class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public sealed class AssetBundleRequest : AsyncOperation
    {
        public Object[] allAssets { get; internal set; } = new Object[0];
    }

    public sealed class AssetBundle : Object
    {
        private readonly List<Object> _assets = new List<Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            string[] lines;
            try { lines = File.ReadAllLines(path); }
            catch (IOException) { return null; }
            var named = lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            if (named.Length == 0 || !named.All(l => l.StartsWith("Shader "))) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (string line in named) bundle._assets.Add(new Shader(line.Substring(7).Trim()));
            return bundle;
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var request = new AssetBundleCreateRequest();
            PlayerLoop.NextFrame(() => { request.assetBundle = LoadFromFile(path); request.isDone = true; });
            return request;
        }

        public AssetBundleRequest LoadAllAssetsAsync<T>() where T : Object
        {
            var request = new AssetBundleRequest();
            PlayerLoop.NextFrame(() => { request.allAssets = _assets.OfType<T>().ToArray(); request.isDone = true; });
            return request;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Object o in _assets) o.destroyed = true;
            _assets.Clear();
        }
    }

    public sealed class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }

    public sealed class ParticleSystem : Component
    {
        /// <summary>
        /// isPlaying is never cleared here, since nothing tracks duration or stopping, so a played
        /// system stays playing; Unity's turns false once a non-looping system finishes.
        /// </summary>
        public bool isPlaying { get; private set; }

        public void Play(bool withChildren = true)
        {
            isPlaying = true;
            if (withChildren)
                foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>(true))
                    if (child != this) child.isPlaying = true;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer { }
}
