using System;

namespace NovelGame.WindowSystem
{
    /// <summary>
    /// ウィンドウがタブを持つ場合に実装するインターフェース
    /// </summary>
    public interface ITabable
    {
        /// <summary>
        /// 現在のタブインデックス
        /// </summary>
        int CurrentTabIndex { get; }

        /// <summary>
        /// タブの総数
        /// </summary>
        int TabCount { get; }

        /// <summary>
        /// タブを選択する
        /// </summary>
        /// <param name="tabIndex">選択するタブインデックス</param>
        void SelectTab(int tabIndex);

        /// <summary>
        /// タブ変更イベント
        /// </summary>
        event Action<int> OnTabChanged;
    }
}
