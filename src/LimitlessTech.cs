/*
 * Binds two skills. Infinity is a toggle that drains cursed energy each tick while on, and its
 * state is broadcast through Net.Fx. Hollow Purple is a server cast placed in front of the camera
 * and allowed only inside the facility. InfinityOn is the local flag that Tick and Cleanup check.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace JujutsuCompany
{
    public class LimitlessTech : TechBase
    {
        public bool InfinityOn;

        public override string Skill1Name => "Infinity";
        public override string Skill2Name => "Hollow Purple Nuke";
        public override bool Skill1Active => InfinityOn;
        public override string Cost1 => $"{Cfg.CostF(Cfg.InfinityDrain.Value):0}/s";
        public override string Cost2 => Cfg.Cost(Cfg.PurpleCost.Value).ToString();

        public override void Press1(PlayerControllerB me, bool ctrl)
        {
            if (!InfinityOn)
            {
                // With under 1 energy Infinity stays off; the result of the TrySpend(1) call is
                // ignored.
                if (JJK.CE < 1) { JJK.TrySpend(1); return; }
                SetInfinity(me, true);
            }
            else SetInfinity(me, false);
        }

        void SetInfinity(PlayerControllerB me, bool on)
        {
            InfinityOn = on;
            int idx = (int)me.playerClientId;
            Net.Fx(w => { w.Write((byte)FxOp.InfinityState); w.Write(idx); w.Write(on); });
        }

        public override void Tick(PlayerControllerB me, float dt)
        {
            if (!InfinityOn) return;
            if (me.isPlayerDead) { SetInfinity(me, false); return; }
            // Drain is a per-second cost scaled by frame time; a failed drain turns Infinity off
            // and tells the player.
            if (!JJK.Drain(Cfg.CostF(Cfg.InfinityDrain.Value) * dt))
            { SetInfinity(me, false); Hud.Toast("Infinity collapsed - out of cursed energy", FX.Blue); }
        }

        public override void Press2(PlayerControllerB me, bool ctrl)
        {
            if (!me.isInsideFactory) { Hud.Toast("Hollow Purple Nuke can only be cast inside the facility", FX.Purple); return; }
            if (!Ready2()) return;
            if (!JJK.TrySpend(Cfg.Cost(Cfg.PurpleCost.Value))) return;
            Cd2 = Time.time + Cfg.PurpleCooldown.Value;
            var cam = me.gameplayCamera.transform;
            // The cast point is 4.5 units ahead, pulled back to 1.2 short of any wall hit but
            // never under 1.5. A wall at 2 gives 1.5, and a wall at 4 gives 2.8.
            float dist = 4.5f;
            if (Physics.Raycast(cam.position, cam.forward, out var hit, dist, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                dist = Mathf.Max(1.5f, hit.distance - 1.2f);
            var pos = cam.position + cam.forward * dist;
            var dir = cam.forward;
            int idx = (int)me.playerClientId;
            Net.ToServer(SOp.PurpleCast, w => { w.WriteV3(pos); w.WriteV3(dir); w.Write(idx); });
        }
        public override void Cleanup()
        {
            // Broadcasts the off state only while Infinity is on and a local player exists; the
            // flag is cleared either way.
            var me = JJK.Local;
            if (InfinityOn && me != null) SetInfinity(me, false);
            InfinityOn = false;
        }
    }
}
