/*
 * Defines the common shape of a cursed technique object: two skills with ready-times, HUD strings
 * and input callbacks whose defaults do nothing. TechniqueRunner.OnTechniqueChanged, called from
 * JJK.RefreshLocal when the local technique changes, cleans up the current object and puts a fresh
 * one in Runner.Tech, or null for None.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace JujutsuCompany
{
    /// <summary>
    /// Base for a cursed technique: two skills with cooldowns, HUD texts and input hooks.
    /// </summary>
    public abstract class TechBase
    {
        /// <summary>Time at which the skill is ready again; setting it also records the total cooldown length.</summary>
        public float Cd1 { get => cd1; set { cd1 = value; Cd1Total = Mathf.Max(0.01f, value - Time.time); } }
        /// <summary>
        /// Same as Cd1: setting Cd2 to 25 at time 20 records a total of 5 s, floored at 0.01 when
        /// the time set is already past.
        /// </summary>
        public float Cd2 { get => cd2; set { cd2 = value; Cd2Total = Mathf.Max(0.01f, value - Time.time); } }
        float cd1, cd2;
        /// <summary>
        /// Totals default to 1 until a cooldown is first set.
        /// </summary>
        public float Cd1Total = 1f, Cd2Total = 1f;
        public abstract string Skill1Name { get; }
        public abstract string Skill2Name { get; }

        public virtual string Cost1 => "";
        public virtual string Cost2 => "";
        public virtual string Hint1 => "";
        public virtual string Hint2 => "";

        public virtual bool Skill1Active => false;
        public virtual bool Skill2Active => false;
        public virtual string Status => "";
        /// <summary>Progress 0..1 of an ongoing action; negative = none.</summary>
        public virtual float Progress => -1f;
        /// <summary>
        /// Default label for the Progress readout when a subclass does not override it.
        /// </summary>
        public virtual string ProgressLabel => "CAPTURING";

        public virtual void Tick(PlayerControllerB me, float dt) { }
        public virtual void Press1(PlayerControllerB me, bool ctrl) { }
        public virtual void Hold1(PlayerControllerB me, float held) { }
        public virtual void Release1(PlayerControllerB me, float held) { }
        public virtual void Press2(PlayerControllerB me, bool ctrl) { }
        public virtual void Cleanup() { }

        /// <summary>
        /// Ending the day runs the same teardown as a technique change unless overridden.
        /// </summary>
        public virtual void OnDayEnd() => Cleanup();

        protected bool Ready1()
        {
            if (Time.time >= Cd1) return true;
            // Shows the remaining time to one decimal, e.g. a ready-time of 12 at time 10.76 shows
            // "1.2s".
            Hud.Toast($"{Skill1Name} on cooldown ({(Cd1 - Time.time):0.0}s)", Color.gray);
            return false;
        }

        protected bool Ready2()
        {
            if (Time.time >= Cd2) return true;
            Hud.Toast($"{Skill2Name} on cooldown ({(Cd2 - Time.time):0.0}s)", Color.gray);
            return false;
        }
    }

    public static class TechniqueRunner
    {
        public static void OnTechniqueChanged(Technique prev, Technique now)
        {
            // Wrapped so an exception in the old technique's teardown still lets the new one be
            // installed.
            try { Runner.Tech?.Cleanup(); } catch (Exception e) { Plugin.Log.LogWarning(e); }
            Runner.Tech = now switch
            {
                Technique.Limitless => new LimitlessTech(),
                Technique.Shrine => new ShrineTech(),
                Technique.Puppet => new PuppetTech(),
                Technique.CursedSpirit => new CursedSpiritTech(),
                Technique.BoogieWoogie => new BoogieTech(),
                _ => null,
            };
            // Logs only when a technique was gained, with the grade and capacity already updated
            // by RefreshLocal.
            if (now != Technique.None)
                Plugin.Log.LogInfo($"Local technique: {JJK.Pretty(now)} ({JJK.Pretty(JJK.LocalGrade)}, {JJK.MaxCE} CE)");
        }
    }
}
