/*
 * Integration tests that start a simulated level through Host and drive one haunting round through
 * its phases, from Infected to Stalking, Arriving, Hunting, Aftermath and back to Dormant,
 * asserting on the static state of InfectionDirector, HimRound, FlashlightDirector and
 * SceneLightDirector. Most tests share the Quick settings and the Infect and CarryAndLookAway
 * helpers, then use RunUntil with a timeout to wait for a phase. Multiplayer tests inspect
 * NetworkedEvent.Raised for the Him_ events. The reset tests end a round early through a level
 * change, a scene load or ResetAll, and check that lamps, ambient light, the flashlight and the
 * disguise are put back.
 */
using System.Collections.Generic;
using System.Linq;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace REPO.Him.Tests;

public class RoundTests
{
    /// <summary>
    /// Key=value settings that fix every random interval to one value, so timings can be asserted:
    /// infection after 10 seconds, a 5-second trigger countdown and a 10-second hunt, with the
    /// debug hotkeys that the KeypadMinus and KeypadMultiply tests press.
    /// </summary>
    internal static readonly string[] Quick =
    {
        "Infection.DelayMin=10", "Infection.DelayMax=10", "Infection.LevelChance=1",
        "Infection.TriggerTimeMin=5", "Infection.TriggerTimeMax=5", "Hunt.Duration=10", "Diagnostics.DebugHotkeys=true",
    };

    /// <summary>Runs until a valuable is infected, then carries it: grab, drop beside the player, look away.</summary>
    internal static Transform Infect(Host host)
    {
        // With the delay fixed at 10 seconds, the 12-second timeout leaves 2 seconds of slack, and
        // the test fails if no infection happens.
        Assert.True(host.RunUntil(() => InfectionDirector.Active, 12f));
        return InfectionDirector.InfectedTransform;
    }

    /// <summary>
    /// Stands the player 1.5 m on the -x side of the item, grabs it, then faces a point 10 m
    /// further along -x at eye height, so the item ends up behind the player.
    /// </summary>
    internal static void CarryAndLookAway(Host host, Transform item)
    {
        host.Player.transform.position = item.position + new Vector3(-1.5f, 0f, 0f);
        host.Grab(item);
        host.Look(host.Player.transform.position + new Vector3(-10f, 1.5f, 0f));
    }

    [Fact]
    public void Infection_DisguisesALooseValuableAsTheCarriedOne()
    {
        var host = Host.Start(Quick);
        Transform item = Infect(host);

        // The infected transform is a different object from the goblet, yet it renders only the
        // goblet's mesh.
        Assert.NotSame(host.Valuable("Goblet").transform, item);
        Assert.Equal(new[] { "Goblet mesh" }, Host.Shows(item));
        Assert.Equal(HimPhase.Infected, HimRound.Phase);
        // Both infection delay bounds are 10, so infection lands at 10 seconds plus at most 1.5
        // seconds of frame slack.
        Assert.InRange(Time.time, 10f, 11.5f);
    }

    [Fact]
    public void Infection_InMultiplayerTravelsAsHimInfect()
    {
        var host = Host.Start(Quick, multiplayer: true);
        Transform item = Infect(host);

        // Single also proves the infection was raised exactly once.
        var (name, content) = NetworkedEvent.Raised.Single(e => e.Name == "Him_Infect");
        // Payload order: the infected item's view ID, the goblet's view ID, then the trigger time.
        object[] payload = (object[])content;
        Assert.Equal(item.GetComponent<Photon.Pun.PhotonView>().ViewID, payload[0]);
        Assert.Equal(host.Valuable("Goblet").GetComponent<Photon.Pun.PhotonView>().ViewID, payload[1]);
        // Matches the Quick TriggerTimeMin and TriggerTimeMax of 5.
        Assert.Equal(5f, (float)payload[2]);
    }

    [Fact]
    public void Infection_NeverWhenDisabled()
    {
        var host = Host.Start(Quick.Append("General.Enabled=false").ToArray());
        // Thirty seconds is three times the infection delay, so the valuables would already have
        // been disguised if anything still ran.
        host.Run(30f);

        Assert.False(InfectionDirector.Active);
        // Exactly one valuable shows the goblet mesh, meaning no disguised copy exists.
        Assert.Single(host.Level.Valuables, v => Host.Shows(v).Contains("Goblet mesh"));
    }

    [Fact]
    public void LevelRoll_PityStepAddsFivePercentPerDryLevel()
    {
        Host.Start(new[] { "Infection.LevelChance=0" });
        var director = typeof(InfectionDirector);

        // Nineteen dry levels before, and this one dry too: 0 + 20 x 5% = 100%.
        Host.SetStatic(director, "_rolledFor", 1);
        Host.SetStatic(director, "_dryLevels", 19);
        Host.SetStatic(director, "_appearedThisLevel", false);
        Assert.True(Host.Call<bool>(director, "LevelIsCursed"));

        // A level where he appeared resets the count, so the chance falls back to 0.
        Host.SetStatic(director, "_rolledFor", 1);
        Host.SetStatic(director, "_appearedThisLevel", true);
        Assert.False(Host.Call<bool>(director, "LevelIsCursed"));
    }

    [Fact]
    public void Cart_CountsParentedItemsAndPivotsInsideThePaddedBox()
    {
        var host = Host.Start();
        var director = typeof(InfectionDirector);
        // The cart boxes are collected once and passed to each IsInCart call. Moving the vase
        // afterwards is tested against these same boxes.
        var boxes = Host.Call<List<Bounds>>(director, "CollectCartBounds");
        Transform goblet = host.Valuable("Goblet").transform, vase = host.Valuable("Vase").transform;

        // The goblet sits in the cart because of its parent. The vase starts outside it.
        Assert.True(Host.Call<bool>(director, "IsInCart", goblet, boxes));
        Assert.False(Host.Call<bool>(director, "IsInCart", vase, boxes));
        // The base is 1.2 m wide and the pad adds 0.3 m a side.
        vase.position = goblet.parent.position + new Vector3(0.85f, 0.6f, 0f);
        // Half the 1.2 m base plus the 0.3 m pad puts the edge at 0.9 m from the centre, so 0.85 m
        // is inside.
        Assert.True(Host.Call<bool>(director, "IsInCart", vase, boxes));
        vase.position = goblet.parent.position + new Vector3(0.95f, 0.6f, 0f);
        // At 0.95 m the vase is 0.05 m past the padded edge.
        Assert.False(Host.Call<bool>(director, "IsInCart", vase, boxes));
    }

    [Fact]
    public void Stalking_CarrierAloneAndLookingAwayBringsHim()
    {
        var host = Host.Start(Quick);
        Transform item = Infect(host);
        CarryAndLookAway(host, item);

        // Stalking must begin within 3 seconds of the carrier being alone and facing away, and it
        // is announced by a Him_Target event.
        Assert.True(host.RunUntil(() => HimRound.Phase == HimPhase.Stalking, 3f));
        Assert.Contains(NetworkedEvent.Raised, e => e.Name == "Him_Target");

        // A soft stinger sounds behind the player while the countdown runs.
        AudioSource stalk = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Single(s => s.name == "HimStalkSource");
        Assert.True(host.RunUntil(() => stalk.PlayCount > 0, 1f));
        Assert.StartsWith("soft", stalk.clip.name);
        // A negative dot product below -1 places the source more than 1 m behind the player's
        // facing direction.
        Assert.True(Vector3.Dot(stalk.transform.position - host.Player.transform.position, host.Player.transform.forward) < -1f);
        // The 5-second countdown ends inside this 10-second window.
        Assert.True(host.RunUntil(() => HimRound.Phase == HimPhase.Arriving, 10f));
    }

    [Fact]
    public void Stalking_CountdownHoldsWhileLookingOrNotAlone()
    {
        var host = Host.Start(Quick, secondPlayer: true);
        Transform item = Infect(host);
        CarryAndLookAway(host, item);
        // A second player 1 m away means the carrier is not alone. Eight seconds exceeds the
        // 5-second trigger, yet the phase stays Infected.
        host.Level.OtherPlayer.transform.position = host.Player.transform.position + Vector3.right;
        host.Run(8f);
        Assert.Equal(HimPhase.Infected, HimRound.Phase);

        // Alone now, but looking at the item: the countdown starts and does not run.
        host.Level.OtherPlayer.transform.position += new Vector3(0f, 0f, 20f);
        host.Look(item.position);
        // The countdown starts but is held while the player faces the item, so 8 seconds pass
        // without reaching Arriving.
        host.Run(8f);
        Assert.Equal(HimPhase.Stalking, HimRound.Phase);

        // Facing away again lets the held countdown resume.
        host.Look(host.Player.transform.position + new Vector3(-10f, 1.5f, 0f));
        Assert.True(host.RunUntil(() => HimRound.Phase == HimPhase.Arriving, 10f));
    }

    [Fact]
    public void Stalking_VanishedValuableBringsHimAtItsLastPosition()
    {
        var host = Host.Start(Quick);
        Transform item = Infect(host);
        CarryAndLookAway(host, item);
        Assert.True(host.RunUntil(() => HimRound.Phase == HimPhase.Stalking, 3f));
        // The position is read before destruction because the transform cannot be read afterwards.
        Vector3 last = item.position;

        Object.Destroy(item.gameObject);
        // Losing the item skips the rest of the countdown: arrival follows within half a second.
        Assert.True(host.RunUntil(() => HimRound.Phase == HimPhase.Arriving, 0.5f));
        Assert.Equal(last, InfectionDirector.LastKnownPosition);
    }

    [Fact]
    public void Arrival_LightsOverlayFlashlightHuntThenAftermath()
    {
        var host = Host.Start(Quick);
        // The ambient colour is read before the round so the test can compare the restored value
        // later.
        Color ambient = RenderSettings.ambientLight;
        CarryAndLookAway(host, Infect(host));
        Assert.True(host.RunUntil(() => HimRound.Phase == HimPhase.Arriving, 10f));

        var phrases = new List<string>();
        var lampCounts = new List<int>();
        bool flashlightOff = false;
        // Samples every frame until the hunt: each fully opaque text that differs from the last
        // one recorded, each change in the lit lamp count, and whether the flashlight was ever
        // disabled.
        host.RunUntil(() =>
        {
            foreach (Text t in Object.FindObjectsByType<Text>(FindObjectsSortMode.None))
                if (t.canvasRenderer.GetAlpha() > 0.99f && (phrases.Count == 0 || phrases[^1] != t.text)) phrases.Add(t.text);
            // Only changes are recorded, so a jump from 4 straight to 2 would leave 3 out of the
            // sequence.
            if (lampCounts.Count == 0 || lampCounts[^1] != host.LampsLit) lampCounts.Add(host.LampsLit);
            flashlightOff |= !host.Flashlight.enabled;
            return HimRound.Phase == HimPhase.Hunting;
        }, 40f);

        foreach (string phrase in new[] { "RUN.", "CALL FOR HELP.", "HE CAN HEAR YOU.", "RUN NOW.\nHE IS HERE." })
            Assert.Contains(phrase, phrases);
        // The lamps go out one by one, never several at once.
        Assert.Equal(new[] { 4, 3, 2, 1, 0 }, lampCounts.Distinct());
        Assert.True(flashlightOff);
        // Multiplying a Color also scales alpha, so alpha is set back to 1 to match the dimmed
        // ambient, which keeps full alpha.
        Color dim = ambient * 0.4f;
        dim.a = 1f;
        Assert.Equal(dim, RenderSettings.ambientLight);
        Assert.NotNull(Object.FindAnyObjectByType<UpscreamEnhancer>());

        // Three seconds of dark, a two-second fade into the panic, then the panic for the hunt's
        // duration.
        float hunting = Time.time;
        Assert.True(host.RunUntil(() => HimRound.Phase == HimPhase.Aftermath, 20f));
        // 3 s dark + 2 s fade + 10 s hunt = 15 s, with half a second of tolerance either way.
        Assert.InRange(Time.time - hunting, 14.5f, 15.5f);
        Assert.True(host.RunUntil(() => HimRound.Phase == HimPhase.Dormant, 6f));
        // One short extra run gives the Dormant restoration time to apply before lamps, ambient
        // and flashlight are checked.
        host.Run(0.2f);
        Assert.Equal(4, host.LampsLit);
        Assert.Equal(ambient, RenderSettings.ambientLight);
        Assert.True(host.Flashlight.enabled);
        // Intensity is compared to three decimal places.
        Assert.Equal(1f, host.Flashlight.intensity, 3);
    }

    [Fact]
    public void Round_InMultiplayerCarrierAndCureTravelAsEvents()
    {
        var host = Host.Start(Quick, multiplayer: true);
        Transform item = Infect(host);
        CarryAndLookAway(host, item);
        Assert.True(host.RunUntil(() => HimRound.Phase == HimPhase.Hunting, 40f));

        var target = NetworkedEvent.Raised.First(e => e.Name == "Him_Target");
        // Both the event content and CarrierViewId carry the local player's view ID.
        Assert.Equal(host.Player.photonView.ViewID, target.Content);
        Assert.Equal(host.Player.photonView.ViewID, InfectionDirector.CarrierViewId);
        Assert.True(host.RunUntil(() => HimRound.Phase == HimPhase.Dormant, 25f));
        Assert.Contains(NetworkedEvent.Raised, e => e.Name == "Him_Cure");
        // The cured item shows its own mesh again: "Valuable Vase" becomes "Vase mesh".
        Assert.Equal(new[] { item.name.Replace("Valuable ", "") + " mesh" }, Host.Shows(item));
        // View 0 is nobody carrying, not someone else.
        InfectionDirector.SetGlobalTarget(0);
        Assert.False(HimRound.SomeoneElseIsCarrier);
    }

    [Fact]
    public void Reset_LevelChangeMidRoundPutsEverythingBack()
    {
        var host = Host.Start(Quick);
        Transform item = Infect(host);
        CarryAndLookAway(host, item);
        // Waits until the round is mid-blackout, with at least one lamp dark and the flashlight
        // off, before changing level.
        Assert.True(host.RunUntil(() => host.LampsLit < 4 && !host.Flashlight.enabled, 40f));

        RunManager.instance.ChangeLevel(true, false);
        // These checks run straight after ChangeLevel, with no frames in between, so the reset
        // happens synchronously.
        Assert.Equal(HimPhase.Dormant, HimRound.Phase);
        Assert.False(InfectionDirector.Active);
        Assert.False(FlashlightDirector.IsOverriding);
        Assert.False(SceneLightDirector.HasWorkToUndo);
        // Unity destroys objects at the end of the frame, so the overlay check waits a short run.
        host.Run(0.1f);
        Assert.Empty(Object.FindObjectsByType<HorrorOverlay>(FindObjectsSortMode.None));
        Assert.Equal(4, host.LampsLit);
        Assert.True(host.Flashlight.enabled);
    }

    [Fact]
    public void Reset_LevelChangeDuringTheAmbientFlickerLeavesTheNewLevelLit()
    {
        var host = Host.Start(Quick);
        Color ambient = RenderSettings.ambientLight;
        CarryAndLookAway(host, Infect(host));
        Assert.True(host.RunUntil(() => HimRound.Phase == HimPhase.Arriving, 10f));
        // Five seconds into Arriving places the level change during the ambient flicker.
        host.Run(5f);

        RunManager.instance.ChangeLevel(true, false);
        host.Run(2f);
        // Two seconds after the change, the ambient must still match its original value, so the
        // interrupted flicker has not written over the new level.
        Assert.Equal(ambient, RenderSettings.ambientLight);
    }

    [Fact]
    public void Reset_SceneLoadEndsTheRound()
    {
        var host = Host.Start(Quick);
        Infect(host);
        // The minus hotkey summons him at once, skipping the countdown.
        host.Press(KeyCode.KeypadMinus);
        host.Run(1f);
        Assert.Equal(HimPhase.Arriving, HimRound.Phase);

        // The phase is checked straight after LoadScene, without running any frames.
        UnityEngine.SceneManagement.SceneManager.LoadScene("Level");
        Assert.Equal(HimPhase.Dormant, HimRound.Phase);
        Assert.False(FlashlightDirector.IsOverriding);
        Assert.False(SceneLightDirector.HasWorkToUndo);
    }

    [Fact]
    public void Reset_ResetAllRestoresCapturedLightsAndTheDisguise()
    {
        var host = Host.Start(Quick);
        Color ambient = RenderSettings.ambientLight;
        Transform item = Infect(host);
        // Originals are captured before the lamps, ambient and flashlight are altered, so ResetAll
        // restores the captured values.
        SceneLightDirector.CaptureOriginals();
        foreach (PropLight lamp in host.Level.Lamps) lamp.SetIntensity(0f);
        SceneLightDirector.SetAmbientScaled(0.2f);
        FlashlightDirector.SetOff();
        host.Run(0.1f);

        HimRound.ResetAll("test");
        host.Run(0.1f);
        Assert.Equal(ambient, RenderSettings.ambientLight);
        Assert.Equal(4, host.LampsLit);
        Assert.Equal(new[] { item.name.Replace("Valuable ", "") + " mesh" }, Host.Shows(item));
        Assert.True(host.Flashlight.enabled);
    }

    [Fact]
    public void Flashlight_OnlyTheLocalOneIsHeldOffOrScaled()
    {
        // Quick is not passed, so no round runs and only the direct FlashlightDirector calls act
        // on the lights.
        var host = Host.Start(secondPlayer: true);
        Light other = host.Level.OtherPlayer.GetComponentInChildren<FlashlightController>().spotlight;

        FlashlightDirector.SetOff();
        host.Run(0.05f);
        Assert.False(host.Flashlight.enabled);
        // The second player's spotlight stays on while the local one is forced off.
        Assert.True(other.enabled);

        // A fade lands in Off; panic follows a fade-in and ends once, calling its listener.
        FlashlightDirector.FadeOut(0.1f);
        host.Run(0.2f);
        Assert.Equal(FlashlightDirector.State.Off, FlashlightDirector.Current);
        int finished = 0;
        // The listener is set before FadeIntoPanic so the single completion is counted.
        FlashlightDirector.PanicFinished = () => finished++;
        FlashlightDirector.FadeIntoPanic(0.1f, 0.5f, 1f);
        host.Run(0.3f);
        Assert.Equal(FlashlightDirector.State.Panic, FlashlightDirector.Current);
        Assert.InRange(host.Flashlight.intensity, 0f, 0.71f);
        host.Run(2f);
        Assert.Equal(1, finished);
        // The panic leaves the other player's spotlight intensity untouched.
        Assert.Equal(1f, other.intensity);
    }

    [Fact]
    public void Stingers_NeverTheSameClipTwiceRunning()
    {
        var host = Host.Start();
        // Clips are prewarmed and given a tenth of a second before any are drawn.
        HimAudio.Prewarm();
        host.Run(0.1f);

        AudioClip last = null;
        for (int i = 0; i < 40; i++)
        {
            // Draws alternate between the soft and impact pools. Each draw must differ from the
            // previous one, and on the first pass the previous clip is null.
            AudioClip clip = i % 2 == 0 ? HimAudio.RandomSoft() : HimAudio.RandomImpact();
            Assert.NotNull(clip);
            Assert.NotSame(last, clip);
            last = clip;
        }
    }

    [Fact]
    public void Stingers_InMultiplayerTravelAsHimSoundAndPlayOnArrival()
    {
        var host = Host.Start(multiplayer: true);
        HimAudio.Prewarm();
        host.Run(0.1f);
        HimAudio.PlayAll(new Vector3(1f, 2f, 3f), true, 0.7f, 0.9f, 20f);
        // Right after PlayAll no stinger exists yet: in multiplayer the sound is played when the
        // event arrives.
        Assert.DoesNotContain(Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None), s => s.name == "HimStinger");

        host.Run(0.05f);
        AudioSource stinger = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Single(s => s.name == "HimStinger");
        Assert.Equal(new Vector3(1f, 2f, 3f), stinger.transform.position);
        Assert.Equal(0.7f, stinger.volume);
        Assert.Equal(0.9f, stinger.pitch);
        Assert.Equal(20f, stinger.maxDistance);
        // The arguments reappear unchanged on the source, and the true flag gives an impact clip.
        Assert.StartsWith("impact", stinger.clip.name);
    }

    [Fact]
    public void ScreenEffectsOff_NoOverlay()
    {
        // LINQ Append yields a sequence, so ToArray turns it back into the string array Host.Start
        // takes.
        var host = Host.Start(Quick.Append("Presentation.ScreenEffects=false").ToArray());
        CarryAndLookAway(host, Infect(host));
        Assert.True(host.RunUntil(() => HimRound.Phase == HimPhase.Hunting, 40f));
        Assert.Empty(Object.FindObjectsByType<HorrorOverlay>(FindObjectsSortMode.None));
    }

    [Fact]
    public void DebugKeys_MultiplyInfectsTheNearestAndMinusSummons()
    {
        var host = Host.Start(Quick);
        // From this spot the vase is the nearest valuable.
        host.Player.transform.position = new Vector3(-2f, 0f, -1f);
        host.Press(KeyCode.KeypadMultiply);
        host.Run(0.1f);

        Transform vase = host.Valuable("Vase").transform;
        Assert.Same(vase, InfectionDirector.InfectedTransform);
        // Infecting with the hotkey also moves the vase to within 0.5 m of a point 1.5 m in front
        // of the player.
        Assert.True(Vector3.Distance(vase.position, host.Player.transform.position + host.Player.transform.forward * 1.5f) < 0.5f);

        host.Press(KeyCode.KeypadMinus);
        // The phase is checked without running a frame, so the summon takes effect during Press.
        Assert.Equal(HimPhase.Arriving, HimRound.Phase);
    }
}
