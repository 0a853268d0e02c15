/*
 * Starts a Host with config strings and in-memory files, summons him with the keypad-plus hotkey,
 * advances simulated time, then checks the scream audio, the fur shader bundle and its bristle
 * fallback, and the skin rules. Summon, Scream and Coat find the spawned UpscreamEnhancer and its
 * named children, inactive ones included. The last test sets FurAssets' private Full and Lite by
 * reflection and calls private helpers through Host.Call.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using Xunit;

namespace REPO.Him.Tests;

public class AssetTests
{
    /// <summary>
    /// The file is read from a "data" folder relative to the working directory and paired with the
    /// name the host will expose.
    /// </summary>
    private static (string, byte[]) Data(string name) => (name, File.ReadAllBytes(Path.Combine("data", name)));

    /// <summary>
    /// The bytes are plain ASCII text naming the two shaders. Quality 2 picks the first one and
    /// quality 1 the second.
    /// </summary>
    private static readonly (string, byte[]) Bundle = ("himfur.bundle", Encoding.ASCII.GetBytes("Shader Him/SpiderFur\nShader Him/SpiderFurLite\n"));

    /// <summary>Spawns him with the + key and lets his skin settle.</summary>
    private static UpscreamEnhancer Summon(Host host)
    {
        host.Press(KeyCode.KeypadPlus);
        // If he has not spawned within 2 simulated seconds, RunUntil's result fails the test here
        // instead of returning null.
        Assert.True(host.RunUntil(() => Object.FindAnyObjectByType<UpscreamEnhancer>() != null, 2f));
        host.Run(1.5f);
        return Object.FindAnyObjectByType<UpscreamEnhancer>();
    }

    /// <summary>
    /// Single also proves there is exactly one HimScream source and throws on zero or several.
    /// </summary>
    private static AudioSource Scream(UpscreamEnhancer him) =>
        him.GetComponentsInChildren<AudioSource>(true).Single(s => s.name == "HimScream");

    /// <summary>
    /// Takes the body plus every renderer whose name starts with leg_front, such as
    /// leg_front_02_L_mesh.
    /// </summary>
    private static Renderer[] Coat(UpscreamEnhancer him) => him.GetComponentsInChildren<MeshRenderer>(true)
        .Where(r => r.name == "upscream_body" || r.name.StartsWith("leg_front")).ToArray();

    [Fact]
    public void Scream_TheFirstFileFoundIsHisIntroThenALoop()
    {
        // Both scream.wav and scream.ogg are supplied, and the clip length of 1.25 s, checked to
        // two decimals, shows which one the loader kept.
        var host = Host.Start(new[] { "Diagnostics.DebugHotkeys=true" }, files: new[] { Data("scream.wav"), Data("scream.ogg") });
        host.Run(0.1f);
        Assert.Equal(1.25f, CustomAudioLoader.ScreamClip.length, 2);

        host.Press(KeyCode.KeypadPlus);
        host.Run(0.2f);
        AudioSource scream = Scream(Object.FindAnyObjectByType<UpscreamEnhancer>());
        Assert.True(scream.isPlaying);
        Assert.False(scream.loop);
        Assert.Equal(0f, scream.spatialBlend);
        Assert.Equal(0.7f, scream.volume, 3);

        // After 0.2 + 1.2 = 1.4 s the 1.25 s intro has finished, so the source has switched to a
        // fully 3D loop.
        host.Run(1.2f);
        Assert.True(scream.loop);
        Assert.Equal(1f, scream.spatialBlend);
    }

    [Fact]
    public void Scream_AFileThatDoesNotDecodeIsReportedAndLeftOut()
    {
        // The undecodable ogg comes first, and ScreamClip stays null even though a valid wav
        // follows, so a failed decode does not fall through to the next file.
        Host.Start(files: new[] { ("scream.ogg", new byte[] { 1, 2, 3, 4 }), Data("scream.wav") });
        Host.RunFrames(5);

        Assert.Null(CustomAudioLoader.ScreamClip);
        Assert.Contains(Host.Log, l => l.StartsWith("[Warning: Him] [Him] Could not load scream.ogg:"));
    }

    [Fact]
    public void Scream_LoopFollowsHisStateAndTheDropPlaysABurst()
    {
        var host = Host.Start(new[] { "Diagnostics.DebugHotkeys=true", "Presentation.ScreamVolume=0.5" }, files: new[] { Data("scream.ogg") });
        UpscreamEnhancer him = Summon(host);
        AudioSource scream = Scream(him);
        // Moving the player 3 units along z gives him a target, which is what puts him into
        // GoToPlayer.
        host.Player.transform.position += new Vector3(0f, 0f, 3f);
        Assert.True(host.RunUntil(() => him.GetComponentInChildren<EnemyUpscream>().currentState == EnemyUpscream.State.GoToPlayer, 2f));
        host.Run(0.5f);
        Assert.True(scream.isPlaying);
        // A ScreamVolume of 0.5 times 0.8 gives an expected volume of 0.4, compared to two
        // decimals.
        Assert.Equal(0.5f * 0.8f, scream.volume, 2);

        // Held as a statue he idles, and the loop fades out and pauses.
        him.SetStatue(true);
        host.Run(2f);
        Assert.False(scream.isPlaying);
        Assert.Equal(0f, scream.volume);

        // The burst plays once without looping, even while he is a statue.
        UpscreamEnhancer.ApplyScreamTail();
        Assert.True(scream.isPlaying);
        Assert.False(scream.loop);
        // After 1.4 s the loop is back, but its volume stays 0 because he is still held as a
        // statue.
        host.Run(1.4f);
        Assert.True(scream.loop);
        Assert.Equal(0f, scream.volume);
    }

    [Fact]
    public void FurBundle_GivesHisCoatTheShaderFurPass()
    {
        var host = Host.Start(new[] { "Diagnostics.DebugHotkeys=true", "Appearance.FurQuality=2" }, files: new[] { Bundle });
        UpscreamEnhancer him = Summon(host);

        Assert.StartsWith("ok", FurAssets.Status);
        // The fur pass is expected as the last shared material on every coat renderer.
        Assert.All(Coat(him), r => Assert.Equal("Him/SpiderFur", r.sharedMaterials.Last().shader.name));

        // The log lines are checked straight after the key press, without running a frame.
        host.Press(KeyCode.KeypadDivide);
        Assert.Contains("[Warning: Him] [Him] Fur: Him/SpiderFur", Host.Log);
        Assert.Contains(Host.Log, l => l.StartsWith("[Warning: Him] [Him] Fur pass on 'upscream_body': HimFur (upscream_body)"));
    }

    [Fact]
    public void FurBundle_MissingGivesBristlesAndSaysSo()
    {
        var host = Host.Start(new[] { "Diagnostics.DebugHotkeys=true", "Appearance.FurQuality=2" });
        UpscreamEnhancer him = Summon(host);
        host.Run(2f);

        Assert.StartsWith("himfur.bundle not found", FurAssets.Status);
        // Without the bundle no shader pass is appended, so the last material is still the skin,
        // and a HimFur bristle object is built instead.
        Assert.All(Coat(him), r => Assert.Equal("Hurtable/Skin", r.sharedMaterials.Last().shader.name));
        Assert.Contains(him.GetComponentsInChildren<Transform>(true), t => t.name == "HimFur");
    }

    [Fact]
    public void Skin_ChitinAndRimOnTheBodyBristlesBuiltFromTheLegMesh()
    {
        var host = Host.Start(new[] { "Diagnostics.DebugHotkeys=true", "Appearance.FurQuality=1", "Appearance.FurRim=0.3" });
        UpscreamEnhancer him = Summon(host);
        host.Run(3f);

        Material body = Coat(him).First(r => r.name == "upscream_body").sharedMaterial;
        // The FurRim setting of 0.3 lands in the body material's _FresnelAmount.
        Assert.Equal(0.3f, body.GetFloat("_FresnelAmount"), 3);
        Renderer leg = Coat(him).First(r => r.name == "leg_front_02_L_mesh");
        Transform fur = leg.transform.Find("HimFur");
        Assert.NotNull(fur);
        Mesh layer = fur.GetComponentsInChildren<MeshFilter>(true).First().sharedMesh;
        Assert.True(layer.vertexCount > 0);
        // The bristles stand on the leg's own surface: within a hair's length of its box.
        Bounds legBox = leg.GetComponent<MeshFilter>().sharedMesh.bounds;
        // Expand grows the box's total size by 0.5, which is 0.25 on each side.
        legBox.Expand(0.5f);
        // The layer's bounds centre goes from fur-local space to world space, then into the leg's
        // local space, so it can be compared with the leg mesh box.
        Assert.True(legBox.Contains(leg.transform.InverseTransformPoint(fur.TransformPoint(layer.bounds.center))));

        // Regrown again while the first regrowth is still building: still one coat on the leg.
        him.RegrowFur();
        Host.RunFrames(1);
        him.RegrowFur();
        host.Run(3f);
        Assert.Single(leg.GetComponentsInChildren<Transform>(true), t => t.name == "HimFur");
    }

    [Fact]
    public void Skin_FurShownOnlyNearTheCameraAndNoneAtQualityZero()
    {
        var host = Host.Start(new[] { "Diagnostics.DebugHotkeys=true", "Appearance.FurQuality=1" });
        UpscreamEnhancer him = Summon(host);
        host.Run(3f);
        GameObject fur = him.GetComponentsInChildren<Transform>(true).First(t => t.name == "HimFur").gameObject;
        Assert.True(fur.activeSelf);

        // As a statue he stays put, so moving the player 25 units away puts the camera far from
        // him.
        him.SetStatue(true);
        host.Player.transform.position += new Vector3(0f, 0f, 25f);
        host.Run(1f);
        Assert.False(fur.activeSelf);

        // A second Start gives a fresh host, which is reached through Host.Current from here on.
        Host.Start(new[] { "Diagnostics.DebugHotkeys=true", "Appearance.FurQuality=0" });
        UpscreamEnhancer bare = Summon(Host.Current);
        Host.Current.Run(3f);
        Assert.DoesNotContain(bare.GetComponentsInChildren<Transform>(true), t => t.name == "HimFur");
    }

    [Fact]
    public void FurRules_PickByQualityCombAxisTrianglePickAndRimLeftAlone()
    {
        // FurStyle 5 is given, yet Style reads back as 2 further down.
        Host.Start(new[] { "Appearance.FurRim=0", "Appearance.FurRimGlow=0", "Appearance.FurStyle=5" });
        var full = new Shader("Him/SpiderFur");
        var lite = new Shader("Him/SpiderFurLite");
        PropertyInfo fullProp = typeof(FurAssets).GetProperty("Full", BindingFlags.Static | BindingFlags.NonPublic);
        PropertyInfo liteProp = typeof(FurAssets).GetProperty("Lite", BindingFlags.Static | BindingFlags.NonPublic);
        // Full and Lite are private static properties, so they are set with a null target.
        fullProp.SetValue(null, full);
        liteProp.SetValue(null, lite);
        Assert.Null(FurAssets.Pick(0));
        Assert.Same(lite, FurAssets.Pick(1));
        Assert.Same(full, FurAssets.Pick(2));
        fullProp.SetValue(null, null);
        // With Full cleared, quality 2 falls back to the Lite shader rather than returning null.
        Assert.Same(lite, FurAssets.Pick(2));

        Assert.Equal(2, MonsterSkin.Style);

        // The longest axis, signed by which side of the origin the mesh sits on.
        Mesh leg = LevelGenerator.MakeCube();
        // The cube is scaled to 0.2 × 1 × 0.2 and shifted down by 0.4. That makes y the longest
        // axis with the centre below the origin, which gives (0, -1, 0, 0).
        leg.vertices = leg.vertices.Select(v => Vector3.Scale(v, new Vector3(0.2f, 1f, 0.2f)) + new Vector3(0f, -0.4f, 0f)).ToArray();
        Assert.Equal(new Vector4(0f, -1f, 0f, 0f), Host.Call<Vector4>(typeof(MonsterSkin), "CombAxis", leg));

        // Areas 1, 3, 0, 2: totals 1, 4, 4, 6; 2.5 picks triangle 1 and 4 the earlier of the tie.
        float[] totals = { 1f, 4f, 4f, 6f };
        // Pick returns the first index whose running total reaches the value. So 4 stops at index
        // 1, 5 lands on index 3, and zero-area triangle 2 is never chosen.
        Assert.Equal(1, Host.Call<int>(typeof(SpiderBristles), "Pick", totals, 2.5f));
        Assert.Equal(1, Host.Call<int>(typeof(SpiderBristles), "Pick", totals, 4f));
        Assert.Equal(3, Host.Call<int>(typeof(SpiderBristles), "Pick", totals, 5f));

        var skin = new Material(new Shader("Hurtable/Skin", "_FresnelAmount"));
        skin.SetFloat("_FresnelAmount", 0.9f);
        // With FurRim and FurRimGlow both 0, ApplyRim leaves the existing 0.9 in place instead of
        // writing 0.
        Host.Call<object>(typeof(MonsterSkin), "ApplyRim", skin);
        Assert.Equal(0.9f, skin.GetFloat("_FresnelAmount"));
    }
}
