/*
 * Replaces the material of every Graphic under this object with a per-graphic material using the
 * UI/LayerDistortion shader, in either distort or blur mode, and puts the original materials back
 * when the effect is turned off, disabled or destroyed. Distortion is on from the start, so
 * enabling the component applies it at once. LateUpdate runs the apply step each frame, which
 * covers child graphics added later and pushes the current serialized values to existing
 * materials.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace NovelGame
{
    [DisallowMultipleComponent]
    public sealed class DistortLayerEffect : MonoBehaviour
    {
        [SerializeField, Range(0f, 0.1f)] private float _strength = 0.02f;
        [SerializeField, Min(0f)] private float _frequency = 12f;
        [SerializeField] private float _speed = 1.5f;

        /// <summary>
        /// The first material seen for each graphic is kept across restores, so a later apply never
        /// records an effect material as the original; it is cleared only in OnDestroy.
        /// </summary>
        private readonly Dictionary<Graphic, Material> _originalMaterials = new();
        /// <summary>
        /// Materials created and owned here; a restore destroys them, so the next apply creates
        /// fresh ones.
        /// </summary>
        private readonly Dictionary<Graphic, Material> _effectMaterials = new();
        private bool _isDistorted = true;
        private bool _isBlurred;

        private void OnEnable()
        {
            if (_isDistorted || _isBlurred)
            {
                ApplyToChildren();
            }
        }

        private void OnDisable()
        {
            RestoreOriginalMaterials();
        }

        private void LateUpdate()
        {
            if (_isDistorted || _isBlurred)
            {
                ApplyToChildren();
            }
        }

        /// <summary>
        /// Distort and blur exclude each other: each setter clears the other flag, so turning
        /// either one off restores the originals even if the other mode was active.
        /// </summary>
        public void SetDistorted(bool enabled)
        {
            _isBlurred = false;
            _isDistorted = enabled;
            if (_isDistorted)
            {
                ApplyToChildren();
            }
            else
            {
                RestoreOriginalMaterials();
            }
        }

        public void SetBlurred(bool enabled)
        {
            _isDistorted = false;
            _isBlurred = enabled;
            if (_isBlurred)
            {
                ApplyToChildren();
            }
            else
            {
                RestoreOriginalMaterials();
            }
        }

        private void ApplyToChildren()
        {
            // The shader is looked up on every apply; if it is missing, nothing is changed and the
            // warning repeats every frame.
            var shader = Shader.Find("UI/LayerDistortion");
            if (shader == null)
            {
                Debug.LogWarning("DistortLayerEffect: UI/LayerDistortion shader was not found.", this);
                return;
            }

            var graphics = GetComponentsInChildren<Graphic>(true);
            for (var index = 0; index < graphics.Length; index++)
            {
                var graphic = graphics[index];
                if (graphic == null)
                {
                    continue;
                }

                if (!_originalMaterials.ContainsKey(graphic))
                {
                    _originalMaterials.Add(graphic, graphic.material);
                }

                // An existing effect material is only updated with the current values; the
                // graphic's material is not assigned again.
                if (_effectMaterials.TryGetValue(graphic, out var material))
                {
                    ConfigureMaterial(material);
                    continue;
                }

                // HideAndDontSave keeps the runtime material out of saved scenes and the
                // hierarchy, so it must be destroyed explicitly, which RestoreOriginalMaterials
                // does.
                material = new Material(shader)
                {
                    hideFlags = HideFlags.HideAndDontSave,
                };
                ConfigureMaterial(material);
                _effectMaterials.Add(graphic, material);
                graphic.material = material;
            }
        }

        private void ConfigureMaterial(Material material)
        {
            // _EffectMode is 1 for blur and 0 for distortion, and the blur strength is fixed at
            // 0.008 rather than serialized.
            material.SetFloat("_EffectMode", _isBlurred ? 1f : 0f);
            material.SetFloat("_DistortionStrength", _strength);
            material.SetFloat("_DistortionFrequency", _frequency);
            material.SetFloat("_DistortionSpeed", _speed);
            material.SetFloat("_BlurStrength", 0.008f);
        }

        private void RestoreOriginalMaterials()
        {
            foreach (var pair in _originalMaterials)
            {
                if (pair.Key != null)
                {
                    // Graphics destroyed in the meantime are skipped; only those still alive get
                    // their original material back.
                    pair.Key.material = pair.Value;
                }
            }

            foreach (var material in _effectMaterials.Values)
            {
                if (material != null)
                {
                    Destroy(material);
                }
            }

            _effectMaterials.Clear();
        }

        private void OnDestroy()
        {
            RestoreOriginalMaterials();
            // Forgetting the originals only on destroy lets a disable and enable cycle restore and
            // reapply the effect repeatedly.
            _originalMaterials.Clear();
        }
    }
}
