using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace JujutsuCompany;

/// <summary>
/// The puppet shedding its mesh into the LIVING body it was dropped from. Both sit
/// in the same fallen pose at the same spot (the puppet is driven to exactly its
/// slumped keyframe first), so hiding one and raising the other reads as a single
/// body rising instead of a staged body flipping back on.
/// </summary>
public class WakeHandoff : MonoBehaviour
{
    /// <summary>
    /// Matches PuppetPoser's default wakeTime and the wake time passed to it.
    /// </summary>
    public const float WakeTime = 0.9f;

    private PlayerControllerB pilot;
    private PuppetPoser poser;
    private Vector3 spot;
    private bool destroyAfter;
    private bool arrived;
    private bool done;
    private float t;
    private readonly List<Renderer> hidden = new List<Renderer>();

    public static bool Begin(GameObject body, PlayerControllerB pilot, Vector3 spot, bool destroyAfter)
    {
        var poser = body.GetComponent<PuppetPoser>();
        // Inactive bodies or bodies without a poser fail without hiding the pilot.
        if (poser == null || !body.activeInHierarchy) return false;
        // Wake the puppet first; it blends into the pilot's model as it rises.
        if (!poser.WakeUp(WakeTime, pilot.thisPlayerModel)) return false;
        var old = body.GetComponent<WakeHandoff>();
        // A previous handoff ends without hiding the body and restores its renderers.
        if (old != null) old.Finish(false);
        var h = body.AddComponent<WakeHandoff>();
        h.pilot = pilot; h.poser = poser; h.spot = spot; h.destroyAfter = destroyAfter;
        // Hide the pilot's own model (renderers only) until the handoff finishes.
        foreach (var r in new Renderer[] { pilot.thisPlayerModel, pilot.thisPlayerModelLOD1, pilot.thisPlayerModelLOD2 })
        {
            // Only renderers this handoff switched off are recorded, so ones already off stay off
            // afterward.
            if (r != null && !r.forceRenderingOff) { r.forceRenderingOff = true; h.hidden.Add(r); }
        }
        return true;
    }

    void Update()
    {
        t += Time.deltaTime;
        if (pilot == null || pilot.isPlayerDead) { Finish(true); return; }
        float d = Vector3.Distance(pilot.transform.position, spot);
        // Arriving takes less than walking off, so resting between the two ends nothing.
        if (d < 0.7f) arrived = true;
        // The puppet has finished rising, or the pilot arrived and walked off, or
        // time ran out - then the body is put away.
        if (t >= WakeTime + 0.05f || (arrived && d > 1.0f) || t > 3f) Finish(true);
    }

    public void Finish(bool hideBody)
    {
        // Finish can be reached from Update, Begin and Cancel; only the first call acts.
        if (done) return;
        done = true;
        foreach (var r in hidden) if (r != null) r.forceRenderingOff = false;
        hidden.Clear();
        if (hideBody)
        {
            if (destroyAfter) FX.Destroy(gameObject);
            else gameObject.SetActive(false);
        }
        Destroy(this);
    }

    /// The pilot is calling the body back: put it away instantly, no handoff.
    public static void Cancel(GameObject body) => body?.GetComponent<WakeHandoff>()?.Finish(false);

    void OnDestroy()
    {
        // This restores the renderers if the component is destroyed without Finish, such as with
        // its body.
        foreach (var r in hidden) if (r != null) r.forceRenderingOff = false;
    }
}
