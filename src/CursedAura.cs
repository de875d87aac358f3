/*
 * Builds the blue cursed-energy visuals around enemies. Engulf measures the target with BoundsOf,
 * then hangs an aura object on it that carries a cursed flame, a rising particle layer and a
 * light. Release winds that aura down: it fades the lights through LightFade, stops the emitters
 * and hands the rest to the flame, or destroys the aura outright when it has no CursedFlame. Burst
 * is a one-shot impact: a flame burst, two particle systems whose material copies a MaterialFade
 * dims, an expanding ring and a flash. Layer and Own tune particle modules for these effects.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace JujutsuCompany;

public static class CursedAura
{
    public static readonly Color Blue = new Color(0.30f, 0.55f, 1.00f);
    public static readonly Color PaleBlue = new Color(0.55f, 0.78f, 1.00f);
    public static readonly Color Ink = new Color(0.015f, 0.015f, 0.04f);

    public static Bounds BoundsOf(Component c)
    {
        // Fallback when no renderer qualifies: a 0.6 cube centred half a metre above the pivot.
        var b = new Bounds(c.transform.position + Vector3.up * 0.5f, Vector3.one * 0.6f);
        bool found = false;
        foreach (var r in c.GetComponentsInChildren<Renderer>())
        {
            // the aura itself, particles and debris would bloat the bounds and
            // swallow the enemy
            if (r == null || !r.enabled || r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer)
                continue;
            // A squared diagonal over 900 means a renderer more than 30 units across, which can't
            // be the creature's body.
            if (r.bounds.size.sqrMagnitude > 900f) continue;
            // The first usable renderer replaces the fallback box instead of being merged into it,
            // so the default cube never widens real bounds.
            if (!found)
            {
                b = r.bounds;
                found = true;
            }
            else
            {
                b.Encapsulate(r.bounds);
            }
        }
        // Stops flat or thin bodies from producing a degenerate aura, e.g. size (2, 0.1, 1)
        // becomes (2, 0.35, 1).
        b.size = Vector3.Max(b.size, Vector3.one * 0.35f);
        return b;
    }

    public static GameObject Engulf(Component target)
    {
        var b = BoundsOf(target);
        var go = new GameObject("JJK_CursedAura");
        var follow = go.AddComponent<Follow>();
        follow.Target = target.transform;
        // The offset from pivot to bounds centre is stored, so the aura sits on the body rather
        // than at the feet.
        follow.Offset = b.center - target.transform.position;
        go.transform.position = b.center;

        Vector3 e = b.extents;
        // Worked example for 1 x 2 x 1 bounds: vol = 2 and r = 0.5 + 0.24 = 0.74, giving a layer
        // rate of 16, light intensity 1500 and light range of about 3.98.
        float vol = Mathf.Clamp(b.size.x * b.size.y * b.size.z, 0.05f, 12f);
        float r = Mathf.Clamp(Mathf.Max(b.size.x, b.size.z) * 0.5f + b.size.y * 0.12f, 0.22f, 1.6f);

        CursedFlame.Aura(go.transform, e, classic: true);
        // A glow layer, not smoke: it emits from a box half the bounds' size, rises slowly and has
        // no stretch.
        Layer(go.transform, Blue * 0.8f, smoke: false, 8f + vol * 4, 1.4f, 0.9f * r, 0.25f, e * 0.5f, 0, 0.15f, 0.8f, 0.85f);
        FX.AddLight(go, Blue, 900f + vol * 300f, 2.5f + r * 2f);
        return go;
    }

    public static void Release(GameObject aura, float time = 0.45f)
    {
        if (aura == null) return;
        // unwind the cursed-flame layers rather than killing the whole field
        var flame = aura.GetComponentInChildren<CursedFlame>();
        if (flame == null)
        {
            FX.Destroy(aura);
            return;
        }
        // Lights and emitters are wound down over the same time as the flame, so the aura fades as
        // one.
        flame.Extinguish(time, aura);
        foreach (var light in aura.GetComponentsInChildren<HDAdditionalLightData>())
            aura.AddComponent<LightFade>().Init(light, time);
        foreach (var ps in aura.GetComponentsInChildren<ParticleSystem>())
            ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }

    public static void Burst(Vector3 at, float size = 1f)
    {
        CursedFlame.Burst(at, size);
        // This object exists only to hold the fade. It is destroyed at 3.5 s, well after the 0.3 s
        // hold plus 1.4 s fade, and the fade's OnDestroy then frees the material copies.
        var fxGo = new GameObject("JJK_CursedBurstFx") { transform = { position = at } };
        var fade = fxGo.AddComponent<MaterialFade>();
        fade.Hold = 0.3f;
        fade.Duration = 1.4f;
        Own(fade, GlowFx.Particles(at, Blue, 40, 3f * size, 0.35f * size, 1.4f, 0, 0.3f * size, 0, null, 1, false, 0, 0.6f, 0, PaleBlue, 1.8f), grow: true);
        Own(fade, GlowFx.Particles(at, PaleBlue, 24, 5f * size, 0.1f, 0.9f, 0, 0.2f, 0, null, 1, false, 0, 0, 0.1f, null, 3f), grow: false);

        var ring = new GameObject("Ring");
        ring.transform.position = at;
        ring.transform.rotation = Quaternion.Euler(90, 0, 0);
        var blast = ring.AddComponent<RingBlast>();
        blast.Life = 0.9f;
        blast.From = 0.3f;
        blast.To = 4.5f * size;
        blast.Width = 0.7f;
        var m = GlowFx.BeamInstance(PaleBlue, 3f);
        blast.Mats.Add(m);
        blast.Lines.Add(GlowFx.Ring(ring.transform, 1f, 0.1f, m, 64));

        FX.FlashLight(at, Blue, 25000 * size, 9f, 1.2f);
        Object.Destroy(fxGo, 3.5f);
    }

    // Gives the burst its own material instances and hands them to the fade.
    private static void Own(MaterialFade fade, ParticleSystem ps, bool grow)
    {
        var r = ps.GetComponent<ParticleSystemRenderer>();
        if (r.sharedMaterial != null)
        {
            // instance, so fading one burst doesn't touch the shared materials
            r.sharedMaterial = new Material(r.sharedMaterial);
            fade.Add(r.sharedMaterial);
        }
        if (r.trailMaterial != null)
        {
            r.trailMaterial = new Material(r.trailMaterial);
            fade.Add(r.trailMaterial);
        }
        var sol = ps.sizeOverLifetime;
        sol.enabled = true;
        // With grow, particles swell from 0.4 to 1.1 by 40% of their life and end at 1.4.
        // Otherwise they go from 0.6 up to 1.0 at 30% and shrink to 0.2.
        sol.size = grow
            ? new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, 0.4f), new Keyframe(0.4f, 1.1f), new Keyframe(1, 1.4f)))
            : new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, 0.6f), new Keyframe(0.3f, 1.0f), new Keyframe(1, 0.2f)));
        if (grow)
        {
            // and damp them once they've reached full size — at rest the burst
            // shouldn't keep fidgeting
            var lv = ps.limitVelocityOverLifetime;
            lv.enabled = true;
            // A speed limit of 0.6 with dampening 0.08 makes fast particles settle instead of
            // halting abruptly.
            lv.limit = 0.6f;
            lv.dampen = 0.08f;
        }
    }

    // a cloud at the parent's position that rises and thins; smoke uses the
    // smoke material instead of the glow one
    private static ParticleSystem Layer(Transform parent, Color c, bool smoke, float rate, float life, float size, float rise, Vector3 ext, float stretch, float noise, float emission, float alpha = 0.85f)
    {
        // always start stopped, so the modules below are set before anything emits
        var ps = GlowFx.Particles(parent.position, c, 0, 0.05f, size, life, rate, 0.1f, 0f, parent, 999f, false, 0, noise, 0f, null, emission);
        // Clearing here also drops anything emitted before the modules were set.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var r = ps.GetComponent<ParticleSystemRenderer>();
        if (smoke) r.sharedMaterial = GlowFx.SmokeMat(c, alpha);
        // VelocityScale is in world units per second, so it is kept small
        // or it smears out over the whole aura
        if (stretch > 0)
        {
            r.renderMode = ParticleSystemRenderMode.Stretch;
            // For example, stretch 2 gives a velocity scale of 0.2 and a length scale of 2.
            r.velocityScale = 0.1f * stretch;
            r.lengthScale = 1f + stretch * 0.5f;
        }

        var main = ps.main;
        main.startSpeed = 0;
        // staggered rather than synced, so the field never blinks between waves
        main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
        main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // Steady state is about rate times life; 40% headroom plus 10 covers spikes. For example,
        // rate 16 and life 1.4 give ceil(31.36) + 10 = 42.
        main.maxParticles = Mathf.CeilToInt(rate * life * 1.4f) + 10;

        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        // ext holds half-extents, so it is doubled to get the full box size.
        shape.scale = ext * 2f;

        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.World;
        // For example, rise 0.25 drifts each particle upward at between 0.15 and 0.3 units per
        // second.
        vel.y = new ParticleSystem.MinMaxCurve(rise * 0.6f, rise * 1.2f);

        var sol = ps.sizeOverLifetime;
        sol.enabled = true;
        // Each particle springs from zero to full size by 35% of its life, then shrinks back to
        // nothing, so particles never pop in or out.
        sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0, 0, 0, 3f), new Keyframe(0.35f, 1f), new Keyframe(1, 0, -1.5f, 0)));

        // Emission resumes only now that every module is configured.
        ps.Play();
        return ps;
    }
}
