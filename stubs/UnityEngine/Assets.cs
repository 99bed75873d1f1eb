// Stand-in for Unity's asset and scene-object types: Sprite, Texture2D, TextAsset, Material, Shader, Camera,
// SpriteRenderer, Canvas, CanvasGroup, CanvasRenderer, ParticleSystem and RectTransformUtility. Plain data, with
// the screen-space maths of an overlay canvas (1 world unit = 1 screen pixel).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture?.name ?? "" };
    }

    public sealed class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text ?? ""; }
        public string text { get; }
        public override string ToString() => text;
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> _known = new Dictionary<string, Shader>();
        /// <summary>Shaders the start registers by name; Find gives null for any other, as Unity does for a missing one.</summary>
        public static void Register(string name) => _known[name] = new Shader { name = name };
        public static Shader Find(string name) => _known.TryGetValue(name, out var s) ? s : null;
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        readonly Dictionary<int, float> _floatIds = new Dictionary<int, float>();
        readonly Dictionary<int, Color> _colorIds = new Dictionary<int, Color>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            foreach (var p in source._floats) _floats[p.Key] = p.Value;
            foreach (var p in source._floatIds) _floatIds[p.Key] = p.Value;
            foreach (var p in source._colorIds) _colorIds[p.Key] = p.Value;
            _keywords.UnionWith(source._keywords);
        }
        public void SetFloat(string property, float value) => _floats[property] = value;
        public void SetFloat(int id, float value) => _floatIds[id] = value;
        public float GetFloat(string property) => _floats.TryGetValue(property, out var v) ? v : 0f;
        public float GetFloat(int id) => _floatIds.TryGetValue(id, out var v) ? v : 0f;
        public void SetColor(int id, Color value) => _colorIds[id] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public sealed class Camera : Behaviour
    {
        [SerializeField] bool m_Orthographic = true;
        [SerializeField] float m_OrthographicSize = 5.4f;
        public bool orthographic { get => m_Orthographic; set => m_Orthographic = value; }
        public float orthographicSize { get => m_OrthographicSize; set => m_OrthographicSize = value; }

        /// <summary>The enabled camera tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (var o in Engine.FindInScenes(typeof(Camera), false))
                    if (o is Camera c && c.enabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            float unitsPerPixel = 2f * m_OrthographicSize / Screen.height;
            Vector3 offset = new Vector3((p.x - Screen.width / 2f) * unitsPerPixel, (p.y - Screen.height / 2f) * unitsPerPixel, p.z);
            return transform.position + transform.rotation * offset;
        }
    }

    public class Renderer : Component { }

    public sealed class SpriteRenderer : Renderer, IScreenDescribable
    {
        [SerializeField] Sprite m_Sprite;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_Enabled = true;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        string IScreenDescribable.DescribeOnScreen()
            => m_Enabled && m_Sprite != null && m_Color.a > 0f ? ScreenText.Sprite(m_Sprite, m_Color) : null;
    }

    public sealed class Canvas : Behaviour
    {
        public static void ForceUpdateCanvases() { }

        internal override void OnAddedByEngine()
        {
            // A root overlay canvas covers the screen: its rect is the screen and its centre the screen's centre.
            if (transform is RectTransform rt && rt.parent == null)
            {
                rt.anchorMin = rt.anchorMax = Vector2.zero;
                rt.sizeDelta = new Vector2(Screen.width, Screen.height);
                rt.anchoredPosition = new Vector2(Screen.width / 2f, Screen.height / 2f);
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] float m_Alpha = 1f;
        [SerializeField] bool m_Interactable = true;
        [SerializeField] bool m_BlocksRaycasts = true;
        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public bool blocksRaycasts { get => m_BlocksRaycasts; set => m_BlocksRaycasts = value; }
    }

    public sealed class CanvasRenderer : Component { }

    public sealed class ParticleSystem : Component, IScreenDescribable
    {
        public struct MinMaxCurve
        {
            public float constantMax;
            public MinMaxCurve(float constant) { constantMax = constant; }
        }
        public struct MainModule
        {
            readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) { _system = system; }
            public float duration { get => _system.m_Duration; set => _system.m_Duration = value; }
            public MinMaxCurve startLifetime { get => new MinMaxCurve(_system.m_StartLifetime); set => _system.m_StartLifetime = value.constantMax; }
        }
        [SerializeField] float m_Duration = 1f;
        [SerializeField] float m_StartLifetime = 1f;
        public MainModule main => new MainModule(this);
        bool _playing;
        public void Play() => _playing = true;
        string IScreenDescribable.DescribeOnScreen() => _playing ? "* particles *" : null;
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null) return false;
            return rect.rect.Contains(rect.InverseTransformPoint(screenPoint));
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect != null ? (Vector2)rect.InverseTransformPoint(screenPoint) : Vector2.zero;
            return rect != null;
        }
    }
}

namespace UnityEngine.Rendering
{
    // Stand-in for Unity's render-pipeline namespace: three files import it and call nothing from it.
    internal static class RenderingNamespace { }
}
