/*
 * Draws a full-screen horror overlay from two screen-space canvases: faint animated red noise
 * underneath and a large red headline above it. Preload builds the shared noise textures over
 * several frames and warms the font. Create keeps only one overlay alive at a time. PlayPhrase and
 * HoldPhrase set the phrase and drive _alpha, which Update pushes to the text renderer every
 * frame. Update also runs GlitchTick at the configured rate to swap the noise frame, pick a
 * corrupted spelling of the phrase and shake the headline. Until Preload has finished, the grain
 * gets no texture and GlitchTick skips it.
 */
#pragma warning disable 0436

using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace REPO.Him;

internal sealed class HorrorOverlay : MonoBehaviour
{
    private const int NoiseFrameCount = 8;
    private const int NoiseWidth = 128;
    private const int NoiseHeight = 72;

    /// <summary>
    /// Shared by every overlay and built only once, by Preload.
    /// </summary>
    private static Texture2D[] _noiseFrames;
    private static Font _font;

    /// <summary>
    /// The single live overlay, replaced by each call to Create.
    /// </summary>
    private static HorrorOverlay _active;

    private RawImage _static;
    private Text _text;
    private Outline _outline;
    private Shadow _shadow;
    private CanvasRenderer _textRenderer;
    private float _glitchTimer;
    /// <summary>
    /// The target opacity for the headline, written by the phrase methods and applied in Update.
    /// </summary>
    private float _alpha;
    /// <summary>
    /// Stays empty until a phrase is set, so GlitchTick leaves the text alone before then.
    /// </summary>
    private string[] _variants = System.Array.Empty<string>();
    private const int CorruptedVariants = 16;

    // Every glyph a phrase can use, warmed into the font atlas up front, so the random glitch
    // characters do not make the atlas rebuild mid-display.
    private const string AllGlyphs =
        "RUN. CALLFORHELP HECANYOUISW░▒▓‡†X?#%";

    /// <summary>
    /// The font is resolved and warmed on every call, even when the noise frames already exist.
    /// Yielding after each texture spreads the eight builds over eight frames.
    /// </summary>
    internal static IEnumerator Preload()
    {
        ResolveFont();
        WarmFont();

        if (_noiseFrames != null) yield break;

        var frames = new Texture2D[NoiseFrameCount];
        // One scratch array written over for every frame; SetPixels32 copies it, so reusing
        // the buffer is safe.
        var noise = new Color32[NoiseWidth * NoiseHeight];
        for (int f = 0; f < NoiseFrameCount; f++)
        {
            for (int i = 0; i < noise.Length; i++)
            {
                // About 35% of pixels get an alpha from 40 to 189 (the int Range upper bound is
                // exclusive), and the rest stay fully transparent.
                byte a = (byte)(Random.value < 0.35f ? Random.Range(40, 190) : 0);
                byte v = (byte)Random.Range(90, 255);
                // The colour is dark red: v=200 gives (200, 40, 33).
                noise[i] = new Color32(v, (byte)(v / 5), (byte)(v / 6), a);
            }

            var tex = new Texture2D(NoiseWidth, NoiseHeight, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Repeat,
                // Kept out of the scene and never saved.
                hideFlags = HideFlags.HideAndDontSave,
                name = $"HimNoise{f}"
            };
            tex.SetPixels32(noise);
            // Uploads without mipmaps and marks the texture non-readable, which releases its
            // CPU-side copy.
            tex.Apply(false, true);
            frames[f] = tex;
            yield return null;
        }

        // Published only after every frame is built, so Build and GlitchTick never see a partly
        // filled array.
        _noiseFrames = frames;
    }

    private static void ResolveFont()
    {
        if (_font != null) return;

        // LegacyRuntime.ttf is the builtin font on current Unity versions; the other names are
        // fallbacks.
        _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        if (_font == null) _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        if (_font == null) _font = Font.CreateDynamicFontFromOSFont(new[] { "Arial", "Segoe UI", "Helvetica", "Liberation Sans", "DejaVu Sans" }, 110);
        if (_font == null) HimPlugin.Log.Error("[Him] No usable font found; the text sequence will be silent.");
    }

    private static void WarmFont()
    {
        if (_font == null) return;

        // The size of 110 and the Normal style match the Text set up in Build, so the warmed
        // glyphs are the same ones that get rendered.
        _font.RequestCharactersInTexture(AllGlyphs, 110, FontStyle.Normal);
    }

    // Unity discards the atlas when the dynamic font texture is rebuilt; re-warm the full
    // glyph set.
    private static void OnFontRebuilt(Font font)
    {
        if (font != _font) return;
        WarmFont();
    }

    internal static HorrorOverlay Create()
    {
        // Returns null when screen effects are disabled, so callers must handle a missing overlay.
        if (!HimConfig.ScreenEffects.Value) return null;

        DestroyActive();
        var go = new GameObject("HimHorrorOverlay");
        _active = go.AddComponent<HorrorOverlay>();
        _active.Build();
        return _active;
    }

    internal static void DestroyActive()
    {
        if (_active == null) return;
        // Destroy takes effect at the end of the frame. The guard in OnDestroy keeps that late
        // destroy from clearing the overlay Create registers next.
        Destroy(_active.gameObject);
        _active = null;
    }

    private void Build()
    {
        ResolveFont();
        WarmFont();

        // Static layer (bottom of the stack: above the game, below the text).
        var staticGo = new GameObject("Static");
        staticGo.transform.SetParent(transform, false);
        var staticCanvas = staticGo.AddComponent<Canvas>();
        staticCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorting 9990 against the text canvas's 10000 keeps the noise under the headline.
        staticCanvas.sortingOrder = 9990;

        var grainGo = new GameObject("Grain");
        grainGo.transform.SetParent(staticGo.transform, false);
        _static = grainGo.AddComponent<RawImage>();
        _static.raycastTarget = false;
        // The 0.06 alpha is multiplied with the texture's own per-pixel alpha, so the grain stays
        // faint.
        _static.color = new Color(1f, 1f, 1f, 0.06f);
        if (_noiseFrames is { Length: > 0 })
            _static.texture = _noiseFrames[0];
        Stretch(_static.rectTransform);

        // Text layer (top).
        var textGo = new GameObject("Headline");
        textGo.transform.SetParent(transform, false);
        var textCanvas = textGo.AddComponent<Canvas>();
        textCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        textCanvas.sortingOrder = 10000;

        var textRoot = new GameObject("Text");
        textRoot.transform.SetParent(textGo.transform, false);
        _text = textRoot.AddComponent<Text>();
        _text.font = _font;
        _text.fontSize = 110;
        _text.alignment = TextAnchor.MiddleCenter;
        _text.horizontalOverflow = HorizontalWrapMode.Overflow;
        _text.verticalOverflow = VerticalWrapMode.Overflow;
        _text.raycastTarget = false;
        _text.color = new Color(0.8f, 0f, 0f, 1f);

        _outline = textRoot.AddComponent<Outline>();
        _outline.effectColor = new Color(0.1f, 0f, 0f, 1f);
        _outline.effectDistance = new Vector2(4f, -4f);

        _shadow = textRoot.AddComponent<Shadow>();
        _shadow.effectColor = new Color(0f, 0f, 0f, 0.8f);
        _shadow.effectDistance = new Vector2(8f, -8f);

        var textRect = _text.rectTransform;
        // The headline sits in a full-width band from 15% to 35% of the screen height.
        textRect.anchorMin = new Vector2(0f, 0.15f);
        textRect.anchorMax = new Vector2(1f, 0.35f);
        textRect.sizeDelta = Vector2.zero;

        _textRenderer = _text.canvasRenderer;
        // Starts invisible until a phrase raises _alpha.
        _textRenderer.SetAlpha(0f);

        // Each overlay subscribes here and unsubscribes in OnDestroy.
        Font.textureRebuilt += OnFontRebuilt;
    }

    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    private void Update()
    {
        _textRenderer.SetAlpha(_alpha);

        // The rate is clamped to at least one tick per second. For example, a GlitchRate of 8
        // gives a tick every 0.125 s.
        float rate = Mathf.Max(1f, HimConfig.GlitchRate.Value);
        _glitchTimer -= Time.deltaTime;
        if (_glitchTimer > 0f) return;
        _glitchTimer = 1f / rate;

        GlitchTick();
    }

    // One glitch step: new random noise frame, new corrupted text variant, and either a random
    // shake of the headline or a return to its rest pose.
    private void GlitchTick()
    {
        if (_noiseFrames is { Length: > 0 })
        {
            _static.texture = _noiseFrames[Random.Range(0, _noiseFrames.Length)];
            float scale = Random.Range(6f, 9f);
            // A uvRect width of 6 to 9 makes the Repeat-wrapped texture tile several times across
            // the screen, and the random offset shifts the pattern on each tick.
            _static.uvRect = new Rect(Random.value, Random.value, scale, scale * 0.6f);
        }

        if (_variants.Length > 0)
            _text.text = _variants[Random.Range(0, _variants.Length)];

        var rect = _text.rectTransform;
        // About 88% of ticks shake the headline and the remaining 12% snap it back to rest.
        if (Random.value > 0.12f)
        {
            // About 8% of shakes are the large 28-unit jolt.
            float shake = Random.value > 0.92f ? 28f : 11f;
            rect.anchoredPosition = new Vector2(Random.Range(-shake, shake), Random.Range(-shake, shake));
            rect.localRotation = Quaternion.Euler(0f, 0f, Random.Range(-4f, 4f));
            rect.localScale = new Vector3(1f + Random.Range(-0.06f, 0.06f), 1f + Random.Range(-0.06f, 0.06f), 1f);
            _outline.effectDistance = new Vector2(Random.Range(3f, 6f), Random.Range(-6f, -3f));
            _shadow.effectDistance = new Vector2(Random.Range(6f, 11f), Random.Range(-11f, -6f));
        }
        else
        {
            rect.anchoredPosition = Vector2.zero;
            rect.localRotation = Quaternion.identity;
            rect.localScale = Vector3.one;
            // These match the rest values set in Build.
            _outline.effectDistance = new Vector2(4f, -4f);
            _shadow.effectDistance = new Vector2(8f, -8f);
        }
    }

    internal IEnumerator PlayPhrase(string content, float displayTime)
    {
        BuildVariants(content);

        // Short strobe before and after the read.
        float t = 0f;
        // PingPong(Time.time * 20, 1) swings from 0 to 1 and back every 0.1 s, giving five flashes
        // in the half second.
        while (t < 0.5f)
        {
            _alpha = Mathf.PingPong(Time.time * 20f, 1f);
            yield return null;
            t += Time.deltaTime;
        }

        _alpha = 1f;
        t = 0f;
        while (t < displayTime)
        {
            yield return null;
            t += Time.deltaTime;
        }

        t = 0f;
        while (t < 0.5f)
        {
            _alpha = Mathf.PingPong(Time.time * 20f, 1f);
            yield return null;
            t += Time.deltaTime;
        }

        // Hides only the text; the grain layer keeps its own fixed alpha.
        _alpha = 0f;
    }

    // Shows the phrase at full opacity with no fade, until something else changes it.
    internal void HoldPhrase(string content)
    {
        BuildVariants(content);
        _alpha = 1f;
    }

    private void BuildVariants(string content)
    {
        var variants = new string[CorruptedVariants];
        var builder = new StringBuilder(content.Length);
        for (int v = 0; v < CorruptedVariants; v++)
        {
            builder.Clear();
            for (int i = 0; i < content.Length; i++)
            {
                char c = content[i];
                // Each visible character, meaning not a space or newline, is swapped with about a
                // 7% chance.
                if (c != ' ' && c != '\n' && Random.value > 0.93f)
                    c = GlitchChars[Random.Range(0, GlitchChars.Length)];

                builder.Append(c);
            }

            variants[v] = builder.ToString();
        }

        // The clean phrase replaces variant 0, so about one tick in 16 shows it readable.
        variants[0] = content;
        _variants = variants;
        // Shows the clean text at once rather than waiting for the next glitch tick.
        _text.text = content;
    }

    private void OnDestroy()
    {
        Font.textureRebuilt -= OnFontRebuilt;
        // Only the registered overlay clears _active, so a replaced one being destroyed late
        // cannot unset its successor.
        if (_active == this) _active = null;
    }

    /// <summary>
    /// Every character here also appears in AllGlyphs, so glitches draw from the warmed atlas.
    /// </summary>
    private static readonly char[] GlitchChars = { '░', '▒', '▓', '‡', '†', 'X', '?', '#', '%' };
}
