/*
 * Resets a UI content view each time it is shown again by returning scroll views to a set
 * position, emptying text input fields and selecting a starting control. The target lists can be
 * filled by hand in the inspector; on Awake, OnValidate and validation, any list left empty is
 * filled from this object's children, including inactive ones. OnViewActivated is the entry point,
 * and ResetViewState runs the three enabled steps in a fixed order: scroll, then text, then
 * selection. Nothing is saved or restored on deactivation.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NovelGame.WindowSystem
{
    /// <summary>
    /// UIContent の再表示開始時に、画面状態を初期化する controller です。
    ///
    /// 設計意図:
    /// - scroll 位置を初期化する
    /// - 検索欄などの text を初期化する
    /// - 必要なら初期選択対象へ戻す
    ///
    /// Orchestrator には依存せず、GameObject 側の表示開始フックだけで動作します。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("WindowSystem/V1/Content View Resetter")]
    public class ContentViewResetter : MonoBehaviour, IViewController
    {
        /// <summary>
        /// When false, OnViewActivated does nothing, but ResetViewState can still be run directly
        /// or from the context menu.
        /// </summary>
        [SerializeField] private bool _resetOnViewActivated = true;

        [SerializeField] private bool _resetScrollPosition = true;
        /// <summary>
        /// Applied to both axes of each ScrollRect; in Unity (0, 1) means the left edge
        /// horizontally and the top vertically.
        /// </summary>
        [SerializeField] private Vector2 _scrollNormalizedPosition = new Vector2(0f, 1f);
        [SerializeField] private ScrollRect[] _scrollRects = Array.Empty<ScrollRect>();

        [SerializeField] private bool _clearInputText = true;
        [SerializeField] private InputField[] _legacyInputFields = Array.Empty<InputField>();
        [SerializeField] private TMP_InputField[] _tmpInputFields = Array.Empty<TMP_InputField>();

        [SerializeField] private bool _selectInitialTarget = true;
        /// <summary>
        /// If left unset, the first Selectable found in this object or its children is used,
        /// inactive ones included.
        /// </summary>
        [SerializeField] private Selectable _initialSelectionTarget;

        private void Awake()
        {
            CollectTargetsIfEmpty();
        }

        /// <summary>
        /// Runs in the editor when inspector values change, so empty lists get filled while
        /// editing, not just at runtime.
        /// </summary>
        private void OnValidate()
        {
            CollectTargetsIfEmpty();
        }

        public void OnViewActivated()
        {
            if (_resetOnViewActivated)
            {
                ResetViewState();
            }
        }

        public void OnViewDeactivated()
        {
            // v1 では保存や解除は行いません。
        }

        /// <summary>
        /// Unlike CollectTargetsIfEmpty, this replaces all three arrays even if they were filled by
        /// hand, but it keeps an already assigned selection target.
        /// </summary>
        [ContextMenu("WindowSystem/Collect Reset Targets")]
        public void CollectTargets()
        {
            _scrollRects = GetComponentsInChildren<ScrollRect>(true);
            _legacyInputFields = GetComponentsInChildren<InputField>(true);
            _tmpInputFields = GetComponentsInChildren<TMP_InputField>(true);

            if (_initialSelectionTarget == null)
            {
                _initialSelectionTarget = GetComponentInChildren<Selectable>(true);
            }
        }

        [ContextMenu("WindowSystem/Reset View State")]
        public void ResetViewState()
        {
            if (_resetScrollPosition)
            {
                ResetScrollRects();
            }

            if (_clearInputText)
            {
                ClearInputFields();
            }

            if (_selectInitialTarget)
            {
                SelectInitialTarget();
            }
        }

        /// <summary>
        /// Fills only lists that are null or have zero length, so a hand-picked non-empty list is
        /// never changed. The true argument includes inactive children, which matters because the
        /// view may still be hidden when this runs.
        /// </summary>
        private void CollectTargetsIfEmpty()
        {
            if (_scrollRects == null || _scrollRects.Length == 0)
            {
                _scrollRects = GetComponentsInChildren<ScrollRect>(true);
            }

            if (_legacyInputFields == null || _legacyInputFields.Length == 0)
            {
                _legacyInputFields = GetComponentsInChildren<InputField>(true);
            }

            if (_tmpInputFields == null || _tmpInputFields.Length == 0)
            {
                _tmpInputFields = GetComponentsInChildren<TMP_InputField>(true);
            }

            if (_initialSelectionTarget == null)
            {
                _initialSelectionTarget = GetComponentInChildren<Selectable>(true);
            }
        }

        private void ResetScrollRects()
        {
            // Null entries are skipped, since a serialized array can hold references to destroyed
            // or removed components.
            if (_scrollRects == null) return;

            for (int i = 0; i < _scrollRects.Length; i++)
            {
                ScrollRect scrollRect = _scrollRects[i];
                if (scrollRect == null) continue;

                // Stops inertia first; otherwise leftover scroll velocity would move the content
                // away from the reset position on the next frames.
                scrollRect.StopMovement();
                scrollRect.normalizedPosition = _scrollNormalizedPosition;
            }
        }

        private void ClearInputFields()
        {
            if (_legacyInputFields != null)
            {
                for (int i = 0; i < _legacyInputFields.Length; i++)
                {
                    InputField inputField = _legacyInputFields[i];
                    if (inputField == null) continue;

                    // SetTextWithoutNotify empties the field without raising onValueChanged, so
                    // listeners such as search filters are not triggered by the reset.
                    inputField.SetTextWithoutNotify(string.Empty);
                }
            }

            if (_tmpInputFields != null)
            {
                for (int i = 0; i < _tmpInputFields.Length; i++)
                {
                    TMP_InputField inputField = _tmpInputFields[i];
                    if (inputField == null) continue;

                    inputField.SetTextWithoutNotify(string.Empty);
                }
            }
        }

        /// <summary>
        /// Fills empty lists first, so the warnings below only fire when no matching child exists
        /// at all, not merely when the inspector list was left empty.
        /// </summary>
        [ContextMenu("WindowSystem/Validate View Resetter")]
        public void ValidateStructure()
        {
            CollectTargetsIfEmpty();

            if (_resetScrollPosition)
            {
                if (_scrollRects == null || _scrollRects.Length == 0)
                {
                    Debug.LogWarning(
                        "[ContentViewResetter] Scroll リセットが ON ですが ScrollRect が見つかりません。" +
                        "object=" + gameObject.name,
                        this);
                }
            }

            // Either kind of input field is enough; the warning below fires only when both lists
            // are empty.
            bool hasInputFields =
                (_legacyInputFields != null && _legacyInputFields.Length > 0) ||
                (_tmpInputFields != null && _tmpInputFields.Length > 0);

            if (_clearInputText && !hasInputFields)
            {
                Debug.LogWarning(
                    "[ContentViewResetter] 入力欄クリアが ON ですが InputField / TMP_InputField が見つかりません。" +
                    "object=" + gameObject.name,
                    this);
            }

            if (_selectInitialTarget && _initialSelectionTarget == null)
            {
                Debug.LogWarning(
                    "[ContentViewResetter] 初期選択が ON ですが Selectable が未設定です。" +
                    "object=" + gameObject.name,
                    this);
            }
        }
        /// <summary>
        /// Does nothing when there is no EventSystem, or when the target is inactive in the
        /// hierarchy or not interactable.
        /// </summary>
        private void SelectInitialTarget()
        {
            if (_initialSelectionTarget == null || EventSystem.current == null)
            {
                return;
            }

            if (!_initialSelectionTarget.gameObject.activeInHierarchy || !_initialSelectionTarget.interactable)
            {
                return;
            }

            // Skips SetSelectedGameObject when the target is already selected, so no
            // deselect/select events fire again for the same object.
            if (EventSystem.current.currentSelectedGameObject == _initialSelectionTarget.gameObject)
            {
                return;
            }

            EventSystem.current.SetSelectedGameObject(_initialSelectionTarget.gameObject);
        }
    }
}
