/*
 * Drives the local player's side of a round. Every 0.2 s it checks whether the player holds the
 * infected item, stands away from other players and is not facing it, and while all three hold it
 * adds frame time to a countdown. When the countdown reaches InfectionDirector.TriggerLimit, or
 * the carried item vanishes mid-stalk, BeginArrival runs a scripted sequence of light flicker,
 * overlay phrases and positioned sounds. It then requests the hunter spawn and hands off to the
 * flashlight panic, whose callback restores the lighting and broadcasts the cure. The
 * _sequenceRunning flag halts all checking until a reset, and host-only keypad hotkeys can force
 * an infection or a summon.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using REPOLib.Modules;
using UnityEngine;

namespace REPO.Him;

public sealed class ParanoiaManager : MonoBehaviour
{
    /// <summary>
    /// Evaluate runs at most five times a second, while the countdown still advances every frame
    /// using the last result.
    /// </summary>
    private const float CheckInterval = 0.2f;

    private PlayerAvatar _player = null!;
    private Transform _cameraTransform = null!;
    private float _checkTimer;
    /// <summary>
    /// This is the delay before the first check; both reset methods set it to 2 s instead.
    /// </summary>
    private float _graceTimer = 3f;
    /// <summary>
    /// Seconds accumulated only while _conditionsMet holds, compared against
    /// InfectionDirector.TriggerLimit.
    /// </summary>
    private float _countdown;
    /// <summary>
    /// It latches true the first time the player is both near the item and isolated, and after that
    /// proximity is no longer required.
    /// </summary>
    private bool _countdownStarted;
    /// <summary>
    /// Once claimed, carrier status lasts until a reset, even if the player lets go of the item.
    /// </summary>
    private bool _isCarrier;
    private bool _sequenceRunning;

    private bool _conditionsMet;
    private AudioSource? _stalkSource;
    private float _stalkSoundTimer;

    private void Awake()
    {
        _player = GetComponent<PlayerAvatar>();
    }

    private void Start()
    {
        // The component can be added to a remote avatar; there it removes itself, so only the
        // local player runs checks.
        if (_player == null || !_player.isLocal)
        {
            Destroy(this);
            return;
        }

        HimRunner.Run(HorrorOverlay.Preload());
        HimAudio.Prewarm();

        // Only the host stages arrival assets, 1.5 s after start.
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            HimRunner.Run(StageHeadSoon());
        }

        HimRunner.Run(FurAssets.Load());
        InfectionDirector.StartHostRoutine();
        BuildStalkAudio();
        HimTrace.Write("ParanoiaManager.Start finished - director online");
    }

    private void LateUpdate()
    {
        SceneLightDirector.ApplyAmbient();
    }

    private void OnDestroy()
    {
        if (_stalkSource != null)
        {
            Destroy(_stalkSource.gameObject);
        }
    }

    internal void ResetLocalState()
    {
        _countdown = 0f;
        _countdownStarted = false;
        _isCarrier = false;
        _sequenceRunning = false;
        // Unlike OnInfectionStarted, this also clears _sequenceRunning, so checking resumes after
        // a sequence.
        _graceTimer = 2f;
    }

    internal void OnInfectionStarted()
    {
        _countdown = 0f;
        _countdownStarted = false;
        _isCarrier = false;
        // It leaves _sequenceRunning alone, so a new infection during a running sequence does not
        // restart checking.
        _graceTimer = 2f;
    }

    private void Update()
    {
        // Flashlight ticking and debug keys still run while the mod is disabled or a sequence is
        // underway.
        FlashlightDirector.Tick(Time.deltaTime);

        if (HimConfig.DebugKeysActive)
        {
            HandleDebugHotkeys();
        }

        if (!HimConfig.Enabled.Value)
        {
            return;
        }

        if (_sequenceRunning)
        {
            return;
        }

        // The grace time elapses before any evaluation, and the check timer is left untouched
        // meanwhile.
        if (_graceTimer > 0f)
        {
            _graceTimer -= Time.deltaTime;
            return;
        }

        _checkTimer -= Time.deltaTime;
        if (_checkTimer <= 0f)
        {
            _checkTimer = CheckInterval;
            Evaluate();
        }

        if (_conditionsMet)
        {
            // With TriggerLimit 10, ten seconds of qualifying frames trigger arrival. Gaps where
            // the conditions lapse pause the countdown but do not reset it.
            _countdown += Time.deltaTime;
            if (_countdown >= InfectionDirector.TriggerLimit)
            {
                // Returning here skips the stalk audio on the triggering frame.
                BeginArrival(InfectionDirector.LastKnownPosition);
                return;
            }
        }

        TickStalkAudio();
    }

    private void Evaluate()
    {
        Transform? item = InfectionDirector.InfectedTransform;
        if (item == null)
        {
            // If the item is gone while this player carries it during stalking, arrival starts
            // early at the last known position.
            if (_isCarrier && InfectionDirector.Active && HimRound.Phase == HimPhase.Stalking)
            {
                BeginArrival(InfectionDirector.LastKnownPosition);
            }

            _conditionsMet = false;
            return;
        }

        // The last known position is refreshed on every check where the item exists, which feeds
        // the early-arrival case above.
        InfectionDirector.SetLastKnownPosition(item.position);

        if (!_isCarrier)
        {
            // A carrier claimed by another player blocks claiming here.
            if (HimRound.SomeoneElseIsCarrier)
            {
                _conditionsMet = false;
                return;
            }

            if (!TryClaimCarrier(item))
            {
                _conditionsMet = false;
                return;
            }
        }

        Vector3 itemPosition = item.position;
        bool isolated = IsIsolated();
        bool near = Vector3.Distance(transform.position, itemPosition) < HimConfig.TrackingRadius.Value;
        bool lookingAtItem = IsLookingAt(itemPosition);

        // Nearness uses TrackingRadius and isolation uses IsolationRadius; both are needed only to
        // latch the start.
        if (!_countdownStarted && near && isolated)
        {
            _countdownStarted = true;
            HimRound.SetPhase(HimPhase.Stalking);
        }

        // After the latch, the countdown needs only isolation and looking away, so facing the item
        // or having company pauses it.
        _conditionsMet = _countdownStarted && isolated && !lookingAtItem;
    }

    private bool TryClaimCarrier(Transform item)
    {
        // The grab component may sit on the item or on a parent, and only a local grab claims the
        // carrier role.
        PhysGrabObject? grab = item.GetComponent<PhysGrabObject>();
        if (grab == null)
        {
            grab = item.GetComponentInParent<PhysGrabObject>();
        }

        if (grab == null || !grab.grabbedLocal)
        {
            return false;
        }

        _isCarrier = true;
        int localViewId = HimUtil.ViewIdOf(_player);
        // The claim is sent reliably to all clients, and OnTargetReceived passes the id to
        // InfectionDirector.SetGlobalTarget.
        HimPlugin.TargetEvent.RaiseEvent(localViewId, NetworkingEvents.RaiseAll, ExitGames.Client.Photon.SendOptions.SendReliable);
        return true;
    }

    private bool IsIsolated()
    {
        List<PlayerAvatar>? all = SemiFunc.PlayerGetList();
        // A missing player list counts as isolated.
        if (all == null)
        {
            return true;
        }

        float radius = HimConfig.IsolationRadius.Value;
        // Squared distances avoid square roots; for example, radius 5 compares against 25.
        float radiusSqr = radius * radius;
        Vector3 mine = transform.position;

        for (int i = 0; i < all.Count; i++)
        {
            PlayerAvatar? other = all[i];
            // Self, disabled and inactive avatars never break isolation.
            if (other == null || other == _player || other.isDisabled || !other.gameObject.activeInHierarchy)
            {
                continue;
            }

            if ((other.transform.position - mine).sqrMagnitude < radiusSqr)
            {
                return false;
            }
        }

        return true;
    }

    private bool IsLookingAt(Vector3 worldPos)
    {
        // The camera is resolved lazily and looked up again on each call while it is still
        // missing.
        if (_cameraTransform == null)
        {
            _cameraTransform = ResolveCameraTransform()!;
        }

        if (_cameraTransform == null)
        {
            return false;
        }

        Vector3 toItem = worldPos - _cameraTransform.position;
        if (toItem.sqrMagnitude < 0.0001f)
        {
            // An item closer than 0.01 m counts as being looked at, since its direction would be
            // undefined.
            return true;
        }

        float dot = Vector3.Dot(_cameraTransform.forward, toItem.normalized);
        // A dot product above 0.25 means the item is within about 75.5 degrees of the camera's
        // forward direction.
        return dot > 0.25f;
    }

    private Transform? ResolveCameraTransform()
    {
        if (_player != null && _player.localCamera != null)
        {
            // An override transform from the local camera takes priority over Camera.main.
            Transform? overridden = _player.localCamera.GetOverrideTransform();
            if (overridden != null)
            {
                return overridden;
            }
        }

        return Camera.main != null ? Camera.main.transform : null;
    }

    private void BuildStalkAudio()
    {
        // The source lives on its own unparented object, which is why OnDestroy removes it
        // explicitly.
        GameObject holder = new GameObject("HimStalkSource");
        _stalkSource = holder.AddComponent<AudioSource>();
        _stalkSource.spatialBlend = 1f;
        _stalkSource.volume = 0.55f;
        _stalkSource.rolloffMode = AudioRolloffMode.Linear;
        _stalkSource.minDistance = 0.5f;
        // The sound is fully 3D, with linear falloff to silence at 12 m.
        _stalkSource.maxDistance = 12f;
        _stalkSource.playOnAwake = false;
    }

    private void TickStalkAudio()
    {
        if (_stalkSource == null || !_conditionsMet)
        {
            return;
        }

        _stalkSoundTimer -= Time.deltaTime;
        if (_stalkSoundTimer > 0f)
        {
            return;
        }

        // Tension rises from 0 to 1 as the countdown nears the limit. Max(1, limit) keeps a limit
        // under 1 s from becoming a tiny or zero divisor.
        float tension = Mathf.Clamp01(_countdown / Mathf.Max(1f, InfectionDirector.TriggerLimit));
        // For example, tension 0.5 gives a Lerp of 10 s, which the random factor turns into 8 to
        // 12.5 s before the next sound.
        _stalkSoundTimer = Mathf.Lerp(14f, 6f, tension) * UnityEngine.Random.Range(0.8f, 1.25f);

        AudioClip? clip = HimAudio.RandomSoft();
        if (clip == null)
        {
            // The timer has already been reloaded, so a missing clip waits a full interval.
            return;
        }

        // The sound plays 1.5 to 3.5 m behind the player, raised by 0.2 m.
        Vector3 behind = transform.position - transform.forward * UnityEngine.Random.Range(1.5f, 3.5f);
        _stalkSource.transform.position = behind + Vector3.up * 0.2f;
        _stalkSource.pitch = UnityEngine.Random.Range(0.55f, 0.8f);
        // Volume scales from 0.25 to 0.5 with tension, replacing the 0.55 set in BuildStalkAudio.
        _stalkSource.volume = Mathf.Lerp(0.25f, 0.5f, tension);
        _stalkSource.clip = clip;
        _stalkSource.Play();
    }

    private static IEnumerator StageHeadSoon()
    {
        yield return new WaitForSeconds(1.5f);
        yield return HuntDirector.StageArrivalAssetsAsync();
    }

    private void BeginArrival(Vector3 itemPosition)
    {
        // This guard makes repeated triggers no-ops until a reset clears the flag.
        if (_sequenceRunning)
        {
            return;
        }

        _sequenceRunning = true;
        HimRound.SetPhase(HimPhase.Arriving);
        HimAudio.Prewarm();
        InfectionDirector.Consume();
        // The coroutine handle is stored on HimRound, and FinishRound clears it.
        HimRound.ActiveSequence = HimRunner.Run(ArrivalSequence(itemPosition));
    }

    private IEnumerator ArrivalSequence(Vector3 itemPosition)
    {
        // The lights are captured before the first change to them.
        SceneLightDirector.CaptureOriginals();
        FlashlightDirector.SetBuildUp();

        // Twelve dark-then-bright pulses, each dark for 0.04 to 0.09 s and bright for 0.04 to 0.15
        // s, about 1 to 2.9 s in all.
        for (int i = 0; i < 12; i++)
        {
            SceneLightDirector.SetAmbientScaled(UnityEngine.Random.Range(0.2f, 0.4f));
            yield return new WaitForSeconds(UnityEngine.Random.Range(0.04f, 0.09f));
            SceneLightDirector.SetAmbientScaled(1.5f);
            yield return new WaitForSeconds(UnityEngine.Random.Range(0.04f, 0.15f));
        }

        // The long flicker runs in the background, and its handle in SceneLightDirector.Flicker
        // lets it be stopped below.
        SceneLightDirector.Flicker = HimRunner.Run(SceneLightDirector.AmbientFlicker(35f));
        SceneLightDirector.BeginShutdown(25f);

        HorrorOverlay? overlay = HorrorOverlay.Create();
        // The audio cues run alongside the phrases rather than after them.
        HimRunner.Run(ArrivalAudio(itemPosition, transform.position));

        if (overlay != null)
        {
            yield return overlay.PlayPhrase("RUN.", 2.5f);
            yield return new WaitForSeconds(0.2f);
            yield return overlay.PlayPhrase("CALL FOR HELP.", 3.5f);
            yield return new WaitForSeconds(0.2f);
            yield return overlay.PlayPhrase("HE CAN HEAR YOU.", 4.5f);
            yield return new WaitForSeconds(0.2f);
            // The last phrase stays on screen until the overlay is destroyed at the end.
            overlay.HoldPhrase("RUN NOW.\nHE IS HERE.");
        }
        else
        {
            // Without an overlay, the sequence simply waits 11.9 s before continuing.
            yield return new WaitForSeconds(11.9f);
        }

        yield return new WaitForSeconds(0.8f);
        HimRunner.Stop(ref SceneLightDirector.Flicker);

        FlashlightDirector.FadeOut(1.2f);
        // The flashlight and ambient light fade together over 1.2 s, and the flashlight turns off
        // only after the ambient fade finishes.
        yield return SceneLightDirector.FadeAmbientTo(0.4f, 1.2f);
        FlashlightDirector.SetOff();

        HimAudio.PlayAt(itemPosition, true, 1.3f, 0.5f, 60f);

        HimRound.SetPhase(HimPhase.Hunting);
        if (_player != null)
        {
            // The spawn is requested at the item position, with the local player as the target.
            HuntDirector.RequestSpawn(itemPosition, _player);
        }

        yield return new WaitForSeconds(3f);

        float panicDuration = HimConfig.HuntDuration.Value;
        // The callback is set before the panic starts, so OnHuntOver runs when the panic finishes.
        FlashlightDirector.PanicFinished = OnHuntOver;
        FlashlightDirector.FadeIntoPanic(2f, 0.45f, panicDuration);

        // The overlay stays for 15 s more, overlapping the panic.
        yield return new WaitForSeconds(15f);
        HorrorOverlay.DestroyActive();
    }

    private static IEnumerator ArrivalAudio(Vector3 itemPos, Vector3 listenerPos)
    {
        // Cues fall at about 0.3, 2.9, 6.6 and 11.3 s after start. The first three play at the
        // item and the last near where the player stood when the sequence began.
        yield return new WaitForSeconds(0.3f);
        HimAudio.PlayAt(itemPos, false, 0.8f, 0.7f, 60f);

        yield return new WaitForSeconds(2.6f);
        HimAudio.PlayAt(itemPos, true, 0.6f, 0.38f, 60f);

        yield return new WaitForSeconds(3.7f);
        HimAudio.PlayAt(itemPos, false, 1f, 0.6f, 60f);

        yield return new WaitForSeconds(4.7f);
        HimAudio.PlayAt(RandomPointAround(listenerPos, 2.5f, 4f), true, 0.9f, 0.48f, 25f);
    }

    private static Vector3 RandomPointAround(Vector3 origin, float min, float max)
    {
        // The horizontal offset lies on a ring between min and max away, and the height varies
        // from -0.5 to 1.2 m independently.
        float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        float radius = UnityEngine.Random.Range(min, max);
        return origin + new Vector3(
            Mathf.Cos(angle) * radius,
            UnityEngine.Random.Range(-0.5f, 1.2f),
            Mathf.Sin(angle) * radius);
    }

    private void OnHuntOver()
    {
        // The lighting restore starts first, and the cure follows 3.5 s later from FinishRound.
        HimRound.SetPhase(HimPhase.Aftermath);
        FlashlightDirector.FadeRestore(3f);
        SceneLightDirector.RestoreOverTime(2.5f);
        HimRunner.Run(FinishRound());
    }

    private IEnumerator FinishRound()
    {
        yield return new WaitForSeconds(3.5f);
        HimRound.ActiveSequence = null;
        InfectionDirector.BroadcastCure();
    }

    private void HandleDebugHotkeys()
    {
        // The report key works on any client, while the other keys are host only.
        if (Input.GetKeyDown(KeyCode.KeypadDivide))
        {
            DebugReport();
            return;
        }

        bool infect = Input.GetKeyDown(KeyCode.KeypadMultiply);
        bool summon = Input.GetKeyDown(KeyCode.KeypadMinus);
        bool instant = Input.GetKeyDown(KeyCode.KeypadPlus);
        if (!infect && !summon && !instant)
        {
            return;
        }

        HimTrace.Write($"debug key pressed: infect={infect} summon={summon} instant={instant} " +
            $"master={SemiFunc.IsMasterClientOrSingleplayer()}");

        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            HimPlugin.Log.Warning("[Him] Debug keys are host only.");
            return;
        }

        // At most one action runs per frame, with infect before summon before instant.
        if (infect)
        {
            DebugInfectNearest();
        }
        else if (summon)
        {
            DebugSummon(instant: false);
        }
        else if (instant)
        {
            DebugSummon(instant: true);
        }
    }

    internal void DebugInfectNearest()
    {
        ValuableObject? nearest = null;
        ValuableObject? second = null;
        // A valuable becomes second when a closer one displaces it as nearest, or when it is the
        // first one that is not closer while no second is set.
        float nearestSqrDist = float.MaxValue;

        foreach (ValuableObject valuable in UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
        {
            if (valuable == null)
            {
                continue;
            }
            float d = (valuable.transform.position - transform.position).sqrMagnitude;
            if (d < nearestSqrDist)
            {
                nearestSqrDist = d;
                second = nearest;
                nearest = valuable;
            }
            else if (second == null)
            {
                second = valuable;
            }
        }

        if (nearest == null)
        {
            HimPlugin.Log.Warning("[Him] No valuables in the level to infect.");
            return;
        }

        // The round is set back to Dormant before the infection is forced.
        HimRound.SetPhase(HimPhase.Dormant);

        // With only one valuable in the level, the disguise falls back to the item itself.
        ValuableObject lookalike = second != null && second != nearest ? second : nearest;
        // The forced infection uses a 10 s trigger limit.
        InfectionDirector.ForceInfect(nearest, limit: 10f, disguiseAs: lookalike);
        // The item is moved 1.5 m in front of the player and 0.2 m up.
        Teleport(nearest, transform.position + transform.forward * 1.5f + Vector3.up * 0.2f);
    }

    private static void Teleport(ValuableObject valuable, Vector3 destination)
    {
        // PhysGrabObject.Teleport is preferred. Without one, the transform is moved directly and
        // any rigidbody velocity is zeroed.
        PhysGrabObject? grab = valuable.GetComponent<PhysGrabObject>();
        if (grab == null)
        {
            grab = valuable.GetComponentInParent<PhysGrabObject>();
        }

        if (grab != null)
        {
            grab.Teleport(destination, valuable.transform.rotation);
            return;
        }

        valuable.transform.position = destination;
        Rigidbody? rigidbody = valuable.GetComponent<Rigidbody>();
        if (rigidbody != null)
        {
            rigidbody.linearVelocity = Vector3.zero;
            rigidbody.angularVelocity = Vector3.zero;
        }
    }

    internal void DebugSummon(bool instant)
    {
        if (_sequenceRunning)
        {
            HimPlugin.Log.Warning("[Him] He is already on his way.");
            return;
        }

        // The spot is the infected item's position, or 3 m ahead of the player when there is none.
        Vector3 spot = InfectionDirector.InfectedTransform != null
            ? InfectionDirector.InfectedTransform.position
            : transform.position + transform.forward * 3f;

        // These flags make this player count as having claimed the item and started stalking.
        _isCarrier = true;
        _countdownStarted = true;

        if (!instant)
        {
            BeginArrival(spot);
            return;
        }

        // The instant path skips the arrival sequence, the light changes and the overlay, and
        // leaves HimRound.ActiveSequence unset.
        _sequenceRunning = true;
        InfectionDirector.Consume();
        HimRound.SetPhase(HimPhase.Hunting);
        HuntDirector.RequestSpawn(spot, _player);
        FlashlightDirector.PanicFinished = OnHuntOver;
        // The panic starts with arguments 0.1 and 1 instead of the 2 and 0.45 used after a full
        // arrival.
        FlashlightDirector.FadeIntoPanic(0.1f, 1f, HimConfig.HuntDuration.Value);
    }

    private void DebugReport()
    {
        // Diagnostics run only when an UpscreamEnhancer exists in the scene.
        UpscreamEnhancer? scream = UnityEngine.Object.FindAnyObjectByType<UpscreamEnhancer>();
        if (scream == null)
        {
            return;
        }

        scream.LogSkinDiagnostics();
    }
}
