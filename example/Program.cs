// Does the host's part: starts the plugin as the mod loader would, then kills creatures as the game would.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using StarTrophyBonus;
using UnityEngine;

// With --configsync, the ConditionalConfigSync GUID is put in the loaded-plugin list before the
// plugin starts, so the plugin registers its entries with the sync stub, which prints each one.
if (args.Contains("--configsync"))
{
    Chainloader.PluginInfos["_shudnal.ConditionalConfigSync"] = "ConditionalConfigSync";
}
var modLoader = new GameObject("BepInEx_Manager");
modLoader.AddComponent<StarTrophyBonusPlugin>();

GameObject trophy = new GameObject("TrophyBoar"), leather = new GameObject("LeatherScraps");
trophy.AddComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Trophy;
leather.AddComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
// Levels 1 to 3 are 0, 1 and 2 stars, so with default settings (5 points per star, Additive) the
// trophy's 10% reads about 10%, 15% and 20%, and leather stays near 50%.
CharacterDrop[] creatures = new[] { 1, 2, 3 }.Select(Creature).ToArray();
RollAll();
// Destroy sends OnDestroy to the plugin, which removes its patch, so the second round shows the
// base chances.
UnityEngine.Object.Destroy(modLoader);
Console.WriteLine("Plugin destroyed:");
RollAll();

CharacterDrop Creature(int level)
{
    var creature = new GameObject("Boar");
    creature.AddComponent<Character>().SetLevel(level);
    var drops = creature.AddComponent<CharacterDrop>();
    drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy, m_chance = 0.1f });
    drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = leather, m_chance = 0.5f });
    return drops;
}

void RollAll()
{
    foreach (CharacterDrop creature in creatures)
    {
        var dropped = Enumerable.Range(0, 20000).SelectMany(_ => creature.GenerateDropList()).ToList();
        // Each drop has amount 1, so the summed amounts over 20000 kills give the drop rate.
        Console.WriteLine($"Level {creature.GetComponent<Character>().GetLevel()}: " + string.Join(", ", new[] { trophy, leather }.Select(
            item => $"{item.name} {dropped.Where(d => d.Key == item).Sum(d => d.Value) / 20000.0:P1}")));
    }
}
