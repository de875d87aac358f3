/*
 * Implements a two-skill technique. Skill one marks up to two enemies, players or loose items and
 * swaps positions, either between the caster and a single mark or between two marks. Skill two
 * opens a timed counter window; when it triggers, it picks an attacker, stuns it, makes the caster
 * invulnerable and, after a windup, requests a kill. The mark list is pruned of invalid targets
 * before it is shown or used, and each mark owns an aura object that is released whenever the mark
 * is dropped. Authoritative moves, stuns and kills are sent through Net.ToServer, while effects go
 * out through Net.Fx.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace JujutsuCompany
{
    public class BoogieTech : TechBase
    {
        /// <summary>
        /// Holds the most recently constructed instance and is set only in the constructor.
        /// </summary>
        public static BoogieTech Current;
        /// <summary>
        /// Time.time at which the counter window closes; it is zeroed once a counter triggers and
        /// on Cleanup.
        /// </summary>
        public float CounterUntil;
        /// <summary>
        /// Set when a counter has fired, so the rest of the window no longer counts as active.
        /// </summary>
        bool counterUsed;
        /// <summary>
        /// Time.time until which the caster is invulnerable after a counter, which is 1.5 times
        /// Windup (1.5 s).
        /// </summary>
        float iFramesUntil;
        /// <summary>
        /// Seconds between a counter triggering and the strike landing; the stun request lasts
        /// Windup + 0.4 = 1.4 s, so it outlasts the delay.
        /// </summary>
        public const float Windup = 1f;

        class Mark { public Component Target; public GameObject Marker; }
        /// <summary>
        /// Marks are kept in the order they were made. Index 0 is the oldest: UnmarkOldest removes
        /// it, and Switch moves it first. ToggleMark keeps the list at two entries or fewer.
        /// </summary>
        readonly List<Mark> marks = new List<Mark>();

        public BoogieTech() { Current = this; }
        public override string Skill1Name => "Switch";
        public override string Skill2Name => "Rabna yesahel";
        public override string Cost1 => Cfg.Cost(Cfg.SwitchCost.Value).ToString();
        public override string Cost2 => Cfg.Cost(Cfg.CounterCost.Value).ToString();
        public override string Hint1 => Inputs.Label(Inputs.Instance?.Modifier, "Ctrl") + ": mark / unmark\n"
            + Inputs.Label(Inputs.Instance?.AltModifier, "Alt") + ": unmark oldest";
        public override bool Skill2Active => CounterActive;
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this is true during an unspent window, or
        /// during invulnerability alone even after CounterUntil was zeroed.
        /// </summary>
        public bool CounterActive => Time.time < CounterUntil && !counterUsed || Time.time < iFramesUntil;
        public override string Status
        {
            get
            {
                // Drops dead or held targets first, so the count and names match what Switch would
                // act on.
                Prune();
                var s = $"Marks {marks.Count}/2";
                if (marks.Count > 0) s += ": " + string.Join(" + ", marks.Select(m => NameOf(m.Target)));
                // Invulnerability takes precedence; otherwise the remaining window is shown to one
                // decimal, so 3.46 s left reads "COUNTER 3.5s".
                if (Time.time < iFramesUntil) s += "\nBLACK FLASH";
                else if (CounterActive) s += $"\nCOUNTER {CounterUntil - Time.time:0.0}s";
                return s;
            }
        }

        /// <summary>
        /// Falls back to generic labels when type data is missing, and to "?" for anything that is
        /// not an enemy, player or item.
        /// </summary>
        static string NameOf(Component c)
        {
            switch (c)
            {
                case EnemyAI e: return e.enemyType != null ? e.enemyType.enemyName : "Enemy";
                case PlayerControllerB p: return p.playerUsername;
                case GrabbableObject g: return g.itemProperties != null ? g.itemProperties.itemName : "Item";
                default: return "?";
            }
        }
        /// <summary>
        /// ToggleMark refuses to mark these three enemy types.
        /// </summary>
        static bool IsBird(EnemyAI e) => e is DoublewingAI || e is GiantKiwiAI || e is BaboonBirdAI;
        /// <summary>
        /// Enemies must be alive, players controlled and alive, and items held by neither a player
        /// nor an enemy. The null checks use Unity's equality, so destroyed objects also fail.
        /// </summary>
        static bool Valid(Component c)
        {
            switch (c)
            {
                case EnemyAI e: return e != null && !e.isEnemyDead;
                case PlayerControllerB p: return p != null && p.isPlayerControlled && !p.isPlayerDead;
                case GrabbableObject g: return g != null && !g.isHeld && !g.isHeldByEnemy;
                default: return false;
            }
        }
        /// <summary>
        /// Walks backwards so that RemoveAt does not shift entries still to be checked; each
        /// removed mark's aura is released.
        /// </summary>
        void Prune()
        {
            for (int i = marks.Count - 1; i >= 0; i--)
                if (marks[i].Target == null || !Valid(marks[i].Target))
                {
                    CursedAura.Release(marks[i].Marker, 0.45f); marks.RemoveAt(i);
                }
        }

        /// <summary>
        /// Alt removes the oldest mark and Ctrl toggles a mark; otherwise a swap is tried. Cost and
        /// cooldown are charged only for a swap, and only once a mark exists and skill one is
        /// ready.
        /// </summary>
        public override void Press1(PlayerControllerB me, bool ctrl)
        {
            Prune();
            if (Inputs.Instance?.AltModifier != null && Inputs.Instance.AltModifier.IsPressed()) { UnmarkOldest(); return; }
            if (ctrl) { ToggleMark(me); return; }
            if (marks.Count == 0) { Hud.Toast("Mark something first (Ctrl + skill 1)", FX.Gold); return; }
            if (!Ready1()) return;
            if (!JJK.TrySpend(Cfg.Cost(Cfg.SwitchCost.Value))) return;
            Cd1 = Time.time + Cfg.SwitchCooldown.Value;
            Vector3 A, B;
            // With one mark the caster trades places with it. The target goes to the caster's old
            // spot with the caster's inside flag, and the caster is teleported locally to the
            // target's spot, raised by 0.1.
            if (marks.Count == 1)
            {
                var a = marks[0].Target;
                A = me.transform.position; B = PosOf(a);
                bool inA = InsideOf(a), inMe = me.isInsideFactory;
                Move(a, A, inMe);
                WorldOps.TeleportLocalPlayer(B + Vector3.up * 0.1f, inA);
            }
            else
            {
                // With two marks the targets trade places. Both positions and inside flags are
                // read before either Move, so the second target still gets the first target's
                // original spot.
                var a = marks[0].Target; var b = marks[1].Target;
                A = PosOf(a); B = PosOf(b);
                bool inA = InsideOf(a), inB = InsideOf(b);
                Move(a, B, inB);
                Move(b, A, inA);
            }
            // A and B go out with the clap effect; in the one-mark case A is the caster's old
            // position.
            int idx = (int)me.playerClientId;
            Net.Fx(w => { w.Write((byte)FxOp.Clap); w.Write(idx); w.WriteV3(A); w.WriteV3(B); });
            FX.Shake(ScreenShakeType.Small);
        }
        static Vector3 PosOf(Component c) => c.transform.position;
        /// <summary>
        /// Each known type reports its own inside flag; only an unmatched type falls back to
        /// testing its position.
        /// </summary>
        static bool InsideOf(Component c)
        {
            switch (c)
            {
                case EnemyAI e: return !e.isOutside;
                case PlayerControllerB p: return p.isInsideFactory;
                case GrabbableObject g: return g.isInFactory;
            }
            return WorldOps.IsInsidePos(c.transform.position);
        }
        /// <summary>
        /// Enemies are teleported locally at once and also sent to the server, while players and
        /// items are only requested from the server. Only players get the 0.1 lift and the inside
        /// flag.
        /// </summary>
        static void Move(Component c, Vector3 pos, bool inside)
        {
            switch (c)
            {
                case EnemyAI e:
                {
                    ulong id = e.NetworkObjectId;
                    WorldOps.TeleportEnemyLocal(e, pos);
                    Net.ToServer(SOp.TeleportEnemy, w => { w.Write(id); w.WriteV3(pos); });
                    break;
                }
                case PlayerControllerB p:
                {
                    int idx = (int)p.playerClientId;
                    Net.ToServer(SOp.TeleportPlayer, w => { w.Write(idx); w.WriteV3(pos + Vector3.up * 0.1f); w.Write(inside); });
                    break;
                }
                case GrabbableObject g:
                {
                    // Items without a NetworkObject are skipped before their network id is read.
                    if (g.NetworkObject == null) return;
                    ulong id = g.NetworkObjectId;
                    Net.ToServer(SOp.MoveItem, w => { w.Write(id); w.WriteV3(pos); });
                    break;
                }
            }
        }
        void UnmarkOldest()
        {
            if (marks.Count == 0) { Hud.Toast("Nothing is marked", FX.Gold); return; }
            var oldest = marks[0];
            CursedAura.Release(oldest.Marker, 0.45f);
            marks.RemoveAt(0);
            SoundBank.Play2D("unmark", 0.7f);
            Hud.Toast("Unmarked " + NameOf(oldest.Target), FX.Gold);
        }
        void ToggleMark(PlayerControllerB me)
        {
            // Picks the target being looked at within Cfg.MarkRange.
            var t = WorldOps.LookTarget(me, Cfg.MarkRange.Value, 6, true, true, true, out _);
            if (t == null) { Hud.Toast("Nothing to mark", FX.Gold); return; }
            if (t is GrabbableObject g && (g.isHeld || g.isPocketed || g.isHeldByEnemy))
            { Hud.Toast("Items in someone's inventory can't be switched", FX.Gold); return; }
            // Birds are rejected after the item checks and before the toggle, so they can never
            // enter the list.
            if (t is EnemyAI ea && IsBird(ea)) { Hud.Toast(NameOf(t) + " can't be marked", FX.Gold); return; }
            // Toggling an already-marked target unmarks it. This runs before the two-mark limit,
            // so a full list can still be edited.
            var existing = marks.FirstOrDefault(m => m.Target == t);
            if (existing != null)
            {
                CursedAura.Release(existing.Marker, 0.45f); marks.Remove(existing);
                SoundBank.Play2D("unmark", 0.7f);
                Hud.Toast("Unmarked " + NameOf(t), FX.Gold);
                return;
            }
            if (marks.Count >= 2) { Hud.Toast("You can only mark two things - unmark one first", FX.Gold); return; }
            var marker = MakeMarker(t);
            marks.Add(new Mark { Target = t, Marker = marker });
            SoundBank.Play2D("mark", 0.8f);
            Hud.Toast("Marked " + NameOf(t), FX.Gold);
        }
        static GameObject MakeMarker(Component t) => CursedAura.Engulf(t);

        /// <summary>
        /// Opens the window for CounterWindow seconds and clears counterUsed, so a new window can
        /// fire even if the last one did.
        /// </summary>
        public override void Press2(PlayerControllerB me, bool ctrl)
        {
            if (!Ready2()) return;
            if (!JJK.TrySpend(Cfg.Cost(Cfg.CounterCost.Value))) return;
            Cd2 = Time.time + Cfg.CounterCooldown.Value;
            float w = Cfg.CounterWindow.Value;
            CounterUntil = Time.time + w;
            counterUsed = false;
            int idx = (int)me.playerClientId;
            Net.Fx(x => { x.Write((byte)FxOp.CounterStance); x.Write(idx); x.Write(w); });
        }
        /// <summary>
        /// Returns true when a hit should be absorbed: always during invulnerability, and during an
        /// unspent window even if no attacker is found. False means the window is closed or spent.
        /// </summary>
        public bool TryCounter(PlayerControllerB me, EnemyAI attacker)
        {
            if (Time.time < iFramesUntil) return true;
            if (!(Time.time < CounterUntil) || counterUsed) return false;
            // With no living attacker, the nearest non-ally enemy strictly inside BlackFlashRadius
            // is chosen; with radius 10 and enemies at 4 and 7, the one at 4 wins.
            if (attacker == null || attacker.isEnemyDead)
            {
                float best = Cfg.BlackFlashRadius.Value;
                foreach (var e in WorldOps.AliveEnemies())
                {
                    if (AllyRegistry.IsAlly(e)) continue;
                    float d = Vector3.Distance(e.transform.position, me.transform.position);
                    if (d < best) { best = d; attacker = e; }
                }
            }
            if (attacker != null)
            {
                // Spends the window and starts invulnerability, then requests a stun that outlasts
                // the Windup delay before Land.
                counterUsed = true;
                CounterUntil = 0;
                iFramesUntil = Time.time + Windup * 1.5f;
                int idx = (int)me.playerClientId;
                ulong id = attacker.NetworkObjectId;
                Net.Fx(w => { w.Write((byte)FxOp.BlackFlashWindup); w.Write(idx); w.Write(id); w.Write(Windup); });
                Net.ToServer(SOp.StunEnemy, w => { w.Write(id); w.Write(Windup + 0.4f); });
                // If Runner.Instance is null, Land never runs and no kill is sent, but the stun,
                // invulnerability and windup effect still happen.
                Runner.Instance?.StartCoroutine(Land(me, attacker));
            }
            return true;
        }
        /// <summary>
        /// After Windup seconds it stops if either object was destroyed. Otherwise it plays the
        /// strike at the enemy's centre, requests a kill with the configured flag only if the enemy
        /// is still alive, and shows the banner either way.
        /// </summary>
        IEnumerator Land(PlayerControllerB me, EnemyAI attacker)
        {
            yield return new WaitForSeconds(Windup);
            if (attacker == null || me == null) yield break;
            var pos = WorldOps.EnemyCenter(attacker);
            int idx = (int)me.playerClientId;
            ulong id = attacker.NetworkObjectId;
            Net.Fx(w => { w.Write((byte)FxOp.BlackFlash); w.Write(idx); w.WriteV3(pos); w.Write(id); });
            if (!attacker.isEnemyDead)
            {
                bool obliterate = Cfg.BlackFlashKillsUnkillable.Value;
                Net.ToServer(SOp.KillEnemy, w => { w.Write(id); w.Write(obliterate); });
            }
            Hud.Banner("BLACK FLASH", FX.Red, 1.4f);
        }

        /// <summary>
        /// Releases every aura and resets the counter and invulnerability timers; the Cd1 and Cd2
        /// cooldowns are left as they are.
        /// </summary>
        public override void Cleanup()
        {
            foreach (var m in marks) CursedAura.Release(m.Marker, 0.45f);
            marks.Clear(); CounterUntil = 0; counterUsed = false; iFramesUntil = 0;
        }
    }
}
