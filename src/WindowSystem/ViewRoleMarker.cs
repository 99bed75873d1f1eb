/*
 * Marks a child object with a ViewRole chosen in the Inspector and exposes it read-only through
 * Role.
 */
using UnityEngine;

namespace NovelGame.WindowSystem
{
    /// <summary>
    /// root の子に置いて、view の役割を明示するコンポーネントです。
    /// 自動補完に依存せず、Inspector で何を取るかを残したい時に使います。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("WindowSystem/V1/View Role Marker")]
    public class ViewRoleMarker : MonoBehaviour
    {
        [SerializeField]
        private ViewRole _role;

        public ViewRole Role => _role;
    }
}
