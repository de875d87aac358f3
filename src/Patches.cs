/*
 * Harmony patches on game classes that hook the mod's techniques into session start and teardown,
 * saving, damage, death, enemy contact, spawning and the terminal. At round start, the server
 * loads and broadcasts state and clients ask for a sync. Prefix and postfix pairs around some game
 * calls set static flags (friendly, environmental). The DamagePlayer and KillPlayer prefixes read
 * those flags while the wrapped call runs, which tells them whether a player or the environment
 * caused the hit. Those two prefixes then try Infinity, the Boogie counter, hazard grace and
 * puppet control in that order, and the first one that handles the hit cancels vanilla.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace JujutsuCompany
{
    [HarmonyPatch]
    public static class Patches
    {
        /// <summary>
        /// While true, the DamagePlayer and KillPlayer prefixes hand the call to vanilla. In
        /// DamagePlayer the puppet fall check still runs before this flag is read.
        /// </summary>
        public static bool Bypass;

        /// <summary>
        /// True only between the prefix and postfix of a player-to-player damage RPC or a shotgun
        /// shot, so damage dealt inside those calls counts as coming from a player.
        /// </summary>
        private static bool friendly;
        /// <summary>
        /// Where the Infinity ripple starts for friendly hits, or Vector3.zero when the hitter is
        /// unknown.
        /// </summary>
        private static Vector3 friendlyFrom;
        /// <summary>
        /// Set when controlled-puppet damage is allowed through DamagePlayer and cleared by its
        /// finalizer. While it is set, a KillPlayer call made during that same DamagePlayer goes
        /// straight to vanilla.
        /// </summary>
        private static bool puppetDamage;
        /// <summary>
        /// True while an out-of-bounds trigger or a kill trigger runs. Infinity and the counter
        /// never answer these hits.
        /// </summary>
        private static bool environmental;

        /// <summary>
        /// Computed in the SaveGameValues prefix and read by its finalizer, then reset.
        /// </summary>
        private static bool vanillaWillSave;

        // --- session ---------------------------------------------------------------------

        [HarmonyPatch(typeof(StartOfRound), "Start"), HarmonyPostfix]
        private static void RoundStart()
        {
            // Failures are logged rather than thrown out of the StartOfRound.Start postfix.
            try
            {
                Net.Register();
                Runner.Ensure();
                ModelLoader.Preload();
                EnemyHooks.PatchAll();

                // The host loads saved state, sends it to clients and then refreshes its own view.
                // A client asks the server for that state instead.
                if (Net.IsServer)
                {
                    JJK.ServerLoad();
                    Net.BroadcastState();
                    JJK.RefreshLocal();
                }
                else
                {
                    Net.ToServer(SOp.RequestSync, null);
                }
            }
            catch (Exception e) { Plugin.Log.LogError("JJK init failed: " + e); }
        }

        [HarmonyPatch(typeof(StartOfRound), "OnDestroy"), HarmonyPostfix]
        private static void RoundDestroy()
        {
            // Teardown undoes the session setup and clears owners and synced config, so the next
            // session starts from the server's fresh broadcast.
            Net.Unregister();
            Runner.Shutdown();
            JJK.Owners.Clear();
            Cfg.ClearSynced();
        }

        // --- save ------------------------------------------------------------------------

        [HarmonyPatch(typeof(GameNetworkManager), "SaveGameValues"), HarmonyPrefix]
        private static void BeforeSave(GameNetworkManager __instance)
        {
            var sor = StartOfRound.Instance;
            // Decides before vanilla runs whether this call should also save the mod's state: only
            // when hosting, in ship phase, and not on a challenge file.
            vanillaWillSave = __instance.isHostingGame && sor != null && sor.inShipPhase && !sor.isChallengeFile;
        }

        // A finalizer, not a postfix, so our save runs however the vanilla save ends.
        [HarmonyPatch(typeof(GameNetworkManager), "SaveGameValues"), HarmonyFinalizer]
        private static void AfterSave()
        {
            // The flag is cleared every time, so a later SaveGameValues call can't reuse a stale
            // value.
            if (vanillaWillSave && Net.IsServer) JJK.ServerSave();
            vanillaWillSave = false;
        }

        [HarmonyPatch(typeof(StartOfRound), "ResetShip"), HarmonyPostfix]
        private static void ResetShip()
        {
            // Wipes server-side state on a ship reset, only when ResetOnFired is enabled.
            if (Net.IsServer && Cfg.ResetOnFired.Value) JJK.ServerReset();
        }

        // --- who caused a hit ------------------------------------------------------------

        [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayerFromOtherClientClientRpc"), HarmonyPrefix]
        private static void FriendlyOn(int playerWhoHit)
        {
            friendly = true;
            var src = JJK.PlayerByIndex(playerWhoHit);
            // The ripple origin is raised 1.2 units above the hitter. For example, a hitter at
            // (3,0,5) gives (3,1.2,5). An index with no player gives zero.
            friendlyFrom = src != null ? src.transform.position + Vector3.up * 1.2f : Vector3.zero;
        }
        [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayerFromOtherClientClientRpc"), HarmonyPostfix]
        private static void FriendlyOff() { friendly = false; }

        [HarmonyPatch(typeof(ShotgunItem), "ShootGun"), HarmonyPrefix]
        private static void ShotgunOn(ShotgunItem __instance)
        {
            // An enemy holding a shotgun isn't friendly fire.
            friendly = !__instance.isHeldByEnemy;
            // Shotgun hits ripple from the gun's own position.
            friendlyFrom = __instance.transform.position;
        }
        [HarmonyPatch(typeof(ShotgunItem), "ShootGun"), HarmonyPostfix]
        private static void ShotgunOff() { friendly = false; }

        // Out-of-bounds and kill triggers: environmental deaths that Infinity and the
        // counter don't answer.
        [HarmonyPatch(typeof(OutOfBoundsTrigger), "OnTriggerEnter"), HarmonyPrefix]
        private static void OobOn() { environmental = true; }
        /// <summary>
        /// Clearing in the postfix limits the flag to this one trigger call.
        /// </summary>
        [HarmonyPatch(typeof(OutOfBoundsTrigger), "OnTriggerEnter"), HarmonyPostfix]
        private static void OobOff() { environmental = false; }

        /// <summary>
        /// KillLocalPlayer is handled like out-of-bounds: treated as environmental for as long as
        /// its KillPlayer runs.
        /// </summary>
        [HarmonyPatch(typeof(KillLocalPlayer), "KillPlayer"), HarmonyPrefix]
        private static void KlpOn() { environmental = true; }
        [HarmonyPatch(typeof(KillLocalPlayer), "KillPlayer"), HarmonyPostfix]
        private static void KlpOff() { environmental = false; }

        // --- Infinity blocking / counter (both hook the damage pipeline) -----------------

        // Being held by, or standing right next to, a masked enemy.
        private static bool MaskedGrabbing(PlayerControllerB me)
        {
            // Only masked enemies count, either while they hold this player in a special animation
            // or while they stand within 1.6 units. For example, one at 1.5 units returns true.
            foreach (var e in WorldOps.AliveEnemies())
            {
                if (!(e is MaskedPlayerEnemy)) continue;
                if (e.inSpecialAnimationWithPlayer == me || Vector3.Distance(e.transform.position, me.transform.position) < 1.6f)
                    return true;
            }
            return false;
        }

        private static bool GhostGirlNear(PlayerControllerB me)
        {
            foreach (var e in WorldOps.AliveEnemies())
            {
                // Only the ghost girl haunting this player counts, and only while she is within 6
                // units.
                var g = e as DressGirlAI;
                if (g != null && g.hauntingPlayer == me && Vector3.Distance(g.transform.position, me.transform.position) < 6f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Rules are checked in order, and the first match decides. Environmental hits are never
        /// blocked, and friendly hits are always blocked. Abandoned goes through, and fall,
        /// drowning and suffocation follow their config switches. A blast is let through when
        /// explosions are switched off, and so is a masked grab. The haunting ghost girl is let
        /// through when she is excluded. Anything else is blocked. Because friendly is checked
        /// early, a friendly shotgun blast is blocked even with InfinityBlocksExplosions off.
        /// </summary>
        private static bool InfinityBlocks(PlayerControllerB me, CauseOfDeath cause, bool fall)
        {
            if (environmental) return false;
            if (friendly) return true;
            if (cause == CauseOfDeath.Abandoned) return false;
            if (fall || cause == CauseOfDeath.Gravity)     return Cfg.InfinityBlocksFallDamage.Value;
            if (cause == CauseOfDeath.Drowning || cause == CauseOfDeath.Suffocation) return Cfg.InfinityBlocksDrowning.Value;
            if (cause == CauseOfDeath.Blast && !Cfg.InfinityBlocksExplosions.Value) return false;
            if (MaskedGrabbing(me)) return false;
            if (!Cfg.InfinityAffectsGhostGirl.Value && GhostGirlNear(me)) return false;
            return true;
        }

        /// <summary>
        /// The counter answers only hits that are not environmental, friendly or fall damage, and
        /// whose cause is not one of the four listed. Blasts stay eligible.
        /// </summary>
        private static bool CounterApplies(CauseOfDeath cause, bool fall)
            => !(environmental || friendly || fall)
               && cause != CauseOfDeath.Abandoned && cause != CauseOfDeath.Gravity
               && cause != CauseOfDeath.Drowning && cause != CauseOfDeath.Suffocation;

        /// <summary>
        /// High priority makes this prefix run before lower-priority prefixes. Returning false
        /// cancels the vanilla damage.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer"), HarmonyPrefix, HarmonyPriority(Priority.High)]
        private static bool DamagePlayer(PlayerControllerB __instance, ref int damageNumber, bool fallDamage, CauseOfDeath causeOfDeath)
        {
            // Zero or negative damage is handed to vanilla untouched.
            if (damageNumber <= 0) return true;

            var puppetTech = Runner.Tech as PuppetTech;
            // A pending puppet fall takes hits on the local player before Bypass and every other
            // rule. ConsumePuppetFall returns the damage still left to apply, and nothing left
            // cancels the hit.
            if (puppetTech != null && puppetTech.FallTargetPuppet >= 0 && __instance == JJK.Local)
            {
                damageNumber = puppetTech.ConsumePuppetFall(damageNumber);
                return damageNumber > 0;
            }

            if (Bypass) return true;

            var me = JJK.Local;
            // Only the live local player's own damage is handled. Hits on other players run as
            // vanilla on their owners' clients.
            if (me == null || __instance != me || me.isPlayerDead) return true;

            try
            {
                if (InfinityRegistry.IsActive(me) && InfinityBlocks(me, causeOfDeath, fallDamage))
                {
                    // Friendly hits ripple from the hitter, and all others from zero.
                    InfinityRegistry.Ripple(me, friendly ? friendlyFrom : Vector3.zero);
                    return false;
                }
                var boogie = Runner.Tech as BoogieTech;
                if (boogie != null && boogie.CounterActive && CounterApplies(causeOfDeath, fallDamage))
                {
                    boogie.TryCounter(me, null);
                    return false;
                }
                // During hazard grace, fall, environmental, gravity, drowning and suffocation
                // damage is dropped.
                var hazard = Runner.Tech as PuppetTech;
                if (hazard != null && hazard.HazardGrace
                    && (fallDamage || environmental || causeOfDeath == CauseOfDeath.Gravity
                        || causeOfDeath == CauseOfDeath.Drowning || causeOfDeath == CauseOfDeath.Suffocation))
                    return false;
                var puppet = Runner.Tech as PuppetTech;
                if (puppet != null && puppet.Controlling >= 0)
                {
                    // Controlled-puppet damage may be reduced. Whatever remains goes to vanilla
                    // with puppetDamage set, so the kill it triggers is not intercepted again.
                    damageNumber = puppet.OnControlledDamage(damageNumber);
                    if (damageNumber <= 0) return false;
                    puppetDamage = true;
                }
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
            return true;
        }

        /// <summary>
        /// A finalizer clears the flag even if vanilla DamagePlayer throws.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer"), HarmonyFinalizer]
        private static void DamagePlayerDone() { puppetDamage = false; }

        // --- elevator carry --------------------------------------------------------------

        [HarmonyPatch(typeof(ElevatorAnimationEvents), "ElevatorFullyRunning"), HarmonyPrefix]
        private static void ElevatorFullyRunning()
        {
            // When the elevator reaches full run, a local player controlling a puppet is pulled
            // back to their body first.
            try
            {
                var me = JJK.Local;
                if (me == null || me.isPlayerDead) return;
                var puppet = Runner.Tech as PuppetTech;
                if (puppet == null || puppet.Controlling < 0) return;

                puppet.ForceReturn(me);

                var sor = StartOfRound.Instance;
                var p = me.transform.position + Vector3.up * 0.5f;
                // After the return, the position half a unit above the player's feet decides the
                // ship flags. A missing inner-room bounds counts as inside the room.
                if (sor != null && sor.shipBounds != null && sor.shipBounds.bounds.Contains(p))
                {
                    me.isInElevator = true;
                    me.isInHangarShipRoom = sor.shipInnerRoomBounds == null || sor.shipInnerRoomBounds.bounds.Contains(p);
                }
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }

        // --- purple aftermath: spawn block -----------------------------------------------

        [HarmonyPatch(typeof(RoundManager), "SpawnInsideEnemiesFromVentsIfReady"), HarmonyPrefix]
        private static bool NoVentSpawns() { return Time.time >= PurpleAftermath.SpawnBlockUntil; }

        /// <summary>
        /// Outside spawns are held back only when PurpleAftermathBlocksOutside is on. For example,
        /// with SpawnBlockUntil at 100 and Time.time at 90, this returns false and vanilla is
        /// skipped.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "SpawnEnemiesOutside"), HarmonyPrefix]
        private static bool NoOutsideSpawns()
        {
            return !Cfg.PurpleAftermathBlocksOutside.Value || Time.time >= PurpleAftermath.SpawnBlockUntil;
        }

        /// <summary>
        /// Same rule as outside spawning, applied to daytime spawns.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "SpawnDaytimeEnemiesOutside"), HarmonyPrefix]
        private static bool NoDaytimeSpawns()
        {
            return !Cfg.PurpleAftermathBlocksOutside.Value || Time.time >= PurpleAftermath.SpawnBlockUntil;
        }

        /// <summary>
        /// With Infinity up, bee contact with the local player ripples from the bees and skips
        /// vanilla. On any error the contact goes to vanilla.
        /// </summary>
        [HarmonyPatch(typeof(RedLocustBees), "OnCollideWithPlayer"), HarmonyPrefix]
        private static bool BeesTouch(RedLocustBees __instance, Collider other)
        {
            try
            {
                var me = JJK.Local;
                if (me == null || other == null || !InfinityRegistry.IsActive(me)) return true;
                var pawn = other.GetComponent<PlayerControllerB>();
                if (pawn != me) return true;
                InfinityRegistry.Ripple(me, __instance);
                return false;
            }
            catch { return true; }
        }

        [HarmonyPatch(typeof(RedLocustBees), "BeeKillPlayerOnLocalClient"), HarmonyPrefix]
        private static bool BeesKill(int playerId)
        {
            var me = JJK.Local;
            var sor = StartOfRound.Instance;
            // A player id outside allPlayerScripts hands the kill to vanilla.
            if (me == null || sor == null || playerId < 0 || playerId >= sor.allPlayerScripts.Length) return true;
            // The bee kill is skipped only when it targets the local player and Infinity is
            // active.
            return sor.allPlayerScripts[playerId] != me || !InfinityRegistry.IsActive(me);
        }

        /// <summary>
        /// Handled the same way as bee contact, but for CentipedeAI.
        /// </summary>
        [HarmonyPatch(typeof(CentipedeAI), "OnCollideWithPlayer"), HarmonyPrefix]
        private static bool FleaTouch(CentipedeAI __instance, Collider other)
        {
            try
            {
                var me = JJK.Local;
                if (me == null || other == null || !InfinityRegistry.IsActive(me)) return true;
                var pawn = other.GetComponent<PlayerControllerB>();
                if (pawn != me) return true;
                InfinityRegistry.Ripple(me, __instance);
                return false;
            }
            catch { return true; }
        }

        // --- Coil-Head watch hold --------------------------------------------------------

        [HarmonyPatch(typeof(SpringManAI), "Update"), HarmonyPrefix]
        private static bool CoilUpdate(SpringManAI __instance)
        {
            // While a living Coil-Head is watched, the result of Freeze decides whether vanilla
            // Update runs.
            if (__instance.isEnemyDead || !CoilWatch.IsWatched(__instance)) return true;
            return CoilWatch.Freeze(__instance);
        }

        [HarmonyPatch(typeof(SpringManAI), "DoAIInterval"), HarmonyPrefix]
        private static bool CoilAI(SpringManAI __instance)
        {
            // Its AI interval is skipped for as long as a living Coil-Head is watched.
            return __instance.isEnemyDead || !CoilWatch.IsWatched(__instance);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer"), HarmonyPrefix, HarmonyPriority(Priority.High)]
        private static bool KillPlayer(PlayerControllerB __instance, CauseOfDeath causeOfDeath)
        {
            // Also passes kills caused by controlled-puppet damage, which DamagePlayer already let
            // through.
            if (Bypass || puppetDamage) return true;
            var me = JJK.Local;
            if (me == null || __instance != me || me.isPlayerDead) return true;
            // Abandoned deaths are always passed to vanilla.
            if (causeOfDeath == CauseOfDeath.Abandoned) return true;

            try
            {
                // Rules are tried in the same order as in DamagePlayer, but fall is passed as
                // false because KillPlayer has no fall argument. For that reason hazard grace
                // below also ignores fall.
                if (InfinityRegistry.IsActive(me) && InfinityBlocks(me, causeOfDeath, false))
                {
                    InfinityRegistry.Ripple(me, Vector3.zero);
                    return false;
                }
                var boogie = Runner.Tech as BoogieTech;
                if (boogie != null && boogie.CounterActive && CounterApplies(causeOfDeath, false))
                {
                    boogie.TryCounter(me, null);
                    return false;
                }
                if (Runner.Tech is PuppetTech hazard && hazard.HazardGrace
                    && (environmental || causeOfDeath == CauseOfDeath.Gravity
                        || causeOfDeath == CauseOfDeath.Drowning || causeOfDeath == CauseOfDeath.Suffocation))
                    return false;
                var puppet = Runner.Tech as PuppetTech;
                // A kill is cancelled only when OnControlledKill returns true.
                if (puppet != null && puppet.Controlling >= 0 && puppet.OnControlledKill())
                    return false;
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
            return true;
        }

        // Allies never touch anyone. The local player's contact with any other enemy is
        // answered by Infinity or the counter; masked enemies are left to vanilla.
        [HarmonyPatch(typeof(EnemyAICollisionDetect), "OnTriggerStay"), HarmonyPrefix]
        private static bool EnemyContact(EnemyAICollisionDetect __instance, Collider other)
        {
            var enemy = __instance.mainScript;
            if (enemy == null) return true;
            // An ally's collision is skipped against every collider, not only the local player.
            if (AllyRegistry.IsAlly(enemy)) return false;

            if (other == null || !other.CompareTag("Player")) return true;
            var me = JJK.Local;
            if (me == null || me.isPlayerDead) return true;
            if (other.GetComponent<PlayerControllerB>() != me) return true;

            if (enemy is MaskedPlayerEnemy) return true;
            // Contact from an excluded ghost girl goes to vanilla unless the counter is active.
            // Even then, an active Infinity below still answers first.
            if (enemy is DressGirlAI && !Cfg.InfinityAffectsGhostGirl.Value)
            {
                var boogie = Runner.Tech as BoogieTech;
                if (boogie == null || !boogie.CounterActive) return true;
            }

            try
            {
                if (InfinityRegistry.IsActive(me)) { InfinityRegistry.Ripple(me, enemy); return false; }
                var boogie = Runner.Tech as BoogieTech;
                // The counter is tried only on living enemies, and the enemy is passed so it can
                // be targeted.
                if (boogie != null && boogie.CounterActive && !enemy.isEnemyDead)
                {
                    boogie.TryCounter(me, enemy);
                    return false;
                }
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
            return true;
        }

        // --- terminal --------------------------------------------------------------------

        [HarmonyPatch(typeof(Terminal), "Start"), HarmonyPostfix]
        private static void TerminalStart(Terminal __instance) { TerminalCommands.AddToOtherCommands(__instance); }

        /// <summary>
        /// Forwards each landmine explosion's position and ranges to the active PuppetTech.
        /// </summary>
        [HarmonyPatch(typeof(Landmine), "SpawnExplosion"), HarmonyPostfix]
        private static void Explosion(Vector3 explosionPosition, float killRange, float damageRange, int nonLethalDamage)
        {
            try
            {
                if (Runner.Tech is PuppetTech puppet)
                    puppet.OnExplosion(explosionPosition, killRange, damageRange, nonLethalDamage);
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }

        [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence"), HarmonyPrefix, HarmonyPriority(Priority.High)]
        private static bool Terminal(Terminal __instance, ref TerminalNode __result)
        {
            try
            {
                string full = __instance.screenText.text;
                int added = Mathf.Clamp(__instance.textAdded, 0, full.Length);
                // The command is the last textAdded characters of the screen text, clamped to its
                // length. For example, text ending in "help" with textAdded 4 gives "help".
                string cmd = full.Substring(full.Length - added);
                TerminalNode node = TerminalCommands.Handle(__instance, cmd);
                // A null node means the command is not handled here, so vanilla parsing runs.
                // Otherwise the node is returned and vanilla is skipped.
                if (node == null) return true;
                __result = node;
                return false;
            }
            catch (Exception e) { Plugin.Log.LogError(e); return true; }
        }
    }
}
