/*
 * Implements One Weapon Only on top of the game's WeaponSelectionHandler, reaching its private
 * weapon list and rarity bag through Harmony field references. PickOne draws one index from the
 * bag into the static Only and sets the modifier's title and revert action. OneWeaponPatch then
 * calls Override on each spawn. The revert action sets Only back to -1, so Override stops
 * substituting.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RoundModifiers
{
    // One Weapon Only: picks one weapon from the game's rarity bag and forces every spawn to it.
    internal static class Spawn
    {
        /// <summary>
        /// The bag holds weapon indices. Since PickOne draws from it uniformly, an index stored
        /// more times is more likely to be chosen.
        /// </summary>
        private static readonly AccessTools.FieldRef<WeaponSelectionHandler, List<byte>> bag =
            AccessTools.FieldRefAccess<WeaponSelectionHandler, List<byte>>("m_WeaponRaritiesArray");
        private static readonly AccessTools.FieldRef<WeaponSelectionHandler, GameObject[]> objects =
            AccessTools.FieldRefAccess<WeaponSelectionHandler, GameObject[]>("m_WeaponObjects");

        /// <summary>
        /// Index of the forced weapon, or -1 while none is chosen.
        /// </summary>
        public static int Only = -1;

        private static WeaponSelectionHandler Handler
        {
            get
            {
                // Searches the scene on every access rather than caching the handler.
                return UnityEngine.Object.FindObjectOfType<WeaponSelectionHandler>();
            }
        }

        public static bool MapUsesSpawns()
        {
            GameManager gm = GameManager.Instance;
            MapInfo map = gm != null ? gm.currentMapInfo : null;
            if (map == null)
            {
                return true;
            }
            if (map.dontSpawnItems)
            {
                return false;
            }
            // A map without map info counts as using spawns. A map that disables item spawns, or
            // holds a WeaponPickUp anywhere beneath it (inactive ones included), does not.
            return map.GetComponentInChildren<WeaponPickUp>(true) == null;
        }

        public static bool HasBag()
        {
            WeaponSelectionHandler handler = Handler;
            if (handler == null)
            {
                return false;
            }
            List<byte> list = bag(handler);
            if (list == null || list.Count == 0)
            {
                // An empty bag is filled by calling the game's private generator through
                // reflection, then checked again.
                AccessTools.Method(typeof(WeaponSelectionHandler), "GenerateWeaponRarityArray").Invoke(handler, null);
                list = bag(handler);
            }
            return list != null && list.Count > 0;
        }

        public static void PickOne()
        {
            WeaponSelectionHandler handler = Handler;
            List<byte> list = handler != null ? bag(handler) : null;
            if (list == null || list.Count == 0)
            {
                return;
            }
            Only = list[UnityEngine.Random.Range(0, list.Count)];
            Modifier.OneWeapon.Title = WeaponName(Only) + " ONLY";
            Modifier.OneWeapon.OnRevert = () =>
            {
                Only = -1;
                Modifier.OneWeapon.Title = "ONE WEAPON";
            };
        }

        public static bool Override(WeaponSelectionHandler h, ref GameObject obj, ref int result)
        {
            if (Only < 0)
            {
                return false;
            }
            GameObject[] weapons = objects(h);
            // Returning false for an out-of-range or missing weapon lets the game's own pick run
            // instead.
            if (weapons == null || Only >= weapons.Length || weapons[Only] == null)
            {
                return false;
            }
            obj = weapons[Only];
            result = Only;
            return true;
        }

        private static string WeaponName(int index)
        {
            ControllerHandler handler = ControllerHandler.Instance;
            if (handler != null)
            {
                foreach (Controller c in handler.players)
                {
                    if (c == null)
                    {
                        continue;
                    }
                    foreach (Transform t in c.GetComponentsInChildren<Transform>(true))
                    {
                        if (t.name == "Weapons" && index < t.childCount)
                        {
                            string name = t.GetChild(index).name;
                            int space = name.IndexOf(' ');
                            // Drops everything up to the first space and upper-cases the rest, so
                            // a child named "A Sword" gives "SWORD". The first player whose
                            // Weapons transform has enough children decides the name.
                            return (space >= 0 ? name.Substring(space + 1) : name).ToUpperInvariant();
                        }
                    }
                }
            }
            return "ONE WEAPON";
        }
    }
}
