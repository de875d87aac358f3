/*
 * Drives a game with Puppet Manipulation through console commands and key taps, checking the
 * puppet list, the controlled puppet, cursed energy, health and HUD text after each step. Every
 * test starts from Awaken, so the player has 100 CE and puppets get 30 HP unless a test lowers
 * that. Tap and Ctrl each run 0.1 s after the key, so the game has acted on it before the next
 * assertion.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace JujutsuCompany.Tests
{
    /// <summary>Puppet Manipulation (J10): puppets, control, the empty body, coil-head watch.</summary>
    public class PuppetTests : GameTest
    {
        /// <summary>
        /// Valid only after Awaken has bought Puppet; Controlling is -1 while the player is in the
        /// real body.
        /// </summary>
        PuppetTech Tech => (PuppetTech)Runner.Tech;
        /// <summary>
        /// Re-reads player 0's puppets from the registry on every access.
        /// </summary>
        static System.Collections.Generic.List<PuppetView> Mine => PuppetRegistry.Of(0);

        /// <summary>Buys Puppet with a fixed Low grade of 100 CE and lands.</summary>
        void Awaken()
        {
            // A fixed Low grade of 100 CE with HP percent 30 gives the round numbers traced below:
            // 20 CE per puppet and 30 HP each.
            Cfg.CELow.Entry.Value = 100;
            Cfg.PuppetHpPercent.Entry.Value = 30;
            RollAlways(Grade.Low);
            Game.Type("awaken puppet");
            Game.Execute("land");
            Game.Run(0.1f);
        }

        void Ctrl(string key)
        {
            // Holding Ctrl around the tap selects the key's second action: despawn on 3, return to
            // the body on 4.
            Game.Execute("press leftCtrl");
            Game.Execute("tap " + key);
            Game.Execute("release leftCtrl");
            Game.Run(0.1f);
        }

        void Tap(string key) { Game.Execute("tap " + key); Game.Run(0.1f); }

        [Fact]
        public void SpawnControlReturnAndDismantle()
        {
            Awaken();
            Assert.Equal(100f, JJK.CE);
            Vector3 body = Me.transform.position;
            // CE trace: 100 minus 20 per puppet leaves 60. The 0.8 s wait comes before the second
            // spawn, where other tests set PuppetSpawnCooldown to zero instead.
            Tap("3");
            Game.Run(0.8f);
            Tap("3");
            Assert.Equal(2, Mine.Count);
            Assert.All(Mine, p => Assert.Equal(30, p.Hp));
            Assert.Equal(60f, JJK.CE, 1);
            Assert.Contains("Puppets 2/5", Game.Show());

            // Taking control costs 10 CE (60 to 50), moves the player onto the first puppet and
            // records where the empty body was left.
            Tap("4");
            var first = Mine[0];
            Assert.Equal(first.Id, Tech.Controlling);
            Assert.Equal(50f, JJK.CE, 1);
            Assert.True((Me.transform.position - first.Root.transform.position).magnitude < 0.5f);
            Assert.NotNull(PuppetRegistry.VesselPosition(0));
            Assert.Contains("CONTROLLING #1  HP 30/30", Game.Show());

            // After 3 s, switching to the next puppet costs another 10, leaving 40.
            Game.Run(3f);
            Tap("4");
            Assert.Equal(Mine[1].Id, Tech.Controlling);
            Assert.Equal(40f, JJK.CE, 1);

            Game.Run(3f);
            // Returning costs nothing, clears the vessel position and puts the player back where
            // the body stood.
            Ctrl("4");
            Assert.Equal(-1, Tech.Controlling);
            Assert.Equal(40f, JJK.CE, 1);
            Assert.True((Me.transform.position - body).magnitude < 0.5f, "back at " + Me.transform.position);
            Assert.Null(PuppetRegistry.VesselPosition(0));

            // Despawning refunds 10 CE, taking 40 back to 50.
            Ctrl("3");
            Assert.Single(Mine);
            Assert.Equal(50f, JJK.CE, 1);
            Assert.Contains("Puppet recalled (+10 CE)", Game.Show());
        }

        [Fact]
        public void APilotedPuppetTakesTheHitsAndBreaksBackToTheBody()
        {
            Awaken();
            Cfg.PuppetSpawnCooldown.Entry.Value = 0f;
            Cfg.ControlCooldown.Entry.Value = 0f;
            Vector3 body = Me.transform.position;
            Tap("3");
            Tap("3");
            Tap("4");
            var puppet = Mine[0];
            // While the player pilots, the first hurt leaves health at 100; after 1.5 s a second
            // hurt reaches the player, and the puppet is left at 10 HP.
            Assert.Equal("health 100", Game.Execute("hurt 20 Gravity"));
            Game.Run(1.5f);
            Assert.Equal("health 80", Game.Execute("hurt 20 Gravity"));
            Assert.Equal(10, puppet.Hp);
            // A hit larger than the puppet's 10 HP breaks it. One puppet remains, control ends and
            // the player is back at the body, down 10 health.
            Assert.Equal("health 70", Game.Execute("hurt 100 Mauling"));
            Game.Run(0.1f);
            Assert.Single(Mine);
            Assert.Equal(-1, Tech.Controlling);
            Assert.True((Me.transform.position - body).magnitude < 0.5f, "back at " + Me.transform.position);
            Assert.Contains("Your puppet broke", Game.Show());

            // A blast that would kill the pilot breaks the puppet instead.
            Tap("4");
            Game.Run(1.5f);
            // A blast 1 m above the pilot takes the player from 70 to 40 instead of killing, and
            // it breaks the last puppet.
            Landmine.SpawnExplosion(Me.transform.position + Vector3.up, false, 2f, 5f, 50);
            Game.Run(0.1f);
            Assert.False(Me.isPlayerDead);
            Assert.Equal(40, Me.health);
            Assert.Empty(Mine);
            Assert.Equal(-1, Tech.Controlling);
            Assert.True((Me.transform.position - body).magnitude < 0.5f, "back at " + Me.transform.position);
        }

        [Fact]
        public void IdlePuppetsTakeContactMeleeExplosionAndFallDamage()
        {
            Awaken();
            // At 10% each puppet has 10 HP, and here each broken puppet costs the player 10
            // health: 100, 90, 80, 70, 60.
            Cfg.PuppetHpPercent.Entry.Value = 10;
            Cfg.PuppetSpawnCooldown.Entry.Value = 0f;
            Game.Execute("look 0 0 1000");
            foreach (var x in new[] { 50, 70, 90 })
            {
                Game.Execute($"goto {x} 0 50");
                Tap("3");
            }
            // The fourth puppet is spawned 40 m up and is smashed on landing, which accounts for
            // the first 10 health lost.
            Game.Execute("goto 110 40 50");
            Tap("3");
            Game.Execute("goto -150 0 -150");
            Game.Run(3f);
            var p = Mine;
            Assert.Equal(3, p.Count);
            Assert.Contains("smashed by the fall", Game.Show());
            Assert.Equal(90, Me.health);

            var a = p[0].Root.transform.position;
            // A centipede 1 m from the first puppet halves its 10 HP within 0.2 s and breaks it
            // within the next second.
            Game.Execute($"spawn Centipede {a.x + 1f} {a.y} {a.z}");
            Game.Run(0.2f);
            Assert.Equal(5, p[0].Hp);
            Game.Run(1f);
            Assert.Equal(2, Mine.Count);
            Assert.Equal(80, Me.health);

            // A melee hit of 1 through IHittable returns true and breaks the second puppet.
            Assert.True(p[1].Root.GetComponent<IHittable>().Hit(1, Vector3.forward));
            Game.Run(0.1f);
            Assert.Single(Mine);
            Assert.Equal(70, Me.health);

            var c = p[2].Root.transform.position;
            // Both blasts deal 3. The one from 4 m above only takes the third puppet to 7 HP; the
            // one from 1 m above breaks it.
            Landmine.SpawnExplosion(c + Vector3.up * 4f, false, 2f, 6f, 3);
            Game.Run(0.1f);
            Assert.Equal(7, p[2].Hp);
            Landmine.SpawnExplosion(c + Vector3.up, false, 2f, 6f, 3);
            Game.Run(0.1f);
            Assert.Empty(Mine);
            Assert.Equal(60, Me.health);
        }

        [Fact]
        public void AnAssignedPuppetFreezesTheCoilHead()
        {
            Awaken();
            // Holding 5 for 1.3 s, past the 1 s hold time, while looking at the coil head's upper
            // body assigns the controlled puppet to watch it. Control then passes to the other
            // puppet.
            Cfg.AssignHoldTime.Entry.Value = 1f;
            Cfg.PuppetSpawnCooldown.Entry.Value = 0f;
            Game.Execute("goto 30 0 0");
            Game.Execute("look 30 0 10");
            Tap("3");
            Tap("3");
            Game.Execute("spawn Spring 30 0 6");
            var coil = Game.Rounds.SpawnedEnemies.Single();
            Tap("4");
            Game.Execute("look 30 1.4 6");
            Game.Execute("press 5");
            Game.Run(1.3f);
            Game.Execute("release 5");
            Assert.Equal(coil.NetworkObjectId, Mine[0].AssignedTo);
            Assert.Equal(Mine[1].Id, Tech.Controlling);
            Assert.Contains("(1 on watch)", Game.Show());

            // The coil head stays put for 2 s even though the player looks away.
            Game.Execute("look 30 0 -100");
            var at = coil.transform.position;
            Game.Run(2f);
            Assert.Equal(at, coil.transform.position);

            // Once a puppet is despawned and one remains, the coil head moves again within 1 s.
            Ctrl("3");
            Assert.Single(Mine);
            Game.Run(1f);
            Assert.NotEqual(at, coil.transform.position);
        }

        [Fact]
        public void EnemiesHuntTheEmptyBodyAndHurtIt()
        {
            Awaken();
            // The puppet is left at z = 0 and the body at z = -60. The centipede spawned 10 m past
            // the body gets within 2 m of it and hurts the real health while the player pilots.
            Game.Execute("goto 30 0 0");
            Game.Execute("look 30 0 10");
            Tap("3");
            Game.Execute("goto 30 0 -60");
            Tap("4");
            Assert.Equal(Mine[0].Id, Tech.Controlling);
            Game.Execute("spawn Centipede 30 0 -70");
            var bug = Game.Rounds.SpawnedEnemies.Single();
            Game.Run(5f);
            Assert.True(Vector3.Distance(bug.transform.position, new Vector3(30, 0, -60)) < 2f, "bug at " + bug.transform.position);
            Assert.True(Me.health < 100, "health " + Me.health);
            Assert.Contains("Your empty body is under attack!", Game.Show());
        }

        /// <summary>An item of 1.25 weight placed at the feet and picked up into the selected slot.</summary>
        GrabbableObject Carry(string name, int slot)
        {
            // With nothing else carried, holding this item puts the carry weight at 1.25, and
            // stashing it brings it back to 1.
            var item = Item(name, Me.transform.position);
            item.itemProperties.weight = 1.25f;
            Me.currentItemSlot = slot;
            Assert.Equal($"holding {name} in slot {slot + 1}", Game.Execute("grab"));
            return item;
        }

        [Fact]
        public void ItemsStayWithTheBodyAndComeBackOrDrop()
        {
            Awaken();
            Cfg.ControlCooldown.Entry.Value = 0f;
            Cfg.PuppetSpawnCooldown.Entry.Value = 0f;
            Game.Execute("goto 30 0 0");
            Tap("3");
            Tap("3");
            var key = Carry("Key", 1);
            // Taking control empties every slot and parents the key under the transform that
            // BodyTransform(0, -1) returns.
            Tap("4");
            Assert.All(Me.ItemSlots, s => Assert.Null(s));
            Assert.Null(Me.currentlyHeldObjectServer);
            Assert.Equal(1f, Me.carryWeight);
            var stashedAt = key.parentObject;
            Assert.True(stashedAt != null && stashedAt.IsChildOf(PuppetRegistry.BodyTransform(0, -1)), "stashed on " + stashedAt);

            // An item picked up while piloting is not stashed: switching puppets leaves the bottle
            // unheld.
            var bottle = Carry("Bottle", 0);
            Tap("4");
            Assert.Equal(Mine[1].Id, Tech.Controlling);
            Assert.All(Me.ItemSlots, s => Assert.Null(s));
            Assert.Null(bottle.playerHeldBy);
            Assert.False(bottle.isHeld);

            // Returning puts the key back into slot 2 and in hand, restoring carry weight 1.25.
            Ctrl("4");
            Assert.Equal(-1, Tech.Controlling);
            Assert.Same(key, Me.ItemSlots[1]);
            Assert.Same(key, Me.currentlyHeldObjectServer);
            Assert.Equal(1.25f, Me.carryWeight);
            Assert.Same(Me, key.playerHeldBy);

            // Dying while piloting leaves the stashed items where the body lies.
            Tap("4");
            Vector3 body = PuppetRegistry.VesselPosition(0).Value;
            // At 5 health the 20 hurt is fatal; the stashed key then drops within 2 m of the body
            // and is no longer pocketed.
            Me.health = 5;
            Game.Execute("hurt 20 Mauling");
            Game.Run(0.2f);
            Assert.True(Me.isPlayerDead);
            Assert.Null(key.playerHeldBy);
            Assert.False(key.isPocketed);
            Assert.True(Vector3.Distance(key.transform.position, body) < 2f, "key at " + key.transform.position);
        }

        [Fact]
        public void LeavingWithTheShipForcesAReturn()
        {
            Awaken();
            Vector3 body = Me.transform.position;
            Tap("3");
            Tap("4");
            Assert.True(Tech.Controlling >= 0);
            // Leaving for orbit while piloting ends control and puts the player back at the body.
            Game.Execute("orbit");
            Assert.Equal(-1, Tech.Controlling);
            Assert.True((Me.transform.position - body).magnitude < 0.5f, "at " + Me.transform.position);
        }

        [Fact]
        public void RefusalsSpendNothing()
        {
            Awaken();
            // With at most 1 puppet and no cooldowns, each refusal leaves CE unchanged: 100 at
            // first, 80 after the single spawn, 70 after taking control.
            Cfg.PuppetMax.Entry.Value = 1;
            Cfg.PuppetSpawnCooldown.Entry.Value = 0f;
            Cfg.ControlCooldown.Entry.Value = 0f;
            Tap("4");
            Assert.Contains("No puppets to control", Game.Show());
            Ctrl("3");
            Assert.Contains("No puppet to despawn", Game.Show());
            Tap("3");
            Tap("3");
            Assert.Single(Mine);
            Assert.Contains("Maximum of 1 puppets", Game.Show());
            Assert.Equal(80f, JJK.CE, 1);

            Tap("4");
            Assert.Equal(70f, JJK.CE, 1);
            // While piloting, a spawn, a switch with only one puppet and a despawn are all refused
            // at 70 CE.
            Tap("3");
            Assert.Contains("Only your real body can manifest puppets", Game.Show());
            Tap("4");
            Assert.Contains("No other puppet to switch to", Game.Show());
            Ctrl("3");
            Assert.Contains("No puppet to despawn", Game.Show());
            Assert.Single(Mine);
            Assert.Equal(70f, JJK.CE, 1);

            Ctrl("4");
            Cfg.PuppetMax.Entry.Value = 5;
            // 15 CE is below the 20 a puppet costs, so the spawn is refused even with room for 5.
            JJK.CE = 15f;
            Tap("3");
            Assert.Single(Mine);
            Assert.Contains("Not enough cursed energy", Game.Show());
        }

        [Fact]
        public void ChasersFollowToTheBodyAndIgnoringEnemiesDoNot()
        {
            Awaken();
            // The ignored list has mixed case and a trailing space, yet the blob, 3 m from the
            // body and inside the 5 m aggro range, does not move at all.
            Cfg.EmptyBodyAggroRange.Entry.Value = 5f;
            Cfg.EmptyBodyIgnoredEnemies.Value = "Hoarding bug, blob ";
            Game.Execute("goto 30 0 0");
            Game.Execute("look 30 0 10");
            Tap("3");
            Game.Execute("goto 30 0 -60");
            Game.Execute("spawn Centipede 50 0 -60");
            // The centipede already targets the player from 20 m away; after control passes to the
            // puppet, it follows to the empty body instead.
            var bug = Game.Rounds.SpawnedEnemies[0];
            Game.Run(0.3f);
            Assert.Same(Me, bug.targetPlayer);
            Tap("4");
            Game.Execute("spawn Blob 30 0 -63");
            var blob = Game.Rounds.SpawnedEnemies[1];
            Game.Run(7f);
            Assert.True(Vector3.Distance(bug.transform.position, new Vector3(30, 0, -60)) < 2f, "bug at " + bug.transform.position);
            Assert.Equal(new Vector3(30, 0, -63), blob.transform.position);
        }
    }
}
