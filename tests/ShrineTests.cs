/*
 * Checks Shrine: Dismantle's single cut, its hold-for-flurry form, and the Malevolent Shrine
 * domain with its placement rules and periodic damage. Every fact buys Shrine at High grade, so
 * energy starts at 60 CE and each number checked is 60 minus the costs of what went off. Enemies
 * are spawned at set points around the player, who stands inside the facility at y -100 unless the
 * ship is the subject, and the player looks at points 0.75 units above the floor.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace JujutsuCompany.Tests
{
    /// <summary>Shrine (J9): Dismantle, its flurry, and the Malevolent Shrine domain.</summary>
    public class ShrineTests : GameTest
    {
        /// <summary>Buys Shrine with the High grade (60 CE, enough for the 40 CE domain) and lands.</summary>
        void BuyShrine()
        {
            RollAlways(Grade.High);
            Game.Execute("type awaken shrine");
            Assert.Equal(Grade.High, JJK.LocalGrade);
            Game.Execute("land");
        }

        /// <summary>
        /// Finds the scar decals left by cuts by their object name; tests compare before and after
        /// sets to spot new ones.
        /// </summary>
        static DecalProjector[] Scars() => Object.FindObjectsOfType<DecalProjector>().Where(d => d.name == "JJK_Scar").ToArray();

        /// <summary>A tap of the key; the release is seen on the frame after it.</summary>
        void Tap(string key) { Game.Execute("tap " + key); Game.Execute("wait 0.05"); }

        [Fact]
        public void DismantleCutsTheNearestEnemyOnTheAimLine()
        {
            // Masked spawn with 4 HP; only the one nearest on the aim line loses 2, and the one
            // behind and the one 3 units aside are spared.
            BuyShrine();
            Game.Execute("goto 0 -100 0");
            var target = Spawn("Masked", 0f, -100f, 6f);
            var behind = Spawn("Masked", 0f, -100f, 10f);
            var aside = Spawn("Masked", 3f, -100f, 5f);
            Game.Execute("look 0 -99.25 6");
            Tap("3");
            Assert.Equal(2, target.enemyHP);
            Assert.Equal(4, behind.enemyHP);
            Assert.Equal(4, aside.enemyHP);
            Assert.Equal(JJK.MaxCE - 5, JJK.CE, 3);
        }

        [Fact]
        public void DismantleStopsAtAWallAndItsRangeAndWaitsForItsCooldown()
        {
            BuyShrine();
            // The target 12 units ahead is expected to be shielded by geometry: the new scar lands
            // near z 19.75, short of it.
            Game.Execute("goto 0 -100 10");
            var hidden = Spawn("Masked", 0f, -100f, 22f);
            Game.Execute("look 0 -99.25 22");
            var oldScars = Scars();
            Tap("3");
            Assert.Equal(4, hidden.enemyHP);
            // The cut still costs its 5 CE, 60 down to 55.
            Assert.Equal(55, JJK.CE, 3);
            Assert.Contains(Scars(), d => !oldScars.Contains(d) && Mathf.Abs(d.transform.position.z - 19.75f) < 0.2f);

            // A second tap inside the cooldown costs nothing and shows a notice.
            Tap("3");
            Assert.Equal(55, JJK.CE, 3);
            Assert.Contains("Dismantle on cooldown", Game.Show());

            Game.Execute("wait 1");
            // With the range set to 4, an enemy 7 units away is out of reach, yet the 5 CE is
            // spent, leaving 50.
            Cfg.DismantleRange.Entry.Value = 4f;
            Game.Execute("goto -30 -100 0");
            var far = Spawn("Masked", -30f, -100f, 7f);
            Game.Execute("look -30 -99.25 7");
            Tap("3");
            Assert.Equal(4, far.enemyHP);
            Assert.Equal(50, JJK.CE, 3);
        }

        [Fact]
        public void HoldingMakesAFlurryOfNCleaves()
        {
            // Each cleave does 1 damage and a flurry is 5 cleaves, so the coil-head's 3 HP falls
            // to 3 − 5.
            Cfg.DismantleDamage.Entry.Value = 1;
            Cfg.FlurryCount.Entry.Value = 5;
            BuyShrine();
            Game.Execute("goto 0 -100 0");
            var coil = Spawn("Spring", 0f, -100f, 4f);
            Game.Execute("look 0 -99.25 4");
            // Holding for 1.2 s turns the release into a flurry at 15 CE instead of a single 5 CE
            // cut.
            Game.Execute("press 3");
            Game.Execute("wait 1.2");
            Game.Execute("release 3");
            Game.Execute("wait 0.1");
            Assert.Equal(3 - 5, coil.enemyHP);
            Assert.Equal(60 - 15, JJK.CE, 3);

            // Too little CE for a flurry: nothing is cast, and the release adds no single cleave.
            Game.Execute("wait 1");
            // A 50 CE flurry is more than the 45 left, so the hold casts nothing and CE stays at
            // 45.
            Cfg.FlurryCost.Entry.Value = 50;
            Game.Execute("press 3");
            Game.Execute("wait 1.2");
            Game.Execute("release 3");
            Game.Execute("wait 0.1");
            Assert.Equal(3 - 5, coil.enemyHP);
            Assert.Equal(45, JJK.CE, 3);
        }

        [Fact]
        public void TheDomainIsRefusedTouchingTheShip()
        {
            BuyShrine();
            // The ship stands at the origin; standing on it, casting is refused with no energy
            // spent.
            Game.Execute("wait 5");
            Game.Execute("goto 0 0 0");
            Tap("4");
            Assert.Empty(DomainRegistry.Active);
            Assert.Equal(60, JJK.CE, 3);
            Assert.Contains("Get away from the ship", Game.Show());

            // Out of the ship, but facing away from it: the shrine behind would stand on it.
            Game.Execute("goto 0 0 12");
            Game.Execute("look 0 1.6 30");
            Tap("4");
            Assert.Empty(DomainRegistry.Active);
            Assert.Equal(60, JJK.CE, 3);

            // Facing the ship the shrine stands clear; the refusals started no cooldown.
            Game.Execute("look 0 1.6 -30");
            Tap("4");
            Assert.Single(DomainRegistry.Active);
            // 60 − 40 leaves 20, showing the earlier refusals spent nothing and started no
            // cooldown.
            Assert.Equal(20, JJK.CE, 3);
        }

        [Fact]
        public void TheDomainCutsAndSlowsEnemiesInsideEachTickThenCloses()
        {
            // A 3 s domain lets the test see it both open and closed within a few seconds of
            // waits.
            Cfg.DomainDuration.Entry.Value = 3f;
            BuyShrine();
            Game.Execute("goto 0 -100 0");
            // The masked stands 10 units inside, the coil-head about 14 units away and the other
            // masked 45 units away.
            var inside = Spawn("Masked", 0f, -100f, 10f);
            var coil = Spawn("Spring", -10f, -100f, -10f);
            var outside = Spawn("Masked", 45f, -100f, 0f);
            var oldScars = Scars();
            Tap("4");
            Assert.Equal(20, JJK.CE, 3);
            Assert.Contains("DOMAIN EXPANSION: MALEVOLENT SHRINE", Game.Show());
            Game.Execute("wait 0.5");
            // Half a second in, no tick has struck yet, but the masked inside already moves at 0.6
            // of its 3.5 speed.
            Assert.Equal(4, inside.enemyHP);
            Assert.Equal(3.5f * 0.6f, inside.agent.speed, 3);

            Game.Execute("wait 1.7");
            // By 2.2 s one tick has cut the masked inside from 4 to 2; the coil-head keeps 3 HP
            // and the far masked keeps full health and speed.
            Assert.Equal(2, inside.enemyHP);
            Assert.Equal(3, coil.enemyHP);
            Assert.Equal(4, outside.enemyHP);
            Assert.Equal(3.5f, outside.agent.speed, 3);
            Assert.NotEmpty(Object.FindObjectsOfType<CutFx>());
            Assert.Contains(Scars(), d => !oldScars.Contains(d));

            Game.Execute("wait 2");
            // After the domain ends, the masked inside is at 1 HP yet alive, the shrine object is
            // gone and its speed is back to 3.5.
            Assert.Equal(1, inside.enemyHP);
            Assert.False(inside.isEnemyDead);
            Assert.Empty(DomainRegistry.Active);
            Assert.Null(GameObject.Find("JJK_MalevolentShrine"));
            Assert.Equal(3.5f, inside.agent.speed, 3);
        }
    }
}
