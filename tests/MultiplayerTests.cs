using System.Linq;
using UnityEngine;
using Xunit;

namespace JujutsuCompany.Tests
{
    /// <summary>Two players' games (J13): this process hosts, the start joins from another.</summary>
    public class MultiplayerTests : GameTest
    {
        void Step() => Game.Run(Example.Session.Frame);

        [Fact]
        public void RequestsReachTheHostAndEffectsReachEveryPlayer()
        {
            using var client = GameProcess.Join(Game.Network.Port, Step);
            var other = Game.Players[1];
            Assert.True(other.isPlayerControlled);

            // A request: the client buys; the host takes the credits and tells everyone.
            client.Send("type awaken limitless");
            Until(() => JJK.Owners.TryGetValue(Technique.Limitless, out var o) && o.Name == "Player1");
            Assert.Equal(1500, Game.Terminal.groupCredits);
            Game.Terminal.groupCredits = 5000;

            // The host's state reaches the client.
            Game.Type("awaken shrine");
            client.Expect("type techniques", "Shrine  //  $1200  //  owned by Player0", Step);

            // An effect made on the client is relayed through the host: Infinity on player 1.
            client.Expect("show", "hud: LIMITLESS", Step);
            client.Send("land");
            client.Send("tap 3");
            Until(() => InfinityRegistry.IsActive(other));

            // A teleport the client asks for (a Boogie Woogie swap with an enemy) is carried out on
            // the host's game.
            Cfg.OneTechniquePerPlayer.Entry.Value = false;
            client.Send("type awaken boogie");
            Until(() => JJK.Owners.TryGetValue(Technique.BoogieWoogie, out var o) && o.Name == "Player1");
            client.Expect("show", "hud: BOOGIE WOOGIE", Step);
            Game.Execute("land");
            Game.Execute("spawn Masked -1 0 8");
            var masked = Game.Rounds.SpawnedEnemies.Last();
            masked.agent.enabled = false;
            client.Expect("show", "enemy Masked #" + masked.NetworkObjectId, Step);
            client.Send("look -1 1 8");
            client.Send("press leftCtrl");
            client.Send("tap 3");
            client.Send("release leftCtrl");
            client.Send("tap 3");
            Until(() => Vector3.Distance(masked.transform.position, new Vector3(-1f, 0f, 0f)) < 0.5f);
        }
    }
}
