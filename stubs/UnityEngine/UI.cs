// Stand-in for UnityEngine.UI: graphics, selectables, sliders, scroll views and layout components as plain
// data, with the pointer behaviour the game relies on (a Button's onClick when interactable, a Slider taking
// the value under the pointer). Nothing is drawn: visible graphics describe themselves to the text renderer.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] protected Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        [SerializeField] protected Material m_Material;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public virtual Material material { get => m_Material; set => m_Material = value; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic
    {
        [SerializeField] bool m_Maskable = true;
        public bool maskable { get => m_Maskable; set => m_Maskable = value; }
    }

    public class Image : MaskableGraphic, IScreenDescribable
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        [SerializeField] Sprite m_Sprite;
        [SerializeField] Type m_Type;
        [SerializeField] bool m_PreserveAspect;
        [SerializeField] float m_FillAmount = 1f;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Type type { get => m_Type; set => m_Type = value; }
        public bool preserveAspect { get => m_PreserveAspect; set => m_PreserveAspect = value; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }

        string IScreenDescribable.DescribeOnScreen()
        {
            if (m_Color.a <= 0f || (m_Type == Type.Filled && m_FillAmount <= 0f)) return null;
            string fill = m_Type == Type.Filled ? $" fill {m_FillAmount:0.00}" : "";
            string material = m_Material != null ? " material " + m_Material.name : "";
            return (m_Sprite != null ? ScreenText.Sprite(m_Sprite, m_Color) : ScreenText.Block(m_Color)) + fill + material;
        }
    }

    public class Text : MaskableGraphic, IScreenDescribable
    {
        [SerializeField] string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        string IScreenDescribable.DescribeOnScreen() => m_Color.a > 0f && m_Text.Length > 0 ? "\"" + m_Text.Replace("\n", " / ") + "\"" : null;
    }

    public class Selectable : UIBehaviour
    {
        [SerializeField] bool m_Interactable = true;
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }

        /// <summary>Interactable itself and not under a CanvasGroup that turns interaction off.</summary>
        public bool IsInteractable()
        {
            if (!m_Interactable) return false;
            for (var t = transform; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                    if (g.enabled && !g.interactable) return false;
            return true;
        }

        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !isActiveAndEnabled || !IsInteractable()) return;
            m_OnClick.Invoke();
        }
    }

    public class Slider : Selectable, IPointerDownHandler
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        [SerializeField] protected float m_Value;
        [SerializeField] SliderEvent m_OnValueChanged = new SliderEvent();
        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public virtual float value
        {
            get => m_Value;
            set
            {
                // The value is clamped to 0..1 alone. This stub has no minValue, maxValue or
                // wholeNumbers, so Unity's default range is the only one.
                float v = Mathf.Clamp01(value);
                if (m_Value == v) return;
                m_Value = v;
                m_OnValueChanged.Invoke(v);
            }
        }

        /// <summary>A press on the slider takes the value under the pointer, left to right.</summary>
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            // Here any pointer button moves the value, and so does an inactive slider; Unity acts
            // only on the left button of an active slider. Direction is always left to right.
            if (!IsInteractable() || !(transform is RectTransform rt)) return;
            Rect r = rt.rect;
            value = r.width > 0f ? (((Vector2)rt.InverseTransformPoint(eventData.position)).x - r.x) / r.width : 0.5f;
        }
    }

    public class InputField : Selectable
    {
        [SerializeField] string m_Text = "";
        /// <summary>
        /// With no onValueChanged event here, setting text does the same as SetTextWithoutNotify.
        /// Unity's setter notifies listeners.
        /// </summary>
        public string text { get => m_Text; set => m_Text = value ?? ""; }
        public void SetTextWithoutNotify(string input) => m_Text = input ?? "";
    }

    public class ScrollRect : UIBehaviour
    {
        [SerializeField] RectTransform m_Content;
        [SerializeField] RectTransform m_Viewport;
        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }

        float Overflow(int axis)
        {
            var view = m_Viewport != null ? m_Viewport : transform as RectTransform;
            return m_Content == null || view == null ? 0f : Math.Max(0f, m_Content.rect.size[axis] - view.rect.size[axis]);
        }
        // 1 is the top (content at its start), 0 the bottom; horizontally 0 is the left.
        public float verticalNormalizedPosition
        {
            // Positions are read and written directly on content.anchoredPosition, as if the
            // content sat at the viewport's top-left, and with no overflow the getter gives 1.
            // Unity derives them from the bounds of the content and the viewport.
            get { float o = Overflow(1); return o > 0f && m_Content != null ? 1f - Mathf.Clamp01(m_Content.anchoredPosition.y / o) : 1f; }
            set { if (m_Content != null) m_Content.anchoredPosition = new Vector2(m_Content.anchoredPosition.x, (1f - Mathf.Clamp01(value)) * Overflow(1)); }
        }
        public float horizontalNormalizedPosition
        {
            get { float o = Overflow(0); return o > 0f && m_Content != null ? Mathf.Clamp01(-m_Content.anchoredPosition.x / o) : 0f; }
            set { if (m_Content != null) m_Content.anchoredPosition = new Vector2(-Mathf.Clamp01(value) * Overflow(0), m_Content.anchoredPosition.y); }
        }
        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { horizontalNormalizedPosition = value.x; verticalNormalizedPosition = value.y; }
        }
        /// <summary>Scrolling has no inertia here, so there is no movement to stop.</summary>
        public void StopMovement() { }
    }

    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
    }

    /// <summary>
    /// Only padding and spacing are stored; unlike Unity's, this group never arranges its children.
    /// </summary>
    public class VerticalLayoutGroup : UIBehaviour
    {
        [SerializeField] RectOffset m_Padding = new RectOffset();
        [SerializeField] float m_Spacing;
        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
        public float spacing { get => m_Spacing; set => m_Spacing = value; }
    }

    public class Mask : UIBehaviour
    {
        [SerializeField] bool m_ShowMaskGraphic = true;
        public bool showMaskGraphic { get => m_ShowMaskGraphic; set => m_ShowMaskGraphic = value; }
    }

    public class RectMask2D : UIBehaviour { }

    public class Shadow : UIBehaviour
    {
        [SerializeField] Color m_EffectColor = new Color(0, 0, 0, 0.5f);
        [SerializeField] Vector2 m_EffectDistance = new Vector2(1, -1);
        [SerializeField] bool m_UseGraphicAlpha = true;
        public Color effectColor { get => m_EffectColor; set => m_EffectColor = value; }
        public Vector2 effectDistance { get => m_EffectDistance; set => m_EffectDistance = value; }
        public bool useGraphicAlpha { get => m_UseGraphicAlpha; set => m_UseGraphicAlpha = value; }
    }

    public class Outline : Shadow { }
}
