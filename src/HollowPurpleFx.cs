/*
 * Presents one purple charge-and-detonate effect on this client. Begin spawns a visual sequence
 * object at the target, remembers the caster, and schedules a music track to start shortly before
 * the fuse runs out. Detonate removes the sequence, shows the blast, and after a distance-based
 * delay applies sound, shake, a screen flash and possibly death to the local player. The static
 * current object, caster and trackPlaying flag track only one effect at a time. Coroutines run on
 * Runner.Instance; when it is null, the track is skipped and the hit is applied at once.
 */
using System.Collections;
using DunGen;
using GameNetcodeStuff;
using UnityEngine;

namespace JujutsuCompany;

public static class HollowPurpleFx
{
    /// <summary>
    /// Added to the fuse when timing the track: with a fuse of 3 the track waits 2.4 + 3 - 1 = 4.4
    /// seconds.
    /// </summary>
    public const float FormTime = 2.4f;

    private static GameObject current;
    /// <summary>
    /// Holds the caster from the most recent Begin; Clear does not reset it, so a later Detonate
    /// reads whatever Begin last stored.
    /// </summary>
    private static int currentCaster = -1;
    /// <summary>
    /// The track is used only when alternative sounds are off and the clip exists in the sound
    /// bank.
    /// </summary>
    private static bool UseTrack => !Cfg.AlternativeSounds.Value && SoundBank.Get("purple_nuke_track") != null;

    public static void Begin(Vector3 pos, Vector3 dir, int caster, float fuse)
    {
        // Destroying the previous GameObject also destroys its sequence component, whose OnDestroy
        // removes the orbs it spawned.
        if (current != null) Object.Destroy(current);
        var go = new GameObject("JJK_HollowPurple");
        go.transform.position = pos;
        current = go;
        currentCaster = caster;
        var casterPlayer = JJK.PlayerByIndex(caster);
        if (Cfg.PurpleClassicVisuals.Value)
        {
            var ps = go.AddComponent<PurpleSequence>();
            ps.Target = pos; ps.Dir = dir; ps.Caster = casterPlayer; ps.Fuse = fuse;
        }
        else
        {
            var ps = go.AddComponent<FlowingPurpleSequence>();
            ps.Target = pos; ps.Dir = dir; ps.Caster = casterPlayer; ps.Fuse = fuse;
        }
        trackPlaying = false;
        if (Runner.Instance != null)
        {
            // Cancels a still-pending track start from an earlier Begin, so a quick re-cast
            // schedules only one track.
            if (trackRoutine != null) Runner.Instance.StopCoroutine(trackRoutine);
            trackRoutine = Runner.Instance.StartCoroutine(TrackLater(Mathf.Max(0f, FormTime + fuse - 1f)));
        }
    }

    private static bool trackPlaying;
    private static Coroutine trackRoutine;

    /// <summary>
    /// Plays nothing if Detonate or Clear has already nulled or destroyed current. When the viewer
    /// is outside, the track starts at volume 0 so TrackGate can fade it in later. trackPlaying
    /// records whether the viewer was inside at the start; Impact and Hit skip their own explosion
    /// sounds while it is true.
    /// </summary>
    private static IEnumerator TrackLater(float delay)
    {
        yield return new WaitForSeconds(delay);
        trackRoutine = null;
        if (current == null || !UseTrack) yield break;
        if (Cfg.PurpleTrackVolume.Value <= 0f) yield break;
        var src = SoundBank.Play2D("purple_nuke_track", ViewerInside() ? Cfg.PurpleTrackVolume.Value : 0f);
        if (src == null) yield break;
        trackPlaying = ViewerInside();
        if (Runner.Instance != null) Runner.Instance.StartCoroutine(TrackGate(src));
    }

    private static IEnumerator TrackGate(AudioSource src)
    {
        while (src != null && src.isPlaying)
        {
            // At a rate of 2.5 per second, a full swing from volume 1 to 0 takes 0.4 seconds, so
            // entering or leaving the building fades the track instead of cutting it.
            float want = ViewerInside() ? Cfg.PurpleTrackVolume.Value * Mathf.Clamp01(Cfg.MasterVolume.Value) : 0f;
            src.volume = Mathf.MoveTowards(src.volume, want, Time.deltaTime * 2.5f);
            yield return null;
        }
    }

    /// <summary>
    /// Waits, then scales the captured starting volume linearly to zero and stops the source. For
    /// example, with v0 0.8 and over 2, the volume is 0.4 after one second. If over is 0 the loop
    /// never runs and the source stops at once.
    /// </summary>
    private static IEnumerator FadeOut(AudioSource src, float after, float over)
    {
        yield return new WaitForSeconds(after);
        float v0 = src != null ? src.volume : 0f;
        float t = 0f;
        while (src != null && t < over)
        {
            t += Time.deltaTime;
            src.volume = v0 * (1f - t / over);
            yield return null;
        }
        if (src != null) src.Stop();
    }

    /// <summary>
    /// A dead player is judged by the player they spectate; with no spectated player, the viewer
    /// counts as outside.
    /// </summary>
    private static bool ViewerInside()
    {
        var lp = JJK.Local;
        if (lp == null) return false;
        if (!lp.isPlayerDead) return lp.isInsideFactory;
        return lp.spectatedPlayerScript != null && lp.spectatedPlayerScript.isInsideFactory;
    }

    /// <summary>
    /// Gives the distance from the viewer (or the spectated player, when dead) to the nearest
    /// building entrance, or 999 when there is no local player or no entrance.
    /// </summary>
    private static float DoorDistance()
    {
        var lp = JJK.Local;
        if (lp == null) return 999f;
        Vector3 pos = lp.isPlayerDead && lp.spectatedPlayerScript != null ? lp.spectatedPlayerScript.transform.position : lp.transform.position;
        float best = 999f;
        foreach (var door in Object.FindObjectsOfType<EntranceTeleport>())
            if (door != null && door.isEntranceToBuilding) best = Mathf.Min(best, Vector3.Distance(pos, door.transform.position));
        return best;
    }

    public static void Detonate(Vector3 pos)
    {
        int caster = currentCaster;
        if (current != null) { Object.Destroy(current); current = null; }
        PurpleAftermath.Begin(Cfg.PurpleAftermath.Value);
        Charred.Watch(pos);
        if (!Cfg.PurpleClassicVisuals.Value)
        {
            FlowingPurpleSequence.Blast(pos);
            // Sets the delay before Hit, like sound travel time. Inside, it is distance / 65
            // clamped to 0.15–2.5, so 65 units gives 1 s. Outside, it is 0.25 + doorDistance / 120
            // clamped to 0.25–1.6, so a door 60 units away gives 0.75 s.
            float d0 = ViewerInside() ? Mathf.Clamp(FX.DistToLocal(pos) / 65f, 0.15f, 2.5f)
                                      : Mathf.Clamp(0.25f + DoorDistance() / 120f, 0.25f, 1.6f);
            if (Runner.Instance != null) Runner.Instance.StartCoroutine(Impact(pos, caster, d0));
            else Hit(pos, caster);
            return;
        }

        var blast = FX.Sphere(pos, 1f, FX.GlowInstance(new Color(0.85f, 0.7f, 1f), 4f, 0.9f));
        var sf = blast.AddComponent<Fader>();
        sf.Life = 1.6f; sf.ScaleFrom = 1f; sf.ScaleTo = 90f; sf.FadeAlpha = true;
        var core = FX.Sphere(pos, 1f, FX.GlowInstance(FX.Purple, 6f, 0.95f));
        var cf = core.AddComponent<Fader>();
        cf.Life = 1.1f; cf.ScaleFrom = 3f; cf.ScaleTo = 40f; cf.FadeAlpha = true;
        FX.FlashLight(pos, new Color(0.9f, 0.75f, 1f), 900000f, 120f, 2.5f);
        FX.Particles(pos, FX.Purple, 200, 40f, 0.5f, 2f, 0f, 2f, 0f, null, 1f, false, 2f);
        FX.Particles(pos, FX.White, 120, 30f, 0.3f, 1.5f, 0f, 2f, 0f, null, 1f, false, 2f);
        FX.FlashLight(pos, Color.white, 2000000f, 200f, 4f);
        // The classic path always uses the inside formula, wherever the viewer is.
        float d = Mathf.Clamp(FX.DistToLocal(pos) / 65f, 0.15f, 2.5f);
        if (Runner.Instance != null) Runner.Instance.StartCoroutine(Impact(pos, caster, d));
        else Hit(pos, caster);
    }

    private static IEnumerator Impact(Vector3 pos, int caster, float delay)
    {
        var lp = JJK.Local;
        // The distant rumble plays only when the delay is over 0.4 s (about 26 units away) and no
        // track is playing. This check reads isInsideFactory even for a dead player.
        if (lp != null && lp.isInsideFactory && delay > 0.4f && !trackPlaying)
            SoundBank.Play2D("purple_distant", 0.5f, 1.2f);
        yield return new WaitForSeconds(delay);
        Hit(pos, caster);
    }

    private static void Hit(Vector3 pos, int caster)
    {
        var lp = JJK.Local;
        // Only a living player counts as inside. A spectator gets the full impact only within 150
        // units by FX.DistToLocal; everyone else takes the outside branch.
        bool inside = lp != null && !lp.isPlayerDead && lp.isInsideFactory;
        bool spect = lp != null && lp.isPlayerDead;
        bool classic = Cfg.PurpleClassicVisuals.Value;
        if (inside || (spect && FX.DistToLocal(pos) < 150f))
        {
            if (!trackPlaying) SoundBank.Play2D("purple_explode");
            FX.Shake(ScreenShakeType.VeryStrong);
            FX.Shake(ScreenShakeType.Long);
            if (classic) PostFx.Flash(Color.white, 1f, 0.12f, 0.6f, 2f, 1f, 0.3f, 0.6f, 6f);
            else
            {
                PostFx.Flash(new Color(0.6f, 0.15f, 1f), 1f, 0.06f, 0.7f, 2.4f, 1f, 0.6f, 0.75f, 2.2f, vigColor: new Color(0.25f, 0f, 0.5f));
                if (Runner.Instance != null) Runner.Instance.StartCoroutine(Quake());
            }
        }
        else
        {
            float door = DoorDistance();
            // Attenuates the outside sound by entrance distance: 10 units or less gives 1, 150 or
            // more gives 0.3, and 80 units gives Lerp(1, 0.3, 0.5) = 0.65.
            float k = Mathf.Lerp(1f, 0.3f, Mathf.Clamp01((door - 10f) / 140f));
            if (!Cfg.AlternativeSounds.Value && SoundBank.Get("purple_outside") != null)
                SoundBank.Play2D("purple_outside", Cfg.PurpleTrackVolume.Value * k);
            else
                SoundBank.Play2D("purple_distant", k);
            if (classic)
            {
                FX.Shake(ScreenShakeType.Big);
                FX.Shake(ScreenShakeType.Long);
            }
            else if (Runner.Instance != null)
                Runner.Instance.StartCoroutine(OutsideQuake(door));
        }
        // Only a living local player who is inside is killed; the caster is spared unless
        // PurpleKillsCaster is on.
        if (inside && lp != null && ((int)lp.playerClientId != caster || Cfg.PurpleKillsCaster.Value))
        {
            var dir = (lp.transform.position - pos).normalized;
            // Bypass is set only around KillPlayer, and the finally block clears it even if the
            // call throws.
            Patches.Bypass = true;
            try { lp.KillPlayer(dir * 35f + Vector3.up * 12f, true, CauseOfDeath.Blast); }
            finally { Patches.Bypass = false; }
        }
    }

    /// <summary>
    /// Uses three tiers by entrance distance. At 90 or more there are three shakes over 0.9 s;
    /// under 30 there are nine over 2.2 s; otherwise five over 1.4 s. The times are absolute, so
    /// each wait is the gap from the previous entry.
    /// </summary>
    private static IEnumerator OutsideQuake(float door)
    {
        FX.Shake(ScreenShakeType.Long);
        if (door >= 90f)
        {
            FX.Shake(ScreenShakeType.Big);
            yield return new WaitForSeconds(0.4f);
            FX.Shake(ScreenShakeType.Small);
            yield return new WaitForSeconds(0.5f);
            FX.Shake(ScreenShakeType.Small);
            yield break;
        }
        float[] times = door < 30f
            ? new[] { 0.0f, 0.15f, 0.32f, 0.5f, 0.72f, 0.98f, 1.3f, 1.7f, 2.2f }
            : new[] { 0.0f, 0.25f, 0.55f, 0.9f, 1.4f };
        float last = 0f;
        for (int i = 0; i < times.Length; i++)
        {
            yield return new WaitForSeconds(times[i] - last);
            last = times[i];
            // In each list, the last three shakes are Big and the earlier ones VeryStrong.
            FX.Shake(i < times.Length - 3 ? ScreenShakeType.VeryStrong : ScreenShakeType.Big);
        }
    }

    /// <summary>
    /// Gives eight shakes over 2.1 s, five VeryStrong and then three Big, timed as gaps between
    /// absolute times.
    /// </summary>
    private static IEnumerator Quake()
    {
        float[] times = { 0.12f, 0.28f, 0.45f, 0.65f, 0.9f, 1.2f, 1.6f, 2.1f };
        float last = 0f;
        for (int i = 0; i < times.Length; i++)
        {
            yield return new WaitForSeconds(times[i] - last);
            last = times[i];
            FX.Shake(i < times.Length - 3 ? ScreenShakeType.VeryStrong : ScreenShakeType.Big);
        }
    }

    /// <summary>
    /// Resets the effect state and the visual leftovers: the aftermath, the HUD banner and the
    /// "purple" post effect.
    /// </summary>
    public static void Clear()
    {
        if (current != null) Object.Destroy(current);
        current = null;
        trackPlaying = false;
        PurpleAftermath.Clear();
        Hud.Banner(null, Color.white);
        PostFx.Release("purple");
    }
}
