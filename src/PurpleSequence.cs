/*
 * Runs its whole timeline off one clock, t, that Update advances. Starting t at -0.8 holds the
 * blue orb in place for 0.8 s, since its progress clamps negative values to zero. It then reaches
 * the target at t = 1.0, the red orb fires at 1.05 and arrives by 1.45, and at 1.5 both become the
 * purple sphere, which grows over Fuse seconds. The component never detonates by itself; it runs
 * until its GameObject is destroyed.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace JujutsuCompany;

/// Classic visuals: a blue and a red orb fly from the caster's hand into the
/// target, merge into a purple sphere that grows and crackles until it detonates.
public class PurpleSequence : MonoBehaviour
{
    public Vector3 Target;
    public Vector3 Dir;
    public PlayerControllerB Caster;
    /// <summary>
    /// Sets how many seconds the purple sphere takes to reach full size and arc rate.
    /// </summary>
    public float Fuse = 10f;

    float t;
    GameObject blue, red, purple;
    Vector3 blueStart, redStart;
    bool redFired, formed;
    float nextArc;
    AudioSource hum;

    void Start()
    {
        t = -0.8f;
        // With no caster, both orbs start 3 units back from the target along Dir.
        blueStart = Caster != null ? Visuals.Hand(Caster) : Target - Dir * 3f;
        blue = FX.Sphere(blueStart, 0.55f, FX.Glow(FX.Blue, 3f));
        FX.AddLight(blue, FX.Blue, 9000f, 7f);
        FX.Particles(blue.transform.position, new Color(0.55f, 0.8f, 1f), 0, 3f, 0.07f, 0.6f, 60f, 1.6f, 0, blue.transform, 3f, true);
        blue.AddComponent<Spinner>().Speed = 360f;
        SoundBank.PlayAt("blue_charge", blueStart, 1f, 50f);
    }

    void Update()
    {
        t += Time.deltaTime;
        const float ClashTime = 1.5f;
        const float RedDelay = 1.05f;
        if (blue != null && !formed)
        {
            float u = Mathf.Clamp01(t / (ClashTime - 0.5f));
            // Quadratic ease-out: halfway through time (u = 0.5), the orb is 0.75 of the way.
            u = 1f - (1f - u) * (1f - u);
            blue.transform.position = Vector3.Lerp(blueStart, Target, u);
        }
        if (!redFired && t >= RedDelay)
        {
            redFired = true;
            redStart = Caster != null ? Visuals.Hand(Caster) : Target - Dir * 3f;
            red = FX.Sphere(redStart, 0.45f, FX.Glow(FX.Red, 3f));
            FX.AddLight(red, FX.Red, 9000f, 7f);
            FX.Particles(red.transform.position, FX.Red, 0, 2f, 0.06f, 0.3f, 80f, 0.2f, 0, red.transform);
            SoundBank.PlayAt("red_fire", redStart, 1f, 50f);
            if (Caster == JJK.Local) FX.Shake(ScreenShakeType.Small);
        }
        if (red != null && !formed)
        {
            // The divisor is 0.4 s, and squaring makes the red orb speed up: at t = 1.25, u = 0.5
            // and it is a quarter of the way.
            float u = Mathf.Clamp01((t - RedDelay) / (ClashTime - RedDelay - 0.05f));
            red.transform.position = Vector3.Lerp(redStart, Target, u * u);
        }
        if (!formed && t >= ClashTime)
        {
            formed = true;
            FX.Destroy(blue); FX.Destroy(red);
            purple = FX.Sphere(Target, 1.2f, FX.Glow(FX.Purple, 4f));
            FX.Sphere(Target, 1.8f, FX.Glow(new Color(0.8f, 0.5f, 1f), 1.5f, 0.25f), purple.transform).AddComponent<Spinner>().Speed = -120f;
            purple.AddComponent<Spinner>().Speed = 200f;
            FX.AddLight(purple, FX.Purple, 30000f, 25f);
            FX.Particles(Target, new Color(0.75f, 0.45f, 1f), 0, 6f, 0.12f, 0.8f, 120f, 4f, 0f, purple.transform, Fuse + 2f, true);
            FX.Shockwave(Target, FX.Purple, 9f, 0.6f, 0.5f);
            FX.FlashLight(Target, Color.white, 150000f, 30f, 0.6f);
            SoundBank.PlayAt("purple_form", Target, 1f, 90f, 1f);
            hum = SoundBank.Loop("purple_hum", purple.transform, 1f, 110f);
            FX.ShakeAt(Target, 8f, 20f);
            if (FX.DistToLocal(Target) < 12f) PostFx.Flash(FX.Purple, 0.7f, 0.02f, 0.1f, 0.8f, 1f, 0f, 0.4f, 1.5f);
        }
        if (formed && purple != null)
        {
            // g rises from 0 to 1 over Fuse seconds, starting 0.1 s after forming; the Max keeps a
            // zero Fuse from dividing by zero. With Fuse 10 at t = 6.6, g = 0.5, the scale is
            // about 2.85 and the hum pitch 1.225.
            float g = Mathf.Clamp01((t - ClashTime - 0.1f) / Mathf.Max(0.1f, Fuse));
            purple.transform.localScale = Vector3.one * Mathf.Lerp(1.2f, 4.5f, g) * (1f + Mathf.Sin(Time.time * 18f) * 0.04f * (1f + g * 3f));
            if (hum != null) hum.pitch = Mathf.Lerp(0.85f, 1.6f, g);
            if (Time.time > nextArc)
            {
                // The gap between arcs shrinks from 0.25 s to 0.04 s as g grows.
                nextArc = Time.time + Mathf.Lerp(0.25f, 0.04f, g);
                var off = Random.onUnitSphere * purple.transform.localScale.x * 0.5f;
                FX.Lightning(Target + off, Target + off + Random.onUnitSphere * (2f + 4f * g),
                    Random.value < 0.5f ? FX.Purple : new Color(0.9f, 0.8f, 1f), 0.05f, 0.2f);
                // Each arc has a 10% chance of a local shake, rising to 40% at full growth.
                if (Random.value < 0.1f + g * 0.3f)
                    FX.ShakeAt(Target, 4f + g * 6f, 10f + g * 12f, veryStrong: false);
            }
        }
    }

    void OnDestroy()
    {
        // Destroys the orbs and sphere when the sequence is destroyed, for example when
        // HollowPurpleFx replaces or detonates it.
        FX.Destroy(blue); FX.Destroy(red); FX.Destroy(purple);
    }
}
