/*
 * Draws an eight-point arcing line whose leading tip runs from one supplied point to another over
 * the given seconds, with a small orb marking the tip. The endpoints are read from the callbacks
 * every frame, so the beam follows moving bodies. It destroys itself if a callback throws, or 2 s
 * after its travel time ends.
 */
using System;
using UnityEngine;

namespace PriviTix.Ultron
{
    // Transfer beam drawn between two moving points. Visual only.
    internal sealed class UltronTransferPulse : MonoBehaviour
    {
        private Func<Vector3> from, to;
        private float start, life;
        private LineRenderer l;
        private Transform head;

        internal static UltronTransferPulse Make(Func<Vector3> a, Func<Vector3> b, float seconds)
        {
            LineRenderer lr = UltronFx.Line(8, 0.07f, UltronFx.Hot, UltronFx.Red);
            if (lr == null) return null;
            UltronTransferPulse t = lr.gameObject.AddComponent<UltronTransferPulse>();
            t.from = a;
            t.to = b;
            t.start = Time.time;
            t.life = seconds;
            t.l = lr;
            GameObject h = UltronFx.Orb(0.22f, UltronFx.Hot);
            if (h != null)
            {
                t.head = h.transform;
                t.head.SetParent(lr.transform, true);
            }
            return t;
        }

        internal float Progress { get { return Mathf.Clamp01((Time.time - start) / life); } }

        private void LateUpdate()
        {
            Vector3 a, b;
            try { a = from(); b = to(); } catch { Destroy(gameObject); return; }
            if (Time.time > start + life + 2f)
            {
                Destroy(gameObject);
                return;
            }
            const int segs = 8;
            float f = Progress;
            // Arc height is 0.18 of the distance, capped at 2.5, so a 10 m beam bulges 1.8 m. The
            // bulge peaks midway, because 4u(1-u) is 1 at u 0.5.
            Vector3 arc = Vector3.up * Mathf.Min(2.5f, (b - a).magnitude * 0.18f);
            for (int i = 0; i < segs; i++)
            {
                // Each later point trails by 0.025 of progress, so at the end the points cover u
                // 0.825 to 1, a short streak rather than a full line. The jitter grows with the
                // point's index.
                float u = Mathf.Clamp01(f - i * 0.025f);
                Vector3 p = Vector3.Lerp(a, b, u) + arc * 4f * u * (1f - u);
                if (i > 0)
                    p += new Vector3(Mathf.Sin(Time.time * 53f + i * 7f), Mathf.Sin(Time.time * 41f + i * 3f),
                        Mathf.Cos(Time.time * 47f + i * 5f)) * 0.05f * i;
                l.SetPosition(i, p);
            }
            if (head)
            {
                // Point 0 is the leading tip.
                head.position = l.GetPosition(0);
                head.localScale = Vector3.one * (0.18f + 0.06f * Mathf.Sin(Time.time * 30f));
            }
        }
    }
}
