/*
 * Checks the key bindings, the in-game settings menu and how settings take effect: range clamps,
 * reset, live audio changes, the rescaling of grade chances and the host's settings overriding a
 * client's. The menu is read as numbered text lines, and commands such as set and click address
 * entries by the number before the first dot. Some settings are changed through their Entry and
 * then given a frame, because the rescale of the grade chances happens on the next frame.
 */
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace JujutsuCompany.Tests
{
    /// <summary>Keys, the settings and their menu (J1, J2).</summary>
    public class SettingsTests : GameTest
    {
        [Fact]
        public void KeyThreeReachesTheTechniqueThroughTheRunner()
        {
            Game.Type("awaken limitless");
            Game.Execute("land");
            Game.Execute("tap 3");
            Assert.True(InfinityRegistry.IsActive(Me));
        }

        [Fact]
        public void LabelGivesTheBoundKeyOrTheFallback()
        {
            // Label returns the display name of the bound key; with a null or unbound action it
            // falls back to the given text.
            Assert.Equal("3", Inputs.Label(Inputs.Instance.Skill1, "x"));
            Assert.Equal("Left Ctrl", Inputs.Label(Inputs.Instance.Modifier, "Ctrl"));
            Assert.Equal("Ctrl", Inputs.Label(null, "Ctrl"));
            Assert.Equal("F", Inputs.Label(new InputAction("unbound"), "F"));
        }

        [Fact]
        public void MenuListsEverySettingSetsThemInRangeAndResetsThem()
        {
            // Every config entry must appear in the menu as "[Section] Key = value", with the same
            // serialized value the config holds.
            var menu = Game.Execute("menu").Split('\n');
            foreach (var kv in Plugin.Instance.Config)
                Assert.Contains(menu, l => l.EndsWith($"[{kv.Key.Section}] {kv.Key.Key} = {kv.Value.GetSerializedValue()}"));
            // Finds a setting's menu line by its key and returns the item number written before
            // the first dot.
            string Number(string setting) => menu.Single(l => l.Contains("] " + setting + " ")).Split('.')[0];

            Assert.Equal("Price - Shrine = 5", Game.Execute($"set {Number("Price - Shrine")} 5"));
            // The value 9 is clamped to the scale's upper limit of 2.
            Assert.Equal("HUD scale = 2", Game.Execute($"set {Number("HUD scale")} 9"));
            Assert.Equal(2f, Cfg.HudScale.Value);
            // Reset restores the defaults: 1200 for Shrine's price and 1 for the HUD scale.
            Assert.Equal("pressed Reset", Game.Execute($"click {menu.Single(l => l.EndsWith("<Reset>")).Split('.')[0]}"));
            Assert.Equal(1200, Cfg.PriceShrine.Value);
            Assert.Equal(1f, Cfg.HudScale.Value);
        }

        [Fact]
        public void HumVolumeAndTheSoundSetApplyAtOnce()
        {
            Game.Type("awaken limitless");
            Game.Execute("land");
            Game.Execute("tap 3");
            var hum = GameObject.Find("JJK_Loop_infinity_loop").GetComponent<AudioSource>();
            // The loop's volume is a base of 0.25 times the hum setting, 0.6 by default, and
            // follows a change to 1.2 at once.
            Assert.Equal(0.25f * 0.6f, hum.volume, 3);
            Cfg.InfinityHumVolume.Value = 1.2f;
            Assert.Equal(0.25f * 1.2f, hum.volume, 3);

            // A custom clip replaces the given one; 32-bit float samples keep their values.
            string custom = Path.Combine(Plugin.PluginDir, "Sounds", "Custom");
            Directory.CreateDirectory(custom);
            var wav = new MemoryStream();
            var w = new BinaryWriter(wav);
            // A minimal RIFF WAVE file: the RIFF size of 36 + 8 covers the rest of the header plus
            // 8 data bytes.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + 8); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // The fmt chunk: 16 bytes long, format 3 (IEEE float), 1 channel, 44100 Hz, 44100 × 4
            // bytes per second, 4-byte blocks, 32 bits per sample.
            w.Write(16); w.Write((short)3); w.Write((short)1); w.Write(44100); w.Write(44100 * 4); w.Write((short)4); w.Write((short)32);
            // The data chunk holds two float samples, 0.5 and -0.25.
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(8); w.Write(0.5f); w.Write(-0.25f);
            File.WriteAllBytes(Path.Combine(custom, "ce_empty.wav"), wav.ToArray());
            try
            {
                // Splitting the log on the load message gives one more part than it has
                // occurrences, so the counts before and after show one extra reload.
                int loads = Log.Split("Loaded 39 JJK sounds.").Length;
                // Switching to alternative sounds reloads the bank once, picking up the custom
                // clip.
                Cfg.AlternativeSounds.Value = true;
                Assert.Equal(loads + 1, Log.Split("Loaded 39 JJK sounds.").Length);
                var samples = new float[2];
                SoundBank.Get("ce_empty").GetData(samples, 0);
                Assert.Equal(new[] { 0.5f, -0.25f }, samples);
            }
            finally { Directory.Delete(custom, true); }
        }

        [Fact]
        public void EditingAGradeChanceRescalesTheFourOnTheNextFrame()
        {
            Cfg.ChanceLow.Entry.Value = 100;
            Assert.Equal(100, Cfg.ChanceLow.Value);
            Game.Run(Example.Session.Frame);
            // 100/30/15/5 of 150 is 66.7/20/10/3.3; the spare point goes to the largest remainder.
            Assert.Equal(new[] { 67, 20, 10, 3 }, new[] { Cfg.ChanceLow.Value, Cfg.ChanceModerate.Value, Cfg.ChanceHigh.Value, Cfg.ChanceSixEyes.Value });
        }

        [Fact]
        public void AllChancesZeroFallBackToTheDefaults()
        {
            // With all four chances at zero nothing can be rescaled, so the defaults 50/30/15/5
            // are put back.
            Cfg.ChanceLow.Entry.Value = 0;
            Cfg.ChanceModerate.Entry.Value = 0;
            Cfg.ChanceHigh.Entry.Value = 0;
            Cfg.ChanceSixEyes.Entry.Value = 0;
            Game.Run(Example.Session.Frame);
            Assert.Equal(new[] { 50, 30, 15, 5 }, new[] { Cfg.ChanceLow.Value, Cfg.ChanceModerate.Value, Cfg.ChanceHigh.Value, Cfg.ChanceSixEyes.Value });
        }

        [Fact]
        public void AJoiningClientUsesTheHostsSettingsUntilItLeaves()
        {
            // The client's own price of 1100 must come back once it leaves the host that forced
            // 999.
            Cfg.PriceShrine.Entry.Value = 1100;
            // The text passed is the host's config, in the same "[Section] Key = value" form the
            // menu uses.
            JoinNewHost("[1. General]\nPrice - Shrine = 999\n");
            Until(() => Cfg.PriceShrine.Value == 999);
            // The terminal list is expected to show the host's price while joined.
            Assert.Contains("$999", Game.Type("techniques"));
            Game.End();
            Assert.Equal(1100, Cfg.PriceShrine.Value);
        }
    }
}
