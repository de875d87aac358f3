/*
 * Checks Cursed Spirit Manipulation end to end: holding key 3 on a creature captures it for a CE
 * cost that depends on the creature, key 4 releases a stored spirit as an ally, and Alt with 4
 * cycles how allies behave. Helpers press and release keys and step frames so each phase of a hold
 * can be observed, and read the technique's Stored list and Progress alongside the HUD text. Every
 * fact awakens at High grade with the capture cooldown at zero, so it starts with 60 CE and
 * repeated captures need no waits. The last fact repeats capture and release from a joined client,
 * with the host doing the work.
 */
using System.Linq;
using Xunit;

namespace JujutsuCompany.Tests
{
    /// <summary>Cursed Spirit Manipulation (J11): capture, store, release as an ally, modes, the day's end.</summary>
    public class SpiritTests : GameTest
    {
        /// <summary>
        /// Casts the runner's current technique; only valid after the technique has been awakened.
        /// </summary>
        CursedSpiritTech Tech => (CursedSpiritTech)Runner.Tech;

        /// <summary>Buys the technique at the High grade (60 CE, no cost reduction), lands and goes inside.</summary>
        void Awaken()
        {
            HighGrade();
            Game.Type("awaken cursed");
            Game.Execute("land");
            Game.Execute("goto 0 -100 0");
        }

        void HighGrade()
        {
            // A zero cooldown lets captures follow each other without waits.
            Cfg.CaptureCooldown.Entry.Value = 0;
            RollAlways(Grade.High);
        }

        /// <summary>Looks at the enemy, presses 3 and holds it 0.1 s; the caller holds on and releases.</summary>
        EnemyAI StartCapture(string name, float x, float y, float z)
        {
            var e = Spawn(name, x, y, z);
            var p = e.transform.position;
            // Aims one unit above the enemy's position, toward its body.
            Game.Execute($"look {p.x} {p.y + 1f} {p.z}");
            Game.Execute("press 3");
            Game.Run(0.1f);
            return e;
        }

        void Capture(string name, float x, float y, float z)
        {
            StartCapture(name, x, y, z);
            // Holds for the full configured capture time before releasing, so a capture that meets
            // the rules completes.
            Game.Run(Cfg.CaptureHoldTime.Value);
            Game.Execute("release 3");
        }

        EnemyAI Release()
        {
            Game.Execute("tap 4");
            Game.Run(0.1f);
            // Expects exactly one ally among the spawned enemies after the release.
            return Game.Rounds.SpawnedEnemies.Single(AllyRegistry.IsAlly);
        }

        void AltTap4()
        {
            // Alt is held around the tap, so key 4 cycles the mode instead of releasing.
            Game.Execute("press leftAlt");
            Game.Execute("tap 4");
            Game.Execute("release leftAlt");
        }

        /// <summary>Steps frames until the condition holds, for at most the given game time.</summary>
        void RunUntil(System.Func<bool> done, float seconds)
        {
            // Advances one frame at a time and checks the condition before each, giving up once
            // the time has passed.
            for (float t = 0; t < seconds && !done(); t += Example.Session.Frame) Game.Run(Example.Session.Frame);
        }

        [Fact]
        public void HoldingThreeCapturesAndFourReleasesAnAllyOnTheHost()
        {
            Awaken();
            var spring = StartCapture("Spring", 0f, -100f, 5f);
            // 0.1 + 2.9 s is 3 s of the default hold; the HUD reads 74 or 75%, so the full hold is
            // about 4 s.
            Game.Run(2.9f);
            string hud = Game.Show();
            Assert.Contains("CAPTURING Spring  -40 CE", hud);
            Assert.Matches("CAPTURING  7[45]%", hud);
            Assert.Empty(Tech.Stored);
            // The extra 1.05 s completes the hold; on release the creature is taken out of the
            // world.
            Game.Run(1.05f);
            Game.Execute("release 3");
            // Unity's equality makes a destroyed component compare equal to null.
            Assert.True(spring == null);
            Assert.DoesNotContain(Game.Rounds.SpawnedEnemies, e => e != null && e.enemyType.enemyName == "Spring");
            // Capturing a coil-head costs 40 CE: 60 down to 20.
            Assert.Equal(20, JJK.CE, 3);
            hud = Game.Show();
            Assert.Contains("Captured Spring", hud);
            Assert.Contains("Spirits 1/3   Mode: Protect: Spring (in)", hud);

            var ally = Release();
            Assert.Equal("Spring", ally.enemyType.enemyName);
            Assert.Equal(0, AllyRegistry.OwnerOf(ally));
            // The ally appears 3 units ahead of the owner at z 0, and the release costs 10 more
            // CE, leaving 10.
            Assert.Equal(3f, ally.transform.position.z, 1);
            Assert.Equal(10, JJK.CE, 3);
            Assert.Contains("Released Spring", Game.Show());
            Assert.Empty(Tech.Stored);

            // The ally keeps near its owner and never hunts or touches them.
            Game.Execute("goto 0 -100 -12");
            Game.Run(4f);
            Assert.Equal(100, Me.health);
            float d = UnityEngine.Vector3.Distance(ally.transform.position, Me.transform.position);
            // After four seconds the ally stands 3 to 5 units from its owner and has done the
            // owner no harm.
            Assert.InRange(d, 3f, 5f);
        }

        [Fact]
        public void CaptureIsRefusedOrBroken()
        {
            // A one-second hold shortens the captures that must fail.
            Cfg.CaptureHoldTime.Entry.Value = 1f;
            Awaken();
            // Blacklisted by default; the ghost girl is refused even with an empty list.
            StartCapture("Red Locust Bees", 0f, -100f, 4f);
            Game.Execute("release 3");
            Assert.Contains("Red Locust Bees can't be captured", Game.Show());
            Cfg.CaptureBlacklist.Value = "";
            Game.Execute("goto 30 -100 0");
            StartCapture("Girl", 30f, -100f, 4f);
            Game.Execute("release 3");
            Assert.Contains("Girl can't be captured", Game.Show());
            // A Progress of -1 means no capture is under way.
            Assert.Equal(-1f, Tech.Progress);

            // Beyond the start range nothing begins.
            Game.Execute("goto -30 -100 0");
            // A coil-head 8 units away is beyond the start range; 5 units is within it.
            StartCapture("Spring", -30f, -100f, 8f);
            Game.Execute("release 3");
            Assert.Contains("Look at a nearby creature", Game.Show());

            // Walking beyond the break range mid-hold breaks it; letting go early cancels it.
            var spring = StartCapture("Spring", -30f, -100f, 5f);
            Game.Run(0.5f);
            // Moving to z -6 puts the spirit 11 units away, past the break range, mid-hold.
            Game.Execute("goto -30 -100 -6");
            Game.Run(0.1f);
            Assert.Contains("Too far - capture broken", Game.Show());
            Game.Execute("release 3");
            Game.Execute("goto -30 -100 0");
            // Pressing again and letting go after 0.5 s of the one-second hold cancels.
            Game.Execute("press 3");
            Game.Run(0.5f);
            Game.Execute("release 3");
            Game.Run(0.1f);
            Assert.Contains("Capture cancelled", Game.Show());
            Assert.Empty(Tech.Stored);
            Assert.False(spring.isEnemyDead);
            // None of the failed attempts spent energy: CE is still the 60 it started with.
            Assert.Equal(60, JJK.CE, 3);

            // The cost goes by power: 40 for a coil-head is more than 30 CE; 20 for a masked starts,
            // but with the energy gone by the end the capture fails and nothing is stored.
            JJK.CE = 30;
            Game.Execute("press 3");
            Game.Run(0.2f);
            // The coil-head's 40 CE is more than 30, so no capture starts.
            Assert.Equal(-1f, Tech.Progress);
            Game.Execute("release 3");
            Game.Execute("goto 60 -100 0");
            var masked = StartCapture("Masked", 60f, -100f, 5f);
            Game.Run(0.2f);
            Assert.Contains("CAPTURING Masked  -20 CE", Game.Show());
            // Dropping CE to 10 mid-hold leaves too little when the hold completes; the capture
            // fails and nothing is spent.
            JJK.CE = 10;
            Game.Run(1f);
            Game.Execute("release 3");
            Assert.Contains("Not enough cursed energy", Game.Show());
            Assert.Empty(Tech.Stored);
            Assert.False(masked.isEnemyDead);
            Assert.Equal(10, JJK.CE, 3);
        }

        [Fact]
        public void NoMoreThanTheMaximumAreStoredAndTheyEndWithTheDay()
        {
            // With room for one spirit, the second completed hold is refused and the store keeps
            // one.
            Cfg.CaptureHoldTime.Entry.Value = 0.5f;
            Cfg.SpiritMaxStored.Entry.Value = 1;
            Awaken();
            Capture("Spring", 0f, -100f, 5f);
            Assert.Single(Tech.Stored);
            StartCapture("Spring", 0f, -100f, 4f);
            Game.Run(1f);
            Game.Execute("release 3");
            Assert.Contains("You can only hold 1 spirits", Game.Show());
            Assert.Single(Tech.Stored);

            // Ending the day in orbit empties the store.
            Game.Execute("orbit");
            Game.Run(0.1f);
            Assert.Empty(Tech.Stored);
            Assert.Contains("Spirits 0/1", Game.Show());
        }

        [Fact]
        public void ASpiritIsReleasedOnlyInTheWorldItCameFromAndNotInTheShip()
        {
            Cfg.CaptureHoldTime.Entry.Value = 0.5f;
            Awaken();
            // With nothing stored, key 4 only gives a notice.
            Game.Execute("tap 4");
            Assert.Contains("No spirits stored", Game.Show());
            Capture("Spring", 0f, -100f, 5f);
            // The coil-head was caught inside the facility, so releasing it outside is refused.
            Game.Execute("goto 30 0 30");
            Game.Execute("tap 4");
            Assert.Contains("captured inside - release them inside", Game.Show());
            // The baboon hawk caught outside is stored alongside it.
            Capture("Baboon hawk", 30f, 0f, 35f);
            Game.Execute("goto 0 0 0");
            Game.Execute("look 0 1 5");
            Game.Execute("tap 4");
            // Inside the ship nothing is released, so both stay stored; the two captures leave 5
            // of the 60 CE.
            Assert.Contains("refuse to manifest inside the ship", Game.Show());
            Assert.Equal(2, Tech.Stored.Count);
            Assert.Equal(5, JJK.CE, 3);
        }

        [Fact]
        public void AnAllyFightsWhatComesAfterItsOwnerIsStruckBackAndRegenerates()
        {
            Cfg.CaptureHoldTime.Entry.Value = 0.5f;
            // The ally regains health once a second while not fighting.
            Cfg.AllyRegenInterval.Entry.Value = 1f;
            Awaken();
            Capture("Spring", 0f, -100f, 5f);
            var ally = Release();
            var centipede = Spawn("Centipede", 0f, -100f, 10f);
            int lowest = ally.enemyHP;
            // Tracks the ally's lowest HP while it fights the centipede that comes for the owner.
            RunUntil(() => { lowest = System.Math.Min(lowest, ally.enemyHP); return centipede.isEnemyDead; }, 10f);
            Assert.True(centipede.isEnemyDead);
            Assert.Equal(100, Me.health);
            // The owner is kept unhurt and the ally ends at 1 or 2 HP, then returns to its full 3
            // within four seconds.
            Assert.InRange(lowest, 1, 2);
            Game.Run(4f);
            Assert.Equal(3, ally.enemyHP);
        }

        [Fact]
        public void AltFourCyclesTheModeAlliesFollow()
        {
            Cfg.CaptureHoldTime.Entry.Value = 0.5f;
            Awaken();
            Capture("Spring", 0f, -100f, 5f);
            var ally = Release();
            // Too far to see the owner: not a threat, so Protect leaves it alone.
            var far = Spawn("Centipede", 0f, -100f, 30f);
            Game.Run(2f);
            Assert.Equal(2, far.enemyHP);

            // Modes cycle Protect, Passive, Attack and back; switching costs no CE, which stays at
            // 10.
            AltTap4();
            Assert.Equal(AllyMode.Passive, AllyRegistry.ModeOf(0));
            Assert.Contains("Mode: Passive", Game.Show());
            Assert.Equal(10, JJK.CE, 3);
            // Passive: even what comes after the owner is left alone.
            var near = Spawn("Centipede", 0f, -100f, 10f);
            Game.Run(3f);
            Assert.Equal(2, near.enemyHP);
            // In Passive the ally lets the near centipede attack, so the owner loses health.
            Assert.True(Me.health < 100);

            AltTap4();
            Assert.Equal(AllyMode.Attack, AllyRegistry.ModeOf(0));
            Assert.Contains("Spirits: ATTACK - they hunt down every enemy around", Game.Show());
            // In Attack the ally hunts both centipedes down and survives.
            RunUntil(() => near.isEnemyDead && far.isEnemyDead, 20f);
            Assert.True(near.isEnemyDead && far.isEnemyDead);
            Assert.False(ally.isEnemyDead);

            AltTap4();
            Assert.Equal(AllyMode.Protect, AllyRegistry.ModeOf(0));
            Assert.Contains("Mode: Protect", Game.Show());
        }

        [Fact]
        public void AClientsCaptureAndReleaseAreCarriedOutByTheHost()
        {
            HighGrade();
            Cfg.CaptureHoldTime.Entry.Value = 0.5f;
            // Joins a client to the host's port; the callback steps the host a frame while the
            // client waits.
            using var client = GameProcess.Join(Game.Network.Port, () => Game.Run(Example.Session.Frame));
            client.Send("type awaken cursed");
            // The host records Player1 as the owner once the client's purchase goes through.
            Until(() => JJK.Owners.TryGetValue(Technique.CursedSpirit, out var o) && o.Name == "Player1");
            var masked = Spawn("Masked", 0f, -100f, 5f);
            // Waits until the client sees the masked before it starts the capture.
            client.Expect("show", "enemy Masked", () => Game.Run(Example.Session.Frame));
            foreach (var line in new[] { "land", "goto 0 -100 0", "look 0 -99 5", "press 3", "wait 1", "release 3", "tap 4" })
                client.Send(line);
            // The host removes the masked and spawns an ally owned by player 1.
            Until(() => masked == null && Game.Rounds.SpawnedEnemies.Any(e => AllyRegistry.OwnerOf(e) == 1));
            var ally = Game.Rounds.SpawnedEnemies.Single(AllyRegistry.IsAlly);
            Assert.Equal("Masked", ally.enemyType.enemyName);
            // The client is told of the release too.
            client.Expect("show", "Released Masked", () => Game.Run(Example.Session.Frame));
        }
    }
}
