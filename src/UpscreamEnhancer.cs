/*
 * Drives one spawned enemy as a monster that chases a chosen player, grabs and carries players,
 * and hides on ceilings to drop on them. Update runs the head, gaze, leg and scream visuals on
 * every client, while LateUpdate and FixedUpdate let only the master steer him. On the master,
 * LateUpdate gives priority in turn to the statue hold, the lurk state machine, an active drag and
 * finally the ordinary chase in DriveAI. A drag runs as a coroutine that sets _dragVictim and
 * _dragHolding; FixedUpdate's DragPhysics reads them to move the ragdoll, and EndDrag clears them.
 * Grab visuals and the drop scream go out as network events in multiplayer and are applied
 * directly in single player, on the static Current instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;

namespace REPO.Him;

/// <summary>
/// Attached to the Upscream prefab when the director spawns it. The prefab is left untouched;
/// this grafts on his head and skin, gives him his voice and the hunt, and grows him to full size.
/// </summary>
public sealed class UpscreamEnhancer : MonoBehaviour
{
    /// <summary>
    /// The player being carried. It is set only once the grab has landed and is cleared by EndDrag;
    /// DragPhysics moves this body each fixed step.
    /// </summary>
    PlayerAvatar _dragVictim;
    /// <summary>
    /// True from taking hold until the let-go at the end of DragRoutine or EndDrag. DragPhysics
    /// does nothing while it is false.
    /// </summary>
    bool _dragHolding;
    /// <summary>
    /// Set for the whole drag coroutine, including the approach before any hold. It refuses a
    /// second TryDrag, makes LateUpdate skip DriveAI and keeps LeaveAfter waiting.
    /// </summary>
    bool _dragBusy;
    /// <summary>
    /// Time.time before which TryDrag refuses. EndDrag sets it 12 s ahead on every exit, whether or
    /// not the grab landed.
    /// </summary>
    float _dragCooldownUntil;
    /// <summary>
    /// Fixed-time countdown to the next renewal of the victim's tumble override.
    /// </summary>
    float _dragTumbleRefresh;
    /// <summary>
    /// Countdown to the next OverrideGrabRelease on the victim's own grabber, renewed every 0.4 s.
    /// </summary>
    float _dragReleaseTimer;
    /// <summary>
    /// Target point of the previous fixed step, differenced against the current one to estimate how
    /// fast the carry target moves.
    /// </summary>
    Vector3 _holdPreviousTarget;
    /// <summary>
    /// Smoothed velocity of the carry target, fed forward so the ragdoll keeps pace with him
    /// instead of only lagging behind.
    /// </summary>
    Vector3 _holdTargetVelocity;
    /// <summary>
    /// False means the next DragPhysics step seeds both smoothing values from the current target
    /// and rigidbody velocity, instead of differencing against a stale point.
    /// </summary>
    bool _holdPrimed;
    /// <summary>
    /// When set, DragPhysics carries the victim to this point instead of CarryPoint. Only the lift
    /// out of a hiding spot sets it.
    /// </summary>
    Vector3? _holdOverride;

    /// <summary>
    /// Mirrors _dragBusy, so it is already true during the approach, before any hold.
    /// </summary>
    internal bool Dragging => _dragBusy;

    /// <summary>
    /// Handler passed to the door breacher in Start. It is gated by config and hands the work to a
    /// coroutine so the caller returns at once.
    /// </summary>
    void OnHidingSpotOpened(PlayerAvatar victim, Vector3 outward)
    {
        if (!HimConfig.DragOutOfHiding.Value)
            return;
        HimRunner.Run(GrabAfterBeat(victim, outward));
    }

    /// <summary>
    /// While true, DriveAI calms him and holds him still, which gives the pause between opening a
    /// hiding spot and grabbing.
    /// </summary>
    bool _hidingHold;

    /// <summary>
    /// Waits about one second of frame time, then tries the grab with a 3 s approach. If the
    /// component is destroyed or he has departed, it stops without grabbing.
    /// </summary>
    IEnumerator GrabAfterBeat(PlayerAvatar victim, Vector3 outward)
    {
        // He holds still for a breath after opening the spot, then moves.
        _hidingHold = true;

        // The loop adds up frame deltas, so the pause tracks game time rather than a frame count.
        for (float wait = 0f; wait < 1f; wait += Time.deltaTime)
        {
            // Unity's overloaded equality makes this == null true once the component has been
            // destroyed, so the coroutine stops cleanly.
            if (this == null || _finished)
                yield break;
            yield return null;
        }

        _hidingHold = false;

        // Generous reach: he just opened the door, and grabbing them is what he came for.
        TryDrag(victim, outward, 3f, null, fromHiding: true);
    }

    #region Grabbing

    /// <summary>
    /// Grab a player and drag them off. He closes to grasping range, takes hold and walks
    /// off with the player held against him. They are ragdolled throughout, so they cannot
    /// fight back.
    /// </summary>
    internal bool TryDrag(PlayerAvatar victim, Vector3 haulDirection, float reach,
        Action onDone, bool fromHiding = false)
    {
        // Only the master client drives a drag. A drag already running, a missing victim or an
        // active cooldown refuse it with false, and onDone is not called in those cases.
        if (!_isMaster || _dragBusy || victim == null || Time.time < _dragCooldownUntil)
            return false;
        // A disabled, dead or tumble-less player cannot be ragdolled and carried.
        if (victim.isDisabled || victim.deadSet || victim.tumble == null)
            return false;

        // Marked busy before the coroutine starts. If HimRunner returns null, the flag is reset
        // and the caller gets false, as if the drag had been refused.
        _dragBusy = true;
        if (HimRunner.Run(DragRoutine(victim, haulDirection, reach, onDone, fromHiding)) == null)
        {
            _dragBusy = false;
            return false;
        }
        return true;
    }

    /// <summary>
    /// His body's facing, or this transform's when there is no body, flattened to the horizontal
    /// and normalised. A forward that is almost vertical falls back to world forward.
    /// </summary>
    Vector3 BodyForwardFlat
    {
        get
        {
            Vector3 f = _body != null ? _body.transform.forward : transform.forward;
            f.y = 0f;
            // 0.0001 is a squared length, so the fallback applies when the flattened forward is
            // under 0.01 long.
            return f.sqrMagnitude > 0.0001f ? f.normalized : Vector3.forward;
        }
    }

    /// <summary>Where his mouth is.</summary>
    Vector3 GripPoint => _loomHead != null
        ? _loomHead.position - Vector3.up * 0.25f
        : BodyPosition + Vector3.up * 0.6f;

    /// <summary>Where the held player is carried: below his head, a step in front of him.</summary>
    Vector3 CarryPoint => (_loomHead != null
        ? _loomHead.position - Vector3.up * 0.7f
        : BodyPosition + Vector3.up * 0.8f) + BodyForwardFlat;

    /// <summary>
    /// A ragdolled player is measured at the centre of their physics grab object. Any other player
    /// is measured 0.9 m above their transform.
    /// </summary>
    static Vector3 VictimPoint(PlayerAvatar p)
    {
        if (p.tumble != null && p.tumble.isTumbling && p.tumble.physGrabObject != null)
            return p.tumble.physGrabObject.centerPoint;
        return p.transform.position + Vector3.up * 0.9f;
    }

    /// <summary>
    /// Runs in four phases: an approach with a time limit, taking hold, a lift out of a container
    /// or a short pause, and a carry of up to 12 s ending in a toss. Each loop checks DragValid.
    /// Every exit goes through EndDrag, which releases _dragBusy and calls onDone.
    /// </summary>
    IEnumerator DragRoutine(PlayerAvatar victim, Vector3 haulDirection, float reach,
        Action onDone, bool fromHiding)
    {
        // 1. Close to grasping range, for at most `reach` seconds.
        for (float t = 0f; t < reach; t += Time.deltaTime)
        {
            // If the victim dies or vanishes during the approach, EndDrag with a null victim gives
            // up without retargeting him.
            if (!DragValid(victim))
            {
                EndDrag(null, onDone);
                yield break;
            }
            // A mouth-to-victim distance under 1.9 m counts as grasping range, and leaving the
            // loop early skips the rest of the approach time.
            if (Vector3.Distance(GripPoint, VictimPoint(victim)) < 1.9f)
                break;
            // Calm is renewed every frame. It keeps his vision off and holds his own state machine
            // in Roam, so the game's AI does not pull him elsewhere while the agent is overridden
            // here.
            Calm();
            if (_nav != null)
            {
                // The approach speed is 10% above chase speed, with a floor of 5. For example, a
                // chase speed of 4 gives max(5, 4.4) = 5, and a chase speed of 6 gives 6.6.
                _nav.OverrideAgent(Mathf.Max(5f, HimConfig.ChaseSpeed.Value * 1.1f), 200f, 0.3f);
                _nav.SetDestination(victim.transform.position);
            }
            yield return null;
        }

        // When the approach time runs out, he still grabs if within 2.6 m, a looser bound than the
        // 1.9 m check used while closing in.
        if (!DragValid(victim) || Vector3.Distance(GripPoint, VictimPoint(victim)) > 2.6f)
        {
            // Gone, or they dodged. Give it back rather than grabbing at empty space.
            EndDrag(null, onDone);
            yield break;
        }

        // 2. Take hold. The tumble keeps the player ragdolled, so the physics drag can move them.
        victim.tumble.TumbleSet(true, false, false);
        // The 1.5 s override covers the hold until DragPhysics starts renewing it every 0.25 s.
        victim.tumble.TumbleOverrideTime(1.5f);

        // Sound, shake and the grab broadcast all fire at the grip point before the hold state is
        // set, so the leg wrap starts together with the impact.
        HimAudio.PlayAll(GripPoint, impact: true, volume: 1.3f, pitch: 0.6f, range: 60f);
        Shake(GripPoint, strength: 6f);
        // Sets the visual victim on each client; the matching release is sent at the let-go.
        BroadcastGrab(victim, true);

        _dragVictim = victim;          // The physics follow-through takes over from here.
        _dragHolding = true;
        // Unprimed, so the first DragPhysics step seeds its smoothing from the victim's present
        // state.
        _holdPrimed = false;

        // Collision between the victim and his own colliders is switched off for the drag. Each
        // pair is recorded so EndDrag can restore it.
        IgnoreCollisions(victim, Array.Empty<Collider>(), withHim: true);

        // Reused in both branches: as a countdown between collider sweeps during the lift, and as
        // elapsed time during the pause.
        float sweepTimer;

        // Only a grab from hiding with a usable haul direction lifts. 0.01 is a squared length, so
        // a direction shorter than 0.1 takes the pause instead.
        if (fromHiding && haulDirection.sqrMagnitude > 0.01f)
        {
            // Out of a container: lift the player over the rim when the way out is sideways,
            // and straight up when it is not, with the container's own colliders ignored.

            Vector3 dir = haulDirection.normalized;
            // On a unit vector, |y| above 0.6 means more than about 37° from horizontal. Such a
            // direction is replaced by straight up.
            bool vertical = Mathf.Abs(dir.y) > 0.6f;
            if (vertical)
                dir = Vector3.up;
            // The lift is planned from where the victim's body is at the moment of taking hold.
            Vector3 start = VictimPoint(victim);

            // The flat direction from the victim towards him. When they overlap horizontally, the
            // reverse of his facing is used, which points back at him when the victim is in front.
            Vector3 towards = BodyPosition - start;
            towards.y = 0f;
            towards = towards.sqrMagnitude > 0.01f ? towards.normalized : -BodyForwardFlat;

            // Sideways example: start (0,1,0) with dir (1,0,0) gives rim (1.3,1,0), clear
            // (1.3,1.1,0) and a stand point 2.8 m out. Vertical example: rim is 1.3 m straight up
            // and clear lies 0.7 m further towards him.
            Vector3 rim = vertical ? start + Vector3.up * 1.3f : start + dir * 1.3f;
            Vector3 clear = vertical ? rim + towards * 0.7f : rim + Vector3.up * 0.1f;
            // Far enough that the arc has to come all the way out before he can stand there.
            Vector3 stand = vertical ? start + towards * 1.7f : start + dir * 2.8f;
            // Set to his own height so the agent's destination lies on the floor he walks on, not
            // at the victim's body height.
            stand.y = BodyPosition.y;

            // The props around the start point are made passable once, before the lift begins.
            IgnoreCollisions(victim, ContainerColliders(start), withHim: false);

            sweepTimer = 0f;
            // The lift gives up after 3 s even if the body has not reached the clear point.
            for (float t = 0f; t < 3f; t += Time.deltaTime)
            {
                if (!DragValid(victim))
                    break;

                Calm();

                // p eases from 0 to 1 over the first 1.1 s and then stays at 1, so any remaining
                // time only waits for the body to catch up.
                float p = Mathf.SmoothStep(0f, 1f, t / 1.1f);
                // The first 65% of progress runs from start to rim and the rest from rim to clear.
                // For example, p = 0.325 is halfway to the rim and p = 0.825 is halfway from rim
                // to clear.
                _holdOverride = p < 0.65f
                    ? Vector3.Lerp(start, rim, p / 0.65f)
                    : Vector3.Lerp(rim, clear, (p - 0.65f) / 0.35f);

                if (_nav != null)
                {
                    // He moves slowly towards the stand point while the victim is lifted ahead of
                    // him.
                    _nav.OverrideAgent(3f, 200f, 0.3f);
                    _nav.SetDestination(stand);
                }

                // Every 0.25 s, small props between the body and the moving lift target are also
                // made passable, since that segment changes as the target moves.
                sweepTimer -= Time.deltaTime;
                if (sweepTimer <= 0f)
                {
                    sweepTimer = 0.25f;
                    IgnoreCollisions(victim, SmallCollidersBetween(VictimPoint(victim), _holdOverride.Value),
                        withHim: false);
                }

                // The lift ends early only once the eased path is complete and the body is within
                // 0.5 m of the clear point.
                if (p >= 1f && Vector3.Distance(VictimPoint(victim), clear) < 0.5f)
                    break;

                yield return null;
            }

            // Clearing the override hands DragPhysics back to CarryPoint. Unpriming keeps the jump
            // between the two targets from being read as a target velocity.
            _holdOverride = null;
            _holdPrimed = false;
        }
        else
        {
            // A small pause, long enough to register as him taking hold.
            sweepTimer = 0f;
            // About 0.6 s of standing still with the victim in hand, with the agent stopped every
            // frame.
            while (sweepTimer < 0.6f)
            {
                Calm();
                if (_nav != null)
                    _nav.Stop(0.2f);
                yield return null;
                sweepTimer += Time.deltaTime;
            }
        }

        // The destination is chosen once, from where he stands after taking hold.
        Vector3 destination = FindCarryDestination(victim, haulDirection);

        // 3. Walk off with them.
        float carryTime = 0f;
        // Counts up while the victim trails more than 1.6 m from the carry point, and drains at
        // twice that rate when they are closer.
        float stuck = 0f;
        while (carryTime < 12f)
        {
            if (!DragValid(victim))
                break;

            Calm();

            if (_upscream != null)
            {
                if (_upscream.currentState != EnemyUpscream.State.Roam)
                    _upscream.UpdateState(EnemyUpscream.State.Roam);
                _upscream.stateTimer = 5f;
            }

            float gap = Vector3.Distance(VictimPoint(victim), CarryPoint);
            stuck = gap > 1.6f ? stuck + Time.deltaTime : Mathf.Max(0f, stuck - Time.deltaTime * 2f);
            // After 0.4 s of trailing, props between the victim and the carry point are made
            // passable. The counter drops to 0.2, so if they are still stuck another sweep follows
            // 0.2 s later.
            if (stuck > 0.4f)
            {
                IgnoreCollisions(victim, SmallCollidersBetween(VictimPoint(victim), CarryPoint), withHim: false);
                stuck = 0.2f;
            }

            if (_nav != null)
            {
                // Three bands on the gap: beyond DropCertain (2.2 m) he turns back for the victim,
                // between 1.1 and 2.2 m he stands and waits, and within 1.1 m he walks on.
                if (gap > DropCertain)
                {
                    // They have fallen behind: straight back to them.
                    _nav.OverrideAgent(3.5f, 200f, 0.3f);
                    _nav.SetDestination(victim.transform.position);
                }
                else if (gap > 1.1f)
                {
                    // Wait for the held player to catch up.
                    _nav.Stop(0.15f);
                }
                else
                {
                    // The carry speed is three quarters of chase speed with a floor of 4. For
                    // example, a chase speed of 8 gives 6.
                    _nav.OverrideAgent(Mathf.Max(4f, HimConfig.ChaseSpeed.Value * 0.75f), 160f, 0.3f);
                    _nav.SetDestination(destination);
                }
            }

            // The door breacher keeps working during the carry, with the victim passed as its
            // player.
            _doors?.Tick(Time.deltaTime, victim);

            // Arrival is measured on the horizontal plane within 1.4 m, so a small height
            // difference at the destination still counts.
            Vector3 p = BodyPosition;
            p.y = 0f;
            Vector3 d = destination;
            d.y = 0f;
            if ((p - d).sqrMagnitude < 1.4f * 1.4f)
                break;

            // Only frames before arrival add to carryTime, which caps the carry at 12 s.
            carryTime += Time.deltaTime;
            yield return null;
        }

        // 4. Let go. He tosses them towards where he is walking.
        _dragHolding = false;
        // The release is broadcast before the toss, so the legs open as the player is thrown.
        BroadcastGrab(victim, false);

        // The toss is a velocity change of 2.5 m/s along his facing plus 1.5 m/s up. It is applied
        // only to a still-valid, non-kinematic ragdoll.
        if (DragValid(victim) && victim.tumble.rb != null && !victim.tumble.rb.isKinematic)
            victim.tumble.rb.AddForce(BodyForwardFlat * 2.5f + Vector3.up * 1.5f,
                ForceMode.VelocityChange);

        // Passing the victim lets EndDrag turn him straight into an attack on that player, if they
        // are still valid.
        EndDrag(victim, onDone);
    }

    /// <summary>A reachable level point 12 to 30 m away and outside the victim's rooms; failing
    /// that, a spot a few metres along the haul direction.</summary>
    Vector3 FindCarryDestination(PlayerAvatar victim, Vector3 fallbackDirection)
    {
        // Distances are measured from his position when the hold starts, not from the victim.
        Vector3 here = BodyPosition;

        List<LevelPoint> points = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;
        NavMeshPath path = new NavMeshPath();
        if (points != null && points.Count > 0)
        {
            // Indices are shuffled so the first point that qualifies is a random one, not the
            // earliest in the level's list.
            List<int> indices = new List<int>(points.Count);
            for (int i = 0; i < points.Count; i++)
                indices.Add(i);
            HimUtil.Shuffle(indices);

            // Rooms the victim is in right now are excluded, so the carry ends somewhere else.
            List<RoomVolume> avoid = victim.RoomVolumeCheck != null
                ? victim.RoomVolumeCheck.CurrentRooms
                : null;

            foreach (int i in indices)
            {
                LevelPoint lp = points[i];
                if (lp == null)
                    continue;
                float d = Vector3.Distance(here, lp.transform.position);
                // Only points 12 to 30 m away in a straight line are considered; path length is
                // not checked against this band.
                if (d < 12f || d > 30f)
                    continue;
                if (lp.Room != null && avoid != null && avoid.Contains(lp.Room))
                    continue;
                // The point is snapped to the navmesh within 1.5 m and kept only if a complete
                // path leads there. One NavMeshPath object is reused for every candidate.
                if (NavMesh.SamplePosition(lp.transform.position, out NavMeshHit hit, 1.5f, NavMesh.AllAreas)
                    && NavMesh.CalculatePath(here, hit.position, NavMesh.AllAreas, path)
                    && path.status == NavMeshPathStatus.PathComplete)
                    return hit.position;
            }
        }

        // Fallback: 6 m along the flattened haul direction, or along his facing if that is near
        // zero, snapped within 3 m.
        Vector3 flatDir = new Vector3(fallbackDirection.x, 0f, fallbackDirection.z);
        flatDir = flatDir.sqrMagnitude > 0.01f ? flatDir.normalized : BodyForwardFlat;
        // With no navmesh there, his own position is returned, so the carry loop finds him already
        // arrived and lets go on its first frame.
        if (!NavMesh.SamplePosition(here + flatDir * 6f, out NavMeshHit h, 3f, NavMesh.AllAreas))
            return here;
        return h.position;
    }

    /// <summary>Props and level dressing, never a wall or the floor, and never a player or
    /// any piece of his own.</summary>
    bool Movable(Collider c)
    {
        // Triggers and anything under his own hierarchy never count.
        if (c == null || c.isTrigger || c.transform.IsChildOf(transform))
            return false;

        // Players and player ragdolls are excluded, so collision with people, the victim included,
        // is left alone.
        if (c.GetComponentInParent<PlayerAvatar>() != null
            || c.GetComponentInParent<PlayerTumble>() != null)
            return false;

        // Small enough to be a prop rather than a surface, and not tall.
        Vector3 s = c.bounds.size;
        // Bounds are a world-space axis-aligned box, so a long or rotated surface can exceed 3 m
        // on x or z and be rejected. A crate of 2 × 1 × 2 m passes.
        return s.x <= 3f && s.z <= 3f && s.y <= 3.2f;
    }

    /// <summary>Whatever the chest or shelf around a point is made of.</summary>
    List<Collider> ContainerColliders(Vector3 at)
    {
        // A fresh list is filled from the shared static buffer. With 48 slots, any overlaps beyond
        // that are not seen.
        List<Collider> list = new List<Collider>();
        int n = Physics.OverlapSphereNonAlloc(at, 1.4f, _hideHits,
            ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
            if (Movable(_hideHits[i]))
                list.Add(_hideHits[i]);
        return list;
    }

    /// <summary>
    /// Waits 1 s and then re-enables collision for every recorded pair whose two colliders still
    /// exist.
    /// </summary>
    IEnumerator RestoreCollisions(List<(Collider, Collider)> pairs)
    {
        // A moment, so the released player settles before collision comes back.
        yield return new WaitForSeconds(1.0f);

        foreach ((Collider a, Collider b) in pairs)
            if (a != null && b != null)
                Physics.IgnoreCollision(a, b, false);
    }

    /// <summary>Everything on the way between them: bushes, bags, light rubble.</summary>
    List<Collider> SmallCollidersBetween(Vector3 from, Vector3 to)
    {
        List<Collider> list = new List<Collider>();
        Vector3 d = to - from;
        float length = d.magnitude;
        // A segment shorter than 5 cm returns an empty list, which skips the container check too.
        if (length < 0.05f)
            return list;

        // A 0.35 m sphere swept along the segment, written into the shared static buffer of 24
        // hits.
        int n = Physics.SphereCastNonAlloc(from, 0.35f, d / length, _sweepHits, length,
            ~0, QueryTriggerInteraction.Ignore);
        // Movable cast hits are kept. Container colliders touching the start point are added after
        // them and may repeat some; IgnoreCollisions skips pairs it has already ignored.
        for (int i = 0; i < n; i++)
            if (Movable(_sweepHits[i].collider))
                list.Add(_sweepHits[i].collider);

        // The container the player is still touching as well.
        list.AddRange(ContainerColliders(from).FindAll(c => c.bounds.SqrDistance(from) < 0.25f));
        return list;
    }

    /// <summary>
    /// The static buffers are shared by every instance and overwritten by each query, so each
    /// caller copies what it needs into a list before the next query runs.
    /// </summary>
    static readonly RaycastHit[] _sweepHits = new RaycastHit[24];
    static readonly Collider[] _hideHits = new Collider[48];
    /// <summary>
    /// -1 marks the Default layer mask as not yet looked up.
    /// </summary>
    static int _defaultMask = -1;
    /// <summary>
    /// Caches each room's box colliders. BeginLurk clears it, so a new level starts without stale
    /// rooms.
    /// </summary>
    static readonly Dictionary<RoomVolume, BoxCollider[]> _roomBoxes = new Dictionary<RoomVolume, BoxCollider[]>();

    /// <summary>
    /// Every collision pair the current drag switched off, handed to RestoreCollisions by EndDrag.
    /// </summary>
    readonly List<(Collider, Collider)> _ignored = new List<(Collider, Collider)>();

    /// <summary>
    /// Switches off collision between every collider of the victim's ragdoll, inactive ones
    /// included, and each collider in others, plus all of his own when withHim is set. Pairs
    /// already ignored are skipped and not recorded, so restoring later leaves them as they were.
    /// </summary>
    void IgnoreCollisions(PlayerAvatar victim, IList<Collider> others, bool withHim)
    {
        if (victim.tumble == null)
            return;

        Collider[] victimParts = victim.tumble.GetComponentsInChildren<Collider>(true);
        // Copied so the caller's list is not changed when his colliders are appended.
        List<Collider> toward = new List<Collider>(others);
        if (withHim)
            toward.AddRange(GetComponentsInChildren<Collider>(true));

        foreach (Collider a in victimParts)
            foreach (Collider b in toward)
            {
                // Trigger colliders are left out, since only solid contacts block the carry.
                if (a == null || b == null || a.isTrigger || b.isTrigger)
                    continue;
                if (Physics.GetIgnoreCollision(a, b))
                    continue;
                Physics.IgnoreCollision(a, b, true);
                _ignored.Add((a, b));
            }
    }

    /// <summary>
    /// The shared exit of every drag. It clears the lift override, schedules restore of the ignored
    /// pairs, resets the drag state, starts the 12 s cooldown, may retarget him, and then calls
    /// onDone last.
    /// </summary>
    void EndDrag(PlayerAvatar victim, Action onDone)
    {
        _holdOverride = null;
        if (_ignored.Count > 0)
        {
            // A copy is handed over because _ignored is cleared at once and reused by the next
            // drag.
            HimRunner.Run(RestoreCollisions(new List<(Collider, Collider)>(_ignored)));
            _ignored.Clear();
        }

        if (_dragVictim != null && _dragHolding)
            BroadcastGrab(_dragVictim, false);
        _dragHolding = false;
        _dragVictim = null;
        _dragBusy = false;
        // The cooldown starts on every exit, including an approach that never reached the player.
        _dragCooldownUntil = Time.time + 12f;

        // Retargeting clears the hit count and any retreat, so TrackHits counts this attack from
        // zero.
        if (victim != null && _upscream != null && DragValid(victim))
        {
            _target = victim;
            _hitsLanded = 0;
            _retreating = false;
            _upscream.targetPlayer = victim;
            _upscream.UpdateState(EnemyUpscream.State.Attack);
        }

        onDone?.Invoke();
    }

    /// <summary>Blind, and pinned in his roaming state so his own AI does not interfere.</summary>
    void Calm()
    {
        // Both effects are short: Blind lasts 0.3 s and the state timer 5 s. Calm must be called
        // every frame it should hold, and the AI resumes soon after the calls stop.
        Blind();
        if (_upscream == null)
            return;
        if (_upscream.currentState != EnemyUpscream.State.Roam)
            _upscream.UpdateState(EnemyUpscream.State.Roam);
        _upscream.stateTimer = 5f;
    }

    /// <summary>
    /// Alive plus two drag-specific conditions: he has not departed, and the victim still has a
    /// tumble to ragdoll.
    /// </summary>
    bool DragValid(PlayerAvatar victim) =>
        !_finished && victim != null && !victim.isDisabled && !victim.deadSet && victim.tumble != null;

    /// <summary>
    /// In multiplayer the flag is raised as a reliable event for all clients, keyed by the victim's
    /// view id. In single player the visual is applied directly.
    /// </summary>
    static void BroadcastGrab(PlayerAvatar victim, bool holding)
    {
        int viewId = HimUtil.ViewIdOf(victim);
        if (SemiFunc.IsMultiplayer())
            HimPlugin.GrabEvent.RaiseEvent(new object[] { viewId, holding },
                NetworkingEvents.RaiseAll,
                SendOptions.SendReliable);
        else
            ApplyGrabVisual(viewId, holding);
    }

    /// <summary>
    /// The receiving side. It acts on Current and looks the player up by view id only when holding;
    /// a release clears the visual whatever id arrives.
    /// </summary>
    internal static void ApplyGrabVisual(int victimViewId, bool holding)
    {
        UpscreamEnhancer u = Current;
        if (u == null)
            return;
        u.SetGrabVisual(holding ? HimUtil.FindPlayerByViewId(victimViewId) : null);
    }

    /// <summary>
    /// The held player is carried by physics: the target's velocity is followed, with a
    /// correction towards the target, and the change is applied as a clamped velocity change.
    /// </summary>
    void DragPhysics()
    {
        // Runs each fixed step on the master, but does nothing until DragRoutine has set a victim
        // and the hold flag.
        if (!_dragHolding || _dragVictim == null)
            return;

        PlayerAvatar p = _dragVictim;
        PlayerTumble tumble = p.tumble;
        if (tumble == null)
            return;

        // Keep them ragdolled with a short, refreshed override.
        _dragTumbleRefresh -= Time.fixedDeltaTime;
        // The override is renewed to 1 s every 0.25 s, leaving 0.75 s of slack, and tumbling is
        // switched back on if it dropped out.
        if (_dragTumbleRefresh <= 0f)
        {
            _dragTumbleRefresh = 0.25f;
            tumble.TumbleOverrideTime(1f);
            if (!tumble.isTumbling)
                tumble.TumbleSet(true, false, false);
        }

        // The overrides above are still renewed, but no force is applied without a tumbling,
        // non-kinematic rigidbody and a physics grab object.
        if (!tumble.isTumbling || tumble.rb == null || tumble.rb.isKinematic || tumble.physGrabObject == null)
            return;

        // Keep anyone else's grab from pulling them out of his hold.
        _dragReleaseTimer -= Time.fixedDeltaTime;
        // Renewed every 0.4 s with 1 s of cover. While the victim has no grabber the timer stays
        // expired, so the call is tried again on the next step.
        if (_dragReleaseTimer <= 0f && p.physGrabber != null)
        {
            _dragReleaseTimer = 0.4f;
            p.physGrabber.OverrideGrabRelease(-1, 1f);
        }

        // These 0.1 s overrides are renewed every step: no fall damage, no enemy hurt, unit mass,
        // fixed drag and no gravity. They lapse shortly after the hold ends.
        p.FallDamageResetSet(0.1f);
        tumble.OverrideEnemyHurt(0.1f);
        tumble.physGrabObject.OverrideMass(1f, 0.1f);
        tumble.physGrabObject.OverrideDrag(1f, 0.1f);
        tumble.physGrabObject.OverrideAngularDrag(2f, 0.1f);
        tumble.physGrabObject.OverrideZeroGravity(0.1f);

        Rigidbody rb = tumble.rb;
        // The goal is for VictimPoint to reach the carry point, so the rigidbody target is shifted
        // by the body's own offset. For example, if the centre point sits 0.2 m above rb.position,
        // the rigidbody is aimed 0.2 m below the carry point.
        Vector3 target = (_holdOverride ?? CarryPoint) + rb.position - VictimPoint(p);
        // The 1 ms floor keeps the velocity estimate from dividing by zero.
        float dt = Mathf.Max(0.001f, Time.fixedDeltaTime);

        if (!_holdPrimed)
        {
            _holdPrimed = true;
            _holdPreviousTarget = target;
            _holdTargetVelocity = rb.linearVelocity;
        }

        Vector3 previous = _holdPreviousTarget;
        _holdPreviousTarget = target;
        // The target's own speed is capped at 12 m/s, so a sudden jump of the target cannot demand
        // a huge velocity.
        Vector3 targetVelocity = Vector3.ClampMagnitude((target - previous) / dt, 12f);
        // Exponential smoothing with a time constant of 1/16 s. At a 0.02 s step each update moves
        // about 27% of the way, so step-to-step jitter does not jolt the body.
        _holdTargetVelocity = Vector3.Lerp(_holdTargetVelocity, targetVelocity,
            1f - Mathf.Exp(-16f * dt));

        // Desired velocity is the target's velocity plus a pull of 12 per second on the position
        // error, capped at 12 m/s. For example, 0.5 m behind a still target asks for 6 m/s.
        Vector3 wantVelocity = Vector3.ClampMagnitude(
            _holdTargetVelocity + (target - rb.position) * 12f,
            12f);
        // Only part of the velocity gap is closed each step, about 24% at a 0.02 s step. The
        // change is capped at 100 × dt, which is 2 m/s per 0.02 s step.
        float response = 1f - Mathf.Exp(-14f * dt);
        Vector3 add = Vector3.ClampMagnitude(
            (wantVelocity - rb.linearVelocity) * response,
            100f * dt);
        rb.AddForce(add, ForceMode.VelocityChange);

        // Turn them to face away from the way he is walking.
        Vector3 face = -BodyForwardFlat;
        Vector3 spin = SemiFunc.PhysFollowRotation(tumble.transform,
            Quaternion.LookRotation(face, Vector3.up), rb, 0.2f);
        // The correction torque is scaled by the step and applied as an impulse, so the strength
        // does not depend on the physics rate.
        rb.AddTorque(spin * dt, ForceMode.Impulse);
    }

    /// <summary>
    /// A camera shake at full strength and an impact shake at 60%, both centred on the point.
    /// Either is skipped when the director does not have it.
    /// </summary>
    static void Shake(Vector3 at, float strength)
    {
        GameDirector gd = GameDirector.instance;
        if (gd == null)
            return;
        if (gd.CameraShake != null)
            gd.CameraShake.ShakeDistance(strength, 3f, 12f, at, 0.4f);
        if (gd.CameraImpact != null)
            gd.CameraImpact.ShakeDistance(strength * 0.6f, 3f, 12f, at, 0.2f);
    }

    #endregion

    #region Gaze and grab visuals

    /// <summary>
    /// A player within 14 m who looks within 22° of his head can catch his gaze.
    /// </summary>
    const float GazeRange = 14f;
    const float GazeLockAngle = 22f;
    /// <summary>
    /// The head turns at most 85° from its rest facing.
    /// </summary>
    const float GazeMaxTurn = 85f;

    /// <summary>
    /// Who his head follows. Drop sets it to the victim, and GazeTick clears it once he is no
    /// longer upside down, except while Dropping.
    /// </summary>
    PlayerAvatar _gazeTarget;
    /// <summary>
    /// Countdown to the next target scan; scans run every 0.2 s.
    /// </summary>
    float _gazeScanTimer;
    /// <summary>
    /// How long the current target has been out of sight, counted in 0.2 s scan steps. The target
    /// is dropped after 2 s.
    /// </summary>
    float _gazeLostTimer;
    /// <summary>
    /// The face direction in the head parent's space, set by CaptureFaceAxis. It stays world
    /// forward if no head was grafted.
    /// </summary>
    Vector3 _faceAxisLocal = Vector3.forward;

    Leg _legL;
    Leg _legR;
    /// <summary>
    /// Leg bones are looked up at most once, at the first grab that needs them.
    /// </summary>
    bool _legsResolved;
    PlayerAvatar _grabVisualVictim;
    /// <summary>
    /// Start time of the current grab visual. The -99 start makes any age read before the first
    /// grab large.
    /// </summary>
    float _grabVisualSince = -99f;
    /// <summary>
    /// A 0–1 blend that eases the leg wrap and head effect in and out.
    /// </summary>
    float _grabBlend;
    /// <summary>
    /// Head snap spring state in Euler degrees: velocity, current angles and time until the next
    /// random kick.
    /// </summary>
    Vector3 _headSnapVelocity;
    Vector3 _headSnapAngles;
    float _headSnapTimer;

    /// <summary>Which way his face points in the head's parent space, taken once the head is grafted.</summary>
    void CaptureFaceAxis()
    {
        // Needs the grafted head and its parent. The body's forward at graft time is taken as
        // where the face points, stored in the parent's space so later turns can be built from it.
        if (_loomHead == null || _loomHead.parent == null)
            return;
        Vector3 forward = _body != null ? _body.transform.forward : transform.forward;
        Vector3 local = _loomHead.parent.InverseTransformDirection(forward);
        // A near-zero result keeps the previous axis.
        if (local.sqrMagnitude > 1e-6f)
            _faceAxisLocal = local.normalized;
    }

    /// <summary>
    /// True when his up vector points more than 0.6 below horizontal, that is, within about 53° of
    /// straight down.
    /// </summary>
    bool HangingUpsideDown => _body != null && _body.transform.up.y < -0.6f;

    /// <summary>While he hangs, his head turns to whoever is looking up at him.</summary>
    void GazeTick()
    {
        if (!HangingUpsideDown)
        {
            // The target is kept while Dropping, so the head stays on the player he falls on.
            if (_lurk != LurkState.Dropping)
                _gazeTarget = null;
            return;
        }
        if (_loomHead == null || _loomHead.parent == null)
            return;

        // The target search runs five times a second, not every frame.
        _gazeScanTimer -= Time.deltaTime;
        if (_gazeScanTimer <= 0f)
        {
            _gazeScanTimer = 0.2f;
            UpdateGazeTarget();
        }

        if (_gazeTarget == null)
            return;

        // He looks at the target's camera when they have one, and otherwise at a point 1.5 m above
        // their feet.
        Vector3 look = _gazeTarget.localCamera != null
            ? _gazeTarget.localCamera.transform.position
            : _gazeTarget.transform.position + Vector3.up * 1.5f;
        Vector3 local = _loomHead.parent.InverseTransformDirection(look - _loomHead.position);
        if (local.sqrMagnitude < 1e-6f)
            return;

        // A rotation from the face axis to the target direction, capped at 85°, then eased in at a
        // rate of 7 per second. A target behind the head turns it only 85° towards them.
        Quaternion turn = Quaternion.FromToRotation(_faceAxisLocal, local.normalized);
        turn = Quaternion.RotateTowards(Quaternion.identity, turn, GazeMaxTurn);
        _loomHead.localRotation = Quaternion.Slerp(_loomHead.localRotation, turn, Time.deltaTime * 7f);
    }

    /// <summary>
    /// Keeps the current target while they are alive, in range and in sight, and tolerates 2 s of
    /// loss before searching again. A new target must be looking at him, with his head within 22°
    /// of their view and in clear sight from their camera.
    /// </summary>
    void UpdateGazeTarget()
    {
        Vector3 eye = _loomHead != null ? _loomHead.position : BodyPosition;

        if (_gazeTarget != null)
        {
            if (Alive(_gazeTarget)
                && Vector3.Distance(eye, _gazeTarget.transform.position) < GazeRange
                && Visible(eye, _gazeTarget.transform.position + Vector3.up * 1.2f, _gazeTarget))
            {
                _gazeLostTimer = 0f;
                return;
            }
            // Calls are 0.2 s apart, so ten failed scans in a row drop the target.
            _gazeLostTimer += 0.2f;
            if (_gazeLostTimer < 2f)
                return;
            _gazeTarget = null;
        }

        List<PlayerAvatar> all = SemiFunc.PlayerGetList();
        if (all == null)
            return;

        foreach (PlayerAvatar p in all)
        {
            if (!Alive(p) || p.localCamera == null)
                continue;

            Transform cam = p.localCamera.transform;
            Vector3 toHim = eye - cam.position;
            float distance = toHim.magnitude;
            if (distance > GazeRange || distance < 0.01f)
                continue;
            // The angle between their view and the line to his head. For example, a player 10 m
            // away looking 3 m to one side of him is about 17° off and locks on.
            if (Vector3.Angle(cam.forward, toHim) > GazeLockAngle)
                continue;
            if (!Visible(cam.position, eye, p))
                continue;

            // The first qualifying player in the list wins.
            _gazeTarget = p;
            _gazeLostTimer = 0f;
            return;
        }
    }

    internal void SetGrabVisual(PlayerAvatar victim)
    {
        // The start time is stamped only when going from no victim to one, so a repeated holding
        // message does not restart the grab animation's clock.
        if (victim != null && _grabVisualVictim == null)
            _grabVisualSince = Time.time;
        _grabVisualVictim = victim;
    }

    /// <summary>Wraps his front legs around the held player and turns his head on them.</summary>
    void LegWrapTick()
    {
        // The blend rises at 5.5 per second and falls at 2.5, so the wrap closes in about 0.18 s
        // and opens in 0.4 s.
        float target = _grabVisualVictim != null ? 1f : 0f;
        _grabBlend = Mathf.MoveTowards(_grabBlend, target,
            Time.deltaTime * (target > _grabBlend ? 5.5f : 2.5f));

        if (_grabBlend <= 0.001f)
        {
            GrabFxTick(null, 0f);
            return;
        }

        // Bones are looked up at the first grab. A failed lookup is not retried, and a missing leg
        // is simply not wrapped.
        if (!_legsResolved)
            ResolveLegs();

        PlayerAvatar victim = _grabVisualVictim;
        // After a release the blend still runs down, but with no victim the legs and head are no
        // longer driven.
        if (victim == null)
        {
            GrabFxTick(null, 0f);
            return;
        }

        Vector3 centre = VictimPoint(victim);
        float weight = Mathf.SmoothStep(0f, 1f, _grabBlend);
        // Squeeze holds at 0.12 until 0.2 s into the hold once the blend reaches 1, then decays,
        // reaching about 0.044 at 0.4 s. Up to 0.05 more comes from the heartbeat pulse.
        float squeeze = Mathf.Clamp01(_grabBlend < 1f
                ? 0f
                : Mathf.Exp(-(Time.time - _grabVisualSince - 0.2f) * 5f)) * 0.12f
            + Pulse() * 0.05f;

        if (_legL != null)
            Wrap(_legL, centre, weight, squeeze);
        if (_legR != null)
            Wrap(_legR, centre, weight, squeeze);

        GrabFxTick(victim, weight);

        // Only on the held player's own client: their camera is aimed at his face and turning is
        // disabled, both renewed each frame with short durations.
        if (victim.isLocal)
        {
            // The held player's camera is locked on his face.
            Vector3 face = _loomHead != null ? _loomHead.position : BodyPosition + Vector3.up;
            if (CameraAim.Instance != null)
                CameraAim.Instance.AimTargetSet(face, 0.1f, 30f, gameObject, 100);
            if (PlayerController.instance != null)
                PlayerController.instance.OverrideDisableTurn(0.15f, false);
        }
    }

    /// <summary>A heartbeat-like squeeze that quickens the longer he holds them.</summary>
    float Pulse()
    {
        // The beat rate eases from 1.1 to 1.8 per second over the first 6 s. Cubing the positive
        // half of the sine gives a sharp peak with a flat rest between beats.
        float age = Time.time - _grabVisualSince;
        float rate = Mathf.Lerp(1.1f, 1.8f, Mathf.Clamp01(age / 6f));
        return Mathf.Pow(Mathf.Max(0f, Mathf.Sin(age * rate * Mathf.PI * 2f)), 3f);
    }

    void ResolveLegs()
    {
        // Marked resolved before building, so missing bones are searched for and logged only once.
        _legsResolved = true;
        _legL = BuildLeg("L", -1f);
        _legR = BuildLeg("R", 1f);
        if (_legL == null || _legR == null)
            HimPlugin.Log.Warning("[Him] Front leg bones not found; the grab will not wrap the legs.");
    }

    Leg BuildLeg(string side, float sign)
    {
        Transform upper = null;
        Transform lower = null;
        Transform foot = null;
        // Bones are matched by exact name. If several share a name, the last one in hierarchy
        // order wins.
        foreach (Transform t in GetComponentsInChildren<Transform>(true))
        {
            if (t.name == "leg_front_01_" + side)
                upper = t;
            else if (t.name == "leg_front_02_" + side)
                lower = t;
            else if (t.name == "leg_front_03_" + side)
                foot = t;
        }
        if (upper == null || lower == null || foot == null)
            return null;

        MeshRenderer lowerMesh = lower.GetComponentInChildren<MeshRenderer>();
        MeshRenderer footMesh = foot.GetComponentInChildren<MeshRenderer>();
        // Without meshes on the lower and foot bones there is nothing to measure, so that leg is
        // not built.
        if (lowerMesh == null || footMesh == null)
            return null;

        Vector3 lowerHalf = lowerMesh.bounds.center - lower.position;
        Vector3 footHalf = footMesh.bounds.center - foot.position;

        // The lower and foot lengths are twice the distance from the joint to the mesh centre. The
        // axes are stored in bone space so they turn with the bone.
        return new Leg
        {
            Upper = upper,
            Lower = lower,
            Foot = foot,
            UpperLength = Vector3.Distance(upper.position, lower.position),
            LowerLength = lowerHalf.magnitude * 2f,
            FootLength = footHalf.magnitude * 2f,
            LowerAxisLocal = lower.InverseTransformDirection(lowerHalf.normalized),
            FootAxisLocal = foot.InverseTransformDirection(footHalf.normalized),
            Side = sign,
            Phase = UnityEngine.Random.Range(0f, 10f),
            TwitchTimer = UnityEngine.Random.Range(0.2f, 0.8f),
        };
    }

    /// <summary>Two-bone reach of one leg around the held player, with a breathing sway and
    /// spring-driven twitches.</summary>
    void Wrap(Leg leg, Vector3 centre, float weight, float squeeze)
    {
        // Time is offset by the leg's random phase, so the two legs do not sway in step.
        float dt = Time.deltaTime;
        float time = Time.time + leg.Phase;

        // Every 0.25–0.9 s a random kick of 1.2–2.6 m/s is added to the twitch velocity.
        leg.TwitchTimer -= dt;
        if (leg.TwitchTimer <= 0f)
        {
            leg.TwitchTimer = UnityEngine.Random.Range(0.25f, 0.9f);
            leg.TwitchVelocity += UnityEngine.Random.insideUnitSphere * UnityEngine.Random.Range(1.2f, 2.6f);
        }
        // The twitch is a damped spring with stiffness 220 and damping 18, about 0.6 of critical.
        // It overshoots slightly and settles with a time constant of about 0.11 s.
        leg.TwitchVelocity += (-leg.Twitch * 220f - leg.TwitchVelocity * 18f) * dt;
        leg.Twitch += leg.TwitchVelocity * dt;

        // Breathing adds a slow vertical sine of 0.08 m and a faster one of 0.025 m.
        Vector3 breathe = new Vector3(0f, Mathf.Sin(time * 2.3f) * 0.08f + Mathf.Sin(time * 5.1f) * 0.025f, 0f);

        Vector3 root = leg.Upper.position;
        float upperLength = leg.UpperLength;
        float lowerLength = leg.LowerLength;
        // A degenerate measurement skips the pose; the twitch state above still advances.
        if (upperLength < 0.01f || lowerLength < 0.01f)
            return;

        Vector3 right = _body != null ? _body.transform.right : transform.right;
        Vector3 toCentre = centre - root;
        Vector3 flat = new Vector3(toCentre.x, 0f, toCentre.z);
        // The flat direction from the shoulder to the victim, or his facing when the victim is
        // straight above or below the shoulder.
        Vector3 inward = flat.sqrMagnitude > 0.0001f ? flat.normalized : BodyForwardFlat;

        // The reach target is 0.15 m below the victim's centre, 0.3 m minus squeeze out to the
        // leg's own side, and 0.18 m plus squeeze inward. A harder squeeze brings the two feet
        // closer together and deeper.
        Vector3 reachTo = centre - Vector3.up * 0.15f
            + right * (leg.Side * (0.3f - squeeze))
            + inward * (0.18f + squeeze)
            + breathe + leg.Twitch;
        Vector3 span = reachTo - root;
        // The target is kept at 98% of the leg's full length, so the solve keeps a slight bend at
        // the knee.
        float maxReach = (upperLength + lowerLength) * 0.98f;
        if (span.magnitude > maxReach)
            reachTo = root + span.normalized * maxReach;

        Vector3 axis = reachTo - root;
        float length = Mathf.Max(0.001f, axis.magnitude);
        axis /= length;
        // Law of cosines: along is how far the knee sits along the root-to-target line, height how
        // far off it. For example, upper 0.6, lower 0.5 and length 0.8 give along = 0.75 / 1.6 ≈
        // 0.469 and height ≈ 0.374.
        float along = (upperLength * upperLength - lowerLength * lowerLength + length * length) / (2f * length);
        float height = Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - along * along));

        // The knee bends up and out to the leg's side with a slow wobble. The hint has its
        // component along the reach axis removed before use.
        Vector3 hint = Vector3.up + right * (leg.Side * (0.8f + Mathf.Sin(time * 1.7f) * 0.25f));
        Vector3 bend = hint - axis * Vector3.Dot(hint, axis);
        bend = bend.sqrMagnitude > 1e-6f ? bend.normalized : Vector3.up;
        Vector3 knee = root + axis * along + bend * height;

        // Turns the upper bone so its child joint points at the computed knee, blended by weight
        // against its current pose.
        Vector3 upperNow = leg.Lower.position - root;
        if (upperNow.sqrMagnitude > 1e-6f)
        {
            Quaternion turn = Quaternion.FromToRotation(upperNow, knee - root);
            leg.Upper.rotation = Quaternion.Slerp(leg.Upper.rotation, turn * leg.Upper.rotation, weight);
        }

        // Turns the lower bone so its measured axis points at the reach target.
        Vector3 lowerNow = leg.Lower.TransformDirection(leg.LowerAxisLocal);
        Vector3 lowerWant = reachTo - leg.Lower.position;
        if (lowerWant.sqrMagnitude > 1e-6f)
        {
            Quaternion turn = Quaternion.FromToRotation(lowerNow, lowerWant);
            leg.Lower.rotation = Quaternion.Slerp(leg.Lower.rotation, turn * leg.Lower.rotation, weight);
        }

        // The foot bone is placed at the end of the lower segment, using the length measured in
        // BuildLeg.
        Vector3 footAt = leg.Lower.position + leg.Lower.TransformDirection(leg.LowerAxisLocal) * lowerLength;
        leg.Foot.position = Vector3.Lerp(leg.Foot.position, footAt, weight);

        // The foot aims further inward towards the victim, with a small vertical flutter and half
        // the twitch.
        Vector3 footWant = centre + inward * (0.3f + squeeze * 1.5f)
            - right * (leg.Side * (0.12f + squeeze))
            + Vector3.up * (Mathf.Sin(time * 7.3f) * 0.04f)
            + leg.Twitch * 0.5f
            - leg.Foot.position;
        Vector3 footNow = leg.Foot.TransformDirection(leg.FootAxisLocal);
        if (footWant.sqrMagnitude > 1e-6f)
        {
            Quaternion turn = Quaternion.FromToRotation(footNow, footWant);
            leg.Foot.rotation = Quaternion.Slerp(leg.Foot.rotation, turn * leg.Foot.rotation, weight);
        }
    }

    /// <summary>
    /// Only the head effect is driven here. With no victim or a near-zero weight, nothing is done.
    /// </summary>
    void GrabFxTick(PlayerAvatar victim, float w)
    {
        if (victim != null && w > 0.01f)
            GrabHead(victim, w);
    }

    /// <summary>His head on the held player's face: snapping, rolling and shivering, jaw wide.</summary>
    void GrabHead(PlayerAvatar victim, float w)
    {
        if (_loomHead == null || _loomHead.parent == null)
            return;

        float age = Time.time - _grabVisualSince;
        float dt = Time.deltaTime;

        // The head snap is another damped spring, in Euler degrees, kicked every 0.5–1.4 s. The
        // kicks are largest about z, giving sharp rolls.
        _headSnapTimer -= dt;
        if (_headSnapTimer <= 0f)
        {
            _headSnapTimer = UnityEngine.Random.Range(0.5f, 1.4f);
            _headSnapVelocity += new Vector3(
                UnityEngine.Random.Range(-1f, 1f) * 260f,
                UnityEngine.Random.Range(-1f, 1f) * 200f,
                UnityEngine.Random.Range(-1f, 1f) * 520f);
        }
        _headSnapVelocity += (-_headSnapAngles * 260f - _headSnapVelocity * 16f) * dt;
        _headSnapAngles += _headSnapVelocity * dt;

        Vector3 look = victim.localCamera != null
            ? victim.localCamera.transform.position
            : victim.transform.position + Vector3.up * 1.5f;
        Vector3 local = _loomHead.parent.InverseTransformDirection(look - _loomHead.position);
        if (local.sqrMagnitude < 1e-6f)
            return;

        // Composed as a roll about the look direction, then the face turn, then the snap and a
        // fine shiver. The roll's amplitude grows from 15° to 38° over the first 4 s.
        Vector3 dir = local.normalized;
        Quaternion face = Quaternion.FromToRotation(_faceAxisLocal, dir);
        Quaternion roll = Quaternion.AngleAxis(
            Mathf.Sin(age * 0.9f) * Mathf.Lerp(15f, 38f, Mathf.Clamp01(age / 4f)), dir);
        Quaternion snap = Quaternion.Euler(_headSnapAngles);
        Quaternion shiver = Quaternion.Euler(Mathf.Sin(age * 31f) * 1.5f, Mathf.Sin(age * 27f) * 1.5f, 0f);
        Quaternion want = roll * face * snap * shiver;
        _loomHead.localRotation = Quaternion.Slerp(_loomHead.localRotation, want, w);

        // The head pushes 0.08 m towards the victim, up to 0.12 m on a heartbeat, with a tremor
        // under a centimetre.
        Vector3 push = dir * (0.08f + Pulse() * 0.04f)
            + new Vector3(Mathf.Sin(age * 23f), Mathf.Sin(age * 19f), 0f) * 0.008f;
        _loomHead.localPosition = Vector3.Lerp(_loomHead.localPosition, push, w);

        if (_loomJaw != null)
        {
            // The jaw opens about 34° ± 9° in fast chatter for the first 1.8 s, then about 6–32°
            // with the heartbeat plus a 3° wobble.
            float open = age < 1.8f
                ? 34f + Mathf.Sin(age * 47f) * 9f
                : 6f + Pulse() * 26f + Mathf.Sin(age * 13f) * 3f;
            // Angles are relative to the rest rotation captured when the head was grafted.
            Quaternion jaw = _jawRest * Quaternion.Euler(open, Mathf.Sin(age * 9f) * 4f, 0f);
            _loomJaw.localRotation = Quaternion.Slerp(_loomJaw.localRotation, jaw, w);
        }
    }

    #endregion

    #region Hanging the ceiling

    /// <summary>
    /// A player within 5.5 m horizontally can trigger a drop. Within 2.2 m the drop is certain;
    /// beyond that it needs sight from his head. DropCertain is also the gap at which a carried
    /// player counts as left behind.
    /// </summary>
    const float DropRadius = 5.5f;
    const float DropCertain = 2.2f;
    /// <summary>
    /// Hiding spots first try to keep 14 m from everyone. A hunt after a drop lasts at most 25 s.
    /// </summary>
    const float HideMinDistance = 14f;
    const float HuntTimeout = 25f;

    /// <summary>
    /// Which lurk phase he is in; None means the ordinary hunt runs.
    /// </summary>
    LurkState _lurk;
    /// <summary>
    /// The navmesh point he walks to before climbing.
    /// </summary>
    Vector3 _lurkFloor;
    /// <summary>
    /// The ceiling hit straight above _lurkFloor, at the floor point's x and z.
    /// </summary>
    Vector3 _lurkCeiling;
    /// <summary>
    /// Room or level-point name, kept only for reports.
    /// </summary>
    string _lurkRoom = "?";
    RoomVolume _lurkRoomVolume;
    /// <summary>
    /// One-shot flag for the final-extraction move, reset only by the dev recheck.
    /// </summary>
    bool _finalRouteHandled;
    /// <summary>
    /// Body height at which he hangs, set by StartClimb.
    /// </summary>
    float _lurkHangY;
    /// <summary>
    /// Height target raised gradually during the climb.
    /// </summary>
    float _lurkClimbY;
    /// <summary>
    /// Roll about his forward axis, from 0 to 180°.
    /// </summary>
    float _lurkRoll;
    /// <summary>
    /// Timer shared by Relocating, Dropping and Hunting, reset whenever the state changes.
    /// </summary>
    float _lurkTimer;
    /// <summary>
    /// Countdown between player checks while hanging.
    /// </summary>
    float _lurkCheckTimer;
    /// <summary>
    /// Countdown to the next moan while hanging.
    /// </summary>
    float _lurkSoundTimer;
    /// <summary>
    /// The player he dropped on, hunted after the drop.
    /// </summary>
    PlayerAvatar _lurkVictim;

    internal bool Lurking => _lurk != LurkState.None;

    /// <summary>
    /// Looked up once and cached for every instance.
    /// </summary>
    static int DefaultMask
    {
        get
        {
            if (_defaultMask < 0)
                _defaultMask = LayerMask.GetMask("Default");
            return _defaultMask;
        }
    }

    /// <summary>Sends him off to hang from a ceiling somewhere away from everyone.</summary>
    internal bool BeginLurk()
    {
        // Master only, gated by config, and refused once he has departed.
        if (!_isMaster || !HimConfig.CeilingAmbush.Value || _finished)
            return false;

        // A lurk starts clean: retreat and hit count are reset and any statue hold is lifted.
        _retreating = false;
        _hitsLanded = 0;
        Statue = false;
        // The round-wide flag is raised before the search and lowered again if no spot is found.
        HimRound.LurkerActive = true;
        // Fresh geometry for this level: the cache is keyed by volume.
        _roomBoxes.Clear();

        if (Relocate())
            return true;

        HimRound.LurkerActive = false;
        return false;
    }

    /// <summary>Lets the final-extraction check run again.</summary>
    internal void DevRecheckFinalExtraction() => _finalRouteHandled = false;

    /// <summary>Dev-menu trigger: drops on the nearest player straight away.</summary>
    internal void ForceDrop()
    {
        // Only acts while he is already hanging.
        if (_lurk != LurkState.Hanging)
        {
            HimPlugin.Log.Warning("[Him] Dev: he is not hanging.");
            return;
        }
        PlayerAvatar victim = NearestPlayer(BodyPosition, out _);
        if (victim != null)
            Drop(victim);
    }

    /// <summary>Picks the next ceiling spot and starts the walk there.</summary>
    bool Relocate()
    {
        // FindLurkSpot writes straight into the spot fields, so on failure they hold its defaults
        // while _lurk keeps its old value.
        if (!FindLurkSpot(out _lurkFloor, out _lurkCeiling, out _lurkRoom, out _lurkRoomVolume))
            return false;

        // The state and timer are reset, and any previous victim is forgotten.
        _lurk = LurkState.Relocating;
        _lurkTimer = 0f;
        _lurkVictim = null;
        return true;
    }

    /// <summary>True while he is in a lurk state that owns his movement outright.</summary>
    bool TickLurk()
    {
        // CheckFinalExtraction runs every frame but acts only once, so a lurker can be moved even
        // mid-climb.
        CheckFinalExtraction();

        switch (_lurk)
        {
            case LurkState.None:
                return false;

            // Hunting leaves movement to DriveAI, limited to HuntTimeout; TrackHits can end it
            // sooner after a single hit.
            case LurkState.Hunting:
                _lurkTimer += Time.deltaTime;
                if (_lurkTimer > HuntTimeout)
                    GoHideAgain();
                return false;   // Ordinary AI hunt.

            // Walking to the spot is steered here; returning true stops DriveAI from steering him
            // as well.
            case LurkState.Relocating:
                TickRelocating();
                return true;

            // Climbing and Hanging hold the AI idle, and LurkPhysics moves the body.
            case LurkState.Climbing:
            case LurkState.Hanging:
                ParkAI();
                if (_lurk == LurkState.Hanging)
                    TickHanging();
                return true;   // The ceiling physics moves him, not the AI.

            // Half a second after the drop the hunt begins. The fall itself is ballistic, so the
            // AI stays parked meanwhile.
            case LurkState.Dropping:
                ParkAI();
                _lurkTimer += Time.deltaTime;
                if (_lurkTimer > 0.5f)
                    BeginLurkHunt();
                return true;
        }
        return false;
    }

    /// <summary>Keeps his vision off for a moment; called every frame it should stay off.</summary>
    void Blind()
    {
        // Lasts 0.3 s and must be renewed every frame it should hold.
        if (_enemy != null && _enemy.Vision != null)
            _enemy.Vision.DisableVision(0.3f);
    }

    /// <summary>
    /// Holds the game's AI idle with vision off, the agent stopped and the Idle state, all renewed
    /// every frame. A Spawn state is left to finish.
    /// </summary>
    void ParkAI()
    {
        Blind();
        if (_nav != null)
            _nav.Stop(0.3f);
        if (_upscream != null)
        {
            if (_upscream.currentState != EnemyUpscream.State.Idle
                && _upscream.currentState != EnemyUpscream.State.Spawn)
                _upscream.UpdateState(EnemyUpscream.State.Idle);
            _upscream.stateTimer = 5f;
        }
    }

    void TickRelocating()
    {
        if (_enemy == null || _nav == null)
            return;
        Blind();

        if (_upscream != null)
        {
            if (_upscream.currentState != EnemyUpscream.State.Roam)
                _upscream.UpdateState(EnemyUpscream.State.Roam);
            _upscream.stateTimer = 5f;
        }

        // He walks to the spot at 90% of chase speed.
        _nav.OverrideAgent(HimConfig.ChaseSpeed.Value * 0.9f, 160f, 0.3f);
        _nav.SetDestination(_lurkFloor);
        _lurkTimer += Time.deltaTime;

        Vector3 bodyFlat = BodyPosition - _lurkFloor;
        bodyFlat.y = 0f;
        // Arrival is judged horizontally, within 1.3 m.
        bool arrived = bodyFlat.sqrMagnitude < 1.3f * 1.3f;
        if (arrived)
        {
            StartClimb();
            return;
        }

        // Unseen after a few seconds, or far too long on the way: he is simply put there.
        bool unseen = !AnyPlayerSees(BodyPosition + Vector3.up * 0.5f);

        // && binds tighter than ||, so he is teleported after 3 s if nobody sees him, or after 20
        // s regardless.
        if (_lurkTimer > 3f && unseen || _lurkTimer > 20f)
        {
            _enemy.EnemyTeleported(_lurkFloor);
            StartClimb();
        }
    }

    void StartClimb()
    {
        if (_body == null || _body.rb == null)
            return;

        // Hang so that his lowest collider stays just under the ceiling.
        float headroom = 0f;
        // Headroom is how far his lowest solid, enabled capsule reaches below the rigidbody's
        // position, measured upright. For example, body y 1.0 and capsule bottom 0.4 give 0.6, and
        // a ceiling at 3.0 gives a hang height of 3.0 - 0.6 - 0.03 = 2.37.
        foreach (CapsuleCollider c in _body.GetComponentsInChildren<CapsuleCollider>())
        {
            if (c == null || c.isTrigger || !c.enabled)
                continue;
            headroom = Mathf.Max(headroom, _body.rb.position.y - c.bounds.min.y);
        }
        // Headroom is clamped to 1.5 m.
        _lurkHangY = _lurkCeiling.y - Mathf.Clamp(headroom, 0f, 1.5f) - 0.03f;
        // The climb starts from his current height.
        _lurkClimbY = _body.rb.position.y;
        _lurkRoll = 0f;
        _lurk = LurkState.Climbing;
    }

    void TickHanging()
    {
        // A moan every 14–24 s while anyone alive is within 9 m. The timer keeps counting down
        // while nobody is near, so a first moan can come as soon as someone arrives.
        _lurkSoundTimer -= Time.deltaTime;
        if (NearestPlayer(BodyPosition, out float near) != null && near < 9f && _lurkSoundTimer <= 0f)
        {
            _lurkSoundTimer = UnityEngine.Random.Range(14f, 24f);
            HimAudio.PlayAll(BodyPosition + Vector3.up * 0.4f, impact: false, volume: 0.22f,
                pitch: 0.45f, range: 12f);
        }

        // Player checks run every 0.12 s; the first comes 1.5 s after reaching the ceiling.
        _lurkCheckTimer -= Time.deltaTime;
        if (_lurkCheckTimer > 0f)
            return;
        _lurkCheckTimer = 0.12f;

        var all = SemiFunc.PlayerGetList();
        if (all == null)
            return;

        // Sight is taken from 0.8 m below the body, where his hanging head is.
        Vector3 head = BodyPosition - Vector3.up * 0.8f;
        foreach (PlayerAvatar p in all)
        {
            if (!Alive(p))
                continue;
            // He does not drop on a player who is already ragdolled.
            if (p.tumble != null && p.tumble.isTumbling)
                continue;

            Vector3 support = p.transform.position;
            // Only players standing between a metre below the floor point and half a metre under
            // the ceiling count.
            if (support.y > _lurkCeiling.y - 0.5f || support.y < _lurkFloor.y - 1f)
                continue;   // Not on the floor under the spot.

            // Measured horizontally from his body. For example, a player 2 m sideways triggers a
            // drop at once, while one 5 m sideways needs a clear line from his head to a point a
            // metre above their feet.
            Vector3 flat = support - BodyPosition;
            flat.y = 0f;
            float radius = flat.magnitude;
            if (radius > DropRadius)
                continue;
            // Close enough to be certain, or in view of his head.
            if (radius <= DropCertain || Visible(head, support + Vector3.up, p))
            {
                // The first qualifying player in list order is dropped on.
                Drop(p);
                return;
            }
        }
    }

    void Drop(PlayerAvatar victim)
    {
        _lurk = LurkState.Dropping;
        _lurkTimer = 0f;
        _lurkVictim = victim;
        // The gaze target is set to the victim so the head stays on them during the fall.
        _gazeTarget = victim;

        // Warp the agent too, or it snaps him back to the spot as soon as this lets go.
        if (_nav != null)
            _nav.Warp(victim.transform.position, false);

        // A non-kinematic body is launched towards the victim rather than left to fall straight
        // down.
        if (_body != null && _body.rb != null && !_body.rb.isKinematic)
        {
            // Aimed to reach the victim's head in the fall time, gravity included.
            Vector3 toHead = (victim.localCamera != null
                ? victim.localCamera.transform.position
                : victim.transform.position + Vector3.up * 1.5f) - _body.rb.position;
            // Ballistic aim: v = d / T - g T / 2. For example, a 2 m drop in 0.45 s with g = -9.81
            // gives v.y = -4.44 + 2.21 ≈ -2.24 m/s. The result is capped at 16 m/s.
            float fall = 0.45f;
            Vector3 v = toHead / fall - 0.5f * Physics.gravity * fall;
            _body.rb.linearVelocity = Vector3.ClampMagnitude(v, 16f);
        }

        HimAudio.PlayAll(BodyPosition, impact: true, volume: 1.5f, pitch: 0.5f, range: 60f);

        // In multiplayer the scream tail is raised as a reliable event for all clients; otherwise
        // it plays here.
        if (SemiFunc.IsMultiplayer())
            HimPlugin.BurstEvent.RaiseEvent(0,
                NetworkingEvents.RaiseAll,
                SendOptions.SendReliable);
        else
            PlayScreamTail();

        Shake(BodyPosition, strength: 7f);
    }

    void BeginLurkHunt()
    {
        PlayerAvatar victim = _lurkVictim;

        // Entering Hunting resets the timer and hit count, so one more attack sends him back up.
        _lurk = LurkState.Hunting;
        _lurkTimer = 0f;
        _hitsLanded = 0;
        _retreating = false;

        // If the victim is gone, there is no hunt and he relocates at once.
        if (victim == null || !Alive(victim))
        {
            // The victim left the round mid-drop. The spot is already burned, so get off it.
            GoHideAgain();
            return;
        }

        // Retargets both this component and his own AI onto the victim and starts the attack
        // state.
        _target = victim;
        if (_upscream != null)
        {
            _upscream.targetPlayer = victim;
            _upscream.UpdateState(EnemyUpscream.State.Attack);
        }
    }

    /// <summary>Out of the hunt and back under a new ceiling, or gone if there is nowhere left to go.</summary>
    void GoHideAgain()
    {
        _hitsLanded = 0;
        _retreating = false;
        // With no spot left the lurk ends, the round flag drops and he leaves the level.
        if (!Relocate())
        {
            _lurk = LurkState.None;
            HimRound.LurkerActive = false;
            Depart();
        }
    }

    /// <summary>Rolls him upside down, lifts him to the ceiling and holds him there. Fixed update,
    /// with the game's own body following switched off while this runs.</summary>
    void LurkPhysics()
    {
        // Runs only while Climbing or Hanging.
        if (_lurk != LurkState.Climbing && _lurk != LurkState.Hanging)
            return;
        if (_body == null || _enemy == null)
            return;

        Rigidbody rb = _body.rb;
        if (rb == null)
            return;

        // Each 0.2 s override is renewed every fixed step, so the game's own position and rotation
        // following, custom gravity, warping, grounding and stuck handling stay off only while
        // this runs.
        _body.DisableFollowPosition(0.2f, 10f);
        _body.DisableFollowRotation(0.2f, 10f);
        _body.DeactivateCustomGravity(0.2f);
        _body.WarpDisable(0.2f);
        if (_enemy.HasGrounded)
            _enemy.Grounded.GroundedDisable(0.2f);
        if (_enemy.HasJump)
            _enemy.Jump.StuckDisable(0.2f);

        // The overrides above are still renewed for a kinematic body, but no force is applied.
        if (rb.isKinematic)
            return;

        float dt = Time.fixedDeltaTime;

        // Roll eases towards 180° at 160° per second, so turning upside down takes about 1.1 s.
        _lurkRoll = Mathf.MoveTowards(_lurkRoll, 180f, 160f * dt);

        // Face the gaze target when there is one.
        Vector3 face = rb.transform.forward;
        // He faces the gaze target's horizontal direction when it is more than 0.2 m away, and
        // keeps his current forward otherwise.
        if (_gazeTarget != null)
        {
            Vector3 d = _gazeTarget.transform.position - rb.position;
            d.y = 0f;
            if (d.sqrMagnitude > 0.04f)
                face = d;
        }
        face.y = 0f;
        if (face.sqrMagnitude < 0.0001f)
            face = Vector3.forward;

        // Yaw first, then roll about the forward axis.
        Quaternion target = Quaternion.LookRotation(face.normalized, Vector3.up)
                          * Quaternion.Euler(0f, 0f, _lurkRoll);
        (target * Quaternion.Inverse(rb.rotation)).ToAngleAxis(out float angle, out Vector3 axis);
        // ToAngleAxis gives 0–360°; folding the angle to ±180° makes him turn the short way.
        if (angle > 180f)
            angle -= 360f;
        // Desired spin is 18 times the angle error in radians, capped at 2.79 rad/s (160°/s). A
        // NaN axis from a zero rotation gives no spin.
        Vector3 spin = Mathf.Abs(angle) < 0.001f || float.IsNaN(axis.x)
            ? Vector3.zero
            : Vector3.ClampMagnitude(axis * (angle * Mathf.Deg2Rad * 18f), 2.7925267f);
        // The torque closes the gap to that spin at a rate of 24, limited to 160 rad/s².
        rb.AddTorque(Vector3.ClampMagnitude((spin - rb.angularVelocity) * 24f, 160f), ForceMode.Acceleration);

        // During the climb the height target rises at 2.4 m/s.
        if (_lurk == LurkState.Climbing)
            _lurkClimbY = Mathf.MoveTowards(_lurkClimbY, _lurkHangY, 2.4f * dt);

        float wantY = _lurk == LurkState.Climbing ? _lurkClimbY : _lurkHangY;
        // Gravity is cancelled when the body uses it, so only the spring below sets his height.
        if (rb.useGravity)
            rb.AddForce(-Physics.gravity, ForceMode.Acceleration);
        // A spring of 100 with damping 20, capped at 80 m/s². For example, being 0.5 m low and
        // still gives 50 m/s² upward.
        rb.AddForce(Vector3.up * Mathf.Clamp(
            (wantY - rb.position.y) * 100f - rb.linearVelocity.y * 20f, -80f, 80f), ForceMode.Acceleration);

        // Pulled under the spot sideways, damped so he settles rather than swinging.
        Vector3 into = _lurkCeiling - rb.position;
        into.y = 0f;
        Vector3 across = rb.linearVelocity;
        across.y = 0f;
        // A sideways spring of 30 with damping 10, capped at 40 m/s², keeps him under the ceiling
        // point.
        rb.AddForce(Vector3.ClampMagnitude(into * 30f - across * 10f, 40f), ForceMode.Acceleration);

        // Up and upside down: he is hanging.
        if (_lurk == LurkState.Climbing
            && Mathf.Abs(rb.position.y - _lurkHangY) < 0.08f
            && Vector3.Dot(rb.transform.up, Vector3.down) > 0.94f)
        {
            // Within 8 cm of the hang height and with his up within about 20° of straight down, he
            // counts as hanging. The first player check then waits 1.5 s and the first moan 10–18
            // s.
            _lurk = LurkState.Hanging;
            _lurkCheckTimer = 1.5f;
            _lurkSoundTimer = UnityEngine.Random.Range(10f, 18f);
        }
    }

    /// <summary>
    /// A floor spot, and the flat ceiling above it. Once the last extraction is done, spots
    /// on the players' way back to the truck are tried first.
    /// </summary>
    bool FindLurkSpot(out Vector3 floor, out Vector3 ceiling, out string room, out RoomVolume volume)
    {
        // The out values are set first so every failed return has defined outputs.
        floor = ceiling = Vector3.zero;
        room = "?";
        volume = null;

        List<LevelPoint> points = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;
        if (points == null || points.Count == 0)
            return false;

        // After the final extraction, spots near the players' routes to the truck come first. If
        // none fits, the ordinary search runs.
        if (FinalExtraction && BuildRoute() && PickSpot(points, onRoute: true, out floor, out ceiling, out room, out volume))
            return true;

        return PickSpot(points, onRoute: false, out floor, out ceiling, out room, out volume);
    }

    /// <summary>Two sweeps: first in a room nobody is in, then in any room.</summary>
    bool PickSpot(List<LevelPoint> points, bool onRoute,
        out Vector3 floor, out Vector3 ceiling, out string room, out RoomVolume volume)
    {
        floor = ceiling = Vector3.zero;
        room = "?";
        volume = null;

        // Shuffled once and used for both passes, so each pass visits the points in the same
        // random order.
        List<int> indices = new List<int>(points.Count);
        for (int i = 0; i < points.Count; i++)
            indices.Add(i);
        HimUtil.Shuffle(indices);

        for (int pass = 0; pass < 2; pass++)
        {
            // Pass 0 also skips occupied rooms and asks for more distance: 14 m off route or 9 m
            // on route. Pass 1 asks for 7 m or 5 m.
            float minPlayerDistance = onRoute ? (pass == 0 ? 9f : 5f) : (pass == 0 ? HideMinDistance : 7f);

            foreach (int i in indices)
            {
                LevelPoint lp = points[i];
                if (lp == null)
                    continue;
                // Never the truck.
                if (lp.Room != null && lp.Room.Truck)
                    continue;
                // On the route search, a point must be within RouteWidth (3.5 m) of a route
                // segment unless it is in the start room.
                if (onRoute && !lp.inStartRoom && RouteDistance(lp.transform.position) > RouteWidth)
                    continue;

                // A coarse cut at 60% of the required distance; TrySpot checks the exact spot
                // against the full distance. For example, at 14 m required, points with a player
                // within 8.4 m are skipped here.
                NearestPlayer(lp.transform.position, out float near);
                if (near < minPlayerDistance * 0.6f)
                    continue;

                if (pass == 0 && Occupied(lp.Room))
                    continue;

                if (RandomCeilingIn(lp, minPlayerDistance, out floor, out ceiling))
                {
                    volume = lp.Room;
                    // Room name for reports, or the level point's own name when it has no room.
                    room = lp.Room != null ? lp.Room.name : lp.name;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>Whether a living player is in the room.</summary>
    static bool Occupied(RoomVolume room)
    {
        // A null room counts as empty.
        if (room == null)
            return false;
        List<PlayerAvatar> all = SemiFunc.PlayerGetList();
        if (all == null)
            return false;
        foreach (PlayerAvatar p in all)
            if (Alive(p) && p.RoomVolumeCheck != null && p.RoomVolumeCheck.CurrentRooms.Contains(room))
                return true;
        return false;
    }

    static BoxCollider[] BoxesOf(RoomVolume room)
    {
        // Looked up once per room, inactive boxes included, and cached until BeginLurk clears the
        // cache.
        if (!_roomBoxes.TryGetValue(room, out BoxCollider[] boxes) || boxes == null)
        {
            boxes = room.GetComponentsInChildren<BoxCollider>(true);
            _roomBoxes[room] = boxes;
        }
        return boxes;
    }

    static bool InsideRoom(RoomVolume room, Vector3 p)
    {
        foreach (BoxCollider box in BoxesOf(room))
        {
            if (box == null)
                continue;
            // The point is taken into the box's local space and compared with half its size, so
            // rotated boxes work. For example, a box of size (10,4,6) contains a local offset of
            // (4,1,-2.9).
            Vector3 local = box.transform.InverseTransformPoint(p) - box.center;
            Vector3 half = box.size * 0.5f;
            if (Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z)
                return true;
        }
        return false;
    }

    /// <summary>Random spots inside the point's own room first, so the pick cannot spill
    /// through the wall into a neighbour; the point itself is the fallback.</summary>
    bool RandomCeilingIn(LevelPoint lp, float minPlayerDistance, out Vector3 floor, out Vector3 ceiling)
    {
        floor = ceiling = Vector3.zero;
        Vector3 anchor = lp.transform.position;

        RoomVolume room = lp.Room;
        BoxCollider[] roomBoxes = room != null ? BoxesOf(room) : null;
        if (roomBoxes != null && roomBoxes.Length > 0)
        {
            // Up to 20 random samples, each in a random box of the room and kept within its middle
            // 90% horizontally.
            for (int tries = 0; tries < 20; tries++)
            {
                BoxCollider box = roomBoxes[UnityEngine.Random.Range(0, roomBoxes.Length)];
                if (box == null)
                    continue;

                Vector3 local = box.center + Vector3.Scale(box.size,
                    new Vector3(UnityEngine.Random.Range(-0.45f, 0.45f), 0f, UnityEngine.Random.Range(-0.45f, 0.45f)));
                Vector3 guess = box.transform.TransformPoint(local);
                // The height comes from the level point, so the navmesh snap searches on that
                // floor.
                guess.y = anchor.y;

                if (TrySpot(guess, anchor, room, minPlayerDistance, out floor, out ceiling))
                    return true;
            }
        }

        // The level point itself is the last try.
        return TrySpot(anchor, anchor, room, minPlayerDistance, out floor, out ceiling);
    }

    static bool TrySpot(Vector3 guess, Vector3 anchor, RoomVolume room, float minPlayerDistance,
        out Vector3 floor, out Vector3 ceiling)
    {
        floor = ceiling = Vector3.zero;

        // Snapped to the navmesh within 1.5 m and rejected if that lands more than 1.2 m above or
        // below the level point, that is, on another floor.
        if (!NavMesh.SamplePosition(guess, out NavMeshHit hit, 1.5f, NavMesh.AllAreas))
            return false;
        Vector3 point = hit.position;
        if (Mathf.Abs(point.y - anchor.y) > 1.2f)
            return false;

        // Half a metre above the floor point must still lie inside the room's boxes.
        if (room != null && !InsideRoom(room, point + Vector3.up * 0.5f))
            return false;

        // The full player-distance check, on the exact floor point.
        if (NearestPlayer(point, out float near) != null && near < minPlayerDistance)
            return false;

        if (!CeilingAbove(point, out float ceilingY))
            return false;

        // Room for his body just under the ceiling.
        if (Physics.CheckSphere(new Vector3(point.x, ceilingY - 0.9f, point.z), 0.5f, DefaultMask,
            QueryTriggerInteraction.Ignore))
            return false;

        floor = point;
        // The ceiling is stored at the floor point's x and z, which LurkPhysics pulls him under.
        ceiling = new Vector3(point.x, ceilingY, point.z);
        return true;
    }
    #endregion

    #region Final extraction

    /// <summary>
    /// How far from a route a level point may be and still count as on the way back.
    /// </summary>
    const float RouteWidth = 3.5f;

    /// <summary>
    /// One path object, reused for every route calculation.
    /// </summary>
    NavMeshPath _routePath;
    /// <summary>
    /// One corner array per living player who has a path to the truck.
    /// </summary>
    readonly List<Vector3[]> _routes = new List<Vector3[]>();

    /// <summary>
    /// True once every extraction point is done, or while the dev switch is on.
    /// </summary>
    static bool FinalExtraction =>
        DevFinalExtraction
        || (RoundDirector.instance != null && RoundDirector.instance.allExtractionPointsCompleted);

    /// <summary>Dev switch that makes the round read as if every extraction point were done.</summary>
    internal static bool DevFinalExtraction;

    /// <summary>Navmesh paths from every living player to the truck.</summary>
    bool BuildRoute()
    {
        // Cleared first, so a failed build leaves no stale routes behind.
        _routes.Clear();
        List<LevelPoint> points = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;
        if (points == null)
            return false;

        // The truck position is taken from the first level point in a truck room, or failing that,
        // from a point flagged as truck itself.
        Vector3? truck = null;
        foreach (LevelPoint lp in points)
        {
            if (lp != null && lp.Room != null && lp.Room.Truck)
            {
                truck = lp.transform.position;
                break;
            }
        }
        if (!truck.HasValue)
        {
            foreach (LevelPoint lp in points)
            {
                if (lp != null && lp.Truck)
                {
                    truck = lp.transform.position;
                    break;
                }
            }
        }
        if (!truck.HasValue)
            return false;

        List<PlayerAvatar> all = SemiFunc.PlayerGetList();
        if (all == null)
            return false;

        if (_routePath == null)
            _routePath = new NavMeshPath();

        foreach (PlayerAvatar p in all)
        {
            if (!Alive(p))
                continue;
            // Each path starts from the player's last navmesh position when it is known, that is,
            // non-zero, and otherwise from their transform.
            Vector3 from = p.LastNavmeshPosition != Vector3.zero ? p.LastNavmeshPosition : p.transform.position;
            // Partial paths are accepted; only invalid paths and paths with fewer than two corners
            // are dropped.
            if (NavMesh.CalculatePath(from, truck.Value, NavMesh.AllAreas, _routePath)
                && _routePath.status != NavMeshPathStatus.PathInvalid
                && _routePath.corners.Length >= 2)
                _routes.Add(_routePath.corners);
        }
        return _routes.Count > 0;
    }

    /// <summary>Distance from a point to the nearest segment of any route.</summary>
    float RouteDistance(Vector3 p)
    {
        // With no routes this returns float.MaxValue, so every point counts as off route.
        float best = float.MaxValue;
        foreach (Vector3[] corners in _routes)
        {
            for (int i = 0; i + 1 < corners.Length; i++)
            {
                Vector3 a = corners[i];
                Vector3 ab = corners[i + 1] - a;
                // Projects p onto the segment and clamps to its ends. For example, a = (0,0,0), b
                // = (10,0,0) and p = (4,0,3) give t = 0.4 and a distance of 3.
                float t = ab.sqrMagnitude > 0.0001f
                    ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude)
                    : 0f;
                float d = Vector3.Distance(p, a + ab * t);
                if (d < best)
                    best = d;
            }
        }
        return best;
    }

    /// <summary>
    /// A room counts as on the route if any of its level points is in the start room or within
    /// RouteWidth of a route.
    /// </summary>
    bool RoomOnRoute(RoomVolume room)
    {
        List<LevelPoint> points = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;
        if (points == null)
            return false;
        foreach (LevelPoint lp in points)
        {
            if (lp != null && lp.Room == room
                && (lp.inStartRoom || RouteDistance(lp.transform.position) <= RouteWidth))
                return true;
        }
        return false;
    }

    /// <summary>Once the last extraction is done, a lurker that is not on the way back moves
    /// to a spot that is.</summary>
    void CheckFinalExtraction()
    {
        // A one-shot per round: once it has run, it does nothing until the dev recheck resets the
        // flag.
        if (_finalRouteHandled || !FinalExtraction)
            return;
        _finalRouteHandled = true;

        // Only a lurker walking to, climbing or hanging at a spot can be moved. In other states
        // the one-shot is still spent.
        if (_lurk != LurkState.Relocating && _lurk != LurkState.Climbing && _lurk != LurkState.Hanging)
            return;

        if (!BuildRoute())
            return;

        // Already where the walk back passes, and nobody is there: stay.
        RoomVolume room = _lurkRoomVolume;
        // An unoccupied room on the route is kept as it is.
        if (room != null && RoomOnRoute(room) && !Occupied(room))
            return;

        List<LevelPoint> points = LevelGenerator.Instance.LevelPathPoints;
        // If no route spot is found, the current spot stays.
        if (!PickSpot(points, onRoute: true, out Vector3 floor, out Vector3 ceiling,
                out string roomName, out RoomVolume volume))
            return;

        // If he was already up there, he makes himself heard as he drops down to move.
        bool wasUp = _lurk == LurkState.Hanging || _lurk == LurkState.Climbing;

        // The new spot replaces the old one. Setting Relocating stops LurkPhysics holding him up,
        // so he comes down and walks from where he is.
        _lurkFloor = floor;
        _lurkCeiling = ceiling;
        _lurkRoom = roomName;
        _lurkRoomVolume = volume;
        _lurk = LurkState.Relocating;
        _lurkTimer = 0f;
        _lurkVictim = null;

        if (wasUp)
            HimAudio.PlayAll(BodyPosition, impact: true, volume: 0.9f, pitch: 0.6f, range: 60f);
    }

    /// <summary>Whether there is a flat ceiling of a usable height over the floor point, and where it is.</summary>
    static bool CeilingAbove(Vector3 floorPoint, out float ceilingY)
    {
        ceilingY = 0f;

        // Rays start 1.2 m above the floor and reach 6 m, so they see up to 7.2 m above it.
        Vector3 origin = floorPoint + Vector3.up * 1.2f;
        if (!CeilingRay(origin, out RaycastHit hit))
            return false;

        // Only ceilings 2.2 to 6 m above the floor are usable.
        float height = hit.point.y - floorPoint.y;
        if (height < 2.2f || height > 6f)
            return false;

        // Flat across his whole body, not just at the centre.
        Vector3[] corners =
        {
            new Vector3(0.45f, 0f, 0.45f),
            new Vector3(-0.45f, 0f, 0.45f),
            new Vector3(0.45f, 0f, -0.45f),
            new Vector3(-0.45f, 0f, -0.45f),
        };
        // Four more rays, 0.45 m out along each diagonal, must each hit a ceiling within 12 cm of
        // the centre's height.
        foreach (Vector3 offset in corners)
        {
            if (!CeilingRay(origin + offset, out RaycastHit cornerHit))
                return false;
            if (Mathf.Abs(cornerHit.point.y - hit.point.y) > 0.12f)
                return false;
        }

        ceilingY = hit.point.y;
        return true;
    }

    /// <summary>A static, downward-facing surface straight above, within 6 m.</summary>
    static bool CeilingRay(Vector3 origin, out RaycastHit hit)
    {
        hit = default;
        // Casts on the Default layer only, ignoring triggers.
        if (!Physics.Raycast(origin, Vector3.up, out hit, 6f, DefaultMask,
            QueryTriggerInteraction.Ignore))
            return false;
        // A hit with a rigidbody counts as loose and is refused.
        if (hit.rigidbody != null)
            return false;   // Something loose is no ceiling.
        // The surface normal must be within about 18° of straight down.
        return Vector3.Dot(hit.normal, Vector3.down) >= 0.95f;
    }

    static bool Alive(PlayerAvatar p) => p != null && !p.isDisabled && !p.deadSet;

    /// <summary>
    /// With no living player, the result is null and distance stays float.MaxValue. Callers that
    /// read only distance therefore pass their minimum-distance checks.
    /// </summary>
    static PlayerAvatar NearestPlayer(Vector3 from, out float distance)
    {
        distance = float.MaxValue;
        PlayerAvatar best = null;
        var all = SemiFunc.PlayerGetList();
        if (all == null)
            return null;

        foreach (PlayerAvatar p in all)
        {
            if (!Alive(p))
                continue;
            float d = Vector3.Distance(from, p.transform.position);
            // On equal distances the first player found is kept.
            if (d >= distance)
                continue;
            distance = d;
            best = p;
        }
        return best;
    }

    /// <summary>Is any player's eye within 30 m and in line of sight of a point?</summary>
    bool AnyPlayerSees(Vector3 point)
    {
        // Any living player whose eye is within 30 m and has a clear line counts; where they are
        // looking does not matter.
        var all = SemiFunc.PlayerGetList();
        if (all == null)
            return false;

        foreach (PlayerAvatar p in all)
        {
            if (!Alive(p))
                continue;

            Transform eye = p.localCamera != null ? p.localCamera.transform : null;
            Vector3 from = eye != null ? eye.position : p.transform.position + Vector3.up * 1.5f;

            if ((point - from).sqrMagnitude > 30f * 30f)
                continue;

            if (Visible(from, point, p))
                return true;
        }
        return false;
    }

    /// <summary>Line of sight through the level, ignoring him and any player.</summary>
    bool Visible(Vector3 from, Vector3 to, PlayerAvatar player)
    {
        // A line shorter than 1 cm counts as visible.
        Vector3 d = to - from;
        float length = d.magnitude;
        if (length < 0.01f)
            return true;

        // Uses the game's vision-obstruction mask and the shared 12-slot buffer. Hits are not
        // sorted, but any hit not skipped below blocks the line, so their order does not matter.
        int n = Physics.RaycastNonAlloc(from, d / length, _sightHits, length,
            SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            Collider c = _sightHits[i].collider;
            if (c == null || c.transform.IsChildOf(transform))
                continue;
            if (player != null && c.transform.IsChildOf(player.transform))
                continue;
            // Any player or ragdoll part is skipped, not only the given player's, so people never
            // block each other's sight.
            if (c.GetComponentInParent<PlayerAvatar>() != null || c.GetComponentInParent<PlayerTumble>() != null)
                continue;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Shared by Visible and SightBlocker.
    /// </summary>
    static readonly RaycastHit[] _sightHits = new RaycastHit[12];

    /// <summary>Dev console: one line on the lurk state, measured from the local player.</summary>
    internal string LurkReport()
    {
        // Reports off, and notes when the last extraction is done.
        if (_lurk == LurkState.None)
            return FinalExtraction ? "lurk: off (last extraction done)" : "lurk: off";

        PlayerAvatar localPlayer = PlayerAvatar.instance;
        string sight = "-";
        if (localPlayer != null)
        {
            Vector3 d = localPlayer.transform.position - BodyPosition;
            d.y = 0f;
            sight = $"{Vector3.Distance(BodyPosition, localPlayer.transform.position):F1} m from you " +
                    $"({d.magnitude:F1} m sideways; drops within {DropRadius}), " +
                    "sight: " + SightBlocker(BodyPosition - Vector3.up * 0.8f,
                        localPlayer.transform.position + Vector3.up, localPlayer);
        }
        // Answering on-route rebuilds the routes, which replaces the ones the spot search uses.
        string routeNote = FinalExtraction
            ? (_lurkRoomVolume != null && BuildRoute() && RoomOnRoute(_lurkRoomVolume)
                ? " [on the way back]" : " [NOT on the way back]")
            : "";
        return $"lurk: {_lurk} in '{_lurkRoom}'{routeNote}  ceiling y={_lurkCeiling.y:F1} hang y={_lurkHangY:F1} " +
               $"body y={BodyPosition.y:F1}  {sight}  victim={(_lurkVictim != null ? _lurkVictim.playerName : "-")}  " +
               $"hits={_hitsLanded}";
    }

    /// <summary>Diagnostic twin of Visible(): names the collider the line of sight is stopped by.</summary>
    string SightBlocker(Vector3 from, Vector3 to, PlayerAvatar player)
    {
        Vector3 d = to - from;
        float length = d.magnitude;
        if (length < 0.01f)
            return "clear";
        int n = Physics.RaycastNonAlloc(from, d / length, _sightHits, length,
            SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            Collider c = _sightHits[i].collider;
            if (c == null || c.transform.IsChildOf(transform))
                continue;
            if (player != null && c.transform.IsChildOf(player.transform))
                continue;
            if (c.GetComponentInParent<PlayerAvatar>() != null || c.GetComponentInParent<PlayerTumble>() != null)
                continue;
            // Names the first hit that is not skipped, in buffer order, which need not be the
            // nearest.
            return "blocked by '" + c.name + "' (layer " + LayerMask.LayerToName(c.gameObject.layer) + ")";
        }
        return "clear";
    }
    #endregion

    #region Skin

    EnemyParent _parent;
    Enemy _enemy;
    EnemyUpscream _upscream;
    EnemyHealth _health;
    EnemyNavMeshAgent _nav;
    EnemyRigidbody _body;
    Animator _animator;
    PlayerAvatar _target;
    /// <summary>
    /// Network view id of the player he came for, used to find them when Initialise did not pass
    /// the player.
    /// </summary>
    int _targetViewId;
    /// <summary>
    /// Whether that player is on this client. It decides the vignette, the in-head arrival scream
    /// and HoldTheGaze.
    /// </summary>
    bool _targetIsLocal;
    Transform _loomHead;
    Transform _loomJaw;
    /// <summary>
    /// The jaw's rotation when grafted; every jaw pose is applied on top of it.
    /// </summary>
    Quaternion _jawRest = Quaternion.identity;
    /// <summary>
    /// Countdown between skin attempts.
    /// </summary>
    float _skinRetryTimer;
    /// <summary>
    /// Failed skin attempts so far; the skin gives up at 12.
    /// </summary>
    int _skinRetries;
    /// <summary>
    /// Countdown between fur visibility checks.
    /// </summary>
    float _furGateTimer;
    AudioSource _screamSource;
    GameObject _vignette;
    DoorBreacher _doors;
    /// <summary>
    /// Read once in Start. Only the master runs AI, lurking, dragging and departure.
    /// </summary>
    bool _isMaster;
    /// <summary>
    /// Set at the end of Start; the three update methods do nothing before then.
    /// </summary>
    bool _initialised;
    /// <summary>
    /// Set by Depart and OnDestroy. The coroutines check it to stop.
    /// </summary>
    bool _finished;

    readonly MonsterSkin _skin = new MonsterSkin();
    readonly List<Renderer> _skinnable = new List<Renderer>();
    readonly List<Renderer> _headRenderers = new List<Renderer>();
    /// <summary>
    /// Renderers whose lower-case name contains any of these words are left out of the skin.
    /// </summary>
    static readonly string[] SkipKeywords = { "eye", "screen", "monitor", "canvas", "tv" };

    /// <summary>
    /// Set by each Start and cleared in OnDestroy only if it still points at this instance. The
    /// static network handlers act through it.
    /// </summary>
    internal static UpscreamEnhancer Current { get; private set; }

    internal void RegrowFur() => _skin.RegrowBristles();

    /// <summary>True while he is held still for the dev tools.</summary>
    internal bool Statue { get; private set; }

    /// <summary>Read once in Start: the next spawn comes up as a statue. Cleared after each spawn.</summary>
    internal static bool SpawnAsStatue;

    /// <summary>Forces the fur on or off; unset, it shows only when the camera is near.</summary>
    internal static bool? FurOverride;

    /// <summary>
    /// Called with the spawn data before Start, which falls back to GetComponent and a view id
    /// lookup for anything not supplied.
    /// </summary>
    internal void Initialise(EnemyParent parent, int targetViewId, PlayerAvatar target)
    {
        _parent = parent;
        _targetViewId = targetViewId;
        BindTarget(target);
    }

    void BindTarget(PlayerAvatar target)
    {
        _target = target;
        _targetIsLocal = target != null && target.isLocal;
    }

    void Start()
    {
        if (_parent == null)
            _parent = GetComponent<EnemyParent>();
        if (_parent == null)
        {
            // Without a parent the component disables itself, so none of the update methods run.
            enabled = false;
            return;
        }

        _isMaster = SemiFunc.IsMasterClientOrSingleplayer();
        // No chase grab during the first 6 s after spawning.
        _chaseGrabReadyAt = Time.time + 6f;

        // A view id lookup runs in the background when no player reference was given.
        if (_target == null)
            HimRunner.Run(ResolveTarget());

        // References are cached before anything uses them.
        CacheReferences();
        Rename();
        ForceAwake();
        // The head is grafted before renderers are collected, so the grafted head's renderers end
        // up in the head list.
        GraftLoomHead();
        CollectSkinnableRenderers();
        AddFaceLight();
        ConfigureCombat();
        // Audio is retried in a coroutine, since the sound sources may not exist yet.
        HimRunner.Run(ConfigureAudio());
        // ResolveTarget may already have built it, when the target was found on its first step.
        if (_targetIsLocal && _vignette == null)
            BuildVignette();
        // StartCustomScream reads SpawnAsStatue, so it must run before the flag is cleared below.
        StartCustomScream();

        // Grows the whole enemy, grafted head included, by 35%.
        transform.localScale *= 1.35f;

        if (_isMaster)
        {
            if (_enemy != null)
            {
                // Door handling exists only on the master, since only the master steers him.
                _doors = new DoorBreacher(_enemy, _nav);
                _doors.HidingSpotOpened = OnHidingSpotOpened;
            }
            else
            {
                HimPlugin.Log.Warning("[Him] No Enemy component; he cannot open doors.");
            }
            HimRunner.Run(KeepSpawned());
            HimRunner.Run(LeaveAfter(HimConfig.HuntDuration.Value));
        }

        // The statue request is honoured only on the master, and is cleared on every client.
        if (_isMaster && SpawnAsStatue)
            Statue = true;
        SpawnAsStatue = false;

        // Current is set last, once everything it exposes is ready.
        Current = this;
        _initialised = true;
    }

    IEnumerator ResolveTarget()
    {
        // Polls the player list every frame for up to 5 s.
        for (float t = 0f; t < 5f && _target == null; t += Time.deltaTime)
        {
            if (this == null || _finished)
                yield break;

            BindTarget(HimUtil.FindPlayerByViewId(_targetViewId));
            if (_target != null)
            {
                if (_targetIsLocal)
                    BuildVignette();
                yield break;
            }
            yield return null;
        }

        if (this != null && _target == null)
            HimPlugin.Log.Warning($"[Him] Could not resolve the carrier (view {_targetViewId}); he has nobody to hunt.");
    }

    void CacheReferences()
    {
        // Prefers the parent's and the enemy's own references, and falls back to child searches
        // that include inactive objects.
        _enemy = _parent.Enemy != null ? _parent.Enemy : GetComponentInChildren<Enemy>(true);
        _upscream = GetComponentInChildren<EnemyUpscream>(true);
        _health = _enemy != null ? _enemy.Health : GetComponentInChildren<EnemyHealth>(true);
        _nav = _enemy != null ? _enemy.NavMeshAgent : GetComponentInChildren<EnemyNavMeshAgent>(true);
        _body = _enemy != null ? _enemy.Rigidbody : GetComponentInChildren<EnemyRigidbody>(true);
        _animator = _upscream != null && _upscream.upscreamAnim != null ? _upscream.upscreamAnim.animator : null;

        if (_upscream == null)
            HimPlugin.Log.Warning("[Him] The spawned enemy is not an Upscream; behaviour overrides will not apply.");
    }

    void Rename()
    {
        // Renames the parent, its object and every physics grab object under it.
        _parent.enemyName = "Him";
        _parent.gameObject.name = "Him";
        foreach (PhysGrabObject grab in _parent.GetComponentsInChildren<PhysGrabObject>(true))
            grab.gameObject.name = "Him";
    }

    /// <summary>Keeps the parent from despawning him for as long as he is here.</summary>
    IEnumerator KeepSpawned()
    {
        // Until the parent reports itself spawned, its despawn timer is held at zero, for up to 10
        // s.
        float waited = 0f;
        while (waited < 10f)
        {
            if (this == null || _finished || _parent == null)
                yield break;
            if (_parent.Spawned)
                break;
            _parent.DespawnedTimer = 0f;
            waited += Time.deltaTime;
            yield return null;
        }

        // Then, once a second, leaving is cancelled and the spawned timer is pushed far out, for
        // as long as he exists.
        while (!_finished && this != null && _parent != null)
        {
            _parent.forceLeave = false;
            _parent.SpawnedTimer = 9999f;
            _parent.SpawnedTimerPause(9999f);
            yield return new WaitForSeconds(1f);
        }
    }

    void ForceAwake()
    {
        // Marks the parent spawned, shows its object and puts the enemy through its spawn.
        _parent.Spawned = true;
        if (_parent.EnableObject != null)
            _parent.EnableObject.SetActive(true);
        if (_enemy == null)
            return;
        _enemy.CurrentState = EnemyState.Spawn;
        _enemy.Spawn();
    }

    void CollectSkinnableRenderers()
    {
        _skinnable.Clear();
        _headRenderers.Clear();

        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
        {
            // Particle renderers are never skinned.
            if (r is ParticleSystemRenderer)
                continue;

            string lower = r.gameObject.name.ToLowerInvariant();
            bool skip = false;
            foreach (string keyword in SkipKeywords)
            {
                if (lower.Contains(keyword))
                {
                    skip = true;
                    break;
                }
            }
            if (skip)
                continue;

            // Renderers inside the grafted head go to the head list. The original head mesh,
            // matched by name, goes into neither list.
            if (_loomHead != null && r.transform.IsChildOf(_loomHead))
                _headRenderers.Add(r);
            else if (!lower.Contains("upscream_head"))
                _skinnable.Add(r);
        }
    }

    void TryApplySkin()
    {
        // Once applied, only the fur visibility check runs.
        if (_skin.Applied)
        {
            GateFur();
            return;
        }

        _skinRetryTimer -= Time.deltaTime;
        if (_skinRetryTimer > 0f)
            return;
        // Retries every 0.5 s. After 12 failures, about 6 s, it gives up and keeps the original
        // look.
        _skinRetryTimer = 0.5f;

        _skin.Apply(_health, _skinnable, _headRenderers);
        if (!_skin.Applied && ++_skinRetries >= 12)
        {
            _skin.MarkGivenUp();
            HimPlugin.Log.Warning("[Him] Fur bundle never finished loading; he is wearing his own skin.");
        }
    }

    /// <summary>Fur only when the camera is within 20 m, and never for the player he is holding.</summary>
    void GateFur()
    {
        // Checked twice a second.
        _furGateTimer -= Time.deltaTime;
        if (_furGateTimer > 0f)
            return;
        _furGateTimer = 0.5f;

        Camera cam = Camera.main;
        if (cam == null)
            return;

        bool near = (cam.transform.position - BodyPosition).sqrMagnitude < 20f * 20f;
        bool heldLocally = _grabVisualVictim != null && _grabVisualVictim.isLocal;
        // FurOverride, when set, wins over distance. A locally held player sees no fur either way.
        _skin.SetFurVisible(!heldLocally && (FurOverride ?? near));
    }

    void AddFaceLight()
    {
        // Every existing light under him is switched off.
        foreach (Light existing in GetComponentsInChildren<Light>(true))
            existing.enabled = false;

        Transform head = transform;
        // The light goes on the first transform whose name contains "head", or on the root if none
        // does.
        foreach (Transform t in GetComponentsInChildren<Transform>(true))
        {
            if (t.name.ToLowerInvariant().Contains("head"))
            {
                head = t;
                break;
            }
        }

        GameObject go = new GameObject("HimFaceLight");
        go.transform.SetParent(head, false);
        go.transform.localPosition = new Vector3(0f, 0.2f, 0.3f);
        Light light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = 8f;
        light.intensity = 0.6f;
        light.color = new Color(0.8f, 0.9f, 1f);
    }

    /// <summary>Replaces his head with the staged one, keeping its particles, and finds its jaw.</summary>
    void GraftLoomHead()
    {
        // The head is attached to the first transform whose name contains "head" or "neck", or to
        // the root if none does.
        Transform anchor = transform;
        foreach (Transform t in GetComponentsInChildren<Transform>(true))
        {
            string lower = t.name.ToLowerInvariant();
            if (lower.Contains("head") || lower.Contains("neck"))
            {
                anchor = t;
                break;
            }
        }

        // A staged head is used when one is ready; otherwise pieces are extracted on the spot.
        GameObject staged = HuntDirector.TakeStagedHead();
        if (staged == null)
            staged = HuntDirector.ExtractLoomPieces();
        if (staged == null)
        {
            HimPlugin.Log.Warning("[Him] Loom head unavailable; keeping the original head.");
            return;
        }

        Transform head = null;
        Transform particles = null;
        foreach (Transform t in staged.GetComponentsInChildren<Transform>(true))
        {
            // "Head ANIM" is matched anywhere in the name. The particles root is taken only as a
            // direct child of the staged container.
            if (t.name.Contains("Head ANIM"))
                head = t;
            else if (t.name == "Particles" && t.parent == staged.transform)
                particles = t;
        }

        if (head == null)
        {
            HimPlugin.Log.Warning("[Him] Staged head container is missing 'Head ANIM'; keeping the original head.");
            Destroy(staged);
            return;
        }

        // Hide his own head and eyes.
        foreach (Renderer r in anchor.GetComponentsInChildren<Renderer>(true))
        {
            string lower = r.gameObject.name.ToLowerInvariant();
            // Matching renderers are disabled and their meshes cleared.
            if (lower.Contains("upscream_head") || lower.Contains("eye_"))
            {
                r.enabled = false;
                MeshFilter filter = r.GetComponent<MeshFilter>();
                if (filter != null)
                    filter.sharedMesh = null;
            }
        }

        // The staged world scale is captured before reparenting and divided by the anchor's world
        // scale, so the head keeps its staged size, then shrinks to 81%. An anchor axis of zero
        // scale gives a factor of 1.
        Vector3 scale = head.lossyScale;
        head.SetParent(anchor, true);
        head.localPosition = Vector3.zero;
        head.localRotation = Quaternion.identity;
        head.localScale = new Vector3(
            SafeDiv(scale.x, anchor.lossyScale.x),
            SafeDiv(scale.y, anchor.lossyScale.y),
            SafeDiv(scale.z, anchor.lossyScale.z)) * 0.81f;

        if (particles != null)
        {
            particles.SetParent(anchor, true);
            particles.localPosition = Vector3.zero;
            particles.localRotation = Quaternion.identity;
        }

        // The head's animators are removed, leaving its transforms to the code in this class.
        foreach (Animator animator in head.GetComponentsInChildren<Animator>(true))
            Destroy(animator);

        foreach (Transform t in head.GetComponentsInChildren<Transform>(true))
        {
            // Bones scaled to almost nothing, under 0.1 in length, are reset to unit scale.
            if (t.localScale.sqrMagnitude < 0.01f)
                t.localScale = Vector3.one;

            string lower = t.name.ToLowerInvariant();
            // The first transform with "jaw" in its name and not "particle" is taken. One whose
            // name also contains "anim" replaces a pick that lacks it.
            if (lower.Contains("jaw") && !lower.Contains("particle")
                && (_loomJaw == null
                    || (lower.Contains("anim") && !_loomJaw.name.ToLowerInvariant().Contains("anim"))))
            {
                _loomJaw = t;
                _jawRest = t.localRotation;
            }

            Renderer r = t.GetComponent<Renderer>();
            if (r != null)
                r.enabled = true;
        }

        head.gameObject.SetActive(true);
        if (particles != null)
        {
            particles.gameObject.SetActive(true);
            foreach (ParticleSystem ps in particles.GetComponentsInChildren<ParticleSystem>(true))
                ps.Play(true);
        }
        foreach (ParticleSystem ps in head.GetComponentsInChildren<ParticleSystem>(true))
            ps.Play(true);

        _loomHead = head;
        // The face axis is captured now that the head sits under its new parent.
        CaptureFaceAxis();
        // The staged container is destroyed once its parts have been moved out of it.
        Destroy(staged);
    }

    /// <summary>
    /// Returns 1 instead of dividing by a near-zero value.
    /// </summary>
    static float SafeDiv(float a, float b) => Mathf.Approximately(b, 0f) ? 1f : a / b;

    void ConfigureCombat()
    {
        if (_health != null)
        {
            // Health comes from the config, and impact and object hits no longer hurt him.
            _health.health = HimConfig.MonsterHealth.Value;
            _health.healthCurrent = HimConfig.MonsterHealth.Value;
            _health.impactHurt = false;
            _health.objectHurt = false;
            _health.objectHurtStun = false;
        }

        if (_enemy != null && _enemy.StateStunned != null)
        {
            // Stun is overridden for 9999 s, which outlasts any round.
            _enemy.StateStunned.OverrideDisable(9999f);
            _enemy.StateStunned.active = false;
        }

        if (_body != null)
        {
            // Chase follow speeds are only ever raised here.
            _body.positionSpeedChase = Mathf.Max(_body.positionSpeedChase, HimConfig.ChaseSpeed.Value * 0.5f);
            _body.rotationSpeedChase = Mathf.Max(_body.rotationSpeedChase, 4f);
        }

        // Looser, quicker springs on his pose.
        BotSystemSpringPoseAnimator springs = GetComponentInChildren<BotSystemSpringPoseAnimator>(true);
        if (springs != null)
        {
            // Spring speed × 1.4 within 5–80 and damping × 0.6 within 0.1–0.8. For example, 20 and
            // 0.5 become 28 and 0.3.
            springs.defaultSpringSpeed = Mathf.Clamp(springs.defaultSpringSpeed * 1.4f, 5f, 80f);
            springs.defaultSpringDamping = Mathf.Clamp(springs.defaultSpringDamping * 0.6f, 0.1f, 0.8f);
        }
    }

    IEnumerator ConfigureAudio()
    {
        // The sounds' sources may not exist yet; retry for a few seconds.
        float t = 0f;
        // Up to 16 attempts, 0.25 s apart.
        while (t < 4f)
        {
            if (this == null || _finished)
                yield break;
            if (ApplyAudioSettings())
                yield break;
            yield return new WaitForSeconds(0.25f);
            t += 0.25f;
        }
    }

    /// <summary>Quietens his footsteps and lowers, distorts and echoes his attack and hurt sounds.
    /// Returns true once every source was there to configure.</summary>
    bool ApplyAudioSettings()
    {
        // Nothing to configure counts as done, which ends the retries.
        if (_upscream == null)
            return true;
        EnemyUpscreamAnim anim = _upscream.upscreamAnim;
        if (anim == null)
            return true;

        // Footsteps are turned down to almost nothing.
        if (anim.stepSound != null)
        {
            anim.stepSound.Volume = 0.01f;
            anim.stepSound.VolumeDefault = 0.01f;
            if (anim.stepSound.Source != null)
                anim.stepSound.Source.volume = 0.01f;
        }

        bool bound = true;
        // Volume and pitch are rewritten on every attempt. The filters are added once per source,
        // using the distortion filter as the marker.
        foreach (Sound sound in new[] { anim.sfxAttackGlobal, anim.sfxAttackLocal, anim.hurtSound })
        {
            if (sound == null)
                continue;

            sound.Volume = 1f;
            sound.VolumeDefault = 1f;
            sound.VolumeRandom = 0f;
            sound.Pitch = 0.78f;
            sound.PitchDefault = 0.78f;

            AudioSource source = sound.Source;
            if (source == null)
            {
                // A sound without a source yet makes the whole attempt incomplete, so it is
                // retried.
                bound = false;
            }
            else
            {
                source.pitch = 0.78f;
                if (source.gameObject.GetComponent<AudioDistortionFilter>() == null)
                {
                    source.gameObject.AddComponent<AudioDistortionFilter>().distortionLevel = 0.85f;
                    source.gameObject.AddComponent<AudioReverbFilter>().reverbPreset =
                        AudioReverbPreset.Cave;
                }
            }
        }

        return bound;
    }

    /// <summary>
    /// The drop burst is the clip's last 5 s, fading in over 0.5 s and out over 1.6 s.
    /// </summary>
    const float BurstLength = 5f;
    const float BurstFadeIn = 0.5f;
    const float BurstFadeOut = 1.6f;
    /// <summary>
    /// Gains for the arrival scream: heard in the head of the player he came for, and in the world
    /// for everyone else.
    /// </summary>
    const float IntroGainInHead = 0.7f;
    const float IntroGainWorld = 0.85f;
    /// <summary>
    /// Gain for the looped scream and the burst.
    /// </summary>
    const float LoopGain = 0.8f;

    /// <summary>
    /// Looped scream level from 0 to 1, eased towards a target each frame.
    /// </summary>
    float _screamLevel;
    /// <summary>
    /// Set the first time he is seen upside down. After that the looped scream stays silent.
    /// </summary>
    bool _hungFromCeiling;
    float _burstStart;
    /// <summary>
    /// End time of the arrival scream, or -1 when none is playing.
    /// </summary>
    float _screamIntroUntil = -1f;
    /// <summary>
    /// End time of the drop burst, or -1 when none is playing.
    /// </summary>
    float _burstUntil = -1f;

    /// <summary>His own scream source. Unless he spawns as a statue, the whole clip plays once
    /// on arrival, in the head of the player he came for.</summary>
    void StartCustomScream()
    {
        // Created once, and only if the clip has loaded.
        if (_screamSource != null)
            return;
        if (CustomAudioLoader.ScreamClip == null)
            return;

        GameObject go = new GameObject("HimScream");
        go.transform.SetParent(transform, false);
        _screamSource = go.AddComponent<AudioSource>();
        _screamSource.clip = CustomAudioLoader.ScreamClip;
        // The defaults are for the loop: fully 3D, linear fall-off from 4 to 40 m, silent until
        // ScreamTick raises it.
        _screamSource.spatialBlend = 1f;
        _screamSource.minDistance = 4f;
        _screamSource.maxDistance = 40f;
        _screamSource.rolloffMode = AudioRolloffMode.Linear;
        _screamSource.dopplerLevel = 0f;
        _screamSource.loop = true;
        _screamSource.playOnAwake = false;
        _screamSource.volume = 0f;
        _screamSource.pitch = 0.85f;

        // Unless he spawns as a statue, the whole clip plays once from the start. It is fully 2D
        // for the local hunted player and 60% spatial up to 60 m for everyone else.
        if (!SpawnAsStatue)
        {
            _screamIntroUntil = Time.time + _screamSource.clip.length;
            _screamLevel = 1f;
            _screamSource.pitch = 1f;
            _screamSource.spatialBlend = _targetIsLocal ? 0f : 0.6f;
            _screamSource.maxDistance = 60f;
            _screamSource.volume = HimConfig.ScreamVolume.Value * (_targetIsLocal ? IntroGainInHead : IntroGainWorld);
            _screamSource.time = 0f;
            _screamSource.loop = false;
            _screamSource.Play();
        }
    }

    /// <summary>Plays the last seconds of the scream as a burst, when he drops from the ceiling.
    /// Skipped while the arrival scream is still playing.</summary>
    internal void PlayScreamTail()
    {
        if (_screamSource == null || _screamSource.clip == null)
            return;
        // Ignored while the arrival scream is still playing.
        if (_screamIntroUntil > 0f)
            return;
        AudioClip clip = _screamSource.clip;

        // For example, a 12 s clip starts at 12 - 5 - 0.05 = 6.95 s.
        float burst = Mathf.Min(BurstLength, clip.length);
        _screamSource.Stop();
        _screamSource.loop = false;
        _screamSource.pitch = 1f;
        _screamSource.spatialBlend = 1f;
        _screamSource.maxDistance = 40f;
        // Starts silent; BurstTick fades it in.
        _screamSource.volume = 0f;
        _screamSource.time = Mathf.Max(0f, clip.length - burst - 0.05f);
        _screamSource.Play();

        _burstStart = Time.time;
        _burstUntil = Time.time + burst;
    }

    /// <summary>
    /// Receiver for the burst network event, run on Current.
    /// </summary>
    internal static void ApplyScreamTail()
    {
        if (Current != null)
            Current.PlayScreamTail();
    }

    /// <summary>Fades the burst in and out, and puts the source back to looping afterwards.</summary>
    void BurstTick()
    {
        float elapsed = Time.time - _burstStart;
        float left = _burstUntil - Time.time;
        if (left <= 0f || _screamSource == null)
        {
            // When the burst ends, the source is returned to its silent looping setup.
            _burstUntil = -1f;
            if (_screamSource != null)
            {
                _screamSource.Stop();
                _screamSource.volume = 0f;
                _screamSource.loop = true;
                _screamSource.pitch = 0.85f;
            }
            return;
        }

        // The lesser of the fade-in and fade-out ramps, squared. For example, 0.25 s in gives 0.5²
        // = 0.25, and so does 0.8 s before the end.
        float gain = Mathf.Min(Mathf.Clamp01(elapsed / BurstFadeIn), Mathf.Clamp01(left / BurstFadeOut));
        _screamSource.volume = gain * gain * HimConfig.ScreamVolume.Value * LoopGain;
    }

    /// <summary>The looped scream follows his state: loud while he closes on and attacks a player,
    /// and silent for good once he has hung from a ceiling.</summary>
    void ScreamTick()
    {
        if (_screamSource == null)
            return;

        // During the arrival scream the source only follows his body.
        if (_screamIntroUntil > 0f)
        {
            if (_body != null)
                _screamSource.transform.position = BodyPosition;
            if (Time.time < _screamIntroUntil)
                return;

            // After the intro, the source switches to its looped setup at full level, which then
            // eases towards the state's target.
            _screamIntroUntil = -1f;
            _screamSource.loop = true;
            _screamSource.spatialBlend = 1f;
            _screamSource.maxDistance = 40f;
            _screamSource.pitch = 0.85f;
            _screamLevel = 1f;
        }

        if (_body != null)
            _screamSource.transform.position = BodyPosition;

        // The latch is set here, before the burst check, so the drop burst still plays after he
        // has hung.
        if (_body != null && _body.transform.up.y < -0.6f)
            _hungFromCeiling = true;

        if (_burstUntil > 0f)
        {
            BurstTick();
            return;
        }

        if (_hungFromCeiling)
        {
            if (_screamSource.isPlaying)
                _screamSource.Pause();
            _screamSource.volume = 0f;
            _screamLevel = 0f;
            return;
        }

        float targetLevel = 0f;
        float targetPitch = 0.85f;
        bool live = _parent != null && _parent.Spawned && _body != null;
        // Nearly on his side or worse (up.y below 0.2) silences the state-driven level.
        bool tipped = _body != null && _body.transform.up.y < 0.2f;

        if (live && !tipped && _upscream != null)
        {
            EnemyUpscream.State state = _upscream.currentState;
            // Noticing a player gives 0.7; going for them or attacking gives full level.
            if (state == EnemyUpscream.State.PlayerNotice)
                targetLevel = 0.7f;
            else if (state == EnemyUpscream.State.GoToPlayer || state == EnemyUpscream.State.Attack)
                targetLevel = 1f;
        }

        // While holding, the scream is full and high for the first 1.8 s, then at least 0.55 at a
        // lower pitch.
        if (live && _grabVisualVictim != null)
        {
            // Full and high as he takes hold, then a lower, quieter scream while he carries.
            if (Time.time - _grabVisualSince < 1.8f)
            {
                targetLevel = 1f;
                targetPitch = 0.9f;
            }
            else
            {
                targetLevel = Mathf.Max(targetLevel, 0.55f);
                targetPitch = 0.7f;
            }
        }

        float dt = Time.deltaTime;
        // The level rises quickly, 6 per second, and falls slowly, 0.7 per second, so going from 1
        // to 0 takes about 1.4 s.
        _screamLevel = Mathf.MoveTowards(_screamLevel, targetLevel, dt * (targetLevel > _screamLevel ? 6f : 0.7f));
        // Pitch glides at 0.5 per second towards its target.
        _screamSource.pitch = Mathf.MoveTowards(_screamSource.pitch, targetPitch, dt * 0.5f);

        if (_body != null)
            _screamSource.transform.position = BodyPosition;

        if (_screamLevel <= 0.001f)
        {
            // Paused while silent; the restart below picks a random point in the clip.
            if (_screamSource.isPlaying)
                _screamSource.Pause();
            _screamSource.volume = 0f;
            return;
        }

        _screamSource.volume = _screamLevel * HimConfig.ScreamVolume.Value * LoopGain;

        if (!_screamSource.isPlaying)
        {
            // Restarts at a random point within the first 90% of the clip.
            if (_screamSource.clip != null)
                _screamSource.time = UnityEngine.Random.Range(0f, _screamSource.clip.length * 0.9f);
            _screamSource.Play();
        }
    }

    /// <summary>A screen-wide dimming for the player he came for.</summary>
    void BuildVignette()
    {
        // A full-screen overlay at sort order 9998 with a 45% black image that ignores raycasts.
        // It lasts until OnDestroy.
        _vignette = new GameObject("HimDarkness");
        Canvas canvas = _vignette.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 9998;

        GameObject child = new GameObject("Dim");
        child.transform.SetParent(_vignette.transform, false);

        UnityEngine.UI.RawImage image = child.AddComponent<UnityEngine.UI.RawImage>();
        image.color = new Color(0f, 0f, 0f, 0.45f);
        image.raycastTarget = false;

        RectTransform rect = image.rectTransform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    internal void LogSkinDiagnostics() => _skin.LogDiagnostics();

    #endregion

    #region AI

    /// <summary>
    /// Two attacks end an ordinary hunt; one attack ends a hunt that follows a drop.
    /// </summary>
    const int HuntHits = 2;
    const int LurkHits = 1;

    /// <summary>
    /// Countdown to the next freeze renewal while a statue.
    /// </summary>
    float _statueRefresh;
    /// <summary>
    /// Countdown between shove checks, every 0.5 s.
    /// </summary>
    float _shoveTimer;
    /// <summary>
    /// The body shoved most recently, kept so repeated pushes on it alternate sides.
    /// </summary>
    GameObject _lastShoved;
    int _shoveAttempts;
    /// <summary>
    /// The state seen last frame, used to detect entering and leaving Attack.
    /// </summary>
    EnemyUpscream.State _previousState;
    int _hitsLanded;
    bool _retreating;
    float _retreatTimer;
    Vector3 _retreatPoint;
    bool _retreatSoundPlayed;
    Vector3 _lastPosition;
    float _smoothedSpeed;
    /// <summary>
    /// Time before which no chase grab is tried.
    /// </summary>
    float _chaseGrabReadyAt;
    /// <summary>
    /// Per-instance buffer for the shove overlap.
    /// </summary>
    readonly Collider[] _overlap = new Collider[24];

    /// <summary>
    /// Runs on every client and handles only visuals and sound.
    /// </summary>
    void Update()
    {
        if (!_initialised || _finished)
            return;

        TryApplySkin();
        AnimateHead();
        GazeTick();
        AnimateLegs();
        HoldTheGaze();
        ScreamTick();
    }

    void LateUpdate()
    {
        if (!_initialised || _finished)
            return;

        // The leg wrap and grab head run after animation, on every client, and blend the grab pose
        // over what Update set.
        LegWrapTick();

        if (!_isMaster)
            return;

        // The order sets priority: statue, then lurk, then an active drag, then the ordinary
        // chase.
        if (Statue)
        {
            HoldStatue();
            return;
        }

        if (TickLurk())
            return;

        if (Dragging)
            return;

        DriveAI();
    }

    void FixedUpdate()
    {
        if (!_initialised || _finished || !_isMaster)
            return;

        // Both methods return early unless their state is active.
        LurkPhysics();
        DragPhysics();
    }

    /// <summary>
    /// The states in which he screams.
    /// </summary>
    bool IsScreaming => _upscream != null
        && (_upscream.currentState == EnemyUpscream.State.Attack
            || _upscream.currentState == EnemyUpscream.State.PlayerNotice
            || _upscream.currentState == EnemyUpscream.State.GoToPlayer);

    /// <summary>A violent shake of head and jaw while he screams, a slow sway otherwise.</summary>
    void AnimateHead()
    {
        float t = Time.time;

        if (_loomHead != null)
        {
            // While screaming: a fast shake of head and jaw with random jitter, eased in at a rate
            // of 20.
            if (IsScreaming)
            {
                Quaternion shake = Quaternion.Euler(
                    Mathf.Sin(t * 45f) * 12f,
                    Mathf.Cos(t * 35f) * 10f,
                    Mathf.Sin(t * 8f) * 18f + Mathf.Sin(t * 50f) * 8f);
                _loomHead.localRotation = Quaternion.Lerp(_loomHead.localRotation, shake, Time.deltaTime * 20f);
                _loomHead.localPosition = Vector3.Lerp(_loomHead.localPosition,
                    new Vector3(
                        UnityEngine.Random.Range(-0.03f, 0.03f),
                        UnityEngine.Random.Range(-0.03f, 0.03f),
                        UnityEngine.Random.Range(-0.03f, 0.03f)),
                    Time.deltaTime * 20f);
            }
            else
            {
                // Otherwise a slow sway, eased in at a rate of 4.5.
                Quaternion sway = Quaternion.Euler(
                    Mathf.Sin(t * 2.2f) * 6.5f + Mathf.Cos(t * 1.1f) * 3f,
                    Mathf.Cos(t * 1.3f) * 8f,
                    Mathf.Sin(t * 1.1f) * 9.5f);
                _loomHead.localRotation = Quaternion.Lerp(_loomHead.localRotation, sway, Time.deltaTime * 4.5f);
                _loomHead.localPosition = Vector3.Lerp(_loomHead.localPosition,
                    new Vector3(
                        Mathf.Sin(t * 2.2f) * 0.05f,
                        (Mathf.Cos(t * 4.4f) - 1f) * 0.02f,
                        Mathf.Cos(t * 2.2f) * 0.03f),
                    Time.deltaTime * 4.5f);
            }
        }

        if (_loomJaw != null)
        {
            // The jaw is held at -42° from rest when not screaming.
            Quaternion jaw = IsScreaming
                ? _jawRest * Quaternion.Euler(28f + Mathf.Sin(t * 45f) * 10f, Mathf.Cos(t * 45f) * 10f, 0f)
                : _jawRest * Quaternion.Euler(-42f, 0f, 0f);
            _loomJaw.localRotation = Quaternion.Lerp(_loomJaw.localRotation, jaw,
                Time.deltaTime * (IsScreaming ? 18f : 8f));
        }
    }

    /// <summary>Up close in an attack, the player he came for cannot look away from his face.</summary>
    void HoldTheGaze()
    {
        // Only for the player he came for, on their own client, while he attacks within 1.6 m.
        if (!_targetIsLocal || _target == null || _enemy == null)
            return;
        if (_upscream == null || _upscream.currentState != EnemyUpscream.State.Attack)
            return;
        if (Vector3.Distance(_enemy.transform.position, _target.transform.position) >= 1.6f)
            return;

        Vector3 face = (_loomHead != null ? _loomHead : _enemy.transform).position + Vector3.down * 0.08f;
        if (CameraAim.Instance != null)
            CameraAim.Instance.AimTargetSet(face, 0.1f, 45f, gameObject, 100);
        if (PlayerController.instance != null)
            PlayerController.instance.OverrideDisableTurn(0.15f, false);
    }

    /// <summary>Keeps him on his target: the state is held on going for the player, except while
    /// a door holds him up or he is retreating.</summary>
    void DriveAI()
    {
        if (_upscream == null || _enemy == null || _target == null)
            return;

        // The target is reasserted every frame on both his own AI and the enemy, so the game's own
        // choice of player does not stick.
        _upscream.targetPlayer = _target;
        if (_upscream.enemy != null)
        {
            _upscream.enemy.TargetPlayerAvatar = _target;
            _upscream.enemy.TargetPlayerViewID = HimUtil.ViewIdOf(_target);
        }
        _upscream.attacks = 0;

        TrackHits();

        bool doorBusy = _doors != null && _doors.IsBusy;

        // While breaking in, or in the pause before a hiding-spot grab, he stands still and calm.
        if ((_doors != null && _doors.BreakingIn) || _hidingHold)
        {
            Calm();
            DriveNav(true);
            return;
        }

        // A chase grab is not tried while a door is busy.
        if (!doorBusy && TryChaseGrab())
            return;

        if (!doorBusy)
        {
            // While retreating he is held in Roam and steered by DriveNav.
            if (_retreating)
            {
                if (_upscream.currentState != EnemyUpscream.State.Roam)
                    _upscream.UpdateState(EnemyUpscream.State.Roam);
                _upscream.stateTimer = 5f;
            }
            else
            {
                // Passive states are forced into GoToPlayer with a 2 s timer, renewed every frame
                // while going. PlayerNotice, Attack and other states run on their own.
                switch (_upscream.currentState)
                {
                    case EnemyUpscream.State.Idle:
                    case EnemyUpscream.State.Roam:
                    case EnemyUpscream.State.Investigate:
                    case EnemyUpscream.State.Leave:
                    case EnemyUpscream.State.Stun:
                        _upscream.UpdateState(EnemyUpscream.State.GoToPlayer);
                        _upscream.stateTimer = 2f;
                        break;

                    case EnemyUpscream.State.GoToPlayer:
                        _upscream.stateTimer = 2f;
                        break;
                }
            }
        }

        DriveNav(doorBusy);

        // Doors are not worked on during a retreat.
        if (!_retreating)
            _doors?.Tick(Time.deltaTime, _target);

        ShoveObstacles(doorBusy);
    }

    /// <summary>While chasing, a player within reach and in sight can be grabbed and dragged off.</summary>
    bool TryChaseGrab()
    {
        // Config-gated, and refused while retreating, dragging, a statue or lurking in any state.
        if (!HimConfig.GrabWhileChasing.Value || _retreating || Dragging || Statue)
            return false;
        if (_lurk != LurkState.None || _target == null || _upscream == null)
            return false;
        // Locked for 6 s after spawning and for 30 s after each successful grab.
        if (Time.time < _chaseGrabReadyAt)
            return false;
        // Only while going for the player, and never on a player already ragdolled.
        if (_upscream.currentState != EnemyUpscream.State.GoToPlayer)
            return false;
        if (_target.tumble != null && _target.tumble.isTumbling)
            return false;

        Vector3 toTarget = _target.transform.position - BodyPosition;
        // Within 1.6 m vertically and 2.3 m horizontally, with a clear line from 0.6 m above his
        // body.
        if (Mathf.Abs(toTarget.y) > 1.6f)
            return false;
        toTarget.y = 0f;
        if (toTarget.magnitude > 2.3f)
            return false;

        if (!Visible(BodyPosition + Vector3.up * 0.6f, _target.transform.position + Vector3.up, _target))
            return false;

        // A 1.5 s approach, hauling in the direction of the player.
        if (!TryDrag(_target, toTarget.normalized, 1.5f, null))
            return false;

        // This cooldown comes on top of TryDrag's own 12 s one.
        _chaseGrabReadyAt = Time.time + 30f;
        return true;
    }

    /// <summary>Counts his attacks. After enough of them he goes back to the ceiling, or
    /// retreats for a while if there is no ceiling to go to.</summary>
    void TrackHits()
    {
        if (_upscream == null || _enemy == null || _target == null)
            return;

        EnemyUpscream.State state = _upscream.currentState;

        // A hit is counted on each entry into Attack, not per damage dealt.
        if (state == EnemyUpscream.State.Attack && _previousState != EnemyUpscream.State.Attack)
            _hitsLanded++;

        // Decisions are made on leaving Attack.
        if (_previousState == EnemyUpscream.State.Attack && state != EnemyUpscream.State.Attack)
        {
            if (_lurk == LurkState.Hunting && _hitsLanded >= LurkHits)
            {
                // The previous state is updated before returning, so the same exit is not handled
                // twice.
                _previousState = state;
                GoHideAgain();
                return;
            }

            // An ordinary hunt ends after two hits. He goes to a ceiling if possible, and
            // otherwise retreats for 10 s.
            if (_lurk == LurkState.None && _hitsLanded >= HuntHits)
            {
                _hitsLanded = 0;
                _previousState = state;
                if (BeginLurk())
                    return;

                _retreating = true;
                _retreatTimer = 10f;
                _retreatSoundPlayed = false;
                _retreatPoint = FindRetreatPoint(_enemy.transform.position, _target.transform.position);
            }
        }

        _previousState = state;

        if (!_retreating)
            return;

        _retreatTimer -= Time.deltaTime;
        // The retreat sound plays once, 3 s into the retreat.
        if (!_retreatSoundPlayed && _retreatTimer < 7f)
        {
            _retreatSoundPlayed = true;
            HimAudio.PlayAll(BodyPosition, impact: false, volume: 0.85f, pitch: 0.72f, range: 60f);
        }
        if (_retreatTimer <= 0f)
            _retreating = false;
    }

    /// <summary>A reachable navmesh point away from the player, trying far distances first and
    /// angles off to the side before straight away.</summary>
    static Vector3 FindRetreatPoint(Vector3 from, Vector3 playerPosition)
    {
        // Points away from the player; when they stand on top of him, a random direction is used.
        Vector3 away = from - playerPosition;
        away.y = 0f;
        if (away.sqrMagnitude < 0.01f)
            away = UnityEngine.Random.insideUnitSphere;
        away.Normalize();

        // Far distances are tried first, and at each distance 45° and then 90° to either side come
        // before straight away and then behind. The first complete path wins.
        float[] angles = { 45f, -45f, 90f, -90f, 0f, 135f, -135f, 180f };
        // Candidates run through every angle at 35 m, then at 25, 18 and 12 m: 32 tries, with the
        // first complete path winning.
        float[] distances = { 35f, 25f, 18f, 12f };
        NavMeshPath path = new NavMeshPath();

        foreach (float distance in distances)
        {
            foreach (float angle in angles)
            {
                Vector3 guess = from + Quaternion.Euler(0f, angle, 0f) * away * distance;
                // Each guess is snapped within 8 m and kept only with a complete path from where
                // he is.
                if (NavMesh.SamplePosition(guess, out NavMeshHit hit, 8f, NavMesh.AllAreas)
                    && NavMesh.CalculatePath(from, hit.position, NavMesh.AllAreas, path)
                    && path.status == NavMeshPathStatus.PathComplete)
                    return hit.position;
            }
        }

        // Nothing reachable: any navmesh point at all.
        foreach (float distance in distances)
        {
            foreach (float angle in angles)
            {
                Vector3 guess = from + Quaternion.Euler(0f, angle, 0f) * away * distance;
                // The second pass takes any navmesh point within 10 m of a guess, with no path
                // check.
                if (NavMesh.SamplePosition(guess, out NavMeshHit hit, 10f, NavMesh.AllAreas))
                    return hit.position;
            }
        }

        // With no navmesh anywhere near, he stays where he is.
        return from;
    }

    /// <summary>Slow up close, up to chase speed from far away.</summary>
    void DriveNav(bool holdStill)
    {
        if (_nav == null || _enemy == null || _target == null)
            return;

        if (holdStill)
        {
            _nav.Stop(0.3f);
            return;
        }

        if (_retreating)
        {
            // He retreats at 125% of chase speed.
            _nav.OverrideAgent(HimConfig.ChaseSpeed.Value * 1.25f, 160f, 0.3f);
            _nav.SetDestination(_retreatPoint);
            return;
        }

        float distance = Vector3.Distance(_enemy.transform.position, _target.transform.position);
        // Speed is 3.2 within 5 m and rises linearly to chase speed at 30 m. For example, a chase
        // speed of 8 at 17.5 m gives 3.2 + 0.5 × 4.8 = 5.6.
        float speed = distance <= 5f
            ? 3.2f
            : Mathf.Lerp(3.2f, HimConfig.ChaseSpeed.Value, Mathf.InverseLerp(5f, 30f, distance));
        _nav.OverrideAgent(speed, 160f, 0.3f);
        // Within 1.6 m the destination is not updated, leaving the attack to his own AI.
        if (distance > 1.6f)
            _nav.SetDestination(_target.transform.position);
    }

    /// <summary>Knocks loose physics objects out of his way, alternating sides if one stays stuck.</summary>
    void ShoveObstacles(bool busyWithDoor)
    {
        if (busyWithDoor || _enemy == null)
            return;

        _shoveTimer -= Time.deltaTime;
        if (_shoveTimer > 0f)
            return;
        _shoveTimer = 0.5f;

        // Everything within 2 m except layer 2, Unity's Ignore Raycast, is checked.
        int n = Physics.OverlapSphereNonAlloc(_enemy.transform.position, 2f, _overlap,
            ~(1 << 2), QueryTriggerInteraction.Ignore);
        Rigidbody pick = null;
        for (int i = 0; i < n; i++)
        {
            Collider c = _overlap[i];
            if (c == null)
                continue;
            Rigidbody rb = c.attachedRigidbody;
            // Only loose, non-kinematic bodies that are not part of him.
            if (rb == null || rb.isKinematic || c.transform.IsChildOf(transform))
                continue;
            // Players, player controllers and hinged objects are never shoved.
            if (rb.GetComponentInParent<PlayerAvatar>() != null
                || rb.GetComponentInParent<PlayerController>() != null
                || rb.GetComponentInParent<PhysGrabHinge>() != null)
                continue;

            // The last qualifying body is picked, unless the previously shoved one turns up, which
            // is picked at once so its pushes keep alternating.
            pick = rb;
            if (_lastShoved != null && rb.gameObject == _lastShoved)
                break;
        }

        if (pick == null)
        {
            _lastShoved = null;
            _shoveAttempts = 0;
            return;
        }

        // A new body restarts the count.
        if (_lastShoved != pick.gameObject)
        {
            _lastShoved = pick.gameObject;
            _shoveAttempts = 0;
        }
        _shoveAttempts++;

        Vector3 towardHim = (_enemy.transform.position - pick.transform.position).normalized;
        Vector3 side = Vector3.Cross(Vector3.up, towardHim).normalized;
        // Odd attempts push to one side and even ones to the other, with some pull towards him and
        // some lift.
        Vector3 push = (_shoveAttempts % 2 == 1 ? side : -side) + towardHim * 0.6f;
        push.y = 0.8f;
        // The impulse is 12 × mass, clamped to 20–400. For example, a 5 kg box gets 60 and a 50 kg
        // crate gets 400.
        pick.AddForce(push.normalized * Mathf.Clamp(pick.mass * 12f, 20f, 400f), ForceMode.Impulse);

        // After 7 pushes on the same object, the count starts over.
        if (_shoveAttempts > 6)
        {
            // After seven pushes on the same body, the count starts over.
            _lastShoved = null;
            _shoveAttempts = 0;
        }
    }

    /// <summary>
    /// Prefers the physics body's position, then the enemy's, then his own transform.
    /// </summary>
    internal Vector3 BodyPosition
    {
        get
        {
            if (_body != null)
                return _body.transform.position;
            if (_enemy != null)
                return _enemy.transform.position;
            return transform.position;
        }
    }

    /// <summary>Speeds his animation up with how fast he is actually moving.</summary>
    void AnimateLegs()
    {
        // Skipped while paused or on a zero-length frame.
        if (_animator == null || Time.timeScale <= 0f || Time.deltaTime <= 0f)
            return;

        Vector3 position = BodyPosition;
        float speed = (position - _lastPosition).magnitude / Time.deltaTime;
        _lastPosition = position;
        _smoothedSpeed = Mathf.Lerp(_smoothedSpeed, speed, Time.deltaTime * 8f);
        // Animator speed is 0.6 × smoothed speed, clamped to 1–6. It stays normal below about 1.67
        // m/s and reaches six times normal at 10 m/s.
        _animator.speed = Mathf.Clamp(_smoothedSpeed * 0.6f, 1f, 6f);
    }

    /// <summary>After the hunt time (not counted while he is a statue) he goes to lurk, or leaves.</summary>
    IEnumerator LeaveAfter(float seconds)
    {
        // Hunt time counts down only while he is not a statue.
        float left = seconds;
        // A drag under way is finished first, so the lurk or departure never steers him while he
        // holds a player.
        while (left > 0f || _dragBusy)
        {
            if (this == null || _finished)
                yield break;
            if (!Statue)
                left -= Time.deltaTime;
            yield return null;
        }

        // If a lurk has already begun, it decides when he leaves.
        if (_lurk != LurkState.None)
            yield break;

        if (!BeginLurk())
            Depart();
    }

    void HoldStatue()
    {
        // Holds him idle with vision off and the agent stopped, like ParkAI.
        Blind();
        if (_nav != null)
            _nav.Stop(0.3f);
        if (_upscream != null)
        {
            if (_upscream.currentState != EnemyUpscream.State.Idle
                && _upscream.currentState != EnemyUpscream.State.Spawn)
                _upscream.UpdateState(EnemyUpscream.State.Idle);
            _upscream.stateTimer = 5f;
        }

        _statueRefresh -= Time.deltaTime;
        if (_statueRefresh > 0f)
            return;
        // The freeze is renewed every 0.5 s for 1 s.
        _statueRefresh = 0.5f;
        if (_enemy != null)
            _enemy.Freeze(1f);
    }

    internal void SetStatue(bool statue)
    {
        // Master only. Clearing the statue unfreezes him at once.
        if (!_isMaster)
            return;
        Statue = statue;
        if (!statue && _enemy != null)
            _enemy.Freeze(0f);
    }

    /// <summary>Dev-menu use: puts him on the navmesh a few metres in front of the viewer.</summary>
    internal void ComeHere(Transform viewer)
    {
        // Master only. He is placed 4 m ahead of the viewer on the flat, if there is navmesh
        // within 4 m of that spot.
        if (!_isMaster || _enemy == null)
            return;
        Vector3 forward = viewer.forward;
        forward.y = 0f;
        if (forward.sqrMagnitude < 0.0001f)
            forward = Vector3.forward;

        if (NavMesh.SamplePosition(viewer.position + forward.normalized * 4f, out NavMeshHit hit, 4f, NavMesh.AllAreas))
            _enemy.EnemyTeleported(hit.position);
        else
            HimPlugin.Log.Warning("[Him] Dev: no navmesh in front of you to put him on.");
    }

    internal void LeaveNow() => Depart();

    internal void LogDevState()
    {
    }

    void Depart()
    {
        // Safe to call more than once; only the first call acts.
        if (_finished)
            return;
        _finished = true;

        // Removes him from the director's list of spawned enemies.
        if (EnemyDirector.instance != null && EnemyDirector.instance.enemiesSpawned != null)
            EnemyDirector.instance.enemiesSpawned.Remove(_parent);

        PhotonView view = GetComponent<PhotonView>();
        // The owner destroys him over the network in multiplayer, which removes him on every
        // client. Otherwise he is destroyed locally.
        if (SemiFunc.IsMultiplayer() && view != null && view.IsMine)
        {
            PhotonNetwork.Destroy(gameObject);
            return;
        }
        Destroy(gameObject);
    }

    void OnDestroy()
    {
        if (Current == this)
            Current = null;
        // A destroyed lurker releases the round-wide flag.
        if (_lurk != LurkState.None)
            HimRound.LurkerActive = false;
        _finished = true;
        // Stops door work and removes the vignette and skin resources.
        _doors?.Cancel();
        if (_vignette != null)
            Destroy(_vignette);
        _skin.Dispose();
    }

    #endregion

    /// <summary>
    /// Bone references, measured lengths and axes, and twitch spring state for one front leg, built
    /// once by BuildLeg.
    /// </summary>
    sealed class Leg
    {
        internal Transform Upper;
        internal Transform Lower;
        internal Transform Foot;
        /// <summary>
        /// The lower and foot segment directions in each bone's own space, so they turn with the
        /// bone.
        /// </summary>
        internal Vector3 LowerAxisLocal;
        internal Vector3 FootAxisLocal;
        internal float UpperLength;
        internal float LowerLength;
        internal float FootLength;
        /// <summary>
        /// -1 for the left leg, +1 for the right.
        /// </summary>
        internal float Side;
        /// <summary>
        /// A random time offset of 0–10 s, so the legs do not move in step.
        /// </summary>
        internal float Phase;
        internal float TwitchTimer;
        /// <summary>
        /// Twitch offset in metres and its velocity, integrated each frame in Wrap.
        /// </summary>
        internal Vector3 Twitch;
        internal Vector3 TwitchVelocity;
    }

    /// <summary>
    /// The usual cycle runs Relocating, Climbing, Hanging, Dropping, Hunting and back to
    /// Relocating. It falls to None when no spot is left.
    /// </summary>
    enum LurkState
    {
        None,
        Relocating,
        Climbing,
        Hanging,
        Dropping,
        Hunting,
    }
}
