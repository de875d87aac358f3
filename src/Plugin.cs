/*
 * Sets the shared statics that the rest of the mod reads (Instance, Log, Harmony, PluginDir) at
 * the start of Awake, so every later step, including the error handlers, can log through Log.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace JujutsuCompany
{
    /// <summary>
    /// Plugin entry point: binds config and input, applies the Harmony patches, loads sounds and
    /// registers with LethalConfig when it is installed.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("com.rune580.LethalCompanyInputUtils")]
    [BepInDependency("ainavt.lc.lethalconfig", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "drateza.jujutsucompany";
        public const string NAME = "JujutsuCompany";
        public const string VERSION = "1.10.4";

        public static Plugin Instance;
        public static ManualLogSource Log;
        public static Harmony Harmony;
        public static string PluginDir = "";

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Info.Location is the plugin assembly's path. When GetDirectoryName yields null, the
            // BepInEx plugins folder is used instead.
            PluginDir = System.IO.Path.GetDirectoryName(Info.Location) ?? BepInEx.Paths.PluginPath;

            Cfg.Bind(Config);
            Inputs.Instance = new Inputs();

            Harmony = new Harmony(GUID);
            // A patching failure is logged and loading continues, so sounds and the optional
            // LethalConfig registration still run without the patches.
            try { Harmony.PatchAll(Assembly.GetExecutingAssembly()); }
            catch (Exception e) { Log.LogError("Harmony patching failed: " + e); }

            SoundBank.LoadAll();

            // Registration runs only when that plugin is loaded, matching the soft dependency
            // above, and any failure is downgraded to a warning.
            if (Chainloader.PluginInfos.ContainsKey("ainavt.lc.lethalconfig"))
            {
                try { LethalConfigCompat.Register(); }
                catch (Exception e) { Log.LogWarning("LethalConfig integration skipped: " + e.Message); }
            }

            Log.LogInfo(NAME + " " + VERSION + " loaded. Domain Expansion ready.");
        }

    }
}
