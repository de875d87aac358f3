/*
 * Animates a shockwave that grows with an ease-out curve while its rings thin and fade to zero
 * alpha over Life, and then destroys itself.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JujutsuCompany
{
    /// Anime blast shockwave: expanding rings that fade as they grow.
    public class RingBlast : MonoBehaviour
    {
        public float Life = 1f, From = 1f, To = 30f, Width = 0.6f;
        public List<LineRenderer> Lines = new List<LineRenderer>();
        public List<Material> Mats = new List<Material>();
        float t;
        void Update()
        {
            t += Time.deltaTime;
            float f = Mathf.Clamp01(t / Life);
            // For example, at f = 0.5 the ease value e is 0.875, so the scale is Lerp(1, 30,
            // 0.875) = 26.375.
            float e = 1f - (1f - f) * (1f - f) * (1f - f); // ease-out expansion
            transform.localScale = Vector3.one * Mathf.Lerp(From, To, e);
            foreach (var lr in Lines)
                if (lr != null) lr.widthMultiplier = Width * (1f - f * 0.6f) * transform.localScale.x * 0.12f;
            // fade out over the lifetime
            foreach (var m in Mats)
                if (m != null) m.SetColor("_UnlitColor", new Color(1f, 1f, 1f, 1f - f));
            if (t >= Life) Destroy(gameObject);
        }
        /// <summary>
        /// The materials in Mats are destroyed along with the blast, so they must not be shared.
        /// </summary>
        void OnDestroy() { foreach (var m in Mats) if (m != null) Destroy(m); }
    }
}
