// Stand-in for DOTween's shortcut extensions (Transform, RectTransform, Camera): each builds a tween of the
// component's plain property; shakes and punches return to the start value, jumps land on the end value.
using System;
using UnityEngine;
using DG.Tweening.Core;
using Random = UnityEngine.Random;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        static TweenerCore<T> Make<T>(object target, DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration,
            Func<T, T, float, T> lerp, Func<T, T, T> add = null)
        {
            var t = new TweenerCore<T>(getter, setter, endValue, duration, lerp, add) { target = target };
            return DOTween.Add(t);
        }

        static TweenerCore<Vector3> Vector(object target, DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration)
            => Make(target, getter, setter, endValue, duration, Vector3.LerpUnclamped, (a, b) => a + b);

        static TweenerCore<Vector3> Rotation(object target, DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration, RotateMode mode)
        {
            var t = Vector(target, getter, setter, endValue, duration);
            if (mode == RotateMode.Fast)
                t.onStartup = tw =>
                {
                    if (tw.isRelative) return;
                    Vector3 s = tw.startValue, e = tw.endValue;
                    tw.endValue = new Vector3(s.x + DeltaAngle(s.x, e.x), s.y + DeltaAngle(s.y, e.y), s.z + DeltaAngle(s.z, e.z));
                };
            return t;
        }

        static float DeltaAngle(float from, float to)
        {
            float d = (to - from) % 360f;
            if (d > 180f) d -= 360f;
            if (d < -180f) d += 360f;
            return d;
        }

        // ---- Transform ----
        public static TweenerCore<Vector3> DOMove(this Transform target, Vector3 endValue, float duration)
            => Vector(target, () => target.position, v => target.position = v, endValue, duration);

        /// <summary>
        /// Tweens the Euler angles as a Vector3 in this stub, whereas DOTween's rotation shortcuts
        /// return a Quaternion tweener driven by a Vector3 end value.
        /// </summary>
        public static TweenerCore<Vector3> DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
            => Rotation(target, () => target.eulerAngles, v => target.rotation = Quaternion.Euler(v), endValue, duration, mode);

        public static TweenerCore<Vector3> DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
            => Rotation(target, () => target.localEulerAngles, v => target.localRotation = Quaternion.Euler(v), endValue, duration, mode);

        public static TweenerCore<Quaternion> DORotateQuaternion(this Transform target, Quaternion endValue, float duration)
            => Make(target, () => target.rotation, q => target.rotation = q, endValue, duration, Quaternion.Slerp, (a, b) => a * b);

        public static TweenerCore<Vector3> DOScale(this Transform target, float endValue, float duration)
            => Vector(target, () => target.localScale, v => target.localScale = v, new Vector3(endValue, endValue, endValue), duration);

        /// <summary>
        /// DOTween gives vibrato and elasticity defaults of 10 and 1, while here both must be
        /// passed.
        /// </summary>
        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato, float elasticity)
        {
            int n = Waypoints(duration, vibrato);
            var path = new Vector3[n];
            for (int i = 0; i < n - 1; i++)
                path[i] = punch * (1f - (float)i / (n - 1)) * (i % 2 == 1 ? -elasticity : 1f);
            return Make(target, () => target.localScale, v => target.localScale = v, Vector3.zero, duration, (s, e, p) => s + PathAt(path, p));
        }

        /// <summary>
        /// randomnessMode is ignored here. DOTween gives defaults to every argument from strength
        /// on, while this stub requires all but the mode.
        /// </summary>
        public static Tweener DOShakePosition(this Transform target, float duration, float strength, int vibrato, float randomness,
            bool snapping, bool fadeOut, ShakeRandomnessMode randomnessMode = ShakeRandomnessMode.Full)
        {
            var path = ShakePath(duration, new Vector3(strength, strength, strength), vibrato, randomness, fadeOut, false);
            return Make(target, () => target.localPosition, v => target.localPosition = v, Vector3.zero, duration,
                (s, e, p) => Snap(s + PathAt(path, p), snapping));
        }

        // ---- RectTransform ----
        public static TweenerCore<Vector2> DOAnchorPos(this RectTransform target, Vector2 endValue, float duration)
            => Make(target, () => target.anchoredPosition, v => target.anchoredPosition = v, endValue, duration, Vector2.LerpUnclamped, (a, b) => a + b);

        /// <summary>
        /// DOTween returns a Sequence for jumps and takes an optional snapping flag. This stub
        /// returns one Tweener whose hop is a parabola, with no snapping.
        /// </summary>
        public static Tweener DOJumpAnchorPos(this RectTransform target, Vector2 endValue, float jumpPower, int numJumps, float duration)
        {
            int jumps = Math.Max(1, numJumps);
            return Make(target, () => target.anchoredPosition, v => target.anchoredPosition = v, endValue, duration, (s, e, p) =>
            {
                float f = p * jumps - (float)Math.Floor(p * jumps);
                if (p >= 1f) f = 0f;
                return Vector2.LerpUnclamped(s, e, p) + new Vector2(0f, jumpPower * 4f * f * (1f - f));
            });
        }

        public static Tweener DOShakeAnchorPos(this RectTransform target, float duration, Vector2 strength, int vibrato, float randomness,
            bool snapping, bool fadeOut)
        {
            var path = ShakePath(duration, strength, vibrato, randomness, fadeOut, true);
            return Make(target, () => target.anchoredPosition, v => target.anchoredPosition = v, Vector2.zero, duration,
                (s, e, p) => (Vector2)Snap((Vector3)s + PathAt(path, p), snapping));
        }

        // ---- Camera ----
        public static TweenerCore<float> DOOrthoSize(this Camera target, float endValue, float duration)
            => Make(target, () => target.orthographicSize, v => target.orthographicSize = v, endValue, duration, Mathf.LerpUnclamped, (a, b) => a + b);

        // ---- shake and punch paths: offsets from the start value, passed through one after another ----
        static int Waypoints(float duration, int vibrato) => Math.Max(2, (int)(vibrato * duration));

        static Vector3[] ShakePath(float duration, Vector3 strength, int vibrato, float randomness, bool fadeOut, bool planar)
        {
            int n = Waypoints(duration, vibrato);
            var path = new Vector3[n];
            Vector3 dir = planar ? Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.forward) * Vector3.right : RandomDirection();
            for (int i = 0; i < n - 1; i++)
            {
                if (i > 0) dir = Quaternion.AngleAxis(Random.Range(-randomness, randomness), planar ? Vector3.forward : RandomDirection()) * -dir;
                path[i] = Vector3.Scale(dir, strength) * (fadeOut ? 1f - (float)i / (n - 1) : 1f);
            }
            return path;
        }

        static Vector3 RandomDirection() => Quaternion.Euler(Random.Range(0f, 360f), Random.Range(0f, 360f), 0f) * Vector3.forward;

        static Vector3 PathAt(Vector3[] path, float p)
        {
            float s = Mathf.Clamp01(p) * path.Length;
            int i = Math.Min((int)s, path.Length - 1);
            return Vector3.LerpUnclamped(i == 0 ? Vector3.zero : path[i - 1], path[i], s - i);
        }

        static Vector3 Snap(Vector3 v, bool snapping) => snapping ? new Vector3(Mathf.Round(v.x), Mathf.Round(v.y), Mathf.Round(v.z)) : v;
    }
}
