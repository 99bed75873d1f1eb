/*
 * While the left mouse button is held, this spawns one copy of a particle prefab per frame at the
 * pointer's world position on the z = 0 plane, and schedules each copy's destruction. The prefab
 * comes from the inspector or from Configure. If it is still unset, it is looked up by name among
 * scene objects on Awake, on Configure and on every pressed frame until one is found. An optional
 * parent groups the copies and enforces the particle cap.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace NovelGame
{
    public class ClickParticleSpawner : MonoBehaviour
    {
        [SerializeField] private GameObject _particlePrefab;
        [SerializeField] private Transform _particleParent;
        [SerializeField] private Camera _targetCamera;
        [SerializeField] private string _fallbackParticleObjectName = "star";
        [SerializeField] private int _maxParticleCount = 50;

        public void Configure(GameObject particlePrefab, Transform particleParent, Camera targetCamera = null, int maxParticleCount = 50)
        {
            _particlePrefab = particlePrefab;
            _particleParent = particleParent;
            _targetCamera = targetCamera;
            // Clamped so that a zero or negative cap still allows one particle at a time.
            _maxParticleCount = Mathf.Max(1, maxParticleCount);
            ResolveParticlePrefabIfNeeded();
        }

        private void Awake()
        {
            ResolveParticlePrefabIfNeeded();
        }

        private void Update()
        {
            if (!CanSpawnParticleThisFrame())
            {
                return;
            }

            SpawnParticleAtPointer();
        }

        private bool CanSpawnParticleThisFrame()
        {
            // isPressed is true on every frame the button is held, not just the first, so holding
            // the click keeps spawning a stream of particles.
            if (Mouse.current == null || !Mouse.current.leftButton.isPressed)
            {
                return false;
            }

            ResolveParticlePrefabIfNeeded();
            return _particlePrefab != null;
        }

        private void SpawnParticleAtPointer()
        {
            // The cap counts the parent's children, so it only applies when a parent is set; with
            // no parent the number of particles is unlimited.
            if (_particleParent != null && _particleParent.childCount >= _maxParticleCount)
            {
                return;
            }

            Camera targetCamera = _targetCamera != null ? _targetCamera : Camera.main;
            if (targetCamera == null)
            {
                return;
            }

            Vector2 screenPosition = Mouse.current.position.ReadValue();
            Vector3 worldPosition = targetCamera.ScreenToWorldPoint(screenPosition);
            // Flattened to z = 0 because ScreenToWorldPoint with a zero screen z returns a point
            // at the camera's own depth.
            worldPosition.z = 0f;

            GameObject particle = Instantiate(_particlePrefab, worldPosition, Quaternion.identity);
            if (_particleParent != null)
            {
                particle.transform.SetParent(_particleParent);
            }

            ParticleSystem ps = particle.GetComponent<ParticleSystem>();
            if (ps != null)
            {
                ps.Play();
                // The copy lives long enough for a particle emitted at the very end of the
                // duration to finish; for example, a duration of 1 and a max lifetime of 0.5 give
                // 1.5 seconds.
                Destroy(particle, ps.main.duration + ps.main.startLifetime.constantMax);
                return;
            }

            Destroy(particle);
        }

        private void ResolveParticlePrefabIfNeeded()
        {
            if (_particlePrefab != null)
            {
                return;
            }

            GameObject fallbackPrefab = GameObject.Find(_fallbackParticleObjectName);
            if (fallbackPrefab != null)
            {
                _particlePrefab = fallbackPrefab;
            }
        }
    }
}
