/*
 * Checks that the plugin loaded without Harmony failures and loaded its sounds, that each public
 * static field of Cfg holds a value, and that each method targeted by a HarmonyPatch attribute in
 * Patches lists the plugin's GUID among its patch owners.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace JujutsuCompany.Tests
{
    public class PluginTests : GameTest
    {
        [Fact]
        public void LoadingBindsTheSettingsAndAppliesEveryPatch()
        {
            Assert.Contains("JujutsuCompany 1.10.4 loaded. Domain Expansion ready.", Log);
            Assert.DoesNotContain("Harmony patching failed", Log);
            Assert.Contains("Loaded 39 JJK sounds.", Log);
            foreach (var f in typeof(Cfg).GetFields(BindingFlags.Public | BindingFlags.Static))
                Assert.True(f.GetValue(null) != null, f.Name + " is not bound");

            // Scans only the non-public static methods of Patches, and turns each attribute's
            // declaring type and method name back into the patched target.
            var patched = typeof(Patches).GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
                .Select(m => m.GetCustomAttribute<HarmonyPatch>())
                .Where(a => a != null)
                .Select(a => AccessTools.Method(a.info.declaringType, a.info.methodName))
                .ToList();
            Assert.True(patched.Count >= 20);
            foreach (var m in patched)
                Assert.Contains(Plugin.GUID, Harmony.GetPatchInfo(m).Owners);
        }
    }
}
