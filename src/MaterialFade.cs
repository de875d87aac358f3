using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace JujutsuCompany;

// Fades particle materials through their "_UnlitColor" alpha and "_EmissiveColor",
// after an initial hold, and destroys the material instances when done.
public class MaterialFade : MonoBehaviour
{
    public float Hold = 0.2f;
    public float Duration = 1.5f;
    private readonly List<(Material m, Color color, Color emission)> mats = new();
    private float t;

    /// <summary>
    /// Takes ownership of the material and destroys it on teardown, so pass only instances. The
    /// colours are captured now and become the fade's starting point.
    /// </summary>
    public void Add(Material m)
    {
        var c = m.HasProperty("_UnlitColor") ? m.GetColor("_UnlitColor") : Color.white;
        var e = m.HasProperty("_EmissiveColor") ? m.GetColor("_EmissiveColor") : Color.black;
        mats.Add((m, c, e));
    }

    void Update()
    {
        t += Time.deltaTime;
        // Example: with Hold 0.3, Duration 1.4 and t 1.0, k is 0.5 and s is 0.5. The 0.01 floor
        // avoids dividing by a zero duration.
        float k = Mathf.Clamp01((t - Hold) / Mathf.Max(0.01f, Duration));
        // smoothstep
        float s = 1f - (k * k * (3f - 2f * k));
        foreach (var (m, c, e) in mats)
        {
            if (m == null) continue;
            var cc = c;
            // The unlit colour fades through its alpha only, while the emission is scaled as a
            // whole towards black.
            cc.a = c.a * s;
            m.SetColor("_UnlitColor", cc);
            m.SetColor("_EmissiveColor", e * s);
        }
    }

    /// <summary>
    /// Runs however the component goes, including when its host object is destroyed on a timer.
    /// </summary>
    void OnDestroy()
    {
        foreach (var (m, _, _) in mats)
            if (m != null) Destroy(m);
    }
}

// Fades a light's intensity to zero over the given time.
public class LightFade : MonoBehaviour
{
    private HDAdditionalLightData lightData;
    private float from, dur, t;

    public void Init(HDAdditionalLightData light, float time)
    {
        lightData = light;
        from = light.intensity;
        // The 0.05 floor avoids dividing by zero when the time is zero.
        dur = Mathf.Max(0.05f, time);
    }

    void Update()
    {
        t += Time.deltaTime;
        // After the fade ends this keeps writing zero until the component is destroyed along with
        // its object.
        if (lightData != null) lightData.SetIntensity(from * (1f - Mathf.Clamp01(t / dur)));
    }
}

/// <summary>
/// Black Flash hit-stop: the enemy's model is lifted and turned around a random axis and held
/// there for a moment, with its animator nearly frozen, then restored.
/// </summary>
public class BlackFlashHold : MonoBehaviour
{
    public float Hold = 1.0f;
    private readonly List<(Transform t, Vector3 pos, Quaternion rot)> parts = new();
    private Vector3 spinAxis, pivot;
    private float t, animSpeed = 1f;
    private bool ended;
    public EnemyAI Enemy;

    public static void Begin(EnemyAI e, float hold)
    {
        if (e == null) return;
        var existing = e.GetComponent<BlackFlashHold>();
        // Ending first restores the rest pose, so the new hold records clean positions.
        if (existing != null) existing.End();      // restart rather than stack multiple poses
        var hook = e.gameObject.AddComponent<BlackFlashHold>();
        hook.Enemy = e;
        hook.Hold = hold;
    }

    void Start()
    {
        if (Enemy == null) { Destroy(this); return; }
        // Leave the root alone — the server owns it and would just fight us.
        foreach (Transform child in Enemy.transform)
            parts.Add((child, child.localPosition, child.localRotation));

        // A random horizontal axis, not always the same one.
        spinAxis = Vector3.Cross(Vector3.up, Random.onUnitSphere).normalized;
        // If the random point is near vertical, the cross product is close to zero and cannot be
        // normalised.
        if (spinAxis.sqrMagnitude < 0.01f) spinAxis = Vector3.right;
        // Stored as a world offset and converted to local space each frame, so the enemy can turn
        // during the hold.
        pivot = WorldOps.EnemyCenter(Enemy) - Enemy.transform.position;

        if (Enemy.creatureAnimator != null)
        {
            // Saved so that End can put the animator back to its previous speed.
            animSpeed = Enemy.creatureAnimator.speed;
            Enemy.creatureAnimator.speed = 0.02f;  // hold the creature's own idle still too
        }
    }

    // Runs AFTER Animator.Update, so the animation's output gets overwritten rather
    // than writing first and being overwritten by us.
    void LateUpdate()
    {
        if (ended || Enemy == null) return;
        t += Time.deltaTime;
        // Rises to 1.1 over the first 0.35 s, with a ±0.05 buzz on top.
        float rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.35f)) * 1.1f
                   + Mathf.Sin(t * 5f) * 0.05f;                   // a little buzz, not a wobble
        // The tilt reaches 45 degrees exactly when t equals Hold.
        float angle = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / Hold)) * 45f;
        var tf = Enemy.transform;
        var localUp = tf.InverseTransformDirection(Vector3.up) * rise;
        var localSpin = Quaternion.AngleAxis(angle, tf.InverseTransformDirection(spinAxis));
        var localPivot = tf.InverseTransformVector(pivot);

        foreach (var (part, pos, rot) in parts)
        {
            if (part == null) continue;
            // The pose is rebuilt from the saved rest pose every frame, so rotation and lift never
            // accumulate.
            part.localPosition = localPivot + localSpin * (pos - localPivot) + localUp;
            part.localRotation = localSpin * rot;
        }
        if (t >= Hold) End();
    }

    public void End()
    {
        // The guard makes a second call harmless, whether from Begin restarting or from LateUpdate
        // reaching Hold.
        if (ended) return;
        ended = true;
        foreach (var (part, pos, rot) in parts)
        {
            if (part == null) continue;
            part.localPosition = pos;
            part.localRotation = rot;
        }
        if (Enemy != null && Enemy.creatureAnimator != null)
            Enemy.creatureAnimator.speed = animSpeed;
        Destroy(this);
    }

    void OnDestroy()
    {
        // restore if something Destroys us without calling End
        if (ended) return;
        foreach (var (part, pos, rot) in parts)
        {
            if (part == null) continue;
            part.localPosition = pos;
            part.localRotation = rot;
        }
    }
}

/// <summary>
/// Throws the enemy back away from where it was hit from, with a brief arc — the "struck with
/// force" part of the Black Flash.
///
/// `EnemyAI.serverPosition` is overwritten every frame while the tween runs, so the enemy is
/// not pulled back to its last synced position.
/// </summary>
public class BlackFlashKnockback : MonoBehaviour
{
    public float Distance = 5f;
    public Vector3 Dir;          // horizontal, AWAY from the hitter
    private Vector3 start, end;
    private float t;
    private const float ThrowTime = 0.45f;
    private float wait;         // waits out the hit-stop before starting
    private bool started;
    private bool agentWasOn;     // handed back to a living enemy when the throw ends

    public static void Begin(EnemyAI e, Vector3 fromPlayer)
    {
        if (e == null) return;
        var hook = e.gameObject.AddComponent<BlackFlashKnockback>();
        hook.Enemy = e;
        var away = e.transform.position - fromPlayer;
        away.y = 0;
        // If the hitter stands almost on top of the enemy there is no usable direction, so the
        // enemy goes backwards instead.
        hook.Dir = away.sqrMagnitude > 0.01f ? away.normalized : -e.transform.forward;
    }

    public EnemyAI Enemy;

    void Update()
    {
        if (Enemy == null) { Destroy(this); return; }
        // Wait for the Black Flash hold before throwing a living enemy.
        if (!started)
        {
            wait += Time.deltaTime;

            // A dead enemy is thrown at once. A living one waits 0.6 s, which covers the hold's
            // default of 1.0 only partly.
            var shouldWait = !Enemy.isEnemyDead && wait < 0.6f;
            if (shouldWait) return;
            started = true;
            // An enabled NavMeshAgent drives the transform itself and would fight the tween.
            if (Enemy.agent != null && Enemy.agent.enabled)
            { Enemy.agent.enabled = false; agentWasOn = true; }

            // Cast for the distance it ACTUALLY travels, so the arc ends at a wall
            // instead of clipping into it.
            start = Enemy.transform.position;
            var mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            float reach = Distance;
            if (Physics.SphereCast(start + Vector3.up * 0.8f, 0.4f, Dir, out var wallHit, Distance, mask, QueryTriggerInteraction.Ignore))
                reach = Mathf.Max(0f, wallHit.distance - 0.3f);   // keep it off the surface
            end = start + Dir * reach;

            // Drop the landing point onto whatever surface is under it.
            if (Physics.Raycast(end + Vector3.up * 1.5f, Vector3.down, out var floorHit, 6f, mask, QueryTriggerInteraction.Ignore))
                end = floorHit.point;
        }

        t += Time.deltaTime;
        float k = Mathf.Clamp01(t / ThrowTime);
        // Example: at k = 0.5 the enemy has covered 75% of the distance.
        float eased = 1f - (1f - k) * (1f - k);   // fast snap, slow settle — a flick, not a float
        // The arc peaks at 0.9 units at mid-flight and lands back on the path at k = 1.
        float jump = Mathf.Sin(k * Mathf.PI) * 0.9f;
        Enemy.transform.position = Vector3.Lerp(start, end, eased) + Vector3.up * jump;
        Enemy.serverPosition = Enemy.transform.position;
        if (k >= 1f)
        {
            // A living enemy gets its agent back where it landed, so it paths and moves again.
            if (agentWasOn && !Enemy.isEnemyDead) Enemy.agent.enabled = true;
            Destroy(this);
        }
    }
}

/// <summary>
/// A dark dust cloud with red embers left behind where a Black Flash landed.
/// </summary>
public static class BlackFlashAfter
{
    public static void Embers(Vector3 at)
    {
        var host = new GameObject("JJK_BlackFlashEmbers");
        host.transform.position = at;
        // larger, heavier dust — the hit has weight, the cloud has to carry it
        var ps = GlowFx.Smoke(at, CursedAura.Ink, 0.12f, 3.5f, 0, 0.8f, host.transform, 4f);
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var m = ps.main;
        m.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1.4f);   // it blooms outward on impact
        m.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4f);
        // A single burst of 45 puffs at time zero, instead of a steady stream.
        ps.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)45) });
        ps.Play();
        // and red embers, so the hit has violence rather than grey puffs
        GlowFx.Particles(at, new Color(0.9f, 0.08f, 0.06f), 40, 1.2f, 0.06f,
            3.5f, 0f, 0.8f, -0.04f, host.transform,
            4f, false, 0f, 0.5f, 0f, null, 2.5f);
        // ...and a steady trickle of darker ones
        GlowFx.Particles(at, new Color(0.5f, 0.02f, 0.03f), 0, 0.3f, 0.05f,
            2.5f, 12f, 0.9f, -0.03f, host.transform,
            2.5f, false, 0f, 0.6f, 0f, null, 2f);
        // Destroying the host also removes the ember systems parented to it.
        Object.Destroy(host, 8f);
    }
}

/// <summary>
/// Squashes an enemy flat over its lifetime after a puff of smoke and red particles, then hides
/// all of its renderers.
/// </summary>
public class MeltAway : MonoBehaviour
{
    public float Life = 1.3f;
    private float t;
    private Vector3 from;

    public static void Begin(EnemyAI e)
    {
        // A second call on the same enemy does nothing, so the puff is not doubled.
        if (e == null || e.GetComponent<MeltAway>() != null) return;
        e.gameObject.AddComponent<MeltAway>();
        // puff on death, too
        var c = WorldOps.EnemyCenter(e);
        GlowFx.Smoke(c, CursedAura.Ink, 0.5f, 1.6f, 12f, 0.6f, null, 1.2f);
        FX.Particles(c, FX.Red, 24, 1.5f, 0.06f, 1.4f, 0, 0.6f, -0.05f, null, 1f, false, 2f);
    }

    void Start() => from = transform.localScale;
    void Update()
    {
        t += Time.deltaTime;
        float k = Mathf.Clamp01(t / Life);
        // ease into it — snapping straight to flat reads as a pop
        float e = k * k;
        // Example: at k = 0.5, e is 0.25, so height is 75% and width 108.75%. At the end height is
        // 0 and width 135%.
        transform.localScale = new Vector3(from.x * (1f + 0.35f * e), from.y * (1f - e), from.z * (1f + 0.35f * e));
        if (k >= 1f)
        {
            // hide the whole creature, not just the root — a bare root call leaves
            // every child mesh rendering
            foreach (var r in GetComponentsInChildren<Renderer>()) r.enabled = false;
            // Disabling the component leaves the final scale in place and stops the renderers
            // being hidden again every frame.
            enabled = false;
        }
    }
}
