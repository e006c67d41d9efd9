using HarmonyLib;
using UnityEngine;

namespace RoundModifiers
{
    // CheckForGroundCollision.Collide reacts to the tag of what was hit. Hiding a frozen lava collider's
    // tag for the call makes it plain floor; nothing is frozen in network matches.
    [HarmonyPatch(typeof(CheckForGroundCollision), "Collide")]
    internal static class FrozenLavaPatch
    {
        private static void Prefix(Collision collision, out string __state)
        {
            // A null state tells the Finalizer that no tag was changed.
            __state = null;
            var hit = collision?.collider;
            if (!Ice.Frozen(hit)) return;
            __state = hit.gameObject.tag;
            hit.gameObject.tag = "Untagged";
        }

        /// <summary>
        /// Runs even when Collide throws, so the lava's tag always comes back; the exception is
        /// passed on unchanged.
        /// </summary>
        private static System.Exception Finalizer(Collision collision, string __state, System.Exception __exception)
        {
            if (__state != null && collision != null && collision.collider != null)
                collision.collider.gameObject.tag = __state;
            return __exception;
        }
    }
}
