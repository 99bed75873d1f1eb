/*
 * Test-scene driver that opens a Yes/No overlay when a button is clicked. The overlay is created
 * from a prefab on the first click and reused afterwards, and clicks are ignored while it is open.
 * The button listener is added in Awake and removed in OnDestroy, so a destroyed controller is not
 * called back.
 */
using UnityEngine;
using UnityEngine.UI;

namespace NovelGame.WindowSystem
{
    /// <summary>
    /// オーバーレイレイヤーのテストシーン用。
    /// ボタンを押すと YesNoOverlayWindow を開く。
    /// </summary>
    [AddComponentMenu("WindowSystem/Legacy/Overlay Test Scene Controller")]
    public class OverlayTestSceneController : MonoBehaviour
    {
        [SerializeField] private Button _openButton;
        [SerializeField] private YesNoOverlayWindow _yesNoPrefab;
        [SerializeField] private Transform _overlayRoot;

        /// <summary>
        /// The single reused overlay instance; it is null until the first click.
        /// </summary>
        private YesNoOverlayWindow _instance;

        private void Awake()
        {
            if (_openButton != null)
            {
                _openButton.onClick.AddListener(OpenYesNo);
            }
        }

        private void OnDestroy()
        {
            if (_openButton != null)
            {
                _openButton.onClick.RemoveListener(OpenYesNo);
            }
        }

        private void OpenYesNo()
        {
            if (_yesNoPrefab == null)
            {
                return;
            }

            if (_instance == null)
            {
                // Falls back to this object's own transform when no overlay root is assigned.
                Transform parent = _overlayRoot != null ? _overlayRoot : transform;
                _instance = Instantiate(_yesNoPrefab, parent);
            }

            // Prevents the same instance from being opened again while it is already shown.
            if (_instance.IsActive)
            {
                return;
            }

            // The two callbacks only log which answer was chosen.
            _instance.Open(
                "確認",
                "Yes/No オーバーレイのテストです。",
                () =>
                {
                    Debug.Log("YES");
                },
                () =>
                {
                    Debug.Log("NO");
                });
        }
    }
}
