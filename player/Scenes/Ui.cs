// Small builders for the UI objects that the scene builders make, as a scene file would hold them: a rect, an
// image, a TMP text, a canvas and a prefab root. Positions are anchored positions (from the parent's centre).
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NovelGame.Player
{
    internal static class Ui
    {
        /// <summary>A child with a RectTransform of <paramref name="size"/> at <paramref name="pos"/>.</summary>
        public static RectTransform Rect(string name, Transform parent, Vector2 pos, Vector2 size)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            if (parent != null) rt.SetParent(parent, false);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        /// <summary>A child that fills its parent.</summary>
        public static RectTransform Stretch(string name, Transform parent)
        {
            var rt = Rect(name, parent, Vector2.zero, Vector2.zero);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            return rt;
        }

        public static Image Image(string name, Transform parent, Sprite sprite, Vector2 pos, Vector2 size)
        {
            var image = Rect(name, parent, pos, size).gameObject.AddComponent<Image>();
            image.sprite = sprite;
            return image;
        }

        public static TextMeshProUGUI Text(string name, Transform parent, string text, Vector2 pos, Vector2 size, float fontSize = 36f)
        {
            var tmp = Rect(name, parent, pos, size).gameObject.AddComponent<TextMeshProUGUI>();
            tmp.text = text;
            tmp.fontSize = fontSize;
            return tmp;
        }

        /// <summary>Adds a Button to a graphic's object; the graphic takes the clicks.</summary>
        public static Button Button(Graphic graphic) => graphic.gameObject.AddComponent<Button>();

        /// <summary>A root object with a Canvas: it covers the screen.</summary>
        public static RectTransform Canvas(string name)
            => (RectTransform)new GameObject(name, typeof(RectTransform), typeof(Canvas)).transform;

        /// <summary>A prefab (an asset) whose root has a RectTransform of <paramref name="size"/>.</summary>
        public static GameObject Prefab(string name, Vector2 size, Action<RectTransform> build)
            => Engine.CreatePrefab(name, go =>
            {
                var rt = go.AddComponent<RectTransform>();
                rt.sizeDelta = size;
                build(rt);
            });
    }
}
