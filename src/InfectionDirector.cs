/*
 * Runs a host-side loop that waits a random delay, rolls once per level whether the level is
 * cursed, and then picks a loose valuable to infect and a valuable in a cart whose look it will
 * copy. The choice goes out as a reliable network event, or is applied directly in singleplayer.
 * Applying an infection clears any previous one, builds a mesh disguise under the target, and
 * hides the target's own renderers. It then records the shared static state that other code reads:
 * InfectedTransform, LastKnownPosition, TriggerLimit, CarrierViewId and Active. ClearInfection
 * undoes the disguise, while Consume ends the infection but keeps the disguise in place.
 */
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace REPO.Him;

/// <summary>
/// Host only: waits a random delay, rolls the level's fate, and infects one ordinary object.
/// </summary>
internal static class InfectionDirector
{
    /// <summary>
    /// Root object built by Disguise under the infected target; RemoveDisguise destroys it and sets
    /// this back to null.
    /// </summary>
    private static GameObject _disguise;
    /// <summary>
    /// Renderers that Disguise turned off on the target; RemoveDisguise re-enables the ones still
    /// alive and then empties the list.
    /// </summary>
    private static readonly List<Renderer> _hiddenRenderers = new List<Renderer>();
    /// <summary>
    /// Handle of the running loop; while it is non-null, StartHostRoutine does not start a second
    /// loop.
    /// </summary>
    private static Coroutine _hostRoutine;

    /// <summary>The infected object, null while nothing is infected.</summary>
    internal static Transform InfectedTransform { get; private set; }

    /// <summary>Where the infected object was last known to be.</summary>
    internal static Vector3 LastKnownPosition { get; private set; }

    /// <summary>Trigger time limit of the current infection, chosen by the host and shared with every client.</summary>
    internal static float TriggerLimit { get; private set; } = 30f;

    /// <summary>The avatar's view id walking around with the object, 0 while nobody does.</summary>
    internal static int CarrierViewId { get; private set; }
    /// <summary>
    /// True from ApplyInfection until ClearInfection or Consume runs.
    /// </summary>
    internal static bool Active { get; private set; }

    // ---------------------------------------------------------------- start and stop

    /// <summary>Starts the host loop; the loop itself only acts on the host. Safe to call on every client.</summary>
    internal static void StartHostRoutine()
    {
        if (_hostRoutine != null)
        {
            return;
        }
        _hostRoutine = HimRunner.Run(HostRoutine());
    }

    internal static void StopHostRoutine()
    {
        HimRunner.Stop(ref _hostRoutine);
    }

    private static IEnumerator HostRoutine()
    {
        while (true)
        {
            // Min and max are swapped when the config has them reversed, so a min of 90 and a max
            // of 60 still waits between 60 and 90 seconds.
            float min = Mathf.Min(HimConfig.InfectDelayMin.Value, HimConfig.InfectDelayMax.Value);
            float max = Mathf.Max(HimConfig.InfectDelayMin.Value, HimConfig.InfectDelayMax.Value);
            yield return new WaitForSeconds(Random.Range(min, max));

            // The loop runs on every client, but only the master client or a singleplayer game
            // inside a level goes past this point; the others just keep waiting.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel())
            {
                continue;
            }
            if (!LevelIsCursed())
            {
                continue;
            }
            // When the round can't take an infection and its phase has lasted over 300 seconds, a
            // cure is broadcast on each pass of the loop for as long as that holds.
            if (!HimRound.CanInfect)
            {
                if (HimRound.TimeInPhase > 300f)
                {
                    BroadcastCure();
                }
                continue;
            }
            TryInfectSomething();
        }
    }

    // ---------------------------------------------------------------- the level roll

    private const float PityStep = 0.05f;

    /// <summary>
    /// Key of the level last rolled for; 0 means no roll has happened yet.
    /// </summary>
    private static int _rolledFor;
    private static bool _levelCursed;

    // Pity timer: a level with no sign counts toward the next one, and every sign lowers the
    // chance back to its floor.
    private static int _dryLevels;
    /// <summary>
    /// Set by Broadcast; read when the next level is rolled to decide whether the pity counter
    /// resets.
    /// </summary>
    private static bool _appearedThisLevel;

    /// <summary>Rolls once per level instance whether this level is cursed.</summary>
    private static bool LevelIsCursed()
    {
        LevelGenerator level = LevelGenerator.Instance;
        if (level == null)
        {
            return false;
        }

        // The key mixes the generator's instance id with levelsCompleted + 1 times 7919, so a new
        // level can change the key even if the instance id repeats; with 2 levels completed the id
        // is XORed with 3 * 7919 = 23757.
        int levelKey = level.GetInstanceID() ^ (RunManager.instance != null ? RunManager.instance.levelsCompleted + 1 : 0) * 7919;
        if (levelKey != _rolledFor)
        {
            // On the very first roll there is no earlier level to judge, so the pity counter is
            // left as it is.
            if (_rolledFor != 0)
            {
                _dryLevels = _appearedThisLevel ? 0 : _dryLevels + 1;
            }
            _rolledFor = levelKey;
            _appearedThisLevel = false;
            // With a LevelChance of 0.2 and 3 dry levels, the chance is 0.2 + 3 * 0.05 = 0.35;
            // Clamp01 caps it at 1.
            float chance = Mathf.Clamp01(HimConfig.LevelChance.Value + _dryLevels * PityStep);
            _levelCursed = Random.value < chance;
        }
        return _levelCursed;
    }

    // ---------------------------------------------------------------- the pick

    private static void TryInfectSomething()
    {
        // Source and target come from separate lists, so they always differ; fewer than two
        // valuables can never fill both lists.
        ValuableObject[] items = Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);
        if (items.Length < 2)
        {
            return;
        }

        List<Bounds> cartBounds = CollectCartBounds();
        List<ValuableObject> carried = new List<ValuableObject>();
        List<ValuableObject> loose = new List<ValuableObject>();

        foreach (ValuableObject valuable in items)
        {
            if (valuable == null)
            {
                continue;
            }
            // In multiplayer the pick is sent as view ids, so valuables without a usable
            // PhotonView are left out.
            if (SemiFunc.IsMultiplayer() && !HasUsableView(valuable))
            {
                continue;
            }
            if (IsInCart(valuable.transform, cartBounds))
            {
                carried.Add(valuable);
            }
            else
            {
                loose.Add(valuable);
            }
        }

        // An infection needs at least one valuable in a cart to copy and one loose valuable to
        // disguise.
        if (carried.Count == 0 || loose.Count == 0)
        {
            return;
        }

        // The loose target will take on the look of a randomly chosen carried source.
        ValuableObject source = carried[Random.Range(0, carried.Count)];
        ValuableObject target = loose[Random.Range(0, loose.Count)];
        // The trigger limit is drawn from the configured range, with min and max ordered the same
        // way as the delay.
        float limit = Random.Range(Mathf.Min(HimConfig.TriggerTimeMin.Value, HimConfig.TriggerTimeMax.Value), Mathf.Max(HimConfig.TriggerTimeMin.Value, HimConfig.TriggerTimeMax.Value));
        Broadcast(target, source, limit);
    }

    private static bool HasUsableView(ValuableObject valuable)
    {
        PhotonView view = valuable.GetComponent<PhotonView>();
        return view != null && view.ViewID != 0;
    }

    private static void Broadcast(ValuableObject target, ValuableObject source, float limit)
    {
        // This is set before the network id check, so a skipped broadcast still counts as a sign
        // for the pity counter.
        _appearedThisLevel = true;
        if (!SemiFunc.IsMultiplayer())
        {
            ApplyInfection(target, source, limit);
            return;
        }

        PhotonView targetView = target.GetComponent<PhotonView>();
        PhotonView sourceView = source.GetComponent<PhotonView>();
        if (targetView == null || sourceView == null || targetView.ViewID == 0 || sourceView.ViewID == 0)
        {
            HimPlugin.Log.Warning($"[Him] '{target.name}' or '{source.name}' has no network id; skipping this infection.");
            return;
        }

        // The payload order is target view id, source view id, limit, which matches the parameter
        // order of ApplyInfection(int, int, float); RaiseAll sends it to every client, the host
        // included.
        HimPlugin.InfectEvent.RaiseEvent(new object[] { targetView.ViewID, sourceView.ViewID, limit }, NetworkingEvents.RaiseAll, SendOptions.SendReliable);
    }

    /// <summary>Test hook: infects right now, skipping the delay and the level roll. Run it on the host.</summary>
    internal static void ForceInfect(ValuableObject valuable, float limit, ValuableObject disguiseAs = null)
    {
        // Without disguiseAs the source equals the target, so ApplyInfection applies the infection
        // but builds no disguise.
        Broadcast(valuable, disguiseAs != null ? disguiseAs : valuable, limit);
    }

    // ---------------------------------------------------------------- the cart

    /// <summary>
    /// The cart's bounds, padded so a barely clipped crate still counts as carried.
    /// </summary>
    private static List<Bounds> CollectCartBounds()
    {
        // Each cart gives one box: the merged world bounds of its non-trigger colliders.
        List<Bounds> boxes = new List<Bounds>();
        foreach (PhysGrabCart cart in Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None))
        {
            if (cart == null)
            {
                continue;
            }
            Bounds? merged = null;
            foreach (Collider collider in cart.GetComponentsInChildren<Collider>())
            {
                if (collider == null || collider.isTrigger)
                {
                    continue;
                }
                // The first collider seeds the box, because encapsulating into a default Bounds
                // would stretch it to the world origin.
                if (!merged.HasValue)
                {
                    merged = collider.bounds;
                    continue;
                }
                Bounds grown = merged.Value;
                grown.Encapsulate(collider.bounds);
                merged = grown;
            }
            // A cart with no solid collider adds no box.
            if (!merged.HasValue)
            {
                continue;
            }
            Bounds pad = merged.Value;
            // Expand(0.6) grows the size by 0.6 on each axis, which is 0.3 on every face.
            pad.Expand(0.6f);
            boxes.Add(pad);
        }
        return boxes;
    }

    /// <summary>A crate already parented to the cart, or one still sitting inside its bounds.</summary>
    private static bool IsInCart(Transform item, List<Bounds> cartBounds)
    {
        // An item is carried if any ancestor has a PhysGrabCart component, however far its pivot
        // lies from the cart.
        for (Transform up = item.parent; up != null; up = up.parent)
        {
            if (up.GetComponent<PhysGrabCart>() != null)
            {
                return true;
            }
        }
        // Otherwise only the item's pivot is tested against the padded boxes, not its whole
        // extent.
        Vector3 point = item.position;
        for (int i = 0; i < cartBounds.Count; i++)
        {
            if (cartBounds[i].Contains(point))
            {
                return true;
            }
        }
        return false;
    }

    // ---------------------------------------------------------------- local application

    /// <summary>Applies an infection by network id, ignoring it if the objects do not resolve.</summary>
    internal static void ApplyInfection(int hideViewId, int copyViewId, float triggerLimit)
    {
        // The ids are resolved on this client; an object unknown here makes the whole event a
        // no-op, leaving any earlier infection untouched.
        PhotonView targetView = PhotonNetwork.GetPhotonView(hideViewId);
        PhotonView sourceView = PhotonNetwork.GetPhotonView(copyViewId);
        if (targetView == null || sourceView == null)
        {
            HimPlugin.Log.Warning($"[Him] Infection ignored: view {hideViewId} or {copyViewId} is unknown to this client.");
            return;
        }
        ValuableObject target = targetView.GetComponent<ValuableObject>();
        ValuableObject source = sourceView.GetComponent<ValuableObject>();
        if (target == null || source == null)
        {
            HimPlugin.Log.Warning("[Him] Infection ignored: the resolved objects are not valuables.");
            return;
        }
        ApplyInfection(target, source, triggerLimit);
    }

    internal static void ApplyInfection(ValuableObject target, ValuableObject source, float triggerLimit)
    {
        // Clearing first restores the previous target's renderers and drops its disguise, so only
        // one infection exists at a time; a null target therefore just ends the current one.
        ClearInfection();
        if (target == null)
        {
            return;
        }
        // A null source, or a source equal to the target, leaves the target looking as it is.
        if (source != null && target != source)
        {
            Disguise(target, source);
        }
        InfectedTransform = target.transform;
        LastKnownPosition = target.transform.position;
        TriggerLimit = triggerLimit;
        // A new infection starts with no carrier until SetGlobalTarget reports one.
        CarrierViewId = 0;
        Active = true;
        HimRound.SomeoneElseIsCarrier = false;
        HimRound.SetPhase(HimPhase.Infected);

        PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
        if (local != null)
        {
            ParanoiaManager manager = local.GetComponent<ParanoiaManager>();
            if (manager != null)
            {
                manager.OnInfectionStarted();
            }
        }
        // Arrival assets are staged asynchronously and audio is prewarmed on every client that
        // applies an infection.
        HimRunner.Run(HuntDirector.StageArrivalAssetsAsync());
        HimAudio.Prewarm();
    }

    /// <summary>Sets where the infected object was last known to be.</summary>
    internal static void SetLastKnownPosition(Vector3 position)
    {
        LastKnownPosition = position;
    }

    internal static void ClearInfection()
    {
        RemoveDisguise();
        InfectedTransform = null;
        CarrierViewId = 0;
        Active = false;
    }

    /// <summary>Marks the infection as spent without removing the disguise.</summary>
    internal static void Consume()
    {
        // CarrierViewId, TriggerLimit and the disguise stay as they are until ClearInfection runs.
        InfectedTransform = null;
        Active = false;
    }

    /// <summary>
    /// Records which avatar carries the infection and whether it is someone other than the local
    /// player. 0 means nobody is carrying.
    /// </summary>
    internal static void SetGlobalTarget(int carrierViewId)
    {
        // The carrier id is stored before any check, so it is kept even when the local view id is
        // missing below.
        CarrierViewId = carrierViewId;
        if (!SemiFunc.IsMultiplayer())
        {
            HimRound.SomeoneElseIsCarrier = false;
            return;
        }
        int localViewId = HimUtil.ViewIdOf(SemiFunc.PlayerAvatarLocal());
        // With no local view id yet, SomeoneElseIsCarrier keeps its previous value.
        if (localViewId == 0)
        {
            return;
        }
        HimRound.SomeoneElseIsCarrier = carrierViewId != 0 && localViewId != carrierViewId;
    }

    // ---------------------------------------------------------------- cure

    internal static void BroadcastCure()
    {
        // The cure event carries a placeholder payload of 0 and is sent reliably to all clients.
        HimPlugin.CureEvent.RaiseEvent(0, NetworkingEvents.RaiseAll, SendOptions.SendReliable);
    }

    // ---------------------------------------------------------------- disguise

    private static void Disguise(ValuableObject target, ValuableObject source)
    {
        // The root sits at the target's pivot with an identity local transform, so the copied
        // pieces follow the target as it moves.
        GameObject root = new GameObject("HimDisguise");
        root.transform.SetParent(target.transform, false);
        root.transform.localPosition = Vector3.zero;
        root.transform.localRotation = Quaternion.identity;
        root.transform.localScale = Vector3.one;

        Transform from = source.transform;
        int copied = 0;
        foreach (MeshFilter filter in source.GetComponentsInChildren<MeshFilter>())
        {
            if (filter == null || filter.sharedMesh == null)
            {
                continue;
            }
            MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
            if (renderer == null || !renderer.enabled)
            {
                continue;
            }
            GameObject piece = new GameObject(filter.name);
            piece.transform.SetParent(root.transform, false);
            // Each piece gets its pose relative to the source's transform, so a mesh 0.2 units
            // above the source pivot ends up 0.2 local units above the target pivot.
            piece.transform.localPosition = from.InverseTransformPoint(filter.transform.position);
            piece.transform.localRotation = Quaternion.Inverse(from.rotation) * filter.transform.rotation;
            // The scale is the ratio of lossy scales: a mesh at 2 under a source at 0.5 gets a
            // local scale of 4.
            piece.transform.localScale = DivideSafe(filter.transform.lossyScale, from.lossyScale);

            MeshFilter copyFilter = piece.AddComponent<MeshFilter>();
            copyFilter.sharedMesh = filter.sharedMesh;
            MeshRenderer copyRenderer = piece.AddComponent<MeshRenderer>();
            copyRenderer.sharedMaterials = renderer.sharedMaterials;
            copyRenderer.shadowCastingMode = renderer.shadowCastingMode;
            copied++;
        }

        // If no visible mesh was copied, the empty root is destroyed and the target keeps its own
        // renderers.
        if (copied == 0)
        {
            Object.Destroy(root);
            return;
        }

        foreach (Renderer renderer in target.GetComponentsInChildren<Renderer>())
        {
            // Renderers that are already disabled are skipped, so RemoveDisguise won't turn on
            // anything that was off before; the copies under the root are skipped as well.
            if (renderer == null || !renderer.enabled || renderer.transform.IsChildOf(root.transform))
            {
                continue;
            }
            renderer.enabled = false;
            _hiddenRenderers.Add(renderer);
        }

        _disguise = root;
    }

    private static void RemoveDisguise()
    {
        foreach (Renderer renderer in _hiddenRenderers)
        {
            if (renderer != null)
            {
                renderer.enabled = true;
            }
        }
        _hiddenRenderers.Clear();

        if (_disguise != null)
        {
            Object.Destroy(_disguise);
            _disguise = null;
        }
    }

    private static Vector3 DivideSafe(Vector3 a, Vector3 b)
    {
        // Any axis where the divisor is about zero gives 1, so a source scale of (0, 2, 2) and a
        // mesh scale of (1, 4, 4) yields (1, 2, 2).
        return new Vector3(
            Mathf.Approximately(b.x, 0f) ? 1f : a.x / b.x,
            Mathf.Approximately(b.y, 0f) ? 1f : a.y / b.y,
            Mathf.Approximately(b.z, 0f) ? 1f : a.z / b.z);
    }
}
