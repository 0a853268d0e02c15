/*
 * Checks what loading the plug-in produces and how its director starts. The load tests look at the
 * log banner, the config file it writes with descriptions, ranges and defaults, the Harmony
 * patches and the network event names. The settings test shows that out-of-range values are
 * clamped and written back to the file. The director tests run frames after Host.Start so that
 * Start methods and polls have a chance to run.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace REPO.Him.Tests;

public class LoadTests
{
    [Fact]
    public void Load_BindsEverySetting_PatchesRegistersAndLogs()
    {
        var host = Host.Start();

        Assert.Contains("[Info: Him] Him 1.2.1 loaded.", Host.Log);
        string cfg = File.ReadAllText(host.ConfigFile);
        // Counts lines of the form "Key = value", one for each bound setting.
        Assert.Equal(27, cfg.Split('\n').Count(l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^\w+ = ")));
        Assert.Contains("## Master switch. When false the mod never infects anything.", cfg);
        Assert.Contains("# Acceptable value range: From 10 to 600", cfg);
        Assert.Contains("# Default value: 0.15", cfg);

        foreach (var (type, method) in new[] { (typeof(PlayerAvatar), "Start"), (typeof(FlashlightController), "Update"), (typeof(RunManager), "ChangeLevel") })
            Assert.Contains(HimPlugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(type, method)).Owners);

        string[] events = { HimPlugin.InfectEvent.Name, HimPlugin.CureEvent.Name, HimPlugin.TargetEvent.Name, HimPlugin.RequestEvent.Name,
            HimPlugin.EnhanceEvent.Name, HimPlugin.GrabEvent.Name, HimPlugin.SoundEvent.Name, HimPlugin.BurstEvent.Name };
        // Compared as a sequence, so the names must also come in this order.
        Assert.Equal(new[] { "Him_Infect", "Him_Cure", "Him_Target", "Him_Request", "Him_Enhance", "Him_Grab", "Him_Sound", "Him_Burst" }, events);
    }

    [Fact]
    public void Settings_EditedValuesTakeEffectAndAreHeldToTheirRange()
    {
        // DelayMin=3 and GlitchRate=99 lie outside their ranges and must be clamped to 10 and 60;
        // the clamped value is also written back to the file.
        var host = Host.Start(new[] { "Infection.DelayMin=3", "Hunt.Health=250", "Presentation.GlitchRate=99", "General.Enabled=false" });

        Assert.Equal(10f, HimConfig.InfectDelayMin.Value);
        Assert.Equal(250, HimConfig.MonsterHealth.Value);
        Assert.Equal(60f, HimConfig.GlitchRate.Value);
        Assert.False(HimConfig.Enabled.Value);
        Assert.Contains("DelayMin = 10", File.ReadAllText(host.ConfigFile));
    }

    [Fact]
    public void Director_OnlyTheLocalAvatarGetsOneParanoiaManager()
    {
        var host = Host.Start(secondPlayer: true);
        // Two seconds let the manager's Start finish its preloading.
        host.Run(2f);

        Assert.Single(host.Player.GetComponents<ParanoiaManager>());
        Assert.Empty(host.Level.OtherPlayer.GetComponents<ParanoiaManager>());

        // Its Start preloaded the overlay, prewarmed the stingers, staged the Loom head and
        // loaded the fur assets.
        Assert.NotNull(typeof(HorrorOverlay).GetField("_noiseFrames", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
        Assert.All(AudioScare.instance.softSounds, c => Assert.Equal(AudioDataLoadState.Loaded, c.loadState));
        var staged = (GameObject)typeof(HuntDirector).GetField("_stagedHead", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        Assert.NotNull(staged.transform.Find("Head ANIM"));
        Assert.True(FurAssets.Done);
    }

    [Fact]
    public void Director_StartsTheHostsInfectionLoop()
    {
        // With both delays at 10 and a chance of 1, infection must become active within 12 s.
        var host = Host.Start(new[] { "Infection.DelayMin=10", "Infection.DelayMax=10", "Infection.LevelChance=1" });
        Assert.True(host.RunUntil(() => InfectionDirector.Active, 12f));
    }

    [Fact]
    public void Director_AttachPollAddsTheManagerWhenTheStartPatchDidNot()
    {
        var host = Host.Start();
        // DestroyImmediate removes the manager at once, so the poll must add it back within 1.1 s.
        Object.DestroyImmediate(host.Player.GetComponent<ParanoiaManager>());
        host.Run(1.1f);

        Assert.Single(host.Player.GetComponents<ParanoiaManager>());
    }
}
