/*
 * Checks the plugin's effect on drop rolls by running it on the stubs and counting what creatures
 * drop. Each test begins with no config file and the console captured, writes its settings, and
 * only then adds the plugin, because the stub's plugin base reads the file while the plugin is
 * being constructed. Kill rolls one creature's drops 200 times, so chances of exactly 0 or 1 give
 * exact counts of 0 or 200 with no randomness. Dispose destroys the plugin so its patch is gone
 * for the next test, restores the console and empties the loaded-plugin list.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

// The plugin's settings are static and its patch is global.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StarTrophyBonus.Tests
{
    // A chance of 0 never drops, 1 always does.
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// Matches the path the stub's plugin base builds from the plugin GUID.
        /// </summary>
        private const string ConfigPath = "BepInEx/config/" + StarTrophyBonusPlugin.PluginGuid + ".cfg";
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter console = Console.Out;
        private readonly GameObject modLoader = new GameObject("BepInEx_Manager");

        public PluginTests()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // Removes a file left by an earlier test, so the plugin starts from its defaults
            // unless Start writes settings.
            File.Delete(ConfigPath);
            Console.SetOut(output);
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(modLoader);
            Console.SetOut(console);
            Chainloader.PluginInfos.Clear();
        }

        private void Start(string settings)
        {
            // A ';' stands for a line break, so "[General];BonusPerStar = 25" becomes a section
            // line and a key line.
            File.WriteAllText(ConfigPath, settings.Replace(';', '\n'));
            modLoader.AddComponent<StarTrophyBonusPlugin>();
        }

        /// <summary>
        /// With a null type the prefab gets no ItemDrop, so only its name can mark it as a trophy.
        /// </summary>
        private static CharacterDrop.Drop Drop(string name, float chance, ItemType? type = ItemType.Trophy)
        {
            var prefab = new GameObject(name);
            if (type != null)
            {
                prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_itemType = type.Value;
            }
            return new CharacterDrop.Drop { m_prefab = prefab, m_chance = chance };
        }

        /// <summary>
        /// A level-3 creature has 2 stars, as the logged "Boar (2 star)" shows.
        /// </summary>
        private static int[] Kill(int level, params CharacterDrop.Drop[] drops)
        {
            var creature = new GameObject("Boar");
            creature.AddComponent<Character>().SetLevel(level);
            var characterDrop = creature.AddComponent<CharacterDrop>();
            characterDrop.m_drops.AddRange(drops);
            var dropped = Enumerable.Range(0, 200).SelectMany(_ => characterDrop.GenerateDropList()).ToList();
            // Counts entries rather than amounts, which is the same here since every amount is 1.
            return drops.Select(d => dropped.Count(p => p.Key == d.m_prefab)).ToArray();
        }

        /// <summary>
        /// Repeated rolls may log the same line, and Distinct folds those together, so Single fails
        /// only when no bonus line or two different ones appear.
        /// </summary>
        private string LoggedBonus() => Assert.Single(output.ToString().Split('\n').Where(l => l.Contains(" -> ")).Distinct());

        [Fact]
        public void StartWritesTheConfigAndLogsThatConfigSyncIsMissing()
        {
            modLoader.AddComponent<StarTrophyBonusPlugin>();

            // These are the defaults written in bind order; the missing-library line appears
            // because the ConditionalConfigSync GUID is not in the loaded-plugin list.
            Assert.Contains("[General]\nLock Configuration = True\nEnabled = True\nBonusPerStar = 5\nMode = Additive", File.ReadAllText(ConfigPath));
            Assert.Contains("ConditionalConfigSync not found", output.ToString());
        }

        [Fact]
        public void AdditiveRaisesOnlyTrophiesOfStarredCreaturesAndPutsTheirChancesBack()
        {
            Start("[General];BonusPerStar = 25");
            var trophy = Drop("TrophyBoar", 0.5f);
            var trophyByName = Drop("TrophyNeck", 0.5f, null);

            // With 2 stars, 0.5 + 2 × 0.25 = 1.0, so both trophies drop 200 times, including the
            // one known only by name; leather is a material and stays at 0. At level 1 there are
            // no stars, so 0 stays 0.
            Assert.Equal(new[] { 200, 200, 0 }, Kill(3, trophy, trophyByName, Drop("LeatherScraps", 0f, ItemType.Material)));
            Assert.Equal(new[] { 0 }, Kill(1, Drop("TrophyDeer", 0f)));
            // The raised chance holds only during the roll and is put back afterwards.
            Assert.Equal(0.5f, trophy.m_chance);
            Assert.Equal(0.5f, trophyByName.m_chance);
        }

        [Fact]
        public void MultiplicativeMultipliesTheChancePerStar()
        {
            Start("[General];BonusPerStar = 100;Mode = Multiplicative");

            // 0.25 × 2² = 1, and 0 stays 0 where Additive would raise it.
            Assert.Equal(new[] { 200, 0 }, Kill(3, Drop("TrophyBoar", 0.25f), Drop("TrophyDeer", 0f)));
        }

        [Fact]
        public void DisabledChangesNoChance()
        {
            Start("[General];Enabled = false;BonusPerStar = 100");

            // Even 100 points per star would lift this chance to 1 if the plugin were enabled, so
            // a count of 0 shows that nothing was raised.
            Assert.Equal(new[] { 0 }, Kill(3, Drop("TrophyBoar", 0f)));
        }

        [Fact]
        public void LogBonusesLogsOneLinePerRaisedDrop()
        {
            Start("[Debug];LogBonuses = true");

            // With the default 5 points per star, 10% + 2 × 5% = 20%; the leather is not raised,
            // so it logs nothing.
            Kill(3, Drop("TrophyBoar", 0.1f), Drop("LeatherScraps", 0.1f, ItemType.Material));

            Assert.Matches(@"Boar \(2 star\): TrophyBoar chance 10[.,]0 ?% -> 20[.,]0 ?%", LoggedBonus());
        }

        [Fact]
        public void TheCapLimitsTheChanceButNeverLowersTheBase()
        {
            Start("[General];BonusPerStar = 100;MaxChance = 50;[Debug];LogBonuses = true");

            // 10% + 2 × 100% is held to 50% by the cap, and the troll trophy's base of 100% stays
            // above the cap, so it still drops 200 times.
            Assert.Equal(200, Kill(3, Drop("TrophyBoar", 0.1f), Drop("TrophyTroll", 1f))[1]);
            Assert.Matches(@"TrophyBoar chance 10[.,]0 ?% -> 50[.,]0 ?%", LoggedBonus());
        }

        [Fact]
        public void WithConfigSyncLoadedTheServerControlledEntriesAreRegistered()
        {
            // Marks ConditionalConfigSync as loaded before the plugin starts, so the plugin
            // registers its entries with the sync stub.
            Chainloader.PluginInfos["_shudnal.ConditionalConfigSync"] = "ConditionalConfigSync";
            Start("");

            string log = output.ToString();
            Assert.Contains("Star Trophy Bonus 1.0.2, minimum 1.0.2, mod required: True", log);
            Assert.Contains("General.Lock Configuration as locking entry", log);
            foreach (string key in new[] { "Enabled", "BonusPerStar", "Mode", "MaxChance" })
            {
                Assert.Contains($"General.{key} as Server-controlled", log);
            }
            // LogBonuses sits under Debug and is never handed to the sync.
            Assert.DoesNotContain("LogBonuses", log);
        }

        [Fact]
        public void DestroyingThePluginRemovesItsPatch()
        {
            Start("[General];BonusPerStar = 100");
            UnityEngine.Object.Destroy(modLoader);

            // With the patch still in place, 100 points per star would give 200 drops, so 0 shows
            // that the patch is gone.
            Assert.Equal(new[] { 0 }, Kill(3, Drop("TrophyBoar", 0f)));
        }
    }
}
