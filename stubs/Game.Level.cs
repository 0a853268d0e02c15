// Stand-in for the game's level generation: LevelGenerator builds one small level shared by the
// example and the tests: a truck room, a corridor, a passage and two rooms with floors, walls and flat
// ceilings, lamps and a neon strip, a cart holding a valuable, loose valuables, a hinged door
// and a locker, the local player (and a second one on request), the scare pools, and the
// screamer's and the Loom's enemy setups.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();

    /// <summary>What the last level was built with, reused by the next level.</summary>
    public static bool LastSetup;

    public PlayerAvatar LocalPlayer;
    public PlayerAvatar OtherPlayer;
    public PhysGrabHinge Door;
    public PhysGrabHinge LockerDoor;
    public readonly List<ValuableObject> Valuables = new List<ValuableObject>();
    public readonly List<PropLight> Lamps = new List<PropLight>();
    public readonly List<PropLightEmission> Neon = new List<PropLightEmission>();

    /// <summary>
    /// Unity's Shader has no public constructor, since shaders come from Shader.Find or from
    /// assets; here each one is built from a name and a list of property names.
    /// </summary>
    private static readonly Shader Lit = new Shader("Standard", "_Color", "_EmissionColor");
    private static readonly Shader Skin = new Shader("Hurtable/Skin", "_AlbedoTexture", "_AlbedoColor", "_MetallicTexture", "_Metallic",
        "_SmoothnessTexture", "_Smoothness", "_EmissionColor", "_FresnelColor", "_FresnelAmount", "_FresnelScale", "_FresnelPower",
        "_FresnelBias", "_FresnelEmission");

    private static readonly Mesh Cube = MakeCube();

    private void Awake() => Instance = this;

    /// <summary>Builds the level; the persistent managers are made once and kept.</summary>
    public static LevelGenerator Generate(bool secondPlayer = false)
    {
        LastSetup = secondPlayer;
        if (RunManager.instance == null)
        {
            var run = new GameObject("Run Manager");
            Object.DontDestroyOnLoad(run);
            run.AddComponent<RunManager>();
        }
        var root = new GameObject("Level Generator");
        LevelGenerator level = root.AddComponent<LevelGenerator>();
        // Builds the same fixed layout on every call, all within this call. The game's generator
        // instead assembles each level from randomly picked modules.
        level.Build();
        level.Generated = true;
        return level;
    }

    private void Build()
    {
        new GameObject("Game Director", typeof(GameDirector));
        new GameObject("Round Director", typeof(RoundDirector));
        new GameObject("Environment Director", typeof(EnvironmentDirector));
        new GameObject("Camera Aim", typeof(CameraAim));
        var lights = new GameObject("Light Manager").AddComponent<LightManager>();
        var scare = new GameObject("Audio Scare").AddComponent<AudioScare>();
        scare.impactSounds = Enumerable.Range(1, 4).Select(i => new AudioClip("impact " + i, 2f)).ToArray();
        scare.softSounds = Enumerable.Range(1, 4).Select(i => new AudioClip("soft " + i, 2f)).ToArray();
        RenderSettings.ambientLight = new Color(0.2f, 0.2f, 0.25f, 1f);

        // Truck room west, corridor along x, room A east behind a door, room B north through a
        // short passage with a locker; each floor's sides are walled where no other floor meets them.
        RoomVolume truck = Room("Truck Room", new Vector3(-16f, 0f, 0f), new Vector3(8f, 4f, 8f), truckRoom: true);
        RoomVolume corridor = Room("Corridor", new Vector3(0f, 0f, 0f), new Vector3(24f, 3f, 3f));
        RoomVolume roomA = Room("Room A", new Vector3(20f, 0f, 0f), new Vector3(16f, 4f, 12f));
        Room("Passage", new Vector3(2f, 0f, 2.5f), new Vector3(3f, 3f, 2f));
        RoomVolume roomB = Room("Room B", new Vector3(2f, 0f, 10f), new Vector3(12f, 4f, 13f));
        Walls();
        Point(truck, new Vector3(-16f, 0f, 0f), truckPoint: true);
        Point(corridor, new Vector3(-6f, 0f, 0f));
        Point(corridor, new Vector3(6f, 0f, 0f));
        Point(roomA, new Vector3(18f, 0f, 3f));
        Point(roomA, new Vector3(24f, 0f, -3f));
        Point(roomB, new Vector3(0f, 0f, 12f));
        Point(roomB, new Vector3(5f, 0f, 6f));

        foreach (Vector3 at in new[] { new Vector3(-16f, 3.6f, 0f), new Vector3(0f, 2.7f, 0f), new Vector3(20f, 3.6f, 0f), new Vector3(2f, 3.6f, 10f) })
        {
            var lamp = new GameObject("Lamp");
            lamp.transform.position = at;
            Light light = lamp.AddComponent<Light>();
            light.intensity = 1.2f;
            PropLight prop = lamp.AddComponent<PropLight>();
            prop.lightComponent = light;
            prop.originalIntensity = 1.2f;
            lights.propLights.Add(prop);
            Lamps.Add(prop);
        }
        var neon = new GameObject("Neon Strip");
        neon.transform.position = new Vector3(8f, 2.5f, 1.4f);
        var neonMaterial = new Material(Lit) { name = "Neon" };
        neonMaterial.SetColor("_EmissionColor", new Color(0.2f, 1f, 1f, 1f));
        neon.AddComponent<MeshFilter>().sharedMesh = Cube;
        neon.AddComponent<MeshRenderer>().sharedMaterial = neonMaterial;
        PropLightEmission emission = neon.AddComponent<PropLightEmission>();
        emission.material = neonMaterial;
        emission.originalEmission = neonMaterial.GetColor("_EmissionColor");
        Neon.Add(emission);

        var cart = new GameObject("Cart");
        cart.transform.position = new Vector3(-14f, 0f, 2f);
        cart.AddComponent<PhysGrabCart>();
        Box(cart.transform, "Cart Base", new Vector3(0f, 0.55f, 0f), new Vector3(1.2f, 0.1f, 0.8f));
        ValuableObject carried = Valuable("Valuable Goblet", new Vector3(-14f, 0.8f, 2f), new Color(1f, 0.8f, 0.2f));
        carried.transform.SetParent(cart.transform, true);
        Valuable("Valuable Vase", new Vector3(-2f, 0.2f, 0.5f), new Color(0.3f, 0.5f, 1f));
        Valuable("Valuable Clock", new Vector3(18f, 0.2f, 2f), new Color(0.6f, 0.4f, 0.2f));
        Valuable("Valuable Radio", new Vector3(3f, 0.2f, 11f), new Color(0.2f, 0.7f, 0.3f));

        Door = HingedLeaf("Door", new Vector3(12f, 0f, -1.5f), new Vector3(0.1f, 2.4f, 3f), new Vector3(0f, 0f, 1.5f));
        Locker();
        LocalPlayer = Player("Player", new Vector3(-12f, 0f, 0f), local: true);
        if (LastSetup) Join();
        Enemies();
    }

    private RoomVolume Room(string name, Vector3 floorCentre, Vector3 size, bool truckRoom = false)
    {
        var go = new GameObject(name);
        go.transform.position = floorCentre;
        RoomVolume room = go.AddComponent<RoomVolume>();
        room.Truck = truckRoom;
        BoxCollider volume = new GameObject("Volume").AddComponent<BoxCollider>();
        volume.transform.SetParent(go.transform, false);
        volume.isTrigger = true;
        volume.gameObject.layer = 2;
        volume.center = new Vector3(0f, size.y * 0.5f, 0f);
        volume.size = size;
        Box(go.transform, "Floor", new Vector3(0f, -0.1f, 0f), new Vector3(size.x, 0.2f, size.z));
        var floor = new Bounds(floorCentre + new Vector3(0f, -0.1f, 0f), new Vector3(size.x, 0.2f, size.z));
        NavMesh.AddFloor(floor);
        _floors.Add((floor, size.y, go.transform));
        Box(go.transform, "Ceiling", new Vector3(0f, size.y + 0.1f, 0f), new Vector3(size.x, 0.2f, size.z));
        return room;
    }

    // Each room's floor box and ceiling height, from which the walls are made.
    private readonly List<(Bounds floor, float height, Transform room)> _floors = new List<(Bounds, float, Transform)>();
    private const float WallThickness = 0.2f;

    // Every side of every floor gets a wall just outside it, from under the floor to over the
    // ceiling, except where another floor at that height carries on past the side: that span is
    // the open portal, with a lintel above it when the floor beyond has a lower ceiling.
    private void Walls()
    {
        foreach ((Bounds f, float height, Transform room) in _floors)
        {
            float top = f.max.y, roof = top + height + WallThickness;
            foreach ((int axis, float sign) in new[] { (0, -1f), (0, 1f), (2, -1f), (2, 1f) })
            {
                int along = 2 - axis;
                float line = sign > 0f ? f.max[axis] : f.min[axis];
                var open = new List<(float lo, float hi, float height)>();
                foreach ((Bounds g, float gHeight, Transform _) in _floors)
                {
                    bool beyond = sign > 0f ? g.max[axis] > line + 0.01f && g.min[axis] <= line + 0.01f
                                            : g.min[axis] < line - 0.01f && g.max[axis] >= line - 0.01f;
                    float lo = Mathf.Max(f.min[along], g.min[along]), hi = Mathf.Min(f.max[along], g.max[along]);
                    if (beyond && Mathf.Abs(g.max.y - top) < 0.05f && hi - lo > 0.01f) open.Add((lo, hi, gHeight));
                }
                float at = f.min[along];
                foreach ((float lo, float hi, float gHeight) in open.OrderBy(o => o.lo))
                {
                    if (lo > at) Wall(room, axis, line, sign, at, lo, f.min.y, roof);
                    if (gHeight < height) Wall(room, axis, line, sign, lo, hi, top + gHeight, roof);
                    at = Mathf.Max(at, hi);
                }
                if (at < f.max[along]) Wall(room, axis, line, sign, at, f.max[along], f.min.y, roof);
            }
        }
    }

    // A wall box outside the side at `line`, spanning [lo, hi] along it and [bottom, roof] up. An end at
    // a corner with no floor beyond is carried across the corner so the walls close there.
    private void Wall(Transform room, int axis, float line, float sign, float lo, float hi, float bottom, float roof)
    {
        int along = 2 - axis;
        bool Outside(float at)
        {
            Vector3 p = Vector3.zero;
            p[axis] = line + sign * WallThickness * 0.5f;
            p[along] = at;
            return !_floors.Any(o => p.x > o.floor.min.x && p.x < o.floor.max.x && p.z > o.floor.min.z && p.z < o.floor.max.z);
        }
        if (Outside(lo - WallThickness * 0.5f)) lo -= WallThickness;
        if (Outside(hi + WallThickness * 0.5f)) hi += WallThickness;
        Vector3 centre = new Vector3(0f, (bottom + roof) * 0.5f, 0f), size = new Vector3(0f, roof - bottom, 0f);
        centre[axis] = line + sign * WallThickness * 0.5f;
        size[axis] = WallThickness;
        centre[along] = (lo + hi) * 0.5f;
        size[along] = hi - lo;
        Box(room, "Wall", centre - room.position, size);
    }

    private void Point(RoomVolume room, Vector3 at, bool truckPoint = false)
    {
        var go = new GameObject("Level Point");
        go.transform.position = at;
        LevelPoint point = go.AddComponent<LevelPoint>();
        point.Room = room;
        point.Truck = truckPoint;
        point.inStartRoom = truckPoint;
        LevelPathPoints.Add(point);
    }

    private static BoxCollider Box(Transform parent, string name, Vector3 localCentre, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localCentre;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        return box;
    }

    private ValuableObject Valuable(string name, Vector3 at, Color colour)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        var rb = go.AddComponent<Rigidbody>();
        rb.mass = 2f;
        go.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.4f, 0.4f);
        go.AddComponent<PhysGrabObject>().rb = rb;
        go.AddComponent<PhotonView>().ViewID = PhotonNetwork.AllocateViewID();
        var mesh = new GameObject(name + " Mesh");
        mesh.transform.SetParent(go.transform, false);
        mesh.transform.localScale = new Vector3(0.4f, 0.4f, 0.4f);
        mesh.AddComponent<MeshFilter>().sharedMesh = MakeCube(name.Replace("Valuable ", "") + " mesh");
        mesh.AddComponent<MeshRenderer>().sharedMaterial = new Material(Lit) { name = name, color = colour };
        ValuableObject valuable = go.AddComponent<ValuableObject>();
        Valuables.Add(valuable);
        return valuable;
    }

    // A leaf on a hinge at its edge: the joint turns about the vertical axis through the anchor.
    private PhysGrabHinge HingedLeaf(string name, Vector3 hingeAt, Vector3 size, Vector3 anchorToCentre)
    {
        var go = new GameObject(name);
        go.transform.position = hingeAt + anchorToCentre + Vector3.up * (size.y * 0.5f);
        var rb = go.AddComponent<Rigidbody>();
        rb.mass = 8f;
        rb.inertiaTensor = new Vector3(4f, 4f, 4f);
        go.AddComponent<BoxCollider>().size = size;
        go.AddComponent<MeshFilter>().sharedMesh = Cube;
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Lit) { name = name };
        PhysGrabObject leaf = go.AddComponent<PhysGrabObject>();
        leaf.rb = rb;
        go.AddComponent<PhotonView>().ViewID = PhotonNetwork.AllocateViewID();
        HingeJoint joint = go.AddComponent<HingeJoint>();
        joint.anchor = -anchorToCentre - Vector3.up * (size.y * 0.5f);
        joint.axis = Vector3.up;
        joint.useLimits = true;
        joint.limits = new JointLimits { min = -110f, max = 110f };
        PhysGrabHinge hinge = go.AddComponent<PhysGrabHinge>();
        hinge.joint = joint;
        hinge.physGrabObject = leaf;
        return hinge;
    }

    // A closet of three walls in room B whose open side faces south, shut by a hinged door.
    private void Locker()
    {
        var locker = new GameObject("Locker");
        locker.transform.position = new Vector3(-2f, 0f, 14f);
        Box(locker.transform, "Locker Back", new Vector3(0f, 1.1f, 0.5f), new Vector3(1f, 2.2f, 0.1f));
        Box(locker.transform, "Locker Left", new Vector3(-0.5f, 1.1f, 0f), new Vector3(0.1f, 2.2f, 1f));
        Box(locker.transform, "Locker Right", new Vector3(0.5f, 1.1f, 0f), new Vector3(0.1f, 2.2f, 1f));
        Box(locker.transform, "Locker Top", new Vector3(0f, 2.25f, 0f), new Vector3(1f, 0.1f, 1f));
        LockerDoor = HingedLeaf("Locker Door", new Vector3(-2.45f, 0f, 13.45f), new Vector3(0.9f, 2.1f, 0.06f), new Vector3(0.45f, 0f, 0f));
    }

    /// <summary>Where a player stands to hide in the locker.</summary>
    public Vector3 LockerInside => new Vector3(-2f, 0f, 14f);

    private PlayerAvatar Player(string name, Vector3 at, bool local)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
        avatar.isLocal = local;
        avatar.playerName = name;
        avatar.photonView = go.AddComponent<PhotonView>();
        // PhotonView.IsMine is read-only in PUN, where it follows from the view's owner; here it
        // is set directly to mark the local player's view.
        avatar.photonView.IsMine = local;
        avatar.photonView.ViewID = PhotonNetwork.AllocateViewID();
        avatar.physGrabber = go.AddComponent<PhysGrabber>();
        avatar.physGrabber.playerAvatar = avatar;
        avatar.RoomVolumeCheck = go.AddComponent<RoomVolumeCheck>();

        var eye = new GameObject("Camera");
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        avatar.localCamera = eye.AddComponent<PlayerLocalCamera>();
        if (local)
        {
            eye.tag = "MainCamera";
            eye.AddComponent<Camera>();
            go.AddComponent<PlayerController>();
        }
        var flashlight = new GameObject("Flashlight");
        flashlight.transform.SetParent(eye.transform, false);
        FlashlightController controller = flashlight.AddComponent<FlashlightController>();
        controller.PlayerAvatar = avatar;
        controller.spotlight = flashlight.AddComponent<Light>();
        controller.spotlight.type = LightType.Spot;

        var body = new GameObject("Tumble");
        body.transform.SetParent(go.transform, false);
        body.transform.localPosition = new Vector3(0f, 0.5f, 0f);
        var rb = body.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.mass = 3f;
        // One metre tall about its centre, so the body at rest on a floor has the feet on it.
        CapsuleCollider capsule = body.AddComponent<CapsuleCollider>();
        capsule.radius = 0.3f;
        capsule.height = 1f;
        PhysGrabObject grab = body.AddComponent<PhysGrabObject>();
        grab.rb = rb;
        PlayerTumble tumble = body.AddComponent<PlayerTumble>();
        tumble.rb = rb;
        tumble.physGrabObject = grab;
        tumble.playerAvatar = avatar;
        avatar.tumble = tumble;
        // The body goes its own way while tumbling, so it is not a child of the avatar.
        body.transform.SetParent(null, true);
        return avatar;
    }

    /// <summary>A second player beside the local one.</summary>
    public PlayerAvatar Join()
    {
        if (OtherPlayer == null)
            OtherPlayer = Player("Player 2", LocalPlayer.transform.position + new Vector3(1.5f, 0f, 0f), local: false);
        return OtherPlayer;
    }

    public void Leave()
    {
        if (OtherPlayer == null) return;
        Object.Destroy(OtherPlayer.tumble.gameObject);
        Object.Destroy(OtherPlayer.gameObject);
        OtherPlayer = null;
    }

    private static void Enemies()
    {
        var director = new GameObject("Enemy Director").AddComponent<EnemyDirector>();
        REPOLib.Modules.Enemies.Clear();
        EnemySetup scream = Setup("Enemy - Upscream", "Enemies/Enemy - Upscream", BuildScreamer());
        EnemySetup loom = Setup("Enemy - Loom", "Enemies/Enemy - Loom", BuildLoom());
        director.enemiesDifficulty1.Add(loom);
        director.enemiesDifficulty2.Add(scream);
    }

    private static EnemySetup Setup(string name, string path, GameObject prefab)
    {
        // Unity's Resources class cannot take assets at run time and only loads what was built
        // into Resources folders, so registering a prefab under a path has no Unity counterpart.
        Resources.Register(path, prefab);
        var setup = new EnemySetup { name = name };
        setup.spawnObjects.Add(new PrefabRef { ResourcePath = path });
        REPOLib.Modules.Enemies.RegisterEnemy(setup);
        return setup;
    }

    private static GameObject Asset(string name)
    {
        var go = new GameObject(name);
        // Unity's GameObject has no such call. A GameObject made with new is always placed in the
        // active scene, and prefabs come from the project's assets.
        go.MarkAsAsset();
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 local)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = local;
        return go;
    }

    private static MeshRenderer Visual(GameObject go, Shader shader, Vector3 scale)
    {
        go.transform.localScale = scale;
        go.AddComponent<MeshFilter>().sharedMesh = MakeCube(go.name + " mesh");
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = new Material(shader) { name = go.name };
        return r;
    }

    private static GameObject BuildScreamer()
    {
        GameObject root = Asset("Enemy - Upscream");
        EnemyParent parent = root.AddComponent<EnemyParent>();
        parent.enemyName = "Upscream";
        root.AddComponent<PhotonView>();
        GameObject enable = Child(root, "Enable", Vector3.zero);
        parent.EnableObject = enable;

        GameObject controller = Child(enable, "Controller", Vector3.zero);
        Enemy enemy = controller.AddComponent<Enemy>();
        parent.Enemy = enemy;
        enemy.EnemyParent = parent;
        controller.AddComponent<NavMeshAgent>();
        enemy.NavMeshAgent = controller.AddComponent<EnemyNavMeshAgent>();
        enemy.NavMeshAgent.Agent = controller.GetComponent<NavMeshAgent>();
        enemy.Health = controller.AddComponent<EnemyHealth>();
        enemy.Vision = controller.AddComponent<EnemyVision>();
        enemy.StateStunned = controller.AddComponent<EnemyStateStunned>();
        enemy.Grounded = controller.AddComponent<EnemyGrounded>();
        enemy.Jump = controller.AddComponent<EnemyJump>();
        EnemyUpscream ai = controller.AddComponent<EnemyUpscream>();
        ai.enemy = enemy;

        GameObject body = Child(enable, "Rigidbody", Vector3.zero);
        EnemyRigidbody enemyBody = body.AddComponent<EnemyRigidbody>();
        enemyBody.rb = body.AddComponent<Rigidbody>();
        enemyBody.rb.mass = 20f;
        enemyBody.followTarget = controller.transform;
        CapsuleCollider capsule = body.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.height = 1.8f;
        capsule.radius = 0.4f;
        body.AddComponent<PhysGrabObject>().rb = enemyBody.rb;
        enemy.Rigidbody = enemyBody;
        enemy.CenterTransform = body.transform;

        GameObject visuals = Child(body, "Visuals", Vector3.zero);
        EnemyUpscreamAnim anim = visuals.AddComponent<EnemyUpscreamAnim>();
        anim.animator = visuals.AddComponent<Animator>();
        foreach (Sound s in new[] { anim.stepSound, anim.sfxAttackGlobal, anim.sfxAttackLocal, anim.hurtSound })
            s.Source = Child(visuals, "Sound", Vector3.zero).AddComponent<AudioSource>();
        ai.upscreamAnim = anim;
        visuals.AddComponent<BotSystemSpringPoseAnimator>();
        Visual(Child(visuals, "upscream_body", new Vector3(0f, 0.9f, 0f)), Skin, new Vector3(0.6f, 0.8f, 1f));
        GameObject neck = Child(visuals, "Neck", new Vector3(0f, 1.5f, 0.4f));
        Visual(Child(neck, "upscream_head", Vector3.zero), Skin, new Vector3(0.4f, 0.4f, 0.4f));
        Visual(Child(neck, "eye_L", new Vector3(-0.1f, 0.1f, 0.2f)), Skin, new Vector3(0.05f, 0.05f, 0.05f));
        Visual(Child(neck, "eye_R", new Vector3(0.1f, 0.1f, 0.2f)), Skin, new Vector3(0.05f, 0.05f, 0.05f));
        foreach ((string side, float x) in new[] { ("L", -0.3f), ("R", 0.3f) })
        {
            GameObject upper = Child(visuals, "leg_front_01_" + side, new Vector3(x, 1.2f, 0.4f));
            GameObject lower = Child(upper, "leg_front_02_" + side, new Vector3(0f, -0.2f, 0.3f));
            Visual(Child(lower, "leg_front_02_" + side + "_mesh", new Vector3(0f, -0.2f, 0.1f)), Skin, new Vector3(0.1f, 0.4f, 0.1f));
            GameObject foot = Child(lower, "leg_front_03_" + side, new Vector3(0f, -0.4f, 0.2f));
            Visual(Child(foot, "leg_front_03_" + side + "_mesh", new Vector3(0f, -0.2f, 0f)), Skin, new Vector3(0.08f, 0.4f, 0.08f));
        }
        return root;
    }

    private static GameObject BuildLoom()
    {
        GameObject root = Asset("Enemy - Loom");
        EnemyParent parent = root.AddComponent<EnemyParent>();
        parent.enemyName = "Loom";
        GameObject enable = Child(root, "Enable", Vector3.zero);
        GameObject head = Child(enable, "Head ANIM", new Vector3(0f, 1.6f, 0f));
        head.AddComponent<Animator>();
        Visual(Child(head, "loom_head", Vector3.zero), Lit, new Vector3(0.5f, 0.5f, 0.5f));
        GameObject jaw = Child(head, "jaw", new Vector3(0f, -0.2f, 0.1f));
        Visual(Child(jaw, "loom_jaw_mesh", Vector3.zero), Lit, new Vector3(0.3f, 0.1f, 0.3f));
        GameObject particles = Child(root, "Particles", new Vector3(0f, 1.6f, 0f));
        particles.AddComponent<ParticleSystem>();
        particles.AddComponent<ParticleSystemRenderer>();
        return root;
    }

    /// <summary>A unit cube, eight corners and twelve triangles, with outward normals per corner.</summary>
    public static Mesh MakeCube(string name = "Cube")
    {
        // Unity's built-in cube has 24 vertices, four per face, so its faces shade flat. These 8
        // shared corners get diagonal normals, so lighting blends across the edges.
        var v = new Vector3[8];
        for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
        int[] t =
        {
            0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
            2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5,
        };
        var mesh = new Mesh { name = name, vertices = v, triangles = t };
        mesh.normals = v.Select(x => x.normalized).ToArray();
        return mesh;
    }
}
