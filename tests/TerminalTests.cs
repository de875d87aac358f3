/*
 * Checks the terminal words that buy and reroll techniques and the saving and loading of technique
 * owners with the game file. The group starts with $3000, so each purchase can be checked by the
 * credits left: Limitless $1500, Shrine $1200, Boogie Woogie $800, the puppet technique $700 and
 * the reroll $250. Owners are seeded directly into JJK.Owners where a test needs another player,
 * and notices are read with Screen after they come up.
 */
using System.Linq;
using Xunit;

namespace JujutsuCompany.Tests
{
    /// <summary>Buying and rerolling at the terminal (J4), and keeping owners with the save (J5).</summary>
    public class TerminalTests : GameTest
    {
        /// <summary>
        /// Puts an owner record straight into the table, as if another player had bought the
        /// technique.
        /// </summary>
        static void Own(Technique t, string id, string name, Grade g = Grade.Low) =>
            JJK.Owners[t] = new OwnerRecord { Id = id, Name = name, Grade = g };

        /// <summary>The screen once the newest notice is up (each notice holds 4.5 s).</summary>
        string Screen(float wait = 0.3f) { Game.Run(wait); return Game.Show(); }

        [Fact]
        public void HostBuysATechnique()
        {
            string answer = Game.Type("awaken gojo");
            Assert.Contains("Awakening LIMITLESS for $1500", answer);
            Assert.Equal(1500, Game.Terminal.groupCredits);
            // The buyer is recorded by its id, holds the technique locally, gets a LimitlessTech
            // on the runner and starts at full energy.
            Assert.Equal(JJK.IdOf(Me), JJK.Owners[Technique.Limitless].Id);
            Assert.Equal(Technique.Limitless, JJK.LocalTechnique);
            Assert.IsType<LimitlessTech>(Runner.Tech);
            Assert.Equal(JJK.MaxCE, JJK.CE);
            Assert.Contains("LIMITLESS AWAKENED", Screen());
        }

        [Fact]
        public void ListShowsPricesOwnersAndMine()
        {
            Own(Technique.Shrine, "someone", "Sukuna");
            Game.Type("awaken boogie");
            string list = Game.Type("techniques");
            Assert.Contains("Shrine  //  $1200  //  owned by Sukuna", list);
            Assert.Contains("Limitless  //  $1500  //  available", list);
            Assert.Contains("Yours: Boogie Woogie", list);
        }

        [Fact]
        public void ATechniqueOfAnotherPlayerIsRefused()
        {
            Own(Technique.Shrine, "someone", "Sukuna");
            Game.Type("awaken sukuna");
            // The purchase is refused without taking credits or changing the owner.
            Assert.Equal(3000, Game.Terminal.groupCredits);
            Assert.Equal("someone", JJK.Owners[Technique.Shrine].Id);
            Assert.Contains("already belongs to Sukuna", Screen());
        }

        [Fact]
        public void OneTechniquePerPlayer()
        {
            Game.Type("awaken puppet");
            Game.Type("awaken todo");
            // Only the first purchase, $700, is taken; the second is refused since one technique
            // per player is the default.
            Assert.Equal(2300, Game.Terminal.groupCredits);
            Assert.False(JJK.Owners.ContainsKey(Technique.BoogieWoogie));
            // The refusal notice comes after the first purchase's notice, which holds 4.5 s, so
            // the screen is read at 4.6 s.
            Assert.Contains("can only hold one innate technique", Screen(4.6f));
        }

        [Fact]
        public void WithMoreThanOneAllowedBuyingReplacesTheFormer()
        {
            Cfg.OneTechniquePerPlayer.Entry.Value = false;
            Game.Type("awaken puppet");
            Game.Type("awaken todo");
            // With the limit off, both are paid, $700 and $800, leaving $1500, and the new
            // technique replaces the former in the owner table.
            Assert.Equal(1500, Game.Terminal.groupCredits);
            Assert.Equal(new[] { Technique.BoogieWoogie }, JJK.Owners.Keys.ToArray());
        }

        [Fact]
        public void NotEnoughCreditsIsRefused()
        {
            Game.Terminal.groupCredits = 100;
            Game.Type("awaken cursed");
            // With $100 the purchase is refused and the price shown.
            Assert.Equal(100, Game.Terminal.groupCredits);
            Assert.Empty(JJK.Owners);
            Assert.Contains("Cursed Spirit Manipulation costs $900", Screen());
        }

        [Fact]
        public void RerollTakesTheFeeAndRollsAgain()
        {
            // Rerolling with no technique only gives a notice.
            Game.Type("reroll");
            Assert.Contains("no cursed technique to reroll", Screen());
            RollAlways(Grade.SixEyes);
            Game.Type("awaken limitless");
            Assert.Equal(Grade.SixEyes, JJK.LocalGrade);
            RollAlways(Grade.High);
            Assert.Contains("Rerolling your cursed energy for $250", Game.Type("reroll"));
            // $3000 − $1500 − $250 leaves $1250; the new grade also sets the maximum CE from its
            // capacity.
            Assert.Equal(1250, Game.Terminal.groupCredits);
            Assert.Equal(Grade.High, JJK.LocalGrade);
            Assert.Equal(JJK.GradeCapacity(Grade.High), JJK.MaxCE);
        }

        [Fact]
        public void OtherWordsGoToTheGame()
        {
            // Handle returns null for words it does not take, such as the game's own commands and
            // blank input, so the game can handle them.
            Assert.Null(TerminalCommands.Handle(Game.Terminal, "moons"));
            Assert.Null(TerminalCommands.Handle(Game.Terminal, "   "));
            // Help lists the game's commands and this mod's; an unknown word shows the mod's
            // commands.
            Assert.Contains(">MOONS", Game.Type("help"));
            Assert.Contains(">AWAKEN [technique]", Game.Type("other"));
            Assert.Contains("Name a technique", Game.Type("awaken nobody"));
        }

        [Fact]
        public void AClientBuysAndRerollsThroughTheHost()
        {
            var host = JoinNewHost();
            Game.Type("awaken shrine");
            // The client's purchase is carried out by the host, so the test waits for its result
            // to come back.
            Until(() => JJK.LocalTechnique == Technique.Shrine);
            Assert.IsType<ShrineTech>(Runner.Tech);
            Until(() => Game.Show().Contains("SHRINE AWAKENED"));
            Game.Type("reroll");
            Until(() => Game.Show().Contains("CURSED ENERGY REROLLED"));
            host.Send("type techniques");
            host.WaitFor("owned by Player1", () => Game.Run(Example.Session.Frame));
            // The host's credits show Shrine at $1200 and the reroll at $250 taken from $3000:
            // $1550.
            Assert.Contains("[credits: 1550]", host.Output);
        }

        [Fact]
        public void OwnersSavedInOrbitLoadNextSession()
        {
            Game.Type("awaken boogie");
            Game.Execute("land");
            // The save while landed does not keep owners; only the save made in orbit does.
            Game.Execute("save");
            Game.Execute("orbit");
            Game.Execute("save");
            Game.End();
            Assert.Empty(JJK.Owners);
            // A new session loads the saved owner and gives the technique back to the same player.
            Game = new Example.Session(0, false);
            Assert.Equal(JJK.IdOf(Me), JJK.Owners[Technique.BoogieWoogie].Id);
            Assert.Equal(Technique.BoogieWoogie, JJK.LocalTechnique);
            // Being fired clears the owners, and the next session loads none.
            Game.Execute("fired");
            Assert.Empty(JJK.Owners);
            Game.End();
            Game = new Example.Session(0, false);
            Assert.Empty(JJK.Owners);
        }

        [Fact]
        public void NothingIsSavedWhileLandedOrInAChallenge()
        {
            Game.Type("awaken boogie");
            Game.Execute("land");
            Game.Execute("save");
            Game.Execute("orbit");
            // A save in a challenge file is skipped too, so nothing is loaded afterwards.
            Game.Round.isChallengeFile = true;
            Game.Execute("save");
            Game.End();
            Game = new Example.Session(0, false);
            Assert.Empty(JJK.Owners);
        }

        [Fact]
        public void FiredKeepsOwnersWhenTheSettingIsOff()
        {
            // With reset on fired off, being fired keeps the owner.
            Cfg.ResetOnFired.Entry.Value = false;
            Game.Type("awaken boogie");
            Game.Execute("fired");
            Assert.True(JJK.Owners.ContainsKey(Technique.BoogieWoogie));
        }
    }
}
