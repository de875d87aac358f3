/*
 * Captures enemies and later releases them as allies. Press1 picks a capturable enemy the player
 * is looking at and checks the energy cost up front. Hold1 then advances progress each frame while
 * the target stays alive and in range, sampling its agent speed, and Complete spends the energy,
 * records a StoredSpirit and asks the server to despawn the enemy. Fail and Complete both
 * broadcast the end of the capture. Press2 either cycles the ally mode with Alt held, or spends
 * energy to release the first stored spirit captured on the player's current side, sending its
 * name and average speed to the server.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace JujutsuCompany
{
    /// <summary>
    /// Kept after the enemy is despawned: the name to respawn, the side it was captured on, its
    /// power and its average moving speed (0 if it never moved above 0.05).
    /// </summary>
    public class StoredSpirit { public string Name = ""; public bool Outside; public float Power, Speed; }

    public class CursedSpiritTech : TechBase
    {
        public readonly List<StoredSpirit> Stored = new List<StoredSpirit>();
        private EnemyAI target;
        private float progress;
        /// <summary>
        /// True only from a successful Press1 until Complete or Fail; Hold1 does nothing while it
        /// is false.
        /// </summary>
        private bool capturing;
        /// <summary>
        /// Checked against energy in Press1 but spent only in Complete.
        /// </summary>
        private int pendingCost;
        /// <summary>
        /// Agent speeds summed during the hold and averaged into the stored spirit.
        /// </summary>
        private float speedSum;
        private int speedN;
        public AllyMode Mode;
        public override string Skill1Name => "Capture";
        public override string Skill2Name => "Release";
        public override string Cost1 => "var";
        public override string Cost2 => Cfg.Cost(Cfg.ReleaseCost.Value).ToString();
        public override string Hint1 => $"hold {Cfg.CaptureHoldTime.Value:0}s";
        /// <summary>
        /// A 1.5 s hold out of 3 s reads 0.5; -1 means no capture, and the 0.1 floor keeps a zero
        /// hold time from dividing by zero.
        /// </summary>
        public override float Progress => capturing ? progress / Mathf.Max(0.1f, Cfg.CaptureHoldTime.Value) : -1f;
        public override string Status
        {
            get
            {
                string s = $"Spirits {Stored.Count}/{Cfg.SpiritMaxStored.Value}   Mode: {Mode}";
                if (Stored.Count > 0) s += ": " + string.Join(", ", Stored.Select(x => x.Name + (x.Outside ? " (out)" : " (in)")));
                if (capturing && target != null) s += $"\nCAPTURING {target.enemyType.enemyName}  -{pendingCost} CE";
                return s;
            }
        }

        public static int CaptureCost(EnemyAI e)
        {
            // A missing enemy type counts as power 1.
            float power = e.enemyType != null ? e.enemyType.PowerLevel : 1f;
            int c = Cfg.CaptureBaseCost.Value + Mathf.RoundToInt(Cfg.CaptureCostPerPower.Value * power);
            // The cap applies before Cfg.Cost: with base 20, 10 per power and power 3, c is 50
            // unless CaptureMaxCost is lower.
            return Cfg.Cost(Mathf.Min(Cfg.CaptureMaxCost.Value, c));
        }

        private static bool Capturable(EnemyAI e)
        {
            if (e == null || e.isEnemyDead || e.enemyType == null || AllyRegistry.IsAlly(e)) return false;
            if (e is DressGirlAI) return false;
            string n = e.enemyType.enemyName;
            foreach (string b in Cfg.CaptureBlacklist.Value.Split(','))
                if (b.Trim().Length > 0 && string.Equals(b.Trim(), n, System.StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        public override void Press1(PlayerControllerB me, bool ctrl)
        {
            if (Stored.Count >= Cfg.SpiritMaxStored.Value) { Hud.Toast($"You can only hold {Cfg.SpiritMaxStored.Value} spirits", FX.CurseViolet); return; }
            if (!Ready1()) return;
            EnemyAI e = WorldOps.LookTarget(me, Cfg.CaptureStartRange.Value, 25f, true, false, false, out Vector3 _) as EnemyAI;
            if (e == null) { Hud.Toast("Look at a nearby creature to capture it", FX.CurseViolet); return; }
            if (!Capturable(e)) { Hud.Toast($"{(e.enemyType != null ? e.enemyType.enemyName : "That creature")} can't be captured", FX.CurseViolet); return; }
            pendingCost = CaptureCost(e);
            // With too little energy the capture does not start; TrySpend is still called with the
            // cost and its result ignored.
            if (JJK.CE < pendingCost) { JJK.TrySpend(pendingCost); return; }
            // All per-capture state is reset so nothing from an earlier attempt carries over.
            target = e; progress = 0; speedSum = 0; speedN = 0; capturing = true;
            int who = (int)me.playerClientId; ulong id = e.NetworkObjectId; float dur = Cfg.CaptureHoldTime.Value;
            Net.Fx(w => { w.Write((byte)FxOp.CaptureBegin); w.Write(who); w.Write(id); w.Write(dur); });
        }

        public override void Hold1(PlayerControllerB me, float held)
        {
            if (!capturing) return;
            // A destroyed or dead target, or a dead capturer, ends the capture at no cost.
            if (target == null || target.isEnemyDead || me.isPlayerDead)
            { Fail(me, "The spirit slipped away"); return; }
            if (Vector3.Distance(me.transform.position, target.transform.position) > Cfg.CaptureBreakRange.Value)
            { Fail(me, "Too far - capture broken"); return; }
            progress += Time.deltaTime;
            // Only frames with the agent moving faster than 0.05 count, so standing still does not
            // drag the average down.
            if (target.agent != null && target.agent.speed > 0.05f) { speedSum += target.agent.speed; speedN++; }
            if (progress >= Cfg.CaptureHoldTime.Value) Complete(me);
        }

        /// <summary>
        /// A release after Complete finds capturing false and does nothing.
        /// </summary>
        public override void Release1(PlayerControllerB me, float held) { if (capturing) Fail(me, "Capture cancelled"); }

        private void Fail(PlayerControllerB me, string why)
        {
            // Cleared first so later Hold1 and Release1 calls are ignored.
            capturing = false;
            Vector3 pos = target != null ? WorldOps.EnemyCenter(target) : me.transform.position;
            target = null;
            int who = (int)me.playerClientId;
            Net.Fx(w => { w.Write((byte)FxOp.CaptureEnd); w.Write(who); w.Write(false); w.WriteV3(pos); });
            Hud.Toast(why, FX.CurseViolet);
        }

        private void Complete(PlayerControllerB me)
        {
            // Target is cleared before the spend, so a failed spend reports from the player's
            // position.
            capturing = false;
            EnemyAI e = target;
            target = null;
            // Energy may have dropped during the hold; on failure the enemy stays and no cooldown
            // starts.
            if (!JJK.TrySpend(pendingCost)) { Fail(me, "Not enough cursed energy"); return; }
            Cd1 = Time.time + Cfg.CaptureCooldown.Value;
            Stored.Add(new StoredSpirit { Name = e.enemyType.enemyName, Outside = e.isOutside,
                                          Power = e.enemyType.PowerLevel, Speed = speedN > 0 ? speedSum / speedN : 0 });
            Vector3 pos = WorldOps.EnemyCenter(e);
            int who = (int)me.playerClientId;
            ulong id = e.NetworkObjectId;
            Net.Fx(w => { w.Write((byte)FxOp.CaptureEnd); w.Write(who); w.Write(true); w.WriteV3(pos); });
            // Despawning is requested by network id after the spirit is stored locally.
            Net.ToServer(SOp.DespawnEnemy, w => w.Write(id));
            Hud.Toast("Captured " + e.enemyType.enemyName, FX.Purple);
        }

        public override string Hint2 => $"{Inputs.Label(Inputs.Instance?.AltModifier, "Alt")}: mode ({Mode})";
        public override void Press2(PlayerControllerB me, bool ctrl)
        {
            // With Alt held the button only cycles the mode, skipping storage, cost and cooldown
            // checks.
            if (Inputs.Instance?.AltModifier != null && Inputs.Instance.AltModifier.IsPressed()) { CycleMode(me); return; }
            if (Stored.Count == 0) { Hud.Toast("No spirits stored", FX.CurseViolet); return; }
            bool outsideNow = !me.isInsideFactory;
            // the spirit remembers the world it lived in
            StoredSpirit s = Stored.FirstOrDefault(x => x.Outside == outsideNow);
            if (s == null) { Hud.Toast(outsideNow ? "Your spirits were captured inside - release them inside" : "Your spirits were captured outside - release them outside", FX.CurseViolet); return; }
            // Checked after the side match, so a player holding only wrong-side spirits sees that
            // message first.
            if (me.isInHangarShipRoom) { Hud.Toast("Spirits refuse to manifest inside the ship", FX.CurseViolet); return; }
            if (!Ready2()) return;
            // If spending fails, the cooldown and stored list stay unchanged.
            if (!JJK.TrySpend(Cfg.Cost(Cfg.ReleaseCost.Value))) return;
            Cd2 = Time.time + Cfg.ReleaseCooldown.Value;
            Stored.Remove(s);
            Vector3 pos = WorldOps.GroundInFront(me, 3f);
            // Three units ahead, snapped to navmesh within four units; with no hit the unsnapped
            // point is sent.
            if (NavMesh.SamplePosition(pos, out NavMeshHit nh, 4f, NavMesh.AllAreas)) pos = nh.position;
            float rotY = me.transform.eulerAngles.y;
            int who = (int)me.playerClientId;
            // Copied into locals so the lambdas capture plain values.
            string name = s.Name;
            float speed = s.Speed;
            Net.Fx(w => { w.Write((byte)FxOp.ReleaseSpirit); w.WriteV3(pos); });
            Net.ToServer(SOp.SpawnAlly, w => { w.Write(name); w.WriteV3(pos); w.Write(rotY); w.Write(who); w.Write(speed); });
            Hud.Toast("Released " + name, FX.Purple);
        }

        private void CycleMode(PlayerControllerB me)
        {
            // Cycles the values 0, 1, 2 and wraps back to 0.
            Mode = (AllyMode)(((byte)Mode + 1) % 3);
            int who = (int)me.playerClientId;
            byte m = (byte)Mode;
            Net.ToServer(SOp.AllyMode, w => { w.Write(who); w.Write(m); });
            string desc = Mode == AllyMode.Protect ? "they stay by you and fight what comes after you"
                        : Mode == AllyMode.Passive ? "they stay by you and never fight"
                        : "they hunt down every enemy around";
            Hud.Toast("Spirits: " + Mode.ToString().ToUpper() + " - " + desc, FX.Purple);
            // Lower pitch for Attack, higher for Passive, normal otherwise.
            SoundBank.Play2D("mark", 0.6f, Mode == AllyMode.Attack ? 0.8f : Mode == AllyMode.Passive ? 1.25f : 1f);
        }

        public override void OnDayEnd() { Stored.Clear(); Cleanup(); }
        public override void Cleanup()
        {
            // Fail needs a player, so the capture is only reported when the local player is known;
            // capturing is cleared either way.
            if (capturing && JJK.Local != null) Fail(JJK.Local, "Capture interrupted");
            capturing = false;
        }
    }
}
