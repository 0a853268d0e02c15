// The host's part: loads the plug-in from BepInEx/plugins through the loader, builds the level
// and reads typed commands, one a line, from standard input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

// Drives a headless session from standard input. The network flags are set from the --multiplayer
// argument, the plug-ins are started before the level is generated, and the player loop is stepped
// once so everything is running before the first command. Each line is split on spaces, and its
// first word picks a command that acts directly on the current level and its local player. Most
// commands then step the loop so the next command sees the result. Bad arguments are not caught,
// so a missing number or an unknown key name throws and ends the run.
bool multiplayer = args.Contains("--multiplayer");
// A single process is always master client; the flag only decides whether it counts as being in a
// room.
PhotonNetwork.InRoom = multiplayer;
PhotonNetwork.IsMasterClient = true;

Chainloader.Start(Directory.GetCurrentDirectory());
LevelGenerator.Generate();
PlayerLoop.Step();

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    // These are read again for each command, because the Awake of every newly built LevelGenerator
    // replaces Instance.
    LevelGenerator level = LevelGenerator.Instance;
    PlayerAvatar me = level.LocalPlayer;
    switch (words[0])
    {
        case "wait":
            PlayerLoop.Run(Number(words, 1));
            break;
        case "press":
            // The key name must match a KeyCode member exactly, case included, as in "press
            // Space".
            PlayerLoop.Press(Enum.Parse<KeyCode>(words[1]));
            PlayerLoop.Step();
            break;
        case "grab":
            // With arguments, the rest of the line is the object's name, so "grab Valuable Goblet"
            // looks for that exact name among all PhysGrabObjects. Without them, the valuable
            // nearest the player is taken, skipping destroyed ones because they compare equal to
            // null.
            PhysGrabObject target = words.Length > 1
                ? GameObject.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None).FirstOrDefault(g => g.name == string.Join(' ', words.Skip(1)))
                : level.Valuables.Where(v => v != null).OrderBy(v => Vector3.Distance(v.transform.position, me.transform.position)).FirstOrDefault()?.GetComponent<PhysGrabObject>();
            if (target == null) { Console.WriteLine("nothing to grab"); break; }
            me.physGrabber.Grab(target);
            Console.WriteLine($"holding {target.name}");
            PlayerLoop.Step();
            break;
        case "drop":
            me.physGrabber.Release();
            PlayerLoop.Step();
            break;
        case "move":
            me.transform.position = Vec(words);
            PlayerLoop.Step();
            break;
        case "look":
            // The game turns the player about the vertical axis with the camera.
            Vector3 at = Vec(words), flat = at - me.transform.position;
            // Height is dropped so the body only yaws: looking at (3, 5, 4) from the origin turns
            // it toward (3, 0, 4).
            flat.y = 0f;
            // Below 0.0001, that is within 1 cm horizontally, the point lies straight above or
            // below and the body keeps its heading.
            if (flat.sqrMagnitude > 0.0001f) me.transform.rotation = Quaternion.LookRotation(flat);
            Transform eye = me.localCamera.transform;
            // The camera, unlike the body, also pitches toward the exact point, measured from its
            // own position.
            eye.rotation = Quaternion.LookRotation(at - eye.position);
            PlayerLoop.Step();
            break;
        case "join":
            level.Join();
            PlayerLoop.Step();
            break;
        case "leave":
            level.Leave();
            PlayerLoop.Step();
            break;
        case "hide":
            me.physGrabber.Release();
            me.transform.position = level.LockerInside;
            PlayerLoop.Step();
            break;
        case "extract":
            RoundDirector.instance.allExtractionPointsCompleted = true;
            PlayerLoop.Step();
            break;
        case "level":
            RunManager.instance.ChangeLevel(true, false);
            PlayerLoop.Step();
            break;
        case "status":
            Status(level, me);
            break;
        case "quit":
            return;
        default:
            Console.WriteLine($"unknown command '{words[0]}'");
            break;
    }
}

// Uses the invariant culture, so "2.5" reads as two and a half whatever the machine's locale.
static float Number(string[] words, int i) => float.Parse(words[i], CultureInfo.InvariantCulture);

// Takes words 1 to 3 as x, y and z, so "move 18 0 3" puts the player at (18, 0, 3).
static Vector3 Vec(string[] words) => new Vector3(Number(words, 1), Number(words, 2), Number(words, 3));

// What the screen would show, in a few lines.
static void Status(LevelGenerator level, PlayerAvatar me)
{
    FlashlightController torch = me.GetComponentInChildren<FlashlightController>();
    Console.WriteLine($"time {Time.time:F1} s");
    Console.WriteLine($"flashlight {(torch.spotlight.enabled ? "on" : "off")} intensity {torch.spotlight.intensity:F2}");
    Console.WriteLine($"ambient {RenderSettings.ambientLight}");
    // A lamp counts as lit above 0.01 intensity. Destroyed lamps are left out of the lit count but
    // still counted in the total.
    int lit = level.Lamps.Count(l => l != null && l.lightComponent.intensity > 0.01f);
    int neon = level.Neon.Count(n => n != null && n.material.GetColor("_EmissionColor").maxColorComponent > 0.01f);
    Console.WriteLine($"lamps lit {lit}/{level.Lamps.Count}, neon lit {neon}/{level.Neon.Count}");
    string overlay = string.Join(" | ", GameObject.FindObjectsByType<Text>(FindObjectsSortMode.None)
        .Where(t => t.canvasRenderer.GetAlpha() > 0.01f && t.text.Length > 0).Select(t => t.text.Replace('\n', ' ')));
    Console.WriteLine($"overlay {(overlay.Length > 0 ? overlay : "-")}");
    foreach (ValuableObject v in level.Valuables.Where(v => v != null))
    {
        // Lists the mesh name of each enabled renderer; a renderer without a filter or a mesh adds
        // an empty name.
        string shows = string.Join(", ", v.GetComponentsInChildren<MeshRenderer>()
            .Where(r => r.enabled).Select(r => r.GetComponent<MeshFilter>()?.sharedMesh?.name));
        Console.WriteLine($"valuable {v.name} at {v.transform.position} shows {shows}");
    }
    foreach (PhysGrabHinge door in new[] { level.Door, level.LockerDoor }.Where(d => d != null))
        Console.WriteLine($"door {door.name} {(door.broken || door.joint == null ? "torn off" : $"angle {door.joint.angle:F0}")}");
    foreach (EnemyParent e in GameObject.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None))
    {
        EnemyUpscream ai = e.GetComponentInChildren<EnemyUpscream>();
        // Reports the enemy's physical body where one exists, else the parent. "up" is 1 when the
        // body is upright and near 0 when it lies on its side.
        Transform body = e.Enemy != null && e.Enemy.Rigidbody != null ? e.Enemy.Rigidbody.transform : e.transform;
        Console.WriteLine($"enemy {e.enemyName} state {(ai != null ? ai.currentState.ToString() : "-")} at {body.position} scale {e.transform.localScale.x:F2} up {body.up.y:F2}");
    }
    foreach (AudioSource s in GameObject.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Where(s => s.isPlaying))
        Console.WriteLine($"playing {s.name}: {s.clip.name} volume {s.volume:F2}{(s.loop ? " looping" : "")}");
    string parts = string.Join(", ", me.GetComponents<MonoBehaviour>().Select(c => c.GetType().Name));
    Console.WriteLine($"player at {me.transform.position}{(me.tumble.isTumbling ? " tumbling" : "")} with {parts}");
}
