/*
 * Checks two effects in a hosted session through console commands. Infinity stopping a Mauling hit
 * leaves a ripple object under the player that is gone 0.7 s later. Hollow Purple fired at the
 * -100 m level leaves one aftermath with lit leaks, and all of them vanish once the configured
 * times have passed.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace JujutsuCompany.Tests
{
    /// <summary>Infinity's ripple and the Hollow Purple aftermath (the effects that were missing).</summary>
    public class EffectsTests : GameTest
    {
        [Fact]
        public void InfinityStoppingAHitShowsARippleThatFadesAway()
        {
            Game.Type("awaken limitless");
            Game.Execute("land");
            Game.Execute("tap 3");
            Game.Execute("hurt 30 Mauling");
            Assert.Equal(100, Me.health);
            var ripple = GameObject.Find("JJK_ForceField");
            Assert.NotNull(ripple);
            Assert.True(ripple.transform.IsChildOf(Me.transform));
            Assert.NotNull(ripple.GetComponentInChildren<LineRenderer>());
            Game.Run(0.7f);
            Assert.Null(GameObject.Find("JJK_ForceField"));
        }

        [Fact]
        public void AftermathLeaksEndAndThenTheAftermathEnds()
        {
            // The cost is kept small, the fuse is 1 s and the aftermath lasts 3 s; with caster
            // kills off, the player survives the blast.
            Cfg.PurpleCost.Entry.Value = 10;
            Cfg.PurpleFuse.Entry.Value = 1f;
            Cfg.PurpleAftermath.Entry.Value = 3f;
            Cfg.PurpleKillsCaster.Entry.Value = false;
            Game.Type("awaken limitless");
            Game.Execute("land");
            Game.Execute("goto 0 -100 0");
            Game.Execute("tap 4");
            Game.Run(5f);
            var leaks = Object.FindObjectsOfType<AftermathLeak>();
            Assert.NotEmpty(leaks);
            Assert.Single(Object.FindObjectsOfType<PurpleAftermath>());
            Assert.Contains(leaks, l => l.Lit && l.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>() != null);
            // The player stands at y -100, so the leaks are expected about 4 m above them.
            Assert.All(leaks, l => Assert.InRange(l.transform.position.y, -96.1f, -95.9f));
            // After 4 more seconds, 9 s in all, the 1 s fuse and the 3 s aftermath are long over.
            Game.Run(4f);
            Assert.Empty(Object.FindObjectsOfType<AftermathLeak>());
            Assert.Empty(Object.FindObjectsOfType<PurpleAftermath>());
        }
    }
}
