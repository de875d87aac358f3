using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace JujutsuCompany
{
    /// Switching bodies: everything the old body carries is dropped (broadcast to everyone),
    /// and the local slots and HUD are emptied.
    internal static class BodyInventory
    {
        /// <summary>
        /// DropHeldItem is non-public and reached by reflection. If the lookup fails, the Invoke in
        /// Drop throws, is caught there and reports false.
        /// </summary>
        static readonly MethodInfo DropHeldItem =
            AccessTools.Method(typeof(PlayerControllerB), "DropHeldItem");
        /// <summary>
        /// Invoked with ?. so a failed lookup just skips the grab-animation reset.
        /// </summary>
        static readonly MethodInfo SetSpecialGrab =
            AccessTools.Method(typeof(PlayerControllerB), "SetSpecialGrabAnimationBool");

        /// <summary>
        /// True if any regular slot, the item-only slot or the server-held object is set. Both drop
        /// methods do nothing when this is false.
        /// </summary>
        public static bool Carrying(PlayerControllerB p)
        {
            if (p.ItemOnlySlot != null) return true;
            if (p.ItemSlots != null) foreach (var it in p.ItemSlots) if (it != null) return true;
            return p.currentlyHeldObjectServer != null;
        }

        /// Everything this body carries falls loose at its position (replicated to everyone).
        public static void DropEverything(PlayerControllerB p)
        {
            if (!Carrying(p)) return;
            int owner = (int)p.playerClientId;
            // Only the client id is sent, not a list of items.
            Net.Fx(w => { w.Write((byte)FxOp.BodyDrop); w.Write(owner); }); // replicated carry-drop
        }

        /// Drops every carried item of this body and empties its slots; the HUD, held object
        /// and weight are only touched for the local player.
        public static void DropLocalCopy(PlayerControllerB p)
        {
            if (!Carrying(p)) return;
            bool isLocal = p == JJK.Local;
            // Slot icons are only cleared on the local player's HUD.
            var hud = isLocal ? HUDManager.Instance : null;
            int dropped = 0;
            if (p.ItemSlots != null)
                for (int i = 0; i < p.ItemSlots.Length; i++)
                {
                    var it = p.ItemSlots[i];
                    // The slot is nulled even when Drop fails, so the logged count can be lower
                    // than the number of occupied slots.
                    if (it != null && Drop(p, it)) dropped++;
                    p.ItemSlots[i] = null;
                    // Bounds-checked because the HUD icon array may be shorter than ItemSlots.
                    if (hud != null && hud.itemSlotIcons != null && i < hud.itemSlotIcons.Length && hud.itemSlotIcons[i] != null)
                        hud.itemSlotIcons[i].enabled = false;
                }
            if (p.ItemOnlySlot != null)
            {
                if (Drop(p, p.ItemOnlySlot)) dropped++;
                p.ItemOnlySlot = null;
                if (hud != null && hud.itemOnlySlotIcon != null) hud.itemOnlySlotIcon.enabled = false;
            }

            try
            {
                // Two-handed prompt / hints — cleared after the items leave the hand.
                if (hud != null)
                {
                    if (hud.holdingTwoHandedItem != null) hud.holdingTwoHandedItem.enabled = false;
                    hud.ClearControlTips();
                }
            }
            catch { }

            try
            {
                // Stop a two-handed carry and play the "letting go" animation.
                if (p.isHoldingObject)
                {
                    p.isHoldingObject = false;
                    // Must run before currentlyHeldObjectServer is nulled below, since it passes
                    // that object.
                    if (p.currentlyHeldObjectServer != null) SetSpecialGrab?.Invoke(p, new object[] { false, p.currentlyHeldObjectServer });
                    p.playerBodyAnimator.SetBool("cancelHolding", true);
                    p.playerBodyAnimator.SetTrigger("Throw");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Drop anim reset: {e.Message}"); }

            p.activatingItem = false;
            p.twoHanded = false;
            p.twoHandedAnimation = false;
            // 1 is treated here as the empty-handed weight.
            p.carryWeight = 1f;
            p.currentlyHeldObjectServer = null;
            if (isLocal)
            {
                // Only the local player's currentlyHeldObject is cleared. The server-held field
                // above is cleared for every body.
                p.currentlyHeldObject = null;
                // Sent after carryWeight is reset, so the event carries the emptied weight.
                try { StartOfRound.Instance.SendChangedWeightEvent(); } catch { }
                try
                {
                    // Refresh ReservedItemSlotCore's HUD after emptying the slots.
                    var hudPatcher = AccessTools.TypeByName("ReservedItemSlotCore.Patches.HUDPatcher");
                    // TypeByName gives null when that mod isn't loaded, and the refresh is then
                    // skipped.
                    if (hudPatcher != null) AccessTools.Method(hudPatcher, "UpdateUI")?.Invoke(null, null);
                }
                catch { }
                Plugin.Log.LogInfo($"Body switch: dropped {dropped} item(s).");
            }
        }

        /// <summary>
        /// Returns whether the reflected drop succeeded. Reflection wraps the real failure in
        /// InnerException, which is why that is logged first.
        /// </summary>
        static bool Drop(PlayerControllerB p, GrabbableObject it)
        {
            try { DropHeldItem.Invoke(p, new object[] { it, true, false, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, false, false }); return true; }
            catch (Exception e) { Plugin.Log.LogWarning($"Couldn't drop {it?.itemProperties?.itemName}: {(e.InnerException ?? e).Message}"); return false; }
        }
    }
}
