// Stand-in for PrimeTween: Tween, Sequence, Ease/Easing, CycleMode and PrimeTweenConfig, advanced on the player loop.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PrimeTween
{
    /// <summary>
    /// Imitates PrimeTween on StubLoop.Tick. Each Tween or Sequence wraps a Runner listed in
    /// Runner.Active. TickAll advances every live runner not owned by a sequence by scaled or
    /// unscaled delta time through Seek, which passes the eased value to the setter and runs
    /// onComplete once at the end. A sequence seeks its children at their offsets within its cycle.
    /// A destroyed Unity target ends its runner. The Tween and Sequence handles compare their
    /// stored id with the runner's.
    /// </summary>
    public enum Ease { Default, Linear, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic, OutQuint, OutExpo, InBack, OutBack }

    public enum CycleMode { Restart, Yoyo }

    public struct Easing
    {
        readonly Func<float, float> curve;
        Easing(Func<float, float> curve) { this.curve = curve; }

        public static Easing Standard(Ease ease) => new Easing(t => Evaluate(ease, t));
        public static Easing Overshoot(float strength) => new Easing(t => { float s = 1.70158f * strength; t -= 1f; return t * t * ((s + 1f) * t + s) + 1f; });
        public static implicit operator Easing(Ease ease) => Standard(ease);

        internal float Apply(float t) => curve != null ? curve(t) : Evaluate(Ease.Default, t);

        internal static float Evaluate(Ease ease, float t)
        {
            const float back = 1.70158f;
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.OutSine: return MathF.Sin(t * MathF.PI / 2f);
                case Ease.InOutSine: return -(MathF.Cos(MathF.PI * t) - 1f) / 2f;
                case Ease.InQuad: return t * t;
                case Ease.InOutQuad: return t < 0.5f ? 2f * t * t : 1f - MathF.Pow(-2f * t + 2f, 2f) / 2f;
                case Ease.InCubic: return t * t * t;
                case Ease.OutCubic: return 1f - MathF.Pow(1f - t, 3f);
                case Ease.InOutCubic: return t < 0.5f ? 4f * t * t * t : 1f - MathF.Pow(-2f * t + 2f, 3f) / 2f;
                case Ease.OutQuint: return 1f - MathF.Pow(1f - t, 5f);
                case Ease.OutExpo: return t >= 1f ? 1f : 1f - MathF.Pow(2f, -10f * t);
                case Ease.InBack: return (back + 1f) * t * t * t - back * t * t;
                case Ease.OutBack: { float u = t - 1f; return 1f + (back + 1f) * u * u * u + back * u * u; }
                default: return 1f - (1f - t) * (1f - t); // Default is OutQuad, as PrimeTweenConfig.defaultEase
            }
        }
    }

    public static class PrimeTweenConfig
    {
        public static bool warnTweenOnDisabledTarget = true;
        public static bool warnZeroDuration = true;
        public static void SetTweensCapacity(int capacity) => Runner.Active.Capacity = Math.Max(Runner.Active.Capacity, capacity);
    }

    // One running tween or sequence; the player loop advances those not owned by a sequence.
    internal class Runner
    {
        internal static readonly List<Runner> Active = new List<Runner>();
        static bool hooked;
        static int nextId;

        internal int id = ++nextId;
        internal bool alive = true;
        internal object target;
        internal Runner owner;
        internal float elapsed;
        internal bool unscaled;
        internal Action onComplete;
        internal Action<float> setter;
        internal float from, to, duration, startDelay, endDelay;
        internal int cycles = 1;
        internal CycleMode mode;
        internal Easing ease;
        internal readonly List<(Runner child, float at)> children = new List<(Runner, float)>();
        internal float sequenceEnd, groupStart;

        internal bool IsSequence => setter == null && duration < 0f;
        internal float CycleLength => IsSequence ? sequenceEnd : startDelay + duration + endDelay;
        internal float Total => cycles < 0 ? float.PositiveInfinity : cycles * CycleLength;

        internal static void Start(Runner r)
        {
            if (!hooked) { hooked = true; StubLoop.Tick += TickAll; }
            Active.Add(r);
        }

        static void TickAll()
        {
            foreach (var r in Active.ToArray())
            {
                if (!r.alive || r.owner != null) continue;
                if (r.target is UnityEngine.Object o && !o) { r.alive = false; continue; }
                float dt = r.unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
                r.Seek(r.elapsed + dt);
            }
            Active.RemoveAll(r => !r.alive);
        }

        // Moves to time t of the whole timeline, applying values; finishes at the end.
        internal void Seek(float t)
        {
            if (!alive) return;
            elapsed = t;
            bool done = t >= Total;
            if (done) t = Total;
            if (IsSequence)
            {
                float local = CycleLength > 0f ? (done ? CycleLength : t % CycleLength) : 0f;
                foreach (var (child, at) in children.ToArray())
                    if (child.alive && local >= at) child.Seek(local - at);
            }
            else Apply(t, done);
            if (done) Finish();
        }

        void Apply(float t, bool done)
        {
            float len = CycleLength;
            int cycle = len > 0f ? (int)(t / len) : 0;
            float local = len > 0f ? t - cycle * len : 0f;
            if (done && cycle > 0 && local <= 0f) { cycle--; local = len; }
            if (local < startDelay && !done) return;
            float p = duration > 0f ? Math.Clamp((local - startDelay) / duration, 0f, 1f) : 1f;
            if (mode == CycleMode.Yoyo && cycle % 2 == 1) p = 1f - p;
            float e = ease.Apply(p);
            try { setter(from + (to - from) * e); }
            catch (Exception ex) { Debug.LogException(ex); alive = false; }
        }

        internal void Finish()
        {
            if (!alive) return;
            alive = false;
            var cb = onComplete;
            onComplete = null;
            try { cb?.Invoke(); }
            catch (Exception ex) { Debug.LogException(ex); }
        }
    }

    public struct Tween
    {
        internal Runner runner;
        internal int id;

        internal Tween(Runner r) { runner = r; id = r.id; }

        public bool isAlive => runner != null && runner.id == id && runner.alive;

        public void Stop() { if (isAlive) runner.alive = false; }

        public Tween OnComplete(Action onComplete)
        {
            if (isAlive) runner.onComplete += onComplete;
            return this;
        }

        /// <summary>
        /// warnIfTargetDestroyed is ignored: a destroyed target silently skips the callback,
        /// whereas PrimeTween reports the destruction as an error unless this flag is false.
        /// </summary>
        public Tween OnComplete<T>(T target, Action<T> onComplete, bool warnIfTargetDestroyed = true) where T : class
        {
            if (isAlive) runner.onComplete += () => { if (!(target is UnityEngine.Object o) || o) onComplete(target); };
            return this;
        }

        public static Tween Custom<T>(T target, float startValue, float endValue, float duration, Action<T, float> onValueChange,
            Easing ease = default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0f, float endDelay = 0f,
            bool useUnscaledTime = false) where T : class
        {
            var r = new Runner
            {
                target = target, from = startValue, to = endValue, duration = Math.Max(0f, duration), setter = v => onValueChange(target, v),
                ease = ease, cycles = cycles == 0 ? 1 : cycles, mode = cycleMode, startDelay = startDelay, endDelay = endDelay, unscaled = useUnscaledTime,
            };
            Runner.Start(r);
            return new Tween(r);
        }

        public static Tween Delay(float duration, Action onComplete = null, bool useUnscaledTime = false)
        {
            var r = new Runner { duration = Math.Max(0f, duration), setter = _ => { }, unscaled = useUnscaledTime, onComplete = onComplete };
            Runner.Start(r);
            return new Tween(r);
        }

        public static Tween Delay<T>(T target, float duration, Action<T> onComplete = null, bool useUnscaledTime = false) where T : class
        {
            var t = Delay(duration, null, useUnscaledTime);
            t.runner.target = target;
            return onComplete != null ? t.OnComplete(target, onComplete) : t;
        }

        public static Tween AudioVolume(AudioSource source, float endValue, float duration, Ease ease = Ease.Default, int cycles = 1,
            CycleMode cycleMode = CycleMode.Restart, float startDelay = 0f, float endDelay = 0f, bool useUnscaledTime = false)
            => Custom(source, source.volume, endValue, duration, (s, v) => s.volume = v, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);

        public static int StopAll(object onTarget = null)
        {
            int n = 0;
            foreach (var r in Runner.Active)
                if (r.alive && (onTarget == null || ReferenceEquals(r.target, onTarget))) { r.alive = false; n++; }
            return n;
        }

        public static int GetTweensCount(object onTarget = null)
        {
            int n = 0;
            foreach (var r in Runner.Active)
                if (r.alive && !r.IsSequence && (onTarget == null || ReferenceEquals(r.target, onTarget))) n++;
            return n;
        }
    }

    public struct Sequence
    {
        internal Runner runner;
        internal int id;

        public bool isAlive => runner != null && runner.id == id && runner.alive;

        public static Sequence Create()
        {
            var r = new Runner { duration = -1f };
            Runner.Start(r);
            return new Sequence { runner = r, id = r.id };
        }

        public Sequence Group(Tween tween) => isAlive ? Add(tween, runner.groupStart) : this;

        public Sequence Chain(Tween tween)
        {
            if (isAlive) runner.groupStart = runner.sequenceEnd;
            return isAlive ? Add(tween, runner.groupStart) : this;
        }

        public Sequence ChainDelay(float duration)
        {
            if (isAlive) runner.groupStart = runner.sequenceEnd += duration;
            return this;
        }

        Sequence Add(Tween tween, float at)
        {
            if (!isAlive || !tween.isAlive) return this;
            var child = tween.runner;
            child.owner = runner;
            child.elapsed = 0f;
            runner.children.Add((child, at));
            // An endless child adds nothing to the sequence's length here, while PrimeTween
            // refuses infinite tweens inside a sequence.
            if (!float.IsInfinity(child.Total)) runner.sequenceEnd = Math.Max(runner.sequenceEnd, at + child.Total);
            return this;
        }

        public void Stop()
        {
            if (!isAlive) return;
            runner.alive = false;
            foreach (var (child, _) in runner.children) child.alive = false;
        }


        public Sequence OnComplete(Action onComplete)
        {
            if (isAlive) runner.onComplete += onComplete;
            return this;
        }

        public Sequence OnComplete<T>(T target, Action<T> onComplete, bool warnIfTargetDestroyed = true) where T : class
        {
            if (isAlive) runner.onComplete += () => { if (!(target is UnityEngine.Object o) || o) onComplete(target); };
            return this;
        }
    }
}
