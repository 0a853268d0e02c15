/*
 * Watches for a hinged door between a chasing actor and its target player, and runs one coroutine
 * per door that throws it open, rips it off its hinge, or slowly opens it on a player hiding
 * behind it and then rips it off. The actor is either an Enemy with a nav agent or a bare
 * Transform. Tick scans on a timer along the path heading, picks the nearest eligible hinge and
 * wraps it in the nested Door helper. It then chooses a routine from per-hinge failure counts,
 * whether a player holds the leaf, and a random rip chance. Each routine runs through Guard, and
 * Tick stays idle until Guard clears the busy flag. Door drives the HingeJoint motor with a force
 * scaled to the leaf's inertia, and Protection lifts the break limits while it drives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace REPO.Him
{
    internal sealed class DoorBreacher
    {
        /// <summary>
        /// Seconds between scans. Tick resets the timer to this after every scan that gets past the
        /// busy and null-target checks, so there are at most four scans per second.
        /// </summary>
        private const float ScanInterval = 0.25f;
        /// <summary>
        /// Length of the sphere cast swept along the path heading to find a door ahead.
        /// </summary>
        private const float ReachAhead = 1.8f;
        /// <summary>
        /// Radius of the overlap test that catches doors the actor is already touching, even when
        /// the sphere cast starts inside them.
        /// </summary>
        private const float TouchRadius = 1.25f;
        /// <summary>
        /// Radius of the sphere swept ReachAhead metres along the heading.
        /// </summary>
        private const float ScanRadius = 0.45f;
        /// <summary>
        /// Motor target speed for Throw, in degrees per second. The push lasts at most
        /// ThrowPushTime seconds and stops early at OpenEnoughDeg.
        /// </summary>
        private const float ThrowSpeedDeg = 520f;
        private const float ThrowPushTime = 0.2f;
        /// <summary>
        /// Slow motor speed for the creeping open and close in BreakIntoHidingSpot. The opening
        /// stops once the leaf has turned TeaseOpenDeg from where it started.
        /// </summary>
        private const float TeaseSpeedDeg = 40f;
        private const float TeaseOpenDeg = 55f;
        private const float PrySpeedDeg = 70f;
        private const float PryTimeout = 2.6f;
        /// <summary>
        /// Opening angle at which Throw stops pushing.
        /// </summary>
        private const float OpenEnoughDeg = 75f;
        private const int Bangs = 3;
        /// <summary>
        /// Seconds a hinge is skipped after it is chosen. The cooldown is set before the routine
        /// starts, and MarkFailed replaces it with 0.6 s after a failed throw.
        /// </summary>
        private const float PerHingeCooldown = 2f;

        /// <summary>
        /// Set by the first constructor only. The second constructor sets _actor instead, and
        /// Position, IgnoreRoot and PathHeading fall back to it.
        /// </summary>
        private readonly Enemy _enemy;
        private readonly EnemyNavMeshAgent _nav;
        private readonly Transform _actor;

        private float _scanTimer;
        /// <summary>
        /// Set by Cancel and never cleared. It only stops new scans.
        /// </summary>
        private bool _cancelled;
        /// <summary>
        /// True from just before a routine is handed to HimRunner until Guard finishes or fails.
        /// </summary>
        private bool _busy;
        internal bool IsBusy => _busy;

        private bool _breakingIn;
        /// <summary>
        /// True only while a hiding-spot routine chosen by Tick is running. DebugForce never sets
        /// _breakingIn, so debug routines report false here.
        /// </summary>
        internal bool BreakingIn => _busy && _breakingIn;

        /// <summary>
        /// Raised at the end of a hiding-spot rip with the target player and a unit vector along
        /// the door normal. The vector points to the side of the door the actor stood on when the
        /// rip began.
        /// </summary>
        internal Action<PlayerAvatar, Vector3> HidingSpotOpened;
        /// <summary>
        /// Stored on each scan that passes the timer. It cannot change mid-routine because Tick
        /// returns early while busy.
        /// </summary>
        private PlayerAvatar _currentTarget;

        /// <summary>
        /// Counts failed throws per hinge. An entry above zero makes the next choice a rip, and
        /// Forget clears it.
        /// </summary>
        private readonly Dictionary<PhysGrabHinge, int> _failures = new Dictionary<PhysGrabHinge, int>();
        private readonly Dictionary<PhysGrabHinge, float> _cooldownUntil = new Dictionary<PhysGrabHinge, float>();
        /// <summary>
        /// Reused result buffers for the non-allocating physics queries. Hits beyond 16 casts or 24
        /// overlaps are not seen.
        /// </summary>
        private readonly RaycastHit[] _hits = new RaycastHit[16];
        private readonly Collider[] _near = new Collider[24];

        internal DoorBreacher(Enemy enemy, EnemyNavMeshAgent nav)
        {
            _enemy = enemy;
            _nav = nav;
        }

        internal DoorBreacher(Transform actor)
        {
            _actor = actor;
        }

        /// <summary>
        /// A routine that is already running is not stopped.
        /// </summary>
        internal void Cancel() { _cancelled = true; }

        /// <summary>
        /// Enemy centre, falling back to the enemy root. A bare actor is raised 1 m from its pivot,
        /// and with neither set the result is the world origin.
        /// </summary>
        private Vector3 Position => _enemy != null
            ? (_enemy.CenterTransform != null ? _enemy.CenterTransform.position : _enemy.transform.position)
            : (_actor != null ? _actor.position + Vector3.up * 1.0f : Vector3.zero);

        /// <summary>
        /// Colliders under this transform belong to the actor itself and are never taken as a door.
        /// </summary>
        private Transform IgnoreRoot => _enemy != null && _enemy.EnemyParent != null
            ? _enemy.EnemyParent.transform
            : _actor;

        /// <summary>
        /// Decision table. If the target counts as hiding behind the door, a prior failure or a
        /// player holding the leaf leads straight to a rip; otherwise BreakIntoHidingSpot runs. If
        /// the target is not hiding, a prior failure always rips, and otherwise a rip happens with
        /// chance DoorRipChance and a throw in every other case. The hiding test runs before _busy
        /// is set, so BreakingIn reads it only once busy.
        /// </summary>
        internal void Tick(float dt, PlayerAvatar target)
        {
            if (_cancelled || !HimConfig.CanOpenDoors.Value) return;
            if (IsBusy || target == null)
            {
                return;
            }
            _scanTimer -= dt;
            if (_scanTimer > 0f)
            {
                return;
            }
            _scanTimer = ScanInterval;
            _currentTarget = target;

            Vector3 targetPosition = target.transform.position;
            PhysGrabHinge hinge = FindBlockingHinge(targetPosition);
            if (hinge == null)
            {
                return;
            }
            Door door = Door.From(hinge);
            if (door == null)
            {
                return;
            }

            // Set before the routine starts, so scans after this one skip the hinge even if the
            // routine ends at once.
            _cooldownUntil[hinge] = Time.time + PerHingeCooldown;
            door.Leaf.EnemyInteractTimeSet();

            _failures.TryGetValue(hinge, out int priorFailures);
            _breakingIn = IsHidingBehind(door, targetPosition, Position);
            IEnumerator routine;
            if (_breakingIn)
            {
                routine = priorFailures > 0 || door.HeldByPlayer
                    ? RipOff(door, "held shut or jammed", true)
                    : BreakIntoHidingSpot(door);
            }
            else if (priorFailures > 0 || Random.value < HimConfig.DoorRipChance.Value)
            {
                routine = RipOff(door, priorFailures > 0 ? "jammed" : "rage");
            }
            else
            {
                routine = Throw(door);
            }
            // The flag is raised before Run, so it is already up whatever Run does with the first
            // step. A null return is treated as the routine never starting, which frees the
            // breacher for the next scan.
            _busy = true;
            if (HimRunner.Run(Guard(routine)) == null)
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Steps the routine by hand because a yield cannot sit inside a try with a catch. An
        /// exception thrown while advancing it is logged and ends the run. Both flags are cleared
        /// on a normal end and on an exception.
        /// </summary>
        private IEnumerator Guard(IEnumerator routine)
        {
            while (true)
            {
                bool more;
                try { more = routine.MoveNext(); }
                catch (Exception e)
                {
                    HimPlugin.Log.Warning("[Him] Door routine failed: " + e.Message);
                    break;
                }
                if (!more) break;
                yield return routine.Current;
            }
            _busy = false;
            _breakingIn = false;
        }

        /// <summary>
        /// Two passes feed one nearest-wins choice. Sphere-cast hits are ranked by distance along
        /// the heading. Overlapping colliders are ranked by horizontal distance to their bounds,
        /// and only those roughly ahead are kept.
        /// </summary>
        private PhysGrabHinge FindBlockingHinge(Vector3 targetPosition)
        {
            Vector3 position = Position;
            Vector3 heading = PathHeading(position, targetPosition);
            PhysGrabHinge best = null;
            float bestDistance = float.MaxValue;
            int n = Physics.SphereCastNonAlloc(position, ScanRadius, heading, _hits, ReachAhead, -5,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Consider(_hits[i].collider, _hits[i].distance, ref best, ref bestDistance);
            }
            n = Physics.OverlapSphereNonAlloc(position, TouchRadius, _near, -5, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider collider = _near[i];
                if (collider == null)
                {
                    continue;
                }
                Vector3 offset = collider.bounds.ClosestPoint(position) - position;
                offset.y = 0f;
                // A dot product below 0.2 means the collider is more than about 78 degrees off the
                // heading. When the offset is near zero the actor is inside the bounds, so the
                // collider is kept regardless of direction.
                if (offset.sqrMagnitude > 0.0001f && Vector3.Dot(offset.normalized, heading) < 0.2f)
                {
                    continue;
                }
                Consider(collider, offset.magnitude, ref best, ref bestDistance);
            }
            return best;
        }

        /// <summary>
        /// Replaces best only when the collider resolves to an intact hinge that still has its
        /// joint, is off cooldown, is not already wide open, and is nearer than the current best.
        /// </summary>
        private void Consider(Collider collider, float distance, ref PhysGrabHinge best, ref float bestDistance)
        {
            if (collider == null || collider.isTrigger)
            {
                return;
            }
            Transform ignoreRoot = IgnoreRoot;
            if (ignoreRoot != null && collider.transform.IsChildOf(ignoreRoot))
            {
                return;
            }
            PhysGrabHinge hinge = collider.GetComponentInParent<PhysGrabHinge>();
            if (hinge == null || hinge.broken || hinge.dead || hinge.joint == null)
            {
                return;
            }
            if (_cooldownUntil.TryGetValue(hinge, out float until) && Time.time < until)
            {
                return;
            }
            // A hinge not marked closed whose joint is turned more than 52.5 degrees already
            // leaves the way open and is skipped.
            if (!hinge.closed && Mathf.Abs(hinge.joint.angle) > 52.5f)
            {
                return;
            }
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = hinge;
            }
        }

        /// <summary>
        /// Aims at the nav agent's steering target, the next corner of its path, so a door round a
        /// bend is looked for in the right direction. Without a path it aims straight at the
        /// target, flattened to the horizontal plane.
        /// </summary>
        private Vector3 PathHeading(Vector3 origin, Vector3 targetPosition)
        {
            Vector3 next = targetPosition;
            NavMeshAgent agent = _nav != null ? _nav.Agent : null;
            if (agent != null && agent.enabled && agent.hasPath)
            {
                next = agent.steeringTarget;
            }
            Vector3 heading = next - origin;
            heading.y = 0f;
            // Falls back to the actor's facing when the target point is directly above or below.
            if (heading.sqrMagnitude < 0.0001f)
            {
                heading = _enemy != null ? _enemy.transform.forward : _actor != null ? _actor.forward : Vector3.forward;
                heading.y = 0f;
            }
            return heading.normalized;
        }

        /// <summary>
        /// Takes the player's eye point 0.9 m above their position, and requires it to be within
        /// 1.5 m of the leaf (2.25 is 1.5 squared). The player and the chaser must be strictly on
        /// opposite faces of the door. Eight horizontal rays, 45 degrees apart and 1.3 m long, are
        /// cast from the eyes, and at least seven must be blocked. For example, a closet whose
        /// doorway is the only gap passes, while two clear directions fail.
        /// </summary>
        private static bool IsHidingBehind(Door door, Vector3 playerPosition, Vector3 hisPosition)
        {
            Vector3 eyes = playerPosition + Vector3.up * 0.9f;
            if ((door.ClosestPointOnLeaf(eyes) - eyes).sqrMagnitude > 2.25f)
            {
                return false;
            }
            float playerSide = door.Side(eyes);
            float hisSide = door.Side(hisPosition);
            // A product of zero or more means the same side, or one point lying exactly in the
            // door plane.
            if (playerSide * hisSide >= 0f)
            {
                return false;
            }
            int blocked = 0;
            for (int i = 0; i < 8; i++)
            {
                Vector3 direction = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward;
                if (Blocked(eyes, direction, 1.3f))
                {
                    blocked++;
                }
            }
            return blocked >= 7;
        }

        /// <summary>
        /// Any hit that belongs neither to a PlayerAvatar nor to a PlayerController blocks the ray,
        /// so the player's own colliders never count. It uses the shared static _probe buffer.
        /// </summary>
        private static bool Blocked(Vector3 from, Vector3 direction, float reach)
        {
            int n = Physics.RaycastNonAlloc(from, direction, _probe, reach, -5, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider collider = _probe[i].collider;
                if (collider == null)
                {
                    continue;
                }
                if (collider.GetComponentInParent<PlayerAvatar>() == null && collider.GetComponentInParent<PlayerController>() == null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs in phases. The motor sign is chosen to pull the leaf toward the chaser's side. Any
        /// grab during the open, peek or close phases switches to a rip.
        /// </summary>
        private IEnumerator BreakIntoHidingSpot(Door door)
        {
            // MotorSign turns the chaser's side into a motor direction.
            float sign = door.MotorSign(door.Side(Position));
            using (door.Protect())
            {
                // Brief pause before acting. A player who grabs the leaf during it triggers an
                // immediate rip.
                yield return new WaitForSeconds(0.4f);
                if (!door.Alive)
                {
                    yield break;
                }
                if (door.HeldByPlayer)
                {
                    yield return RipOff(door, "held shut", true);
                    yield break;
                }

                door.Open();
                door.Drive(sign * TeaseSpeedDeg, 0.4f);
                float t = 0f;
                bool flipped = false;
                // Creeps the leaf open for at most 2.2 s. HoldOpen keeps raising the hinge's close
                // timer during this phase.
                while (t < 2.2f && door.Alive)
                {
                    yield return new WaitForFixedUpdate();
                    t += Time.fixedDeltaTime;
                    door.HoldOpen(2f);
                    if (door.HeldByPlayer)
                    {
                        door.ReleaseMotor();
                        yield return RipOff(door, "grabbed while he opened it", true);
                        yield break;
                    }
                    // Checked once after 0.25 s: if the leaf is swinging away from the chaser, the
                    // drive direction is reversed a single time.
                    if (!flipped && t > 0.25f && door.MovingTowards(door.Side(Position)) < 0f)
                    {
                        flipped = true;
                        sign = -sign;
                        door.Drive(sign * TeaseSpeedDeg, 0.2f);
                    }
                    if (door.OpenedBy >= TeaseOpenDeg)
                    {
                        break;
                    }
                }
                door.Drive(0f, 0.1f);

                // Holds the leaf still for 0.9 s of physics time.
                float peeking = 0f;
                while (peeking < 0.9f && door.Alive)
                {
                    yield return new WaitForFixedUpdate();
                    door.HoldOpen(1f);
                    if (door.HeldByPlayer)
                    {
                        door.ReleaseMotor();
                        yield return RipOff(door, "grabbed while he looked in", true);
                        yield break;
                    }
                    peeking += Time.fixedDeltaTime;
                }
                if (!door.Alive)
                {
                    yield break;
                }

                // Swings the leaf back until it is within 4 degrees of its starting angle, or 2.2
                // s pass.
                door.Drive(-sign * TeaseSpeedDeg, 0.3f);
                t = 0f;
                while (t < 2.2f && door.Alive && door.OpenedBy > 4f)
                {
                    yield return new WaitForFixedUpdate();
                    if (door.HeldByPlayer)
                    {
                        door.ReleaseMotor();
                        yield return RipOff(door, "grabbed while he closed it", true);
                        yield break;
                    }
                    t += Time.fixedDeltaTime;
                }
                door.ReleaseMotor();
            }

            // This pause of 1 to 1.6 s runs outside the protected block, with the original break
            // limits restored. A grab ends it early and goes straight to the rip.
            float wait = 0f;
            float pause = Random.Range(1f, 1.6f);
            while (wait < pause)
            {
                if (!door.Alive)
                {
                    yield break;
                }
                if (door.HeldByPlayer)
                {
                    break;
                }
                yield return null;
                wait += Time.deltaTime;
            }
            if (!door.Alive)
            {
                yield break;
            }

            Vector3 point = door.Body != null ? door.Body.worldCenterOfMass : Position;
            HimAudio.PlayAll(point, impact: true, pitch: 1.5f, volume: 0.55f, range: 40f);

            yield return RipOff(door, "the reveal", true);
        }

        /// <summary>
        /// Snaps the leaf open, removes grabbers, breaks the joint and flings the leaf. Normal
        /// reads the joint, so the outward vector has to be taken before the break.
        /// </summary>
        private IEnumerator RipOff(Door door, string why, bool hidingSpot = false)
        {
            Vector3 outward = door.Normal * Mathf.Sign(door.Side(Position));
            // Clears the failure count up front, since this hinge will not come back.
            Forget(door);

            using (door.Protect())
            {
                door.Open();
                float sign = door.MotorSign(door.Side(Position));
                // Drives at 400 degrees per second with a very short ramp, held for six physics
                // steps while the break limits are lifted.
                door.Drive(sign * 400f, 0.04f);
                for (int i = 0; i < 6; i++)
                {
                    yield return new WaitForFixedUpdate();
                    door.HoldOpen(1f);
                }
                door.ReleaseMotor();
            }
            if (!door.Alive)
            {
                yield break;
            }

            // Releases every player grabbing the leaf before it comes off.
            door.KnockOffGrabbers(2.5f);

            // Break zeroes the limits and waits up to three steps for the physics engine to snap
            // the joint. If the joint is still there, a small upward impulse loads it for three
            // more steps, and then the joint is destroyed by hand.
            door.Break();
            for (int i = 0; i < 3 && door.Joint != null; i++)
            {
                yield return new WaitForFixedUpdate();
            }
            if (door.Joint != null)
            {
                door.Body.AddForce(Vector3.up * 0.5f, ForceMode.Impulse);
                for (int i = 0; i < 3 && door.Joint != null; i++)
                {
                    yield return new WaitForFixedUpdate();
                }
                if (door.Joint != null)
                {
                    door.BreakByHand();
                }
            }
            yield return new WaitForFixedUpdate();
            if (door.Body == null)
            {
                yield break;
            }

            Vector3 toHim = Position - door.Body.worldCenterOfMass;
            toHim.y = 0f;
            Vector3 towardHim = toHim.sqrMagnitude > 0.0001f ? toHim.normalized : -door.Normal;
            // Picks left or right of the chaser at random, perpendicular to the direction toward
            // him in the horizontal plane. With weights 0.55 and 0.85 the shove ends up about 33
            // degrees off pure sideways, toward him.
            Vector3 sideways = Vector3.Cross(Vector3.up, towardHim) * (Random.value < 0.5f ? 1f : -1f);
            // Mostly sideways with some push toward him, so the leaf flies past him rather than
            // straight back. Normalised before scaling to a 5.5 impulse plus 1.8 upward and a
            // random spin.
            Vector3 shove = (towardHim * 0.55f + sideways * 0.85f).normalized;
            door.Body.AddForce(shove * 5.5f + Vector3.up * 1.8f, ForceMode.Impulse);
            door.Body.AddTorque(Random.onUnitSphere * 6f, ForceMode.Impulse);

            // Only the hiding-spot paths pass hidingSpot as true.
            if (hidingSpot && _currentTarget != null)
            {
                HidingSpotOpened?.Invoke(_currentTarget, outward.normalized);
            }
        }

        /// <summary>
        /// Starts a chosen routine on a given hinge. It skips the scan, cooldown, cancel flag and
        /// config check, and refuses only while busy or when the hinge has no usable joint. Auto
        /// falls through to Throw. A Pry ends in a hiding-spot rip that reports to the target
        /// stored by the last scan, if there is one.
        /// </summary>
        internal bool DebugForce(PhysGrabHinge hinge, DebugAction action)
        {
            if (IsBusy)
            {
                HimPlugin.Log.Warning("[Him] Door routine already running.");
                return false;
            }
            Door door = Door.From(hinge);
            if (door == null)
            {
                HimPlugin.Log.Warning("[Him] That hinge has no joint here (host only, intact doors only).");
                return false;
            }
            IEnumerator routine;
            switch (action)
            {
                case DebugAction.Throw:
                    routine = Throw(door);
                    break;
                case DebugAction.Pry:
                    routine = BreakIntoHidingSpot(door);
                    break;
                case DebugAction.Rip:
                    routine = RipOff(door, "dev key");
                    break;
                default:
                    routine = Throw(door);
                    break;
            }
            _busy = true;
            if (HimRunner.Run(Guard(routine)) == null)
            {
                _busy = false;
            }
            return true;
        }

        /// <summary>
        /// The viewpoint is 2 m from the hinge anchor along the normal, on the opposite face from
        /// the player's eyes. The hiding test is run from there as though the chaser stood in front
        /// of the door.
        /// </summary>
        internal string Describe(PhysGrabHinge hinge, Vector3 playerPosition)
        {
            Door door = Door.From(hinge);
            if (door == null)
            {
                return $"{hinge.name}: no joint (client, broken={hinge.broken}, dead={hinge.dead})";
            }
            HingeJoint joint = door.Joint;
            string limits = joint.useLimits ? $"[{joint.limits.min:F0}..{joint.limits.max:F0}]" : "none";
            Vector3 eyes = playerPosition + Vector3.up * 0.9f;
            Vector3 viewpoint = door.Anchor - door.Normal * Mathf.Sign(door.Side(eyes)) * 2f;
            bool behind = IsHidingBehind(door, playerPosition, viewpoint);
            string mountedOn = hinge.transform.parent != null ? hinge.transform.parent.name : "-";
            return $"{hinge.name} (in {mountedOn}): closed={hinge.closed} angle={joint.angle:F0} limits={limits} "
                 + $"mass={door.Body.mass:F1} springy={hinge.springy} breakForce={joint.breakForce:F0} "
                 + $"held={door.HeldByPlayer} -> player hiding behind it from here: {behind}";
        }

        private void RaiseHidingSpotOpened(Door door)
        {
            if (_currentTarget == null || door.Joint == null)
            {
                return;
            }
            Vector3 outward = door.Normal * Mathf.Sign(door.Side(Position));
            HidingSpotOpened?.Invoke(_currentTarget, outward.normalized);
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            if (v.sqrMagnitude > 1e-06f)
            {
                return v.normalized;
            }
            return Vector3.forward;
        }

        /// <summary>
        /// Auto has no case of its own in DebugForce and runs Throw.
        /// </summary>
        internal enum DebugAction { Auto, Throw, Pry, Rip }

        /// <summary>
        /// Created fresh for each scan or debug request. _startAngle records the joint angle at
        /// that moment, so OpenedBy measures turning since the door was picked.
        /// </summary>
        private sealed class Door
        {
            internal readonly PhysGrabHinge Hinge;
            internal readonly PhysGrabObject Leaf;
            internal readonly Rigidbody Body;
            private readonly float _startAngle;

            private Door(PhysGrabHinge hinge, PhysGrabObject leaf, Rigidbody body)
            {
                Hinge = hinge;
                Leaf = leaf;
                Body = body;
                _startAngle = hinge.joint != null ? hinge.joint.angle : 0f;
            }

            /// <summary>
            /// Returns null unless the hinge has a joint and a grab object with a rigidbody.
            /// </summary>
            internal static Door From(PhysGrabHinge hinge)
            {
                if (hinge == null || hinge.joint == null)
                {
                    return null;
                }
                PhysGrabObject leaf = hinge.physGrabObject;
                if (leaf == null || leaf.rb == null)
                {
                    return null;
                }
                return new Door(hinge, leaf, leaf.rb);
            }

            /// <summary>
            /// Every property below Joint that reads Axis or Anchor needs a live joint and body.
            /// </summary>
            internal HingeJoint Joint => Hinge != null ? Hinge.joint : null;
            internal bool Alive => Hinge != null && !Hinge.broken && !Hinge.dead && Joint != null;
            internal string Name => Hinge != null ? Hinge.name : "<gone>";
            internal bool HeldByPlayer => Leaf != null && Leaf.playerGrabbing.Count > 0;
            internal float OpenedBy => Joint != null ? Mathf.Abs(Joint.angle - _startAngle) : 0f;

            /// <summary>
            /// Hinge axis in world space, and the anchor point on it.
            /// </summary>
            internal Vector3 Axis => Body.transform.TransformDirection(Joint.axis).normalized;
            internal Vector3 Anchor => Body.transform.TransformPoint(Joint.anchor);
            /// <summary>
            /// Vector from the hinge axis to the centre of mass, perpendicular to the axis. If the
            /// centre of mass sits on the axis, it falls back to 0.4 m along the body's right.
            /// </summary>
            private Vector3 Lever
            {
                get
                {
                    Vector3 lever = Body.worldCenterOfMass - Anchor;
                    lever -= Vector3.Project(lever, Axis);
                    return lever.sqrMagnitude < 0.0001f ? Body.transform.right * 0.4f : lever;
                }
            }
            /// <summary>
            /// Normal to the leaf plane, from axis cross lever. Side is positive on one face,
            /// negative on the other and zero in the plane.
            /// </summary>
            internal Vector3 Normal => Vector3.Cross(Axis, Lever).normalized;
            internal float Side(Vector3 point) => Vector3.Dot(point - Anchor, Normal);

            /// <summary>
            /// Uses the axis-aligned bounds of each non-trigger collider under the body, so the
            /// result can lie slightly off the real surface. Starts from the centre of mass, which
            /// wins only if it is nearer than every bounds point.
            /// </summary>
            internal Vector3 ClosestPointOnLeaf(Vector3 point)
            {
                Vector3 best = Body.worldCenterOfMass;
                float bestDistance = (best - point).sqrMagnitude;
                Collider[] colliders = Body.GetComponentsInChildren<Collider>();
                for (int i = 0; i < colliders.Length; i++)
                {
                    Collider collider = colliders[i];
                    if (collider == null || collider.isTrigger)
                    {
                        continue;
                    }
                    Vector3 closest = collider.bounds.ClosestPoint(point);
                    float distance = (closest - point).sqrMagnitude;
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = closest;
                    }
                }
                return best;
            }

            /// <summary>
            /// Velocity of the lever point projected onto the normal, signed toward the face given
            /// by side. A positive result means the leaf is swinging toward that face, and there is
            /// no body it returns 0.
            /// </summary>
            internal float MovingTowards(float side)
            {
                if (Body == null)
                {
                    return 0f;
                }
                Vector3 velocity = Body.GetPointVelocity(Anchor + Lever);
                return Vector3.Dot(velocity, Normal * Mathf.Sign(side));
            }

            /// <summary>
            /// Returns +1 or -1. With limits, it picks the direction that has more than 5 degrees
            /// of room when the other has 5 or fewer. Otherwise the dot product equals the length
            /// of axis cross lever times the sign of towards, so it returns that sign, with +1 for
            /// zero.
            /// </summary>
            internal float MotorSign(float towards)
            {
                HingeJoint joint = Joint;
                if (joint.useLimits)
                {
                    float open = joint.limits.max - joint.angle;
                    float closed = joint.angle - joint.limits.min;
                    if (open > 5f && closed <= 5f)
                    {
                        return 1f;
                    }
                    if (closed > 5f && open <= 5f)
                    {
                        return -1f;
                    }
                }
                return Vector3.Dot(Vector3.Cross(Axis, Lever), Normal * Mathf.Sign(towards)) >= 0f ? 1f : -1f;
            }

            /// <summary>
            /// Motor torque is twice the inertia times the angular acceleration needed to reach the
            /// speed in accelTime, clamped to 20 to 40000. For example, inertia 2 at 520 degrees
            /// per second over 0.08 s gives 9.08 rad/s over 0.08, about 113 rad/s², and a force of
            /// about 454. An accelTime under 0.01 is treated as 0.01.
            /// </summary>
            internal void Drive(float degPerSecond, float accelTime)
            {
                HingeJoint joint = Joint;
                if (joint == null || Body == null)
                {
                    return;
                }
                float inertia = InertiaAboutHinge();
                float angularAccel = Mathf.Abs(degPerSecond) * Mathf.Deg2Rad / Mathf.Max(accelTime, 0.01f);
                float force = Mathf.Clamp(inertia * angularAccel * 2f, 20f, 4e4f);
                joint.motor = new JointMotor { targetVelocity = degPerSecond, force = force, freeSpin = false };
                joint.useMotor = true;
                Body.WakeUp();
            }

            internal void ReleaseMotor()
            {
                HingeJoint joint = Joint;
                if (joint != null)
                {
                    joint.useMotor = false;
                }
            }

            /// <summary>
            /// Rotates the world axis into the principal frame of the inertia tensor and takes the
            /// moment about that axis through the centre of mass. It then adds mass times the
            /// squared perpendicular distance from the hinge, following the parallel axis theorem.
            /// </summary>
            private float InertiaAboutHinge()
            {
                Vector3 axis = Axis;
                Vector3 local = Quaternion.Inverse(Body.rotation * Body.inertiaTensorRotation) * axis;
                Vector3 t = Body.inertiaTensor;
                float tensor = t.x * local.x * local.x + t.y * local.y * local.y + t.z * local.z * local.z;
                Vector3 lever = Body.worldCenterOfMass - Anchor;
                lever -= Vector3.Project(lever, axis);
                return tensor + Body.mass * lever.sqrMagnitude;
            }

            /// <summary>
            /// The open impulse fires only on a hinge marked closed. HoldOpen then raises the close
            /// timer to at least one second.
            /// </summary>
            internal void Open()
            {
                if (Hinge == null)
                {
                    return;
                }
                if (Hinge.closed)
                {
                    Hinge.OpenImpulse();
                }
                HoldOpen(1f);
            }

            /// <summary>
            /// Only ever raises the timer, so shorter calls never cut a longer hold short.
            /// </summary>
            internal void HoldOpen(float seconds)
            {
                if (Hinge != null && Hinge.closeDisableTimer < seconds)
                {
                    Hinge.closeDisableTimer = seconds;
                }
            }

            /// <summary>
            /// Works on an array copy of the grabber list. Each grabber is released with the given
            /// regrab delay.
            /// </summary>
            internal void KnockOffGrabbers(float noRegrabSeconds)
            {
                if (Leaf == null || Leaf.playerGrabbing.Count == 0)
                {
                    return;
                }
                PhysGrabber[] grabbers = Leaf.playerGrabbing.ToArray();
                for (int i = 0; i < grabbers.Length; i++)
                {
                    if (grabbers[i] == null)
                    {
                        continue;
                    }
                    grabbers[i].OverrideGrabRelease(-1, noRegrabSeconds);
                }
            }

            /// <summary>
            /// Zero break limits let the physics engine snap the joint on its next load. A joint
            /// under no load may hang on, which RipOff handles with a nudge and then BreakByHand.
            /// </summary>
            internal void Break()
            {
                HingeJoint joint = Joint;
                if (joint == null)
                {
                    return;
                }
                joint.useMotor = false;
                joint.breakForce = 0f;
                joint.breakTorque = 0f;
                Body.WakeUp();
            }

            /// <summary>
            /// Destroys the joint directly, plays the hinge's break impulse and marks the hinge
            /// broken, so Alive and Consider treat it as gone.
            /// </summary>
            internal void BreakByHand()
            {
                if (Hinge == null)
                {
                    return;
                }
                HingeJoint joint = Joint;
                if (joint != null)
                {
                    UnityEngine.Object.Destroy(joint);
                }
                Hinge.HingeBreakImpulse();
                Hinge.broken = true;
            }

            internal Protection Protect() => new Protection(this);

            /// <summary>
            /// Snapshot of the joint's break limits, motor and motor flag, taken before the limits
            /// are set to infinity. When a nested RipOff calls Break inside the block, both limits
            /// are zero at dispose, so the restore is skipped and the door stays breakable.
            /// </summary>
            internal readonly struct Protection : IDisposable
            {
                private readonly HingeJoint _joint;
                private readonly float _force;
                private readonly float _torque;
                private readonly bool _useMotor;
                private readonly JointMotor _motor;

                internal Protection(Door door)
                {
                    _joint = door.Joint;
                    if (_joint == null)
                    {
                        _force = _torque = 0f;
                        _useMotor = false;
                        _motor = default;
                        return;
                    }
                    _force = _joint.breakForce;
                    _torque = _joint.breakTorque;
                    _useMotor = _joint.useMotor;
                    _motor = _joint.motor;
                    // Break force and torque are made infinite so the strong motor drives below
                    // cannot snap the joint early; the original break limits, motor and motor flag are
                    // put back on dispose.
                    _joint.breakForce = float.PositiveInfinity;
                    _joint.breakTorque = float.PositiveInfinity;
                }

                public void Dispose()
                {
                    if (_joint == null)
                    {
                        return;
                    }
                    if (_joint.breakForce == 0f && _joint.breakTorque == 0f)
                    {
                        return;
                    }
                    _joint.breakForce = _force;
                    _joint.breakTorque = _torque;
                    _joint.motor = _motor;
                    _joint.useMotor = _useMotor;
                }
            }
        }

        /// <summary>
        /// Pushes the leaf away from the chaser's side. At the third physics step, if the leaf is
        /// swinging toward him, the drive direction is reversed once. The push stops at
        /// OpenEnoughDeg or after ThrowPushTime, which is about ten steps at a 0.02 s step. A door
        /// still turned under 15 degrees counts as a failure, so the next pick of that hinge rips
        /// it.
        /// </summary>
        private IEnumerator Throw(Door door)
        {
            bool leftSide = door.Side(Position) > 0f;
            door.Open();
            float sign = door.MotorSign(leftSide ? -1f : 1f);

            float t = 0f;
            int frames = 0;
            using (door.Protect())
            {
                door.Drive(sign * ThrowSpeedDeg, 0.08f);
                while (t < ThrowPushTime && door.Alive)
                {
                    yield return new WaitForFixedUpdate();
                    t += Time.fixedDeltaTime;
                    door.HoldOpen(1.5f);
                    if (++frames == 3 && door.MovingTowards(-door.Side(Position)) < 0f)
                    {
                        sign = -sign;
                        door.Drive(sign * ThrowSpeedDeg, 0.08f);
                    }
                    if (door.OpenedBy >= OpenEnoughDeg)
                    {
                        break;
                    }
                }
                door.ReleaseMotor();
                door.HoldOpen(2.5f);
            }
            if (door.Alive && door.OpenedBy < 15f)
            {
                MarkFailed(door);
            }
            else
            {
                Forget(door);
            }
        }

        /// <summary>
        /// Increments the hinge's failure count and shortens its cooldown to 0.6 s, so a jammed
        /// door is retried soon, and by RipOff.
        /// </summary>
        private void MarkFailed(Door door)
        {
            _failures.TryGetValue(door.Hinge, out int n);
            _failures[door.Hinge] = n + 1;
            _cooldownUntil[door.Hinge] = Time.time + 0.6f;
        }

        private void Forget(Door door) { _failures.Remove(door.Hinge); }

        /// <summary>
        /// Shared by every instance through the static Blocked. Each ray reads at most eight hits.
        /// </summary>
        private static readonly RaycastHit[] _probe = new RaycastHit[8];
    }
}
