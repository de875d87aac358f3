/*
 * Keeps the registry of enemies turned into allies of a player index, and steers each of them
 * through an AllyBrain component. MarkPending queues a network id with its owner, and Tick later
 * resolves it into the allies map. Mark then attaches the brain and clears the enemy's player
 * targeting. The static tables are shared by every brain: each owner's mode, one pack target per
 * owner and area, the Provoked table of enemies that strike back at an ally that hit them, and
 * speed samples used to pace a pack. ServerRegen, ServerCensus and ServerRetaliation do nothing
 * off the server and must be called repeatedly. Brains think on the server and only smooth
 * position and animation on clients.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace JujutsuCompany
{
    // Tracks who belongs to which mage.
    public static class AllyRegistry
    {
        /// <summary>
        /// Allied enemy to owning player index; Tick prunes entries whose enemy is destroyed or
        /// dead.
        /// </summary>
        private static readonly Dictionary<EnemyAI, int> allies = new Dictionary<EnemyAI, int>();
        /// <summary>
        /// Network ids whose enemy object may not exist locally yet, each with its owner and a
        /// deadline 10 seconds after MarkPending.
        /// </summary>
        private static readonly List<(ulong id, int owner, float expires)> pending = new List<(ulong, int, float)>();
        /// <summary>
        /// Owners with no entry here read as Protect through ModeOf.
        /// </summary>
        private static readonly Dictionary<int, AllyMode> modes = new Dictionary<int, AllyMode>();
        /// <summary>
        /// Per-network-id speed, consulted by NativeSpeed only after the overrides and the census
        /// have no answer.
        /// </summary>
        public static readonly Dictionary<ulong, float> CapturedSpeed = new Dictionary<ulong, float>();

        /// <summary>
        /// Per enemy name, the most recent agent speeds (at most 60) seen on moving, non-allied
        /// enemies, pooled across every enemy of that name.
        /// </summary>
        private static readonly Dictionary<string, List<float>> census = new Dictionary<string, List<float>>();
        private static float nextCensus;
        /// <summary>
        /// Victim to (attacker, expiry time, earliest next retaliation hit); AllyBrain.Attack
        /// writes it and ServerRetaliation consumes it.
        /// </summary>
        public static readonly Dictionary<EnemyAI, (EnemyAI attacker, float until, float nextHit)> Provoked = new Dictionary<EnemyAI, (EnemyAI, float, float)>();
        /// <summary>
        /// One shared hunt target per owner and inside/outside area, so every ally of that owner in
        /// that area converges on the same enemy.
        /// </summary>
        public static readonly Dictionary<(int owner, bool outside), EnemyAI> PackTarget = new Dictionary<(int, bool), EnemyAI>();

        /// <summary>
        /// Per ally, the HP ceiling recorded on its first regen pass and the time of its next heal.
        /// </summary>
        private static readonly Dictionary<EnemyAI, (int hp, float next)> regen = new Dictionary<EnemyAI, (int, float)>();

        public static bool IsAlly(EnemyAI e) { return e != null && allies.ContainsKey(e); }
        /// <summary>
        /// Non-allies give -1.
        /// </summary>
        public static int OwnerOf(EnemyAI e) { return allies.TryGetValue(e, out int o) ? o : -1; }
        public static IEnumerable<EnemyAI> All { get { return allies.Keys; } }

        /// <summary>
        /// Entries that do not resolve within 10 seconds are discarded by Tick.
        /// </summary>
        public static void MarkPending(ulong id, int owner) { pending.Add((id, owner, Time.time + 10f)); }

        public static List<EnemyAI> PackOf(int owner, bool outside)
        {
            // Members appear in dictionary enumeration order, and PackMove uses each member's
            // index in this list as its formation slot.
            return allies.Where(kv => kv.Value == owner && kv.Key != null && !kv.Key.isEnemyDead && kv.Key.isOutside == outside)
                         .Select(kv => kv.Key).ToList();
        }

        public static void ServerRegen()
        {
            if (!Net.IsServer) return;
            // Snapshot of the keys, so the loop works from a fixed list of allies.
            foreach (var e in allies.Keys.ToList())
            {
                if (e == null || e.isEnemyDead) continue;
                if (!regen.TryGetValue(e, out var st))
                {
                    // First visit only records the current HP (at least 1) as the ceiling and
                    // schedules the first heal one interval later, so nothing heals on this call.
                    regen[e] = (UnityEngine.Mathf.Max(1, e.enemyHP), Time.time + Cfg.AllyRegenInterval.Value);
                    continue;
                }
                if (Time.time < st.next) continue;
                st.next = Time.time + Cfg.AllyRegenInterval.Value;
                // Heals one HP per interval, never above the ceiling: with ceiling 3, HP 1 and a 2
                // s interval, the ally is back at 3 about 4 s after the first heal is due.
                if (e.enemyHP < st.hp) e.enemyHP++;
                // The tuple is a copy, so the new heal time only takes effect once it is written
                // back.
                regen[e] = st;
            }
        }

        public static AllyMode ModeOf(int owner) { return modes.TryGetValue(owner, out AllyMode m) ? m : AllyMode.Protect; }
        public static void SetMode(int owner, AllyMode m)
        {
            modes[owner] = m;
            // Drops both area targets so the next hunt under the new mode chooses afresh.
            PackTarget.Remove((owner, true)); PackTarget.Remove((owner, false));
        }

        /// <summary>
        /// Order of precedence: config override, median of at least 4 census samples, captured
        /// speed, per-class table, config default.
        /// </summary>
        public static float NativeSpeed(EnemyAI e)
        {
            string name = e.enemyType != null ? e.enemyType.enemyName : "";
            // Overrides are comma-separated "Name=speed" pairs matched case-insensitively against
            // the enemy name and parsed with the invariant culture. For example, "Name=3.5" gives
            // 3.5, and any parsed value below 0.1 is raised to 0.1.
            foreach (var pair in Cfg.AllySpeedOverrides.Value.Split(','))
            {
                var kv = pair.Split('=');
                if (kv.Length == 2 && kv[0].Trim().Equals(name, System.StringComparison.OrdinalIgnoreCase) &&
                    float.TryParse(kv[1].Trim(), System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out float s))
                    return Mathf.Max(0.1f, s);
            }
            if (census.TryGetValue(name, out var samples) && samples.Count >= 4)
            {
                // Median: sorted [2,3,4,5,9] gives index 2, so 4. With an even count the upper
                // middle is taken, so for 4 samples index 2.
                var sorted = samples.OrderBy(x => x).ToList();
                return sorted[sorted.Count / 2];
            }
            if (CapturedSpeed.TryGetValue(e.NetworkObjectId, out float captured)) return captured;
            // Keyed by the runtime class name, not the enemy name.
            if (nativeByClass.TryGetValue(e.GetType().Name, out float t)) return t;
            return Cfg.AllySpeed.Value;
        }

        private static readonly Dictionary<string, float> nativeByClass = new Dictionary<string, float>
        {
            {"BlobAI",0.6f}, {"CentipedeAI",4f}, {"CrawlerAI",7f}, {"FlowermanAI",6f},
            {"HoarderBugAI",6f}, {"NutcrackerEnemyAI",5.5f}, {"PufferAI",4f}, {"SandSpiderAI",4.5f},
            {"SpringManAI",6f}, {"ButlerEnemyAI",5f}, {"MaskedPlayerEnemy",5f}, {"JesterAI",5f},
            {"BaboonBirdAI",10f}, {"MouthDogAI",8f}, {"ForestGiantAI",5f}, {"RadMechAI",4f},
            {"BushWolfEnemy",8f}, {"CaveDwellerAI",4.5f}, {"FlowerSnakeEnemy",6f}, {"RedLocustBees",6f},
            {"GiantKiwiAI",12f},
        };

        public static void ServerCensus()
        {
            // Samples at most every 0.5 s.
            if (!Net.IsServer || Time.time < nextCensus) return;
            nextCensus = Time.time + 0.5f;
            foreach (var e in WorldOps.AliveEnemies())
            {
                // Allies are excluded, so the census reflects how wild enemies of each kind move.
                if (IsAlly(e) || e.agent == null || !e.agent.enabled || e.enemyType == null) continue;
                float rate = e.agent.speed;
                // Idle or near-zero-speed agents are skipped so that standing enemies do not pull
                // the median down.
                if (rate < 0.05f || e.agent.velocity.sqrMagnitude < 0.01f) continue;
                if (!census.TryGetValue(e.enemyType.enemyName, out var list)) census[e.enemyType.enemyName] = list = new List<float>();
                list.Add(rate);
                // Drops the oldest sample, keeping the last 60 for that name.
                if (list.Count > 60) list.RemoveAt(0);
            }
        }

        public static void ServerRetaliation()
        {
            if (!Net.IsServer || Provoked.Count == 0) return;
            // Snapshot, because entries are removed or rewritten inside the loop.
            foreach (var kv in Provoked.ToList())
            {
                var t = kv.Value;
                EnemyAI attacker = t.attacker; float until = t.until; float nextHit = t.nextHit;
                EnemyAI victim = kv.Key;
                // The entry ends when either side is gone, the window has passed, or the victim
                // has since become an ally.
                if (victim == null || victim.isEnemyDead || attacker == null || attacker.isEnemyDead || Time.time > until || IsAlly(victim)) { Provoked.Remove(victim); continue; }
                // Only the instance owning the victim steers it; elsewhere the entry is kept
                // untouched.
                if (!victim.IsOwner || victim.agent == null || !victim.agent.enabled || !victim.agent.isOnNavMesh) continue;
                Vector3 tgt = attacker.transform.position;
                // Turns off player chasing so the enemy's own movement heads for the attacker
                // instead.
                victim.movingTowardsTargetPlayer = false;
                victim.moveTowardsDestination = true;
                victim.destination = tgt;
                victim.agent.isStopped = false;
                victim.agent.SetDestination(tgt);
                // Reach is 1.4 plus both agent radii, using 0.5 when the attacker has no agent:
                // radii 0.7 and 0.5 give 2.6 m.
                float reach = 1.4f + victim.agent.radius + (attacker.agent != null ? attacker.agent.radius : 0.5f);
                if (Vector3.Distance(victim.transform.position, tgt) < reach && Time.time >= nextHit)
                {
                    // Cooldown is set before the animation attempt.
                    nextHit = Time.time + Cfg.HostileAttackInterval.Value;
                    try
                    {
                        // Fires the first trigger whose name contains "attack". Any animator
                        // exception is swallowed so the damage below still lands.
                        if (victim.creatureAnimator != null)
                            foreach (var p in victim.creatureAnimator.parameters)
                                if (p.type == UnityEngine.AnimatorControllerParameterType.Trigger && p.name.ToLowerInvariant().Contains("attack"))
                                { victim.creatureAnimator.SetTrigger(p.name); break; }
                    }
                    catch { }
                    // Damage goes straight onto the ally's HP, and a kill is issued once it
                    // reaches zero.
                    attacker.enemyHP -= Cfg.HostileDamageToAlly.Value;
                    Vector3 from = WorldOps.EnemyCenter(victim), to = WorldOps.EnemyCenter(attacker);
                    Net.BroadcastFxFromServer(w => { w.Write((byte)FxOp.AllyAttack); w.WriteV3(from); w.WriteV3(to); });
                    if (attacker.enemyHP <= 0) ServerOps.KillEnemy(attacker, true);
                }
                // Writes back the new nextHit; the expiry is kept as it was.
                Provoked[victim] = (attacker, until, nextHit);
            }
        }

        public static void Tick()
        {
            // Walks backwards so RemoveAt does not skip the following entry.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                var (id, owner, expires) = pending[i];
                var e = Net.FindEnemy(id);
                // Found ids become allies; ids not yet found are kept until their deadline passes.
                if (e != null) { Mark(e, owner); pending.RemoveAt(i); }
                else if (Time.time > expires) pending.RemoveAt(i);
            }
            // Snapshot, because removal happens while iterating; destroyed enemies compare equal
            // to null here.
            foreach (var e in allies.Keys.ToList()) if (e == null || e.isEnemyDead) allies.Remove(e);
        }

        private static void Mark(EnemyAI e, int owner)
        {
            allies[e] = owner;
            // Reuses a brain already on the object, then hands it the enemy and owner before its
            // Start runs.
            var brain = e.gameObject.GetComponent<AllyBrain>() ?? e.gameObject.AddComponent<AllyBrain>();
            brain.Enemy = e; brain.Owner = owner;
            // Drops any player the enemy was chasing at the moment it turns.
            e.targetPlayer = null;
            e.movingTowardsTargetPlayer = false;
            if (Cfg.DebugLogging.Value) Plugin.Log.LogInfo($"{e.enemyType.enemyName} is now an ally of player {owner}");
        }

        public static void Clear()
        {
            // Modes and census samples survive a Clear.
            allies.Clear(); pending.Clear(); Provoked.Clear(); PackTarget.Clear(); regen.Clear();
            CapturedSpeed.Clear();
        }
    }

    // One per ally. Drives the vanilla AI of the allied enemy.
    public class AllyBrain : MonoBehaviour
    {
        /// <summary>
        /// Set by AllyRegistry.Mark right after the component is added; Start reads Enemy.
        /// </summary>
        public EnemyAI Enemy;
        public int Owner;
        /// <summary>
        /// Current fight target, re-chosen every think; ThreatToOwner keeps it while it stays a
        /// valid threat.
        /// </summary>
        private EnemyAI target;
        private float nextThink, nextAttack, nextSync;
        /// <summary>
        /// Position last frame, used to derive velocity from actual movement.
        /// </summary>
        private Vector3 lastPos;
        private GameObject wisp;
        private Animator anim;
        /// <summary>
        /// Animator parameter names, sorted by name and type in Start.
        /// </summary>
        private readonly List<string> speedFloats = new List<string>();
        private readonly List<string> moveBools = new List<string>();
        private readonly List<string> attackTriggers = new List<string>();
        /// <summary>
        /// Formation speed set by PackMove; reset to 0 at each think so the native speed applies
        /// otherwise.
        /// </summary>
        private float packPace;
        /// <summary>
        /// Side point around a slime, reused until detourUntil (3 s after it is set).
        /// </summary>
        private Vector3 detour;
        private float detourUntil;

        /// <summary>
        /// Builds a glowing wisp parented to the enemy and finds the animator parameters that
        /// Update and Attack drive.
        /// </summary>
        private void Start()
        {
            lastPos = transform.position;
            wisp = FX.Sphere(transform.position, 0.22f, FX.Glow(FX.Purple, 4f, 1f), transform);
            float h = Enemy.eye != null ? Enemy.eye.position.y - transform.position.y + 0.8f : 2.4f;
            // Height is eye height above the feet plus 0.8 (2.4 with no eye), clamped to 1.5–8: an
            // eye 1.2 up gives 2.0.
            wisp.transform.localPosition = Vector3.up * Mathf.Clamp(h, 1.5f, 8f);
            wisp.AddComponent<Spinner>().Bob = 0.15f;
            FX.AddLight(wisp, FX.Purple, 1500f, 4f);
            FX.Particles(wisp.transform.position, FX.CurseViolet, 0, 0.4f, 0.05f, 1f, 10f, 0.15f, -0.2f, wisp.transform, 5f, false, 2f);

            // classify the creature's own parameters by name
            anim = Enemy.creatureAnimator;
            if (anim != null)
                foreach (var p in anim.parameters)
                {
                    // A name containing "walk" lands in speedFloats if it is a float and in
                    // moveBools if it is a bool, since each parameter has a single type.
                    string n = p.name.ToLowerInvariant();
                    if (p.type == AnimatorControllerParameterType.Float && (n.Contains("speed") || n.Contains("velocity") || n.Contains("walk"))) speedFloats.Add(p.name);
                    if (p.type == AnimatorControllerParameterType.Bool && (n.Contains("walk") || n.Contains("moving") || n.Contains("run"))) moveBools.Add(p.name);
                    if (p.type == AnimatorControllerParameterType.Trigger && (n.Contains("attack") || n.Contains("hit") || n.Contains("bite") || n.Contains("swing"))) attackTriggers.Add(p.name);
                }
        }

        private void OnDestroy() { FX.Destroy(wisp); }

        private void Update()
        {
            // Turns itself off for good once the enemy is gone or dead.
            if (Enemy == null || Enemy.isEnemyDead) { enabled = false; return; }

            // The server steers the agent. Clients ease toward serverPosition by deltaTime×10 of
            // the gap, about 17% per frame at 60 fps.
            if (Net.IsServer) ServerThink();
            else transform.position = Vector3.Lerp(transform.position, Enemy.serverPosition, Mathf.Clamp01(Time.deltaTime * 10f));

            // facing and animation follow whatever position actually moved, so they are right locally as well as remotely
            Vector3 vel = (transform.position - lastPos) / Mathf.Max(0.0001f, Time.deltaTime);
            // Velocity comes from real displacement, so it also works for the client-side
            // smoothing.
            lastPos = transform.position;
            vel.y = 0f;
            // Only clients turn here; on the server the agent and Attack set the facing.
            if (!Net.IsServer && vel.sqrMagnitude > 0.05f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(vel.normalized), Time.deltaTime * 8f);

            if (anim != null)
            {
                foreach (var f in speedFloats) anim.SetFloat(f, vel.magnitude);
                // Move bools are true above 0.3 m/s.
                foreach (var b in moveBools) anim.SetBool(b, vel.magnitude > 0.3f);
            }
        }

        private void ServerThink()
        {
            var agent = Enemy.agent;
            // Does nothing when the agent is missing, disabled or off the navmesh.
            if (agent == null || !agent.enabled || !agent.isOnNavMesh) return;

            // Runs every frame; packPace comes from the last PackMove call.
            agent.speed = packPace > 0 ? packPace : AllyRegistry.NativeSpeed(Enemy);
            agent.isStopped = false;
            // Cleared every frame so the enemy's own AI does not pick a player back up.
            Enemy.targetPlayer = null;
            Enemy.movingTowardsTargetPlayer = false;

            if (Time.time >= nextThink)
            {
                // Targets and destinations are re-evaluated every 0.25 s, while speed, attack and
                // sync run each frame.
                nextThink = Time.time + 0.25f;
                AllyMode mode = AllyRegistry.ModeOf(Owner);
                packPace = 0;
                // Passive has no target, Protect defends the owner, and any other mode hunts.
                target = mode == AllyMode.Passive ? null : mode == AllyMode.Protect ? ThreatToOwner() : HuntTarget();
                Vector3 dest; bool holdPlace = false;
                // An Attack-mode ally with no target holds position while its owner is in the
                // other area; without a target in other cases it follows.
                if (target != null && mode == AllyMode.Attack) dest = PackMove(target);
                else if (target != null) dest = target.transform.position;
                else if (mode == AllyMode.Attack && !OwnerInMyArea())
                    { dest = transform.position; holdPlace = true; }
                else dest = FollowPoint();
                // Stops 1.6 m from a target, 0.5 m when holding, and at the follow distance
                // otherwise.
                agent.stoppingDistance = target != null ? 1.6f : holdPlace ? 0.5f : Cfg.AllyFollowDistance.Value;
                agent.SetDestination(AvoidSlimes(dest));
            }

            // Strikes when within 3 m, regardless of the think timer, limited by the attack
            // cooldown.
            if (target != null && Time.time >= nextAttack && Vector3.Distance(transform.position, target.transform.position) < 3f)
            {
                nextAttack = Time.time + Cfg.AllyAttackInterval.Value;
                Attack(target);
            }

            if (Time.time >= nextSync)
            {
                nextSync = Time.time + 0.1f;
                // Pushes the position to clients every 0.1 s; exceptions are ignored.
                try { Enemy.SyncPositionToClients(); } catch { }
            }
        }

        private bool Fightable(EnemyAI e)
        {
            // Excludes itself, dead enemies, fellow allies, four listed classes, types that cannot
            // die, and enemies in the other area.
            if (e == null || e == Enemy || e.isEnemyDead || AllyRegistry.IsAlly(e)) return false;
            if (e is DressGirlAI || e is BlobAI || e is SandWormAI || e is DocileLocustBeesAI) return false;
            if (e.enemyType == null || !e.enemyType.canDie) return false;
            return e.isOutside == Enemy.isOutside;
        }

        private bool OwnerInMyArea()
        {
            var owner = JJK.PlayerByIndex(Owner);
            if (owner == null || owner.isPlayerDead || !owner.isPlayerControlled) return false;
            // True when the owner is alive, controlled, and indoors exactly when this ally is.
            return Enemy.isOutside ? !owner.isInsideFactory : owner.isInsideFactory;
        }

        private EnemyAI ThreatToOwner()
        {
            var owner = JJK.PlayerByIndex(Owner);
            // Keeps the current target while it still qualifies, instead of switching to a nearer
            // one.
            if (target != null && Fightable(target) && IsThreat(target, owner)) return target;
            EnemyAI best = null; float bestDist = float.MaxValue;
            foreach (var e in WorldOps.AliveEnemies())
            {
                if (!Fightable(e) || !IsThreat(e, owner)) continue;
                float d = Vector3.Distance(transform.position, e.transform.position);
                if (d < bestDist) { bestDist = d; best = e; }
            }
            return best;
        }

        private bool IsThreat(EnemyAI e, GameNetcodeStuff.PlayerControllerB owner)
        {
            // An enemy provoked by this ally and within 6 m is a threat even with no owner.
            // Otherwise it must be targeting the owner within the protect range.
            if (AllyRegistry.Provoked.TryGetValue(e, out var prov) && prov.attacker == Enemy &&
                Vector3.Distance(e.transform.position, transform.position) < 6f) return true;
            if (owner == null || owner.isPlayerDead) return false;
            if (Vector3.Distance(e.transform.position, owner.transform.position) > Cfg.AllyProtectRange.Value) return false;
            return e.targetPlayer == owner;
        }

        private EnemyAI HuntTarget()
        {
            var key = (Owner, Enemy.isOutside);
            // Reuses the shared pack target; whichever ally finds a new one first writes it for
            // the rest.
            if (AllyRegistry.PackTarget.TryGetValue(key, out var current) && current != null && Fightable(current)) return current;
            var pack = AllyRegistry.PackOf(Owner, Enemy.isOutside);
            // Picks the enemy nearest the pack's centroid, not nearest this ally.
            Vector3 centre = Centroid(pack);
            EnemyAI best = null; float bestDist = float.MaxValue;
            foreach (var e in WorldOps.AliveEnemies())
            {
                if (!Fightable(e)) continue;
                float d = Vector3.Distance(centre, e.transform.position);
                if (d < bestDist) { bestDist = d; best = e; }
            }
            if (best != null) AllyRegistry.PackTarget[key] = best; else AllyRegistry.PackTarget.Remove(key);
            return best;
        }

        private Vector3 Centroid(List<EnemyAI> pack)
        {
            // An empty pack falls back to this ally's own position.
            if (pack.Count == 0) return transform.position;
            Vector3 c = Vector3.zero;
            foreach (var p in pack) c += p.transform.position;
            return c / pack.Count;
        }

        private Vector3 PackMove(EnemyAI tgt)
        {
            var pack = AllyRegistry.PackOf(Owner, Enemy.isOutside);
            Vector3 centre = Centroid(pack);
            float dist = Vector3.Distance(transform.position, tgt.transform.position);
            // Alone, or within 9 m of the target, the ally charges straight in.
            if (pack.Count <= 1 || dist < 9f) return tgt.transform.position;

            const float minPace = 2f;
            float worst = float.MaxValue;
            foreach (var p in pack)
            { float s = AllyRegistry.NativeSpeed(p); if (s >= minPace) worst = Mathf.Min(worst, s); }
            if (worst < float.MaxValue) packPace = worst;

            bool pull = false;
            // If any member has strayed over 10 m from the centroid, members more than 3 m away
            // regroup at it.
            foreach (var p in pack) if (Vector3.Distance(p.transform.position, centre) > 10f) { pull = true; break; }
            if (pull && Vector3.Distance(transform.position, centre) > 3f) return centre;

            Vector3 fwd = tgt.transform.position - centre;
            fwd.y = 0;
            Vector3 right = fwd.sqrMagnitude > 0.01f ? Vector3.Cross(Vector3.up, fwd.normalized) : Vector3.right;
            // Slot offset across the line to the target: a pack of 3 gets -1.6, 0 and 1.6 m.
            float offset = (pack.IndexOf(Enemy) - (pack.Count - 1) * 0.5f) * 1.6f;
            // Snaps the slot to the navmesh within 2 m, else aims at the target itself.
            return NavMesh.SamplePosition(tgt.transform.position + right * offset, out var hit, 2f, NavMesh.AllAreas) ? hit.position : tgt.transform.position;
        }

        private Vector3 AvoidSlimes(Vector3 dest)
        {
            Vector3 from = transform.position;
            // Only slimes within 12 m matter, and the nearest one is chosen.
            BlobAI blob = null; float bestDist = 12f;
            foreach (var e in WorldOps.AliveEnemies())
            {
                BlobAI b = e as BlobAI;
                if (b == null) continue;
                float d = Vector3.Distance(from, b.transform.position);
                if (d < bestDist) { bestDist = d; blob = b; }
            }
            if (blob == null) return dest;
            Vector3 pool = blob.transform.position;
            // Within 2.8 m, steps 4 m straight away from the slime, snapped within 3 m.
            if (bestDist < 2.8f)
            {
                Vector3 away = from - pool; away.y = 0;
                if (away.sqrMagnitude < 0.01f) away = transform.forward;
                Vector3 stepOut = from + away.normalized * 4f;
                return NavMesh.SamplePosition(stepOut, out var h2, 3f, NavMesh.AllAreas) ? h2.position : stepOut;
            }
            // Keeps using a live detour until the ally is within 1.2 m of it.
            if (Time.time < detourUntil && Vector3.Distance(from, detour) > 1.2f) return detour;
            var path = new NavMeshPath();
            // Without a path of at least two corners the destination is used unchanged.
            if (!NavMesh.CalculatePath(from, dest, NavMesh.AllAreas, path) || path.corners.Length < 2) return dest;
            for (int i = 0; i < path.corners.Length - 1; i++)
            {
                Vector3 a = path.corners[i]; Vector3 seg = path.corners[i + 1] - a; float len = seg.magnitude;
                if (len < 0.01f) continue;
                // u is the clamped projection of the slime onto the segment, giving the segment's
                // closest point to it.
                float u = Mathf.Clamp01(Vector3.Dot(pool - a, seg) / (len * len));
                if (Vector3.Distance(a + seg * u, pool) > 3f) continue;
                Vector3 s = Vector3.Cross(Vector3.up, seg.normalized);
                // Tries 3.8 m to either side of the slime and accepts a navmesh point more than 3
                // m from it.
                foreach (float side in new[] { 1f, -1f })
                    if (NavMesh.SamplePosition(pool + s * side * 3.8f, out var hit, 2f, NavMesh.AllAreas) &&
                        Vector3.Distance(hit.position, pool) > 3f)
                    { detour = hit.position; detourUntil = Time.time + 3f; return detour; }
                // Only the first path segment passing near the slime is examined; if neither side
                // works, the plain destination is used.
                break;
            }
            return dest;
        }

        // a formation spot just out from the ship door
        private Vector3 ShipFront()
        {
            // Falls back to the elevator transform for a missing door or middle node; outward is
            // the horizontal door-from-middle direction.
            var start = StartOfRound.Instance;
            Vector3 door = start.outsideDoorPosition != null ? start.outsideDoorPosition.position : start.elevatorTransform.position;
            Vector3 ship = start.middleOfShipNode != null ? start.middleOfShipNode.position : start.elevatorTransform.position;
            Vector3 outward = door - ship; outward.y = 0;
            if (outward.sqrMagnitude < 0.01f) outward = Vector3.forward;
            Vector3 want = door + outward.normalized * Cfg.AllyShipFrontDistance.Value;
            return NavMesh.SamplePosition(want, out var hit, 8f, NavMesh.AllAreas) ? hit.position : want;
        }

        // Where a mage's spirit should be, by whether that mage is out in the open or behind the ship's hull.
        private Vector3 FollowPoint()
        {
            // With no live, controlled owner the ally stays put.
            var owner = JJK.PlayerByIndex(Owner);
            if (owner == null || owner.isPlayerDead || !owner.isPlayerControlled) return transform.position;

            bool allyInside = !Enemy.isOutside;
            if (Enemy.isOutside)
            {
                // An outdoor ally waits at the ship front when the owner is in the ship room,
                // indoors, or within 14 m of the ship's middle; otherwise it follows the owner.
                if (owner.isInHangarShipRoom || owner.isInsideFactory) return ShipFront();
                var start = StartOfRound.Instance;
                Vector3 ship = start.middleOfShipNode != null ? start.middleOfShipNode.position : start.elevatorTransform.position;
                if (Vector3.Distance(owner.transform.position, ship) < 14f) return ShipFront();
                return owner.transform.position;
            }

            // An indoor ally follows only an owner who is also indoors.
            if (allyInside && owner.isInsideFactory) return owner.transform.position;
            return transform.position;
        }

        private void Attack(EnemyAI t)
        {
            // Faces the target on the horizontal plane before striking.
            Vector3 dir = (t.transform.position - transform.position).normalized;
            transform.rotation = Quaternion.LookRotation(new Vector3(dir.x, 0, dir.z));
            if (anim != null && attackTriggers.Count > 0)
                anim.SetTrigger(attackTriggers[Random.Range(0, attackTriggers.Count)]);
            Vector3 from = WorldOps.EnemyCenter(Enemy), to = WorldOps.EnemyCenter(t);
            Net.BroadcastFxFromServer(w => { w.Write((byte)FxOp.AllyAttack); w.WriteV3(from); w.WriteV3(to); });
            if (t.enemyType != null && t.enemyType.canDie)
                t.HitEnemyOnLocalClient(Cfg.AllyDamage.Value, dir, null, true, -1);
            float window = 12f;
            // Refreshes the 12 s window but keeps any pending nextHit, so repeated hits do not
            // delay retaliation; a fresh victim waits 0.5 s before its first strike back.
            float first = AllyRegistry.Provoked.TryGetValue(t, out var prev) ? prev.nextHit : Time.time + 0.5f;
            AllyRegistry.Provoked[t] = (Enemy, Time.time + window, first);
        }
    }
}
