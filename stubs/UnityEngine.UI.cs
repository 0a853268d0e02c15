// Stand-in for UnityEngine's UI: Canvas, CanvasRenderer, Graphic, Text, RawImage, Shadow,
// Outline and Font. They store their values; nothing is drawn.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        private float _alpha = 1f;
        public void SetAlpha(float alpha) => _alpha = alpha;
        public float GetAlpha() => _alpha;
    }

    public sealed class Font : Object
    {
        public Font(string name) { this.name = name; }

        public static event Action<Font> textureRebuilt;

        public static Font CreateDynamicFontFromOSFont(string[] names, int size) => new Font(names.Length > 0 ? names[0] : "font");

        public bool RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal) => true;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        internal static bool WantsRect(Type t) => typeof(Graphic).IsAssignableFrom(t) || t == typeof(Canvas);

        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;

        public CanvasRenderer canvasRenderer
        {
            get
            {
                CanvasRenderer r = GetComponent<CanvasRenderer>();
                return r != null ? r : gameObject.AddComponent<CanvasRenderer>();
            }
        }
    }

    public sealed class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public sealed class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Shadow : Behaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public sealed class Outline : Shadow { }
}
