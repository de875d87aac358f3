using System.Linq;
using UnityEngine;
using Xunit;

namespace JujutsuCompany.Tests
{
    /// <summary>Limitless (J8): Infinity on key 3, Hollow Purple on key 4.</summary>
    public class LimitlessTests : GameTest
    {
        /// <summary>
        /// Buys Limitless at the Six Eyes grade (80 CE, costs -25%), lands and stands in the
        /// facility at x = z = 0.
        /// </summary>
        void Inside()
        {
            RollAlways(Grade.SixEyes);
            Game.Type("awaken limitless");
            Game.Execute("land");
            Game.Execute("goto 0 -100 0");
        }

        float FlatDistance(EnemyAI e)
        {
            var d = e.transform.position - Me.transform.position;
            d.y = 0f;
            return d.magnitude;
        }

        [Fact]
        public void InfinityHoldsAnEnemyAtTheRadiusUntilItIsTurnedOff()
        {
            Inside();
            Game.Execute("tap 3");
            Assert.True(InfinityRegistry.IsActive(Me));
            var dog = Spawn("MouthDog", 8f, -100f, 0f);
            Game.Run(4f);
            Assert.InRange(FlatDistance(dog), 2.45f, 2.65f);
            Cfg.InfinityRadius.Entry.Value = 5f;
            Game.Run(0.5f);
            Assert.InRange(FlatDistance(dog), 4.85f, 5.05f);
            // At radius 1 the dog's body touches the player, and the touch is blocked.
            Cfg.InfinityRadius.Entry.Value = 1f;
            Game.Run(3f);
            Assert.Equal(100, Me.health);
            Assert.True(JJK.CE < JJK.MaxCE);

            Game.Execute("tap 3");
            Assert.False(InfinityRegistry.IsActive(Me));
            Game.Run(3f);
            Assert.True(Me.health < 100);
        }

        [Fact]
        public void InfinityBlocksDamageByCausePerSettings()
        {
            Inside();
            Game.Execute("tap 3");
            Assert.Equal("health 100", Game.Execute("hurt 30 Mauling"));
            Assert.Equal("health 100", Game.Execute("hurt 30 Blast"));
            Assert.Equal("health 70", Game.Execute("hurt 30 Gravity"));
            Assert.Equal("health 40", Game.Execute("hurt 30 Drowning"));
            Cfg.InfinityBlocksFallDamage.Entry.Value = true;
            Cfg.InfinityBlocksDrowning.Entry.Value = true;
            Assert.Equal("health 40", Game.Execute("hurt 30 Gravity"));
            Assert.Equal("health 40", Game.Execute("hurt 30 Drowning"));
            // A landmine at the feet kills; both the kill and the hurt are blocked while
            // explosions are, and only then.
            Landmine.SpawnExplosion(Me.transform.position, false, 3f, 6f, 50);
            Assert.False(Me.isPlayerDead);
            Cfg.InfinityBlocksExplosions.Entry.Value = false;
            Landmine.SpawnExplosion(Me.transform.position + new Vector3(4f, 1f, 0f), false, 3f, 6f, 30);
            Assert.Equal(10, Me.health);
            Landmine.SpawnExplosion(Me.transform.position, false, 3f, 6f, 50);
            Assert.True(Me.isPlayerDead);
        }

        [Fact]
        public void GhostGirlPerSettingMaskedAndEnvironmentGetThroughFriendlyFireNever()
        {
            Inside();
            Game.Execute("tap 3");
            // The girl haunts the player from 4 m, stunned so she stays there for now.
            var girl = (DressGirlAI)Spawn("Girl", -4f, -100f, 0f);
            girl.hauntingPlayer = Me;
            girl.SetEnemyStunned(true, 100f);
            Assert.Equal("health 100", Game.Execute("hurt 30 Mauling"));
            // With the setting off her presence lets hurts through, but a crewmate's hit
            // and another enemy's touch are still blocked.
            Cfg.InfinityAffectsGhostGirl.Entry.Value = false;
            Assert.Equal("health 70", Game.Execute("hurt 30 Mauling"));
            Me.DamagePlayerFromOtherClientClientRpc(30, Vector3.forward, 1, 40);
            Assert.Equal(70, Me.health);
            Cfg.InfinityRadius.Entry.Value = 1f;
            var dog = Spawn("MouthDog", 3f, -100f, 0f);
            Game.Run(2f);
            Assert.True(FlatDistance(dog) < 1.1f);
            Assert.Equal(70, Me.health);
            // Nor is she held: she walks up and her touch hurts.
            Object.Destroy(dog.gameObject);
            girl.SetEnemyStunned(false);
            Game.Run(2f);
            Assert.True(FlatDistance(girl) < 1f);
            Assert.True(Me.health < 70);
            Object.Destroy(girl.gameObject);

            // A masked enemy is not held and its touch hurts.
            Me.health = 100;
            var masked = Spawn("Masked", 4f, -100f, 0f);
            Game.Run(1.5f);
            Assert.True(Me.health < 100);
            Assert.False(Me.isPlayerDead);
            Object.Destroy(masked.gameObject);
            Game.Run(0.1f);

            // A kill trigger of the level kills through Infinity.
            var pit = new GameObject("Pit").AddComponent<KillLocalPlayer>();
            pit.KillPlayer(Me);
            Assert.True(Me.isPlayerDead);
            Object.Destroy(pit.gameObject);
        }

        [Fact]
        public void InfinityCollapsesWhenCursedEnergyRunsOut()
        {
            Inside();
            Cfg.InfinityDrain.Entry.Value = 100f;
            Game.Execute("tap 3");
            Game.Run(0.5f);
            Assert.True(InfinityRegistry.IsActive(Me));
            Assert.InRange(JJK.CE, 30f, 50f);
            Game.Run(1f);
            Assert.False(InfinityRegistry.IsActive(Me));
            Assert.Equal(0f, JJK.CE);
            Assert.Contains("Infinity collapsed", Game.Show());
            Assert.Equal("health 70", Game.Execute("hurt 30 Mauling"));
        }

        [Fact]
        public void FleasAndBeesAreKeptOffAndAClingingFleaIsShakenOff()
        {
            Inside();
            var flea = (CentipedeAI)Spawn("Centipede", 0f, -100f, 0.5f);
            Game.Run(0.2f);
            Assert.Equal(Me, flea.clingingToPlayer);
            Game.Execute("tap 3");
            Game.Run(0.3f);
            Assert.Null(flea.clingingToPlayer);

            // At radius 1 they touch the player, and nothing comes of it.
            Cfg.InfinityRadius.Entry.Value = 1f;
            Me.health = 10;
            var second = (CentipedeAI)Spawn("Centipede", 0.3f, -100f, 0f);
            Spawn("Red Locust Bees", -0.3f, -100f, 0f);
            for (int i = 0; i < 60; i++)
            {
                Game.Run(Example.Session.Frame);
                Assert.Null(second.clingingToPlayer);
            }
            Assert.Equal(10, Me.health);
            Assert.False(Me.isPlayerDead);
        }

        [Fact]
        public void HollowPurpleKillsIndoorEnemiesAfterTheFuseAndBlocksSpawns()
        {
            Inside();
            Cfg.PurpleFuse.Entry.Value = 1f;
            Cfg.PurpleAftermath.Entry.Value = 5f;
            var flea = Spawn("Centipede", 8f, -100f, 8f);
            var body = flea.gameObject.AddComponent<MeshRenderer>();
            var blob = Spawn("Blob", 5f, -100f, -8f);
            var coil = Spawn("Spring", -8f, -100f, 8f);
            var hawk = Spawn("Baboon hawk", 60f, 0f, 60f);
            Game.Execute("tap 4");
            Assert.Equal(20f, JJK.CE);
            // The fuse: 2.4 s to form, then 1 s.
            Game.Run(3f);
            Assert.False(flea.isEnemyDead);
            Game.Run(0.8f);
            Assert.True(flea.isEnemyDead);
            Assert.DoesNotContain(coil, Game.Rounds.SpawnedEnemies);
            Assert.False(hawk.isEnemyDead);
            Assert.True(Me.isPlayerDead);

            // A corpse with a body is charred and stays; the blob (no body) is erased.
            Game.Run(2f);
            Assert.Equal("JJK_Charred", body.sharedMaterials[0].name);
            Assert.Equal(new[] { flea, hawk }, Game.Rounds.SpawnedEnemies);
            Assert.True(blob == null);

            Assert.DoesNotContain("-100.00", Game.Execute("wave"));
            Game.Run(3f);
            Assert.Contains("at (10.00, -100.00, 10.00)", Game.Execute("wave"));
        }

        [Fact]
        public void HollowPurpleOnlyInsideOnceACooldownAndSparesPerSettings()
        {
            Inside();
            Cfg.PurpleFuse.Entry.Value = 1f;
            Cfg.PurpleKillsCaster.Entry.Value = false;
            Cfg.PurpleKillsUnkillable.Entry.Value = false;
            Game.Execute("goto 0 0 10");
            Game.Execute("tap 4");
            Assert.Equal(80f, JJK.CE);
            Assert.Contains("only be cast inside the facility", Game.Show());

            Game.Execute("goto 0 -100 0");
            var coil = Spawn("Spring", -8f, -100f, 8f);
            Game.Execute("tap 4");
            Game.Execute("tap 4");
            Assert.Equal(20f, JJK.CE);
            Assert.Contains("on cooldown", Game.Show());
            Game.Run(4f);
            Assert.False(Me.isPlayerDead);
            Assert.Contains(coil, Game.Rounds.SpawnedEnemies);
            Assert.False(coil.isEnemyDead);

            // The aftermath lets outside enemies come unless set to block them too.
            Assert.Equal(2, Game.Execute("wave").Split(" at (").Length - 1);
            Cfg.PurpleAftermathBlocksOutside.Entry.Value = true;
            Assert.Equal("nothing spawned", Game.Execute("wave"));
        }
    }
}
