/*
 * Passes pointer and wheel input from one dictionary UI object to FinalMenuDictionaryController.
 * Presses and drags set the scroll position only when pointer dragging was allowed at setup. Wheel
 * events are passed on whenever a controller is set. Until Initialize runs, nothing is passed on,
 * because drag permission starts false and the controller is null.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using DG.Tweening;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Steamworks;
using TMPro;

namespace NovelGame
{
    public class DictionaryScrollBarHandler : MonoBehaviour, IPointerDownHandler, IDragHandler, IScrollHandler
    {
        private FinalMenuDictionaryController _controller;
        private RectTransform _scrollFrame;
        private RectTransform _scrollSlider;
        private bool _allowPointerDrag;

        /// <summary>
        /// The controller calls this for each object it attaches the handler to. A repeat call on
        /// the same component replaces all four values, so the controller can reuse an existing
        /// handler.
        /// </summary>
        public void Initialize(FinalMenuDictionaryController controller, RectTransform scrollFrame, RectTransform scrollSlider, bool allowPointerDrag)
        {
            _controller = controller;
            _scrollFrame = scrollFrame;
            _scrollSlider = scrollSlider;
            _allowPointerDrag = allowPointerDrag;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (!_allowPointerDrag)
            {
                return;
            }
            UpdateScrollFromPointer(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!_allowPointerDrag)
            {
                return;
            }
            UpdateScrollFromPointer(eventData);
        }

        public void OnScroll(PointerEventData eventData)
        {
            if (_controller == null || eventData == null)
            {
                return;
            }
            // Only the vertical wheel delta is passed on, and the controller uses just its sign,
            // so the size of a wheel movement does not change the step.
            _controller.ScrollWordsByWheel(eventData.scrollDelta.y);
        }

        private void UpdateScrollFromPointer(PointerEventData eventData)
        {
            if (_controller == null || _scrollFrame == null || _scrollSlider == null)
            {
                return;
            }
            // The pointer is mapped to 0..1 along the frame's track and then scaled to an entry
            // position. The second call drops the event if another interaction was already
            // accepted this frame.
            _controller.SetFirstVisibleFromScrollNormalized(
                _controller.GetScrollNormalizedFromPointer(eventData));
        }
    }
}
