// Stand-in for what Unity's renderer shows: a plain text picture of the screen, made of what the visible
// components say of themselves (texts, sprites, playing clips), so a person can follow the game in a terminal.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    /// <summary>A component that shows something: the line it puts on the text screen, or null.</summary>
    internal interface IScreenDescribable
    {
        string DescribeOnScreen();
    }

    internal static class ScreenText
    {
        static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        internal static string Tint(Color c)
        {
            string rgb = c.r == 1f && c.g == 1f && c.b == 1f ? "" : " #" + ColorUtility.ToHtmlStringRGB(c);
            return rgb + (c.a < 1f ? " alpha " + F(c.a) : "");
        }
        internal static string Sprite(Sprite s, Color c) => "[" + s.name + "]" + Tint(c);
        internal static string Block(Color c) => "[colour]" + (c.r == 1f && c.g == 1f && c.b == 1f ? " #FFFFFF" : "") + Tint(c);

        internal static string Geometry(Transform t)
        {
            var parts = new List<string>();
            Vector2 p = t is RectTransform rt ? rt.anchoredPosition : (Vector2)t.localPosition;
            if (p != Vector2.zero) parts.Add($"at ({F(p.x)}, {F(p.y)})");
            Vector3 s = t.localScale;
            if (s != Vector3.one) parts.Add(s.x == s.y ? $"scale {F(s.x)}" : $"scale ({F(s.x)}, {F(s.y)})");
            float z = t.localEulerAngles.z;
            if (Mathf.Abs(z) > 0.01f && Mathf.Abs(z - 360f) > 0.01f) parts.Add($"rot {F(z > 180f ? z - 360f : z)}");
            return parts.Count > 0 ? " " + string.Join(" ", parts) : "";
        }
    }

    /// <summary>The text renderer: one line per visible thing, in drawing order (later lines are on top).</summary>
    public static class TextScreen
    {
        public static List<string> Capture()
        {
            var lines = new List<string>();
            var screen = new Rect(float.MinValue / 2, float.MinValue / 2, float.MaxValue, float.MaxValue);
            foreach (var root in Engine.SceneRoots())
                Walk(root, root.name, 1f, screen, lines);
            return lines;
        }

        static Rect WorldRect(RectTransform rt)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            float x0 = c.Min(p => p.x), y0 = c.Min(p => p.y);
            return new Rect(x0, y0, c.Max(p => p.x) - x0, c.Max(p => p.y) - y0);
        }

        static bool Overlaps(Rect a, Rect b) => a.xMin < b.xMax && b.xMin < a.xMax && a.yMin < b.yMax && b.yMin < a.yMax;

        static void Walk(GameObject go, string path, float groupAlpha, Rect clip, List<string> lines)
        {
            if (go._destroyed || !go.activeSelf) return;
            foreach (var g in go.GetComponents<CanvasGroup>()) if (g.enabled) groupAlpha *= g.alpha;
            if (groupAlpha <= 0f) return;
            var rt = go.transform as RectTransform;
            bool inside = rt == null || Overlaps(WorldRect(rt), clip);
            foreach (var c in go._components)
            {
                if (!inside || c._destroyed || c is Behaviour b && !b.enabled || !(c is IScreenDescribable d)) continue;
                string text = d.DescribeOnScreen();
                if (string.IsNullOrEmpty(text)) continue;
                string faded = groupAlpha < 1f ? $" (faded {groupAlpha.ToString("0.##", CultureInfo.InvariantCulture)})" : "";
                string geometry = c is AudioSource ? "" : ScreenText.Geometry(go.transform);
                lines.Add($"{path}: {text}{geometry}{faded}");
            }
            // A mask shows its children only inside its own rect.
            if (rt != null && go._components.Any(c => (c is UI.RectMask2D || c is UI.Mask) && ((Behaviour)c).enabled))
            {
                // Unity's Mask clips to its graphic's stencil and leaves graphics with maskable
                // off unclipped. Here, Mask and RectMask2D both narrow the clip to the rect, and
                // neither maskable nor showMaskGraphic is read.
                Rect r = WorldRect(rt);
                float x0 = System.Math.Max(r.xMin, clip.xMin), y0 = System.Math.Max(r.yMin, clip.yMin);
                clip = new Rect(x0, y0, System.Math.Min(r.xMax, clip.xMax) - x0, System.Math.Min(r.yMax, clip.yMax) - y0);
            }
            foreach (var child in go.transform._children.ToArray())
                Walk(child.gameObject, path + "/" + child.gameObject.name, groupAlpha, clip, lines);
        }
    }
}
