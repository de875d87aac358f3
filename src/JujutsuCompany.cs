/*
 * Holds a player's inventory aside while their body is elsewhere, and also freezes targeted
 * coil-heads, filters puppet pilots' voices and registers key bindings and config menu entries.
 * BodyStash keeps one snapshot per player index in a static dictionary. StashAll, Restore and
 * ReleaseAll only write opcode records through Net.Fx. OnStash, OnUnstash and OnRelease apply the
 * changes to that dictionary and to the game objects, and Tick keeps stashed items parented and
 * drops those of players who are gone. CoilWatch holds a SpringManAI still through reflected
 * private members, and PuppetVoice re-checks its filter chains every half second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using LethalCompanyInputUtils.Api;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace JujutsuCompany;

public static class BodyStash
{
    /// <summary>
    /// Snapshot of one player's inventory at stash time; Slots keeps its original indexes so
    /// OnUnstash can put each item back into the same slot.
    /// </summary>
    private class Saved
    {
        public GrabbableObject[] Slots = new GrabbableObject[0];
        public GrabbableObject Only;
        public GrabbableObject Held;
        public int Current;
        public float Weight;
        public bool Helmet;

        /// <summary>
        /// Non-null slot items in slot order, then the only-slot item; for example Slots {a, null,
        /// b} with Only c yields a, b, c. Duplicates are not filtered out.
        /// </summary>
        public IEnumerable<GrabbableObject> Items
        {
            get
            {
                foreach (var it in Slots)
                {
                    if (it != null)
                        yield return it;
                }
                if (Only != null)
                    yield return Only;
            }
        }
    }

    /// <summary>
    /// At most one snapshot per owner index; OnStash overwrites an existing entry for the same
    /// owner without dropping or restoring the items it held.
    /// </summary>
    private static readonly Dictionary<int, Saved> saved = new Dictionary<int, Saved>();

    /// <summary>
    /// Private game methods fetched once by reflection; either may be null, and the call sites use
    /// ?. so a missing method simply skips that step.
    /// </summary>
    private static readonly MethodInfo switchSlot = AccessTools.Method(
        typeof(PlayerControllerB),
        "SwitchToItemSlot"
    );
    private static readonly MethodInfo specialGrab = AccessTools.Method(
        typeof(PlayerControllerB),
        "SetSpecialGrabAnimationBool"
    );

    /// <summary>
    /// True only when a snapshot exists and yields at least one item, so a stash taken of an empty
    /// inventory reports false.
    /// </summary>
    public static bool HasAny(int owner) =>
        saved.TryGetValue(owner, out var s)
        && s.Items.Any(i => i != null);

    /// <summary>
    /// Resolves a network object id to the item on that object or its children, or null when no
    /// object is found.
    /// </summary>
    public static GrabbableObject FindItem(ulong id)
    {
        NetworkObject no = Net.FindNetObj(id);
        return no == null ? null : no.GetComponentInChildren<GrabbableObject>();
    }

    /// <summary>
    /// Reads every value up front, then writes a record whose fields follow OnStash's parameters in
    /// order: owner, current slot, weight, helmet flag, slot count, one presence flag plus id per
    /// slot, then the same for the only slot. Nothing is written unless BodyInventory.Carrying is
    /// true.
    /// </summary>
    public static void StashAll(PlayerControllerB me)
    {
        if (!BodyInventory.Carrying(me))
            return;
        int owner = (int)me.playerClientId;
        GrabbableObject[] slots = me.ItemSlots ?? new GrabbableObject[0];
        int cur = me.currentItemSlot;
        float weight = me.carryWeight;
        bool helmet =
            me.helmetLight != null
            && me.helmetLight.enabled;
        GrabbableObject only = me.ItemOnlySlot;
        Net.Fx(w =>
        {
            w.Write((byte)FxOp.BodyStash);
            w.Write(owner);
            w.Write(cur);
            w.Write(weight);
            w.Write(helmet);
            w.Write(slots.Length);
            foreach (var it in slots)
            {
                // A slot whose item has no NetworkObject is written as empty, so the reader still
                // gets exactly one flag per slot and the count stays aligned.
                bool has = it != null && it.NetworkObject != null;
                w.Write(has);
                if (has)
                    w.Write(it.NetworkObjectId);
            }
            bool hasOnly = only != null && only.NetworkObject != null;
            w.Write(hasOnly);
            if (hasOnly)
                w.Write(only.NetworkObjectId);
        });
    }

    /// <summary>
    /// Writes an unstash record carrying only the owner, and only when this client already holds a
    /// snapshot for that player.
    /// </summary>
    public static void Restore(PlayerControllerB me)
    {
        int owner = (int)me.playerClientId;
        if (!saved.ContainsKey(owner))
            return;
        Net.Fx(w =>
        {
            w.Write((byte)FxOp.BodyUnstash);
            w.Write(owner);
        });
    }

    /// <summary>
    /// Same guard as Restore, but the record also carries the position where the items should fall.
    /// </summary>
    public static void ReleaseAll(int owner, Vector3 at)
    {
        if (!saved.ContainsKey(owner))
            return;
        Net.Fx(w =>
        {
            w.Write((byte)FxOp.BodyRelease);
            w.Write(owner);
            w.WriteV3(at);
        });
    }

    /// <summary>
    /// Replaces the snapshot, empties the player's slots (and the HUD icons for the local player),
    /// parents every stashed item to the body anchor, hides all but the held one, then resets
    /// holding, weight and helmet-light state.
    /// </summary>
    public static void OnStash(
        int owner,
        int current,
        float weight,
        bool helmet,
        GrabbableObject[] slots,
        GrabbableObject only
    )
    {
        PlayerControllerB p = JJK.PlayerByIndex(owner);
        if (p == null)
            return;
        bool local = p == JJK.Local;
        Saved s = new Saved
        {
            Slots = slots,
            Only = only,
            Current = current,
            Weight = weight,
            Helmet = helmet,
            Held = p.currentlyHeldObjectServer,
        };
        saved[owner] = s;
        // Anchor can be null when no body transform is registered; items then get a null parent
        // until Tick finds an anchor.
        Transform anchor = Anchor(owner);
        if (p.ItemSlots != null)
        {
            for (int i = 0; i < p.ItemSlots.Length; i++)
            {
                p.ItemSlots[i] = null;
                if (local)
                    SetIcon(i, null);
            }
        }
        p.ItemOnlySlot = null;
        if (local)
            SetIcon(50, null);
        foreach (var it in s.Items)
        {
            it.parentObject = anchor;
            // The held item keeps its meshes and pocket flag; only the other items are pocketed
            // and hidden.
            if (it != s.Held)
            {
                it.isPocketed = true;
                try
                {
                    it.EnableItemMeshes(false);
                }
                catch { }
            }
        }
        // Clears the special grab flag for the held item and cancels the holding pose; any
        // exception is swallowed so the state reset below still runs.
        try
        {
            if (s.Held != null)
                specialGrab?.Invoke(p, new object[] { false, s.Held });
            if (p.isHoldingObject)
                p.playerBodyAnimator.SetBool("cancelHolding", true);
        }
        catch { }
        p.isHoldingObject = false;
        p.activatingItem = false;
        p.twoHanded = false;
        p.twoHandedAnimation = false;
        // 1 is the empty baseline this code uses; OnUnstash adds the saved weight back relative to
        // it.
        p.carryWeight = 1f;
        p.currentlyHeldObjectServer = null;
        if (p.helmetLight != null)
            p.helmetLight.enabled = false;
        // Remote players stop here; currentlyHeldObject, the HUD and the weight event are only
        // touched for the local player.
        if (!local)
            return;
        p.currentlyHeldObject = null;
        try
        {
            HUDManager h = HUDManager.Instance;
            if (h != null)
            {
                if (h.holdingTwoHandedItem != null)
                    h.holdingTwoHandedItem.enabled = false;
                h.ClearControlTips();
            }
            StartOfRound.Instance.SendChangedWeightEvent();
        }
        catch { }
        RefreshSlotMods();
    }

    /// <summary>
    /// The snapshot is removed before the player lookup, so a second unstash for the same owner
    /// does nothing even if this one bails out.
    /// </summary>
    public static void OnUnstash(int owner)
    {
        if (!saved.TryGetValue(owner, out var s))
            return;
        saved.Remove(owner);
        PlayerControllerB p = JJK.PlayerByIndex(owner);
        if (p == null)
            return;
        bool local = p == JJK.Local;
        // The local player's items go to the local holder, everyone else's to the server holder.
        Transform anchor = local ? p.localItemHolder : p.serverItemHolder;
        List<GrabbableObject> leftover = new List<GrabbableObject>();
        for (int i = 0; i < s.Slots.Length; i++)
        {
            GrabbableObject it = s.Slots[i];
            if (it == null)
                continue;
            // An item goes back only if its original slot still exists and is empty; otherwise it
            // is dropped. Example: a shovel stashed from slot 2 while a key was picked up into
            // slot 2 ends up in leftover.
            if (p.ItemSlots != null && i < p.ItemSlots.Length && p.ItemSlots[i] == null)
                p.ItemSlots[i] = it;
            else
            {
                leftover.Add(it);
                continue;
            }
            Pocket(it, p, anchor);
            if (local)
                SetIcon(i, it);
        }
        // The only-slot item follows the same rule: restored if the only slot is free, otherwise
        // dropped.
        if (s.Only != null)
        {
            if (p.ItemOnlySlot == null)
            {
                p.ItemOnlySlot = s.Only;
                Pocket(s.Only, p, anchor);
                if (local)
                    SetIcon(50, s.Only);
            }
            else
                leftover.Add(s.Only);
        }
        // The hand is cleared before the saved slot index is reapplied through the game's own
        // switch method; a failure there is only logged.
        p.currentlyHeldObjectServer = null;
        p.isHoldingObject = false;
        try
        {
            switchSlot?.Invoke(p, new object[] { s.Current, null });
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning(
                "Restoring the selected slot failed: " + (e.InnerException ?? e).Message
            );
        }
        // The stashed weight comes back on top of what was picked up while stashed, less the
        // stashed items that drop because their slot was taken.
        p.carryWeight += s.Weight - 1f;
        // Each dropped item subtracts its weight above the baseline, clamped to 0..10. Example:
        // current 1.1, saved 1.3, one 1.2 item dropped gives 1.1 + 0.3 − 0.2 = 1.2.
        foreach (var it in leftover)
            p.carryWeight -= Mathf.Clamp(it.itemProperties.weight - 1f, 0f, 10f);
        if (p.helmetLight != null)
            p.helmetLight.enabled = s.Helmet;
        if (local)
        {
            try
            {
                StartOfRound.Instance.SendChangedWeightEvent();
            }
            catch { }
            RefreshSlotMods();
        }
        // Leftover items fall at the player's current position, not at the body.
        if (leftover.Count > 0)
            Drop(leftover, p.transform.position);
    }

    /// <summary>
    /// Drops every stashed item at the given point and forgets the snapshot, without touching the
    /// player's slots.
    /// </summary>
    public static void OnRelease(int owner, Vector3 at)
    {
        if (!saved.TryGetValue(owner, out var s))
            return;
        saved.Remove(owner);
        Drop(s.Items.ToList(), at);
    }

    /// <summary>
    /// Marks the item as held and pocketed by p under the given holder and hides it; mesh errors
    /// are ignored.
    /// </summary>
    private static void Pocket(GrabbableObject it, PlayerControllerB p, Transform holder)
    {
        it.parentObject = holder;
        it.playerHeldBy = p;
        it.isHeld = true;
        it.isPocketed = true;
        try
        {
            it.EnableItemMeshes(false);
        }
        catch { }
    }

    /// <summary>
    /// For each non-null item, lets a holder discard it, then resets every held flag by hand, shows
    /// it, enables physics and places it 0.6 above the point with up to 0.25 of random scatter
    /// before asking it to fall.
    /// </summary>
    private static void Drop(List<GrabbableObject> items, Vector3 at)
    {
        foreach (var it in items)
        {
            if (it == null)
                continue;
            try
            {
                // DiscardItem only runs when a holder is set, and its failure is ignored because
                // the following lines reset the same flags directly.
                if (it.playerHeldBy != null)
                    it.DiscardItem();
            }
            catch { }
            it.parentObject = null;
            it.isHeld = false;
            it.isPocketed = false;
            it.playerHeldBy = null;
            it.heldByPlayerOnServer = false;
            it.grabbable = true;
            it.EnableItemMeshes(true);
            it.EnablePhysics(true);
            it.transform.position = at + Vector3.up * 0.6f + UnityEngine.Random.insideUnitSphere * 0.25f;
            try
            {
                it.FallToGround(false, false, default(Vector3));
            }
            catch { }
        }
    }

    /// <summary>
    /// Prefers the Hand transform of a BodyAnchor on the body, falls back to the body itself, and
    /// returns null when no body is registered.
    /// </summary>
    private static Transform Anchor(int owner)
    {
        Transform t = PuppetRegistry.BodyTransform(owner, -1);
        if (t == null)
            return null;
        BodyAnchor a = t.GetComponent<BodyAnchor>();
        return a != null && a.Hand != null ? a.Hand : t;
    }

    /// <summary>
    /// Slot 50 selects the only-slot icon; any other index outside itemSlotIcons does nothing. A
    /// null item, or one without properties, hides the icon.
    /// </summary>
    private static void SetIcon(int slot, GrabbableObject it)
    {
        HUDManager h = HUDManager.Instance;
        if (h == null)
            return;
        UnityEngine.UI.Image img =
            slot == 50 ? h.itemOnlySlotIcon
            : h.itemSlotIcons != null && slot >= 0 && slot < h.itemSlotIcons.Length
                ? h.itemSlotIcons[slot]
            : null;
        if (img == null)
            return;
        if (it != null && it.itemProperties != null)
        {
            img.sprite = it.itemProperties.itemIcon;
            img.enabled = true;
        }
        else
            img.enabled = false;
    }

    /// <summary>
    /// Looks up a HUD patcher type by name and calls its static UpdateUI when it exists; if the
    /// type is absent or anything throws, nothing happens.
    /// </summary>
    private static void RefreshSlotMods()
    {
        try
        {
            Type t = AccessTools.TypeByName("ReservedItemSlotCore.Patches.HUDPatcher");
            if (t != null)
                AccessTools.Method(t, "UpdateUI")?.Invoke(null, null);
        }
        catch { }
    }

    /// <summary>
    /// Puts any stashed item whose parentObject no longer points at its owner's anchor back onto
    /// it. A player who is neither controlled nor dead loses the snapshot, and the items are
    /// dropped.
    /// </summary>
    public static void Tick()
    {
        if (saved.Count == 0)
            return;
        List<int> gone = null;
        foreach (var e in saved)
        {
            PlayerControllerB p = JJK.PlayerByIndex(e.Key);
            if (p == null || (!p.isPlayerControlled && !p.isPlayerDead))
            {
                // Removals are collected and applied after the loop because the dictionary cannot
                // change while it is being enumerated.
                gone ??= new List<int>();
                gone.Add(e.Key);
                continue;
            }
            Transform anchor = Anchor(e.Key);
            if (anchor == null)
                continue;
            foreach (var it in e.Value.Items)
            {
                if (it != null && it.parentObject != anchor)
                    it.parentObject = anchor;
            }
        }
        if (gone != null)
            foreach (int k in gone)
            {
                var s = saved[k];
                saved.Remove(k);
                Vector3? at = PuppetRegistry.VesselPosition(k);
                // Without a vessel position the items drop at the world origin.
                Drop(s.Items.ToList(), at ?? Vector3.zero);
            }
    }

    /// <summary>
    /// Forgets every snapshot without dropping or restoring any item.
    /// </summary>
    public static void Clear() => saved.Clear();
}

/// <summary>
/// Optional component on a body transform; when Hand is set, BodyStash parents stashed items there
/// instead of to the body root.
/// </summary>
public class BodyAnchor : MonoBehaviour
{
    public Transform Hand;
}

public static class CoilWatch
{
    /// <summary>
    /// Private SpringManAI members reached by reflection; each may be null, and its step is then
    /// skipped.
    /// </summary>
    private static readonly FieldInfo stopping = AccessTools.Field(
        typeof(SpringManAI),
        "stoppingMovement"
    );
    private static readonly FieldInfo hasStopped = AccessTools.Field(
        typeof(SpringManAI),
        "hasStopped"
    );
    private static readonly FieldInfo animSpeed = AccessTools.Field(
        typeof(SpringManAI),
        "currentAnimSpeed"
    );
    private static readonly MethodInfo springAnim = AccessTools.Method(
        typeof(SpringManAI),
        "DoSpringAnimation"
    );

    /// <summary>
    /// True when any registered puppet view is assigned to this enemy's network id and has a root;
    /// null or dead enemies never count.
    /// </summary>
    public static bool IsWatched(EnemyAI e)
    {
        if (e == null || e.isEnemyDead)
            return false;
        ulong id = e.NetworkObjectId;
        foreach (PuppetView pv in PuppetRegistry.All)
        {
            if (pv.AssignedTo == id && pv.Root != null)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true only when an exception was caught and logged; false means the hold was applied.
    /// The agent is stopped only on the owner with an enabled agent, while the stop flags,
    /// animation speed and walk-speed parameter are set on every client.
    /// </summary>
    public static bool Freeze(SpringManAI s)
    {
        try
        {
            if (s.IsOwner
                && s.agent != null
                && s.agent.enabled
            )
            {
                s.agent.speed = 0f;
                if (s.agent.isOnNavMesh)
                {
                    s.agent.velocity = Vector3.zero;
                    s.agent.ResetPath();
                }
                s.movingTowardsTargetPlayer = false;
                s.moveTowardsDestination = false;
            }
            // The flags are written only while false, so DoSpringAnimation(false) runs once, on
            // the transition of hasStopped from false to true, not on every call.
            if (stopping != null && !(bool)stopping.GetValue(s))
                stopping.SetValue(s, true);
            if (hasStopped != null && !(bool)hasStopped.GetValue(s))
            {
                hasStopped.SetValue(s, true);
                try
                {
                    springAnim?.Invoke(s, new object[] { false });
                }
                catch { }
            }
            animSpeed?.SetValue(s, 0f);
            if (s.creatureAnimator != null)
                s.creatureAnimator.SetFloat("walkSpeed", 0f);
            PlayerControllerB me = JJK.Local;
            // A trigger collider is made solid again only once the local player is more than 0.75
            // units from the coil-head's position.
            if (
                s.mainCollider != null
                && s.mainCollider.isTrigger
                && me != null
                && Vector3.Distance(me.transform.position, s.transform.position) > 0.75f
            )
                s.mainCollider.isTrigger = false;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Coil-head hold failed: " + e.Message);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Starts from an 18 degree limit and keeps the in-range coil-head with the smallest angle
    /// between the camera's forward and its point 1.4 above the feet. Example: visible ones at 10°
    /// and 5° give the 5° one; a lone one at 20° gives null.
    /// </summary>
    public static SpringManAI Aimed(PlayerControllerB me, float range)
    {
        Transform cam = me.gameplayCamera.transform;
        SpringManAI best = null;
        float bestA = 18f;
        foreach (EnemyAI e in WorldOps.AliveEnemies())
        {
            if (!(e is SpringManAI s))
                continue;
            Vector3 pos = s.transform.position + Vector3.up * 1.4f;
            Vector3 off = pos - cam.position;
            if (off.magnitude > range)
                continue;
            float a = Vector3.Angle(cam.forward, off);
            if (a > bestA)
                continue;
            // The linecast ignores triggers, and a hit on a collider inside the coil-head's own
            // hierarchy does not block it.
            if (
                Physics.Linecast(
                    cam.position,
                    pos,
                    out var hit,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                    QueryTriggerInteraction.Ignore
                )
                && !hit.collider.transform.IsChildOf(s.transform)
            )
                continue;
            best = s;
            bestA = a;
        }
        return best;
    }
}

/// <summary>
/// Adds a filter chain to the voice source of each piloting player and takes it off when they stop
/// piloting or die. applied maps a player to the source currently filtered, and added maps a source
/// to the components it was given.
/// </summary>
public static class PuppetVoice
{
    private static readonly HashSet<PlayerControllerB> pilots = new HashSet<PlayerControllerB>();
    private static readonly Dictionary<PlayerControllerB, AudioSource> applied =
        new Dictionary<PlayerControllerB, AudioSource>();
    private static readonly Dictionary<AudioSource, List<Behaviour>> added =
        new Dictionary<AudioSource, List<Behaviour>>();
    /// <summary>
    /// Tick does nothing before this time, which limits refreshes to one every 0.5 seconds.
    /// </summary>
    private static float next;

    public static void Set(PlayerControllerB p, bool piloting)
    {
        if (piloting)
            pilots.Add(p);
        else
            pilots.Remove(p);
        Refresh(p);
    }

    public static void Tick()
    {
        if (Time.time < next)
            return;
        next = Time.time + 0.5f;
        // applied's keys are copied because Refresh removes entries from it; Refresh never changes
        // pilots, so that set is enumerated directly.
        foreach (PlayerControllerB p in new List<PlayerControllerB>(applied.Keys))
            Refresh(p);
        foreach (PlayerControllerB p in pilots)
            Refresh(p);
    }

    private static void Refresh(PlayerControllerB p)
    {
        if (p == null)
            return;
        bool want = pilots.Contains(p) && !p.isPlayerDead;
        // The local player's voice comes from a GameObject named DebugMenu_SelfVoice, other
        // players' from their voice chat source; when that source changes, the filters move to the
        // new one.
        AudioSource src =
            p == JJK.Local ? OwnEcho(p) : p.currentVoiceChatAudioSource;
        // Filters come off the old source when the source changed or filtering is no longer
        // wanted, before they may go onto the new source below.
        if (applied.TryGetValue(p, out var cur) && (cur != src || !want))
        {
            Remove(cur);
            applied.Remove(p);
        }
        if (want && src != null && !applied.ContainsKey(p))
        {
            Add(src);
            applied[p] = src;
        }
    }

    private static AudioSource OwnEcho(PlayerControllerB p)
    {
        GameObject go = GameObject.Find("DebugMenu_SelfVoice");
        return go != null ? go.GetComponent<AudioSource>() : null;
    }

    /// <summary>
    /// Adds high-pass, echo, chorus and distortion filters to the source's GameObject and records
    /// them so Remove can destroy exactly these.
    /// </summary>
    private static void Add(AudioSource src)
    {
        GameObject go = src.gameObject;
        List<Behaviour> bs = new List<Behaviour>();
        AudioHighPassFilter hp = go.AddComponent<AudioHighPassFilter>();
        hp.cutoffFrequency = 420f;
        hp.highpassResonanceQ = 2.2f;
        bs.Add(hp);
        AudioEchoFilter echo = go.AddComponent<AudioEchoFilter>();
        echo.delay = 11f;
        echo.decayRatio = 0.6f;
        echo.wetMix = 0.65f;
        echo.dryMix = 0.85f;
        bs.Add(echo);
        AudioChorusFilter chorus = go.AddComponent<AudioChorusFilter>();
        chorus.dryMix = 0.65f;
        chorus.wetMix1 = 0.45f;
        chorus.wetMix2 = 0.35f;
        chorus.wetMix3 = 0f;
        chorus.delay = 6f;
        chorus.rate = 1.2f;
        chorus.depth = 0.12f;
        bs.Add(chorus);
        AudioDistortionFilter dist = go.AddComponent<AudioDistortionFilter>();
        dist.distortionLevel = 0.32f;
        bs.Add(dist);
        added[src] = bs;
        Plugin.Log.LogInfo("Puppet voice on '" + go.name + "'.");
    }

    private static void Remove(AudioSource src)
    {
        // The cast to object tests for a true null reference instead of Unity's destroyed-object
        // equality, so a destroyed source can still be found and its components cleaned up.
        if ((object)src == null || !added.TryGetValue(src, out var bs))
            return;
        added.Remove(src);
        foreach (Behaviour b in bs)
        {
            if (b != null)
                UnityEngine.Object.Destroy(b);
        }
    }

    /// <summary>
    /// Strips the filters from every applied source, then forgets all players and pilots.
    /// </summary>
    public static void Clear()
    {
        foreach (var kv in applied)
            Remove(kv.Value);
        applied.Clear();
        pilots.Clear();
    }
}

/// <summary>
/// The plug-in's key bindings, registered with InputUtils so players can rebind them in the
/// game's controls menu.
/// </summary>
public class Inputs : LcInputActions
{
    public static Inputs Instance;

    [InputAction("<Keyboard>/3", Name = "Technique: skill 1")]
    public InputAction Skill1 { get; set; }

    [InputAction("<Keyboard>/4", Name = "Technique: skill 2")]
    public InputAction Skill2 { get; set; }

    [InputAction("<Keyboard>/leftCtrl", Name = "Technique: modifier")]
    public InputAction Modifier { get; set; }

    [InputAction("<Keyboard>/leftAlt", Name = "Technique: alternative modifier")]
    public InputAction AltModifier { get; set; }

    [InputAction("<Keyboard>/5", Name = "Puppet: assign")]
    public InputAction Assign { get; set; }

    /// <summary>The bound key's display name, or the fallback when the action has none.</summary>
    public static string Label(InputAction a, string fallback)
    {
        string s = a?.GetBindingDisplayString();
        return string.IsNullOrEmpty(s) ? fallback : s;
    }
}

/// <summary>
/// LethalConfig menu entries. Only Register touches LethalConfig's types, so the plug-in loads
/// without that mod.
/// </summary>
internal static class LethalConfigCompat
{
    /// <summary>Every setting with its range, then a button that resets them all.</summary>
    public static void Register()
    {
        // Each entry gets a widget chosen by its value type; entries of any other type stay out of
        // the menu.
        foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in Plugin.Instance.Config)
        {
            BaseConfigItem item = kv.Value switch
            {
                ConfigEntry<bool> b => new BoolCheckBoxConfigItem(b, false),
                ConfigEntry<int> i => new IntSliderConfigItem(i, false),
                ConfigEntry<float> f => new FloatSliderConfigItem(f, false),
                ConfigEntry<string> s => new TextInputFieldConfigItem(s, false),
                ConfigEntry<CursedEnergyLook> l => new EnumDropDownConfigItem<CursedEnergyLook>(l, false),
                _ => null,
            };
            if (item != null)
                LethalConfigManager.AddConfigItem(item);
        }
        LethalConfigManager.AddConfigItem(new GenericButtonConfigItem("1. General", "Reset all settings",
            "Puts every setting of this mod back to its default value.", "Reset", Cfg.ResetAll));
    }
}
