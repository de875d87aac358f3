/*
 * Drives a session hosted in this process through console commands to check Boogie Woogie. Each
 * test starts with the technique awakened and the player landed. A test aims by looking at a
 * point, presses a modifier together with "tap 3", and then reads the screen text, positions,
 * health and cursed energy. Ctrl marks or unmarks a target, Alt drops the oldest mark, and "tap 3"
 * alone switches places. "tap 4" opens a counter window: the blocked hit turns into a Black Flash
 * on the nearest enemy.
 */
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

namespace JujutsuCompany.Tests
{
    /// <summary>Boogie Woogie (J12): marks, the switch, and the counter window's Black Flash.</summary>
    public class BoogieTests : GameTest
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test begins with this awaken and
        /// landing on top of the session that the GameTest constructor made.
        /// </summary>
        public BoogieTests()
        {
            Game.Type("awaken boogie");
            Game.Execute("land");
        }

        void Look(Vector3 at) => Game.Execute(string.Format(CultureInfo.InvariantCulture, "look {0} {1} {2}", at.x, at.y, at.z));
        /// <summary>
        /// Enemies are aimed at through WorldOps.EnemyCenter rather than their transform origin;
        /// items and other components are aimed at their position.
        /// </summary>
        void Look(Component c) => Look(c is EnemyAI e ? WorldOps.EnemyCenter(e) : c.transform.position);

        /// <summary>Aims at the target and presses the modifier with skill 1.</summary>
        void With(string modifier, Component target) { Look(target); With(modifier); }
        void With(string modifier, Vector3 aim) { Look(aim); With(modifier); }

        void With(string modifier)
        {
            Game.Execute("press " + modifier);
            Game.Execute("tap 3");
            Game.Execute("release " + modifier);
        }

        string Screen => Game.Show();

        /// <summary>
        /// Compares only the horizontal distance, because a switched body may settle at a different
        /// height. For example, (1, 5, 0) against (4, 0, 4) gives 5, whatever the y values.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return Vector3.Distance(a, b); }

        [Fact]
        public void CtrlMarksAndUnmarksTwoAtMostAndAltUnmarksTheOldest()
        {
            // Enemies beyond 25 m do not notice the player, so they stay where they are.
            var flea = Spawn("Centipede", 0f, 0f, 30f);
            // The items sit at y 0.2, and the enemies share z 30, about 30 m from the player's
            // start.
            var bottle = Item("Bottle", new Vector3(8f, 0.2f, 30f));
            var hawk = Spawn("Baboon hawk", -14f, 0f, 30f);
            var bell = Item("Bell", new Vector3(-6f, 0.2f, 34f));

            // Aims almost straight up into empty sky, so the Ctrl press has no target.
            Look(new Vector3(-3f, 50f, 0.1f));
            With("leftCtrl");
            Assert.Contains("Nothing to mark", Screen);

            With("leftCtrl", flea);
            Assert.Contains("Marks 1/2: Centipede", Screen);
            With("leftCtrl", hawk);
            // The test expects a refusal for this enemy kind, and the slot count stays at 1/2.
            Assert.Contains("Baboon hawk can't be marked", Screen);
            With("leftCtrl", bottle);
            Assert.Contains("Marks 2/2: Centipede + Bottle", Screen);
            With("leftCtrl", bell);
            Assert.Contains("You can only mark two things", Screen);
            Assert.Contains("Marks 2/2: Centipede + Bottle", Screen);

            // Ctrl on a marked target unmarks it even with both slots full.
            With("leftCtrl", flea);
            Assert.Contains("Unmarked Centipede", Screen);
            Assert.Contains("Marks 1/2: Bottle", Screen);
            With("leftCtrl", bell);
            Assert.Contains("Marks 2/2: Bottle + Bell", Screen);

            // Alt unmarks the oldest, then the next; with nothing left it says so.
            With("leftAlt");
            Assert.Contains("Marks 1/2: Bell", Screen);
            With("leftAlt");
            Assert.Contains("Marks 0/2", Screen);
            With("leftAlt");
            Assert.Contains("Nothing is marked", Screen);

            // A mark on an enemy that dies is dropped.
            With("leftCtrl", flea);
            flea.KillEnemy();
            // Runs a frame step before reading the screen, so the dead enemy's mark has been
            // dropped by then.
            Game.Run(0.1f);
            Assert.Contains("Marks 0/2", Screen);
        }

        [Fact]
        public void SwitchWithOneMarkTradesPlacesWithThePlayerAcrossTheEntrance()
        {
            var flea = Spawn("Centipede", 0f, 0f, 30f);
            // With nothing marked the switch is refused, and no cursed energy is spent.
            Game.Execute("tap 3");
            Assert.Contains("Mark something first", Screen);
            Assert.Equal(JJK.MaxCE, JJK.CE);

            With("leftCtrl", flea);
            // Moves the player down to the factory level; the later y > -1 check shows the switch
            // carried them back outside.
            Game.Execute("goto 0 -100 0");
            Assert.True(Me.isInsideFactory);
            Vector3 fleaAt = flea.transform.position, meAt = Me.transform.position;
            float ce = JJK.CE;
            Game.Execute("tap 3");
            Assert.True(Flat(Me.transform.position, fleaAt) < 0.3f, "the player is where the enemy was");
            Assert.True(Me.transform.position.y > -1f);
            Assert.False(Me.isInsideFactory);
            Assert.True(Vector3.Distance(flea.transform.position, meAt) < 0.3f, "the enemy is where the player was");
            // The precision 3 compares to three decimal places, so the CE spent must equal the
            // configured switch cost.
            Assert.Equal(ce - Cfg.Cost(Cfg.SwitchCost.Value), JJK.CE, 3);

            // Right after, the switch is cooling down: nothing moves and nothing is spent.
            Vector3 again = Me.transform.position;
            Game.Execute("tap 3");
            Assert.Contains("Switch on cooldown", Screen);
            Assert.True(Vector3.Distance(Me.transform.position, again) < 0.01f);
            Assert.Equal(ce - Cfg.Cost(Cfg.SwitchCost.Value), JJK.CE, 3);
        }

        [Fact]
        public void SwitchWithTwoMarksTradesTheirPlaces()
        {
            var flea = Spawn("Centipede", 0f, 0f, 30f);
            var bottle = Item("Bottle", new Vector3(8f, 0.2f, 30f));
            With("leftCtrl", flea);
            With("leftCtrl", bottle);
            Vector3 fleaAt = flea.transform.position, bottleAt = bottle.transform.position, meAt = Me.transform.position;
            Game.Execute("tap 3");
            // Runs 1.2 s so the positions are read some time after the switch, not in the same
            // frame; the bottle must still rest between 0 and 0.3 m high.
            Game.Run(1.2f);
            Assert.True(Flat(flea.transform.position, bottleAt) < 0.3f, "the enemy is where the item was");
            Assert.True(Flat(bottle.transform.position, fleaAt) < 0.3f, "the item is where the enemy was");
            Assert.InRange(bottle.transform.position.y, 0f, 0.3f);
            Assert.True(Vector3.Distance(Me.transform.position, meAt) < 0.01f, "the player stays");
            Assert.Contains("Marks 2/2: Centipede + Bottle", Screen);
        }

        [Fact]
        public void SwitchWithAMarkedPlayerMovesThemInTheirOwnGame()
        {
            // Ends the local session and rejoins as a client of a host in another process.
            // Awakening then has to be confirmed over the network, which is why Until waits for
            // it.
            var host = JoinNewHost();
            Game.Type("awaken boogie");
            Until(() => JJK.LocalTechnique == Technique.BoogieWoogie);
            Game.Execute("land");
            var other = Game.Players[0];
            Game.Execute("goto 10 0 10");
            // Aims 1.1 m above the other player's feet, at their body.
            With("leftCtrl", other.transform.position + Vector3.up * 1.1f);
            Assert.Contains("Marks 1/2: Player0", Screen);
            Vector3 otherAt = other.transform.position;
            Game.Execute("tap 3");
            // This player ends 0.1 m above where the other player stood.
            Assert.True(Vector3.Distance(Me.transform.position, otherAt + Vector3.up * 0.1f) < 0.01f);
            host.Send("show");
            // In the host's own game, Player0 must now stand at (10, 0.1, 10), the spot this
            // player had moved to. Frames keep running here while the host's answer is awaited.
            host.WaitFor("player Player0: health 100, alive, at (10.00, 0.10, 10.00)", () => Game.Run(Example.Session.Frame));
        }

        [Fact]
        public void AHitInTheCounterWindowIsBlockedAndTheAttackerBlackFlashed()
        {
            // A centipede 5 m away is close enough to attack the player during the window.
            var flea = Spawn("Centipede", 0f, 0f, 5f);
            float ce = JJK.CE;
            Game.Execute("tap 4");
            Assert.Equal(ce - Cfg.Cost(Cfg.CounterCost.Value), JJK.CE, 3);
            Assert.Contains("COUNTER", Screen);
            // The centipede gets stunned once its hit has been countered; health stays 100.
            Until(() => flea.stunNormalizedTimer > 0f);
            Assert.Equal(100, Me.health);
            Assert.False(flea.isEnemyDead);
            Assert.Contains("BLACK FLASH", Screen);
            // The windup lights a flame on the fist of the first-person arms.
            var fist = GameObject.Find("JJK_FistFlame").GetComponent<Follow>().Target;
            Assert.Equal("hand.R", fist.name);
            Assert.True(fist.IsChildOf(Me.thisPlayerModelArms.transform));
            Game.Run(1.1f);
            Assert.True(flea.isEnemyDead);
            Assert.Equal(100, Me.health);
            // After another 1.5 s, the dead enemy has been removed from the spawned list.
            Game.Run(1.5f);
            Assert.DoesNotContain(flea, Game.Rounds.SpawnedEnemies);

            // The window answers one hit: once the Black Flash is over, hits land again.
            Game.Execute("hurt 20 Mauling");
            Assert.Equal(80, Me.health);
        }

        [Fact]
        public void TheCounterSkipsFallsHoldsWithNoEnemyNearAndErasesTheUnkillable()
        {
            // A zero cooldown lets the window reopen at the end without waiting.
            Cfg.CounterCooldown.Entry.Value = 0f;
            Game.Execute("tap 4");
            // Fall damage is not countered: health goes from 100 to 80. Each later Mauling check
            // follows from there: 80, 80, 60, then 40.
            Game.Execute("hurt 20 Gravity");
            Assert.Equal(80, Me.health);

            // A hit with nobody to strike back is still blocked, and the window stays open.
            Game.Execute("hurt 20 Mauling");
            Assert.Equal(80, Me.health);
            Assert.Contains("COUNTER", Screen);

            // Not a touch: the nearest enemy within the radius takes the Black Flash.
            var far = Spawn("Centipede", -3f, 0f, 40f);
            var coil = Spawn("Spring", 1f, 0f, 0f);
            Game.Execute("hurt 20 Mauling");
            Assert.Equal(80, Me.health);
            Game.Run(1.6f);
            Assert.DoesNotContain(coil, Game.Rounds.SpawnedEnemies);
            Assert.False(far.isEnemyDead);

            // The window has closed after its Black Flash.
            Game.Execute("hurt 20 Mauling");
            Assert.Equal(60, Me.health);

            // Unused, the window closes after its time.
            Game.Execute("tap 4");
            // Waits the configured window length plus 0.1 s, so the window has closed before the
            // next hit.
            Game.Run(Cfg.CounterWindow.Value + 0.1f);
            Game.Execute("hurt 20 Mauling");
            Assert.Equal(40, Me.health);
        }
    }
}
