/*
 * Tracks which player owns each cursed technique and at what grade, and runs the local player's
 * cursed energy pool. The host handles buy, reroll and reset requests against the terminal's group
 * credits, edits Owners, then broadcasts state through Net. Each client calls RefreshLocal to
 * derive its own technique and grade from that dictionary. CE is spent through TrySpend or Drain,
 * which stamp LastSpend, and TickRegen refills it only once the configured delay has passed since
 * that stamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine;

namespace JujutsuCompany
{
    /// <summary>
    /// Core state: technique ownership, Cursed Energy pool, config capacities, and persistence.
    /// Values are per player and local-authoritative (client owns CE); ownership is host-authoritative,
    /// mirrored via Net RPCs, and saved per save file through ES3.
    /// </summary>
    public static class JJK
    {
        /// <summary>Local max CE: the capacity of the local player's own grade.</summary>
        public static int MaxCE => GradeCapacity(LocalGrade);

        /// <summary>
        /// The max health the bar is spread over: the configured max HP, or the largest max HP
        /// observed, whichever is higher.
        /// </summary>
        public static int PlayerMaxHp => Math.Max(Cfg.PlayerMaxHp.Value, ObservedMaxHp);

        /// <summary>Highest max HP observed on a player this session.</summary>
        public static int ObservedMaxHp;

        /// <summary>True when the player's gameplay camera exists and is enabled.</summary>
        public static bool SeesThroughOwnEyes(PlayerControllerB p)
        {
            // The null check comes first so the && short-circuits before reading enabled on a
            // missing camera.
            return p.gameplayCamera != null && p.gameplayCamera.enabled;
        }

        /// <summary>
        /// Yields null until GameNetworkManager.Instance exists, so callers such as RefreshLocal
        /// must null-check it.
        /// </summary>
        public static PlayerControllerB Local =>
            GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        /// <summary>
        /// Keyed by technique, so a technique has at most one owner; lookups by player scan the
        /// values and take the first record whose Id matches.
        /// </summary>
        public static readonly Dictionary<Technique, OwnerRecord> Owners = new Dictionary<Technique, OwnerRecord>();

        /// <summary>
        /// Fixed list of the five techniques, without Technique.None.
        /// </summary>
        public static readonly Technique[] All =
        {
            Technique.Limitless, Technique.Shrine, Technique.Puppet,
            Technique.CursedSpirit, Technique.BoogieWoogie
        };

        /// <summary>lc-steamid (string) or the literal "name:&lt;username&gt;" on hosts without a SteamID. "" = none.</summary>
        public static string IdOf(PlayerControllerB p)
        {
            if (p == null) return "";
            // A SteamID of 0 falls back to the "name:" prefix plus the username, so such players
            // are told apart only by name.
            return p.playerSteamId != 0 ? p.playerSteamId.ToString() : "name:" + p.playerUsername;
        }

        public static PlayerControllerB FindPlayerById(string id)
        {
            if (StartOfRound.Instance == null) return null;
            // Only players that are controlled or dead are matched, so unused slots in
            // allPlayerScripts never resolve to an id.
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
                if (p != null && (p.isPlayerControlled || p.isPlayerDead) && IdOf(p) == id)
                    return p;
            return null;
        }

        public static PlayerControllerB PlayerByIndex(int idx)
        {
            if (StartOfRound.Instance == null) return null;
            var all = StartOfRound.Instance.allPlayerScripts;
            // An out-of-range index gives null instead of throwing.
            return idx >= 0 && idx < all.Length ? all[idx] : null;
        }

        public static Technique TechniqueOf(PlayerControllerB p)
        {
            string id = IdOf(p);
            // Linear scan; a player with no record gets Technique.None.
            foreach (var kv in Owners)
                if (kv.Value.Id == id) return kv.Key;
            return Technique.None;
        }

        public static string Pretty(Technique t) => t switch
        {
            Technique.Limitless => "Limitless",
            Technique.Shrine => "Shrine",
            Technique.Puppet => "Puppet Manipulation",
            Technique.CursedSpirit => "Cursed Spirit Manipulation",
            Technique.BoogieWoogie => "Boogie Woogie",
            _ => "None",
        };

        public static string Pretty(Grade g) => g switch
        {
            Grade.Low => "Low",
            Grade.Moderate => "Moderate",
            Grade.High => "High",
            Grade.SixEyes => "Large (Six-Eyes)",
            _ => "-",
        };

        /// <summary>
        /// None or any other grade has capacity 0, so a player without a grade has a MaxCE of 0.
        /// </summary>
        public static int GradeCapacity(Grade g) => g switch
        {
            Grade.Low => Cfg.CELow.Value,
            Grade.Moderate => Cfg.CEModerate.Value,
            Grade.High => Cfg.CEHigh.Value,
            Grade.SixEyes => Cfg.CESixEyes.Value,
            _ => 0,
        };

        /// <summary>
        /// Prices come from config on each call; None costs 0.
        /// </summary>
        public static int Price(Technique t) => t switch
        {
            Technique.Limitless => Cfg.PriceLimitless.Value,
            Technique.Shrine => Cfg.PriceShrine.Value,
            Technique.Puppet => Cfg.PricePuppet.Value,
            Technique.CursedSpirit => Cfg.PriceSpirit.Value,
            Technique.BoogieWoogie => Cfg.PriceBoogie.Value,
            _ => 0,
        };

        /// <summary>Lenient prefix match on a console word: "shrine", "gojo", "cursed"...</summary>
        public static Technique Parse(string word)
        {
            // Throws on a null word, so callers must pass a string.
            word = word.ToLowerInvariant();
            // Single letters are refused because one letter can prefix several names, such as "s"
            // for both shrine and spirit.
            if (word.Length < 2) return Technique.None;
            // Matches two ways: the typed word may be a prefix of the name ("lim" gives Limitless)
            // or may start with an alias ("gojo..." gives Limitless).
            if ("limitless".StartsWith(word) || word.StartsWith("gojo") || word.StartsWith("infinity")) return Technique.Limitless;
            if ("shrine".StartsWith(word) || word.StartsWith("sukuna") || word.StartsWith("malevolent")) return Technique.Shrine;
            if ("puppet".StartsWith(word) || word.StartsWith("mechamaru") || word.StartsWith("puppetmanipulation")) return Technique.Puppet;
            // Checks run top down and the first hit wins, so an input matching two rows takes the
            // earlier technique.
            if ("cursed".StartsWith(word) || "spirit".StartsWith(word) || word.StartsWith("geto") || word.StartsWith("cursedspirit")) return Technique.CursedSpirit;
            if ("boogie".StartsWith(word) || word.StartsWith("todo") || word.StartsWith("woogie") || word.StartsWith("blackflash")) return Technique.BoogieWoogie;
            return Technique.None;
        }

        /// <summary>
        /// One generator shared by the buy and reroll handlers.
        /// </summary>
        static readonly System.Random rng = new System.Random();

        public static Grade RollGrade(System.Random rng)
        {
            // Negative weights are clamped to 0 so they cannot shift the cumulative ranges below.
            int low = Math.Max(0, Cfg.ChanceLow.Value);
            int mod = Math.Max(0, Cfg.ChanceModerate.Value);
            int high = Math.Max(0, Cfg.ChanceHigh.Value);
            int six = Math.Max(0, Cfg.ChanceSixEyes.Value);
            int sum = low + mod + high + six;
            // With every weight at zero there is nothing to roll, so the grade falls back to Low.
            if (sum <= 0) return Grade.Low;
            // Cumulative pick: with weights 50/30/15/5 and roll 85, 85 is not below 50, 35 is not
            // below 30, and 5 is below 15, giving High.
            int roll = rng.Next(sum);
            if (roll < low) return Grade.Low;
            roll -= low;
            if (roll < mod) return Grade.Moderate;
            roll -= mod;
            if (roll < high) return Grade.High;
            return Grade.SixEyes;
        }

        // ---------------- local (authoritative per-client) state ----------------

        public static float CE = 0f;
        public static Technique LocalTechnique = Technique.None;
        public static Grade LocalGrade = Grade.None;
        /// <summary>
        /// Starts 100 seconds before the clock's zero so a regen delay shorter than that has
        /// already passed at startup.
        /// </summary>
        public static float LastSpend = -100f;

        /// <summary>Checks and subtracts; plays the "no CE" cue when short. Returns false if not enough.</summary>
        public static bool TrySpend(int amount)
        {
            // Zero or negative costs succeed without touching CE or the regen timer.
            if (amount <= 0) return true;
            // The small epsilon tolerates float rounding, so a CE of 9.99995 still pays a cost of
            // 10.
            if (CE + 0.0001f < amount)
            {
                Hud.FlashNoEnergy();
                SoundBank.Play2D("ce_empty", 0.6f, 1.0f);
                return false;
            }
            // Only a successful spend resets the regen timer; a refused one does not.
            CE -= amount;
            LastSpend = Time.time;
            return true;
        }

        /// <summary>Drains while actively using (no "no energy" cue, no debt). Returns false once empty.</summary>
        public static bool Drain(float amount)
        {
            // The amount is taken before the check, so the call that empties the pool still
            // consumes and returns false, and CE is then clamped to 0.
            CE -= amount;
            LastSpend = Time.time;
            if (CE <= 0f)
            {
                CE = 0f;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Refunds never raise CE above the grade's capacity.
        /// </summary>
        public static void Refund(float amount) => CE = Mathf.Min(MaxCE, CE + amount);

        public static void TickRegen(float dt)
        {
            // No regen without a technique or when regen is turned off in config.
            if (LocalTechnique == Technique.None || !Cfg.CERegenEnabled.Value) return;
            // Any spend or drain restarts the wait; with a 3 s delay and a last spend at 10 s,
            // regen resumes at 13 s.
            if (Time.time - LastSpend < Cfg.CERegenDelay.Value) return;
            // Scaled by dt so the gain per second does not depend on frame rate, and capped at
            // MaxCE.
            CE = Mathf.Min(MaxCE, CE + Cfg.CERegenPerSecond.Value * dt);
        }

        /// <summary>Recomputes LocalTechnique/LocalGrade from the synced ownership. Refills CE on a technique change, clamps it on a grade change.</summary>
        public static void RefreshLocal()
        {
            var me = Local;
            Technique prev = LocalTechnique;
            Grade prevGrade = LocalGrade;
            // Cleared first so a missing player or missing record leaves None.
            LocalTechnique = Technique.None;
            LocalGrade = Grade.None;
            if (me != null)
            {
                string id = IdOf(me);
                foreach (var kv in Owners)
                    if (kv.Value.Id == id)
                    {
                        LocalTechnique = kv.Key;
                        LocalGrade = kv.Value.Grade;
                        break;
                    }
            }
            // LocalGrade is already updated here, so MaxCE reads the new grade; a technique change
            // refills CE to that cap before swapping the technique object.
            if (LocalTechnique != prev)
            {
                CE = MaxCE;
                TechniqueRunner.OnTechniqueChanged(prev, LocalTechnique);
            }
            else if (LocalGrade != prevGrade)
                CE = Mathf.Min(CE, MaxCE);
        }

        // ---------------- persistence (host writes the save file) ----------------

        const string SaveKey = "JujutsuCompany_Owners_v1";

        public static string SerializeOwners()
        {
            // Each record is technique number, id, name and grade number separated by U+001F, and
            // each record ends with U+001E.
            var sb = new StringBuilder();
            foreach (var kv in Owners)
                sb.Append((int)kv.Key).Append('\u001F').Append(kv.Value.Id).Append('\u001F')
                  .Append(kv.Value.Name).Append('\u001F').Append((int)kv.Value.Grade).Append('\u001E');
            return sb.ToString();
        }

        public static void DeserializeOwners(string blob)
        {
            // Cleared first, so a null or empty blob leaves no owners.
            Owners.Clear();
            if (string.IsNullOrEmpty(blob)) return;
            foreach (string rec in blob.Split('\u001E'))
            {
                string[] f = rec.Split('\u001F');
                // The empty piece after the final U+001E splits into one field and is skipped
                // here.
                if (f.Length < 4) continue;
                // Records whose number fields do not parse are dropped; a later record for the
                // same technique overwrites an earlier one.
                if (int.TryParse(f[0], out int t) && int.TryParse(f[3], out int g))
                    Owners[(Technique)(byte)t] = new OwnerRecord
                    {
                        Id = f[1],
                        Name = f[2],
                        Grade = (Grade)(byte)g,
                    };
            }
        }

        public static void ServerLoad()
        {
            try
            {
                // Ownership lives in the current save file; if reading fails, the catch logs a
                // warning and leaves Owners empty.
                string file = GameNetworkManager.Instance.currentSaveFileName;
                // A missing key loads as an empty blob, which gives an empty dictionary.
                DeserializeOwners(ES3.KeyExists(SaveKey, file) ? ES3.Load(SaveKey, file, "") : "");
                Plugin.Log.LogInfo($"Loaded {Owners.Count} technique owners from {file}.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not load technique owners: " + e.Message); Owners.Clear(); }
        }

        public static void ServerSave()
        {
            try
            {
                // Challenge files don't keep technique ownership.
                if (StartOfRound.Instance != null && StartOfRound.Instance.isChallengeFile)
                    return;
                // Writes the whole dictionary under one key each time; errors are logged, not
                // thrown.
                ES3.Save(SaveKey, SerializeOwners(), GameNetworkManager.Instance.currentSaveFileName);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not save technique owners: " + e.Message); }
        }

        // ---------------- server-side handlers ----------------

        public static void ServerHandleBuy(ulong sender, Technique t)
        {
            // The sender's network client id is resolved to a player, and the Terminal holds the
            // shared group credits; if either is missing the request is dropped with no reply.
            var player = Net.PlayerFromClientId(sender);
            var term = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (player == null || term == null) return;
            string id = IdOf(player);

            // A taken technique is refused even when the buyer is its current owner.
            if (Owners.TryGetValue(t, out var cur))
            {
                Net.Notify(sender, "Unavailable", $"{Pretty(t)} already belongs to {cur.Name}.", true);
                return;
            }
            // With one technique per player, any existing ownership blocks a purchase.
            if (Cfg.OneTechniquePerPlayer.Value && Owners.Values.Any(o => o.Id == id))
            {
                Net.Notify(sender, "One technique only", "Your soul can only hold one innate technique.", true);
                return;
            }
            int price = Price(t);
            // Credits are checked before any state changes, so a refusal leaves Owners untouched.
            if (term.groupCredits < price)
            {
                Net.Notify(sender, "Not enough credits", $"{Pretty(t)} costs ${price}.", true);
                return;
            }

            // Otherwise buying replaces the buyer's earlier technique; keys are copied with ToList
            // so the dictionary is not changed while being enumerated.
            if (!Cfg.OneTechniquePerPlayer.Value)
                foreach (var stale in Owners.Where(kv => kv.Value.Id == id).Select(kv => kv.Key).ToList())
                    Owners.Remove(stale);

            // Credits are deducted on the host, then pushed to clients with the dropship item
            // count unchanged.
            term.groupCredits -= price;
            term.SyncGroupCreditsClientRpc(term.groupCredits, term.numberOfItemsInDropship);

            // Each purchase rolls a fresh grade.
            Grade g = RollGrade(rng);
            Owners[t] = new OwnerRecord { Id = id, Name = player.playerUsername, Grade = g };
            Net.BroadcastState();
            Net.Notify(sender, Pretty(t).ToUpper() + " AWAKENED",
                $"Cursed energy capacity: {Pretty(g)}" + (g == Grade.SixEyes ? $" (-{Cfg.SixEyesReductionPercent.Value}% CE consumption)" : "") + ".", false);
            // Payload is the op byte, the player's client id as int and the grade byte, in that
            // order.
            Net.BroadcastFxFromServer(w =>
            {
                w.Write((byte)FxOp.Awaken);
                w.Write((int)player.playerClientId);
                w.Write((byte)g);
            });
        }

        public static void ServerHandleReroll(ulong sender)
        {
            var player = Net.PlayerFromClientId(sender);
            var term = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (player == null || term == null) return;
            string id = IdOf(player);
            // The reroll edits the record in place, so the player keeps the technique and only the
            // grade changes.
            var rec = Owners.Values.FirstOrDefault(o => o.Id == id);
            if (rec == null)
            {
                Net.Notify(sender, "No technique", "You have no cursed technique to reroll.", true);
                return;
            }
            int cost = Cfg.RerollCost.Value;
            if (term.groupCredits < cost)
            {
                Net.Notify(sender, "Not enough credits", $"Reroll costs ${cost}.", true);
                return;
            }
            term.groupCredits -= cost;
            term.SyncGroupCreditsClientRpc(term.groupCredits, term.numberOfItemsInDropship);

            Grade old = rec.Grade;
            // The new grade can equal the old one; the cost is paid either way.
            rec.Grade = RollGrade(rng);
            Net.BroadcastState();
            Net.Notify(sender, "CURSED ENERGY REROLLED", $"{Pretty(old)} -> {Pretty(rec.Grade)}.", false);
            Net.BroadcastFxFromServer(w =>
            {
                w.Write((byte)FxOp.Awaken);
                w.Write((int)player.playerClientId);
                w.Write((byte)rec.Grade);
            });
        }

        public static void ServerReset()
        {
            // Saves the emptied dictionary at once (unless the save is a challenge file) and
            // pushes it to clients.
            Owners.Clear();
            ServerSave();
            Net.BroadcastState();
        }
    }

}
