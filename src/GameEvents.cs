/*
 * Acts as a static publish/subscribe hub: systems subscribe handlers to the events grouped below,
 * and any code raises them through the nested Trigger methods, which call every handler
 * synchronously in the caller's flow. Because the events are static, subscriptions outlive any
 * single scene or object until they are removed or ClearAllEvents wipes them. Each declared event
 * has exactly one matching Trigger method and one reset line in ClearAllEvents, so a new event
 * needs both to stay consistent.
 */
using System;
using UnityEngine;

namespace NovelGame
{
    /// <summary>
    /// ゲームで発生するイベントを一元管理する静的クラス
    /// </summary>
    public static class GameEvents
    {
        // ===== テキスト関連イベント =====
        public static event Action OnLineAdvanced;
        /// <summary>
        /// Handlers receive the speaker name first and the body text second, the same order
        /// Trigger.TextDisplayed passes them in.
        /// </summary>
        public static event Action<string, string> OnTextDisplayed;  // (name, text)
        public static event Action<string> OnTextEffectTriggered;    // (effectType)
        
        // ===== 音声関連イベント =====
        public static event Action<string> OnSERequested;           // (seName)
        /// <summary>
        /// The float is the fade time; Trigger.BGMRequested passes 0 when the caller omits it.
        /// </summary>
        public static event Action<string, float> OnBGMRequested;   // (bgmName, fadeTime)
        public static event Action<float> OnVolumeChanged;          // (volume)
        
        // ===== 画像関連イベント =====
        public static event Action<ImageInfo> OnImageDisplayed;     // (imageInfo)
        public static event Action<string> OnImageRemoved;          // (imageName)
        public static event Action<string, string> OnColorChanged; // (imageName, colorCode)
        
        // ===== UI関連イベント =====
        public static event Action<bool> OnAutoModeToggled;
        public static event Action<bool> OnSkipModeToggled;
        public static event Action OnMenuOpened;
        public static event Action OnMenuClosed;
        
        // ===== ゲーム状態イベント =====
        public static event Action<GameUpdateManager.StateMode> OnStateModeChanged;
        public static event Action OnGameSaved;
        public static event Action OnGameLoaded;
        
        // ===== 変数関連イベント =====
        public static event Action<string, object> OnVariableChanged;  // (variableName, value)
        
        // ===== 進捗バー関連イベント =====
        public static event Action<bool> OnProgressBarToggled;       // 進捗バーの表示/非表示
        public static event Action<int> OnProgressValueChanged;      // 進捗バーの値変更

        /// <summary>
        /// Both carry a file name and ask for a save or load, while OnGameSaved and OnGameLoaded
        /// take no data and are raised through their own Trigger methods.
        /// </summary>
        public static event Action<string> OnSaveRequested;          // セーブ命令
        public static event Action<string> OnLoadRequested;          // ロード命令
        
        /// <summary>
        /// すべてのイベントをクリアする
        /// </summary>
        public static void ClearAllEvents()
        {
            // Setting each event to null removes every subscriber at once, including those of
            // objects still alive, which then receive nothing until they subscribe again;
            // assigning to an event is allowed only inside its declaring class, which is why this
            // reset lives here.
            OnLineAdvanced = null;
            OnTextDisplayed = null;
            OnTextEffectTriggered = null;
            OnSERequested = null;
            OnBGMRequested = null;
            OnVolumeChanged = null;
            OnImageDisplayed = null;
            OnImageRemoved = null;
            OnColorChanged = null;
            OnAutoModeToggled = null;
            OnSkipModeToggled = null;
            OnMenuOpened = null;
            OnMenuClosed = null;
            OnStateModeChanged = null;
            OnGameSaved = null;
            OnGameLoaded = null;
            OnVariableChanged = null;
            OnProgressBarToggled = null;
            OnProgressValueChanged = null;
            OnSaveRequested = null;
            OnLoadRequested = null;
        }
        
        /// <summary>
        /// イベント発火を簡潔に行うためのユーティリティメソッド
        /// </summary>
        public static class Trigger
        {
            /// <summary>
            /// Each method forwards to one event with the null-conditional Invoke, so raising an
            /// event with no subscribers does nothing; if a handler throws, the exception reaches
            /// the caller and later handlers in the list are not called.
            /// </summary>
            public static void LineAdvanced() => OnLineAdvanced?.Invoke();
            
            public static void TextDisplayed(string name, string text) 
                => OnTextDisplayed?.Invoke(name, text);
            
            public static void TextEffectTriggered(string effect) 
                => OnTextEffectTriggered?.Invoke(effect);
            
            public static void SERequested(string seName) 
                => OnSERequested?.Invoke(seName);
            
            /// <summary>
            /// fadeTime defaults to 0 and is passed through unchanged; what zero means is up to the
            /// subscriber.
            /// </summary>
            public static void BGMRequested(string bgmName, float fadeTime = 0f) 
                => OnBGMRequested?.Invoke(bgmName, fadeTime);
            
            public static void VolumeChanged(float volume) 
                => OnVolumeChanged?.Invoke(volume);
            
            public static void ImageDisplayed(ImageInfo imageInfo) 
                => OnImageDisplayed?.Invoke(imageInfo);
            
            public static void ImageRemoved(string imageName) 
                => OnImageRemoved?.Invoke(imageName);
            
            public static void ColorChanged(string imageName, string colorCode) 
                => OnColorChanged?.Invoke(imageName, colorCode);
            
            public static void AutoModeToggled(bool isActive) 
                => OnAutoModeToggled?.Invoke(isActive);
            
            public static void SkipModeToggled(bool isActive) 
                => OnSkipModeToggled?.Invoke(isActive);
            
            public static void MenuOpened() => OnMenuOpened?.Invoke();
            public static void MenuClosed() => OnMenuClosed?.Invoke();
            
            public static void StateModeChanged(GameUpdateManager.StateMode newMode) 
                => OnStateModeChanged?.Invoke(newMode);
            
            public static void GameSaved() => OnGameSaved?.Invoke();
            public static void GameLoaded() => OnGameLoaded?.Invoke();
            
            /// <summary>
            /// The value is typed as object, so value types arrive boxed and handlers must cast
            /// back to the type they expect.
            /// </summary>
            public static void VariableChanged(string variableName, object value) 
                => OnVariableChanged?.Invoke(variableName, value);
                
            public static void ProgressBarToggled(bool isActive) 
                => OnProgressBarToggled?.Invoke(isActive);
                
            public static void ProgressValueChanged(int value) 
                => OnProgressValueChanged?.Invoke(value);

            public static void SaveRequested(string fileName)
                => OnSaveRequested?.Invoke(fileName);

            public static void LoadRequested(string fileName)
                => OnLoadRequested?.Invoke(fileName);
        }
    }
}
