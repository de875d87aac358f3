/*
 * Checks that a session starts and stops the mod's systems, that a joining client learns who owns
 * each technique, and how cursed energy is spent, cut by grade, regenerated and refilled. Each
 * fact drives the game with terminal and debug commands, advances game time with Game.Run, and
 * reads results from static state such as JJK, InfinityRegistry and the HUD text returned by
 * Game.Show. Ending a session is expected to null the runner and HUD instances and empty the owner
 * table, so a later session starts from nothing.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace JujutsuCompany.Tests
{
    /// <summary>The session (J3), cursed energy (J6) and the HUD (J7).</summary>
    public class SessionTests : GameTest
    {
        [Fact]
        public void ASessionBringsUpTheSystemsAndLeavingTearsThemDown()
        {
            // The log line and the three live singletons show that starting the session brought
            // the network handlers, runner, HUD and post effects up before any command runs.
            Assert.Contains("JJK network handlers registered.", Log);
            Assert.NotNull(Runner.Instance);
            Assert.NotNull(Hud.Instance);
            Assert.NotNull(PostFx.Instance);
            // Limitless is bought and used after landing, so there is an active Infinity whose
            // removal on Game.End can be checked.
            Game.Type("awaken limitless");
            Game.Execute("land");
            Game.Execute("tap 3");
            Assert.True(InfinityRegistry.IsActive(Me));
            // After ending, the runner, HUD, held technique, owner table and local technique are
            // all expected back at their empty values, and Infinity off.
            Game.End();
            Assert.Null(Runner.Instance);
            Assert.Null(Hud.Instance);
            Assert.Null(Runner.Tech);
            Assert.Empty(JJK.Owners);
            Assert.Equal(Technique.None, JJK.LocalTechnique);
            Assert.False(InfinityRegistry.IsActive(Me));
        }

        [Fact]
        public void AJoiningClientAsksForTheOwnersAndReceivesThem()
        {
            // The new host buys Shrine, so its owner is Player0 while this side owns nothing;
            // Until keeps stepping until the owner list reaches it.
            JoinNewHost(null, "type awaken shrine");
            Until(() => JJK.Owners.ContainsKey(Technique.Shrine));
            Assert.Equal("Player0", JJK.Owners[Technique.Shrine].Name);
            Assert.Equal(Technique.None, JJK.LocalTechnique);
            // Leaving the host must also clear the owners received from it.
            Game.End();
            Assert.Empty(JJK.Owners);
        }

        [Fact]
        public void CostsAreCutForSixEyesAndNotEnoughLeavesEnergyUntouched()
        {
            // Six Eyes gives 80 CE and a 25% discount on costs.
            RollAlways(Grade.SixEyes);
            Game.Type("awaken shrine");
            Game.Execute("land");
            Assert.Equal(80f, JJK.CE);
            Game.Execute("tap 3");
            // 25% off a cost of 5 is 3.75, rounded down.
            Assert.Equal(77f, JJK.CE);
            // Cost(15) is 15 × 0.75 = 11.25, rounded down to 11.
            Assert.Equal(11, Cfg.Cost(15));
            // Waiting past Dismantle's cooldown makes the next tap fail only for lack of energy.
            Game.Run(1.1f);
            JJK.CE = 2f;
            Game.Execute("tap 3");
            // A refused cast leaves the 2 CE as it was and shows a notice.
            Assert.Equal(2f, JJK.CE);
            Assert.Contains("Not enough cursed energy", Game.Show());
            // At High grade there is no discount, so Cost(15) stays 15.
            JJK.LocalGrade = Grade.High;
            Assert.Equal(15, Cfg.Cost(15));
        }

        [Fact]
        public void RegenWaitsForTheDelayAndOnlyWhenEnabled()
        {
            // Low grade holds 20 CE, the cap reached at the end.
            RollAlways(Grade.Low);
            Game.Type("awaken boogie");
            Game.Execute("land");
            JJK.TrySpend(10);
            // Regen is off by default, so five seconds leave the 10 CE spent as it is.
            Game.Run(5f);
            Assert.Equal(10f, JJK.CE);
            Cfg.CERegenEnabled.Entry.Value = true;
            Cfg.CERegenPerSecond.Entry.Value = 4f;
            JJK.TrySpend(5);
            // The 1.5 s right after spending gives nothing: regen waits for a delay after the last
            // spend.
            Game.Run(1.5f);
            Assert.Equal(5f, JJK.CE);
            Game.Run(1f);
            // One more second allows at most 4 CE/s of regen after the delay has passed, so the
            // value lands between 6 and 7.5.
            Assert.InRange(JJK.CE, 6f, 7.5f);
            Game.Run(10f);
            // Ten more seconds at 4 CE/s would pass 20; the value is clamped at the Low grade cap.
            Assert.Equal(20f, JJK.CE);
            // Draining more than is held returns false yet still takes CE down to 0.
            Assert.False(JJK.Drain(25f));
            Assert.Equal(0f, JJK.CE);
        }

        [Fact]
        public void EnergyRefillsWhenTheDayEnds()
        {
            RollAlways(Grade.Low);
            Game.Type("awaken boogie");
            Game.Execute("land");
            Game.Run(0.1f);
            // Spending 15 of 20 leaves 5; going to orbit ends the day and refills to 20.
            JJK.TrySpend(15);
            Game.Execute("orbit");
            Game.Run(0.1f);
            Assert.Equal(20f, JJK.CE);
            Assert.Contains("Your cursed energy has been restored", Game.Show());
            // With the refill setting off, the same spend leaves 5 CE after orbit.
            Cfg.RefillCEOnDayEnd.Entry.Value = false;
            Game.Execute("land");
            Game.Run(0.1f);
            JJK.TrySpend(15);
            Game.Execute("orbit");
            Game.Run(0.1f);
            Assert.Equal(5f, JJK.CE);
        }

        [Fact]
        public void TechniquesRestInOrbitAndEndWithDeath()
        {
            // Right after buying, the ship is in orbit, where techniques are refused with a
            // notice.
            Game.Type("awaken limitless");
            Game.Execute("tap 3");
            Assert.False(InfinityRegistry.IsActive(Me));
            Assert.Contains("can't be used in orbit", Game.Show());
            Game.Execute("land");
            Game.Execute("tap 3");
            Assert.True(InfinityRegistry.IsActive(Me));
            // With explosions no longer blocked by Infinity, 150 Blast damage kills the player
            // through it.
            Cfg.InfinityBlocksExplosions.Entry.Value = false;
            Game.Execute("hurt 150 Blast");
            Assert.True(Me.isPlayerDead);
            // One frame after death Infinity is expected to be gone.
            Game.Run(0.1f);
            Assert.False(InfinityRegistry.IsActive(Me));
        }

        [Fact]
        public void TheHudShowsTheTechniqueItsSkillsAndCooldowns()
        {
            RollAlways(Grade.Low);
            Game.Type("awaken shrine");
            Game.Execute("land");
            // Five seconds let the HUD settle at full energy before it is read.
            Game.Run(5f);
            string hud = Game.Show();
            // The HUD shows technique and grade, 20 of 20 CE, Dismantle on key 3 at 5 CE tap or 15
            // CE hold, and Malevolent Shrine on key 4 at 40 CE.
            foreach (var text in new[] { "hud: SHRINE", "hud: LOW", "hud: 20<size=60%>", "/ 20", "hud: 3\n", "hud: Dismantle", "hud: 5/15 <size=70%>CE", "hud: tap / hold", "hud: 4\n", "hud: Malevolent Shrine", "hud: 40 <size=70%>CE" })
                Assert.Contains(text, hud);
            Game.Execute("tap 3");
            Game.Run(0.2f);
            hud = Game.Show();
            Assert.DoesNotContain("hud: 3\n", hud);
            // After a tap, key 3 shows its cooldown instead of its key: 0.8 s left after 0.2 s,
            // from a 1 s cooldown; CE drops from 20 to 15.
            Assert.Contains("hud: 0.8\n", hud);
            Assert.Contains("hud: 15<size=60%>", hud);
            // Turning the HUD setting off hides the panel on the next frame.
            Cfg.ShowHud.Value = false;
            Game.Run(0.1f);
            Assert.DoesNotContain("SHRINE", Game.Show());
        }

        [Fact]
        public void ToastsBannersAndNoticesShowInTurn()
        {
            // Toasts and banners show at once; notices are queued and shown one at a time, titles
            // in capitals.
            Hud.Toast("a toast", Color.white);
            Hud.Banner("A BANNER", Color.red, 1f);
            Hud.Notify("First", "one", Color.white);
            Hud.Notify("Second", "two", Color.white);
            Game.Run(0.5f);
            string hud = Game.Show();
            Assert.Contains("a toast", hud);
            Assert.Contains("A BANNER", hud);
            Assert.Contains("FIRST", hud);
            Assert.DoesNotContain("SECOND", hud);
            // At 3.5 s the toast and the one-second banner have expired while the first notice is
            // still up.
            Game.Run(3f);
            hud = Game.Show();
            Assert.DoesNotContain("a toast", hud);
            Assert.DoesNotContain("A BANNER", hud);
            // By 5 s the first notice has run its time and the second has taken its place.
            Game.Run(1.5f);
            hud = Game.Show();
            Assert.Contains("SECOND", hud);
            Assert.DoesNotContain("FIRST", hud);
            // Five seconds more let the second notice expire as well.
            Game.Run(5f);
            Assert.DoesNotContain("SECOND", Game.Show());
        }
    }
}
