#pragma warning disable 0436

using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Photon.Pun;

namespace REPO.Him;

/// <summary>
/// Spawns him on the host and gives every client the same local enhancement; also stages the Loom
/// head for his arrival.
/// </summary>
internal static class HuntDirector
{
    // The enemy setup he arrives as, found once and cached.
    private static EnemySetup _cachedSetup;

    // Head parts dug out of the Loom prefab, held until the round takes them.
    // Null while nothing is staged - see TakeStagedHead below.
    private static GameObject _stagedHead;

    // The Loom prefab that supplied _stagedHead.
    private static GameObject _cachedLoomPrefab;

    internal static void RequestSpawn(Vector3 itemPosition, PlayerAvatar target)
    {
        // Spawn point is 0.5 m above the item, facing the target player.
        Vector3 origin = itemPosition + Vector3.up * 0.5f;
        Vector3 towards = target.transform.position - origin;

        // LookRotation needs a non-zero direction; a target standing on the spawn point faces
        // world forward instead.
        if (towards.sqrMagnitude < 0.001f)
            towards = Vector3.forward;

        Quaternion rotation = Quaternion.LookRotation(towards);
        int viewId = HimUtil.ViewIdOf(target);

        HimSpike.Mark("spawn");

        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            HostSpawn(origin, rotation, viewId);
            return;
        }

        // Non-host: hand the spawn to the host as a raised Photon event; the host spawns it
        // and every player sees one identical instance.
        HimPlugin.RequestEvent.RaiseEvent(
            new object[] { origin, rotation, viewId },
            REPOLib.Modules.NetworkingEvents.RaiseMasterClient,
            ExitGames.Client.Photon.SendOptions.SendReliable);
    }

    /// <summary>
    /// Host only. On failure it logs and returns without spawning or announcing.
    /// </summary>
    internal static void HostSpawn(Vector3 position, Quaternion rotation, int targetViewId)
    {
        EnemySetup upscream = FindSetup();
        if (upscream == null)
        {
            HimPlugin.Log.Error("[Him] No suitable enemy setup found; he cannot arrive.");
            return;
        }

        List<EnemyParent> spawned = REPOLib.Modules.Enemies.SpawnEnemy(upscream, position, rotation, false);
        if (spawned == null || spawned.Count == 0)
        {
            HimPlugin.Log.Error("[Him] Enemies.SpawnEnemy returned nothing; spawn failed.");
            return;
        }

        foreach (EnemyParent parent in spawned)
        {
            if (parent != null)
                Enhance(parent, targetViewId);
        }

        // The enhancement above is host-local. Announce the spawned view ids so each remote
        // client runs its own local enhancement (ApplyLocalEnhancement). The target travels as
        // its PhotonView ViewId, a plain int, and is resolved per receiving client.
        if (SemiFunc.IsMultiplayer())
        {
            HimRunner.Run(AnnounceToOthers(spawned, targetViewId));
        }
    }

    private static IEnumerator AnnounceToOthers(List<EnemyParent> spawned, int targetViewId)
    {
        // Give the spawned enemies a moment to be ready before remote clients enhance them.
        yield return new WaitForSeconds(1.5f);

        foreach (EnemyParent parent in spawned)
        {
            if (parent == null) continue;

            PhotonView view = parent.GetComponent<PhotonView>();
            // A ViewID of 0 has not been allocated and could not be found remotely.
            if (view == null || view.ViewID == 0) continue;

            // RaiseAll reaches the host too; Enhance ignores the duplicate.
            HimPlugin.EnhanceEvent.RaiseEvent(
                new object[] { view.ViewID, targetViewId },
                REPOLib.Modules.NetworkingEvents.RaiseAll,
                ExitGames.Client.Photon.SendOptions.SendReliable);
        }
    }

    /// <summary>
    /// Runs on each receiver. Logs and gives up when this client does not know the view; there is
    /// no retry.
    /// </summary>
    internal static void ApplyLocalEnhancement(int enemyViewId, int targetViewId)
    {
        PhotonView view = PhotonView.Find(enemyViewId);
        if (view == null)
        {
            HimPlugin.Log.Warning($"[Him] Enemy view {enemyViewId} is unknown on this client.");
            return;
        }

        EnemyParent parent = view.GetComponent<EnemyParent>();
        if (parent != null) Enhance(parent, targetViewId);
    }

    private static void Enhance(EnemyParent parent, int targetViewId)
    {
        if (parent == null) return;

        // One enhancer per enemy: the host also receives its own announce event.
        if (parent.gameObject.GetComponent<UpscreamEnhancer>() != null) return;

        var enhancer = parent.gameObject.AddComponent<UpscreamEnhancer>();
        enhancer.Initialise(parent, targetViewId, HimUtil.FindPlayerByViewId(targetViewId));
    }

    // Prefers the genuine screamer first, then any enemy whose name suggests one, then the
    // first setup at all.
    internal static EnemySetup FindSetup()
    {
        // A found setup is cached for good; a null result is not, so the search reruns next call.
        if (_cachedSetup != null) return _cachedSetup;
        if (EnemyDirector.instance == null) return null;

        // all is lazy; each pass below enumerates the three difficulty lists afresh, in this
        // order.
        var all = EnemyDirector.instance.enemiesDifficulty1
            .Concat(EnemyDirector.instance.enemiesDifficulty2)
            .Concat(EnemyDirector.instance.enemiesDifficulty3);

        // Pass 1: A setup whose spawn prefab is actually Upscream.
        foreach (EnemySetup setup in all)
        {
            if (setup == null) continue;

            List<PrefabRef> spawnObjects = setup.spawnObjects;
            if (spawnObjects == null || spawnObjects.Count == 0) continue;

            // Matches on the setup name plus the first spawn prefab's path; a null path adds
            // nothing.
            string id = (setup.name + " " + spawnObjects[0]?.ResourcePath).ToLowerInvariant();
            if (!id.Contains("upscream") && !id.Contains("scream")) continue;

            _cachedSetup = setup;
            return setup;
        }

        // Pass 2: Any enemy that announces itself, by enemyName or asset name.
        EnemySetup byName = null;
        foreach (EnemySetup setup in all)
        {
            if (setup == null) continue;

            EnemyParent prefabParent = GetPrefabParent(setup);
            string announced = (prefabParent != null ? prefabParent.enemyName : setup.name) ?? string.Empty;
            string id = announced.ToLowerInvariant();

            if (id.Contains("scream") || id.Contains("shriek") || id.Contains("howl"))
            {
                _cachedSetup = setup;
                return setup;
            }

            // Remembers the first non-null setup as the last-resort fallback.
            byName ??= setup;
        }

        if (byName != null)
            HimPlugin.Log.Warning($"[Him] Upscream not found; falling back to '{byName.name}'.");

        _cachedSetup = byName;
        return byName;
    }

    // Dig the head out of the Loom prefab: instantiate an inactive copy, move its 'Head ANIM'
    // and top-level 'Particles' under a new inactive root, and destroy the rest of the copy.
    internal static GameObject ExtractLoomPieces()
    {
        GameObject loomPrefab = FindLoomPrefab();
        if (loomPrefab == null) return null;

        // Instantiate while the prefab is inactive, so the copy's components never wake up,
        // then restore the prefab's own state.
        bool active = loomPrefab.activeSelf;
        GameObject loomInst;
        try
        {
            loomPrefab.SetActive(false);
            loomInst = UnityEngine.Object.Instantiate(loomPrefab);
        }
        finally
        {
            // Runs even if Instantiate throws, so the shared prefab is never left inactive.
            loomPrefab.SetActive(active);
        }
        loomInst.name = "Him";
        loomInst.SetActive(false);

        Transform instHead = null;
        Transform instParticles = null;
        foreach (Transform t in loomInst.GetComponentsInChildren<Transform>(true))
        {
            // If several transforms match, the last one visited wins.
            if (t.name.Contains("Head ANIM")) instHead = t;
            else if (t.name == "Particles" && t.parent == loomInst.transform) instParticles = t;
        }

        if (instHead == null)
        {
            HimPlugin.Log.Warning("[Him] 'Head ANIM' not found inside the Loom prefab.");
            UnityEngine.Object.Destroy(loomInst);
            return null;
        }

        var staged = new GameObject("HimStagedHead");
        staged.SetActive(false);
        // World pose is kept, so the head stays where the copy placed it.
        instHead.SetParent(staged.transform, true);
        // Particles are optional; only a direct child of the copy's root counts.
        if (instParticles != null) instParticles.SetParent(staged.transform, true);

        // The rest of the copy is not needed.
        UnityEngine.Object.Destroy(loomInst);
        // Destroy is deferred, but the head and particles were already moved out, so they survive
        // it. The returned root is inactive; the caller activates it.
        return staged;
    }

    internal static void StageArrivalAssets()
    {
        // Does nothing while a head is already staged.
        if (_stagedHead != null) return;

        // Warms the setup cache ahead of the spawn.
        FindSetup();

        _stagedHead = ExtractLoomPieces();

        if (_stagedHead != null)
        {
            HimDiag.Note($"head '{_stagedHead.name}' staged from {(_cachedLoomPrefab != null ? _cachedLoomPrefab.name : "?")}");
        }
    }

    // Hands over the staged head, if it still exists, and forgets it.
    // Null when nothing was staged.
    internal static GameObject TakeStagedHead()
    {
        GameObject head = _stagedHead;
        _stagedHead = null;
        // Unity's == reports a destroyed object as null, so a head destroyed since staging comes
        // back as a real null. Ownership passes to the caller.
        return head != null ? head : null;
    }

    // Destroy the dug-out parts if the round ends without ever wanting them.
    internal static void DiscardStagedAssets()
    {
        if (_stagedHead == null) return;

        // Deferred destroy; the field is cleared at once so no later caller takes it.
        UnityEngine.Object.Destroy(_stagedHead);
        _stagedHead = null;
    }

    internal static GameObject FindLoomPrefab()
    {
        if (_cachedLoomPrefab != null) return _cachedLoomPrefab;

        // By resource path or setup name first.
        PrefabRef loomRef = LoomRef();
        // A reference whose prefab does not load falls through to the name search.
        if (loomRef != null)
        {
            _cachedLoomPrefab = loomRef.Prefab;
            if (_cachedLoomPrefab != null) return _cachedLoomPrefab;
        }

        // Otherwise by the enemy name on the prefab itself.
        if (REPOLib.Modules.Enemies.AllEnemies is not { } all) return null;

        foreach (EnemySetup setup in all)
        {
            if (setup == null) continue;

            List<PrefabRef> spawnObjects = setup.spawnObjects;
            if (spawnObjects == null || spawnObjects.Count == 0) continue;

            GameObject prefab = spawnObjects[0].Prefab;
            if (prefab == null) continue;

            // Searches children here, unlike GetPrefabParent, which checks only the root.
            EnemyParent parent = prefab.GetComponentInChildren<EnemyParent>();
            if (parent == null || parent.enemyName == null || !parent.enemyName.ToLowerInvariant().Contains("loom")) continue;

            _cachedLoomPrefab = prefab;
            return prefab;
        }

        return null;
    }

    // The first registered setup whose spawn prefab path or setup name mentions "loom".
    private static PrefabRef LoomRef()
    {
        if (REPOLib.Modules.Enemies.AllEnemies is not { } all) return null;

        foreach (EnemySetup setup in all)
        {
            if (setup == null) continue;

            List<PrefabRef> spawnObjects = setup.spawnObjects;
            if (spawnObjects == null || spawnObjects.Count == 0) continue;

            PrefabRef prefab = spawnObjects[0];
            if (prefab == null || string.IsNullOrEmpty(prefab.ResourcePath)) continue;

            if (prefab.ResourcePath.ToLowerInvariant().Contains("loom")
                || (setup.name != null && setup.name.ToLowerInvariant().Contains("loom")))
                return prefab;
        }

        return null;
    }

    // Loads the Loom prefab asynchronously before staging, so the dig itself does not load it.
    internal static IEnumerator StageArrivalAssetsAsync()
    {
        if (_stagedHead != null) yield break;

        if (_cachedLoomPrefab == null)
        {
            PrefabRef loomRef = LoomRef();
            if (loomRef != null)
            {
                // The async load means the dig's FindLoomPrefab hits the cache; a failed load
                // leaves it null, and the dig falls back to its own lookup.
                ResourceRequest request = Resources.LoadAsync<GameObject>(loomRef.ResourcePath);
                yield return request;
                _cachedLoomPrefab = request.asset as GameObject;
            }
        }

        yield return null; // one frame between the load above and the dig below

        // Rechecks the staged head, so a staging done during the waits is not repeated.
        StageArrivalAssets();
    }

    private static EnemyParent GetPrefabParent(EnemySetup setup)
    {
        List<PrefabRef> spawnObjects = setup.spawnObjects;
        if (spawnObjects == null || spawnObjects.Count == 0) return null;

        GameObject prefab = spawnObjects[0].Prefab;
        if (prefab == null) return null;

        // The prefab's own EnemyParent component; FindSetup only reads its enemyName.
        return prefab.GetComponent<EnemyParent>();
    }
}
