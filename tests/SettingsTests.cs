/*
 * Tests the settings file and the messages. The file written on first start is read line by line.
 * A hand-written file is loaded after destroying the plugin, and its clamped values and updated
 * colour are read back. The last two cases check that messages follow the game's language and that
 * repeated errors are logged once and finally stop the plugin.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace ChestReach.Tests
{
    public class SettingsTests : World
    {
        [Fact]
        public void TheFileHoldsEveryEntryWithItsDescriptionAfterTheFirstStart()
        {
            string[] lines = File.ReadAllLines(plugin.Config.ConfigFilePath);
            // An entry is any line containing " = ". Each one must have its "## " description two
            // lines above it.
            int[] entries = Enumerable.Range(0, lines.Length).Where(i => lines[i].Contains(" = ")).ToArray();

            Assert.Equal(24, entries.Length);
            Assert.All(entries, i => Assert.StartsWith("## ", lines[i - 2]));
            Assert.Contains("## Chests up to this far from the crafting station count.", lines);
            Assert.Contains("AreaRepairKey = Semicolon", lines);
        }

        [Fact]
        public void AUsersValuesAreUsedAtTheNextStartClampedAndTheEarlierColourMoved()
        {
            string path = plugin.Config.ConfigFilePath;
            Object.Destroy(plugin.gameObject);
            // The file holds a range above the limit and Building switched off with a comment line
            // between them. It also holds the colour written by earlier versions, which Load then
            // reads.
            File.WriteAllText(path, "[02 Crafting]\nRangeMeters = 80\n[03 Building]\n# a comment\nEnabled = false\n"
                + "[07 Display]\nCoveredColor = 9ED4FFFF\n");

            Load();

            // 80 is clamped to 50 m, and building shows off with its range left at the 20 m
            // default.
            Assert.Contains("crafting on 50 m; building off 20 m;", Status());
            string colour = TomlTypeConverter.ConvertToString(new Color(0.30f, 0.72f, 1.00f), typeof(Color));
            // The stored colour is rewritten to the current default, in the same text form the
            // config file uses.
            Assert.Contains("CoveredColor = " + colour, File.ReadAllLines(path));
        }

        [Fact]
        public void TheMessagesAreInRussianWhenTheGameIs()
        {
            ItemDrop resin = Item("Resin");
            Chest(5f, (resin, 3));
            Localization.instance.m_language = "Russian";

            Craft(Recipe(Item("Torch"), (resin, 2)));

            Assert.Contains("TopLeft: Из сундуков: Resin x2", player.m_messages);
        }

        [Fact]
        public void EachErrorIsLoggedOnceAndAfter25ThePluginStops()
        {
            ItemDrop resin = Item("Resin"), broken = Item("Broken");
            broken.m_itemData.m_shared.m_name = null;
            Container chest = Chest(5f, (resin, 3));
            Recipe bad = Recipe(Item("Torch"), (broken, 1));

            // 24 failures with the same broken item log a single error and leave the plugin
            // running. The 25th call disables it, and after that a craft takes nothing from the
            // chest.
            for (int i = 0; i < 24; i++) { player.HaveRequirementItems(bad, false, 1, 1); }
            Assert.Single(ManualLogSource.Lines, l => l.StartsWith("[Error"));
            Assert.DoesNotContain("DISABLED", Status());

            player.HaveRequirementItems(bad, false, 1, 1);
            Assert.Contains("DISABLED after errors", Status());
            Craft(Recipe(Item("Torch"), (resin, 2)));
            Assert.Equal(3, Count(chest, resin));
        }
    }
}
