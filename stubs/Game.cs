// Stand-in for the game's own classes (global namespace): plain classes with the members the
// plug-in uses. A method called for an effect does the small thing its name says.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

/// <summary>
/// Plain MonoBehaviours hold public state, and nearly every call that takes a duration only stores
/// it in a timer that Update or FixedUpdate counts down. Some of these timers gate behaviour: a
/// tumble ends when its override time runs out, grabbing is refused while the grab-disable timer is
/// positive, the nav agent stays stopped while its stop timer is positive and falls back to
/// DefaultSpeed once the override expires, and the enemy body snaps to its follow target only after
/// its follow timers expire. Singletons are assigned in Awake, or in Start for the local
/// PlayerAvatar, and player lookups scan the scene on every call. EnemyUpscream steps from Spawn to
/// Idle after SpawnTime, from GoToPlayer to Attack once its target is within AttackReach, and back
/// to Idle after AttackTime.
/// </summary>
public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static bool RunIsLevel() => LevelGenerator.Instance != null && LevelGenerator.Instance.Generated;
    public static int LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default");

    public static PlayerAvatar PlayerAvatarLocal() => PlayerGetList().FirstOrDefault(p => p.isLocal);

    public static List<PlayerAvatar> PlayerGetList() =>
        Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None).ToList();

    /// <summary>The angular velocity that turns the body towards the target rotation.</summary>
    public static Vector3 PhysFollowRotation(Transform transform, Quaternion target, Rigidbody rb, float speed)
    {
        (target * Quaternion.Inverse(transform.rotation)).ToAngleAxis(out float angle, out Vector3 axis);
        if (angle > 180f) angle -= 360f;
        if (Mathf.Abs(angle) < 0.01f || float.IsNaN(axis.x)) return Vector3.zero;
        return axis * (angle * Mathf.Deg2Rad / Mathf.Max(speed, 0.01f)) - rb.angularVelocity;
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool isLocal;
    public bool isDisabled;
    public bool deadSet;
    public string playerName = "Player";
    public PhotonView photonView;
    public PhysGrabber physGrabber;
    public PlayerTumble tumble;
    public PlayerLocalCamera localCamera;
    public RoomVolumeCheck RoomVolumeCheck;
    public Vector3 LastNavmeshPosition;
    internal float fallDamageResetTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (isLocal) instance = this;
    }

    private void Update()
    {
        fallDamageResetTimer -= Time.deltaTime;
        if (NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 1f, NavMesh.AllAreas))
            LastNavmeshPosition = hit.position;
    }

    public void FallDamageResetSet(float time) => fallDamageResetTimer = time;
}

public class PlayerLocalCamera : MonoBehaviour
{
    public Transform overrideTransform;
    public Transform GetOverrideTransform() => overrideTransform;
}

/// <summary>The rooms whose boxes hold the player, updated every frame.</summary>
public class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();

    private void Update()
    {
        CurrentRooms.Clear();
        Vector3 p = transform.position + Vector3.up * 0.5f;
        foreach (RoomVolume room in Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
            if (room.GetComponentsInChildren<BoxCollider>(true).Any(b => b.bounds.Contains(p)))
                CurrentRooms.Add(room);
    }
}

/// <summary>The player's ragdoll: while tumbling the avatar follows its body, otherwise the body
/// follows the avatar.</summary>
public class PlayerTumble : MonoBehaviour
{
    public bool isTumbling;
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public PlayerAvatar playerAvatar;
    internal float overrideTimer;
    internal float enemyHurtTimer;

    public void TumbleSet(bool isTumbling, bool playerInput, bool _ = false)
    {
        this.isTumbling = isTumbling;
        if (rb != null) rb.isKinematic = !isTumbling;
    }

    public void TumbleOverrideTime(float time) => overrideTimer = time;
    public void OverrideEnemyHurt(float time) => enemyHurtTimer = time;

    private void FixedUpdate()
    {
        overrideTimer -= Time.fixedDeltaTime;
        enemyHurtTimer -= Time.fixedDeltaTime;
        if (isTumbling && overrideTimer <= 0f) TumbleSet(false, false);
        if (playerAvatar == null || rb == null) return;
        if (isTumbling) playerAvatar.transform.position = rb.position - Vector3.up * 0.5f;
        else rb.position = playerAvatar.transform.position + Vector3.up * 0.5f;
    }
}

/// <summary>The player's hand: holds one object where it was taken, carried along with the player.</summary>
public class PhysGrabber : MonoBehaviour
{
    public PhysGrabObject grabbedPhysGrabObject;
    public PlayerAvatar playerAvatar;
    internal float grabDisableTimer;
    private Vector3 _holdOffset;

    public void Grab(PhysGrabObject target)
    {
        if (grabDisableTimer > 0f || target == null) return;
        Release();
        grabbedPhysGrabObject = target;
        target.playerGrabbing.Add(this);
        target.grabbedLocal = playerAvatar != null && playerAvatar.isLocal;
        _holdOffset = playerAvatar != null ? target.transform.position - playerAvatar.transform.position : Vector3.zero;
        _holdOffset.y = Mathf.Max(_holdOffset.y, 1f);
    }

    public void Release()
    {
        PhysGrabObject held = grabbedPhysGrabObject;
        grabbedPhysGrabObject = null;
        if (held == null) return;
        held.playerGrabbing.Remove(this);
        held.grabbedLocal = held.playerGrabbing.Any(g => g.playerAvatar != null && g.playerAvatar.isLocal);
    }

    public void OverrideGrabRelease(int photonViewId, float disableTime)
    {
        Release();
        grabDisableTimer = disableTime;
    }

    private void Update()
    {
        grabDisableTimer -= Time.deltaTime;
        if (grabbedPhysGrabObject == null || playerAvatar == null || grabbedPhysGrabObject.GetComponent<PhysGrabHinge>() != null) return;
        grabbedPhysGrabObject.Teleport(playerAvatar.transform.position + _holdOffset, grabbedPhysGrabObject.transform.rotation);
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbedLocal;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public Rigidbody rb;
    internal float enemyInteractTimer;
    internal float massOverride, dragOverride, angularDragOverride, zeroGravityTimer;

    public Vector3 centerPoint => rb != null ? rb.worldCenterOfMass : transform.position;

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
        if (rb != null) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
    }

    public void EnemyInteractTimeSet() => enemyInteractTimer = 1f;
    public void OverrideMass(float value, float time = 0.1f) => massOverride = value;
    public void OverrideDrag(float value, float time = 0.1f) => dragOverride = value;
    public void OverrideAngularDrag(float value, float time = 0.1f) => angularDragOverride = value;
    public void OverrideZeroGravity(float time = 0.1f) => zeroGravityTimer = time;

    private void Awake()
    {
        if (rb == null) rb = GetComponent<Rigidbody>();
    }

    private void FixedUpdate()
    {
        zeroGravityTimer -= Time.fixedDeltaTime;
        if (rb != null) rb.useGravity = zeroGravityTimer <= 0f;
        enemyInteractTimer -= Time.fixedDeltaTime;
    }
}

/// <summary>A hinged door leaf: its joint, whether it is shut, and its breaking.</summary>
public class PhysGrabHinge : MonoBehaviour
{
    public HingeJoint joint;
    public PhysGrabObject physGrabObject;
    public bool broken;
    public bool dead;
    public bool closed = true;
    public bool springy;
    public float closeDisableTimer;

    public void OpenImpulse()
    {
        closed = false;
        closeDisableTimer = Mathf.Max(closeDisableTimer, 1f);
    }

    public void HingeBreakImpulse()
    {
        broken = true;
        if (physGrabObject != null && physGrabObject.rb != null) physGrabObject.rb.AddForce(Vector3.up * 0.5f, ForceMode.Impulse);
    }

    private void OnJointBreak(float force) => broken = true;

    private void Update()
    {
        closeDisableTimer -= Time.deltaTime;
        if (joint != null && !broken) closed = Mathf.Abs(joint.angle) < 3f && closeDisableTimer <= 0f;
    }
}

public class PhysGrabCart : MonoBehaviour { }
public class ValuableObject : MonoBehaviour { }

public class FlashlightController : MonoBehaviour
{
    public PlayerAvatar PlayerAvatar;
    public Light spotlight;
    public bool LightActive = true;
    public float baseIntensity = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (spotlight == null) return;
        spotlight.enabled = LightActive;
        spotlight.intensity = baseIntensity;
    }
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public int levelsCompleted;

    private void Awake() => instance = this;

    /// <summary>Counts the level and loads the next one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool completedLevel, bool levelFailed)
    {
        if (completedLevel) levelsCompleted++;
        SceneManager.LoadScene("Level");
        LevelGenerator.Generate(LevelGenerator.LastSetup);
    }
}

public class RoomVolume : MonoBehaviour
{
    public bool Truck;
    public bool Extraction;
}

public class LevelPoint : MonoBehaviour
{
    public RoomVolume Room;
    public bool Truck;
    public bool inStartRoom;
}

public class PropLight : MonoBehaviour
{
    public Light lightComponent;
    public float originalIntensity = 1f;

    public void SetIntensity(float intensity)
    {
        if (lightComponent != null) lightComponent.intensity = intensity;
    }
}

public class PropLightEmission : MonoBehaviour
{
    public Material material;
    public Color originalEmission = Color.white;
}

public class LightManager : MonoBehaviour
{
    public List<PropLight> propLights = new List<PropLight>();
}

public class EnvironmentDirector : MonoBehaviour
{
    public static EnvironmentDirector Instance;
    private void Awake() => Instance = this;
    public void OverrideAmbientColor(Color color, float time) => RenderSettings.ambientLight = color;
}

public class AudioScare : MonoBehaviour
{
    public static AudioScare instance;
    public AudioClip[] impactSounds = new AudioClip[0];
    public AudioClip[] softSounds = new AudioClip[0];
    private void Awake() => instance = this;
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public bool allExtractionPointsCompleted;
    private void Awake() => instance = this;
}

public class CameraShaker
{
    public float LastStrength;
    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time) => LastStrength = strength;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public CameraShaker CameraShake = new CameraShaker();
    public CameraShaker CameraImpact = new CameraShaker();
    private void Awake() => instance = this;
}

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;
    public Vector3 AimTarget;
    private void Awake() => Instance = this;
    public void AimTargetSet(Vector3 position, float time, float speed, GameObject obj, int priority) => AimTarget = position;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float turnDisableTimer;
    private void Awake() => instance = this;
    public void OverrideDisableTurn(float time, bool _ = false) => turnDisableTimer = time;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    private void Awake() => instance = this;
}

public class EnemySetup : Object
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

public class PrefabRef
{
    public string ResourcePath;
    public GameObject Prefab => Resources.Load<GameObject>(ResourcePath);
}

public class Sound
{
    public float Volume = 1f;
    public float VolumeDefault = 1f;
    public float VolumeRandom;
    public float Pitch = 1f;
    public float PitchDefault = 1f;
    public AudioSource Source;
}

public class BotSystemSpringPoseAnimator : MonoBehaviour
{
    public float defaultSpringSpeed = 20f;
    public float defaultSpringDamping = 0.5f;
}

public enum EnemyState { None, Spawn, ChaseBegin, Chase, Despawn }

public class EnemyParent : MonoBehaviour
{
    public string enemyName = "";
    public Enemy Enemy;
    public GameObject EnableObject;
    public bool Spawned;
    public float SpawnedTimer;
    public float DespawnedTimer;
    public bool forceLeave;
    internal float spawnedTimerPause;
    public void SpawnedTimerPause(float time) => spawnedTimerPause = time;
}

public class EnemyVision : MonoBehaviour
{
    public float disableTimer;
    public void DisableVision(float time) => disableTimer = time;
}

public class EnemyStateStunned : MonoBehaviour
{
    public bool active = true;
    public float overrideDisableTimer;
    public void OverrideDisable(float time) => overrideDisableTimer = time;
}

public class EnemyGrounded : MonoBehaviour
{
    public float disableTimer;
    public void GroundedDisable(float time) => disableTimer = time;
}

public class EnemyJump : MonoBehaviour
{
    public float stuckDisableTimer;
    public void StuckDisable(float time) => stuckDisableTimer = time;
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent = 100;
    public bool impactHurt = true;
    public bool objectHurt = true;
    public bool objectHurtStun = true;
    public List<Material> instancedMaterials = new List<Material>();
    public List<Material> sharedMaterials = new List<Material>();
}

/// <summary>The enemy's movement: an agent driven towards a destination at an overridden speed,
/// held still by Stop.</summary>
public class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent;
    public float DefaultSpeed = 3f;
    internal float overrideTimer, stopTimer;

    private void Awake()
    {
        if (Agent == null) Agent = GetComponent<NavMeshAgent>();
    }

    public void OverrideAgent(float speed, float acceleration, float time)
    {
        overrideTimer = time;
        if (Agent != null) { Agent.speed = speed; Agent.acceleration = acceleration; }
    }

    public void SetDestination(Vector3 destination)
    {
        if (Agent != null) Agent.SetDestination(destination);
    }

    public void Stop(float time) => stopTimer = time;

    public void Warp(Vector3 position, bool _ = false)
    {
        if (Agent != null) Agent.Warp(position);
    }

    private void Update()
    {
        overrideTimer -= Time.deltaTime;
        stopTimer -= Time.deltaTime;
        if (Agent == null) return;
        Agent.isStopped = stopTimer > 0f;
        if (overrideTimer <= 0f) Agent.speed = DefaultSpeed;
        Agent.Advance(Time.deltaTime);
    }
}

/// <summary>The enemy's physical body: it follows the agent unless following is switched off.</summary>
public class EnemyRigidbody : MonoBehaviour
{
    public Rigidbody rb;
    public Transform followTarget;
    public float positionSpeedChase = 3f;
    public float rotationSpeedChase = 2f;
    internal float followPositionTimer, followRotationTimer, customGravityTimer, warpDisableTimer;

    public void DisableFollowPosition(float time, float resetSpeed) => followPositionTimer = time;
    public void DisableFollowRotation(float time, float resetSpeed) => followRotationTimer = time;
    public void DeactivateCustomGravity(float time) => customGravityTimer = time;
    public void WarpDisable(float time) => warpDisableTimer = time;

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        followPositionTimer -= dt;
        followRotationTimer -= dt;
        customGravityTimer -= dt;
        warpDisableTimer -= dt;
        if (rb == null || followTarget == null) return;
        if (followPositionTimer <= 0f)
        {
            rb.position = followTarget.position;
            rb.linearVelocity = Vector3.zero;
        }
        if (followRotationTimer <= 0f)
        {
            rb.rotation = followTarget.rotation;
            rb.angularVelocity = Vector3.zero;
        }
    }
}

public class Enemy : MonoBehaviour
{
    public Transform CenterTransform;
    public EnemyState CurrentState;
    public EnemyParent EnemyParent;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyRigidbody Rigidbody;
    public EnemyHealth Health;
    public EnemyVision Vision;
    public EnemyStateStunned StateStunned;
    public EnemyGrounded Grounded;
    public EnemyJump Jump;
    public bool HasGrounded => Grounded != null;
    public bool HasJump => Jump != null;
    public PlayerAvatar TargetPlayerAvatar;
    public int TargetPlayerViewID;
    internal float freezeTimer;

    public void EnemyTeleported(Vector3 position)
    {
        transform.position = position;
        if (NavMeshAgent != null) NavMeshAgent.Warp(position);
        if (Rigidbody != null && Rigidbody.rb != null) Rigidbody.rb.position = position;
    }

    public void Freeze(float time)
    {
        freezeTimer = time;
        if (NavMeshAgent != null) NavMeshAgent.Stop(time);
    }

    public void Spawn()
    {
        CurrentState = EnemyState.Spawn;
        if (EnemyParent != null && EnemyParent.EnableObject != null) EnemyParent.EnableObject.SetActive(true);
    }
}

public class EnemyUpscreamAnim : MonoBehaviour
{
    public Animator animator;
    public Sound stepSound = new Sound();
    public Sound sfxAttackGlobal = new Sound();
    public Sound sfxAttackLocal = new Sound();
    public Sound hurtSound = new Sound();
}

/// <summary>The screamer's own AI: its spawn ends in Idle after a moment, in GoToPlayer it attacks
/// its target once in reach, and an attack ends after a moment.</summary>
public class EnemyUpscream : MonoBehaviour
{
    public enum State { Spawn, Idle, Roam, Investigate, PlayerNotice, GoToPlayer, Attack, Leave, Stun }

    public const float SpawnTime = 1f;
    public const float AttackReach = 2f;
    public const float AttackTime = 1.2f;

    public State currentState = State.Spawn;
    public float stateTimer;
    public PlayerAvatar targetPlayer;
    public int attacks;
    public Enemy enemy;
    public EnemyUpscreamAnim upscreamAnim;
    internal float stateTime;

    public void UpdateState(State state)
    {
        if (state == currentState) return;
        currentState = state;
        stateTime = 0f;
    }

    private void Update()
    {
        stateTimer -= Time.deltaTime;
        stateTime += Time.deltaTime;
        Transform self = enemy != null ? enemy.transform : transform;
        if (currentState == State.Spawn && stateTime > SpawnTime)
        {
            UpdateState(State.Idle);
        }
        else if (currentState == State.GoToPlayer && targetPlayer != null
            && Vector3.Distance(self.position, targetPlayer.transform.position) < AttackReach)
        {
            attacks++;
            UpdateState(State.Attack);
        }
        else if (currentState == State.Attack && stateTime > AttackTime)
        {
            UpdateState(State.Idle);
        }
    }
}
