/*
 * Plays a one-shot staff roll in one of two modes chosen from the input text: plain text scrolled
 * upward through a mask, or a CSV list of entries built into panels at runtime. StartRoll tests
 * whether the text parses into CSV entries and, if it does, hands off to StartCsvRoll.
 * StartCsvRoll parses, sorts and animates the entries either one panel at a time or as one tall
 * container scrolled upward. Each path shown ends in Finish, which removes leftover panels,
 * invokes the completion callback and destroys this GameObject, so an instance serves a single
 * roll. Holding the left mouse button, Enter or Space speeds up every timed phase by the
 * fast-forward multiplier.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using TMPro;

namespace NovelGame
{
    /// <summary>
    /// Plain-text mode uses _creditsText, _textRectTransform and _maskRectTransform. CSV mode needs
    /// only the mask, and uses _creditsText as a style template when it is set.
    /// </summary>
    public class StaffRollController : MonoBehaviour
    {
        /// <summary>
        /// In plain mode this holds the whole credits text. In CSV mode it is hidden, and each
        /// panel's sentence is a copy of it.
        /// </summary>
        [SerializeField]
        private TextMeshProUGUI _creditsText;
        [SerializeField]
        private RectTransform _textRectTransform;
        /// <summary>
        /// Viewport whose height sets the plain-text end point and whose size sets each CSV panel
        /// and the vertical page height. CSV panels are parented under it.
        /// </summary>
        [SerializeField]
        private RectTransform _maskRectTransform;
        [SerializeField]
        private ImageManager _imageManager;
        [SerializeField]
        private Button _skipButton;
        [Header("Fast Forward Settings")]
        [SerializeField]
        private float _fastForwardMultiplier = 5.0f;

        [Header("CSV Staff Roll Settings")]
        [SerializeField]
        private float _csvTransitionDuration = 0.35f;
        [SerializeField]
        private float _csvDisplayDuration = 2.8f;
        [SerializeField]
        private float _csvSlideDistance = 160f;
        [SerializeField]
        private float _csvFontSize = 48f;
        [SerializeField]
        [Tooltip("縦スクロール終了位置の追加距離。0は最後の要素が中央、正の値はさらに上へ流してから終了。")]
        private float _csvVerticalEndOffset = 300f;

        [SerializeField]
        private float startY = -1000.0f;

        /// <summary>
        /// Plain-mode speed in units per second, set to 100 when StartRoll receives a non-positive
        /// value.
        /// </summary>
        private float _normalScrollSpeed;
        /// <summary>
        /// Callback run by Finish just before this object is destroyed.
        /// </summary>
        private Action _onFinished;
        /// <summary>
        /// True from a start call until Finish. Finish and the skip button check it, so the
        /// callback cannot fire twice for one roll.
        /// </summary>
        private bool _isScrolling = false;

        /// <summary>
        /// Set when a skip check fires inside an animation or display loop, so
        /// PlayCsvEntriesCoroutine stops once the nested coroutine returns.
        /// </summary>
        private bool _csvSkipRequested;
        /// <summary>
        /// Panel currently shown in one-at-a-time CSV mode, tracked so a restart or Finish can
        /// destroy it.
        /// </summary>
        private GameObject _activeCsvPanel;
        /// <summary>
        /// Tall container holding all cards in vertical CSV mode, tracked for the same cleanup.
        /// </summary>
        private GameObject _activeCsvContainer;

        /// <summary>
        /// Vertical runs its own scroll coroutine and Stagger its own fade routine. The other five
        /// styles share AnimateCsvPanel and differ only in motion and x-scale.
        /// </summary>
        private enum CsvAnimationStyle
        {
            Slide,
            Crossfade,
            CenterWipe,
            Stagger,
            Zoom,
            Page,
            Vertical
        }

        /// <summary>
        /// One CSV row after trimming. Margin is read only by the vertical style, as extra space
        /// after this card.
        /// </summary>
        private sealed class StaffRollEntry
        {
            public string Id;
            public string Sentence;
            public string Image;
            public string Align;
            public float Margin;
        }

        /// <summary>
        /// Runs the full parse. It returns false for text lacking any of the id, sentence, image or
        /// align headers, or with no row holding a sentence or image. StartRoll uses the result to
        /// choose plain mode.
        /// </summary>
        public static bool HasCsvEntries(string csvContent)
        {
            return ParseCsvEntries(csvContent).Count > 0;
        }

        // CSV形式: id,sentence,image,align を1要素として中央・左・右を切り替える。
        // 先頭行はヘッダーとして認識する。
        public void StartRoll(string textContent, float scrollSpeed, bool isSkippable, Action onFinished, string animationStyle = null)
        {
            // The text is parsed here and again in StartCsvRoll. Any content that yields at least
            // one entry is treated as CSV.
            if (HasCsvEntries(textContent))
            {
                StartCsvRoll(textContent, scrollSpeed, isSkippable, onFinished, animationStyle);
                return;
            }

            _creditsText.text = textContent;
            _normalScrollSpeed = scrollSpeed > 0f ? scrollSpeed : 100f;
            _onFinished = onFinished;
            _isScrolling = true;

            SetupSkipButton(isSkippable);

            // Forces a layout pass so preferredHeight, read synchronously when the coroutine
            // starts, reflects the text just assigned.
            Canvas.ForceUpdateCanvases();
            StartCoroutine(ScrollCreditsCoroutine());
        }

        /// <summary>
        /// Overload that defaults to the Slide style. StartRoll's null style also resolves to
        /// Slide.
        /// </summary>
        public void StartCsvRoll(string csvContent, float scrollSpeed, bool isSkippable, Action onFinished)
        {
            StartCsvRoll(csvContent, scrollSpeed, isSkippable, onFinished, "slide");
        }

        public void StartCsvRoll(string csvContent, float scrollSpeed, bool isSkippable, Action onFinished, string animationStyle)
        {
            // Stops any earlier roll's coroutines and destroys its panel or container, so two
            // rolls never animate at once on this object.
            StopAllCoroutines();

            if (_activeCsvPanel != null)
            {
                Destroy(_activeCsvPanel);
                _activeCsvPanel = null;
            }

            if (_activeCsvContainer != null)
            {
                Destroy(_activeCsvContainer);
                _activeCsvContainer = null;
            }

            // _isScrolling must be true before the empty-list case below. Otherwise Finish would
            // return without invoking the callback or destroying the object.
            _isScrolling = true;
            _onFinished = onFinished;
            _csvSkipRequested = false;

            SetupSkipButton(isSkippable);

            if (_creditsText != null)
            {
                // Stays hidden for the whole CSV roll. Clones made from it start inactive, and
                // CreateSentenceText re-activates each one.
                _creditsText.gameObject.SetActive(false);
            }

            List<StaffRollEntry> entries = ParseCsvEntries(csvContent);
            if (entries.Count == 0)
            {
                Finish();
                return;
            }

            // speedRate is relative to the default speed. A non-positive scrollSpeed gives 1, and
            // twice the default gives 2, which halves every transition and display time and
            // doubles the vertical scroll speed.
            float speedRate = (scrollSpeed > 0f ? scrollSpeed : GameConstants.StaffRoll.DEFAULT_SCROLL_SPEED) / GameConstants.StaffRoll.DEFAULT_SCROLL_SPEED;
            StartCoroutine(PlayCsvEntriesCoroutine(entries, speedRate, ParseCsvAnimationStyle(animationStyle)));
        }

        /// <summary>
        /// Moves the text from startY upward until it reaches maskHeight plus 0.8 times the text
        /// height. Example: a 1080-high mask and 2000-high text give endY 2680. At 100 units/s from
        /// -1000, the roll lasts 36.8 s, or a fifth of that with fast-forward at 5.
        /// </summary>
        private IEnumerator ScrollCreditsCoroutine()
        {
            _isScrolling = true;
            float textHeight = _creditsText.preferredHeight;

            float maskHeight = _maskRectTransform.rect.height;
            float endY = maskHeight + 0.8f * textHeight;

            _textRectTransform.anchoredPosition = new Vector2(_textRectTransform.anchoredPosition.x, startY);

            float currentY = startY;

            while (currentY < endY)
            {
                float speed = _normalScrollSpeed;

                if (IsFastForwardHeld())
                {
                    speed *= _fastForwardMultiplier;
                }

                if (CheckDoubleClickToSkip())
                {
                    break;
                }

                // Speed is in units per second, so multiplying by deltaTime keeps distance
                // independent of frame rate.
                currentY += speed * Time.deltaTime;
                _textRectTransform.anchoredPosition = new Vector2(_textRectTransform.anchoredPosition.x, currentY);

                yield return null;
            }

            // Reached both at the end point and on a skip break.
            Finish();
        }

        /// <summary>
        /// Shows entries one at a time: build the panel, animate it in, hold for the display
        /// duration, animate it out, destroy it, then move to the next. Each phase adds deltaTime
        /// times speedRate, times the multiplier while fast-forward is held. At speedRate 1 with
        /// the field initialisers, an entry takes 0.35 + 2.8 + 0.35 = 3.5 s.
        /// </summary>
        private IEnumerator PlayCsvEntriesCoroutine(List<StaffRollEntry> entries, float speedRate, CsvAnimationStyle animationStyle)
        {
            if (animationStyle == CsvAnimationStyle.Vertical)
            {
                yield return PlayVerticalCsvRollCoroutine(entries, speedRate);
                yield break;
            }

            for (int i = 0; i < entries.Count; i++)
            {
                StaffRollEntry entry = entries[i];
                // A side is chosen even for centered entries, since Slide and Page motion still
                // use it for direction.
                bool imageOnLeft = IsImageOnLeft(entry.Align, i);
                _activeCsvPanel = CreateCsvPanel(entry, imageOnLeft);

                // A null panel happens only when there is no mask. The entry is logged and
                // skipped.
                if (_activeCsvPanel == null)
                {
                    Debug.LogWarning("StaffRoll: CSVの表示パネルを作成できませんでした。ID=" + entry.Id);
                    continue;
                }

                RectTransform panelRect = _activeCsvPanel.transform as RectTransform;
                CanvasGroup canvasGroup = _activeCsvPanel.GetComponent<CanvasGroup>();

                yield return AnimateCsvPanel(panelRect, canvasGroup, imageOnLeft, true, speedRate, animationStyle);
                // A skip inside the animation leaves the panel part-way through; breaking here
                // lets Finish destroy it.
                if (_csvSkipRequested)
                {
                    break;
                }

                float elapsed = 0f;
                while (elapsed < _csvDisplayDuration)
                {
                    if (CheckDoubleClickToSkip())
                    {
                        _csvSkipRequested = true;
                        break;
                    }

                    float speed = speedRate;
                    if (IsFastForwardHeld())
                    {
                        speed *= _fastForwardMultiplier;
                    }
                    elapsed += Time.deltaTime * speed;
                    yield return null;
                }
                if (_csvSkipRequested)
                {
                    break;
                }

                yield return AnimateCsvPanel(panelRect, canvasGroup, imageOnLeft, false, speedRate, animationStyle);
                // The exit animation completes before the panel is destroyed. The field is cleared
                // so Finish does not destroy it again.
                Destroy(_activeCsvPanel);
                _activeCsvPanel = null;
                if (_csvSkipRequested)
                {
                    break;
                }
            }

            Finish();
        }

        /// <summary>
        /// Lays every entry out as a card one view tall inside one container, stacked top to bottom
        /// with each entry's Margin after it except the last, then scrolls the container up.
        /// Example with a 1080-high view and three entries with margins 50, 100 and 999:
        /// contentHeight = 3240 + 150 = 3390, firstCenterY = 1155, and the cards sit at 1155, 25
        /// and -1155.
        /// </summary>
        private IEnumerator PlayVerticalCsvRollCoroutine(List<StaffRollEntry> entries, float speedRate)
        {
            Canvas.ForceUpdateCanvases();
            Vector2 maskSize = _maskRectTransform.rect.size;
            // A zero size means layout has not produced a rect yet, so the screen size is used
            // instead.
            if (maskSize.x <= 0f || maskSize.y <= 0f)
            {
                maskSize = new Vector2(Screen.width, Screen.height);
            }

            // Clamped to 1 so a collapsed mask still gives positive card spacing.
            float viewHeight = Mathf.Max(maskSize.y, 1f);
            float contentHeight = viewHeight * entries.Count;
            for (int i = 0; i < entries.Count - 1; i++)
            {
                contentHeight += entries[i].Margin;
            }
            // Negative margins could shrink the total below one view; the clamp keeps at least one
            // view of height.
            contentHeight = Mathf.Max(viewHeight, contentHeight);

            GameObject container = new GameObject("StaffRollVerticalContent", typeof(RectTransform));
            _activeCsvContainer = container;
            container.transform.SetParent(_maskRectTransform, false);
            RectTransform containerRect = container.transform as RectTransform;
            containerRect.anchorMin = new Vector2(0.5f, 0.5f);
            containerRect.anchorMax = new Vector2(0.5f, 0.5f);
            containerRect.pivot = new Vector2(0.5f, 0.5f);
            containerRect.sizeDelta = new Vector2(maskSize.x, contentHeight);

            // Top card centre in container space: half the content minus half a view, so the first
            // card's top edge meets the container's top.
            float firstCenterY = contentHeight * 0.5f - viewHeight * 0.5f;
            float currentPanelOffset = 0f;
            for (int i = 0; i < entries.Count; i++)
            {
                StaffRollEntry entry = entries[i];
                GameObject card = CreateCsvPanel(entry, IsImageOnLeft(entry.Align, i), containerRect);
                if (card == null)
                {
                    // A skipped card does not advance the offset, so the next card takes its slot.
                    continue;
                }

                RectTransform cardRect = card.transform as RectTransform;
                cardRect.anchoredPosition = new Vector2(0f, firstCenterY - currentPanelOffset);
                float entryMargin = i < entries.Count - 1 ? entry.Margin : 0f;
                currentPanelOffset += viewHeight + entryMargin;
            }

            // The start position puts the container's top edge at the mask's bottom edge. In the
            // example, -540 - 1695 = -2235, so the first card begins just below view.
            float currentY = -maskSize.y * 0.5f - contentHeight * 0.5f;
            // At contentHeight/2 - viewHeight/2 the last card is centred, and
            // _csvVerticalEndOffset is added on top. In the example, 1155 + 300 = 1455, so the
            // container travels 3690 units in all.
            float endY = contentHeight * 0.5f - viewHeight * 0.5f + _csvVerticalEndOffset;
            // Equals the caller's scrollSpeed, or the default when it was non-positive. It is
            // floored at 0.01 so the loop always advances.
            float normalSpeed = Mathf.Max(0.01f, GameConstants.StaffRoll.DEFAULT_SCROLL_SPEED * speedRate);
            containerRect.anchoredPosition = new Vector2(0f, currentY);

            while (currentY < endY)
            {
                if (CheckDoubleClickToSkip())
                {
                    break;
                }

                float speed = normalSpeed;
                if (IsFastForwardHeld())
                {
                    speed *= _fastForwardMultiplier;
                }

                currentY += speed * Time.deltaTime;
                containerRect.anchoredPosition = new Vector2(0f, currentY);
                yield return null;
            }

            Finish();
        }

        /// <summary>
        /// Interpolates position, horizontal scale and alpha from a start state to an end state
        /// with smoothstep easing. Slide and Page move between the centre and a point on the image
        /// side, while Crossfade, CenterWipe and Zoom stay centred. Only the x scale changes, so
        /// CenterWipe squeezes to a thin vertical strip and Zoom stretches sideways to 1.08. Exit
        /// states mirror entry states.
        /// </summary>
        private IEnumerator AnimateCsvPanel(RectTransform panelRect, CanvasGroup canvasGroup, bool imageOnLeft, bool entering, float speedRate, CsvAnimationStyle animationStyle)
        {
            if (animationStyle == CsvAnimationStyle.Stagger)
            {
                yield return AnimateStaggeredPanel(panelRect, canvasGroup, entering, speedRate);
                yield break;
            }

            float duration = Mathf.Max(_csvTransitionDuration, 0.01f);
            float elapsed = 0f;
            float direction = imageOnLeft ? -1f : 1f;
            Vector2 centeredPos = Vector2.zero;
            Vector2 slidePos = new Vector2(direction * _csvSlideDistance, 0f);
            bool usesCenteredMotion = animationStyle == CsvAnimationStyle.Crossfade
                || animationStyle == CsvAnimationStyle.CenterWipe
                || animationStyle == CsvAnimationStyle.Zoom;
            Vector2 from = usesCenteredMotion ? centeredPos : (entering ? slidePos : centeredPos);
            Vector2 to = usesCenteredMotion ? centeredPos : (entering ? centeredPos : slidePos);
            float fromAlpha = entering ? 0f : 1f;
            float toAlpha = entering ? 1f : 0f;
            float fromScale = 1f;
            float toScale = 1f;

            if (animationStyle == CsvAnimationStyle.CenterWipe)
            {
                fromScale = entering ? 0.01f : 1f;
                toScale = entering ? 1f : 0.01f;
            }
            else if (animationStyle == CsvAnimationStyle.Zoom)
            {
                fromScale = entering ? 1.08f : 1f;
                toScale = entering ? 1f : 1.08f;
            }
            else if (animationStyle == CsvAnimationStyle.Page)
            {
                fromScale = entering ? 0.86f : 1f;
                toScale = entering ? 1f : 0.86f;
            }

            // The start state is set before the loop, so on entry the panel begins fully
            // transparent at its start position.
            panelRect.anchoredPosition = from;
            panelRect.localScale = new Vector3(fromScale, 1f, 1f);
            canvasGroup.alpha = fromAlpha;

            while (elapsed < duration)
            {
                if (CheckDoubleClickToSkip())
                {
                    _csvSkipRequested = true;
                    // Leaves the panel mid-transition; the caller sees _csvSkipRequested and
                    // stops.
                    yield break;
                }

                float speed = speedRate;
                if (IsFastForwardHeld())
                {
                    speed *= _fastForwardMultiplier;
                }

                elapsed += Time.deltaTime * speed;
                // The clamp keeps the eased value within 0..1 when a large deltaTime overshoots.
                // Smoothstep 3n²-2n³ maps 0.25 to 0.156 and 0.5 to 0.5.
                float normalized = Mathf.Clamp01(elapsed / duration);
                // 滑らかなイージング
                float eased = normalized * normalized * (3f - 2f * normalized);

                panelRect.anchoredPosition = Vector2.LerpUnclamped(from, to, eased);
                float currentScale = Mathf.Lerp(fromScale, toScale, eased);
                panelRect.localScale = new Vector3(currentScale, 1f, 1f);
                canvasGroup.alpha = Mathf.Lerp(fromAlpha, toAlpha, eased);
                yield return null;
            }

            panelRect.anchoredPosition = to;
            panelRect.localScale = new Vector3(toScale, 1f, 1f);
            canvasGroup.alpha = toAlpha;
        }

        /// <summary>
        /// Keeps the panel still and opaque and fades its children instead. On entry the image
        /// fades in over one duration, then the sentence over a second; on exit both fade out
        /// together over one duration. A missing child group is skipped but its phase still takes
        /// its time, so an entry without an image waits one duration before the text appears.
        /// </summary>
        private IEnumerator AnimateStaggeredPanel(RectTransform panelRect, CanvasGroup canvasGroup, bool entering, float speedRate)
        {
            // These names match the children created by CreateStillImage and CreateSentenceText.
            // With a plain name, Transform.Find looks only at direct children.
            CanvasGroup imageGroup = FindChildCanvasGroup(panelRect, "Still");
            CanvasGroup sentenceGroup = FindChildCanvasGroup(panelRect, "Sentence");
            float duration = Mathf.Max(_csvTransitionDuration, 0.01f);

            panelRect.anchoredPosition = Vector2.zero;
            panelRect.localScale = Vector3.one;
            canvasGroup.alpha = 1f;

            if (entering)
            {
                // Both children start hidden so the sentence stays invisible during the image
                // phase.
                if (imageGroup != null) imageGroup.alpha = 0f;
                if (sentenceGroup != null) sentenceGroup.alpha = 0f;

                float elapsed = 0f;
                while (elapsed < duration)
                {
                    if (CheckDoubleClickToSkip()) { _csvSkipRequested = true; yield break; }
                    float speed = speedRate * (IsFastForwardHeld() ? _fastForwardMultiplier : 1f);
                    elapsed += Time.deltaTime * speed;
                    float normalized = Mathf.Clamp01(elapsed / duration);
                    float eased = normalized * normalized * (3f - 2f * normalized);
                    if (imageGroup != null) imageGroup.alpha = eased;
                    yield return null;
                }

                elapsed = 0f;
                while (elapsed < duration)
                {
                    if (CheckDoubleClickToSkip()) { _csvSkipRequested = true; yield break; }
                    float speed = speedRate * (IsFastForwardHeld() ? _fastForwardMultiplier : 1f);
                    elapsed += Time.deltaTime * speed;
                    float normalized = Mathf.Clamp01(elapsed / duration);
                    float eased = normalized * normalized * (3f - 2f * normalized);
                    if (sentenceGroup != null) sentenceGroup.alpha = eased;
                    yield return null;
                }

                if (imageGroup != null) imageGroup.alpha = 1f;
                if (sentenceGroup != null) sentenceGroup.alpha = 1f;
                yield break;
            }

            float exitElapsed = 0f;
            while (exitElapsed < duration)
            {
                if (CheckDoubleClickToSkip()) { _csvSkipRequested = true; yield break; }
                float speed = speedRate * (IsFastForwardHeld() ? _fastForwardMultiplier : 1f);
                exitElapsed += Time.deltaTime * speed;
                float normalized = Mathf.Clamp01(exitElapsed / duration);
                float eased = normalized * normalized * (3f - 2f * normalized);
                float alpha = 1f - eased;
                if (imageGroup != null) imageGroup.alpha = alpha;
                if (sentenceGroup != null) sentenceGroup.alpha = alpha;
                yield return null;
            }

            if (imageGroup != null) imageGroup.alpha = 0f;
            if (sentenceGroup != null) sentenceGroup.alpha = 0f;
        }

        /// <summary>
        /// Returns null when the child is absent, for example an entry whose image did not resolve.
        /// </summary>
        private static CanvasGroup FindChildCanvasGroup(RectTransform parent, string childName)
        {
            Transform child = parent.Find(childName);
            return child != null ? child.GetComponent<CanvasGroup>() : null;
        }

        /// <summary>
        /// Builds one mask-sized panel with a CanvasGroup for fading, a Still image when a sprite
        /// resolves, and a Sentence text. The panel is parented to the mask in one-at-a-time mode,
        /// or to the vertical container when one is given.
        /// </summary>
        private GameObject CreateCsvPanel(StaffRollEntry entry, bool imageOnLeft, Transform parent = null)
        {
            Transform targetParent = parent != null ? parent : _maskRectTransform;
            // Returns null without a mask even when a parent is given, because the panel size
            // comes from the mask.
            if (_maskRectTransform == null || targetParent == null)
            {
                return null;
            }

            // Forces layout so the mask's rect is current; a non-positive size falls back to the
            // screen size.
            Canvas.ForceUpdateCanvases();
            Vector2 maskSize = _maskRectTransform.rect.size;
            if (maskSize.x <= 0f || maskSize.y <= 0f)
            {
                maskSize = new Vector2(Screen.width, Screen.height);
            }

            GameObject panelObject = new GameObject("StaffRollEntry", typeof(RectTransform), typeof(CanvasGroup));
            panelObject.transform.SetParent(targetParent, false);

            RectTransform panelRect = panelObject.transform as RectTransform;
            panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            panelRect.sizeDelta = maskSize;
            panelRect.anchoredPosition = Vector2.zero;

            bool isCentered = IsCenteredAlign(entry.Align);
            Image stillImage = CreateStillImage(panelRect, imageOnLeft, entry.Image, isCentered);
            // Logs only when an image was named but no sprite resolved. Blank image cells mark
            // text-only entries.
            if (!string.IsNullOrWhiteSpace(entry.Image) && stillImage == null)
            {
                Debug.LogWarning("StaffRoll: スチル '" + entry.Image + "' が見つかりません。ID=" + entry.Id);
            }

            CreateSentenceText(panelRect, imageOnLeft, entry.Sentence, isCentered);
            return panelObject;
        }

        /// <summary>
        /// Returns null for a blank name or an unresolved sprite, creating nothing. The name is
        /// trimmed before lookup.
        /// </summary>
        private Image CreateStillImage(RectTransform panelRect, bool imageOnLeft, string imageName, bool isCentered)
        {
            if (string.IsNullOrWhiteSpace(imageName))
            {
                return null;
            }

            Sprite sprite = ResolveSprite(imageName.Trim());
            if (sprite == null)
            {
                return null;
            }

            GameObject imageObject = new GameObject("Still", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            imageObject.transform.SetParent(panelRect, false);

            RectTransform imageRect = imageObject.transform as RectTransform;
            if (isCentered)
            {
                SetCenterRect(imageRect);
            }
            else
            {
                SetSideRect(imageRect, imageOnLeft);
            }

            Image image = imageObject.GetComponent<Image>();
            image.sprite = sprite;
            // preserveAspect fits the sprite inside the rect without stretching, and turning
            // raycastTarget off keeps it from intercepting clicks.
            image.preserveAspect = true;
            image.raycastTarget = false;
            // The CanvasGroup lets the Stagger style fade the image on its own.
            imageObject.AddComponent<CanvasGroup>();
            return image;
        }

        /// <summary>
        /// Copies _creditsText when it is assigned, so the sentence inherits its font and material;
        /// otherwise it builds a bare TextMeshProUGUI. The text goes on the side opposite the
        /// image, or fills the centre rect when the entry is centered.
        /// </summary>
        private void CreateSentenceText(RectTransform panelRect, bool imageOnLeft, string sentence, bool isCentered)
        {
            GameObject textObject;
            if (_creditsText != null)
            {
                // In CSV mode the copy is made while _creditsText is inactive, so it starts
                // inactive and is activated at the end of this method.
                textObject = Instantiate(_creditsText.gameObject, panelRect);
                textObject.name = "Sentence";
            }
            else
            {
                textObject = new GameObject("Sentence", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
                textObject.transform.SetParent(panelRect, false);
            }

            TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
            RectTransform textRect = textObject.transform as RectTransform;
            if (isCentered)
            {
                SetCenterRect(textRect);
            }
            else
            {
                SetSideRect(textRect, !imageOnLeft);
            }
            text.text = sentence ?? string.Empty;
            text.fontSize = _csvFontSize;
            text.alignment = isCentered ? TextAlignmentOptions.Left : TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.raycastTarget = false;
            // Checked first so a clone never gets a second CanvasGroup, leaving exactly one for
            // FindChildCanvasGroup to find.
            if (textObject.GetComponent<CanvasGroup>() == null)
            {
                textObject.AddComponent<CanvasGroup>();
            }
            text.gameObject.SetActive(true);
        }

        /// <summary>
        /// Stretches the rect over the left (0.04–0.48) or right (0.52–0.96) part of the panel
        /// width and 0.1–0.9 of its height. The offsets shrink it by 90 units in width and 72 in
        /// height, and the final anchoredPosition of zero then centres that box in its anchor span.
        /// Example: in a 1920-wide panel the left anchors span 76.8–921.6, so the box is 754.8
        /// wide.
        /// </summary>
        private static void SetSideRect(RectTransform rectTransform, bool left)
        {
            float minX = left ? 0.04f : 0.52f;
            float maxX = left ? 0.48f : 0.96f;
            rectTransform.anchorMin = new Vector2(minX, 0.1f);
            rectTransform.anchorMax = new Vector2(maxX, 0.9f);
            rectTransform.offsetMin = new Vector2(36f + (left ? 0f : 18f), 36f);
            rectTransform.offsetMax = new Vector2(-(36f + (left ? 18f : 0f)), -36f);
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            rectTransform.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Insets 8% of the panel on each side plus 36 units. Image and sentence both use this
        /// rect, so a centered entry overlays its text on its image.
        /// </summary>
        private static void SetCenterRect(RectTransform rectTransform)
        {
            rectTransform.anchorMin = new Vector2(0.08f, 0.08f);
            rectTransform.anchorMax = new Vector2(0.92f, 0.92f);
            rectTransform.offsetMin = new Vector2(36f, 36f);
            rectTransform.offsetMax = new Vector2(-36f, -36f);
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            rectTransform.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Returns null when no ImageManager is found or TryGetEventSprite finds nothing.
        /// </summary>
        private Sprite ResolveSprite(string imageName)
        {
            ImageManager imageManager = _imageManager != null ? _imageManager : UnityEngine.Object.FindFirstObjectByType<ImageManager>();
            if (imageManager != null && imageManager.TryGetEventSprite(imageName, out Sprite sprite))
            {
                return sprite;
            }
            return null;
        }

        /// <summary>
        /// Explicit values win, matched case-insensitively: left, l, 左 or anything containing
        /// image_left put the image on the left, and right, r, 右 or image_right put it on the
        /// right. Any other value alternates by position in the sorted list: index 0 left, 1 right,
        /// 2 left.
        /// </summary>
        private static bool IsImageOnLeft(string align, int index)
        {
            if (!string.IsNullOrWhiteSpace(align))
            {
                string normalized = align.Trim().ToLowerInvariant();
                if (normalized == "left" || normalized == "l" || normalized == "左" || normalized.Contains("image_left"))
                {
                    return true;
                }

                if (normalized == "right" || normalized == "r" || normalized == "右" || normalized.Contains("image_right"))
                {
                    return false;
                }
            }

            return index % 2 == 0;
        }

        /// <summary>
        /// Only center, centre and 中央 count as centered; any other value, including blank, gives a
        /// side layout.
        /// </summary>
        private static bool IsCenteredAlign(string align)
        {
            if (string.IsNullOrWhiteSpace(align))
            {
                return false;
            }

            string normalized = align.Trim().ToLowerInvariant();
            return normalized == "center" || normalized == "centre" || normalized == "中央";
        }

        /// <summary>
        /// Matching is case-insensitive after trimming. Null, blank or unknown names all fall
        /// through to Slide.
        /// </summary>
        private static CsvAnimationStyle ParseCsvAnimationStyle(string animationStyle)
        {
            string normalized = (animationStyle ?? string.Empty).Trim().ToLowerInvariant();
            switch (normalized)
            {
                case "vertical":
                case "scroll":
                case "roll":
                case "up":
                case "upward":
                    return CsvAnimationStyle.Vertical;
                case "crossfade":
                case "fade":
                case "クロスフェード":
                    return CsvAnimationStyle.Crossfade;
                case "wipe":
                case "centerwipe":
                case "center_wipe":
                case "中央ワイプ":
                    return CsvAnimationStyle.CenterWipe;
                case "stagger":
                case "imagefirst":
                case "image_first":
                case "スチル先行":
                    return CsvAnimationStyle.Stagger;
                case "zoom":
                case "kenburns":
                case "ズーム":
                    return CsvAnimationStyle.Zoom;
                case "page":
                case "film":
                case "ページ":
                    return CsvAnimationStyle.Page;
                case "slide":
                case "sides":
                case "split":
                case "左右スライド":
                default:
                    return CsvAnimationStyle.Slide;
            }
        }

        /// <summary>
        /// Checked every frame, so input speeds up only the frames in which it is held. A missing
        /// mouse or keyboard counts as not held.
        /// </summary>
        private bool IsFastForwardHeld()
        {
            Mouse mouse = Mouse.current;
            Keyboard keyboard = Keyboard.current;
            return (mouse != null && mouse.leftButton.isPressed)
                || (keyboard != null && (keyboard.enterKey.isPressed || keyboard.spaceKey.isPressed));
        }

        private bool CheckDoubleClickToSkip()
        {
            return false;
        }

        /// <summary>
        /// Removing the listener before adding it keeps repeated start calls from registering
        /// OnSkipButtonClicked more than once.
        /// </summary>
        private void SetupSkipButton(bool isSkippable)
        {
            if (_skipButton == null)
            {
                return;
            }

            // Only a skippable roll offers the skip button; an unskippable one runs to its end.
            _skipButton.onClick.RemoveListener(OnSkipButtonClicked);
            if (isSkippable)
            {
                _skipButton.onClick.AddListener(OnSkipButtonClicked);
            }
            _skipButton.gameObject.SetActive(isSkippable);
        }

        /// <summary>
        /// Ends the roll through Finish, which runs the callback and destroys this object. Later
        /// clicks are ignored by the _isScrolling check.
        /// </summary>
        private void OnSkipButtonClicked()
        {
            if (_isScrolling)
            {
                Finish();
            }
        }

        /// <summary>
        /// Treats the first non-blank record as the header and requires id, sentence, image and
        /// align columns, in any order. A margin column, or one headed mergin, is optional. Rows
        /// with neither a sentence nor an image are dropped, and the rest are sorted by id.
        /// </summary>
        private static List<StaffRollEntry> ParseCsvEntries(string csvContent)
        {
            List<StaffRollEntry> entries = new List<StaffRollEntry>();
            List<List<string>> records = ParseCsvRecords(csvContent);
            if (records.Count == 0)
            {
                return entries;
            }

            List<string> header = records[0];
            int idIndex = FindColumnIndex(header, "id");
            int sentenceIndex = FindColumnIndex(header, "sentence");
            int imageIndex = FindColumnIndex(header, "image");
            int alignIndex = FindColumnIndex(header, "align");
            int marginIndex = FindColumnIndex(header, "margin");
            if (marginIndex < 0)
            {
                marginIndex = FindColumnIndex(header, "mergin");
            }

            // A missing required column yields an empty list, which HasCsvEntries reports as no
            // CSV content.
            if (idIndex < 0 || sentenceIndex < 0 || imageIndex < 0 || alignIndex < 0)
            {
                return entries;
            }

            for (int i = 1; i < records.Count; i++)
            {
                List<string> record = records[i];
                string sentence = GetField(record, sentenceIndex);
                string image = GetField(record, imageIndex);

                if (string.IsNullOrWhiteSpace(sentence) && string.IsNullOrWhiteSpace(image))
                {
                    continue;
                }

                entries.Add(new StaffRollEntry
                {
                    Id = GetField(record, idIndex),
                    Sentence = sentence,
                    Image = image,
                    Align = GetField(record, alignIndex),
                    Margin = ParseMargin(GetField(record, marginIndex))
                });
            }

            // The sort decides display order, not file order. List.Sort is not stable, so rows
            // sharing an id have no guaranteed order.
            entries.Sort(CompareEntriesById);
            return entries;
        }

        /// <summary>
        /// Compares numerically when both ids parse as integers, so 2 precedes 10. Otherwise it
        /// falls back to case-insensitive ordinal text, under which a10 sorts before a2.
        /// </summary>
        private static int CompareEntriesById(StaffRollEntry left, StaffRollEntry right)
        {
            if (int.TryParse(left.Id, out int leftId) && int.TryParse(right.Id, out int rightId))
            {
                return leftId.CompareTo(rightId);
            }

            return string.Compare(left.Id, right.Id, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Header cells are trimmed, stripped of byte-order-mark characters and lowercased, so ID
        /// or " Id" both match. The first matching column wins, and -1 means absent.
        /// </summary>
        private static int FindColumnIndex(List<string> header, string columnName)
        {
            for (int i = 0; i < header.Count; i++)
            {
                string normalized = (header[i] ?? string.Empty).Trim().Trim('\uFEFF').ToLowerInvariant();
                if (normalized == columnName)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Blank or unparseable text gives 0. Parsing uses the current culture's number format, so
        /// a decimal separator must match it.
        /// </summary>
        private static float ParseMargin(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0f;
            }

            return float.TryParse(value.Trim(), out float result) ? result : 0f;
        }

        /// <summary>
        /// An absent column (-1) or a short row yields an empty string rather than an exception;
        /// values are trimmed.
        /// </summary>
        private static string GetField(List<string> record, int index)
        {
            if (index < 0 || index >= record.Count)
            {
                return string.Empty;
            }

            return record[index].Trim();
        }

        /// <summary>
        /// Splits text into records and fields with a small state machine. Outside quotes, commas
        /// split fields, LF ends a record and CR is dropped so CRLF files work. A quote opens a
        /// quoted field only as its first character; inside quotes, commas and line breaks are kept
        /// and a doubled quote becomes one quote. Example: 1,"Hi, ""you""",a,left gives 1 / Hi,
        /// "you" / a / left.
        /// </summary>
        private static List<List<string>> ParseCsvRecords(string csvContent)
        {
            List<List<string>> records = new List<List<string>>();
            if (string.IsNullOrEmpty(csvContent))
            {
                return records;
            }

            List<string> currentRecord = new List<string>();
            StringBuilder currentField = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < csvContent.Length; i++)
            {
                char c = csvContent[i];

                if (inQuotes)
                {
                    if (c == '"')
                    {
                        if (i + 1 < csvContent.Length && csvContent[i + 1] == '"')
                        {
                            currentField.Append('"');
                            i++;
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        currentField.Append(c);
                    }
                    continue;
                }

                // A quote later in an unquoted field is kept as a literal character, as are
                // characters after a closing quote.
                if (c == '"' && currentField.Length == 0)
                {
                    inQuotes = true;
                }
                else if (c == ',')
                {
                    currentRecord.Add(currentField.ToString());
                    currentField.Clear();
                }
                else if (c == '\n')
                {
                    currentRecord.Add(currentField.ToString());
                    currentField.Clear();
                    AddCsvRecord(records, currentRecord);
                    currentRecord = new List<string>();
                }
                else if (c != '\r')
                {
                    currentField.Append(c);
                }
            }

            // Flushes the last field so text without a trailing newline still yields its final
            // record.
            currentRecord.Add(currentField.ToString());
            AddCsvRecord(records, currentRecord);
            return records;
        }

        /// <summary>
        /// Drops records whose fields are all blank, such as empty lines or the lone empty field
        /// after a trailing newline, so they cannot become the header or a row.
        /// </summary>
        private static void AddCsvRecord(List<List<string>> records, List<string> record)
        {
            for (int i = 0; i < record.Count; i++)
            {
                if (!string.IsNullOrWhiteSpace(record[i]))
                {
                    records.Add(record);
                    return;
                }
            }
        }

        /// <summary>
        /// Runs at most once per roll: it clears CSV objects, invokes _onFinished, then destroys
        /// this GameObject. Unity defers Destroy to the end of the frame, so a running coroutine
        /// can still call this after a skip click; the _isScrolling guard turns that call into a
        /// no-op.
        /// </summary>
        private void Finish()
        {
            if (!_isScrolling)
            {
                return;
            }
            _isScrolling = false;

            // CSVモードの残骸を片付ける
            if (_activeCsvPanel != null)
            {
                Destroy(_activeCsvPanel);
                _activeCsvPanel = null;
            }
            if (_activeCsvContainer != null)
            {
                Destroy(_activeCsvContainer);
                _activeCsvContainer = null;
            }

            // The callback runs before destruction is requested, so it can still use this object
            // during the call.
            _onFinished?.Invoke();

            // このオブジェクトを破棄
            Destroy(gameObject);
        }
    }
}
