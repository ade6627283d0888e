/*
 * Raises the drop chance of trophy entries on monsters above level one while their drop list is
 * built, then puts the old chances back. On load the plugin binds its settings, registers the
 * server-side ones with ConditionalConfigSync only when that plugin is loaded, and applies the
 * Harmony patches. A prefix on CharacterDrop.GenerateDropList gets a boosted chance for each
 * trophy drop from ApplyBonus, writes it into the drop entry and keeps the original in Harmony's
 * per-call state. A finalizer writes the originals back after the call, so boosts do not stack
 * from one kill to the next.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using ConditionalConfigSync;
using HarmonyLib;
using UnityEngine;

namespace StarTrophyBonus
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(ConfigSyncGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class StarTrophyBonusPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.drabevex.startrophybonus";
        public const string PluginName = "Star Trophy Bonus";
        public const string PluginVersion = "1.0.2";

        internal const string ConfigSyncGuid = "_shudnal.ConditionalConfigSync";
        internal static bool ConfigSyncAvailable;
        private static ConfigEntry<bool> lockConfigurationSetting;

        internal static BepInEx.Logging.ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> BonusPerStar;
        internal static ConfigEntry<BonusMode> Mode;
        internal static ConfigEntry<float> MaxChance;
        internal static ConfigEntry<bool> LogBonuses;

        private static Harmony harmony;

        private void Awake()
        {
            Log = Logger;

            // ConfigSyncCompat is called only when this check succeeds, so the ConfigSync types
            // are not touched when that plugin is absent.
            ConfigSyncAvailable = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(ConfigSyncGuid);

            if (ConfigSyncAvailable)
            {
                ConfigSyncCompat.Initialize(PluginGuid, PluginName, PluginVersion);
            }
            else
            {
                Log.LogInfo("ConditionalConfigSync not found; configuration will not be synced from the server.");
            }

            // The lock entry is registered after Initialize, because AddLockingConfigEntry casts
            // the object that Initialize creates.
            lockConfigurationSetting = Config.Bind(
                "General", "Lock Configuration", true,
                "If on, the configuration is locked and can be changed by server admins only. Requires ConditionalConfigSync.");
            if (ConfigSyncAvailable)
            {
                ConfigSyncCompat.AddLockingConfigEntry(lockConfigurationSetting);
            }

            Enabled = BindServerControlled(
                "General", "Enabled", true,
                "Enable the star-level trophy drop bonus.");

            BonusPerStar = BindServerControlled(
                "General", "BonusPerStar", 5f,
                new ConfigDescription("Trophy drop chance bonus per star level, in percent.", new AcceptableValueRange<float>(0f, 100f)));

            Mode = BindServerControlled(
                "General", "Mode", BonusMode.Additive,
                "Additive: adds BonusPerStar percentage points per star. Multiplicative: multiplies the chance by (1 + BonusPerStar/100) per star.");

            MaxChance = BindServerControlled(
                "General", "MaxChance", 100f,
                new ConfigDescription("Upper limit for the final trophy drop chance, in percent.", new AcceptableValueRange<float>(0f, 100f)));

            // This entry is bound directly rather than through BindServerControlled, so it stays a
            // local setting on each machine.
            LogBonuses = Config.Bind(
                "Debug", "LogBonuses", false,
                "Log every time a trophy chance is boosted.");

            harmony = new Harmony(PluginGuid);
            // PatchAll applies the [HarmonyPatch] classes in this assembly, TrophyChancePatch
            // among them.
            harmony.PatchAll();
        }

        private ConfigEntry<T> BindServerControlled<T>(string section, string key, T defaultValue, string description)
        {
            return BindServerControlled(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Binds the entry as usual and marks it server-controlled only when sync is available;
        /// without sync it is a plain local setting.
        /// </summary>
        private ConfigEntry<T> BindServerControlled<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = Config.Bind(section, key, defaultValue, description);
            if (ConfigSyncAvailable)
            {
                ConfigSyncCompat.AddServerControlled(entry);
            }
            return entry;
        }

        private void OnDestroy()
        {
            // Passing the id removes only the patches made under this plugin's Harmony id.
            harmony?.UnpatchAll(PluginGuid);
            harmony = null;
        }

        /// <summary>
        /// Percent settings become fractions first. With base 0.1, two stars and BonusPerStar 5,
        /// Additive gives 0.1 + 0.05 * 2 = 0.2 and Multiplicative gives 0.1 * 1.05^2 = 0.11025. The
        /// result is then capped at MaxChance, but the outer Max stops it from ever falling below
        /// the base chance: with base 0.5 and MaxChance 30, the result is 0.5.
        /// </summary>
        internal static float ApplyBonus(float baseChance, int stars)
        {
            float perStar = BonusPerStar.Value / 100f;
            float max = MaxChance.Value / 100f;

            float chance = Mode.Value == BonusMode.Additive
                ? baseChance + perStar * stars
                : baseChance * Mathf.Pow(1f + perStar, stars);

            return Mathf.Max(baseChance, Mathf.Min(chance, max));
        }

        /// <summary>
        /// Checks the item type first and falls back to a name prefix for prefabs whose ItemDrop
        /// data is missing or not typed as a trophy.
        /// </summary>
        internal static bool IsTrophy(GameObject prefab)
        {
            if (prefab == null)
            {
                return false;
            }

            var drop = prefab.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
            {
                return true;
            }

            return prefab.name.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Each method is NoInlining, so the ConfigSync types are resolved only when a method actually
    /// runs.
    /// </summary>
    internal static class ConfigSyncCompat
    {
        /// <summary>
        /// Typed as object so the field itself does not name the ConfigSync type.
        /// </summary>
        private static object configSync;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Initialize(string guid, string name, string version)
        {
            configSync = new ConfigSync(guid)
            {
                DisplayName = name,
                CurrentVersion = version,
                MinimumRequiredVersion = version,
                ModRequired = true
            };
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void AddLockingConfigEntry(ConfigEntry<bool> entry)
        {
            ((ConfigSync)configSync).AddLockingConfigEntry(entry);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void AddServerControlled<T>(ConfigEntry<T> entry)
        {
            ((ConfigSync)configSync).AddConfigEntry(entry, ConfigSyncMode.Server);
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    internal static class TrophyChancePatch
    {
        /// <summary>
        /// Builds a delegate once to read the non-public m_character field on each call.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterDrop, Character> CharacterRef
            = AccessTools.FieldRefAccess<CharacterDrop, Character>("m_character");

        private static void Prefix(CharacterDrop __instance, ref List<KeyValuePair<CharacterDrop.Drop, float>> __state)
        {
            // Harmony passes the same __state to the Finalizer. A null value there means no drop
            // was changed.
            __state = null;

            if (!StarTrophyBonusPlugin.Enabled.Value)
            {
                return;
            }

            Character character = CharacterRef(__instance);
            if (character == null)
            {
                return;
            }

            // Level 1 counts as zero stars, so level 3 gives two stars and normal monsters are
            // left alone.
            int stars = character.GetLevel() - 1;
            if (stars <= 0)
            {
                return;
            }

            foreach (var drop in __instance.m_drops)
            {
                if (drop == null || !StarTrophyBonusPlugin.IsTrophy(drop.m_prefab))
                {
                    continue;
                }

                float original = drop.m_chance;
                float adjusted = StarTrophyBonusPlugin.ApplyBonus(original, stars);
                // Skips drops the bonus leaves unchanged, such as chances already at MaxChance or
                // a BonusPerStar of 0, so they get no restore entry.
                if (Mathf.Approximately(original, adjusted))
                {
                    continue;
                }

                // The list is created only when the first drop changes.
                if (__state == null)
                {
                    __state = new List<KeyValuePair<CharacterDrop.Drop, float>>();
                }
                __state.Add(new KeyValuePair<CharacterDrop.Drop, float>(drop, original));

                // This changes the component's own drop entry, which is why the Finalizer must
                // restore it.
                drop.m_chance = adjusted;

                if (StarTrophyBonusPlugin.LogBonuses.Value)
                {
                    // The P1 format shows a fraction as a percent with one decimal, so 0.2 prints
                    // as about 20.0 %.
                    StarTrophyBonusPlugin.Log.LogInfo(
                        $"{character.name} ({stars} star): {drop.m_prefab.name} chance {original:P1} -> {adjusted:P1}");
                }
            }
        }

        /// <summary>
        /// Harmony runs a finalizer after the original method even when it throws, so the restore
        /// happens in both cases.
        /// </summary>
        private static void Finalizer(List<KeyValuePair<CharacterDrop.Drop, float>> __state)
        {
            if (__state == null)
            {
                return;
            }

            foreach (var pair in __state)
            {
                // Each stored pair holds the drop entry as its key and the chance it had before
                // the prefix changed it.
                pair.Key.m_chance = pair.Value;
            }
        }
    }

    public enum BonusMode
    {
        Additive = 0,
        Multiplicative = 1
    }
}
