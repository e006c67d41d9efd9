/*
 * Harmony patches that let the active modifiers change weapon spawning and damage. Each one checks
 * Director.Has and leaves the game's behaviour untouched when its modifier is not running.
 */
using HarmonyLib;
using SFQoL;
using UnityEngine;

namespace RoundModifiers
{
    // One Weapon Only: every weapon spawn is forced to the weapon picked for the round.
    [HarmonyPatch(typeof(WeaponSelectionHandler), "GetRandomWeaponIndex")]
    internal static class OneWeaponPatch
    {
        private static bool Prefix(WeaponSelectionHandler __instance, ref GameObject weaponObject, ref int __result)
        {
            if (!Director.Has(Modifier.OneWeapon))
            {
                return true;
            }
            // Override returns true once it has filled in the weapon and index, and the prefix
            // then returns false so the game's own random pick is skipped.
            return !Spawn.Override(__instance, ref weaponObject, ref __result);
        }
    }

    // Fists Only skips weapon spawns; Weapon Rain shortens the wait until the next one.
    [HarmonyPatch(typeof(GameManager), "SpawnRandomWeapon")]
    internal static class SpawnPatch
    {
        private static readonly AccessTools.FieldRef<GameManager, float> counter =
            AccessTools.FieldRefAccess<GameManager, float>("randomWeaponCounter");

        private static bool Prefix()
        {
            // Returning false skips the spawn; Harmony still runs the postfix afterwards.
            return !Director.Has(Modifier.FistsOnly);
        }

        private static void Postfix(GameManager __instance)
        {
            if (Director.Has(Modifier.WeaponRain))
            {
                // Overwrites randomWeaponCounter after every spawn call with a value from 0.6 to
                // 1.1.
                counter(__instance) = UnityEngine.Random.Range(0.6f, 1.1f);
            }
        }
    }

    // Giants & Tiny / Tanks / One Hit / Vampire: every hit on any player routes through TakeDamage.
    [HarmonyPatch(typeof(HealthHandler), "TakeDamage", new System.Type[] { typeof(float), typeof(Controller), typeof(DamageType), typeof(bool), typeof(Vector3), typeof(Vector3) })]
    internal static class DamagePatch
    {
        private static void Prefix(HealthHandler __instance, ref float damage, out float __state)
        {
            // Health before the hit, handed to the postfix so it can measure the damage actually
            // taken.
            __state = __instance.health;
            if (damage <= 0f)
            {
                return;
            }
            // One Hit takes precedence over Tanks: 20 becomes 1000 and 1500 stays 1500. With only
            // Tanks, 30 becomes 10. The size factor then scales either result.
            if (Director.Has(Modifier.OneHit))
            {
                damage = Mathf.Max(damage, 1000f);
            }
            else if (Director.Has(Modifier.Tanks))
            {
                damage = damage / 3f;
            }
            if (Director.Has(Modifier.GiantsTiny))
            {
                damage = damage * Sizes.DamageFactor(__instance);
            }
        }

        private static void Postfix(HealthHandler __instance, Controller damager, float __state)
        {
            if (!Director.Has(Modifier.Vampire) || damager == null)
            {
                return;
            }
            // Health is floored at zero so overkill does not count: at 20 health a 1000 hit counts
            // as 20 and heals the damager 10, capped at its maxHealth. Self-hits and dead damagers
            // get nothing.
            float dealt = __state - Mathf.Max(__instance.health, 0f);
            if (dealt <= 0f || damager.gameObject == __instance.gameObject)
            {
                return;
            }
            HealthHandler own = damager.GetComponent<HealthHandler>();
            if (own != null && own.health > 0f)
            {
                own.health = Mathf.Min(own.maxHealth, own.health + dealt * 0.5f);
            }
        }
    }
}
