namespace NovelGame
{
    /// <summary>
    /// 詳細メニュー系 UI のインターフェース
    /// </summary>
    public interface IDetailedMenuWindow
    {
        /// <summary>
        /// メニューを閉じてノベルプラットフォームに戻る
        /// </summary>
        void CloseMenu();

        /// <summary>
        /// メインメニュー(詳細メニュー以前にいたUI)に戻る
        /// </summary>
        void ReturnToMainMenu();
    }
}
