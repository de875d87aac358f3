/*
 * Drives the local player's cursed technique and several world-wide effects every frame from one
 * persistent object. Update refreshes local state every 2 seconds and detects when the ship phase
 * starts, which counts as day end. It then ticks energy regen and the technique, turns skill keys
 * into press, hold and release calls, and ticks the registries and the Infinity effects.
 * LateUpdate runs after every Update, so its domain slowdown, empty-body hunting and ally
 * retaliation write to enemies after their own per-frame logic. The static Instance and Tech are
 * shared with other code; Ensure creates the runner and Shutdown tears it all down. Each subsystem
 * step has its own try/catch, so one failure is logged without stopping the rest.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

namespace JujutsuCompany
{
    public class Runner : MonoBehaviour
    {
        /// <summary>
        /// The single runner; Ensure creates it only while this is null, and Shutdown resets it to
        /// null.
        /// </summary>
        public static Runner Instance;
        /// <summary>
        /// The local player's active technique; while null, no regen, technique tick or skill input
        /// happens.
        /// </summary>
        public static TechBase Tech;

        /// <summary>
        /// Seconds the first skill key has been held since its press; only meaningful while down1
        /// is true, which lasts from press to release.
        /// </summary>
        float held1;
        bool down1;
        /// <summary>
        /// Time of the next 2-second refresh of local state and registry validation.
        /// </summary>
        float nextRefresh;
        /// <summary>
        /// Starts true, so a first frame outside the ship phase changes it to false without ending
        /// a day; only a switch into the ship phase calls OnDayEnded.
        /// </summary>
        bool lastShipPhase = true;
        /// <summary>
        /// Death state from the previous frame, so technique cleanup runs once at the moment of
        /// death rather than every frame.
        /// </summary>
        bool wasDead;
        /// <summary>
        /// Throttle times for the empty-body scan (0.3 s) and the flea check (0.2 s).
        /// </summary>
        float nextHuntScan;
        float nextFleaCheck;

        /// <summary>
        /// Safe to call repeatedly; after the first call it returns at once, so Hud and PostFx are
        /// only ensured alongside a new runner.
        /// </summary>
        public static void Ensure()
        {
            if (Instance != null) return;
            Instance = new GameObject("JJK_Runner").AddComponent<Runner>();
            Hud.Ensure();
            PostFx.Ensure();
        }

        /// <summary>
        /// Cleanup errors are swallowed so the rest of the teardown still runs: local technique and
        /// grade reset, world registries cleared, runner and HUD objects destroyed.
        /// </summary>
        public static void Shutdown()
        {
            try { Tech?.Cleanup(); } catch {}
            Tech = null;
            JJK.LocalTechnique = Technique.None;
            JJK.LocalGrade = Grade.None;
            ClearWorld();
            PuppetVoice.Clear();
            if (Instance != null) Destroy(Instance.gameObject);
            Instance = null;
            if (Hud.Instance != null) Destroy(Hud.Instance.gameObject);
            Hud.Instance = null;
        }

        /// <summary>
        /// Empties every world registry; used both at shutdown and at day end.
        /// </summary>
        public static void ClearWorld()
        {
            InfinityRegistry.Clear();
            DomainRegistry.Clear();
            PuppetRegistry.Clear();
            AllyRegistry.Clear();
            HollowPurpleFx.Clear();
            BodyStash.Clear();
            Charred.Clear();
        }

        /// <summary>
        /// Adds to CanAct the condition that a round exists and the ship has landed.
        /// </summary>
        public static bool CanActNow(PlayerControllerB me) => CanAct(me) && StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase;

        /// <summary>
        /// False for a null, uncontrolled or dead player, and while chat, the terminal or the quick
        /// menu is open.
        /// </summary>
        static bool CanAct(PlayerControllerB me)
        {
            if (me == null || !me.isPlayerControlled || me.isPlayerDead) return false;
            if (me.isTypingChat || me.inTerminalMenu) return false;
            if (me.quickMenuManager != null && me.quickMenuManager.isMenuOpen) return false;
            return true;
        }

        void Update()
        {
            var me = JJK.Local;
            var round = StartOfRound.Instance;
            if (round == null) return;

            PuppetVoice.Tick();

            if (Time.time >= nextRefresh)
            {
                nextRefresh = Time.time + 2f;
                JJK.RefreshLocal();
                InfinityRegistry.Validate();
                PuppetRegistry.Validate();
            }

            if (round.inShipPhase != lastShipPhase)
            {
                lastShipPhase = round.inShipPhase;
                if (round.inShipPhase)
                {
                    OnDayEnded();
                    if (Cfg.RefillCEOnDayEnd.Value && JJK.LocalTechnique != Technique.None)
                    {
                        JJK.CE = JJK.MaxCE;
                        Hud.Toast("Your cursed energy has been restored", FX.Blue);
                    }
                }
            }

            if (me != null)
            {
                // Tracks the highest health seen while alive; health going 100 then 80 leaves the
                // observed maximum at 100.
                if (!me.isPlayerDead && me.health > JJK.ObservedMaxHp) JJK.ObservedMaxHp = me.health;
                if (me.isPlayerDead && !wasDead)
                {
                    // dying cleans up the active technique
                    try { Tech?.Cleanup(); } catch {}
                }
                wasDead = me.isPlayerDead;
            }

            // HandleInput runs after Tech.Tick, so input handlers see the technique's state for
            // this frame.
            if (Tech != null && me != null)
            {
                JJK.TickRegen(Time.deltaTime);
                try { Tech.Tick(me, Time.deltaTime); } catch (Exception e) { Plugin.Log.LogError(e); }
                HandleInput(me);
            }

            // These steps run even without a technique or local player; me may be null here.
            try { DomainRegistry.Tick(me); } catch (Exception e) { Plugin.Log.LogError(e); }
            try { PuppetRegistry.TickAssignments(); BodyStash.Tick(); } catch (Exception e) { Plugin.Log.LogError(e); }
            try { AllyRegistry.Tick(); AllyRegistry.ServerCensus(); AllyRegistry.ServerRegen(); } catch (Exception e) { Plugin.Log.LogError(e); }
            try { InfinityPush(me); } catch (Exception e) { Plugin.Log.LogError(e); }
            try { ShakeOffFleas(me); } catch (Exception e) { Plugin.Log.LogError(e); }
        }

        void LateUpdate()
        {
            try { DomainSlow(); } catch (Exception e) { Plugin.Log.LogError(e); }
            try { HuntEmptyBodies(); } catch (Exception e) { Plugin.Log.LogError(e); }
            try { AllyRegistry.ServerRetaliation(); } catch (Exception e) { Plugin.Log.LogError(e); }
        }

        // the ghost girl, the dog and any enemy listed in the config never go after empty bodies
        public static bool IgnoresBodies(EnemyAI e)
        {
            if (e is DressGirlAI || e is MouthDogAI) return true;
            // An enemy with no enemy type also counts as ignoring bodies. Config entries are
            // comma-separated, trimmed, matched case-insensitively, and empty entries are skipped.
            if (e.enemyType == null) return true;
            var name = e.enemyType.enemyName;
            foreach (var s in Cfg.EmptyBodyIgnoredEnemies.Value.Split(',')) if (s.Trim().Length > 0 && string.Equals(s.Trim(), name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static bool SeesBody(EnemyAI e, GameObject body, Vector3 bodyPos, float range)
        {
            // the body's own colliders are switched off during the check so they don't block the sight line
            var colliders = body.GetComponentsInChildren<Collider>();
            // The previous enabled flags are recorded so the finally block restores them exactly,
            // even if the sight check throws.
            var enabled = new bool[colliders.Length];
            for (int i=0;i<colliders.Length;i++) { enabled[i] = colliders[i].enabled; colliders[i].enabled = false; }
            try
            {
                // An enemy with no eye passes its own transform as the last argument of the check.
                Transform blocker = e.eye != null ? null : e.transform;
                // Aims 1.2 units above the body position, and rounds the range up to a whole
                // number, so 12.3 becomes 13.
                return e.CheckLineOfSightForPosition(bodyPos + Vector3.up * 1.2f, 60f, Mathf.CeilToInt(range), 2f, blocker);
            }
            finally { for (int i=0;i<colliders.Length;i++) colliders[i].enabled = enabled[i]; }
        }

        // an inherited hunt lasts longer and is not replaced by the regular body scan
        public void InheritAggro(EnemyAI e, int owner, int puppetId)
        {
            // Null, dead and allied enemies are ignored; any current hunt for the enemy, scan or
            // inherited, is replaced by a 15-second inherited one.
            if (e == null || e.isEnemyDead || AllyRegistry.IsAlly(e)) return;
            hunting[e] = new Hunt { Owner = owner, PuppetId = puppetId, Until = Time.time + 15f, Inherited = true };
        }

        // enemies that can see an empty body within range are sent after it
        void HuntEmptyBodies()
        {
            // Turning the option off drops every hunt at once.
            if (!Cfg.EnemiesHuntEmptyBody.Value) { hunting.Clear(); return; }

            if (Time.time >= nextHuntScan)
            {
                nextHuntScan = Time.time + 0.3f;
                // The vessel list is copied into a new list before the enemy loop goes through it.
                var bodies = new List<(int Owner, GameObject Vessel)>(PuppetRegistry.VesselObjects);
                if (bodies.Count > 0)
                {
                    float aggroRange = Cfg.EmptyBodyAggroRange.Value;
                    foreach (var e in WorldOps.AliveEnemies())
                    {
                        // Only enemies this client owns are considered, since only the owner
                        // steers them.
                        if (!e.IsOwner || AllyRegistry.IsAlly(e) || e.agent == null) continue;
                        if (IgnoresBodies(e)) continue;
                        // a watched coil-head is left alone
                        if (e is SpringManAI && CoilWatch.IsWatched(e)) continue;
                        // Inherited hunts are never overwritten by the scan.
                        if (hunting.TryGetValue(e, out var wasHunting) && wasHunting.Inherited) continue;
                        var mp = e.transform.position;
                        foreach (var (owner, vessel) in bodies)
                        {
                            var bp = vessel.transform.position;
                            // The cheap distance check comes before the sight check; the first
                            // body an enemy can see wins, giving an 8-second hunt with PuppetId
                            // -1.
                            if (Vector3.Distance(mp, bp) > aggroRange) continue;
                            if (!SeesBody(e, vessel, bp, aggroRange)) continue;
                            hunting[e] = new Hunt { Owner = owner, PuppetId = -1, Until = Time.time + 8f };
                            break;
                        }
                    }
                }
            }

            // This pass runs every frame. Stale entries are collected first and removed after the
            // loop, because removing from the dictionary while enumerating it throws.
            List<EnemyAI> stale = null;
            foreach (var kv in hunting)
            {
                var e = kv.Key;
                var h = kv.Value;
                var target = PuppetRegistry.BodyTransform(h.Owner, h.PuppetId);
                // A hunt ends when the enemy is gone or dead, the body is gone, time is up, or the
                // agent can't path.
                if (e == null || e.isEnemyDead || target == null || Time.time > h.Until || e.agent == null || !e.agent.enabled || !e.agent.isOnNavMesh)
                {
                    (stale ??= new List<EnemyAI>()).Add(e);
                    continue;
                }
                // Hunts of enemies owned by another client are kept but not steered from here.
                if (!e.IsOwner) continue;
                if (e is SpringManAI && CoilWatch.IsWatched(e)) continue;
                var dest = target.position;
                float remaining = Vector3.Distance(e.transform.position, dest);
                // an inherited hunt is extended while the enemy is close to the body
                if (h.Inherited && remaining < 30f) h.Until = Mathf.Max(h.Until, Time.time + 4f);
                // an enemy already chasing a player nearer than the body keeps that target instead
                var owner = JJK.PlayerByIndex(h.Owner);
                bool fighting = e.targetPlayer != null && e.targetPlayer != owner && e.movingTowardsTargetPlayer && Vector3.Distance(e.transform.position, e.targetPlayer.transform.position) < remaining;
                // A scan hunt also gives way when the enemy is chasing the body's owner and the
                // owner is nearer than the body; an inherited hunt does not.
                if (!h.Inherited && e.targetPlayer != null && e.targetPlayer == owner && e.movingTowardsTargetPlayer && Vector3.Distance(e.transform.position, owner.transform.position) < remaining) fighting = true;
                if (fighting) continue;
                // Player chasing is switched off and the enemy is sent to the body, with its speed
                // raised to at least 3.5.
                e.movingTowardsTargetPlayer = false;
                e.moveTowardsDestination = true;
                e.destination = dest;
                e.agent.isStopped = false;
                if (e.agent.speed < 3.5f) e.agent.speed = 3.5f;
                e.agent.SetDestination(dest);
            }
            if (stale != null) foreach (var e in stale) hunting.Remove(e);
        }

        void HandleInput(PlayerControllerB me)
        {
            var inputs = Inputs.Instance;
            if (inputs == null || Tech == null) return;

            bool act = CanAct(me);

            bool ctrl = inputs.Modifier != null && inputs.Modifier.IsPressed();

            // techniques are disabled while the ship is in orbit
            var round = StartOfRound.Instance;
            if (act && round != null && round.inShipPhase)
            {
                if (inputs.Skill1.WasPressedThisFrame() || inputs.Skill2.WasPressedThisFrame()) Hud.Toast("Cursed techniques can't be used in orbit - land first", Color.gray);
                return;
            }

            // A press starts hold tracking with the Ctrl modifier passed along. Each later frame
            // adds deltaTime while the key is held and the player can act. Letting go, or losing
            // the ability to act, fires Release1 with the total, so three frames of 0.016 s
            // release with 0.048.
            if (inputs.Skill1.WasPressedThisFrame() && act)
            {
                down1 = true;
                held1 = 0f;
                Safe(() => Tech.Press1(me, ctrl));
            }
            if (down1)
            {
                if (inputs.Skill1.IsPressed() && act)
                {
                    held1 += Time.deltaTime;
                    float h = held1;
                    Safe(() => Tech.Hold1(me, h));
                }
                else
                {
                    down1 = false;
                    float h = held1;
                    Safe(() => Tech.Release1(me, h));
                }
            }
            if (inputs.Skill2.WasPressedThisFrame() && act)
            {
                Safe(() => Tech.Press2(me, ctrl));
            }
        }

        /// <summary>
        /// Runs one technique callback and logs any exception with a prefix, so a failing handler
        /// never breaks the frame.
        /// </summary>
        static void Safe(Action a)
        {
            try { a(); } catch (Exception e) { Plugin.Log.LogError("Technique error: " + e); }
        }

        void OnDayEnded()
        {
            // Errors from the technique's day-end hook are ignored so ClearWorld still runs.
            try { Tech?.OnDayEnd(); } catch {}
            ClearWorld();
        }

        // with Infinity up, a snare flea clinging to the local player is knocked off
        void ShakeOffFleas(PlayerControllerB me)
        {
            // Runs at most every 0.2 s and only while the local player's Infinity is active.
            if (me == null || me.isPlayerDead || !InfinityRegistry.IsActive(me) || Time.time < nextFleaCheck) return;
            nextFleaCheck = Time.time + 0.2f;
            foreach (var e in WorldOps.AliveEnemies())
                if (e is CentipedeAI c && c.clingingToPlayer == me)
                {
                    // Every centipede clinging to the local player is released, with a ripple just
                    // above the camera and a small screen shake.
                    c.StopClingingServerRpc(false);
                    InfinityRegistry.Ripple(me, me.gameplayCamera.transform.position + Vector3.up * 0.4f);
                    FX.Shake(ScreenShakeType.Small);
                }
        }

        /// <summary>
        /// For every living player with Infinity active, enemies within the radius horizontally and
        /// within 3 units vertically are pushed to the edge of the radius. Masked enemies, allies
        /// and, if the config says so, the ghost girl are exempt.
        /// </summary>
        void InfinityPush(PlayerControllerB me)
        {
            float radius = Cfg.InfinityRadius.Value;
            foreach (int idx in InfinityRegistry.Active)
            {
                var p = JJK.PlayerByIndex(idx);
                if (p == null || p.isPlayerDead) continue;
                var center = p.transform.position;
                foreach (var e in WorldOps.AliveEnemies())
                {
                    if (e is MaskedPlayerEnemy) continue;
                    if (AllyRegistry.IsAlly(e)) continue;
                    if (e is DressGirlAI && !Cfg.InfinityAffectsGhostGirl.Value) continue;
                    var d = e.transform.position - center;
                    if (Mathf.Abs(d.y) > 3f) continue;
                    d.y = 0f;
                    float dist = d.magnitude;
                    if (dist >= radius) continue;
                    // Ripples are shown only around the local player, but for every enemy inside,
                    // even ones another client owns.
                    if (p == me) InfinityRegistry.Ripple(me, e);

                    if (!e.IsOwner) continue;
                    // An enemy nearly at the centre (under 0.05) is pushed along the player's
                    // forward. With radius 4, an enemy 1 unit east goes to 4 units east, at its
                    // own height.
                    Vector3 dir = dist > 0.05f ? d / dist : p.transform.forward;
                    var dest = new Vector3(center.x, e.transform.position.y, center.z) + dir * radius;
                    if (e.agent != null && e.agent.enabled && e.agent.isOnNavMesh)
                    {
                        // The warp happens only if a navmesh point lies within 1.5 units of the
                        // target, but velocity is zeroed either way; enemies without a usable
                        // agent are moved directly.
                        if (NavMesh.SamplePosition(dest, out var hit, 1.5f, NavMesh.AllAreas)) e.agent.Warp(hit.position);
                        e.agent.velocity = Vector3.zero;
                    }
                    else
                    {
                        e.transform.position = dest;
                    }
                }
            }
        }

        void DomainSlow()
        {
            // Nothing to do when no domain is active and no enemy is still recorded as slowed.
            if (DomainRegistry.Active.Count == 0 && slowed.Count == 0) return;
            float factor = Mathf.Clamp(Cfg.DomainSlow.Value, 0.05f, 1f);
            // the recorded speed shows whether the game has changed the enemy's speed since it was slowed
            foreach (var e in WorldOps.AliveEnemies())
            {
                if (!e.IsOwner || e.agent == null || AllyRegistry.IsAlly(e)) continue;
                if (DomainRegistry.Containing(e.transform.position) != null)
                {
                    // Slows an enemy when it is first seen inside, or when its speed differs from
                    // the recorded value. With factor 0.5, speed 6 becomes 3 and 3 is recorded; if
                    // the game later sets 8, it becomes 4.
                    if (!slowed.TryGetValue(e, out float recorded) || Mathf.Abs(e.agent.speed - recorded) > 0.001f)
                    {
                        float now = e.agent.speed * factor;
                        e.agent.speed = now;
                        slowed[e] = now;
                    }
                }
                else if (slowed.TryGetValue(e, out float original))
                {
                    // On leaving, speed is restored only if it still matches the recorded value,
                    // so 3 / 0.5 gives 6 back; a speed the game has changed is left alone.
                    if (Mathf.Abs(e.agent.speed - original) < 0.001f) e.agent.speed = original / factor;
                    slowed.Remove(e);
                }
            }
            // With no active domain, any remaining records are dropped.
            if (DomainRegistry.Active.Count == 0) slowed.Clear();
        }

        /// <summary>
        /// slowed maps each enemy to the speed it was set to when slowed; hunting maps each enemy
        /// to its current hunt.
        /// </summary>
        readonly Dictionary<EnemyAI, float> slowed = new Dictionary<EnemyAI, float>();
        readonly Dictionary<EnemyAI, Hunt> hunting = new Dictionary<EnemyAI, Hunt>();
        /// <summary>
        /// Owner is a player index, PuppetId is -1 for scan hunts, Until is a Time.time deadline,
        /// and Inherited marks hunts from InheritAggro.
        /// </summary>
        class Hunt { public int Owner; public int PuppetId; public float Until; public bool Inherited; }
    }
}
