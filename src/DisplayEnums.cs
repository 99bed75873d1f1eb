namespace NovelGame
{
    /// <summary>
    /// ログ文の話者につけるアイコンの種類
    /// </summary>
    public enum IconType
    {
        /// <summary>
        /// None means no icon is shown, so keep it first as the default value.
        /// </summary>
        None,       // アイコンなし
        // 怒り
        Angry,      // 怒り
        // 焦り
        Sweat,      // たらーっと型の汗
        Exclaim,    // 驚き：ビックリマーク
        Question,   // 疑問：はてなマーク
        Anxious,    // 焦り：いくつもはてながあるアイコン
        Sigh,       // ため息：眠たげ

        // 気付き
        Notice,     // 気付き：ビックリマーク
        Confusion,  // 困惑：FF風はてなマーク
        Sparkle,    // キラーン型気付きマーク

        // 画像アクション用
        Shock,      // 画像用垂直縦長ビックリマーク
    }

    /// <summary>
    /// 表情表示モード
    /// </summary>
    public enum ViewMode
    {
        /// <summary>
        /// A freshly defaulted field holds Body, so keep it first.
        /// </summary>
        Body, // 全身
        Face  // 表情
    }

    /// <summary>
    /// 表示メニューの版
    /// </summary>
    public enum DisplayMenuVariant
    {
        Ver1,
        Ver2
    }
}
