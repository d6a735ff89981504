// Stand-in for the DOTween library (DG.Tweening): only DOAnchorPos, which moves a RectTransform's
// anchoredPosition to the end value over the duration, one step each frame of the engine loop.
using UnityEngine;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        /// <summary>A new tween on the same target replaces the one still running there.</summary>
        public static Tweener DOAnchorPos(this RectTransform target, Vector2 endValue, float duration)
        {
            Tweener tween = target.GetComponent<Tweener>();
            if (tween == null)
                tween = target.gameObject.AddComponent<Tweener>();
            tween.Play(target, endValue, duration);
            return tween;
        }
    }

    /// <summary>A running tween: moves linearly from the start value to the end value.</summary>
    public class Tweener : MonoBehaviour
    {
        private RectTransform target;
        private Vector2 from, to;
        private float duration, elapsed;

        public bool IsPlaying { get; private set; }

        public void Play(RectTransform target, Vector2 endValue, float duration)
        {
            this.target = target;
            from = target.anchoredPosition;
            to = endValue;
            this.duration = duration;
            elapsed = 0f;
            IsPlaying = true;
            if (duration <= 0f)
                Step(0f);
        }

        void Update()
        {
            if (IsPlaying)
                Step(Time.deltaTime);
        }

        private void Step(float dt)
        {
            elapsed += dt;
            if (elapsed >= duration)
            {
                target.anchoredPosition = to;
                IsPlaying = false;
            }
            else
            {
                target.anchoredPosition = Vector2.Lerp(from, to, elapsed / duration);
            }
        }
    }
}
