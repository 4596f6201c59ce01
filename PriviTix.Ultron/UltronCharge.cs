/*
 * Shows a red orb that tracks a supplied position every frame and swells from 0.03 to the
 * requested size over the charge time, with a fast flicker of about 12%. It destroys itself 3 s
 * after the charge ends, when the position callback is missing or throws, or when End is called.
 */
using System;
using UnityEngine;

namespace PriviTix.Ultron
{
    // Charging orb that follows a moving point and grows over its charge time. Visual only.
    internal sealed class UltronCharge : MonoBehaviour
    {
        private Func<Vector3> at;
        private float until, size;
        private Transform t;
        private float born;

        internal static UltronCharge Make(Func<Vector3> follow, float maxSize, float seconds)
        {
            GameObject go = UltronFx.Orb(0.02f, UltronFx.Red);
            if (go == null) return null;
            UltronCharge c = go.AddComponent<UltronCharge>();
            c.at = follow;
            c.until = Time.time + seconds;
            c.size = maxSize;
            c.t = go.transform;
            c.born = Time.time;
            return c;
        }

        private void LateUpdate()
        {
            if (Time.time > until + 3f || at == null)
            {
                Destroy(gameObject);
                return;
            }
            Vector3 p;
            try { p = at(); } catch { Destroy(gameObject); return; }
            t.position = p;
            // With seconds 1, half a second in gives f 0.5 and a scale halfway between 0.03 and
            // size. The 0.05 floor avoids dividing by zero when the charge time is zero.
            float f = Mathf.Clamp01((Time.time - born) / Mathf.Max(0.05f, until - born));
            t.localScale = Vector3.one * Mathf.Lerp(0.03f, size, f) * (1f + 0.12f * Mathf.Sin(Time.time * 40f));
        }

        internal void End()
        {
            if (this) Destroy(gameObject);
        }
    }
}
