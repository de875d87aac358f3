/*
 * Plays a timed purple spell effect and its aftermath. FlowingPurpleSequence counts its own
 * seconds from Start: a blue orb bends from the hand to Target, a red orb charges at the hand and
 * then fires, and both spiral together until Form builds a layered mass. Churn then swells that
 * mass over Fuse seconds from HollowPurpleFx.FormTime, the same time that triggers formation. The
 * static Blast spawns a self-contained burst. PurpleAftermath.Begin sets the static Until, then
 * seeds ceiling leaks across the dungeon tiles; each leak is an AftermathLeak that reads Until for
 * its lifetime. Caster, Target, Dir and Fuse must be set before Start runs.
 */
using DunGen;
using GameNetcodeStuff;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;

namespace JujutsuCompany;

// The blue ball sweeps in from the hand along a bent path, the red ball charges at the hand and fires
// toward the target, then the two spiral together and form a growing purple mass.
public class FlowingPurpleSequence : MonoBehaviour
{
    /// <summary>
    /// Target is where the mass forms. Dir sets the fallback start point (Target - Dir * 3 when
    /// there is no Caster) and the plane that the merge spiral turns in.
    /// </summary>
    public Vector3 Target;
    public Vector3 Dir;
    public PlayerControllerB Caster;
    /// <summary>
    /// Seconds from FormTime over which the mass swells; the last of these seconds is the beam
    /// phase, and particle lifetimes in Form are Fuse + 3 so they outlast it.
    /// </summary>
    public float Fuse = 10f;

    static readonly Color Violet = new Color(0.55f, 0.12f, 1f), Lilac = new Color(0.78f, 0.45f, 1f),
        Magenta = new Color(0.9f, 0.2f, 0.85f);

    /// <summary>
    /// rays and rayDirs are parallel lists filled together in Form, so index i in one matches index
    /// i in the other.
    /// </summary>
    readonly List<LineRenderer> rays = new List<LineRenderer>();
    readonly List<Vector3> rayDirs = new List<Vector3>();
    /// <summary>
    /// Materials collected here are destroyed in OnDestroy along with the effect.
    /// </summary>
    readonly List<Material> owned = new List<Material>();
    /// <summary>
    /// Seconds since Start, summed from deltaTime; every phase threshold below compares against it.
    /// </summary>
    float t;
    GameObject blue, red, mass, gyro;
    Vector3 blueStart, redStart, blueBend;
    /// <summary>
    /// One-way latches, so each phase change happens once however many frames pass its threshold.
    /// </summary>
    bool redCharging, redFired, merging, formed;
    GameObject redCharge;
    /// <summary>
    /// Timeline in seconds: blue travels 0–1.5, red charges 1.0–1.65, red flies 1.65–1.85, and the
    /// spiral takes over at 1.85.
    /// </summary>
    const float BlueTravel = 1.5f, RedChargeAt = 1.0f, RedFireAt = 1.65f, RedTravel = 0.2f, MergeAt = 1.85f;
    float nextArc, nextBeamFlick;
    AudioSource hum;
    HDAdditionalLightData massLight;

    void Start()
    {
        // The blue ball travels from the hand to the target over 1.5s.
        blueStart = Caster != null ? Visuals.Hand(Caster) : Target - Dir * 3f;
        // It does not travel in a straight line: it bends out to a random side of its travel direction
        // and slightly upward, so it reads as sweeping in rather than approaching head-on.
        Vector3 side = Vector3.Cross(Vector3.up, Dir).normalized;
        // If Dir is parallel to up, the cross product is zero and normalizing it leaves zero, so a
        // fixed side is used instead.
        if (side.sqrMagnitude < 0.01f)
        {
            side = Vector3.right;
        }
        float blueDist = Vector3.Distance(blueStart, Target);
        // Bend point: the midpoint, pushed sideways and up. Worked example with blueDist 4: side
        // offset max(1.4, 2.2) = 2.2 and lift max(0.6, 1.0) = 1.0. Short casts fall back to the
        // 1.4 and 0.6 minimums.
        blueBend = (blueStart + Target) * 0.5f + (side * (Random.value < 0.5f ? -1f : 1f) * Mathf.Max(1.4f, blueDist * 0.55f)) + (Vector3.up * Mathf.Max(0.6f, blueDist * 0.25f));
        blue = GlowFx.Orb(blueStart, FX.Blue, 0.75f, 16000f, 10f);
        GlowFx.Trail(blue, FX.Blue, 0.6f, 0.65f);
        GlowFx.Particles(blueStart, new Color(0.5f, 0.8f, 1f), 0, 3.5f, 0.1f, 0.8f, 110f, 2.4f, 0f, blue.transform, 5f, true, 6f, 0.4f, 0.15f, new Color(0.25f, 0.45f, 1f), 2.5f);
        SoundBank.PlayAt("blue_charge", blueStart, 1f, 50f, 1f);
    }

    void Update()
    {
        t += Time.deltaTime;
        // Churn measures its clock from the same FormTime, so the swell starts at formation.
        float fire = HollowPurpleFx.FormTime; // when the two balls form the mass

        // Once merging starts, the spiral block owns the orb positions and this path stops.
        if (blue != null && !merging)
        {
            float u = Mathf.Clamp01(t / BlueTravel);
            // Cubic ease-out; for example, halfway through the time (u = 0.5) gives 1 - 0.125 =
            // 0.875 of the way.
            u = 1f - (1f - u) * (1f - u) * (1f - u); // fast start, slow arrival
            // Quadratic Bezier from the start through the side bend point to the target.
            Vector3 control = Vector3.Lerp(blueStart, blueBend, u);
            Vector3 goal = Vector3.Lerp(blueBend, Target, u);
            blue.transform.position = Vector3.Lerp(control, goal, u);
        }

        // The red ball's own charge-up runs on its own clock, not gated behind the blue ball's arrival.
        Vector3 redPos = Caster != null ? Visuals.Hand(Caster) : Target - Dir * 3f;
        if (!redCharging && t >= RedChargeAt)
        {
            redCharging = true;
            redCharge = GlowFx.Orb(redPos, FX.Red, 0.42f, 9000f, 6f);
            redCharge.transform.localScale = Vector3.one * 0.05f;
            GlowFx.Particles(redPos, new Color(1f, 0.35f, 0.2f), 0, 2.5f, 0.06f, 0.4f, 120f, 1.1f, 0f, redCharge.transform, 1f, true, 8f, 0.3f, 0.08f, FX.Red, 2.5f);
            if (Caster == JJK.Local)
            {
                FX.Shake(ScreenShakeType.Small);
            }
        }
        if (redCharge != null && !redFired)
        {
            // The charge lasts 0.65 s. Size grows with u² from 0.05 to 1, and a fast 40 Hz wobble
            // scales in with u.
            float u = Mathf.Clamp01((t - RedChargeAt) / (RedFireAt - RedChargeAt));
            redCharge.transform.position = redPos;
            redCharge.transform.localScale = Vector3.one * Mathf.Lerp(0.05f, 1f, u * u) * (1f + Mathf.Sin(Time.time * 40f) * 0.06f * u);
        }
        if (!redFired && t >= RedFireAt)
        {
            redFired = true;
            FX.Destroy(redCharge);
            redStart = redPos;
            red = GlowFx.Orb(redStart, FX.Red, 0.42f, 12000f, 8f);
            GlowFx.Trail(red, FX.Red, 0.25f, 0.45f);
            GlowFx.Particles(redStart, new Color(1f, 0.35f, 0.2f), 0, 2.5f, 0.07f, 0.35f, 140f, 0.25f, 0f, red.transform, 1.5f, false, 0f, 0.8f, 0.1f, FX.Red, 2.5f);
            GlowFx.Particles(redStart, FX.Red, 24, 6f, 0.06f, 0.3f, 0f, 0.2f, 0f, null, 1f, false, 0f, 0f, 0f, null, 2.5f);
            SoundBank.PlayAt("red_fire", redStart, 1f, 50f, 1f);
            if (Caster == JJK.Local)
            {
                FX.Shake(ScreenShakeType.Big);
            }
        }
        if (red != null && !merging)
        {
            float u = Mathf.Clamp01((t - RedFireAt) / RedTravel);
            // Eases in (u²) over 0.2 s, so it arrives at 1.85, just as merging begins. The end
            // point sits 0.8 units back from Target along -Dir.
            red.transform.position = Vector3.Lerp(redStart, Target + Dir * -0.8f, u * u);
        }

        // Formation is time-driven, not collision-driven: from MergeAt the two balls spiral around the
        // target point, tightening until they form the mass.
        if (!merging && t >= MergeAt)
        {
            merging = true;
        }
        if (merging && !formed)
        {
            // Merge progress runs from MergeAt up to 0.1 s before FormTime. The 0.05 floor avoids
            // a zero or negative span; for example, with fire = 2.5 the span is 2.4 - 1.85 = 0.55
            // s.
            float u = Mathf.Clamp01((t - MergeAt) / Mathf.Max(0.05f, (fire - 0.1f) - MergeAt));
            float radius = Mathf.Lerp(0.9f, 0.05f, u); // start a little apart, end nearly fully merged
            // Angle is in radians, since Cos and Sin take radians. The spin rate rises from 14 to
            // 40 rad/s as the radius falls from 0.9 to 0.05.
            float angle = (t - MergeAt) * Mathf.Lerp(14f, 40f, u); // tightening swirl as they converge
            Vector3 sideM = Vector3.Cross(Vector3.up, Dir).normalized;
            if (sideM.sqrMagnitude < 0.01f) { sideM = Vector3.right; }
            // upM is perpendicular to both Dir and sideM, so the offset circles in the plane
            // facing Dir.
            Vector3 upM = Vector3.Cross(Dir, sideM).normalized;
            // Blue gets +offset and red gets -offset, keeping the two orbs on opposite sides of
            // Target.
            Vector3 offset = ((sideM * Mathf.Cos(angle)) + (upM * Mathf.Sin(angle))) * radius;
            if (blue != null)
            {
                blue.transform.position = Target + offset;
            }
            if (red != null)
            {
                red.transform.position = Target - offset;
            }
        }
        // Formation triggers 0.1 s before FormTime. If FormTime is already behind t, it happens on
        // this frame.
        if (!formed && t >= fire - 0.1f)
        {
            Form();
        }
        if (formed && mass != null)
        {
            Churn();
        }
    }

    void Form()
    {
        formed = true;
        if (blue != null)
        {
            FX.Destroy(blue);
        }
        if (red != null)
        {
            FX.Destroy(red);
        }
        FX.Destroy(redCharge);

        // Everything in the mass is parented here, so Churn's localScale scales all of it and
        // OnDestroy removes it with one call.
        mass = new GameObject("JJK_HollowPurpleMass");
        mass.transform.position = Target;
        // Three spinning shells — lilac inside, violet, and a deep indigo outer shell.
        FX.Sphere(Target, 0.7f, FX.Glow(Lilac, 5f, 1f), mass.transform);
        FX.Sphere(Target, 1.3f, FX.Glow(Violet, 2.5f, 0.5f), mass.transform).AddComponent<Spinner>().Speed = 160f;
        FX.Sphere(Target, 2.1f, FX.Glow(new Color(0.4f, 0.05f, 0.8f), 1.2f, 0.18f), mass.transform).AddComponent<Spinner>().Speed = -90f;
        massLight = FX.AddLight(mass, Violet, 40000f, 28f);
        GlowFx.Particles(Target, Violet, 0, 0.05f, 5.5f, 0.4f, 30f, 0.05f, 0f, mass.transform, Fuse + 3f, false, 0f, 0f, 0f, null, 1.4f);
        GlowFx.Particles(Target, Lilac, 0, 5f, 0.12f, 1.1f, 160f, 4.5f, 0f, mass.transform, Fuse + 3f, true, 3.5f, 0.6f, 0.35f, Magenta, 2.5f);
        GlowFx.Particles(Target, new Color(0.35f, 0.1f, 0.9f), 0, 1.2f, 0.25f, 1.6f, 40f, 2.4f, 0f, mass.transform, Fuse + 3f, false, -2f, 1.2f, 0f, Lilac, 1.8f);
        // A gyroscope: three rings at different tilts, each spinning, inside a slowly turning frame.
        gyro = new GameObject("Gyro");
        gyro.transform.SetParent(mass.transform, false);
        // Ring radii are 1.9, 2.25 and 2.6. Each ring gets its own tilt and spin speed (140, 210,
        // 280), and the middle ring is magenta.
        for (int i = 0; i < 3; i++)
        {
            GameObject axis = new GameObject("RingAxis" + i);
            axis.transform.SetParent(gyro.transform, false);
            axis.transform.localRotation = Quaternion.Euler(i * 60f, i * 45f, 0f);
            Material rm = GlowFx.BeamInstance(i == 1 ? Magenta : Lilac, 3.0f);
            owned.Add(rm);
            GlowFx.Ring(axis.transform, 1.9f + i * 0.35f, 0.09f, rm, 64);
            Spinner ms = axis.AddComponent<Spinner>();
            ms.Axis = new Vector3(0f, 0f, 1f);
            ms.Speed = 140f + i * 70f;
        }
        gyro.AddComponent<Spinner>().Speed = 45f;
        // The long rays that erupt as it fills, built up front at zero length.
        for (int i = 0; i < 18; i++)
        {
            Material m = GlowFx.BeamInstance(i % 3 == 0 ? Magenta : Lilac, 3.0f);
            owned.Add(m);
            LineRenderer line = GlowFx.Line(new[] { Target, Target }, 0.2f, m, null, false);
            line.transform.SetParent(mass.transform, true);
            rays.Add(line);
            rayDirs.Add(Random.onUnitSphere);
        }

        FX.Shockwave(Target, Violet, 9f, 0.6f, 0.5f);
        FX.FlashLight(Target, Lilac, 150000f, 30f, 0.6f);
        SoundBank.PlayAt("purple_form", Target, 1f, 90f, 1f);
        hum = SoundBank.Loop("purple_hum", mass.transform, 1f, 110f, 1f);
        FX.ShakeAt(Target, 8f, 20f, true);
        // The screen flash only plays for a local view within 12 units of the mass.
        if (FX.DistToLocal(Target) < 12f)
        {
            PostFx.Flash(Violet, 0.7f, 0.02f, 0.1f, 0.8f, 1f, 0f, 0.4f, 1f, 0f, 0f, null);
        }
    }

    void Churn()
    {
        // u fills from 0 to 1 over Fuse. beam stays 0 until Fuse - 1, then ramps to 1 over the
        // last second. For example, with Fuse 10 and ct 9.5, u = 0.95 and beam = 0.5.
        float ct = t - HollowPurpleFx.FormTime; // seconds since the fire point
        float u = Mathf.Clamp01(ct / Mathf.Max(0.1f, Fuse));
        float beam = Mathf.Clamp01((ct - (Fuse - 1f)) / 1f);
        // Swells over the fuse and contracts slightly while the final second builds.
        float scale = Mathf.Lerp(1f, 3.6f, u) * (1f - beam * 0.35f) * (1f + Mathf.Sin(Time.time * 16f) * 0.04f * (1f + u * 3f));
        mass.transform.localScale = Vector3.one * scale;
        if (massLight != null)
        {
            // Light goes from 40000 to 160000 over the fill, then up to 3× that during the beam
            // phase.
            massLight.SetIntensity(Mathf.Lerp(40000f, 160000f, u) * (1f + beam * 2f));
        }
        if (hum != null)
        {
            hum.pitch = Mathf.Lerp(0.85f, 1.6f, u) + beam * 0.4f;
        }

        // Shows from 4 rays at u = 0 up to all 18 at u = 1; for example, u = 0.5 shows 4 + 7 = 11.
        int active = Mathf.Clamp(4 + Mathf.RoundToInt(u * 14f), 0, rays.Count);
        for (int i = 0; i < rays.Count; i++)
        {
            LineRenderer line = rays[i];
            if (line == null)
            {
                continue;
            }
            bool on = i < active;
            line.enabled = on;
            if (!on)
            {
                continue;
            }
            // The rays drift, rotate and pulse in length as the mass fills.
            Vector3 drift = Quaternion.AngleAxis(Time.time * (25f + i * 7f), Vector3.Cross(rayDirs[i], Vector3.up).normalized + Vector3.up * 0.3f) * rayDirs[i];
            // Length scales with the mass and pulses between 0.7 and 1.0 of its base; the inner
            // end starts at half the mass scale, so rays begin outside the core.
            float length = (2.5f + 6f * u) * scale * (0.7f + 0.3f * Mathf.Sin(Time.time * 9f + i));
            line.SetPosition(0, Target + drift * (0.5f * scale));
            line.SetPosition(1, Target + drift * length);
            line.widthMultiplier = (0.12f + 0.25f * u + 0.4f * beam) * (0.8f + 0.4f * Mathf.PerlinNoise(Time.time * 6f, i));
        }

        // The gap between arcs shrinks from 0.22 s to 0.035 s as fill or beam grows, whichever is
        // larger.
        if (Time.time > nextArc)
        {
            nextArc = Time.time + Mathf.Lerp(0.22f, 0.035f, Mathf.Max(u, beam));
            Vector3 dir = Random.onUnitSphere;
            Vector3 from = Target + dir * scale * 0.6f;
            FX.Lightning(from, from + Random.onUnitSphere * (2f + 4f * u) * (1f + beam), Random.value < 0.5f ? FX.Purple : Lilac, 0.05f, 0.2f, 1);
            if (Random.value < 0.1f + u * 0.3f)
            {
                FX.ShakeAt(Target, 4f + u * 6f, 10f + u * 12f, false);
            }
        }
        // During the last second a strong shake repeats every 0.08 s.
        if (beam > 0f && Time.time > nextBeamFlick)
        {
            nextBeamFlick = Time.time + 0.08f;
            FX.ShakeAt(Target, 10f, 30f, false);
        }

        // Sustained purple wash while the local player is alive, inside, and near the growing mass.
        PlayerControllerB me = JJK.Local;
        // The near radius grows with the mass, from 14 to 24 units.
        if (me != null && !me.isPlayerDead && me.isInsideFactory && FX.DistToLocal(Target) < 14f + 10f * u)
        {
            PostFx.Sustain("purple_near", Violet, 0.15f + 0.25f * u, 0.20f + 0.6f * u, 0f, 0.1f + 0.3f * u + 0.3f * beam, 0f, null);
        }
        else
        {
            PostFx.Release("purple_near");
        }
    }

    /// <summary>
    /// Releases the post effect here as well, so a sequence destroyed while the player is near does
    /// not leave the wash active.
    /// </summary>
    void OnDestroy()
    {
        FX.Destroy(blue);
        FX.Destroy(red);
        FX.Destroy(redCharge);
        FX.Destroy(mass);
        foreach (Material m in owned)
        {
            if (m != null)
            {
                Object.Destroy(m);
            }
        }
        PostFx.Release("purple_near");
    }

    // The erasing blast: three expanding, fading spheres, three expanding rings at mixed tilts, a burst
    // of beams, particle storms and two flash lights.
    public static void Blast(Vector3 pos)
    {
        Fader core = FX.Sphere(pos, 1f, FX.GlowInstance(new Color(0.68f, 0.3f, 1f), 3.5f, 0.95f)).AddComponent<Fader>();
        core.Life = 0.9f;
        core.ScaleFrom = 2f;
        core.ScaleTo = 45f;
        core.FadeAlpha = true;

        Fader outerBand = FX.Sphere(pos, 1f, FX.GlowInstance(Violet, 3f, 0.6f)).AddComponent<Fader>();
        outerBand.Life = 1.8f;
        outerBand.ScaleFrom = 5f;
        outerBand.ScaleTo = 120f;
        outerBand.FadeAlpha = true;
        Fader outerWash = FX.Sphere(pos, 1f, FX.GlowInstance(new Color(0.3f, 0.02f, 0.6f), 1.5f, 0.35f)).AddComponent<Fader>();
        outerWash.Life = 2.6f;
        outerWash.ScaleFrom = 8f;
        outerWash.ScaleTo = 160f;
        outerWash.FadeAlpha = true;

        for (int i = 0; i < 3; i++)
        {
            GameObject band = new GameObject("JJK_PurpleFront");
            band.transform.position = pos;
            // Ring 0 stands upright (90° pitch); the others get random tilts, and ring 2 also
            // rolls 60°.
            band.transform.rotation = Quaternion.Euler(i == 0 ? 90f : Random.Range(-35f, 35f), Random.Range(0f, 360f), i == 2 ? 60f : 0f);
            RingBlast rb = band.AddComponent<RingBlast>();
            // Ring lifetimes are 1.3, 1.65 and 2.0 s, expanding to radii of 70, 95 and 120.
            rb.Life = 1.3f + i * 0.35f;
            rb.From = 1f;
            rb.To = 70f + i * 25f;
            rb.Width = 1f;
            Material m = GlowFx.BeamInstance(i == 1 ? Magenta : Lilac, 4f);
            rb.Mats.Add(m);
            rb.Lines.Add(GlowFx.Ring(band.transform, 1f, 0.1f, m, 96));
        }

        // Beams in random directions, decaying with the ring wave.
        GameObject beams = new GameObject("JJK_PurpleBeams");
        beams.transform.position = pos;
        BeamBurst bb = beams.AddComponent<BeamBurst>();
        bb.Life = 0.9f;
        for (int i = 0; i < 28; i++)
        {
            // Colour cycle: every fourth beam is magenta, other even beams lilac, odd beams
            // violet.
            Material m = GlowFx.BeamInstance(i % 4 == 0 ? Magenta : (i % 2 == 0 ? Lilac : Violet), 4f);
            bb.Mats.Add(m);
            LineRenderer line = GlowFx.Line(new[] { pos, pos }, Random.Range(0.4f, 1.1f), m, null, false);
            line.transform.SetParent(beams.transform, true);
            // Each entry keeps its line, a random unit direction and a random value from 25 to 70
            // for BeamBurst.
            bb.Beams.Add((line, Random.onUnitSphere, Random.Range(25f, 70f)));
        }

        // Particles: main violet storm, magenta blooms, a slower dark-violet mass and a sparse lilac spray.
        GlowFx.Particles(pos, Violet, 320, 42f, 0.6f, 2.2f, 0f, 2f, 0f, null, 1f, false, 0f, 1.5f, 0.25f, Lilac, 2.5f);
        GlowFx.Particles(pos, Magenta, 160, 30f, 0.35f, 1.8f, 0f, 1.5f, 0f, null, 1f, false, 0f, 0f, 0.4f, Violet, 2.5f);
        GlowFx.Particles(pos, new Color(0.35f, 0.08f, 0.85f), 120, 12f, 2.4f, 3f, 0f, 3f, 0f, null, 1f, false, 0f, 2f, 0f, Violet, 1.5f);
        GlowFx.Particles(pos, new Color(0.85f, 0.65f, 1f), 30, 35f, 0.2f, 0.8f, 0f, 1f, 0f, null, 1f, false, 0f, 0f, 0.15f, null, 2.5f);

        FX.FlashLight(pos, Violet, 1500000f, 150f, 3f);
        FX.FlashLight(pos, Lilac, 600000f, 80f, 1.2f);
    }
}

// Aftermath of the blast: purple leaks seeded on the ceilings across the dungeon's tiles, plus a
// fading violet tint while viewing from inside.
public class PurpleAftermath : MonoBehaviour
{
    /// <summary>
    /// Static end time of the aftermath. Leak reads it when setting each node's lifetime, so Begin
    /// must set it first.
    /// </summary>
    public static float Until;
    /// <summary>
    /// Only reset here in Clear.
    /// </summary>
    public static float SpawnBlockUntil;
    /// <summary>
    /// At most one live aftermath; Begin replaces any existing one.
    /// </summary>
    static PurpleAftermath instance;
    const int MaxNodes = 650;
    float duration = 20f;
    readonly List<GameObject> nodes = new List<GameObject>();

    /// <summary>
    /// A duration of 0 or less starts no leaks. Update then finds time already up and destroys the
    /// object once there are no nodes.
    /// </summary>
    public static void Begin(float duration)
    {
        Until = Time.time + duration;
        if (instance != null)
        {
            // Destroy is deferred. The old object's OnDestroy sees that instance has already moved
            // on and leaves the new one in place.
            Object.Destroy(instance.gameObject);
        }
        instance = new GameObject("JJK_PurpleAftermath").AddComponent<PurpleAftermath>();
        instance.duration = duration;
        if (duration > 0f)
        {
            instance.StartCoroutine(instance.OpenLeaks());
        }
    }

    public static void Clear()
    {
        Until = 0f;
        SpawnBlockUntil = 0f;
        if (instance != null)
        {
            Object.Destroy(instance.gameObject);
        }
        instance = null;
        PostFx.Release("purple_after");
    }

    /// <summary>
    /// Two passes over the tiles. The first estimates the total leak count so that perScale can
    /// shrink each tile's share toward MaxNodes; the second places leaks.
    /// </summary>
    IEnumerator OpenLeaks()
    {
        Tile[] tiles;
        try
        {
            tiles = Object.FindObjectsOfType<Tile>();
        }
        catch
        {
            tiles = new Tile[0];
        }
        if (tiles.Length == 0)
        {
            yield break;
        }
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;

        float total = 0f;
        foreach (Tile t in tiles)
        {
            try
            {
                if (t != null)
                    total += LeaksFor(t.Bounds);
            }
            catch
            {
            }
        }
        // Example: an estimate of 1300 gives perScale 0.5; estimates under 650 keep the full
        // count.
        float perScale = Mathf.Min(1f, MaxNodes / Mathf.Max(1f, total));
        int done = 0;

        foreach (Tile tile in tiles)
        {
            if (tile == null)
            {
                continue;
            }
            Bounds b;
            try
            {
                b = tile.Bounds;
            }
            catch
            {
                continue;
            }
            if (b.size.x < 1f || b.size.z < 1f)
            {
                continue;
            }
            // Every tile gets at least 2, and LeaksFor draws a fresh random factor, so the final
            // count can pass MaxNodes.
            int target = Mathf.Max(2, Mathf.RoundToInt(LeaksFor(b) * perScale));
            List<Vector3> spots = new List<Vector3>();
            // Up to four probes per wanted leak; a crowded or ceiling-less tile simply ends up
            // with fewer.
            for (int tries = 0; tries < target * 4 && spots.Count < target; tries++)
            {
                // Probes stay within the middle 80% of the tile footprint, at the tile's centre
                // height.
                Vector3 probe = new Vector3(Random.Range(b.min.x + b.size.x * 0.1f, b.max.x - b.size.x * 0.1f), b.center.y, Random.Range(b.min.z + b.size.z * 0.1f, b.max.z - b.size.z * 0.1f));
                if (!NavMesh.SamplePosition(probe, out NavMeshHit hit, b.extents.y + 1f, NavMesh.AllAreas))
                {
                    continue;
                }
                Vector3 floor = hit.position;
                // The y value is clamped into the box, so this only checks that the navmesh hit's
                // horizontal position lies inside this tile.
                if (!b.Contains(new Vector3(floor.x, Mathf.Clamp(floor.y, b.min.y, b.max.y), floor.z)))
                {
                    continue;
                }
                // Casts from 1.2 above the floor and only accepts ceilings at least 1.8 above the
                // floor.
                if (!Physics.Raycast(floor + Vector3.up * 1.2f, Vector3.up, out RaycastHit ceil, Mathf.Max(2f, b.max.y - floor.y + 1.5f), mask, QueryTriggerInteraction.Ignore) || ceil.point.y < floor.y + 1.8f)
                {
                    continue; // no ceiling high enough above the floor to anchor it
                }
                bool crowded = false;
                foreach (Vector3 taken in spots)
                {
                    // sqrMagnitude 2.5 keeps leaks roughly 1.58 units apart within a tile.
                    if ((taken - ceil.point).sqrMagnitude < 2.5f)
                    {
                        crowded = true;
                        break;
                    }
                }
                if (crowded)
                {
                    continue;
                }
                spots.Add(ceil.point);
                // Only the first leak in each tile gets a light.
                nodes.Add(Leak(ceil.point, ceil.normal, spots.Count == 1, ceil.point.y - floor.y));
            }
            // Yields one frame every 12 tiles, spreading the ray and navmesh work across frames.
            if (++done % 12 == 0)
            {
                yield return null;
            }
        }
    }

    static float LeaksFor(Bounds b)
    {
        // Floor area / 22, clamped to 4–26, with ±15% jitter; for example, a 10×11 tile gives 5,
        // and small tiles still get 4.
        return Mathf.Clamp(b.size.x * b.size.z / 22f, 4f, 26f) * Random.Range(0.85f, 1.15f);
    }

    GameObject Leak(Vector3 at, Vector3 normal, bool lit, float height)
    {
        GameObject go = new GameObject("JJK_PurpleLeak");
        go.transform.SetParent(transform, true);
        // at - normal * -0.03 equals at + 0.03 * normal, which moves the leak 3 cm off the ceiling
        // along the hit normal.
        go.transform.position = at - normal * -0.03f;
        go.transform.rotation = Quaternion.LookRotation(-normal);
        AftermathLeak leak = go.AddComponent<AftermathLeak>();
        // Lifetime is the time left until Until, at least 1 s, so leaks placed late in the
        // coroutine still end close to the aftermath.
        leak.Duration = Mathf.Max(1f, Until - Time.time);
        leak.Lit = lit;
        leak.Delay = Random.Range(0f, 0.9f);
        leak.Height = height;
        return go;
    }

    /// <summary>
    /// Dead players count as inside when the player they are spectating is inside.
    /// </summary>
    static bool ViewInside()
    {
        PlayerControllerB me = JJK.Local;
        if (me == null)
        {
            return false;
        }
        if (!me.isPlayerDead)
        {
            return me.isInsideFactory;
        }
        PlayerControllerB watched = me.spectatedPlayerScript;
        return watched != null && watched.isInsideFactory; // spectators follow the watched player's location
    }

    void Update()
    {
        float left = Until - Time.time;
        // Leaks destroy themselves, so dead entries are pruned each frame. After time runs out the
        // object waits until this list is empty before destroying itself.
        nodes.RemoveAll(n => n == null);
        if (left <= 0f)
        {
            PostFx.Release("purple_after");
            if (nodes.Count == 0)
            {
                if (instance == this)
                {
                    instance = null;
                }
                Object.Destroy(gameObject);
            }
            return;
        }
        // The tint falls linearly from full strength to 0 over the given duration.
        float fade = Mathf.Clamp01(left / Mathf.Max(1f, duration));
        if (ViewInside())
        {
            // A lingering violet tint while inside.
            PostFx.Sustain("purple_after", new Color(0.62f, 0.25f, 1f), 0.28f * fade, 0.12f * fade, 0.25f * fade, 0f, 0f, new Color(0.15f, 0f, 0.3f));
        }
        else
        {
            PostFx.Release("purple_after");
        }
    }

    void OnDestroy()
    {
        PostFx.Release("purple_after");
        // The check keeps a replaced instance from clearing the reference to its successor.
        if (instance == this)
        {
            instance = null;
        }
    }
}

/// <summary>
/// One purple leak on a ceiling after the blast: after Delay a glowing streak runs down Height
/// metres (with a light when Lit), fades over its last second, and its object is destroyed once
/// Duration has passed.
/// </summary>
public class AftermathLeak : MonoBehaviour
{
    public float Duration = 20f;
    public bool Lit;
    public float Delay;
    public float Height = 3f;
    float t;
    LineRenderer drip;
    HDAdditionalLightData glow;

    void Start()
    {
        // The object looks into the ceiling, so the leak hangs down along its back.
        drip = GlowFx.Line(new[] { Vector3.zero, Vector3.zero }, 0.1f, GlowFx.BeamMat(FX.Purple, 2f), transform);
        // The light starts at intensity 0; Update raises it once the streak grows. Its range is at
        // least 3, or 1.5× the drop height.
        if (Lit) glow = FX.AddLight(gameObject, FX.Purple, 0f, Mathf.Max(3f, Height * 1.5f));
    }

    void Update()
    {
        t += Time.deltaTime;
        // The streak grows down over a second after the delay, and everything fades over the last
        // second.
        float grow = Mathf.Clamp01((t - Delay) / 1f);
        // Stays at 1 until the last second; for example, with Duration 20 and t = 19.5 it is 0.5.
        float fade = Mathf.Clamp01(Duration - t);
        // Only the far end moves, and the near end stays at the origin; the streak reaches full
        // Height one second after Delay.
        drip.SetPosition(1, Vector3.back * Height * grow);
        drip.widthMultiplier = fade;
        if (glow != null) glow.SetIntensity(600f * grow * fade);
        if (t >= Duration) Destroy(gameObject);
    }
}
