/*
 * Declares the mod's settings, binds them to a BepInEx config file, and keeps a subset of them in
 * step with the host. Bind must run first. It stores the file and creates every entry, and for
 * each host-synced entry it also records an adapter in a shared list, in binding order. That list
 * drives SerializeSynced, which turns the values into one string, and ApplySynced and ClearSynced,
 * which push or drop those values. The four grade chances are kept at a 100% total by hooking
 * their change events to a deferred rescale. Cost and CostF apply the Six Eyes discount, and
 * ResetAll restores every default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;

namespace JujutsuCompany
{
    /// <summary>
    /// All config entries. Sections are numbered so they show up in order in the config menu.
    /// </summary>
    public static class Cfg
    {
        /// <summary>
        /// Set by Bind and used by Sync and Local. Until Bind runs it is null, so no entry can be
        /// bound before then.
        /// </summary>
        static ConfigFile file = null;
        /// <summary>
        /// Filled only by Sync, with one adapter per host-synced entry in the order Bind creates
        /// them. SerializeSynced, ApplySynced and ClearSynced all walk this list, so a setting
        /// created with Local is never serialized or overridden.
        /// </summary>
        static readonly List<ISynced> synced = new List<ISynced>();

        // ---------------- 1. General ----------------
        public static ConfigEntry<bool> ShowHud;
        public static ConfigEntry<float> HudScale, HudOffsetX, HudOffsetY;
        public static ConfigEntry<float> MasterVolume;
        public static ConfigEntry<float> InfinityHumVolume;
        public static ConfigEntry<CursedEnergyLook> CursedEnergyLook;
        public static ConfigEntry<bool> ScreenEffects, ScreenShake, DebugLogging;
        public static ConfigEntry<bool> AlternativeSounds;
        /// <summary>
        /// The SyncedSetting fields here and below are bound with Sync and join the synced list.
        /// The ConfigEntry fields are bound with Local and stay per-player.
        /// </summary>
        public static SyncedSetting<int> PriceLimitless, PriceShrine, PricePuppet, PriceSpirit, PriceBoogie, RerollCost;
        public static SyncedSetting<bool> OneTechniquePerPlayer, ResetOnFired;

        // ---------------- 2. Cursed energy ----------------
        public static SyncedSetting<float> CERegenPerSecond, CERegenDelay;
        public static SyncedSetting<bool> RefillCEOnDayEnd, CERegenEnabled;
        public static SyncedSetting<int> ChanceLow, ChanceModerate, ChanceHigh, ChanceSixEyes;
        public static SyncedSetting<int> CELow, CEModerate, CEHigh, CESixEyes;
        public static SyncedSetting<int> SixEyesReductionPercent;
        /// <summary>
        /// Builds a new array on each read, always in the order Low, Moderate, High, Six Eyes.
        /// NormalizeChances relies on that order for its fallback values, its writes and its log
        /// message. Before Bind the fields are null, so the array holds nulls.
        /// </summary>
        static SyncedSetting<int>[] Chances { get { return new SyncedSetting<int>[] { ChanceLow, ChanceModerate, ChanceHigh, ChanceSixEyes }; } }

        /// <summary>Schedules a rescale of the four grade chances for the next frame.</summary>
        static void ScheduleNormalize()
        {
            // Skips while NormalizeChances is writing its own results, whose change events would
            // otherwise queue another pass. Also skips while a pass is already queued, so editing
            // all four chances in the same frame leads to a single rescale that sees every new
            // value.
            if (normalizing || normalizePending) return;
            normalizePending = true;
            try
            {
                CoroutineHost.Run(NormalizeNextFrame());
            }
            catch
            {
                // Our own coroutine host missing shouldn't break the config: do it now instead.
                normalizePending = false;
                NormalizeChances();
            }
        }

        static System.Collections.IEnumerator NormalizeNextFrame()
        {
            // Yielding null once defers the rescale to the coroutine runner's next step. By then
            // every chance changed in the same step holds its new value.
            yield return null;
            // Cleared before rescaling, so an edit made from here on queues a fresh pass. The
            // writes inside NormalizeChances are still held back by the normalizing flag.
            normalizePending = false;
            NormalizeChances();
        }

        /// <summary>
        /// True only while NormalizeChances assigns its results. The try/finally there resets it
        /// even if an assignment throws.
        /// </summary>
        static bool normalizing = false;
        /// <summary>
        /// True from the moment a pass is queued until it starts, so at most one pass waits at a
        /// time.
        /// </summary>
        static bool normalizePending = false;

        /// <summary>If the four grade chances don't add up to 100, rescales them so they do.</summary>
        public static void NormalizeChances()
        {
            SyncedSetting<int>[] entries = Chances;
            // Returns quietly if called before Bind has created all four entries.
            if (entries.Any(c => c == null || c.Entry == null)) return;

            // Negative values count as zero. For example, 60, 30, 15, -5 gives raw 60, 30, 15, 0
            // and a total of 105.
            int[] raw = entries.Select(c => Math.Max(0, c.Entry.Value)).ToArray();
            int total = raw.Sum();
            // Leaves the values alone only when they already sum to 100 and none is negative. 100,
            // 0, 0, -5 sums to 100 after clamping but still falls through, so the -5 is written
            // back as 0.
            if (total == 100 && entries.All(c => c.Entry.Value >= 0)) return;

            int[] fixedVals;
            if (total <= 0)
            {
                // When every value is zero or below there are no ratios to keep, so the same
                // values as the bound defaults are used.
                fixedVals = new int[] { 50, 30, 15, 5 };
            }
            else
            {
                // Largest remainder method, so the rescaled values keep the same ratios.
                double[] exact = raw.Select(v => v * 100.0 / total).ToArray();
                // Flooring loses less than 1 per entry and the exact shares sum to 100, so the
                // shortfall computed next is between 0 and 3.
                fixedVals = exact.Select(v => (int)Math.Floor(v)).ToArray();
                int left = 100 - fixedVals.Sum();
                // The shortfall goes one point each to the entries with the largest fractional
                // parts. Ties go to the larger raw value, then to the lower index, because the
                // ordering is stable. Example: 10, 10, 10, 0 gives exact shares of 33.33 three
                // times and 0. The floors are 33, 33, 33, 0 with 1 left over, so the first entry
                // gets it and the result is 34, 33, 33, 0.
                foreach (int k in Enumerable.Range(0, 4).OrderByDescending(i => exact[i] - Math.Floor(exact[i])).ThenByDescending(i => raw[i]).Take(left))
                    fixedVals[k]++;
            }

            // Raised during the writes so the SettingChanged handlers attached in Bind see it and
            // queue no pass for these assignments.
            normalizing = true;
            try
            {
                // Index i matches the Chances order, so fixedVals[0] always lands on Low and
                // fixedVals[3] on Six Eyes.
                for (int i = 0; i < 4; i++)
                    if (entries[i].Entry.Value != fixedVals[i]) entries[i].Entry.Value = fixedVals[i];
            }
            finally
            {
                normalizing = false;
            }
            // The logged total is the clamped sum, so negative inputs do not lower it.
            Plugin.Log.LogInfo(string.Format("Cursed energy chances didn't add up to 100% ({0}%): rescaled to Low {1}%, Moderate {2}%, High {3}%, Large {4}%.", total, fixedVals[0], fixedVals[1], fixedVals[2], fixedVals[3]));
        }

        // ---------------- 3. Limitless ----------------
        public static SyncedSetting<float> InfinityDrain;
        public static SyncedSetting<float> InfinityRadius;
        public static SyncedSetting<bool> InfinityBlocksFallDamage, InfinityBlocksExplosions, InfinityBlocksDrowning, InfinityAffectsGhostGirl;
        public static SyncedSetting<int> PurpleCost;
        public static SyncedSetting<float> PurpleCooldown, PurpleFuse;
        public static SyncedSetting<bool> PurpleKillsUnkillable, PurpleKillsCaster;
        public static ConfigEntry<bool> PurpleClassicVisuals, PurpleCharredCorpses;
        public static ConfigEntry<float> PurpleTrackVolume;
        public static SyncedSetting<float> PurpleAftermath;
        public static SyncedSetting<bool> PurpleAftermathBlocksOutside;

        // ---------------- 4. Shrine ----------------
        public static SyncedSetting<int> DismantleCost, FlurryCost, DismantleDamage, FlurryCount;
        public static SyncedSetting<float> DismantleCooldown, DismantleRange, FlurryHoldTime;
        public static SyncedSetting<int> DomainCost;
        public static SyncedSetting<float> DomainCooldown, DomainRadius, DomainDuration;
        public static ConfigEntry<float> DomainCutVolume;
        public static ConfigEntry<bool> DomainScars;
        public static ConfigEntry<float> DomainScarLinger;
        public static SyncedSetting<int> DomainDamage;
        public static SyncedSetting<float> DomainTick, DomainSlow;
        public static ConfigEntry<float> ShrineHeightOutside, ShrineHeightInside;

        // ---------------- 5. Puppet ----------------
        public static SyncedSetting<int> PuppetCost, PuppetMax;
        public static SyncedSetting<int> PuppetHpPercent, PlayerMaxHp;
        public static SyncedSetting<int> PuppetRefund;
        public static SyncedSetting<float> PuppetSpawnCooldown;
        public static SyncedSetting<int> ControlCost;
        public static SyncedSetting<float> ControlCooldown;
        public static SyncedSetting<int> PuppetContactDamage;
        public static SyncedSetting<float> AssignHoldTime, AssignRange;
        public static SyncedSetting<int> BodyContactDamage;
        public static SyncedSetting<bool> EnemiesHuntEmptyBody;
        public static SyncedSetting<float> EmptyBodyAggroRange;
        public static ConfigEntry<string> EmptyBodyIgnoredEnemies;

        // ---------------- 6. Spirit Manipulation ----------------
        public static SyncedSetting<float> CaptureHoldTime, CaptureStartRange, CaptureBreakRange;
        public static SyncedSetting<int> CaptureBaseCost, CaptureCostPerPower, CaptureMaxCost;
        public static SyncedSetting<float> CaptureCooldown;
        public static SyncedSetting<int> SpiritMaxStored, ReleaseCost;
        public static SyncedSetting<float> ReleaseCooldown;
        public static SyncedSetting<int> AllyDamage;
        public static SyncedSetting<float> AllyAttackInterval, AllyDetectRange, AllySpeed;
        public static ConfigEntry<string> AllySpeedOverrides;
        public static SyncedSetting<float> AllyProtectRange;
        public static SyncedSetting<float> HostileAttackInterval;
        public static SyncedSetting<int> HostileDamageToAlly;
        public static SyncedSetting<float> AllyRegenInterval;
        public static SyncedSetting<float> AllyFollowDistance, AllyShipFrontDistance;
        public static SyncedSetting<int> AllyRetaliationChance;
        public static ConfigEntry<string> CaptureBlacklist;

        // ---------------- 7. Boogie Woogie ----------------
        public static SyncedSetting<int> SwitchCost, CounterCost;
        public static SyncedSetting<float> SwitchCooldown, MarkRange, CounterCooldown, CounterWindow;
        public static SyncedSetting<float> BlackFlashRadius;
        public static SyncedSetting<bool> BlackFlashKillsUnkillable;

        /// <summary>
        /// Binds an entry whose description gains a " (host-synced)" suffix, wraps it in a
        /// SyncedSetting, and registers an adapter in the synced list. Each call adds one list
        /// item, so the call's position in Bind fixes where the setting appears in the serialized
        /// string.
        /// </summary>
        static SyncedSetting<T> Sync<T>(string section, string key, T def, string desc, AcceptableValueBase range = null)
        {
            SyncedSetting<T> s = new SyncedSetting<T>();
            // A null range, the default argument, leaves the entry without bounds.
            s.Entry = file.Bind<T>(section, key, def, new ConfigDescription(desc + " (host-synced)", range));
            synced.Add(new SyncedAdapter<T>(s));
            return s;
        }

        /// <summary>
        /// Binds a per-player entry with its description unchanged. It is never registered for
        /// syncing.
        /// </summary>
        static ConfigEntry<T> Local<T>(string section, string key, T def, string desc, AcceptableValueBase range = null)
        {
            return file.Bind<T>(section, key, def, new ConfigDescription(desc, range));
        }

        /// <summary>
        /// Shorthands for the value ranges placed in each entry's description, which BepInEx uses
        /// to keep stored values within bounds.
        /// </summary>
        static AcceptableValueRange<int> RI(int a, int b) { return new AcceptableValueRange<int>(a, b); }
        static AcceptableValueRange<float> RF(float a, float b) { return new AcceptableValueRange<float>(a, b); }

        public static void Bind(ConfigFile cfg)
        {
            // Must be stored before any Local or Sync call below, since both bind through it.
            file = cfg;
            ShowHud = Local("1. General", "Show HUD", true, "Show the cursed energy bar and skill cooldowns.");
            HudScale = Local("1. General", "HUD scale", 1f, "Scale of the technique HUD.", RF(0.5f, 2f));
            HudOffsetX = Local("1. General", "HUD offset X", 0f, "Horizontal offset of the HUD in pixels.", RF(-1500, 1500));
            HudOffsetY = Local("1. General", "HUD offset Y", 0f, "Vertical offset of the HUD in pixels.", RF(-900, 900));
            MasterVolume = Local("1. General", "Effect volume", 1f, "Volume of all JJK sound effects.", RF(0f, 2f));
            InfinityHumVolume = Local("1. General", "Infinity hum volume", 0.6f, "Volume of the hum while Infinity is on (1 = the original level, 0 = silent).", RF(0f, 1.5f));
            // Re-applies the hum volume whenever this value changes, including when ResetAll
            // restores its default.
            InfinityHumVolume.SettingChanged += delegate { InfinityRegistry.ApplyHumVolume(); };
            CursedEnergyLook = Local("1. General", "Cursed energy look", JujutsuCompany.CursedEnergyLook.Anime, "Look of the Boogie Woogie switch burst. Anime: flames with an uneven black outline, a glowing cyan edge and a dark blue band. Classic: the earlier thin black-outlined tongues. (Marked objects and the Black Flash fist always use the classic look.)");
            ScreenEffects = Local("1. General", "Screen effects", true, "Colour grading / flashes / distortion during techniques.");
            ScreenShake = Local("1. General", "Screen shake", true, "Camera shake during techniques.");
            DebugLogging = Local("1. General", "Debug logging", false, "Verbose logging for troubleshooting.");
            AlternativeSounds = Local("1. General", "Alternative custom sound effects", false, "Use the mod's original synthesized sound effects instead of the anime-accurate ones (Dismantle, flurry, puppets, Malevolent Shrine music).");
            // Reloads the sounds whenever this toggle changes, so the other sound set is picked
            // up.
            AlternativeSounds.SettingChanged += delegate { SoundBank.LoadAll(); };

            PriceLimitless = Sync("1. General", "Price - Limitless", 1500, "Terminal price.", RI(0, 100000));
            PriceShrine = Sync("1. General", "Price - Shrine", 1200, "Terminal price.", RI(0, 100000));
            PricePuppet = Sync("1. General", "Price - Puppet Manipulation", 700, "Terminal price.", RI(0, 100000));
            PriceSpirit = Sync("1. General", "Price - Cursed Spirit Manipulation", 900, "Terminal price.", RI(0, 100000));
            PriceBoogie = Sync("1. General", "Price - Boogie Woogie", 800, "Terminal price.", RI(0, 100000));
            RerollCost = Sync("1. General", "Cursed energy reroll price", 250, "Terminal price to reroll your cursed energy grade.", RI(0, 100000));
            OneTechniquePerPlayer = Sync("1. General", "One technique per player", true, "If true a player can only own one technique.");
            ResetOnFired = Sync("1. General", "Reset techniques when fired", true, "Techniques are released back to the store when the crew gets fired.");

            CERegenEnabled = Sync("2. Cursed Energy", "Enable regeneration", false, "If false, cursed energy only refills when the day is over.");
            CERegenPerSecond = Sync("2. Cursed Energy", "Regen per second", 1f, "Cursed energy regenerated per second (only if regeneration is enabled).", RF(0f, 50f));
            CERegenDelay = Sync("2. Cursed Energy", "Regen delay", 2f, "Seconds after spending energy before it regenerates.", RF(0f, 30f));
            RefillCEOnDayEnd = Sync("2. Cursed Energy", "Refill when the day ends", true, "Cursed energy is fully restored once the day is over.");
            // The default chances 50, 30, 15 and 5 already sum to 100 and match the fallback in
            // NormalizeChances.
            ChanceLow = Sync("2. Cursed Energy", "Chance - Low", 50, "Percent chance of the Low grade. The four chances always add up to 100%: if they don't when you apply, they're rescaled automatically, keeping their ratios.", RI(0, 100));
            ChanceModerate = Sync("2. Cursed Energy", "Chance - Moderate", 30, "Percent chance of the Moderate grade. The four chances always add up to 100%: if they don't when you apply, they're rescaled automatically, keeping their ratios.", RI(0, 100));
            ChanceHigh = Sync("2. Cursed Energy", "Chance - High", 15, "Percent chance of the High grade. The four chances always add up to 100%: if they don't when you apply, they're rescaled automatically, keeping their ratios.", RI(0, 100));
            ChanceSixEyes = Sync("2. Cursed Energy", "Chance - Large (Six Eyes)", 5, "Percent chance of the Large (Six Eyes) grade. The four chances always add up to 100%: if they don't when you apply, they're rescaled automatically, keeping their ratios.", RI(0, 100));
            // Any edit to a chance queues a deferred rescale rather than rescaling at once, so
            // partly finished edits across the four fields are not rescaled one by one.
            foreach (SyncedSetting<int> c in Chances)
                c.Entry.SettingChanged += delegate { ScheduleNormalize(); };
            // Rescales the values just read from the file once at startup. The handlers attached
            // above queue no extra pass, because the normalizing flag is raised during the writes.
            NormalizeChances();
            CELow = Sync("2. Cursed Energy", "Capacity - Low", 20, "Max cursed energy.", RI(1, 1000));
            CEModerate = Sync("2. Cursed Energy", "Capacity - Moderate", 40, "Max cursed energy.", RI(1, 1000));
            CEHigh = Sync("2. Cursed Energy", "Capacity - High", 60, "Max cursed energy.", RI(1, 1000));
            CESixEyes = Sync("2. Cursed Energy", "Capacity - Large (Six Eyes)", 80, "Max cursed energy.", RI(1, 1000));
            // Read by Cost and CostF. At 25, a cost of 5 becomes 3.
            SixEyesReductionPercent = Sync("2. Cursed Energy", "Six Eyes cost reduction %", 25, "Six Eyes reduces every cost by this percent (rounded down).", RI(0, 100));

            InfinityDrain = Sync("3. Limitless", "Infinity drain per second", 5f, "Cursed energy per second while Infinity is on.", RF(0f, 100f));
            InfinityRadius = Sync("3. Limitless", "Infinity radius", 2.6f, "How far enemies are held from you.", RF(1f, 10f));
            InfinityBlocksFallDamage = Sync("3. Limitless", "Infinity blocks fall damage", false, "Should Infinity also stop fall damage.");
            InfinityBlocksExplosions = Sync("3. Limitless", "Infinity blocks explosions", true, "Landmines and other blasts.");
            InfinityBlocksDrowning = Sync("3. Limitless", "Infinity blocks drowning", false, "Drowning / suffocation.");
            InfinityAffectsGhostGirl = Sync("3. Limitless", "Infinity affects the ghost girl", true, "If false, the ghost girl ignores Infinity.");
            PurpleCost = Sync("3. Limitless", "Hollow Purple Nuke cost", 80, "Cursed energy cost.", RI(0, 1000));
            PurpleCooldown = Sync("3. Limitless", "Hollow Purple Nuke cooldown", 200f, "Seconds.", RF(0f, 3600f));
            PurpleFuse = Sync("3. Limitless", "Hollow Purple Nuke fuse", 10f, "Seconds from formation to detonation.", RF(1f, 120f));
            PurpleKillsUnkillable = Sync("3. Limitless", "Hollow Purple Nuke erases unkillable enemies", true, "Despawn enemies that can't normally die (Jester, Coil-head...).");
            PurpleKillsCaster = Sync("3. Limitless", "Hollow Purple Nuke kills the caster", true, "The user dies too if still inside.");
            PurpleClassicVisuals = Local("3. Limitless", "Classic Hollow Purple visuals", false, "Use the original Hollow Purple look (spheres and lightning) instead of the new flowing one.");
            PurpleCharredCorpses = Local("3. Limitless", "Hollow Purple leaves charred corpses", true, "Creatures with bodies killed by the blast are left blackened, smoking, with glowing cracks that cool off.");
            PurpleTrackVolume = Local("3. Limitless", "Hollow Purple explosion track volume", 0.8f, "Volume of the explosion + music track that starts one second before the blast (0 = off; quieter for players outside).", RF(0f, 1f));
            PurpleAftermath = Sync("3. Limitless", "Hollow Purple aftermath duration", 20f, "Seconds after the blast that purple light leaks from the facility's ceilings and no enemies can spawn inside.", RF(0f, 120f));
            PurpleAftermathBlocksOutside = Sync("3. Limitless", "Hollow Purple aftermath blocks outside spawns too", false, "Also stop outside enemies from spawning during the aftermath.");

            DismantleCost = Sync("4. Shrine", "Dismantle cost", 5, "Cursed energy per tap.", RI(0, 1000));
            FlurryCost = Sync("4. Shrine", "Dismantle flurry cost", 15, "Cursed energy when held.", RI(0, 1000));
            DismantleCooldown = Sync("4. Shrine", "Dismantle cooldown", 1f, "Seconds.", RF(0f, 60f));
            DismantleDamage = Sync("4. Shrine", "Dismantle damage", 2, "Damage per slash (shovel = 1).", RI(0, 100));
            DismantleRange = Sync("4. Shrine", "Dismantle range", 25f, "Metres.", RF(1f, 100f));
            FlurryCount = Sync("4. Shrine", "Flurry slash count", 10, "Slashes in a flurry.", RI(1, 50));
            FlurryHoldTime = Sync("4. Shrine", "Flurry hold time", 0.35f, "How long to hold before it becomes a flurry.", RF(0.1f, 3f));
            DomainCost = Sync("4. Shrine", "Malevolent Shrine cost", 40, "Cursed energy cost.", RI(0, 1000));
            DomainCooldown = Sync("4. Shrine", "Malevolent Shrine cooldown", 50f, "Seconds.", RF(0f, 3600f));
            DomainRadius = Sync("4. Shrine", "Malevolent Shrine radius", 30f, "Metres.", RF(5f, 100f));
            DomainDuration = Sync("4. Shrine", "Malevolent Shrine duration", 15f, "Seconds.", RF(1f, 120f));
            DomainScars = Local("4. Shrine", "Malevolent Shrine leaves dismantle marks", true, "The domain carves dismantle marks into everything in range: walls, ceilings, floors and outside terrain.");
            DomainScarLinger = Local("4. Shrine", "Malevolent Shrine marks linger", 45f, "Seconds the marks stay after the domain closes before fading away.", RF(0f, 600f));
            DomainCutVolume = Local("4. Shrine", "Malevolent Shrine cutting volume", 0.35f, "Volume of the constant cutting sounds inside Malevolent Shrine (0 = off).", RF(0f, 1f));
            DomainDamage = Sync("4. Shrine", "Malevolent Shrine damage per tick", 1, "Damage dealt to each enemy per tick.", RI(0, 100));
            DomainTick = Sync("4. Shrine", "Malevolent Shrine tick", 1f, "Seconds between damage ticks.", RF(0.1f, 10f));
            DomainSlow = Sync("4. Shrine", "Malevolent Shrine slow", 0.6f, "Enemy speed multiplier inside the domain.", RF(0.05f, 1f));
            ShrineHeightOutside = Local("4. Shrine", "Shrine model height outside", 14f, "Height in metres of the shrine model when cast outside.", RF(2f, 40f));
            ShrineHeightInside = Local("4. Shrine", "Shrine model height inside", 4.5f, "Height in metres of the shrine model when cast inside the facility.", RF(1f, 20f));

            PuppetCost = Sync("5. Puppet Manipulation", "Puppet cost", 20, "Cursed energy per puppet.", RI(0, 1000));
            PuppetMax = Sync("5. Puppet Manipulation", "Max puppets", 5, "Puppets alive at once.", RI(1, 20));
            PuppetHpPercent = Sync("5. Puppet Manipulation", "Puppet HP percent", 10, "Percent of your MAX HP each puppet gets. If your current HP is lower than that, a puppet dying can kill you.", RI(1, 100));
            PlayerMaxHp = Sync("5. Puppet Manipulation", "Player max HP", 100, "Max HP used for puppet HP. If another mod gives you more HP, the highest HP you've reached is used instead.", RI(1, 1000));
            PuppetRefund = Sync("5. Puppet Manipulation", "Despawn refund", 10, "Cursed energy recovered when you despawn a puppet (Ctrl+1).", RI(0, 1000));
            PuppetSpawnCooldown = Sync("5. Puppet Manipulation", "Puppet spawn cooldown", 0.75f, "Seconds.", RF(0f, 60f));
            ControlCost = Sync("5. Puppet Manipulation", "Control cost", 10, "Cursed energy per switch.", RI(0, 1000));
            ControlCooldown = Sync("5. Puppet Manipulation", "Control cooldown", 3f, "Seconds.", RF(0f, 60f));
            AssignHoldTime = Sync("5. Puppet Manipulation", "Assign hold time", 5f, "Seconds to hold the Assign key while piloting a puppet and looking at a coil-head.", RF(0.5f, 30f));
            AssignRange = Sync("5. Puppet Manipulation", "Assign range", 6f, "How close to the coil-head you must be to assign a puppet to it.", RF(1f, 30f));
            PuppetContactDamage = Sync("5. Puppet Manipulation", "Enemy contact damage to puppets", 5, "Damage a puppet takes per second while an enemy touches it.", RI(0, 100));
            BodyContactDamage = Sync("5. Puppet Manipulation", "Enemy contact damage to your empty body", 30, "Damage per second to you when an enemy touches your empty body while you control a puppet.", RI(0, 100));
            EnemiesHuntEmptyBody = Sync("5. Puppet Manipulation", "Enemies hunt your empty body", true, "Enemies that notice your empty body (while you pilot a puppet) go after it and attack it.");
            EmptyBodyAggroRange = Sync("5. Puppet Manipulation", "Empty body notice range", 15f, "How close an enemy with line of sight must be to notice your empty body.", RF(2f, 60f));
            EmptyBodyIgnoredEnemies = Local("5. Puppet Manipulation", "Enemies that ignore your empty body", "Hoarding bug,Manticoil,Docile Locust Bees,Puffer,Jester,Girl,Tulip Snake", "Comma-separated enemy names that never go after an empty body (passive or special-behaviour enemies). Eyeless Dogs are always excluded since they hunt by sound.");

            CaptureHoldTime = Sync("6. Cursed Spirit Manipulation", "Capture hold time", 4f, "Seconds to hold the key.", RF(0.5f, 30f));
            CaptureStartRange = Sync("6. Cursed Spirit Manipulation", "Capture start range", 7f, "How close you must be to start.", RF(1f, 30f));
            CaptureBreakRange = Sync("6. Cursed Spirit Manipulation", "Capture break range", 10f, "Capture fails beyond this distance.", RF(1f, 40f));
            CaptureBaseCost = Sync("6. Cursed Spirit Manipulation", "Capture base cost", 10, "Base cursed energy cost.", RI(0, 1000));
            CaptureCostPerPower = Sync("6. Cursed Spirit Manipulation", "Capture cost per power level", 10, "Extra cost per point of enemy power level.", RI(0, 1000));
            CaptureMaxCost = Sync("6. Cursed Spirit Manipulation", "Capture max cost", 60, "Cap on capture cost.", RI(0, 1000));
            CaptureCooldown = Sync("6. Cursed Spirit Manipulation", "Capture cooldown", 50f, "Seconds.", RF(0f, 3600f));
            SpiritMaxStored = Sync("6. Cursed Spirit Manipulation", "Max stored spirits", 3, "Captured enemies you can hold.", RI(1, 20));
            ReleaseCost = Sync("6. Cursed Spirit Manipulation", "Release cost", 10, "Cursed energy per release.", RI(0, 1000));
            ReleaseCooldown = Sync("6. Cursed Spirit Manipulation", "Release cooldown", 10f, "Seconds.", RF(0f, 3600f));
            AllyDamage = Sync("6. Cursed Spirit Manipulation", "Ally damage", 1, "Damage your spirits deal per attack.", RI(0, 100));
            AllyAttackInterval = Sync("6. Cursed Spirit Manipulation", "Ally attack interval", 1.2f, "Seconds between ally attacks.", RF(0.1f, 10f));
            AllyDetectRange = Sync("6. Cursed Spirit Manipulation", "Ally detection range", 22f, "How far allies look for hostiles.", RF(2f, 100f));
            AllySpeed = Sync("6. Cursed Spirit Manipulation", "Ally speed", 6f, "Movement speed of allies.", RF(1f, 30f));
            AllySpeedOverrides = Local("6. Cursed Spirit Manipulation", "Ally speed overrides", "", "Optional per-creature ally speed, as Name=speed separated by commas. Leave empty: allies move at the speed their kind normally moves at.");
            AllyProtectRange = Sync("6. Cursed Spirit Manipulation", "Protect mode range", 10f, "In Protect mode, allies leave your side for enemies this close to you that are after you.", RF(2f, 40f));
            HostileDamageToAlly = Sync("6. Cursed Spirit Manipulation", "Enemy damage to allies", 1, "Damage an enemy deals to an ally that attacked it, per hit.", RI(0, 100));
            AllyRegenInterval = Sync("6. Cursed Spirit Manipulation", "Ally regeneration interval", 6f, "Allies heal 1 HP every this many seconds, up to the health they were released with.", RF(0.5f, 120f));
            HostileAttackInterval = Sync("6. Cursed Spirit Manipulation", "Enemy attack interval vs allies", 1.2f, "Seconds between an enemy's hits on an ally that provoked it.", RF(0.2f, 10f));
            AllyFollowDistance = Sync("6. Cursed Spirit Manipulation", "Ally follow distance", 4f, "How close allies stay to you.", RF(1f, 30f));
            AllyShipFrontDistance = Sync("6. Cursed Spirit Manipulation", "Ally distance in front of ship", 10f, "Where outside allies wait while you're in the ship.", RF(3f, 50f));
            AllyRetaliationChance = Sync("6. Cursed Spirit Manipulation", "Ally retaliation chance %", 35, "Chance per exchange that a hostile damages your ally back.", RI(0, 100));
            CaptureBlacklist = Local("6. Cursed Spirit Manipulation", "Capture blacklist", "Girl,Docile Locust Bees,Manticoil,Red Locust Bees", "Comma-separated enemy names that can't be captured (Ghost girl is always blocked).");

            SwitchCost = Sync("7. Boogie Woogie", "Switch cost", 5, "Cursed energy per clap.", RI(0, 1000));
            SwitchCooldown = Sync("7. Boogie Woogie", "Switch cooldown", 0.75f, "Seconds.", RF(0f, 60f));
            MarkRange = Sync("7. Boogie Woogie", "Mark range", 40f, "Metres.", RF(2f, 150f));
            CounterCost = Sync("7. Boogie Woogie", "Rabna yesahel cost", 10, "Cursed energy cost.", RI(0, 1000));
            CounterCooldown = Sync("7. Boogie Woogie", "Rabna yesahel cooldown", 10f, "Seconds.", RF(0f, 3600f));
            CounterWindow = Sync("7. Boogie Woogie", "Rabna yesahel window", 4f, "Seconds the counter stays active.", RF(0.5f, 30f));
            BlackFlashRadius = Sync("7. Boogie Woogie", "Black flash search radius", 8f, "When hit by something that isn't a touch (e.g. a bullet), the nearest enemy within this radius is black-flashed.", RF(1f, 40f));
            BlackFlashKillsUnkillable = Sync("7. Boogie Woogie", "Black flash erases unkillable enemies", true, "Despawn enemies that can't normally die.");
        }

        /// <summary>Serialized host-synced config, sent to clients.</summary>
        public static string SerializeSynced()
        {
            StringBuilder sb = new StringBuilder();
            // Each record is the key, a \x1f separator, the serialized value and a \x1e
            // terminator, written in synced-list order. ApplySynced splits on the same two
            // characters.
            foreach (ISynced s in synced) sb.Append(s.Key).Append('\x1f').Append(s.Serialize()).Append('\x1e');
            return sb.ToString();
        }

        /// <summary>
        /// Parses a string built by SerializeSynced into a key-to-value map, then hands each
        /// registered setting the value found under its key.
        /// </summary>
        public static void ApplySynced(string blob)
        {
            Dictionary<string, string> map = new Dictionary<string, string>();
            // Splitting on the terminator leaves an empty last piece after the final record. That
            // piece has no separator, so the check below drops it, just as it drops a record with
            // an empty key.
            foreach (string entry in blob.Split('\x1e'))
            {
                int us = entry.IndexOf('\x1f');
                // Only the first separator splits, so a value may itself contain \x1f. If a key
                // appears twice, the last value wins.
                if (us > 0) map[entry.Substring(0, us)] = entry.Substring(us + 1);
            }
            foreach (ISynced s in synced)
            {
                string v;
                // Settings missing from the blob keep whatever they had, and keys with no matching
                // setting are ignored.
                if (map.TryGetValue(s.Key, out v)) s.ApplyOverride(v);
            }
            // The count is of distinct keys received, which can differ from the number of settings
            // actually overridden.
            Plugin.Log.LogInfo(string.Format("Applied {0} host config values.", map.Count));
        }

        public static void ClearSynced()
        {
            // Calls ClearOverride on every registered adapter, including ones that got no value
            // from the last ApplySynced.
            foreach (ISynced s in synced) s.ClearOverride();
        }

        /// <summary>Applies the Six Eyes cost reduction.</summary>
        public static int Cost(int baseCost)
        {
            // Only the local player's grade is checked. The product is computed in integers before
            // dividing by 100.0, and the floor rounds down. For example, base 5 at 25% gives 5 *
            // 75 = 375, then 3.75, then 3.
            if (JJK.LocalGrade == Grade.SixEyes) return (int)Math.Floor(baseCost * (100 - SixEyesReductionPercent.Value) / 100.0);
            return baseCost;
        }

        /// <summary>Puts every setting of this mod back to its default value.</summary>
        public static void ResetAll()
        {
            // Resets every entry in Plugin.Instance.Config, whether bound with Local or Sync.
            ConfigFile cfg = Plugin.Instance.Config;
            bool save = cfg.SaveOnConfigSet;
            // Turning off save-on-set stops each assignment below from writing the file. One Save
            // runs after the loop, and the finally restores the previous flag even if an
            // assignment throws.
            cfg.SaveOnConfigSet = false;
            try
            {
                // Iterates over a list copy of the entries. Each assignment can raise that entry's
                // change event, so the hum volume, sound set and chance handlers from Bind run.
                // The default chances sum to 100, so the rescale they queue changes nothing.
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in cfg.ToList())
                    kv.Value.BoxedValue = kv.Value.DefaultValue;
                cfg.Save();
            }
            finally
            {
                cfg.SaveOnConfigSet = save;
            }
            Plugin.Log.LogInfo("All JujutsuCompany settings reset to defaults.");
        }

        /// <summary>
        /// Float version of Cost with the same discount. The result is floored to a whole number: a
        /// drain of 5 at 25% becomes 3.75 and then 3.
        /// </summary>
        public static float CostF(float baseCost)
        {
            if (JJK.LocalGrade == Grade.SixEyes) return (float)Math.Floor(baseCost * (100 - SixEyesReductionPercent.Value) / 100.0);
            return baseCost;
        }
    }
}
