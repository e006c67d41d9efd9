/*
 * Wraps BepInEx ConfigFile. It binds a standard Enabled toggle and works with orphaned entries,
 * which are keys in the cfg file that no Bind call has claimed. Those entries are reached through
 * Harmony's Traverse on the OrphanedEntries property. Every helper copes with that property being
 * null.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace SFQoL
{
    internal static class QolConfig
    {
        public static ConfigEntry<bool> Enabled(ConfigFile config, string section, string description)
        {
            // Defaults to true when the key is missing.
            return config.Bind(section, "Enabled", true, description);
        }

        // Cfg keys that nothing has bound.
        private static Dictionary<ConfigDefinition, string> Orphans(ConfigFile config)
        {
            return Traverse.Create(config).Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
        }

        /// <summary>
        /// Returns null when there is no orphan with that section and key.
        /// </summary>
        public static string Old(ConfigFile config, string section, string key)
        {
            Dictionary<ConfigDefinition, string> stray = Orphans(config);
            string value;
            return stray != null && stray.TryGetValue(new ConfigDefinition(section, key), out value) ? value : null;
        }

        /// <summary>
        /// Changes only the in-memory dictionary. The file changes on the next Save.
        /// </summary>
        public static void SetOld(ConfigFile config, string section, string key, string value)
        {
            Dictionary<ConfigDefinition, string> stray = Orphans(config);
            if (stray != null)
            {
                stray[new ConfigDefinition(section, key)] = value;
            }
        }

        /// <summary>
        /// Saves only when something was removed.
        /// </summary>
        public static void DropOld(ConfigFile config)
        {
            Dictionary<ConfigDefinition, string> stray = Orphans(config);
            if (stray == null || stray.Count == 0)
            {
                return;
            }
            stray.Clear();
            config.Save();
        }

        /// <summary>
        /// keep lists section names to retain. For example, keep "General" removes every orphan in
        /// any other section. Matches are collected first because the dictionary cannot be changed
        /// while it is enumerated.
        /// </summary>
        public static void DropOld(ConfigFile config, params string[] keep)
        {
            Dictionary<ConfigDefinition, string> stray = Orphans(config);
            if (stray == null || stray.Count == 0)
            {
                return;
            }
            List<ConfigDefinition> drop = new List<ConfigDefinition>();
            foreach (ConfigDefinition def in stray.Keys)
            {
                if (Array.IndexOf(keep, def.Section) < 0)
                {
                    drop.Add(def);
                }
            }
            if (drop.Count == 0)
            {
                return;
            }
            foreach (ConfigDefinition def in drop)
            {
                stray.Remove(def);
            }
            config.Save();
        }
    }
}
