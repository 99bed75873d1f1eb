using NovelGame.InputSystem;

// v1 の window/prefab に付ける小さな metadata 群です。
// 役割:
// - ContentRegistrationMode: runtime の対象登録方式を表す
// - ViewRole: view 要素の意味を表す

namespace NovelGame.WindowSystem
{
    /// <summary>
    /// current が content を登録する方式
    /// </summary>
    public enum ContentRegistrationMode
    {
        /// <summary>
        /// Registered only while the state chosen by the trigger type matches.
        /// </summary>
        TopLevelStateDriven, // trigger-type が指定する状態と一致した時に操作対象へ登録する
        LocalTabOnly,        // tab 面の見た目・選択を担い、操作対象には登録しない
        /// <summary>
        /// Nothing is registered automatically; the scene has to register it itself.
        /// </summary>
        ManualRegistrar      // scene 側の明示登録に任せる
    }

    /// <summary>
    /// view 要素の役割
    /// </summary>
    public enum ViewRole
    {
        /// <summary>
        /// Default for unmarked elements; it is never matched by a role lookup.
        /// </summary>
        None,
        Background,
        TitleBar,
        TitleText,
        TitleIcon,
        /// <summary>
        /// WindowRoot looks for this role to find its close button automatically.
        /// </summary>
        CloseTrigger,
        RegionFrame,
        Decoration,
        ActionTrigger,
        TabBackground,
        TabButton,
        TabIcon,
        TabLabel,
        TabBadge
    }
}
