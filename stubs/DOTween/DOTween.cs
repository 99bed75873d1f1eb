// Stand-in for DOTween (Demigiant): tweens and sequences advanced in the engine's tween phase, with eases,
// Yoyo loops, relative end values, OnComplete, WaitForCompletion, Kill by target and safe mode (a tween
// whose target object was destroyed is killed silently).
using System;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening.Core;

namespace DG.Tweening
{
    /// <summary>
    /// Only these seven eases exist in this stub, while the Ease enum of DOTween has many more.
    /// </summary>
    public enum Ease { Linear, InOutSine, OutQuad, OutCubic, InOutCubic, InQuint, OutQuint }
    /// <summary>
    /// DOTween also offers Restart and Incremental loops, which this stub lacks, so every SetLoops
    /// call here yoyos.
    /// </summary>
    public enum LoopType { Yoyo }
    /// <summary>
    /// DOTween's RotateMode also has WorldAxisAdd and LocalAxisAdd, which this stub lacks.
    /// </summary>
    public enum RotateMode { Fast, FastBeyond360 }
    /// <summary>
    /// DOTween also has a Harmonic mode; the shake shortcuts in this stub take this value and
    /// ignore it.
    /// </summary>
    public enum ShakeRandomnessMode { Full }
    public delegate void TweenCallback();

    public abstract class Tween
    {
        internal object target;
        internal Ease ease = Ease.OutQuad;
        internal float duration, elapsed;
        internal int loops = 1;
        internal bool yoyo, isRelative, started, isComplete, active = true;
        internal TweenCallback onComplete;
        int _loop;

        internal float FullDuration => loops < 0 ? float.PositiveInfinity : duration * loops;
        internal abstract void Startup();
        /// <summary>Shows the tween at eased progress <paramref name="t"/> of one loop.</summary>
        internal abstract void Evaluate(float t);

        /// <summary>Moves the tween to <paramref name="pos"/> seconds into its timeline (loops included).</summary>
        internal void Goto(float pos)
        {
            if (!started) { started = true; Startup(); }
            bool done = loops >= 0 && pos >= FullDuration - 1e-5f;
            int loop; float f;
            if (done) { loop = loops - 1; f = 1f; }
            else if (duration <= 0f) { loop = 0; f = 1f; }
            else { loop = (int)(pos / duration); f = pos / duration - loop; }
            if (loop != _loop) Evaluate(DOVirtual.Evaluate(ease, yoyo && _loop % 2 == 1 ? 0f : 1f));
            _loop = loop;
            if (yoyo && loop % 2 == 1) f = 1f - f;
            Evaluate(DOVirtual.Evaluate(ease, f));
            if (done && !isComplete) { isComplete = true; onComplete?.Invoke(); }
        }
    }

    public abstract class Tweener : Tween { }

    public sealed class Sequence : Tween
    {
        internal readonly List<(Tween tween, float at)> items = new List<(Tween, float)>();
        internal float lastAt;
        float _time;

        internal Sequence() { ease = Ease.Linear; }

        internal void Add(Tween t, float at)
        {
            DOTween.Detach(t);
            items.Add((t, at));
            lastAt = at;
            duration = Math.Max(duration, at + t.FullDuration);
        }

        internal override void Startup() { }

        internal override void Evaluate(float t)
        {
            // Only the children whose span meets the stretch passed since last time move, in the direction of travel.
            float time = t * duration, lo = Math.Min(time, _time), hi = Math.Max(time, _time);
            bool back = time < _time;
            _time = time;
            for (int k = 0; k < items.Count; k++)
            {
                var (tw, at) = items[back ? items.Count - 1 - k : k];
                if (at > hi || at + tw.FullDuration < lo || (!tw.started && time < at)) continue;
                tw.Goto(Mathf.Clamp(time - at, 0f, tw.FullDuration));
            }
        }
    }

    public static class DOTween
    {
        static readonly List<Tween> _tweens = new List<Tween>();

        static DOTween()
        {
            Engine.TweenPhase += Update;
            Engine.ResetPhase += () => { foreach (var t in _tweens.ToArray()) Kill(t); };
        }

        internal static T Add<T>(T t) where T : Tween { _tweens.Add(t); return t; }
        internal static void Detach(Tween t) => _tweens.Remove(t);

        public static Sequence Sequence() => Add(new Sequence());

        public static TweenerCore<float> To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
            => Add(new TweenerCore<float>(getter, setter, endValue, duration, Mathf.LerpUnclamped, (a, b) => a + b));

        /// <summary>Kills the running tweens whose target is <paramref name="targetOrId"/>; returns how many.</summary>
        public static int Kill(object targetOrId)
        {
            int n = 0;
            foreach (var t in _tweens.ToArray())
                if (t.active && t.target != null && ReferenceEquals(t.target, targetOrId)) { Kill(t); n++; }
            return n;
        }

        static void Kill(Tween t)
        {
            t.active = false;
            _tweens.Remove(t);
            if (t is Sequence s) foreach (var (child, _) in s.items) Kill(child);
        }

        static bool TargetDestroyed(Tween t)
        {
            if (t.target is UnityEngine.Object o && o == null) return true;
            if (t is Sequence s) foreach (var (child, _) in s.items) if (TargetDestroyed(child)) return true;
            return false;
        }

        static void Update()
        {
            // Tweens here advance only by Time.deltaTime; this stub has no SetUpdate choice and no
            // global DOTween.timeScale.
            float dt = Time.deltaTime;
            foreach (var t in _tweens.ToArray())
            {
                if (!t.active) continue;
                if (TargetDestroyed(t)) { Kill(t); continue; }
                t.elapsed += dt;
                try { t.Goto(t.elapsed); }
                catch (Exception e)
                {
                    Debug.LogWarning($"DOTween: an error inside a tween or its callback was taken care of: {e.GetType().Name}: {e.Message}");
                    Kill(t);
                    continue;
                }
                if (t.isComplete) Kill(t);
            }
        }

        sealed class WaitForCompletionInstruction : CustomYieldInstruction
        {
            readonly Tween _tween;
            public WaitForCompletionInstruction(Tween tween) { _tween = tween; }
            public override bool keepWaiting => _tween.active && !_tween.isComplete;
        }

        internal static CustomYieldInstruction WaitFor(Tween t) => new WaitForCompletionInstruction(t);
    }

    public static class DOVirtual
    {
        public static float EasedValue(float from, float to, float lifetimePercentage, Ease easeType)
            => from + (to - from) * Evaluate(easeType, lifetimePercentage);

        internal static float Evaluate(Ease ease, float t)
        {
            switch (ease)
            {
                case Ease.InOutSine: return -(float)(Math.Cos(Math.PI * t) - 1) / 2f;
                case Ease.OutQuad: return 1f - (1f - t) * (1f - t);
                case Ease.OutCubic: return 1f - (1f - t) * (1f - t) * (1f - t);
                case Ease.InOutCubic: return t < 0.5f ? 4f * t * t * t : 1f - (float)Math.Pow(-2f * t + 2f, 3) / 2f;
                case Ease.InQuint: return t * t * t * t * t;
                case Ease.OutQuint: return 1f - (float)Math.Pow(1f - t, 5);
                default: return t;
            }
        }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }
        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween
        {
            t.loops = loops < -1 ? -1 : loops == 0 ? 1 : loops;
            t.yoyo = loopType == LoopType.Yoyo;
            return t;
        }
        public static T SetRelative<T>(this T t) where T : Tween { t.isRelative = true; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
        public static Sequence Append(this Sequence s, Tween t) { s.Add(t, s.duration); return s; }
        public static Sequence Join(this Sequence s, Tween t) { s.Add(t, s.lastAt); return s; }
        public static Sequence AppendInterval(this Sequence s, float interval) { s.lastAt = s.duration; s.duration += interval; return s; }
    }

    public static class TweenExtensions
    {
        /// <summary>A yield instruction that waits while the tween is alive and not complete.</summary>
        public static CustomYieldInstruction WaitForCompletion(this Tween t) => DOTween.WaitFor(t);
    }
}

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);

    /// <summary>A tween of one value from the getter's value at start-up to the end value.</summary>
    public sealed class TweenerCore<T> : Tweener
    {
        readonly DOGetter<T> _getter;
        readonly DOSetter<T> _setter;
        readonly Func<T, T, float, T> _lerp;
        readonly Func<T, T, T> _add;
        internal T startValue, endValue;
        internal Action<TweenerCore<T>> onStartup;

        internal TweenerCore(DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration, Func<T, T, float, T> lerp, Func<T, T, T> add)
        {
            _getter = getter; _setter = setter; _lerp = lerp; _add = add;
            this.endValue = endValue; this.duration = duration;
        }

        internal override void Startup()
        {
            startValue = _getter();
            if (isRelative && _add != null) endValue = _add(startValue, endValue);
            onStartup?.Invoke(this);
        }

        internal override void Evaluate(float t) => _setter(_lerp(startValue, endValue, t));
    }
}
