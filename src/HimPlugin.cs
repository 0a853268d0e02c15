/*
 * Bootstraps the mod as a BepInEx plugin. Awake binds config and logging, applies the Harmony
 * patches, registers eight named networked events, hooks scene loads to reset round state and
 * starts loading the scream audio. The event handlers unpack positional payloads and forward them
 * to the directors, and most of them drop payloads that are not arrays or are too short before
 * casting. Update polls about once a second and adds a ParanoiaManager to the local player avatar
 * when it lacks one. LateUpdate reapplies the scene ambient lighting every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace REPO.Him;

[BepInPlugin(Guid, "Him", Version)]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
public class HimPlugin : BaseUnityPlugin
{
    /// <summary>
    /// The Guid also identifies the Harmony instance, so every patch applied in Awake is grouped
    /// under this id.
    /// </summary>
    public const string Guid = "SolsaLix.Him";
    public const string Version = "1.2.1";

    /// <summary>
    /// Instance and Log are assigned at the start of Awake and stay null until then, despite the
    /// null-forgiving initializers.
    /// </summary>
    public static HimPlugin Instance { get; private set; } = null!;
    internal static HimLog Log { get; private set; } = null!;

    private HarmonyLib.Harmony _harmony = null!;
    /// <summary>
    /// All eight events are assigned in Awake, so none may be raised before the plugin has woken.
    /// </summary>
    internal static NetworkedEvent InfectEvent = null!;
    internal static NetworkedEvent CureEvent = null!;
    internal static NetworkedEvent TargetEvent = null!;
    internal static NetworkedEvent RequestEvent = null!;
    internal static NetworkedEvent EnhanceEvent = null!;
    internal static NetworkedEvent GrabEvent = null!;
    internal static NetworkedEvent SoundEvent = null!;
    internal static NetworkedEvent BurstEvent = null!;

    /// <summary>
    /// Seconds until the next attach poll; it starts at zero, so the first poll runs on the first
    /// Update.
    /// </summary>
    private float _attachTimer;

    private void Awake()
    {
        Instance = this;
        // Config is bound before anything logs, so the HimConfig values that HimLog.Verbose reads
        // are already in place.
        HimConfig.Bind(Config);
        Log = new HimLog(Logger);
        HimTrace.Start();
        HimTrace.Write("Awake: config bound, logger ready");

        _harmony = new HarmonyLib.Harmony(Guid);
        _harmony.PatchAll();
        // ReportPatches only reports; loading carries on even when nothing was patched.
        ReportPatches();

        InfectEvent = new NetworkedEvent("Him_Infect", OnInfectReceived);
        CureEvent = new NetworkedEvent("Him_Cure", OnCureReceived);
        TargetEvent = new NetworkedEvent("Him_Target", OnTargetReceived);
        RequestEvent = new NetworkedEvent("Him_Request", OnSpawnRequestReceived);
        EnhanceEvent = new NetworkedEvent("Him_Enhance", OnEnhanceReceived);
        GrabEvent = new NetworkedEvent("Him_Grab", OnGrabReceived);
        SoundEvent = new NetworkedEvent("Him_Sound", OnSoundReceived);
        // The burst event ignores its payload and only replays the scream tail.
        BurstEvent = new NetworkedEvent("Him_Burst", _ => UpscreamEnhancer.ApplyScreamTail());

        // Every scene load resets all round state through OnSceneLoaded.
        SceneManager.sceneLoaded += OnSceneLoaded;
        StartCoroutine(CustomAudioLoader.LoadScreamAudio("scream"));
        Logger.LogInfo($"Him {Version} loaded.");
        HimTrace.Write("Awake: finished");
    }

    private void OnDestroy()
    {
        HimTrace.Write("HimPlugin.OnDestroy fired - the plugin object is being torn down");
    }

    private void Update()
    {
        EnsureDirectorAttached();
        Heartbeat();
    }

    private void LateUpdate()
    {
        SceneLightDirector.ApplyAmbient();
    }

    private void EnsureDirectorAttached()
    {
        // The timer counts down by frame time and reloads to 1 s, so at 60 fps the body runs
        // roughly once every 60 frames.
        _attachTimer -= Time.deltaTime;
        if (_attachTimer > 0f)
        {
            return;
        }

        _attachTimer = 1f;

        try
        {
            PlayerAvatar? player = SemiFunc.PlayerAvatarLocal();
            // With no local avatar yet, nothing happens and the check repeats on the next poll.
            if (player == null)
            {
                return;
            }

            // This check keeps one manager per avatar; a replaced avatar without one gets one on
            // the next poll.
            if (player.GetComponent<ParanoiaManager>() != null)
            {
                return;
            }

            player.gameObject.AddComponent<ParanoiaManager>();
        }
        catch (Exception e)
        {
            Logger.LogError($"[Him] Attach poll threw: {e}");
            // After an exception the poll backs off to 10 s, so a persistent failure is logged
            // once per 10 s instead of every second.
            _attachTimer = 10f;
        }
    }

    private void Heartbeat()
    {
    }

    private void ReportPatches()
    {
        try
        {
            List<System.Reflection.MethodBase> patched = _harmony.GetPatchedMethods().ToList();
            if (patched.Count == 0)
            {
                Logger.LogError("Harmony patched nothing. The mod will not function.");
                return;
            }
        }
        catch (Exception e)
        {
            // A failure to enumerate the patches only logs its message and does not stop loading.
            Logger.LogError("Could not enumerate Harmony patches: " + e.Message);
        }
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Any scene load resets round state, including additive ones, because the load mode is
        // ignored.
        HimRound.ResetAll("scene load");
    }

    /// <summary>
    /// Expects [hidden view id int, copied view id int, limit float]. Short or non-array payloads
    /// are dropped. Other element types make the casts throw.
    /// </summary>
    private static void OnInfectReceived(ExitGames.Client.Photon.EventData eventData)
    {
        if (eventData.CustomData is not object[] data || data.Length < 3)
        {
            return;
        }

        InfectionDirector.ApplyInfection(
            hideViewId: (int)data[0],
            copyViewId: (int)data[1],
            triggerLimit: (float)data[2]);
    }

    private static void OnCureReceived(ExitGames.Client.Photon.EventData eventData)
    {
        // The payload is ignored; any receipt ends the round locally.
        HimRound.EndRound();
    }

    private static void OnTargetReceived(ExitGames.Client.Photon.EventData eventData)
    {
        // The payload is a single boxed int view id, not an array. ParanoiaManager.TryClaimCarrier
        // raises it with the local player's id.
        if (eventData.CustomData is not int viewId)
        {
            return;
        }

        InfectionDirector.SetGlobalTarget(viewId);
    }

    private static void OnSpawnRequestReceived(ExitGames.Client.Photon.EventData eventData)
    {
        // Only the master client or a single-player game spawns; any other client that receives
        // the request ignores it.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        // The payload is [position Vector3, rotation Quaternion, target view id int]; elements of
        // other types make the casts throw.
        if (eventData.CustomData is not object[] data || data.Length < 3)
        {
            return;
        }

        HuntDirector.HostSpawn(
            position: (Vector3)data[0],
            rotation: (Quaternion)data[1],
            targetViewId: (int)data[2]);
    }

    private static void OnGrabReceived(ExitGames.Client.Photon.EventData eventData)
    {
        // The payload is [victim view id int, holding bool].
        if (eventData.CustomData is not object[] data || data.Length < 2)
        {
            return;
        }

        UpscreamEnhancer.ApplyGrabVisual(victimViewId: (int)data[0], holding: (bool)data[1]);
    }

    private static void OnSoundReceived(ExitGames.Client.Photon.EventData eventData)
    {
        // Expects [position, impact, volume, pitch, range].
        if (eventData.CustomData is not object[] data || data.Length < 5)
        {
            return;
        }

        HimAudio.PlayAt(
            position: (Vector3)data[0],
            impact: (bool)data[1],
            volume: (float)data[2],
            pitch: (float)data[3],
            range: (float)data[4]);
    }

    private static void OnEnhanceReceived(ExitGames.Client.Photon.EventData eventData)
    {
        // The payload is [enemy view id int, target view id int]; each receiving client applies
        // the enhancement locally.
        if (eventData.CustomData is not object[] data || data.Length < 2)
        {
            return;
        }

        HuntDirector.ApplyLocalEnhancement(
            enemyViewId: (int)data[0],
            targetViewId: (int)data[1]);
    }
}
