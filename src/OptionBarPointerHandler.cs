/*
 * Passes presses and drags on this object to an option bar, which sets its value from the pointer
 * position; nothing happens before Initialize, because the bar is null.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Steamworks;
using TMPro;
using DG.Tweening;

namespace NovelGame
{
    public class OptionBarPointerHandler : MonoBehaviour, IPointerDownHandler, IDragHandler
    {
        private FinalMenuOptionController.OptionBar _bar;

        public void Initialize(FinalMenuOptionController.OptionBar bar)
        {
            _bar = bar;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            _bar?.SetValueFromPointer(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            _bar?.SetValueFromPointer(eventData);
        }
    }
}
