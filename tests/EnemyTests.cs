/*
 * Drives the enhanced enemy end to end through the test Host. Each test starts a fresh host with
 * "Section.Key=value" settings, gets him through the + key or through the infection, advances
 * simulated time, then asserts on phase, transforms, raised network events and private state. Him,
 * Ai and Body query the scene again on every use, so after a second Host.Start they follow the new
 * enemy. Private fields and methods are reached by name through reflection, so renaming them
 * breaks these tests at run time rather than at compile time.
 */
using System.Linq;
using System.Reflection;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace REPO.Him.Tests;

public class EnemyTests
{
    /// <summary>
    /// Debug hotkeys enable the + key that Summon presses; Hunt.Duration fixes the hunt length so
    /// timing assertions do not depend on the default.
    /// </summary>
    private static readonly string[] Hunt = { "Diagnostics.DebugHotkeys=true", "Hunt.Duration=60" };

    /// <summary>
    /// Returns null once he is destroyed; Ai and Body dereference it and so throw instead.
    /// </summary>
    private static UpscreamEnhancer Him => Object.FindAnyObjectByType<UpscreamEnhancer>();
    private static EnemyUpscream Ai => Him.GetComponentInChildren<EnemyUpscream>();
    private static Enemy Body => Him.GetComponentInChildren<Enemy>();

    /// <summary>
    /// Only finds private instance fields declared on the runtime type itself; a wrong name gives a
    /// NullReferenceException and a wrong T an InvalidCastException.
    /// </summary>
    private static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

    /// <summary>
    /// Uses the first path point in the named room and throws if the level has no such room.
    /// </summary>
    private static Vector3 PointIn(Host host, string room) =>
        host.Level.LevelPathPoints.First(p => p.Room.name == room).transform.position;

    /// <summary>The + key: he spawns in front of the player, straight into the hunt.</summary>
    private static UpscreamEnhancer Summon(Host host)
    {
        // Press already steps one frame; RunUntil then allows up to a second for him to appear,
        // and the extra 0.05 s runs further frames before the caller sees him.
        host.Press(KeyCode.KeypadPlus);
        Assert.True(host.RunUntil(() => Him != null, 1f));
        host.Run(0.05f);
        return Him;
    }

    [Fact]
    public void Spawn_PlusKeyGoesStraightIntoTheHuntAtTheSpotFacingThePlayer()
    {
        var host = Host.Start(Hunt);
        // The expected spot is three metres ahead of the player; the assertion below adds half a
        // metre of height.
        Vector3 spot = host.Player.transform.position + host.Player.transform.forward * 3f;
        UpscreamEnhancer him = Summon(host);

        Assert.Equal(HimPhase.Hunting, HimRound.Phase);
        Assert.Equal(spot + Vector3.up * 0.5f, him.transform.position);
        // A dot product above 0.9 means his forward is within about 25.8 degrees of the direction
        // back to the player.
        Assert.True(Vector3.Dot(him.transform.forward, (host.Player.transform.position - spot).normalized) > 0.9f);
        Assert.Contains(him.GetComponent<EnemyParent>(), EnemyDirector.instance.enemiesSpawned);
    }

    [Fact]
    public void Spawn_FindSetupPrefersTheScreamerThenAnAnnouncedNameThenAny()
    {
        Host.Start();
        EnemyDirector director = EnemyDirector.instance;
        // With the default director lists, the screamer's setup is found by name.
        Assert.Equal("Enemy - Upscream", HuntDirector.FindSetup().name);

        // Without it, an enemy whose prefab announces a shriek; without that, whatever is first.
        director.enemiesDifficulty2.Clear();
        var prefab = new GameObject("Enemy - Banshee");
        prefab.MarkAsAsset();
        prefab.AddComponent<EnemyParent>().enemyName = "Shrieker";
        Resources.Register("Enemies/Enemy - Banshee", prefab);
        var banshee = new EnemySetup { name = "Enemy - Banshee" };
        banshee.spawnObjects.Add(new PrefabRef { ResourcePath = "Enemies/Enemy - Banshee" });
        director.enemiesDifficulty3.Add(banshee);
        // FindSetup caches its result in _cachedSetup, so the cache is cleared before each lookup;
        // otherwise the earlier answer would come back.
        Host.SetStatic(typeof(HuntDirector), "_cachedSetup", null);
        Assert.Same(banshee, HuntDirector.FindSetup());

        // With no screamer and no announcing prefab left, the first remaining setup, "Enemy -
        // Loom", is taken and a warning is logged.
        director.enemiesDifficulty3.Clear();
        Host.SetStatic(typeof(HuntDirector), "_cachedSetup", null);
        Assert.Equal("Enemy - Loom", HuntDirector.FindSetup().name);
        Assert.Contains("[Warning: Him] [Him] Upscream not found; falling back to 'Enemy - Loom'.", Host.Log);
    }

    [Fact]
    public void Spawn_AClientsRequestIsSpawnedByTheHostAndEnhancedOnceOnEveryClient()
    {
        var host = Host.Start(Hunt, multiplayer: true);
        Vector3 at = PointIn(host, "Corridor");
        // Raised to the master client as a client's request would be: position, rotation and the
        // requesting player's view id.
        HimPlugin.RequestEvent.RaiseEvent(new object[] { at, Quaternion.identity, host.Player.photonView.ViewID },
            NetworkingEvents.RaiseMasterClient, ExitGames.Client.Photon.SendOptions.SendReliable);
        host.Run(2f);

        // Single fails if Him_Enhance was raised more than once; its content carries the enemy's
        // view id and then the carrier's.
        var enhance = NetworkedEvent.Raised.Single(e => e.Name == "Him_Enhance");
        Assert.Equal(Him.GetComponent<Photon.Pun.PhotonView>().ViewID, ((object[])enhance.Content)[0]);
        Assert.Equal(host.Player.photonView.ViewID, ((object[])enhance.Content)[1]);
        // Exactly one UpscreamEnhancer must exist, so the enhancement was not added twice on the
        // host.
        Assert.Single(Object.FindObjectsByType<UpscreamEnhancer>(FindObjectsSortMode.None));
    }

    [Fact]
    public void Enhancement_HimWithTheLoomHeadHealthSizeVoiceAndDarkness()
    {
        // Append yields an IEnumerable, hence ToArray; Health=777 is checked against the body's
        // health below.
        var host = Host.Start(Hunt.Append("Hunt.Health=777").ToArray());
        UpscreamEnhancer him = Summon(host);
        host.Run(0.5f);

        Assert.Equal("Him", him.name);
        Assert.Equal("Him", him.GetComponent<EnemyParent>().enemyName);
        // The scale is compared to three decimal places.
        Assert.Equal(1.35f, him.transform.localScale.x, 3);
        Transform neck = him.GetComponentsInChildren<Transform>(true).First(t => t.name == "Neck");
        Assert.NotNull(neck.Find("Head ANIM"));
        Assert.NotNull(neck.Find("Head ANIM/jaw"));
        Assert.NotNull(neck.Find("Particles"));
        // The screamer's own eye and head meshes must all be disabled once the Loom head sits
        // under the neck.
        Assert.All(neck.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.name.StartsWith("eye_") || r.name == "upscream_head"),
            r => Assert.False(r.enabled));
        Assert.NotNull(neck.GetComponentsInChildren<Light>(true).SingleOrDefault(l => l.name == "HimFaceLight" && l.enabled));
        Assert.Equal(777, Body.Health.health);
        Assert.False(Body.StateStunned.active);
        Assert.Equal(0.85f, Ai.upscreamAnim.sfxAttackGlobal.Source.GetComponent<AudioDistortionFilter>().distortionLevel);
        // The darkness overlay is found as a RawImage whose parent is named HimDarkness;
        // SingleOrDefault also fails if there are two.
        Assert.NotNull(GameObject.FindObjectsByType<UnityEngine.UI.RawImage>(FindObjectsSortMode.None).SingleOrDefault(i => i.transform.parent.name == "HimDarkness"));
        Assert.Equal(HimPhase.Hunting, HimRound.Phase);
    }

    [Fact]
    public void Enhancement_ACarrierResolvedOnlyInStartGetsOneDarkening()
    {
        var host = Host.Start();
        // SpawnEnemy returns the spawned parents; the first is used, and the enhancer is added by
        // hand instead of through the request event.
        EnemyParent parent = Enemies.SpawnEnemy(HuntDirector.FindSetup(), PointIn(host, "Corridor"), Quaternion.identity, false)[0];
        // As when the carrier was not yet listed at the enhancement: his view id is resolved in Start.
        parent.gameObject.AddComponent<UpscreamEnhancer>().Initialise(parent, host.Player.photonView.ViewID, null);
        host.Run(0.5f);
        // Exactly one overlay must exist, so resolving the carrier late in Start does not add a
        // second darkening.
        Assert.Single(Object.FindObjectsByType<UnityEngine.UI.RawImage>(FindObjectsSortMode.None), i => i.transform.parent.name == "HimDarkness");
    }

    [Fact]
    public void Enhancement_WithoutTheCeilingAmbushHeLeavesAfterTheHunt()
    {
        // With the ceiling ambush off and a 10-second hunt, he is still present at 9 s and gone by
        // 10.5 s, both counted after Summon's own frames.
        var host = Host.Start(new[] { "Diagnostics.DebugHotkeys=true", "Hunt.Duration=10", "Hunt.CeilingAmbush=false" });
        Summon(host);
        host.Run(9f);
        Assert.NotNull(Him);
        host.Run(1.5f);
        Assert.Null(Him);
        // He must also be taken off the director's spawned list, not only destroyed.
        Assert.Empty(EnemyDirector.instance.enemiesSpawned);
    }

    [Fact]
    public void Chase_AfterARealArrivalHeClosesOnTheCarrier()
    {
        // He arrives where the carried valuable is held, above the floor, and must still find it.
        var host = Host.Start(RoundTests.Quick);
        RoundTests.CarryAndLookAway(host, RoundTests.Infect(host));
        // Here he comes from the infection rather than the + key, so up to 40 s are allowed for
        // him to appear.
        Assert.True(host.RunUntil(() => Him != null, 40f));
        // Releasing the valuable and moving the player to Room A means he must track the player,
        // not the spot where he arrived.
        host.Player.physGrabber.Release();
        host.Player.transform.position = PointIn(host, "Room A");
        Assert.True(host.RunUntil(() => Vector3.Distance(Him.BodyPosition, host.Player.transform.position) < 4f, 20f));
    }

    [Fact]
    public void Chase_SlowUpCloseChaseSpeedFarOff()
    {
        var host = Host.Start(Hunt.Append("Hunt.ChaseSpeed=12").ToArray());
        Summon(host);
        host.Run(1.5f);
        // Close to the player his agent runs at 3.2 whatever ChaseSpeed is set to.
        Assert.Equal(3.2f, Body.NavMeshAgent.Agent.speed);

        // Moving him to Room A and the player to the Truck Room makes the distance large, so the
        // configured 12 applies, compared to one decimal place.
        Body.EnemyTeleported(PointIn(host, "Room A") + new Vector3(4f, 0f, 0f));
        host.Player.transform.position = PointIn(host, "Truck Room");
        host.Run(0.1f);
        Assert.Equal(12f, Body.NavMeshAgent.Agent.speed, 1);
    }

    [Fact]
    public void Chase_LooseValuablesInHisWayAreShoved()
    {
        var host = Host.Start(Hunt);
        Summon(host);
        Rigidbody vase = host.Valuable("Vase").GetComponent<Rigidbody>();
        // He is put one metre beside the vase; within 0.6 s it must have moved more than 0.3 m.
        Body.EnemyTeleported(vase.position + new Vector3(1f, 0f, 0f));
        Vector3 before = vase.position;
        host.Run(0.6f);
        Assert.True(Vector3.Distance(before, vase.position) > 0.3f);
    }

    [Fact]
    public void Chase_TwoAttacksSendHimToACeilingAwayFromThePlayer()
    {
        // With grabbing off, his attacks stay attacks, so after two of them he goes to lurk
        // instead of carrying the player away.
        var host = Host.Start(Hunt.Append("Hunt.GrabWhileChasing=false").ToArray());
        UpscreamEnhancer him = Summon(host);
        Assert.True(host.RunUntil(() => him.Lurking, 15f));
        Assert.True(HimRound.LurkerActive);
        // An up vector with y below -0.9 means the body is nearly upside down, hanging from a
        // ceiling.
        Assert.True(host.RunUntil(() => Body.Rigidbody.transform.up.y < -0.9f, 30f));
        Assert.True(Vector3.Distance(him.BodyPosition, host.Player.transform.position) > 7f);
    }

    [Fact]
    public void Chase_WithNoCeilingToGoToHeRetreats()
    {
        var host = Host.Start(Hunt.Append("Hunt.GrabWhileChasing=false").Append("Hunt.CeilingAmbush=false").ToArray());
        UpscreamEnhancer him = Summon(host);
        // With no ceiling allowed he sets _retreating instead of lurking, and the flag must clear
        // again within 11 s.
        Assert.True(host.RunUntil(() => Field<bool>(him, "_retreating"), 15f));
        Assert.False(him.Lurking);
        Assert.True(host.RunUntil(() => !Field<bool>(him, "_retreating"), 11f));
    }

    [Fact]
    public void Grab_InTheOpenHeCarriesThePlayerOutOfTheirRoomAndTossesThem()
    {
        var host = Host.Start(Hunt, multiplayer: true);
        UpscreamEnhancer him = Summon(host);
        // No grab in his first six seconds.
        him.SetStatue(true);
        host.Run(6f);
        him.SetStatue(false);
        Vector3 start = host.Player.transform.position;
        Assert.True(host.RunUntil(() => him.Dragging, 3f));
        Assert.True(host.RunUntil(() => host.Player.tumble.isTumbling, 3f));
        // Each Him_Grab event's second content item is true when the grab starts and false when it
        // ends.
        Assert.Contains(NetworkedEvent.Raised, e => e.Name == "Him_Grab" && (bool)((object[])e.Content)[1]);

        Assert.True(host.RunUntil(() => !him.Dragging, 20f));
        Assert.Contains(NetworkedEvent.Raised, e => e.Name == "Him_Grab" && !(bool)((object[])e.Content)[1]);
        // After the toss the player must end up between 8 and 34 metres from where they stood.
        Assert.InRange(Vector3.Distance(start, host.Player.transform.position), 8f, 34f);
    }

    [Fact]
    public void Grab_EveryClientSeesHisLegsWrapAndHeadPressIn()
    {
        var host = Host.Start(Hunt);
        UpscreamEnhancer him = Summon(host);
        him.SetStatue(true);
        Transform leg = him.GetComponentsInChildren<Transform>(true).First(t => t.name == "leg_front_01_L");
        Transform head = him.GetComponentsInChildren<Transform>(true).First(t => t.name == "Head ANIM");
        host.Run(0.5f);
        Quaternion legBefore = leg.localRotation;

        // Called directly, as on a client that receives the grab, so the visual works from the
        // player's view id alone.
        UpscreamEnhancer.ApplyGrabVisual(host.Player.photonView.ViewID, true);
        host.Run(1f);
        // A leg turned more than 10 degrees and a head moved over 5 cm show the wrap and the
        // press.
        Assert.True(Quaternion.Angle(legBefore, leg.localRotation) > 10f);
        Assert.True(head.localPosition.magnitude > 0.05f);
    }

    [Fact]
    public void Grab_CarryDestinationIsTwelveToThirtyMetresAndOutsideTheirRooms()
    {
        var host = Host.Start(Hunt);
        UpscreamEnhancer him = Summon(host);
        him.SetStatue(true);
        host.Run(0.2f);
        // The destination is picked at random, so ten draws are checked.
        var method = typeof(UpscreamEnhancer).GetMethod("FindCarryDestination", BindingFlags.Instance | BindingFlags.NonPublic);
        for (int i = 0; i < 10; i++)
        {
            var at = (Vector3)method.Invoke(him, new object[] { host.Player, Vector3.forward });
            Assert.InRange(Vector3.Distance(him.BodyPosition, at), 12f, 30f);
            // The path point within 1.5 m of the destination (2.25 is 1.5 squared) must exist and
            // lie in a room the player is not in; First throws if no point is that close.
            Assert.DoesNotContain(host.Level.LevelPathPoints.First(p => (p.transform.position - at).sqrMagnitude < 2.25f).Room,
                host.Player.RoomVolumeCheck.CurrentRooms);
        }
    }

    [Fact]
    public void Doors_ADoorInHisWayIsThrownOpenOrTornOff()
    {
        var host = Host.Start(Hunt.Append("Hunt.GrabWhileChasing=false").ToArray());
        // The player is in Room A and he is placed in the corridor, so the level's door stands
        // between them.
        host.Player.transform.position = PointIn(host, "Room A");
        UpscreamEnhancer him = Summon(host);
        him.SetStatue(true);
        Body.EnemyTeleported(PointIn(host, "Corridor") + new Vector3(4f, 0f, 0f));
        him.SetStatue(false);
        PhysGrabHinge door = host.Level.Door;
        // The door counts as thrown once its hinge passes 60 degrees within 5 s, without breaking.
        Assert.True(host.RunUntil(() => Mathf.Abs(door.joint.angle) > 60f, 5f));
        Assert.False(door.broken);
        // Once thrown, the door is let go of: no motor keeps driving it.
        Assert.True(host.RunUntil(() => !door.joint.useMotor, 2f));

        // A second Host.Start resets the whole scene; DoorRipChance=1 makes tearing the door off
        // certain, and Him and Body now refer to the new enemy.
        var ripping = Host.Start(Hunt.Append("Hunt.GrabWhileChasing=false").Append("Hunt.DoorRipChance=1").ToArray());
        ripping.Player.transform.position = PointIn(ripping, "Room A");
        Summon(ripping).SetStatue(true);
        Body.EnemyTeleported(PointIn(ripping, "Corridor") + new Vector3(4f, 0f, 0f));
        Him.SetStatue(false);
        Assert.True(ripping.RunUntil(() => ripping.Level.Door.broken, 6f));
    }

    [Fact]
    public void Doors_AHidingPlayersDoorIsPriedClosedAndTornOffThenTheyAreDraggedOut()
    {
        var host = Host.Start(Hunt);
        host.Player.transform.position = host.Level.LockerInside;
        UpscreamEnhancer him = Summon(host);
        him.SetStatue(true);
        PhysGrabHinge locker = host.Level.LockerDoor;
        // He is placed 2.5 m out from the locker door and 1.05 m lower, facing the hiding player.
        Body.EnemyTeleported(locker.transform.position + new Vector3(0f, -1.05f, -2.5f));
        him.SetStatue(false);

        float widest = 0f;
        // The joint can be gone after the door breaks, so its angle is read only while it exists;
        // widest keeps the largest opening seen before the break.
        Assert.True(host.RunUntil(() => { widest = Mathf.Max(widest, Mathf.Abs(locker.joint != null ? locker.joint.angle : 0f)); return locker.broken; }, 15f));
        // The door must be pried to between 50 and 75 degrees before it is torn off.
        Assert.InRange(widest, 50f, 75f);
        Assert.True(host.RunUntil(() => host.Player.tumble.isTumbling, 6f));
        Assert.True(host.RunUntil(() => !him.Dragging, 20f));
        // Being dragged out must leave the player more than 8 m from the locker.
        Assert.True(Vector3.Distance(host.Level.LockerInside, host.Player.transform.position) > 8f);
    }

    [Fact]
    public void Ceiling_HeHangsInARoomAwayDropsOnWhoeverPassesUnderThenHidesAgain()
    {
        var host = Host.Start(Hunt, multiplayer: true);
        UpscreamEnhancer him = Summon(host);
        // BeginLurk returns true when a ceiling spot was found.
        Assert.True(him.BeginLurk());
        // _lurk is a private enum, compared through its name; he must hang upside down in the
        // Hanging state.
        Assert.True(host.RunUntil(() => Body.Rigidbody.transform.up.y < -0.9f && Field<object>(him, "_lurk").ToString() == "Hanging", 30f));
        // Infection is blocked while a lurker is hanging.
        Assert.False(HimRound.CanInfect);
        Vector3 ceiling = Field<Vector3>(him, "_lurkCeiling");
        Assert.True(Vector3.Distance(ceiling, host.Player.transform.position) > 7f);

        host.Run(1.6f);
        // Under the spot but a storey below, a player does not set him off.
        host.Player.transform.position = Field<Vector3>(him, "_lurkFloor") + new Vector3(1f, -4f, 0f);
        host.Run(0.5f);
        Assert.Equal("Hanging", Field<object>(him, "_lurk").ToString());
        // One metre from the spot on his floor triggers the drop, the Him_Burst event, and later
        // Relocating to a new ceiling.
        host.Player.transform.position = Field<Vector3>(him, "_lurkFloor") + new Vector3(1f, 0f, 0f);
        Assert.True(host.RunUntil(() => Field<object>(him, "_lurk").ToString() == "Hunting", 2f));
        Assert.Contains(NetworkedEvent.Raised, e => e.Name == "Him_Burst");
        Assert.True(host.RunUntil(() => Field<object>(him, "_lurk").ToString() == "Relocating", 30f));
    }

    [Fact]
    public void Ceiling_AResetAfterTheCureClearsTheLurker()
    {
        // The ceiling ambush is left at its default here, so when the hunt ends he goes up to
        // lurk.
        var host = Host.Start(new[] { "Diagnostics.DebugHotkeys=true", "Hunt.Duration=10" });
        UpscreamEnhancer him = Summon(host);
        // The hunt ends and the cure comes while he is up on a ceiling.
        Assert.True(host.RunUntil(() => HimRound.Phase == HimPhase.Dormant, 20f));
        Assert.True(him.Lurking);
        // ResetAll must clear the lurker so that infection is allowed again.
        HimRound.ResetAll("level change");
        Assert.True(HimRound.CanInfect);
    }

    [Fact]
    public void Ceiling_SpotMustBeFlatHighAwayFromPlayersAndInsideItsRoom()
    {
        var host = Host.Start();
        RoomVolume roomA = host.Level.LevelPathPoints.First(p => p.Room.name == "Room A").Room;
        Vector3 a = PointIn(host, "Room A");
        // Arguments are floor, point, room, minimum player distance and two out slots; Invoke
        // writes the outs back into this array, so args[5] holds the found ceiling.
        object[] args = { a, a, roomA, 7f, null, null };
        MethodInfo trySpot = typeof(UpscreamEnhancer).GetMethod("TrySpot", BindingFlags.Static | BindingFlags.NonPublic);

        Assert.True((bool)trySpot.Invoke(null, args));
        // In Room A the ceiling is found at height 4, to one decimal place.
        Assert.Equal(4f, ((Vector3)args[5]).y, 1);
        // A player near, another room's volume, a ceiling under 2.2 m and one that is not flat
        // across his body each rule it out.
        Assert.False((bool)trySpot.Invoke(null, new object[] { a, a, roomA, Vector3.Distance(a, host.Player.transform.position) + 1f, null, null }));
        RoomVolume truck = host.Level.LevelPathPoints.First(p => p.Room.Truck).Room;
        // Point a lies outside the truck room's volume.
        Assert.False((bool)trySpot.Invoke(null, new object[] { a, a, truck, 7f, null, null }));
        var shelf = new GameObject("Shelf").AddComponent<BoxCollider>();
        // A shelf 2.1 m up is read as a ceiling below the 2.2 m minimum.
        shelf.transform.position = a + new Vector3(0f, 2.1f, 0f);
        shelf.size = new Vector3(2f, 0.1f, 2f);
        Assert.False((bool)trySpot.Invoke(null, new object[] { a, a, roomA, 7f, null, null }));
        // The same shelf moved 0.9 m sideways and 3.5 m up covers only part of his body, so the
        // ceiling is not flat.
        shelf.transform.position = a + new Vector3(0.9f, 3.5f, 0f);
        Assert.False((bool)trySpot.Invoke(null, new object[] { a, a, roomA, 7f, null, null }));
    }

    [Fact]
    public void Ceiling_AfterTheLastExtractionHePrefersRoomsOnTheWayBack()
    {
        var host = Host.Start(Hunt);
        UpscreamEnhancer him = Summon(host);
        host.Player.transform.position = host.Level.LevelPathPoints.Last(p => p.Room.name == "Room A").transform.position;
        // Marking every extraction point as completed makes him prefer rooms on the way back.
        RoundDirector.instance.allExtractionPointsCompleted = true;
        host.Run(0.1f);

        // Off the route, room B would do as well as the corridor; every pick is on the way back.
        MethodInfo route = typeof(UpscreamEnhancer).GetMethod("BuildRoute", BindingFlags.Instance | BindingFlags.NonPublic);
        MethodInfo onRoute = typeof(UpscreamEnhancer).GetMethod("RoomOnRoute", BindingFlags.Instance | BindingFlags.NonPublic);
        // The pick is random, so eight lurks are checked; each time the route is rebuilt and the
        // chosen room must lie on it.
        for (int i = 0; i < 8; i++)
        {
            Assert.True(him.BeginLurk());
            route.Invoke(him, null);
            Assert.True((bool)onRoute.Invoke(him, new object[] { Field<RoomVolume>(him, "_lurkRoomVolume") }));
        }
    }
}
