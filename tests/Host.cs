/*
 * Gives each test a fresh, isolated run of the plug-in inside one process. Start resets the frame
 * loop and nav mesh, removes this plug-in's Harmony patches, restores the plug-in's statics, seeds
 * Random and sets the Photon flags, then writes a temporary game folder with a copy of the plug-in
 * and its settings, loads it through the Chainloader and generates the level. The remaining
 * members drive time through PlayerLoop and reach scene objects or private members for assertions.
 * Current and the statics are shared by the whole process, which is why parallel runs are
 * disabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace REPO.Him.Tests;

/// <summary>
/// The host's part for one test: a fresh game folder with Him.dll in BepInEx/plugins and the
/// given settings, the plug-in loaded through the loader, and the level built. The plug-in's
/// statics are put back to their first values, since one process runs every test.
/// </summary>
internal sealed class Host
{
    /// <summary>
    /// Taken in the static initializer, the first time Host is touched and so before any Start
    /// loads the plug-in.
    /// </summary>
    private static readonly List<(FieldInfo Field, object Value)> Initial = Snapshot();

    /// <summary>The host of the test running now.</summary>
    internal static Host Current { get; private set; }

    internal string Folder { get; private set; }
    internal LevelGenerator Level => LevelGenerator.Instance;
    internal PlayerAvatar Player => Level.LocalPlayer;
    internal string PluginFolder => Path.Combine(Folder, "BepInEx", "plugins");
    internal string ConfigFile => Path.Combine(Folder, "BepInEx", "config", "SolsaLix.Him.cfg");

    /// <summary>Settings as "Section.Key=value"; files to put beside the plug-in as name and bytes.</summary>
    internal static Host Start(string[] settings = null, bool multiplayer = false, bool secondPlayer = false,
        params (string Name, byte[] Bytes)[] files)
    {
        // The "N" format gives 32 hex digits without dashes, so every test gets a folder name of
        // its own.
        var host = Current = new Host { Folder = Path.Combine(Path.GetTempPath(), "him-" + Guid.NewGuid().ToString("N")) };
        PlayerLoop.Reset();
        NavMesh.ClearFloors();
        // Removing the previous test's patches first keeps them from stacking when the Chainloader
        // loads the plug-in again.
        new HarmonyLib.Harmony(HimPlugin.Guid).UnpatchAll(HimPlugin.Guid);
        Restore();
        // A fixed seed makes random picks such as carry destinations and lurk rooms repeat from
        // run to run.
        UnityEngine.Random.InitState(1234);
        PhotonNetwork.InRoom = multiplayer;
        // The host is always master client, so the host-side spawning paths run.
        PhotonNetwork.IsMasterClient = true;
        NetworkedEvent.Raised.Clear();
        // Locked on the same list as Log, because the logger may be written to while it is
        // cleared.
        lock (BepInEx.Logging.Logger.Lines) BepInEx.Logging.Logger.Lines.Clear();

        Directory.CreateDirectory(host.PluginFolder);
        File.Copy(typeof(HimPlugin).Assembly.Location, Path.Combine(host.PluginFolder, "Him.dll"));
        foreach (var (name, bytes) in files) File.WriteAllBytes(Path.Combine(host.PluginFolder, name), bytes);
        // The settings file must exist before Chainloader.Start so that the plug-in binds the
        // given values.
        if (settings != null) host.WriteSettings(settings);

        Chainloader.Start(host.Folder);
        LevelGenerator.Generate(secondPlayer);
        PlayerLoop.Step();
        return host;
    }

    internal void WriteSettings(string[] settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
        // Split with a count of 2 keeps any further '=' inside the value. For example
        // "Hunt.Duration=60", "Hunt.Health=777" and "General.Enabled=false" become "[Hunt]",
        // "Duration = 60", "Health = 777", "[General]", "Enabled = false"; a key without a dot
        // throws.
        var lines = settings.Select(s => s.Split('=', 2)).GroupBy(kv => kv[0].Split('.')[0])
            .SelectMany(g => new[] { $"[{g.Key}]" }.Concat(g.Select(kv => $"{kv[0].Split('.')[1]} = {kv[1]}")));
        File.WriteAllLines(ConfigFile, lines);
    }

    internal void Run(float seconds) => PlayerLoop.Run(seconds);

    internal static void RunFrames(int frames)
    {
        for (int i = 0; i < frames; i++) PlayerLoop.Step();
    }

    /// <summary>Steps frame by frame until the condition holds; false if it never does in time.</summary>
    internal bool RunUntil(Func<bool> condition, float seconds)
    {
        // The condition is checked before every step and once more after the last, so a condition
        // already true returns without stepping.
        for (float t = 0f; t < seconds; t += PlayerLoop.FrameTime)
        {
            if (condition()) return true;
            PlayerLoop.Step();
        }
        return condition();
    }

    internal void Press(KeyCode key)
    {
        // The step after the press lets the frame see the key.
        PlayerLoop.Press(key);
        PlayerLoop.Step();
    }

    internal static List<string> Log
    {
        // Returns a copy taken under the lock so callers can enumerate it while logging goes on.
        get { lock (BepInEx.Logging.Logger.Lines) return BepInEx.Logging.Logger.Lines.ToList(); }
    }

    internal void Grab(Component item)
    {
        Player.physGrabber.Grab(item.GetComponent<PhysGrabObject>());
        PlayerLoop.Step();
    }

    internal void Look(Vector3 at)
    {
        Transform eye = Player.localCamera.transform;
        eye.rotation = Quaternion.LookRotation(at - eye.position);
    }

    /// <summary>
    /// Null entries, that is destroyed valuables, are skipped; First throws when no valuable has
    /// that name.
    /// </summary>
    internal ValuableObject Valuable(string name) => Level.Valuables.First(v => v != null && v.name == "Valuable " + name);

    /// <summary>The names of the meshes a valuable shows.</summary>
    internal static string[] Shows(Component valuable) => valuable.GetComponentsInChildren<MeshRenderer>()
        .Where(r => r.enabled).Select(r => r.GetComponent<MeshFilter>().sharedMesh.name).ToArray();

    internal Light Flashlight => Player.GetComponentInChildren<FlashlightController>().spotlight;

    /// <summary>
    /// A lamp counts as lit above 0.01 intensity.
    /// </summary>
    internal int LampsLit => Level.Lamps.Count(l => l.lightComponent.intensity > 0.01f);

    /// <summary>
    /// A missing method makes the null-forgiving dereference throw a NullReferenceException.
    /// </summary>
    internal static T Call<T>(Type type, string method, params object[] args) =>
        (T)type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, args);

    internal static void SetStatic(Type type, string field, object value) =>
        type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, value);

    // The first values of the plug-in's statics, taken before it ever runs.
    private static List<(FieldInfo, object)> Snapshot()
    {
        // RunClassConstructor makes each type's static initializer run first, so the values read
        // are the initialised ones.
        var list = new List<(FieldInfo, object)>();
        // Open generic types are skipped because their static fields cannot be read.
        foreach (Type type in typeof(HimPlugin).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters))
        {
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            foreach (FieldInfo f in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.IsLiteral) list.Add((f, f.GetValue(null)));
        }
        return list;
    }

    private static void Restore()
    {
        // Readonly fields cannot be reassigned, so their lists and dictionaries are emptied in
        // place instead. Arrays are excluded because an array's IList.Clear throws, and readonly
        // fields of any other type keep their state.
        foreach (var (field, value) in Initial)
        {
            if (!field.IsInitOnly) field.SetValue(null, value);
            else if (value is IList list && !(value is Array)) list.Clear();
            else if (value is IDictionary map) map.Clear();
        }
    }
}
