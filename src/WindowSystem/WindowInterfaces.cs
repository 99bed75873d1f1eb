using UnityEngine;

namespace NovelGame.WindowSystem
{
    /// <summary>
    /// window 本体の標準操作 API です。
    /// current から見ると、この型だけ知っていれば visible / hidden と入力受け渡しを扱えます。
    /// </summary>
    public interface IWindow
    {
        bool IsActive { get; }
        void Show();
        void Hide();
        /// <summary>
        /// This changes input only and leaves visibility as it is.
        /// </summary>
        void SetInteractable(bool interactable);
        void HandleInput(Vector2 navigationInput, bool submitPressed, bool cancelPressed);
    }
    /// <summary>
    /// 入力を処理するコンポーネントが実装するインターフェース
    /// </summary>
    public interface IInputHandler
    {
        void HandleInput(Vector2 navigationInput, bool submitPressed, bool cancelPressed);
    }
    /// <summary>
    /// 戻る処理をハンドルするコンポーネントが実装するインターフェース
    /// </summary>
    public interface IBackHandler
    {
        /// <summary>
        /// Returns true only when the back action is consumed here.
        /// </summary>
        bool TryHandleBack();
    }
    /// <summary>
    /// 戻る処理をハンドルするコンポーネントが実装する旧インターフェース
    /// </summary>
    public interface ILegacyBackHandler
    {
        /// <summary>
        /// This has the same shape as IBackHandler but is a separate type, so a class has to
        /// implement both to be found through either.
        /// </summary>
        bool TryHandleBack();
    }
}
