/*
 * Tests loading and the status report. OwnPatches counts the methods that Harmony has patched on
 * behalf of the plugin's Guid. The count must match the patch classes while the plugin is loaded
 * and drop to 0 once its object is destroyed. The status text must show the settings in effect and
 * a summary of nearby chests.
 */
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Xunit;

namespace ChestReach.Tests
{
    public class LoadingTests : World
    {
        /// <summary>
        /// Only patches whose owner list holds the plugin's Guid are counted, so patches made by
        /// others are ignored.
        /// </summary>
        private static int OwnPatches() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(ChestReachPlugin.Guid));

        [Fact]
        public void LoadingAppliesEveryPatchAndDestroyingRemovesThem()
        {
            // This assumes one patched method per non-public nested class with a HarmonyPatch
            // attribute. A class that patched two methods would break the equality.
            int patchClasses = typeof(ChestReachPlugin).GetNestedTypes(BindingFlags.NonPublic)
                .Count(t => t.GetCustomAttributes<HarmonyPatch>().Any());
            Assert.Equal(patchClasses, OwnPatches());
            Assert.Contains("[Info: ChestReach] ChestReach 0.1.0 loaded.", ManualLogSource.Lines);
            Assert.DoesNotContain(ManualLogSource.Lines, l => l.StartsWith("[Error"));
            Assert.DoesNotContain("DISABLED", Status());

            UnityEngine.Object.Destroy(plugin.gameObject);
            Assert.Equal(0, OwnPatches());
        }

        [Fact]
        public void StatusShowsTheSettingsInEffectAndTheChestsAroundThePlayer()
        {
            ItemDrop wood = Item("Wood"), stone = Item("Stone");
            Chest(10f, (wood, 5), (stone, 2));
            // The chest at 40 lies outside the 20 m range. So only one chest is usable, and its
            // wood and stone give the 2 kinds.
            Chest(40f, (wood, 5));

            string status = Status();

            Assert.Contains("Local settings: enabled on; crafting on 20 m; building on 20 m; stations 20 m: refuel on, ore on, cook on;", status);
            Assert.Contains("Chests loaded: 2; within 20 m of you and usable: 1 (yours now: 1), 2 kinds of items; requests in flight: 0.", status);
        }
    }
}
