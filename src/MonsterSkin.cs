/*
 * Reskins one enemy's renderers and optionally grows fur on its coat. Apply runs once: it gives
 * each body renderer a dark chitin finish and a rim, gives each head renderer only the rim, then
 * adds fur by one of two paths. One path appends a fur shader as an extra material pass, and the
 * other builds bristle geometry asynchronously through SpiderBristles. The instance records every
 * material, bristle object and mesh it creates, so SetFurVisible can toggle them, RegrowBristles
 * can rebuild them and Dispose can destroy them. Many of the materials are also added to the
 * enemy's EnemyHealth material lists.
 */
using System.Collections.Generic;
using UnityEngine;

namespace REPO.Him
{
    // Dresses one enemy: a chitin coat and rim on its body, a rim on its head,
    // and optionally fur, either as a shader pass or as geometry bristles.
    internal sealed class MonsterSkin
    {
        /// <summary>
        /// Rim settings written to any material that has the matching Fresnel properties, whenever
        /// the configured rim amount or glow is above zero.
        /// </summary>
        private const float RimScale = 6.5f;
        private const float RimPower = 3.5f;

        /// <summary>
        /// Materials created here, destroyed in Dispose. Materials that already sat in the enemy's
        /// instanced list are painted in place and never added.
        /// </summary>
        private readonly List<Material> _owned = new List<Material>();
        /// <summary>
        /// One entry per renderer given a shader fur pass, keeping its material arrays with and
        /// without the pass so visibility can switch between them.
        /// </summary>
        private readonly List<FurredRenderer> _furred = new List<FurredRenderer>();
        /// <summary>
        /// Finished bristle objects and, below, their meshes. Both lists are emptied on regrowth
        /// and on Dispose.
        /// </summary>
        private readonly List<GameObject> _bristles = new List<GameObject>();
        private readonly List<Mesh> _bristleMeshes = new List<Mesh>();

        /// <summary>
        /// Starts true, so new fur is shown until SetFurVisible(false) is called.
        /// </summary>
        private bool _furVisible = true;
        // Counts regrowths, so a bristle build started before the latest one is known as stale.
        private int _bristleBuild;
        /// <summary>
        /// Set by Dispose so bristle builds that finish later destroy their own output.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// The enemy and coat renderers from Apply, kept so RegrowBristles can rebuild with the
        /// same inputs; _coat stays null until Apply gets past its early returns.
        /// </summary>
        private EnemyHealth _health;
        private List<Renderer> _coat;

        /// <summary>
        /// Label for LogDiagnostics: a shader name, "geometry bristles", or the default when no fur
        /// was added.
        /// </summary>
        private string _furKind = "<none>";

        /// <summary>
        /// Hair materials cached per renderer, so a regrowth reuses the ones already made instead
        /// of copying the skin again.
        /// </summary>
        private readonly Dictionary<Renderer, HairSet> _hairSets =
            new Dictionary<Renderer, HairSet>();

        /// <summary>
        /// Property IDs resolved once. Each setter below first checks HasProperty, so materials
        /// whose shader lacks a property are skipped for it.
        /// </summary>
        private static readonly int AlbedoTex = Shader.PropertyToID("_AlbedoTexture");
        private static readonly int AlbedoColour = Shader.PropertyToID("_AlbedoColor");
        private static readonly int MetallicTex = Shader.PropertyToID("_MetallicTexture");
        private static readonly int MetallicId = Shader.PropertyToID("_Metallic");
        private static readonly int SmoothnessTex = Shader.PropertyToID("_SmoothnessTexture");
        private static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");
        private static readonly int EmissionCol = Shader.PropertyToID("_EmissionColor");
        private static readonly int FresnelColour = Shader.PropertyToID("_FresnelColor");
        private static readonly int FresnelAmount = Shader.PropertyToID("_FresnelAmount");
        private static readonly int FresnelScaleId = Shader.PropertyToID("_FresnelScale");
        private static readonly int FresnelPowerId = Shader.PropertyToID("_FresnelPower");
        private static readonly int FresnelBiasId = Shader.PropertyToID("_FresnelBias");
        private static readonly int FresnelEmis = Shader.PropertyToID("_FresnelEmission");
        private static readonly int FurLengthId = Shader.PropertyToID("_FurLength");
        private static readonly int StrandSpaceId = Shader.PropertyToID("_StrandSpacing");
        private static readonly int CombAxisId = Shader.PropertyToID("_CombAxis");
        private static readonly int DensityScaleId = Shader.PropertyToID("_DensityScale");

        /// <summary>
        /// Chitin tint for coat albedo; RimTint below colours the Fresnel rim on every dressed
        /// material and on the fur pass.
        /// </summary>
        private static readonly Color Chitin = new Color(0.040f, 0.033f, 0.028f, 1f);
        private static readonly Color RimTint = new Color(0.300f, 0.300f, 0.340f, 1f);

        /// <summary>
        /// Hair layer tints, from the darkest undercoat to the lightest pale layer.
        /// </summary>
        private static readonly Color UndercoatTint = new Color(0.045f, 0.038f, 0.034f, 1f);
        private static readonly Color GuardTint = new Color(0.110f, 0.095f, 0.080f, 1f);
        private static readonly Color PaleTint = new Color(0.340f, 0.300f, 0.250f, 1f);

        // Order is the settings file's contract.
        internal static readonly string[] StyleNames = { "tarantula", "shaggy", "1.2.0" };

        /// <summary>
        /// Setting values outside the table are clamped: 7 selects index 2 and -1 selects index 0.
        /// </summary>
        internal static int Style =>
            Mathf.Clamp(HimConfig.FurStyle.Value, 0, StyleNames.Length - 1);

        /// <summary>
        /// True once Apply has finished or MarkGivenUp was called; after that Apply does nothing.
        /// </summary>
        internal bool Applied { get; private set; }

        /// <summary>
        /// Sets Applied without dressing anything, so later Apply calls return at once.
        /// </summary>
        internal void MarkGivenUp() => Applied = true;

        internal void Apply(
            EnemyHealth health,
            IReadOnlyList<Renderer> coat,
            IReadOnlyList<Renderer> head)
        {
            // Apply runs at most once per instance.
            if (Applied)
            {
                return;
            }

            // Fur assets are not ready yet. Applied stays false, so a later call can try again.
            if (!FurAssets.Done)
            {
                return;
            }

            // There is nothing to dress. Applied also stays false here.
            if (coat.Count == 0 && head.Count == 0)
            {
                return;
            }

            // Gathered once before dressing, so copies made by Dress are never treated as already
            // instanced.
            var instanced = CollectInstanced(health);
            _health = health;
            _coat = new List<Renderer>(coat);

            foreach (var renderer in coat)
            {
                Dress(renderer, health, instanced, chitin: true);
            }

            foreach (var renderer in head)
            {
                Dress(renderer, health, instanced, chitin: false);
            }

            // Quality 2 or more asks FurAssets for a shader. If none comes back, the else branch
            // still runs because quality is at least 1, so bristles are the fallback. Quality 1
            // goes straight to bristles, and 0 or below adds no fur.
            var quality = HimConfig.FurQuality.Value;
            var shader = quality >= 2 ? FurAssets.Pick(quality) : null;
            if (shader != null)
            {
                _furKind = shader.name;
                foreach (var renderer in coat)
                {
                    AddFur(renderer, shader, health);
                }
            }
            else if (quality >= 1)
            {
                _furKind = "geometry bristles";
                foreach (var renderer in coat)
                {
                    AddBristles(renderer, health);
                }
            }

            Applied = true;
        }

        /// <summary>
        /// Returns the enemy's non-null instanced materials as a set. With no enemy or no list, the
        /// set is empty and every material gets copied.
        /// </summary>
        private static HashSet<Material> CollectInstanced(EnemyHealth? health)
        {
            var set = new HashSet<Material>();
            if (health?.instancedMaterials == null)
            {
                return set;
            }

            foreach (var material in health.instancedMaterials)
            {
                if (material != null)
                {
                    set.Add(material);
                }
            }

            return set;
        }

        /// <summary>
        /// Paints each material slot of one renderer. A material already in the enemy's instanced
        /// list is changed in place. Any other material is replaced by a named copy, so materials
        /// shared with other objects stay untouched.
        /// </summary>
        private void Dress(
            Renderer? renderer,
            EnemyHealth? health,
            HashSet<Material> instanced,
            bool chitin)
        {
            if (renderer == null)
            {
                return;
            }

            // Unity returns a copy of the array here, so edited slots take effect only when the
            // array is written back below.
            var materials = renderer.sharedMaterials;
            var changed = false;

            for (var i = 0; i < materials.Length; i++)
            {
                var source = materials[i];
                if (source == null)
                {
                    continue;
                }

                if (instanced.Contains(source))
                {
                    // Owned by this enemy, so it goes when the enemy goes.
                    Paint(source, chitin);
                    continue;
                }

                var owned = new Material(source) { name = source.name + " (Him)" };
                _owned.Add(owned);
                Paint(owned, chitin);
                materials[i] = owned;
                changed = true;
                // The original and the copy are added together, so the two health lists stay
                // aligned pair by pair.
                RegisterForHurtFlash(health, source, owned);
            }

            // Skips the write-back when every slot was null or already instanced.
            if (changed)
            {
                renderer.sharedMaterials = materials;
            }
        }

        // Hands a material to the enemy's hurt flash, which works from its
        // shared and instanced material lists.
        private static void RegisterForHurtFlash(EnemyHealth? health, Material? source, Material instance)
        {
            // Skips when either list is missing, so an entry is never added to only one of them.
            if (health?.instancedMaterials == null || health.sharedMaterials == null)
            {
                return;
            }

            health.sharedMaterials.Add(source);
            health.instancedMaterials.Add(instance);
        }

        /// <summary>
        /// Coat materials get chitin and then the rim. Head materials get only the rim.
        /// </summary>
        private static void Paint(Material material, bool chitin)
        {
            if (chitin)
            {
                ApplyChitin(material);
            }

            ApplyRim(material);
        }

        /// <summary>
        /// Swaps the albedo, metallic and smoothness maps for white or black textures so the flat
        /// values below decide the look: near-black, non-metallic, 0.45 smoothness, with a faint
        /// emission.
        /// </summary>
        private static void ApplyChitin(Material material)
        {
            if (material.HasProperty(AlbedoTex))
            {
                material.SetTexture(AlbedoTex, Texture2D.whiteTexture);
            }

            if (material.HasProperty(AlbedoColour))
            {
                material.SetColor(AlbedoColour, Chitin);
            }

            if (material.HasProperty(MetallicTex))
            {
                material.SetTexture(MetallicTex, Texture2D.blackTexture);
            }

            if (material.HasProperty(MetallicId))
            {
                material.SetFloat(MetallicId, 0f);
            }

            if (material.HasProperty(SmoothnessTex))
            {
                material.SetTexture(SmoothnessTex, Texture2D.whiteTexture);
            }

            if (material.HasProperty(SmoothnessId))
            {
                material.SetFloat(SmoothnessId, 0.45f);
            }

            if (material.HasProperty(EmissionCol))
            {
                material.SetColor(EmissionCol, new Color(0.012f, 0.011f, 0.010f, 1f));
            }
        }

        /// <summary>
        /// When both the rim amount and glow are zero or less, the material keeps its own Fresnel
        /// settings untouched.
        /// </summary>
        private static void ApplyRim(Material material)
        {
            var amount = HimConfig.FurRim.Value;
            var glow = HimConfig.FurRimGlow.Value;

            if (amount <= 0f && glow <= 0f)
            {
                return;
            }

            if (material.HasProperty(FresnelColour))
            {
                material.SetColor(FresnelColour, RimTint);
            }

            if (material.HasProperty(FresnelAmount))
            {
                material.SetFloat(FresnelAmount, amount);
            }

            if (material.HasProperty(FresnelEmis))
            {
                material.SetFloat(FresnelEmis, glow);
            }

            if (material.HasProperty(FresnelScaleId))
            {
                material.SetFloat(FresnelScaleId, RimScale);
            }

            if (material.HasProperty(FresnelPowerId))
            {
                material.SetFloat(FresnelPowerId, RimPower);
            }

            if (material.HasProperty(FresnelBiasId))
            {
                material.SetFloat(FresnelBiasId, 0f);
            }
        }

        // ----------------------------------------------------------------------
        // Shader fur
        // ----------------------------------------------------------------------

        // Adds the fur shader as an extra material pass on the renderer.
        private void AddFur(Renderer renderer, Shader shader, EnemyHealth? health)
        {
            if (renderer == null)
            {
                return;
            }

            // The fur needs the mesh only to work out the comb axis. A renderer with neither a
            // skinned mesh nor a MeshFilter mesh gets no fur.
            var skinned = renderer as SkinnedMeshRenderer;
            var mesh = skinned != null
                ? skinned.sharedMesh
                : renderer.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null)
            {
                return;
            }

            var fur = new Material(shader)
            {
                name = "HimFur (" + renderer.name + ")",
            };
            _owned.Add(fur);

            fur.SetFloat(FurLengthId, HimConfig.HairLength.Value);
            // Spacing shrinks with the square root of density, and density is floored at 0.5. For
            // example, density 4 gives 0.01 / 2 = 0.005, and density 0.2 is raised to 0.5, giving
            // about 0.0141.
            fur.SetFloat(StrandSpaceId, 0.01f / Mathf.Sqrt(Mathf.Max(0.5f, HimConfig.HairDensity.Value)));

            // Unlike the dressed materials, the fur pass is given the rim colour and glow without
            // checking HasProperty.
            fur.SetColor(FresnelColour, RimTint);
            fur.SetFloat(FresnelEmis, HimConfig.FurRimGlow.Value);

            fur.SetVector(CombAxisId, CombAxis(mesh));

            // Absolute values, because a mirrored transform has negative scale components.
            var lossy = renderer.transform.lossyScale;
            fur.SetVector(
                DensityScaleId,
                new Vector4(Mathf.Abs(lossy.x), Mathf.Abs(lossy.y), Mathf.Abs(lossy.z), 0f));

            // The fur pass goes after all existing materials. Both arrays are kept, so a toggle
            // later is just an array swap.
            var bare = renderer.sharedMaterials;
            var furred = new Material[bare.Length + 1];
            bare.CopyTo(furred, 0);
            furred[bare.Length] = fur;
            renderer.sharedMaterials = _furVisible ? furred : bare;

            _furred.Add(new FurredRenderer(renderer, bare, furred));

            RegisterForHurtFlash(health, fur, fur);
        }

        // ----------------------------------------------------------------------
        // Bristle fur
        // ----------------------------------------------------------------------

        private void AddBristles(Renderer renderer, EnemyHealth? health)
        {
            // Renderers without a first material are skipped, because the hair materials are
            // copies of it.
            if (renderer == null || renderer.sharedMaterial == null)
            {
                return;
            }

            // The style and build counter are captured now and compared again when the build
            // completes.
            var style = Style;
            var build = _bristleBuild;

            SpiderBristles.BuildAsync(
                renderer,
                LayersFor(style, renderer, health),
                go =>
                {
                    // The build produced nothing, so there is nothing to keep or clean up.
                    if (go == null)
                    {
                        return;
                    }

                    // Disposed, regrown, or the style changed, while this was building.
                    if (_disposed || renderer == null || style != Style || build != _bristleBuild)
                    {
                        DestroyFur(go);
                        return;
                    }

                    // Follows the visibility at completion time, not at start, so a SetFurVisible
                    // call made during the build still applies.
                    go.SetActive(_furVisible);
                    _bristles.Add(go);
                    foreach (var filter in go.GetComponentsInChildren<MeshFilter>(true))
                    {
                        if (filter.sharedMesh != null)
                        {
                            _bristleMeshes.Add(filter.sharedMesh);
                        }
                    }
                });
        }

        /// <summary>
        /// Rebuilds bristle fur from the saved coat, for example after a style or hair setting
        /// changes. It does nothing after Dispose, before Apply has dressed the coat, or when
        /// shader fur is in use.
        /// </summary>
        internal void RegrowBristles()
        {
            if (_disposed || _coat == null || _furred.Count > 0)
            {
                return;
            }

            foreach (var go in _bristles)
            {
                if (go != null)
                {
                    Object.Destroy(go);
                }
            }
            _bristles.Clear();
            foreach (var mesh in _bristleMeshes)
            {
                if (mesh != null)
                {
                    Object.Destroy(mesh);
                }
            }
            _bristleMeshes.Clear();
            // Builds still in flight belong to the coat just removed.
            _bristleBuild++;

            foreach (var renderer in _coat)
            {
                AddBristles(renderer, _health);
            }
        }

        /// <summary>
        /// Destroys a discarded bristle object together with its meshes, which Object.Destroy on
        /// the object alone would leave behind.
        /// </summary>
        private static void DestroyFur(GameObject go)
        {
            foreach (var filter in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh != null)
                {
                    Object.Destroy(filter.sharedMesh);
                }
            }

            Object.Destroy(go);
        }

        // The comb axis: the mesh's longest local axis, signed towards the side
        // its bounds lean to, or positive when they sit about the origin.
        private static Vector4 CombAxis(Mesh mesh)
        {
            var bounds = mesh.bounds;
            var extents = bounds.extents;
            var longest = extents.x >= extents.y && extents.x >= extents.z ? 0
                : extents.y >= extents.z ? 1
                : 2;

            var centre = bounds.center[longest];
            var sign = Mathf.Abs(centre) < extents[longest] * 0.1f
                ? 1f
                : Mathf.Sign(centre);

            var comb = Vector4.zero;
            comb[longest] = sign;
            return comb;
        }

        internal void SetFurVisible(bool visible)
        {
            // Requests that change nothing are dropped. With no fur yet the flag is still kept, so
            // bristles still building follow it.
            if (visible == _furVisible)
            {
                return;
            }

            // Bristles are toggled by activating or deactivating their objects. Shader fur is
            // toggled by switching between the stored material arrays.
            _furVisible = visible;

            foreach (var go in _bristles)
            {
                if (go != null)
                {
                    go.SetActive(visible);
                }
            }

            foreach (var slot in _furred)
            {
                if (slot.Renderer != null)
                {
                    slot.Renderer.sharedMaterials = visible ? slot.WithFur : slot.Bare;
                }
            }
        }

        /// <summary>
        /// Logs at warning level the fur kind and, for each live shader-fur renderer, the fur
        /// material and its shader.
        /// </summary>
        internal void LogDiagnostics()
        {
            var log = HimPlugin.Log;
            log.Warning($"[Him] Fur: {_furKind}");
            foreach (var slot in _furred)
            {
                if (slot.Renderer == null)
                {
                    continue;
                }

                // The fur pass is the last material of the furred array.
                var fur = slot.WithFur[slot.WithFur.Length - 1];
                log.Warning($"[Him] Fur pass on '{slot.Renderer.name}': {fur.name} ({fur.shader.name})");
            }
        }

        /// <summary>
        /// Order matters: renderers get their bare arrays back before the owned materials are
        /// destroyed, so none is left pointing at a destroyed fur pass. Materials in the enemy's
        /// instanced list that were painted in place are not destroyed here.
        /// </summary>
        internal void Dispose()
        {
            _disposed = true;
            foreach (var go in _bristles)
            {
                if (go != null)
                {
                    Object.Destroy(go);
                }
            }
            _bristles.Clear();

            foreach (var mesh in _bristleMeshes)
            {
                if (mesh != null)
                {
                    Object.Destroy(mesh);
                }
            }
            _bristleMeshes.Clear();

            foreach (var slot in _furred)
            {
                if (slot.Renderer != null)
                {
                    slot.Renderer.sharedMaterials = slot.Bare;
                }
            }
            _furred.Clear();

            foreach (var material in _owned)
            {
                if (material != null)
                {
                    Object.Destroy(material);
                }
            }
            _owned.Clear();
        }

        /// <summary>
        /// Bare holds the materials as they were just before the fur pass was appended, including
        /// any copies made by Dress.
        /// </summary>
        private readonly struct FurredRenderer
        {
            internal readonly Renderer Renderer;
            internal readonly Material[] Bare;
            internal readonly Material[] WithFur;

            internal FurredRenderer(Renderer renderer, Material[] bare, Material[] withFur)
            {
                Renderer = renderer;
                Bare = bare;
                WithFur = withFur;
            }
        }

        // One material per layer per renderer.
        private readonly struct HairSet
        {
            /// <summary>
            /// Undercoat, guard and pale layer materials. The cache always builds all three, even
            /// for styles that use only two.
            /// </summary>
            internal readonly Material Under;
            internal readonly Material Guard;
            internal readonly Material Pale;

            internal HairSet(Material under, Material guard, Material pale)
            {
                Under = under;
                Guard = guard;
                Pale = pale;
            }
        }

        /// <summary>
        /// Built on first request for a renderer, then reused.
        /// </summary>
        private HairSet HairMaterials(Renderer renderer, EnemyHealth? health)
        {
            if (_hairSets.TryGetValue(renderer, out var set))
            {
                return set;
            }

            // Dress has already run by this point, so this is the dressed first material, and
            // settings not overridden below carry over from it.
            var skin = renderer.sharedMaterial;
            set = new HairSet(
                HairMaterial(skin, "HimUndercoat (" + renderer.name + ")", UndercoatTint, 0.15f, health),
                HairMaterial(skin, "HimGuardHair (" + renderer.name + ")", GuardTint, 0.30f, health),
                HairMaterial(skin, "HimPaleHair (" + renderer.name + ")", PaleTint, 0.45f, health));
            _hairSets[renderer] = set;
            return set;
        }

        // A copy of the renderer's own material for a hair layer to wear,
        // tinted its own colour, with no rim and no emission.
        private Material HairMaterial(
            Material skin, string name, Color tint, float smoothness, EnemyHealth? health)
        {
            var material = new Material(skin) { name = name };
            _owned.Add(material);
            if (material.HasProperty(AlbedoColour))
            {
                material.SetColor(AlbedoColour, tint);
            }

            if (material.HasProperty(SmoothnessId))
            {
                material.SetFloat(SmoothnessId, smoothness);
            }

            if (material.HasProperty(FresnelAmount))
            {
                material.SetFloat(FresnelAmount, 0f);
            }

            if (material.HasProperty(FresnelEmis))
            {
                material.SetFloat(FresnelEmis, 0f);
            }

            if (material.HasProperty(EmissionCol))
            {
                material.SetColor(EmissionCol, Color.black);
            }

            // Registered like the other copies, so hair layers take part in the hurt flash.
            RegisterForHurtFlash(health, material, material);
            return material;
        }

        // ----------------------------------------------------------------------
        // Layers
        // ----------------------------------------------------------------------

        private SpiderBristles.Layer[] LayersFor(int style, Renderer renderer, EnemyHealth? health)
        {
            // Spacing and length come from settings and are scaled per layer. For example, at
            // density 1 the tarantula undercoat uses spacing 0.008 and 0.45 of the hair length.
            var density = Mathf.Max(0.5f, HimConfig.HairDensity.Value);
            var spacing = 0.01f / Mathf.Sqrt(density);
            var length = HimConfig.HairLength.Value;
            var hair = HairMaterials(renderer, health);

            switch (style)
            {
                case 1:
                    // Shaggy.
                    return new[]
                    {
                        new SpiderBristles.Layer(
                            hair.Under, spacing * 0.9f, length * 1.0f, 0.070f, 0.9f, 16000),
                        new SpiderBristles.Layer(
                            hair.Guard, spacing * 2f, length * 1.6f, 0.050f, 0.7f, 4500),
                        new SpiderBristles.Layer(
                            hair.Pale, spacing * 4f, length * 1.8f, 0.045f, 0.6f, 1500),
                    };
                case 2:
                    // 1.2.0.
                    return new[]
                    {
                        new SpiderBristles.Layer(
                            hair.Under, spacing, length * 0.55f, 0.090f, 1.1f, 14000),
                        new SpiderBristles.Layer(
                            hair.Guard, spacing * 2.2f, length, 0.070f, 0.8f, 3500),
                    };
                // Covers style 0 and any value other than 1 or 2.
                default:
                    // Tarantula.
                    return new[]
                    {
                        new SpiderBristles.Layer(
                            hair.Under, spacing * 0.8f, length * 0.45f, 0.100f, 2.6f, 16000),
                        new SpiderBristles.Layer(
                            hair.Guard, spacing * 3f, length * 1.50f, 0.050f, 0.6f, 3000),
                        new SpiderBristles.Layer(
                            hair.Pale, spacing * 5f, length * 1.70f, 0.045f, 0.45f, 1400),
                    };
            }
        }
    }
}
