// Stand-in for DOTween (DG.Tweening): a small real tween engine, stepped once a frame by the engine stand-in.
// Tweens start from where their target is when they start (after any delay) and end exactly on their end value;
// callbacks fire when due, in time order.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening {
    public delegate void TweenCallback();

    public enum Ease { Unset, Linear, OutSine, InOutSine, InQuad, OutQuad, OutQuart, InBack, OutBack }

    public class Tween {
        internal object target;
        internal float delay, duration, elapsed;
        internal int loops = 1;
        internal Ease ease;
        internal bool started, paused, killed, complete, inSequence;
        internal TweenCallback onComplete, onPlay;

        internal virtual void Begin() { }
        internal virtual void Apply(float t) { }
        internal float Length => delay + duration;

        public bool IsPlaying() => !killed && !complete && !paused;

        public void Kill(bool complete = false) {
            if (killed) return;
            if (complete && !this.complete) {
                if (!started) Begin();
                Apply(1);
                this.complete = true;
                onComplete?.Invoke();
            }
            killed = true;
        }

        // Moves the tween on by dt; what falls due is queued with its time from the frame's start.
        internal virtual void Advance(float dt, float offset, List<(float, TweenCallback)> due) {
            float before = elapsed;
            elapsed += dt;
            if (!started && elapsed >= delay) {
                started = true;
                Begin();
                if (onPlay != null) due.Add((offset + delay - before, onPlay));
            }
            if (!started) return;
            float t = duration <= 0 ? 1 : Mathf.Clamp01((elapsed - delay) / duration);
            Apply(t >= 1 ? 1 : Eased(ease, t));
            if (t >= 1) {
                complete = true;
                if (onComplete != null) due.Add((offset + delay + duration - before, onComplete));
            }
        }

        static float Eased(Ease ease, float t) {
            const float c1 = 1.70158f, c3 = c1 + 1;
            switch (ease) {
                case Ease.Linear: return t;
                case Ease.OutSine: return Mathf.Sin(t * Mathf.PI / 2);
                case Ease.InOutSine: return -(Mathf.Cos(Mathf.PI * t) - 1) / 2;
                case Ease.InQuad: return t * t;
                case Ease.OutQuart: return 1 - Mathf.Pow(1 - t, 4);
                case Ease.InBack: return c3 * t * t * t - c1 * t * t;
                case Ease.OutBack: return 1 + c3 * Mathf.Pow(t - 1, 3) + c1 * Mathf.Pow(t - 1, 2);
                default: return 1 - (1 - t) * (1 - t); // OutQuad, DOTween's default ease
            }
        }
    }

    public abstract class Tweener : Tween {
        internal abstract void MakeFrom();
    }

    sealed class Tweener<T> : Tweener {
        readonly Func<T> getter;
        readonly Action<T> setter;
        readonly Func<T, T, float, T> lerp;
        T start, end;
        bool from;

        internal Tweener(object target, Func<T> getter, Action<T> setter, T end, float duration, Func<T, T, float, T> lerp) {
            this.target = target;
            this.getter = getter;
            this.setter = setter;
            this.end = end;
            this.duration = duration;
            this.lerp = lerp;
        }

        internal override void MakeFrom() {
            start = end;
            end = getter();
            from = true;
            setter(start);
        }

        internal override void Begin() { if (!from) start = getter(); }
        internal override void Apply(float t) => setter(t >= 1 ? end : lerp(start, end, t));
    }

    public sealed class Sequence : Tween {
        readonly List<(Tween tween, float at)> items = new List<(Tween, float)>();

        public Sequence Append(Tween t) {
            t.inSequence = true;
            items.Add((t, duration));
            duration += t.Length;
            return this;
        }

        /// <summary>
        /// Only a Sequence has Pause and Play here, while DOTween gives them to every tween.
        /// </summary>
        public void Pause() => paused = true;
        public void Play() => paused = false;

        internal override void Advance(float dt, float offset, List<(float, TweenCallback)> due) {
            elapsed += dt;
            if (loops < 0 && duration > 0 && elapsed >= duration) {
                elapsed %= duration;
                foreach ((Tween tween, float at) in items) {
                    tween.started = tween.complete = false;
                    tween.elapsed = 0;
                }
            }
            foreach ((Tween tween, float at) in items) {
                if (elapsed >= at && !tween.complete) tween.Advance(elapsed - at - tween.elapsed, offset, due);
            }
            if (loops >= 0 && elapsed >= duration) complete = true;
        }
    }

    public static class DOTween {
        static readonly List<Tween> tweens = new List<Tween>();

        internal static T Add<T>(T t) where T : Tween {
            tweens.Add(t);
            return t;
        }

        internal static bool Pending => tweens.Any(t => !t.killed && !t.complete && !t.paused && !t.inSequence && t.loops >= 0);

        internal static void Clear() => tweens.Clear();

        internal static void Step(float dt) {
            var due = new List<(float, TweenCallback)>();
            foreach (Tween t in tweens.ToArray()) {
                if (t.target is UnityEngine.Object o && !o) t.killed = true;
                if (!t.killed && !t.complete && !t.paused && !t.inSequence) t.Advance(dt, 0, due);
            }
            tweens.RemoveAll(t => t.killed || t.complete && !t.inSequence);
            foreach ((float, TweenCallback) d in due.OrderBy(d => d.Item1)) d.Item2();
        }

        internal static int Stop(object target, bool complete) {
            Tween[] found = tweens.Where(t => t.target == target && !t.killed && !t.complete).ToArray();
            foreach (Tween t in found) t.Kill(complete);
            return found.Length;
        }

        public static Sequence Sequence() => Add(new Sequence());

        public static Tweener To(Func<Vector3> getter, Action<Vector3> setter, Vector3 endValue, float duration) =>
            Add(new Tweener<Vector3>(null, getter, setter, endValue, duration, Vector3.LerpUnclamped));

        internal static Tweener To(object target, Func<float> getter, Action<float> setter, float endValue, float duration) =>
            Add(new Tweener<float>(target, getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t));

        internal static Tweener To(object target, Func<Vector3> getter, Action<Vector3> setter, Vector3 endValue, float duration) =>
            Add(new Tweener<Vector3>(target, getter, setter, endValue, duration, Vector3.LerpUnclamped));
    }

    public static class DOVirtual {
        /// <summary>
        /// ignoreTimeScale is ignored here; in DOTween it decides whether the delay runs on
        /// unscaled time.
        /// </summary>
        public static Tween DelayedCall(float delay, TweenCallback callback, bool ignoreTimeScale = true) =>
            DOTween.Add(new Tween { duration = delay, onComplete = callback });
    }

    public static class TweenSettingsExtensions {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }
        public static T SetDelay<T>(this T t, float delay) where T : Tween { t.delay = delay; return t; }
        /// <summary>
        /// Here a Tweener ignores loops, and a Sequence repeats without end only when loops is
        /// negative, playing once for any other count. DOTween repeats a tween or sequence the
        /// given number of times.
        /// </summary>
        public static T SetLoops<T>(this T t, int loops) where T : Tween { t.loops = loops; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
        public static T OnPlay<T>(this T t, TweenCallback action) where T : Tween { t.onPlay = action; return t; }
        public static T From<T>(this T t) where T : Tweener { t.MakeFrom(); return t; }
    }

    public static class ShortcutExtensions {
        public static Tweener DOFade(this AudioSource a, float endValue, float duration) =>
            DOTween.To(a, () => a.volume, v => a.volume = v, endValue, duration);

        public static Tweener DOFade(this SpriteRenderer s, float endValue, float duration) =>
            DOTween.To(s, () => s.color.a, v => s.color.a = v, endValue, duration);

        public static Tweener DOFillAmount(this Image i, float endValue, float duration) =>
            DOTween.To(i, () => i.fillAmount, v => i.fillAmount = v, endValue, duration);

        public static Tweener DOColor(this Image i, Color endValue, float duration) =>
            DOTween.Add(new Tweener<Color>(i, () => i.color, v => i.color = v, endValue, duration, Color.Lerp));

        public static Tweener DOScale(this Transform t, Vector3 endValue, float duration) =>
            DOTween.To(t, () => t.localScale, v => t.localScale = v, endValue, duration);

        public static Tweener DOScale(this Transform t, float endValue, float duration) => t.DOScale(Vector3.one * endValue, duration);

        /// <summary>
        /// snapping is ignored here; DOTween rounds the moved values to whole numbers when it is
        /// true.
        /// </summary>
        public static Tweener DOLocalMove(this Transform t, Vector3 endValue, float duration, bool snapping = false) =>
            DOTween.To(t, () => t.localPosition, v => t.localPosition = v, endValue, duration);

        public static Tweener DOOffset(this Material m, Vector2 endValue, float duration) =>
            DOTween.To(m, () => m.mainTextureOffset, v => m.mainTextureOffset = v, endValue, duration);

        public static Tweener DOTiling(this Material m, Vector2 endValue, float duration) =>
            DOTween.To(m, () => m.mainTextureScale, v => m.mainTextureScale = v, endValue, duration);

        public static int DOKill(this UnityEngine.Object target, bool complete = false) => DOTween.Stop(target, complete);
        public static int DOComplete(this UnityEngine.Object target) => DOTween.Stop(target, true);
    }

    // A tween animation set up in the scene's inspector. It holds no animation of its own: playing it
    // backwards rewinds its object to where its show animation starts, hidden.
    public class DOTweenAnimation : MonoBehaviour {
        /// <summary>
        /// DOTween's DOPlayBackwards runs the animation in reverse and leaves the object active;
        /// here it only hides the object.
        /// </summary>
        public void DOPlayBackwards() => gameObject.SetActive(false);
    }
}
