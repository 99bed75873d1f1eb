/*
 * Finds or creates the shared audio managers and the click-particle spawner, so other code can
 * obtain one without holding its own reference. Each Ensure method prefers the reference passed
 * in, then the first instance found in the scene. Only when both are missing does it add the
 * component to a new GameObject.
 */
using UnityEngine;

namespace NovelGame
{
    /// <summary>
    /// 起動時に必要な共有マネージャーを、足りなければ自動生成する。
    /// GameManagerに個別参照を持たせず、BGMManagerとSEManagerを同じ方式で扱う。
    /// </summary>
    public static class PersistentManagerBootstrapper
    {
        /// <summary>
        /// Only the BGM and SE managers are ensured here and their return values are discarded; the
        /// click-particle spawner has to be requested through its own method.
        /// </summary>
        public static void EnsurePersistentManagers()
        {
            EnsureBGMManager();
            EnsureSEManager();
        }

        /// <summary>
        /// 既存参照を優先し、無ければシーン内を探してから生成する。
        /// </summary>
        public static BGMManager EnsureBGMManager(BGMManager currentInstance = null)
        {
            if (currentInstance != null) return currentInstance;

            BGMManager existing = Object.FindFirstObjectByType<BGMManager>();
            if (existing != null) return existing;

            // A later call finds this object through the scene search instead of creating a second
            // one.
            GameObject managerObject = new GameObject("BGMManager");
            return managerObject.AddComponent<BGMManager>();
        }

        /// <summary>
        /// BGMManagerと同じように、SEManagerも受け取った参照か既存オブジェクトから拾う。
        /// </summary>
        public static SEManager EnsureSEManager(SEManager currentInstance = null)
        {
            if (currentInstance != null) return currentInstance;

            SEManager existing = Object.FindFirstObjectByType<SEManager>();
            if (existing != null) return existing;

            GameObject managerObject = new GameObject("SEManager_Instance");
            return managerObject.AddComponent<SEManager>();
        }

        /// <summary>
        /// ClickParticleSpawnerもマネージャーとしてGameManager外に集約する。
        /// </summary>
        public static ClickParticleSpawner EnsureClickParticleSpawner(ClickParticleSpawner currentInstance = null)
        {
            if (currentInstance != null) return currentInstance;

            ClickParticleSpawner existing = Object.FindFirstObjectByType<ClickParticleSpawner>();
            if (existing != null) return existing;

            GameObject managerObject = new GameObject("ClickParticleSpawner");
            // Unlike the BGM and SE objects created here, this object is marked DontDestroyOnLoad,
            // so it survives scene changes.
            Object.DontDestroyOnLoad(managerObject);
            return managerObject.AddComponent<ClickParticleSpawner>();
        }
    }
}
