using UnityEngine;

namespace JujutsuCompany;

/// <summary>
/// A dropped body: falls under gravity until it lands, then is attached to the ship.
/// </summary>
public class Faller : MonoBehaviour
{
    public int Owner = -1;
    public int PuppetId = -1;
    /// Downward speed, kept past the movement cap so a hard landing still reports it.
    private float fallUncapped = -7f;
    private float fallen;

    public static void Drop(GameObject go, int owner, int puppetId)
    {
        go.transform.SetParent(null, true);
        // Reuse an existing Faller so a second drop doesn't add another one.
        var f = go.GetComponent<Faller>() ?? go.AddComponent<Faller>();
        f.Owner = owner; f.PuppetId = puppetId;
    }

    /// <summary>
    /// Without a StartOfRound, every layer is hit.
    /// </summary>
    private static int Mask => StartOfRound.Instance != null
        ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;

    void Start()
    {
        // Ground up to 0.15 below the body counts as already landed. Speed is reset, so no hurt is
        // reported.
        if (Physics.Raycast(transform.position + Vector3.up * 0.3f, Vector3.down, out var h, 0.45f, Mask, QueryTriggerInteraction.Ignore))
        { transform.position = h.point; fallUncapped = 0f; Land(); }
    }

    void Update()
    {
        // Capping the step stops a frame hitch from carrying the body through the floor.
        float dt = Mathf.Min(Time.deltaTime, 0.05f);
        // Gravity is 38 per second squared; the stored speed floors at -150 while the movement
        // caps at 100. One 0.05 s step from -7 gives -8.9 and moves 0.445.
        fallUncapped = Mathf.Max(fallUncapped - 38f * dt, -150f);
        float v = -(Mathf.Max(fallUncapped, -100f)) * dt;
        var p = transform.position;
        // The ray covers this frame's step, plus the 0.3 start offset and a 0.02 margin.
        if (Physics.Raycast(p + Vector3.up * 0.3f, Vector3.down, out var h, 0.3f + v + 0.02f,
                Mask, QueryTriggerInteraction.Ignore))
        { transform.position = h.point; Land(); return; }
        transform.position = p + Vector3.down * v;
        fallen += v;
        if (fallen > 150f) { fallUncapped = 0f; Land(); }   // safety: out the bottom of the level
    }

    private void Land()
    {
        // The dust and sound play only after a fall of more than 1.5.
        if (fallen > 1.5f)
        {
            FX.Particles(transform.position + Vector3.up * 0.2f, new Color(0.35f, 0.3f, 0.25f), 16, 2f, 0.1f, 0.6f, 0f, 0.4f, 0.5f);
            SoundBank.PlayAt("puppet_hit", transform.position, 0.8f);
        }
        PuppetRegistry.AttachToShip(gameObject);
        // The pilot sees their own body land: the hurt, on the impact's scale.
        var local = JJK.Local;
        // Only the owning player hears of it, and only for impacts faster than 38, which is one
        // second of gravity from rest.
        if (local != null && (int)local.playerClientId == Owner && fallUncapped < -38f)
            PuppetTech.Current?.OnBodyLanded(PuppetId, fallUncapped);
        Destroy(this);
    }
}
