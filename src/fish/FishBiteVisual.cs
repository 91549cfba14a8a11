/*
 * Plays a 0.34-second lunge on the attached transform: Play starts or restarts the timer, Update
 * stretches z and narrows x and y along a sine curve, then restores the captured base scale once
 * the time is up.
 */
using UnityEngine;

namespace FishVsHunters.fish
{
    internal sealed class FishBiteVisual : MonoBehaviour
    {
        private float _startedAt = -1f;
        private Vector3 _baseScale;
        private const float Duration = 0.34f;

        public void Play()
        {
            // The base scale is captured only when idle, so a restart in the middle of a lunge
            // does not record an already deformed scale as the base.
            if (_startedAt < 0f)
                _baseScale = transform.localScale;
            _startedAt = Time.time;
        }

        private void Update()
        {
            if (_startedAt < 0f) return;
            float t = (Time.time - _startedAt) / Duration;
            if (t >= 1f)
            {
                transform.localScale = _baseScale;
                _startedAt = -1f;
                return;
            }
            // quick snap forward then settle: scale.z elongates (snout stabs), y squashes slightly
            float push = Mathf.Sin(t * Mathf.PI);
            // At t = 0.5 push is 1, so x and y reach 0.82 of their base and z reaches 1.32; at t =
            // 0 and t = 1 the sine is 0 and the scale equals the base.
            transform.localScale = new Vector3(
                _baseScale.x * (1f - 0.18f * push),
                _baseScale.y * (1f - 0.18f * push),
                _baseScale.z * (1f + 0.32f * push));
        }

        private void OnDisable()
        {
            if (_startedAt >= 0f)
                transform.localScale = _baseScale;
        }
    }
}
