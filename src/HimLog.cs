/*
 * Wraps a BepInEx log source so that Trace and Info calls happen only where the HIM_DEV symbol is
 * defined, with Trace also gated on HimConfig.Verbose, while warnings and errors always reach the
 * log.
 */
using System.Diagnostics;
using BepInEx.Logging;

namespace REPO.Him;

internal sealed class HimLog
{
    private readonly ManualLogSource _logger;

    internal HimLog(ManualLogSource logger)
    {
        _logger = logger;
    }

    internal static bool Verbose => HimConfig.Verbose;

    [Conditional("HIM_DEV")]
    internal void Trace(string message)
    {
        if (!Verbose)
        {
            return;
        }
        _logger.LogInfo(message);
    }

    [Conditional("HIM_DEV")]
    internal void Info(string message)
    {
        _logger.LogInfo(message);
    }

    internal void Warning(string message)
    {
        _logger.LogWarning(message);
    }

    internal void Error(string message)
    {
        _logger.LogError(message);
    }
}
