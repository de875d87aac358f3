/*
 * Tracks which players have Infinity on, keyed by player client index, along with the effect
 * object, looping hum and screen tint created for each. Set builds or tears these down and does
 * nothing if the state already matches. Validate turns off entries whose players are gone, dead or
 * no longer controlled. Ripple throttles and broadcasts a deflection effect aimed at the given or
 * nearest enemy.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace JujutsuCompany
{
    public static class InfinityRegistry
    {
        static readonly Dictionary<int, GameObject> active = new Dictionary<int, GameObject>();
        static readonly Dictionary<int, float> lastRipple = new Dictionary<int, float>();
        /// <summary>
        /// Stores each hum's base volume (0.25 for the local player, 0.45 for others) apart from
        /// the source, so ApplyHumVolume multiplies config values onto the base instead of
        /// compounding them.
        /// </summary>
        static readonly Dictionary<int, (AudioSource s, float vol)> hums = new Dictionary<int, (AudioSource, float)>();

        public static void ApplyHumVolume()
        {
            // A base of 0.45 with hum 0.5 and master 0.8 gives 0.18, clamped into 0..1.
            foreach (var kv in hums)
                if (kv.Value.s != null) kv.Value.s.volume = Mathf.Clamp01(kv.Value.vol * Cfg.InfinityHumVolume.Value * Cfg.MasterVolume.Value);
        }

        public static IEnumerable<int> Active => active.Keys;
        /// <summary>
        /// A dead player counts as inactive even while an entry remains.
        /// </summary>
        public static bool IsActive(PlayerControllerB p) => p != null && !p.isPlayerDead && active.ContainsKey((int)p.playerClientId);

        public static void Set(int idx, bool on)
        {
            var player = JJK.PlayerByIndex(idx);
            if (on)
            {
                if (active.ContainsKey(idx) || player == null) return;
                var go = new GameObject("JJK_Infinity");
                go.transform.SetParent(player.transform, false);
                go.transform.localPosition = Vector3.up * 1.0f;
                // The local player gets no sphere or particles, a dimmer light and a quieter hum,
                // and a flash and sustained screen tint instead.
                bool local = player == JJK.Local;
                if (!local)
                {
                    var radome = FX.Sphere(go.transform.position, 2.4f, FX.Glow(FX.Blue, 0.6f, 0.07f), go.transform);
                    radome.AddComponent<Spinner>().Speed = 25f;
                    FX.Particles(go.transform.position, new Color(0.65f, 0.85f, 1f), 0, 0.3f, 0.04f, 1.6f, 14, 1.3f, 0, go.transform, 5);
                }
                FX.AddLight(go, FX.Blue, local ? 300f : 1200f, 4f);
                var s = SoundBank.Loop("infinity_loop", go.transform, (local ? 0.25f : 0.45f) * Cfg.InfinityHumVolume.Value, 14f, 1f);
                // A hum is recorded only if one was created.
                if (s != null) hums[idx] = (s, local ? 0.25f : 0.45f);
                active[idx] = go;
                SoundBank.PlayAt("infinity_on", player.transform.position + Vector3.up, 1f, 30);
                if (local)
                {
                    PostFx.Flash(FX.Blue, 0.4f, 0.03f, 0.05f, 0.5f, 0.8f, 0f, 0.2f, 0f, 0f, 0f, null);
                    PostFx.Sustain("infinity", new Color(0.85f, 0.93f, 1f), 0.25f, 0.18f, 0.18f, 0f, 0f, new Color(0.05f, 0.15f, 0.4f));
                }
            }
            else
            {
                if (!active.TryGetValue(idx, out var go)) return;
                FX.Destroy(go);
                active.Remove(idx);
                hums.Remove(idx);
                if (player != null) SoundBank.PlayAt("infinity_off", player.transform.position + Vector3.up, 0.8f, 25);
                if (player == JJK.Local) PostFx.Release("infinity");
            }
        }

        public static void Ripple(PlayerControllerB me, EnemyAI e)
            => Ripple(me, e != null ? WorldOps.EnemyCenter(e) : Vector3.zero);
        public static void Ripple(PlayerControllerB me, Vector3 from)
        {
            int idx = (int)me.playerClientId;
            // Allows at most one ripple per player every 0.25 s.
            if (lastRipple.TryGetValue(idx, out var t) && Time.time - t < 0.25f) return;
            lastRipple[idx] = Time.time;
            var origin = me.transform.position + Vector3.up * 1.1f;
            // Vector3.zero means no source. The nearest non-ally enemy within 5 units of the chest
            // point is used; otherwise the ripple points 1.3 units ahead along the player's
            // facing.
            if (from == Vector3.zero)
            {
                float best = 5f;
                foreach (var e in WorldOps.AliveEnemies())
                {
                    float d = Vector3.Distance(WorldOps.EnemyCenter(e), origin);
                    if (d < best && !AllyRegistry.IsAlly(e)) { best = d; from = WorldOps.EnemyCenter(e); }
                }
            }
            var toV = from == Vector3.zero ? me.transform.forward * 1.3f : from - origin;
            var dir = toV.normalized;
            // Vertical tilt is clamped to -0.3..0.55 and then raised by 0.16, so (0.6, -0.8, 0)
            // becomes (0.6, -0.14, 0) before renormalising.
            dir.y = Mathf.Clamp(dir.y, -0.3f, 0.55f) + 0.16f;
            dir.Normalize();
            origin += Vector3.up * 0.12f;
            // Size is the source distance minus 0.35, kept within 1.15..4.5; the forward fallback
            // of 1.3 gives 0.95, which is raised to 1.15.
            float radius = Mathf.Clamp(toV.magnitude - 0.35f, 1.15f, 4.5f);
            Net.Fx(w => { w.Write((byte)FxOp.InfinityRipple); w.WriteV3(origin); w.WriteV3(dir); w.Write(radius); w.Write(idx); });
        }

        public static void Clear()
        {
            foreach (var go in active.Values) FX.Destroy(go);
            active.Clear();
            PostFx.Release("infinity");
        }

        public static void Validate()
        {
            // Indices are collected first because Set removes them from active, which cannot
            // happen while active is being enumerated.
            List<int> dead = null;
            foreach (var idx in active.Keys)
            {
                var pl = JJK.PlayerByIndex(idx);
                if (pl == null || pl.isPlayerDead || !pl.isPlayerControlled)
                    (dead ?? (dead = new List<int>())).Add(idx);
            }
            if (dead != null) foreach (var idx in dead) Set(idx, false);
        }
    }
}
