namespace NovelGame.WindowSystem
{
    /// <summary>
    /// 表示専用 view が toggle 駆動時に実装するライフサイクル
    ///
    /// - IWindow を継承しない
    /// - toggle が単体駆動する MonoBehaviour が実装する
    /// </summary>
    public interface IViewController
    {
        /// <summary>
        /// view が自身を toggle で表示し始める時に呼ばれる
        /// 入力受付を ON にする・表示モードを切り替える等の副作用に使う
        /// </summary>
        void OnViewActivated();

        /// <summary>
        /// view が自身を toggle で非表示にする時に呼ばれる
        /// 入力受付を OFF にする等の副作用に使う
        /// </summary>
        void OnViewDeactivated();
    }

    /// <summary>
    /// 表示専用 view の旧ライフサイクル
    /// </summary>
    public interface ILegacyViewController
    {
        /// <summary>
        /// This mirrors IViewController, but being a separate interface it is not matched by checks
        /// for the new one.
        /// </summary>
        void OnViewActivated();
        void OnViewDeactivated();
    }
}
