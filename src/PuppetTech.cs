/*
 * Lets the local player spawn puppet bodies, move their control between the real body and those
 * puppets, post puppets as watchers on coil-heads, and route damage between puppets and the
 * player. Every world change goes out as a Net.Fx message, and the local PuppetRegistry views are
 * read back through Mine. SwitchTo sends the control message, hands off enemy aggro, stashes or
 * drops items, then teleports and clears hazards. Damage callbacks only set pendingReturn, and
 * Tick carries out the switch back on the next frame. Patches.Bypass and FallTargetPuppet are
 * flags that are raised only around a single DamagePlayer or landing call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace JujutsuCompany
{
    /// <summary>
    /// Local record of one puppet, looked up by owner client id and puppet id. The damage paths
    /// subtract the full incoming amount, so Hp can end up below zero.
    /// </summary>
    public class PuppetView
    {
        /// <summary>
        /// Client id of the spawning player, which is the same value that Me writes as owner in
        /// every puppet message.
        /// </summary>
        public int Owner;
        /// <summary>
        /// Id comes from the owner's nextId and is what every message carries. Index is only used
        /// as the number shown in toasts and the status line.
        /// </summary>
        public int Id, Index;
        public int Hp, MaxHp;
        public bool Inside;
        public GameObject Root;
        /// <summary>
        /// Puppets with a value here are skipped when cycling control, and Despawn picks them only
        /// when no unassigned puppet is left.
        /// </summary>
        public ulong? AssignedTo;           // coil-head this puppet keeps watch on
        public bool Assigned => AssignedTo != null;
    }

    /// <summary>
    /// Each constructor call overwrites Current, so the static always points at the most recently
    /// built instance.
    /// </summary>
    public class PuppetTech : TechBase
    {
        public static PuppetTech Current;
        /// <summary>
        /// Snapshot of the real body's pose, taken when control first leaves it. It is used when
        /// the registry reports no vessel position.
        /// </summary>
        private Vector3 vesselPos;
        private float vesselRot;
        private bool vesselInside;
        /// <summary>
        /// Counts down while an enemy touches the empty body. It resets to 0 when no enemy is
        /// touching, so the next touch hits at once.
        /// </summary>
        private float vesselContactTimer;

        // Hazards are suppressed during this window after a swap.
        public bool HazardGrace => Time.time < hazardGraceUntil;

        // Every hazard state is cleared while grace is active.
        public static void ClearHazards(PlayerControllerB me)
        {
            me.isSinking = false;
            me.sinkingValue = 0f;
            me.sourcesCausingSinking = 0;
            me.isUnderwater = false;
            me.underwaterCollider = null;
            // wasUnderwaterLastFrame is private, so it is written through reflection. If the field
            // is missing, nothing is set, and any exception is swallowed.
            try { wasUnderwaterField?.SetValue(me, false); } catch { }
            me.isMovementHindered = 0;
            me.hinderedMultiplier = 1f;
            me.fallValue = 0f;
            me.fallValueUncapped = 0f;
            me.takingFallDamage = false;
            // Setting drowningTimer to 1 restores a full breath, so drowning from the previous
            // body does not carry over.
            if (StartOfRound.Instance != null) StartOfRound.Instance.drowningTimer = 1f;
            if (HUDManager.Instance != null) HUDManager.Instance.setUnderwaterFilter = false;
            if (me.statusEffectAudio != null && me.statusEffectAudio.isPlaying)
                me.statusEffectAudio.Stop();
        }

        /// <summary>
        /// CleanupAll also writes -2, but only as the previous id in its control message.
        /// </summary>
        public int Controlling = -1;          // -1 = real body
        /// <summary>
        /// Ids only ever increase, so an id is never reused within this instance, even after its
        /// puppet is gone.
        /// </summary>
        private int nextId = 1;
        /// <summary>
        /// Keyed by puppet id, and entries are never removed when a puppet disappears.
        /// </summary>
        private readonly Dictionary<int, float> contactTimers = new Dictionary<int, float>();

        public PuppetTech() { Current = this; }

        private static readonly FieldInfo wasUnderwaterField =
            typeof(PlayerControllerB).GetField("wasUnderwaterLastFrame", BindingFlags.Instance | BindingFlags.NonPublic);

        public override string Skill1Name => "Puppet";
        public override string Skill2Name => "Control";
        public override string Cost1 => Cfg.Cost(Cfg.PuppetCost.Value).ToString();
        public override string Cost2 => Cfg.Cost(Cfg.ControlCost.Value).ToString();
        public override string Hint1 => "Ctrl: dismantle puppet";
        public override string Hint2 => "Ctrl: return to body";

        /// <summary>
        /// Falls back to -1 when there is no local player, so Mine then queries the registry for
        /// owner -1.
        /// </summary>
        private int Me => JJK.Local != null ? (int)JJK.Local.playerClientId : -1;
        public List<PuppetView> Mine => PuppetRegistry.Of(Me);

        public override string Status
        {
            get
            {
                var mine = Mine;
                // Example: 3 puppets out of a max of 5, one of them assigned, controlling #2 at 40
                // of 50 HP gives "Puppets 3/5 (1 on watch)   CONTROLLING #2  HP 40/50".
                string s = string.Format("Puppets {0}/{1}", mine.Count, Cfg.PuppetMax.Value);
                int assigned = mine.Count(p => p.Assigned);
                if (assigned > 0)
                    s += string.Format(" ({0} on watch)", assigned);
                if (Controlling >= 0)
                {
                    var cur = mine.FirstOrDefault(p => p.Id == Controlling);
                    if (cur != null) s += string.Format("   CONTROLLING #{0}  HP {1}/{2}", cur.Index, cur.Hp, cur.MaxHp);
                }
                return s;
            }
        }

        /// <summary>
        /// Ctrl recalls a puppet instead, at no cost. Energy is spent only after every refusal
        /// check and Ready1 pass, and the cooldown starts only once the spend succeeds.
        /// </summary>
        public override void Press1(PlayerControllerB me, bool ctrl)
        {
            if (ctrl) { Despawn(me); return; }
            if (Controlling >= 0) { Hud.Toast("Only your real body can manifest puppets", FX.Wood); return; }
            if (me.isClimbingLadder) { Hud.Toast("You can't manifest a puppet while climbing", FX.Wood); return; }
            if (Mine.Count >= Cfg.PuppetMax.Value) { Hud.Toast(string.Format("Maximum of {0} puppets", Cfg.PuppetMax.Value), FX.Wood); return; }
            if (!Ready1()) return;
            if (!JJK.TrySpend(Cfg.Cost(Cfg.PuppetCost.Value))) return;
            Cd1 = Time.time + Cfg.PuppetSpawnCooldown.Value;

            // Example: a max HP of 100 at 35 percent gives 35. At 0.5 percent the floor is 0,
            // which is raised to 1.
            int hp = Mathf.Max(1, Mathf.FloorToInt(JJK.PlayerMaxHp * Cfg.PuppetHpPercent.Value / 100f));
            Vector3 pos = SpawnPoint(me);
            float rotY = me.transform.eulerAngles.y;
            int id = nextId++;
            int owner = Me;
            bool inside = me.isInsideFactory;
            // Values go into locals first so the lambda writes fixed numbers. The puppet only
            // appears in the registry once this message is handled.
            Net.Fx(w => { w.Write((byte)FxOp.PuppetSpawn); w.Write(owner); w.Write(id); w.WriteV3(pos); w.Write(rotY); w.Write(hp); w.Write(inside); });
        }

        /// <summary>
        /// On the ground it uses GroundInFront at 1.8. In the air it casts a ray along the
        /// flattened forward from one unit up and stops 0.5 short of any hit, but never closer than
        /// 0.6. Example: a wall at 1.5 gives 1.0, and a wall at 0.8 gives 0.3, raised to 0.6.
        /// </summary>
        private static Vector3 SpawnPoint(PlayerControllerB me)
        {
            if (me.thisController != null && me.thisController.isGrounded)
                return WorldOps.GroundInFront(me, 1.8f);
            var fwd = me.transform.forward; fwd.y = 0; fwd.Normalize();
            float dist = 1.8f;
            if (Physics.Raycast(me.transform.position + Vector3.up, fwd, out var hit, dist,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                dist = Mathf.Max(0.6f, hit.distance - 0.5f);
            return me.transform.position + fwd * dist;
        }

        // ---- body fall ----

        private static readonly MethodInfo hitGround =
            typeof(PlayerControllerB).GetMethod("PlayerHitGroundEffects", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Set only while OnBodyLanded invokes the landing method, and read back by
        /// ConsumePuppetFall.
        /// </summary>
        public int FallTargetPuppet = -1;   // >=0: bypass bodyUnderControl and hit this PUPPET

        // Lands the actual body with its real uncapped fall. Mid-control this targets the body
        // specifically (a puppet that lands in the meantime does not intercept).
        public void OnBodyLanded(int puppetId, float fallValueUncapped)
        {
            var me = JJK.Local;
            if (me == null || me.isPlayerDead || hitGround == null) return;
            // Falls whose uncapped value is -38 or higher produce no landing at all.
            if (fallValueUncapped >= -38f) return;
            if (puppetId >= 0 && puppetId == Controlling) return; // switched back in since airborne

            // The live fall fields are saved and then restored in finally, so forcing a landing
            // does not disturb the current body's own fall tracking.
            float oldFall = me.fallValue, oldUncapped = me.fallValueUncapped;
            bool oldTaking = me.takingFallDamage;
            try
            {
                me.fallValue = 0f;
                me.fallValueUncapped = fallValueUncapped;
                me.takingFallDamage = true;
                // A negative id means the body itself landed, so Bypass stops the hit being
                // redirected. Otherwise the hit is aimed at that puppet.
                if (puppetId < 0) Patches.Bypass = true; else FallTargetPuppet = puppetId;
                hitGround.Invoke(me, null);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Body fall damage failed: " + e.Message); }
            finally
            {
                // Both flags are cleared here whichever one was set, even if the invoke threw.
                Patches.Bypass = false;
                FallTargetPuppet = -1;
                me.fallValue = oldFall; me.fallValueUncapped = oldUncapped; me.takingFallDamage = oldTaking;
            }
        }

        // Fall damage aimed at a puppet: applied by the patch instead of the target.
        public int ConsumePuppetFall(int amount)
        {
            // With no matching puppet, the full amount is returned unchanged. Example: a puppet at
            // 10 HP hit for 25 returns 10, drops to -15, and is despawned two frames later.
            var p = PuppetRegistry.Get(Me, FallTargetPuppet);
            if (p == null) return amount;
            int taken = Mathf.Min(amount, Mathf.Max(0, p.Hp));
            p.Hp -= amount;
            if (p.Hp <= 0)
            {
                int owner = Me, pid = p.Id;
                Hud.Toast(string.Format("Puppet #{0} was smashed by the fall", p.Index), FX.Red);
                Runner.Instance.StartCoroutine(DespawnLater(owner, pid));
            }
            return taken;
        }

        private void Despawn(PlayerControllerB me)
        {
            // Candidates exclude the puppet being controlled and any without a scene object.
            var mine = Mine.Where(p => p.Id != Controlling && p.Root != null).ToList();
            if (mine.Count == 0) { Hud.Toast("No puppet to despawn", FX.Wood); return; }
            var free = mine.Any(p => !p.Assigned) ? mine.Where(p => !p.Assigned).ToList() : mine;
            var cam = me.gameplayCamera.transform;
            // Score is the angle in degrees from the view direction plus half the distance, and
            // the lowest score wins. Example: 10° at 4 m scores 12, which beats 2° at 30 m scoring
            // 17.
            var target = free.OrderBy(p =>
            {
                Vector3 to = p.Root.transform.position + Vector3.up - cam.position;
                return Vector3.Angle(cam.forward, to) + to.magnitude * 0.5f;
            }).First();
            int owner = Me, id = target.Id;
            Net.Fx(w => { w.Write((byte)FxOp.PuppetDespawn); w.Write(owner); w.Write(id); w.Write((byte)PuppetGoneReason.Despawn); });
            // The refund is paid as soon as the message is sent, with no cost or cooldown for
            // recalling.
            JJK.Refund(Cfg.PuppetRefund.Value);
            Hud.Toast(string.Format("Puppet recalled (+{0} CE)", Cfg.PuppetRefund.Value), FX.Wood);
        }

        public override void Press2(PlayerControllerB me, bool ctrl)
        {
            if (ctrl)
            {
                // Returning to the body costs nothing but still starts the control cooldown.
                if (Controlling < 0) { Hud.Toast("Already in your body", FX.Wood); return; }
                if (!Ready2()) return;
                Cd2 = Time.time + Cfg.ControlCooldown.Value;
                SwitchTo(me, -1);
                return;
            }
            // The list holds the unassigned puppets plus the current one, even if the current one
            // is assigned, so the ring has a starting point.
            var all = Mine.Where(p => !p.Assigned || p.Id == Controlling).OrderBy(p => p.Id).ToList();
            bool anyFree = all.Any(p => !p.Assigned);
            if (!anyFree) { Hud.Toast(Mine.Count == 0 ? "No puppets to control" : "All your puppets are assigned", FX.Wood); return; }
            if (!Ready2()) return;

            PuppetView target = null;
            if (Controlling < 0)
            {
                // From the real body, control goes to the unassigned puppet with the lowest id.
                target = all.First(p => !p.Assigned);
            }
            else
            {
                // next in ring, skipping assigned ones
                int from = all.FindIndex(p => p.Id == Controlling);
                // Example with ids [1,3,4]: controlling 3 moves to 4, and controlling 4 wraps to
                // 1. If the current id is missing, from is -1 and the search starts at index 0.
                for (int i = 1; i <= all.Count; i++)
                {
                    var cand = all[(from + i + all.Count) % all.Count];
                    if (!cand.Assigned && cand.Id != Controlling) { target = cand; break; }
                }
                // Reached when the current puppet is the only unassigned one.
                if (target == null) { Hud.Toast("No other puppet to switch to", FX.Wood); return; }
            }
            // Energy is spent only after a target is found, so a refused switch costs nothing.
            if (!JJK.TrySpend(Cfg.Cost(Cfg.ControlCost.Value))) return;
            Cd2 = Time.time + Cfg.ControlCooldown.Value;
            SwitchTo(me, target.Id);
        }

        public void ForceReturn(PlayerControllerB me)
        {
            // Does nothing in the real body or when dead, and takes no cost or cooldown.
            if (Controlling < 0 || me.isPlayerDead) return;
            SwitchTo(me, -1);
        }

        // ---- assignment (hold-to-assign on a coil-head) ----

        private float assignHeld;
        private SpringManAI assignTarget;

        // HUD gauge while holding the assign key on a coil-head
        public override float Progress => assignTarget != null && assignHeld > 0f
            ? assignHeld / Mathf.Max(0.1f, Cfg.AssignHoldTime.Value) : -1f;
        public override string ProgressLabel => "ASSIGNING";

        private void TickAssign(PlayerControllerB me, float dt)
        {
            // Holding counts only while a puppet is controlled and the player can act. Releasing
            // the key makes the target null, which resets the timer.
            bool holding = Inputs.Instance?.Assign?.IsPressed() == true && Controlling >= 0 && Runner.CanActNow(me);
            var target = holding ? CoilWatch.Aimed(me, Cfg.AssignRange.Value) : null;
            // Aiming at a different coil-head restarts the hold from zero.
            if (target == null || target != assignTarget) { assignTarget = target; assignHeld = 0f; if (target == null) return; }
            assignHeld += dt;
            if (assignHeld < Cfg.AssignHoldTime.Value) return;

            var chosen = assignTarget;
            // The hold state is cleared before broadcasting, so one completed hold sends exactly
            // one assignment.
            assignHeld = 0f; assignTarget = null;
            int owner = Me, pid = Controlling;
            ulong enemyId = chosen.NetworkObjectId;
            Net.Fx(w => { w.Write((byte)FxOp.PuppetAssign); w.Write(owner); w.Write(pid); w.Write(enemyId); });
            Hud.Toast("Puppet assigned: it will keep its eyes on the coil-head", FX.Wood);

            // the assigned puppet stays behind as a sentry; take the next free one over
            int next = Mine.Where(p => p.Id != pid && !p.Assigned && p.Root != null).OrderBy(p => p.Id)
                .Select(p => p.Id).DefaultIfEmpty(-1).First();
            SwitchTo(me, next);
        }

        // ---- switching ----

        private bool pendingReturn;

        // Identity swap + teleport, issued locally and mirrored to everyone.
        private void SwitchTo(PlayerControllerB me, int newId)
        {
            int prevId = Controlling;
            Vector3 prevPos = me.transform.position;
            float prevRot = me.transform.eulerAngles.y;
            bool prevInside = me.isInsideFactory;
            // The body pose is recorded only when leaving the real body, so puppet-to-puppet swaps
            // keep the original vessel snapshot.
            if (prevId < 0) { vesselPos = prevPos; vesselRot = prevRot; vesselInside = prevInside; }

            Vector3 dest; float rot; bool inside;
            if (newId < 0)
            {
                // The registry's vessel position wins when present. Rotation and inside or outside
                // always come from the snapshot.
                dest = PuppetRegistry.VesselPosition(Me) ?? vesselPos;
                rot = vesselRot; inside = vesselInside;
            }
            else
            {
                var t = PuppetRegistry.Get(Me, newId);
                // A missing target aborts before anything is sent or changed.
                if (t == null || t.Root == null) return;
                dest = t.Root.transform.position; rot = t.Root.transform.eulerAngles.y; inside = t.Inside;
            }

            int owner = Me;
            // Fields are copied into locals so the message carries values from this moment.
            Vector3 vp = vesselPos; float vr = vesselRot;
            Net.Fx(w => { w.Write((byte)FxOp.PuppetControl); w.Write(owner); w.Write(newId); w.Write(prevId);
                          w.WriteV3(prevPos); w.Write(prevRot); w.Write(prevInside); w.WriteV3(vp); w.Write(vr); });

            // Give up aggro on enemies that were targeting us right now.
            var chasers = new List<ulong>();
            // Only non-ally enemies targeting this player within 30 units are counted, measured
            // from the position before the teleport.
            foreach (var e in WorldOps.AliveEnemies())
            {
                if (AllyRegistry.IsAlly(e)) continue;
                float d = Vector3.Distance(e.transform.position, me.transform.position);
                if (e.targetPlayer == me && d < 30f)
                    chasers.Add(e.NetworkObjectId);
            }
            if (chasers.Count > 0)
            {
                Net.Fx(w => { w.Write((byte)FxOp.AggroTransfer); w.Write(owner); w.Write(prevId);
                              w.Write(chasers.Count); foreach (ulong enemyId in chasers) w.Write(enemyId); });
            }

            // Leaving the real body for a puppet stashes its items; any other swap drops them.
            if (prevId < 0 && newId >= 0)
                BodyStash.StashAll(me);
            else
                BodyInventory.DropEverything(me);

            Controlling = newId;
            // Control is updated before the teleport, and the destination is raised 0.02 above the
            // stored point.
            WorldOps.TeleportLocalPlayer(dest + Vector3.up * 0.02f, inside, rot);
            ClearHazards(me); // NEVER carry sinking/drowning/falling state into the other body

            if (newId < 0)
            {
                // Items are restored only after arriving back in the real body, which is the move
                // that stashed them.
                BodyStash.Restore(me);
            }
            // For 1.5 seconds Tick keeps clearing hazards every frame through HazardGrace.
            hazardGraceUntil = Time.time + 1.5f;

            // feedback: static / color burst (not on a blind spirit body)
            if (JJK.SeesThroughOwnEyes(me))
            {
                StaticOverlay.Play();
                PostFx.Flash(new Color(0.6f, 0.9f, 1f), 0.15f, 0.02f, 0.2f, 0.9f, 1f, 0f, 0.2f);
            }
        }
        private float hazardGraceUntil;

        // ---- per-frame: contact damage, body attack ----

        public override void Tick(PlayerControllerB me, float dt)
        {
            if (me.isPlayerDead)
            {
                // On death the stashed items are released at the body's position.
                if (BodyStash.HasAny(Me)) BodyStash.ReleaseAll(Me, PuppetRegistry.VesselPosition(Me) ?? vesselPos);
                CleanupAll();
                return;
            }
            if (HazardGrace)
                ClearHazards(me);
            TickAssign(me, dt);
            // Set by the damage callbacks, which leave the actual switch to this point in the
            // frame.
            if (pendingReturn)
            {
                pendingReturn = false;
                if (Controlling >= 0) SwitchTo(me, -1);
            }
            var all = Mine;

            // controlled puppet vanished? snap back
            // SwitchTo reads the vanished id as the previous one, so the body's pose is kept.
            if (Controlling >= 0 && !all.Any(p => p.Id == Controlling))
            {
                SwitchTo(me, -1);
            }

            // puppet contact damage
            foreach (var p in all)
            {
                if (p.Root == null || !p.Root.activeSelf) continue;
                Vector3 pp = p.Root.transform.position;
                contactTimers.TryGetValue(p.Id, out float t);
                if (EnemyTouching(pp))
                {
                    t -= dt;
                    if (t <= 0f) { t = 1f; DamagePuppet(p.Id, Cfg.PuppetContactDamage.Value); }
                }
                else t = 0f;
                contactTimers[p.Id] = t;
            }

            // body under attack: takes damage, puppet doesn't
            if (Controlling >= 0)
            {
                // The same one-second rhythm as puppets, but against the body's position with its
                // own timer.
                Vector3 vp = PuppetRegistry.VesselPosition(Me) ?? vesselPos;
                if (EnemyTouching(vp))
                {
                    vesselContactTimer -= dt;
                    if (vesselContactTimer <= 0f)
                    {
                        vesselContactTimer = 1f;
                        // Bypass is lowered in finally even if DamagePlayer throws.
                        Patches.Bypass = true;
                        try { me.DamagePlayer(Cfg.BodyContactDamage.Value, true, true, CauseOfDeath.Mauling); }
                        finally { Patches.Bypass = false; }
                        Hud.Toast("Your empty body is under attack!", FX.Red);
                        FX.Shake(ScreenShakeType.Small);
                    }
                }
                else vesselContactTimer = 0f;
            }
        }

        /// <summary>
        /// Counts an enemy within 2.5 vertically and within 1.2 plus its agent radius horizontally,
        /// or 0.5 when it has no agent. Example: a radius of 0.6 gives 1.8. Non-ally coil-heads
        /// that are being watched are ignored.
        /// </summary>
        private static bool EnemyTouching(Vector3 pos)
        {
            foreach (var e in WorldOps.AliveEnemies())
            {
                if (AllyRegistry.IsAlly(e)) continue;
                if (e is SpringManAI && CoilWatch.IsWatched(e)) continue; // nothing to grab
                Vector3 d = e.transform.position - pos;
                if (Mathf.Abs(d.y) > 2.5f) continue;
                d.y = 0;
                float range = 1.2f + (e.agent != null ? e.agent.radius : 0.5f);
                if (d.magnitude < range) return true;
            }
            return false;
        }

        /// <summary>
        /// The player's real HP takes only what the puppet had left, and overkill is not passed on.
        /// Example: 20 HP hit for 30 costs the player 20, leaves -10, and sends a destroyed
        /// message.
        /// </summary>
        public void DamagePuppet(int id, int amount)
        {
            var me = JJK.Local; var p = PuppetRegistry.Get(Me, id);
            if (me == null || p == null || amount <= 0) return;
            // If Hp is already zero or below, taken is not positive, so the player loses nothing
            // but the destroyed message is sent again.
            int taken = Mathf.Min(amount, p.Hp);
            p.Hp -= amount;
            if (taken > 0)
            {
                Patches.Bypass = true; // no bounce back to other puppets
                try { me.DamagePlayer(taken); }
                finally { Patches.Bypass = false; }
            }
            if (p.Hp <= 0)
            {
                int owner = Me;
                Net.Fx(w => { w.Write((byte)FxOp.PuppetDespawn); w.Write(owner); w.Write(id); w.Write((byte)PuppetGoneReason.Destroyed); });
                Hud.Toast(string.Format("Puppet #{0} destroyed", p.Index), FX.Red);
            }
        }

        /// <summary>
        /// Unlike DamagePuppet, this does not damage the player itself. The caller applies the
        /// returned amount, which is the full amount when no puppet is controlled.
        /// </summary>
        public int OnControlledDamage(int amount)
        {
            var p = PuppetRegistry.Get(Me, Controlling);
            if (p == null) return amount;
            int taken = Mathf.Min(amount, Mathf.Max(0, p.Hp));
            p.Hp -= amount;
            if (p.Hp <= 0)
            {
                int owner = Me, id = p.Id;
                Hud.Toast("Your puppet broke - returning to your body", FX.Red);
                pendingReturn = true; // snap back next frame (Tick is the movement owner)
                Runner.Instance.StartCoroutine(DespawnLater(owner, id));
            }
            return taken;
        }

        private IEnumerator DespawnLater(int owner, int id)
        {
            // Waits two frames before the despawn message goes out.
            yield return null; yield return null; // let death/bypass state settle
            Net.Fx(w => { w.Write((byte)FxOp.PuppetDespawn); w.Write(owner); w.Write(id); w.Write((byte)PuppetGoneReason.Destroyed); });
        }

        /// <summary>
        /// Returns false when no puppet is controlled. Otherwise the kill becomes damage equal to
        /// the puppet's remaining HP.
        /// </summary>
        public bool OnControlledKill()
        {
            var me = JJK.Local; var p = PuppetRegistry.Get(Me, Controlling);
            if (me == null || p == null) return false;
            int taken = Mathf.Max(0, p.Hp);
            p.Hp = 0;
            int owner = Me, id = p.Id;
            pendingReturn = true;
            Runner.Instance.StartCoroutine(DespawnLater(owner, id));
            if (taken > 0)
            {
                Patches.Bypass = true;
                try { me.DamagePlayer(taken); }
                finally { Patches.Bypass = false; }
            }
            Hud.Toast("Your puppet was destroyed - returning to your body", FX.Red);
            return true;
        }

        // ---- world effects hitting puppets ----

        public void OnExplosion(Vector3 pos, float killRange, float damageRange, int nonLethal)
        {
            // Iterates over a copy, and measures from one unit above each puppet's root. Inside
            // killRange the puppet takes its full HP, and inside damageRange it takes nonLethal,
            // at least 1.
            foreach (var p in Mine.ToList())
            {
                if (p.Root == null || !p.Root.activeSelf) continue;
                float d = Vector3.Distance(p.Root.transform.position + Vector3.up, pos);
                if (d < killRange) DamagePuppet(p.Id, p.Hp);
                else if (d < damageRange) DamagePuppet(p.Id, Mathf.Max(1, nonLethal));
            }
        }

        // ---- teardown ----

        private void CleanupAll()
        {
            int owner = Me;
            if (owner < 0) return;
            var me = JJK.Local;
            // Stashed items are released only when the player is absent or dead.
            if (BodyStash.HasAny(owner) && (me == null || me.isPlayerDead))
            BodyStash.ReleaseAll(owner, PuppetRegistry.VesselPosition(owner) ?? vesselPos);
            // A living player returns through the normal SwitchTo. Otherwise a control message is
            // sent with previous id -2 and a zeroed previous pose.
            if (Controlling >= 0 && me != null && !me.isPlayerDead)
                SwitchTo(me, -1);
            else if (Controlling >= 0)
            {
                Vector3 vp = vesselPos; float vr = vesselRot;
                Net.Fx(w => { w.Write((byte)FxOp.PuppetControl); w.Write(owner); w.Write(-1); w.Write(-2);
                              w.WriteV3(Vector3.zero); w.Write(0f); w.Write(false); w.WriteV3(vp); w.Write(vr); });
            }
            Controlling = -1;
            // Every remaining puppet is despawned as a plain recall, with no refund.
            foreach (var p in Mine.ToList())
            {
                int id = p.Id;
                Net.Fx(w => { w.Write((byte)FxOp.PuppetDespawn); w.Write(owner); w.Write(id); w.Write((byte)PuppetGoneReason.Despawn); });
            }
        }

        public override void Cleanup() => CleanupAll();
    }
}
