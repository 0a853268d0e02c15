#pragma warning disable 0436

using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace REPO.Him;

// Hitch recorder.
//
// Records, each frame, what the mod itself was doing at that moment, so when a frame DOES arrive
// slow the log shows whether Him coincided with it. Logged through the ordinary logger rather
// than HimTrace.
//
// The public entry points are compiled out of builds without HIM_DEV.
internal static class HimSpike
{
    private const float SpikeMs = 45f; // one frame is ~16.7 ms at 60 Hz, so this is ~2.7 frames
    private const int Capacity = 32;

    /// <summary>
    /// Ring buffer; _next is both the next slot to write and the oldest entry.
    /// </summary>
    private static readonly string[] _marks = new string[Capacity];
    private static readonly int[] _frames = new int[Capacity];
    private static readonly float[] _costMs = new float[Capacity];
    private static int _next;

    private static readonly Stopwatch _watch = new Stopwatch();

    /// <summary>
    /// Conditional strips every call, arguments included, from builds without HIM_DEV.
    /// </summary>
    [Conditional("HIM_DEV")]
    internal static void Mark(string what)
    {
        Add(what, 0f);
    }

    [Conditional("HIM_DEV")]
    internal static void Mark(string what, float milliseconds)
    {
        Add(what, milliseconds);
    }

    [Conditional("HIM_DEV")]
    internal static void Begin()
    {
        _watch.Restart();
    }

    [Conditional("HIM_DEV")]
    internal static void End(string what)
    {
        Add(what, (float)_watch.Elapsed.TotalMilliseconds);
    }

    private static void Add(string what, float ms)
    {
        _marks[_next] = what;
        _frames[_next] = Time.frameCount;
        _costMs[_next] = ms;
        _next = (_next + 1) % Capacity;
    }

    [Conditional("HIM_DEV")]
    internal static void Check()
    {
        float frameMs = Time.unscaledDeltaTime * 1000f;
        // Fires only for frames of 45 ms or more, and never in the first 10 frames.
        if (frameMs < SpikeMs || Time.frameCount < 10) return;

        int now = Time.frameCount;
        var sb = new StringBuilder();
        sb.Append($"[Him][SPIKE] {frameMs:F0} ms frame  phase={HimRound.Phase}  flashlight={FlashlightDirector.Current}  marks: ");
        int shown = 0;
        for (int i = 0; i < Capacity; i++)
        {
            // Walks oldest to newest; only marks from this frame or the two before are listed.
            int k = (_next + i) % Capacity;
            if (_marks[k] == null || now - _frames[k] > 2) continue;
            if (shown++ > 0) sb.Append(" | ");
            sb.Append(_marks[k]);
            // Plain Mark records 0 ms, so only timed marks print a cost.
            if (_costMs[k] > 0.05f) sb.Append($" ({_costMs[k]:F1} ms)");
        }
        if (shown == 0) sb.Append("none - the mod did nothing special this frame (game or engine side)");

        HimPlugin.Log.Warning(sb.ToString());
    }
}
