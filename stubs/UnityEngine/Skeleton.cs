using System;
namespace UnityEngine {
 public class Sprite : Object {} public class Texture : Object {} public class Texture2D : Texture {} public class TextAsset : Object {}
 public class Material : Object {} public class Shader : Object {} public class Camera : Behaviour {} public class Renderer : Component {}
 public class SpriteRenderer : Renderer {} public class Canvas : Behaviour {} public class CanvasGroup : Behaviour {}
 public class AudioClip : Object {} public class AudioSource : Behaviour {}
}
namespace UnityEngine.Audio { public class AudioMixer : Object {} public class AudioMixerGroup : Object {} }
namespace UnityEngine.Rendering { public class Dummy {} }
namespace UnityEngine.Events { public class UnityEvent {} public class UnityEvent<T> {} public delegate void UnityAction(); public delegate void UnityAction<T>(T a); }
namespace UnityEngine.EventSystems {
 public class BaseEventData {} public class PointerEventData : BaseEventData {}
 public interface IEventSystemHandler {} public interface IPointerDownHandler : IEventSystemHandler {} public interface IPointerUpHandler : IEventSystemHandler {}
 public interface IPointerClickHandler : IEventSystemHandler {} public interface IPointerEnterHandler : IEventSystemHandler {} public interface IPointerExitHandler : IEventSystemHandler {}
 public interface IDragHandler : IEventSystemHandler {} public interface IBeginDragHandler : IEventSystemHandler {} public interface IEndDragHandler : IEventSystemHandler {}
 public interface IScrollHandler : IEventSystemHandler {}
 public class EventSystem : MonoBehaviour {} public class EventTrigger : MonoBehaviour {}
 public class UIBehaviour : MonoBehaviour {}
}
namespace UnityEngine.UI {
 public class Graphic : UnityEngine.EventSystems.UIBehaviour {} public class MaskableGraphic : Graphic {} public class Image : MaskableGraphic {} public class RawImage : MaskableGraphic {}
 public class Text : MaskableGraphic {} public class Selectable : UnityEngine.EventSystems.UIBehaviour {} public class Button : Selectable {} public class Slider : Selectable {}
 public class Toggle : Selectable {} public class Scrollbar : Selectable {} public class InputField : Selectable {} public class ScrollRect : UnityEngine.EventSystems.UIBehaviour {}
 public class LayoutGroup : UnityEngine.EventSystems.UIBehaviour {} public class VerticalLayoutGroup : LayoutGroup {} public class HorizontalLayoutGroup : LayoutGroup {} public class GridLayoutGroup : LayoutGroup {}
 public class ContentSizeFitter : UnityEngine.EventSystems.UIBehaviour {} public class LayoutElement : UnityEngine.EventSystems.UIBehaviour {} public class Mask : UnityEngine.EventSystems.UIBehaviour {} public class RectMask2D : UnityEngine.EventSystems.UIBehaviour {}
 public class Outline : UnityEngine.EventSystems.UIBehaviour {} public class Shadow : UnityEngine.EventSystems.UIBehaviour {}
 public static class LayoutRebuilder {}
}
namespace UnityEngine.InputSystem { public class InputAction { public struct CallbackContext {} } public class Keyboard {} public class Mouse {} public class Touchscreen {} }
