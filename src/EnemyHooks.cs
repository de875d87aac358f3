/*
 * Finds every EnemyAI type in the loaded assemblies and prefixes up to five named methods on each
 * type that declares them. The prefix makes Harmony skip those methods for any enemy that
 * AllyRegistry reports as an ally, and run them normally for every other enemy. Patching happens
 * only once.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace JujutsuCompany
{
    // Prefixes every enemy AI's own update, AI and collision methods so that they are
    // skipped while the enemy is an ally.
    public static class EnemyHooks
    {
        /// <summary>
        /// Set by the first PatchAll call. Later calls, such as the one made at each round start,
        /// return at once, so no method gets the prefix twice.
        /// </summary>
        private static bool done;

        /// <summary>
        /// Harmony prefix: returning false skips the original method, so allies lose these methods
        /// while other enemies keep them.
        /// </summary>
        private static bool Skip(EnemyAI __instance) => !AllyRegistry.IsAlly(__instance);

        public static void PatchAll()
        {
            if (done) return;
            done = true;

            var prefix = new HarmonyMethod(typeof(EnemyHooks).GetMethod(nameof(Skip),
                BindingFlags.Static | BindingFlags.NonPublic));
            int hooked = 0;
            var names = new[] { "Update", "DoAIInterval", "OnCollideWithPlayer", "OnCollideWithEnemy", "LateUpdate" };
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                // If some types in an assembly fail to load, the ones that did load are still
                // scanned. Any other error skips the whole assembly.
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch { continue; }
                foreach (var type in types)
                {
                    if (type == null || !typeof(EnemyAI).IsAssignableFrom(type)) continue;
                    foreach (var name in names)
                    {
                        MethodInfo m = null;
                        try
                        {
                            // DeclaredOnly means an inherited method is patched only on the type
                            // that declares it. Of the overloads with this name, the first that is
                            // neither abstract nor generic is taken.
                            m = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                                .FirstOrDefault(x => x.Name == name && !x.IsAbstract && !x.ContainsGenericParameters);
                        }
                        catch { }
                        if (m == null) continue;
                        // The base class's own LateUpdate is not patched, so subclasses that don't
                        // override it still run it while they are allies.
                        if (name == "LateUpdate" && type == typeof(EnemyAI)) continue;
                        try
                        {
                            Plugin.Harmony.Patch(m, prefix: prefix);
                            hooked++;
                        }
                        catch (Exception e)
                        {
                            // A failed patch is left out of the count and is logged only when
                            // debug logging is on.
                            if (Cfg.DebugLogging.Value) Plugin.Log.LogWarning("Couldn't hook " + type.Name + "." + name + ": " + e.Message);
                        }
                    }
                }
            }
            Plugin.Log.LogInfo(string.Format("Hooked {0} enemy AI methods for Cursed Spirit Manipulation.", hooked));
        }
    }
}
