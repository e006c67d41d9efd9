/*
 * Tracks the active round modifiers in a shared static list and drives their lifecycle from a
 * MonoBehaviour. Update watches the fight flag for edges. When a fight starts it calls Begin,
 * which ends anything still running, checks that local play is allowed, rolls a set and applies
 * each one. When a fight ends it calls End, which reverts them in reverse order. Every frame and
 * physics step then ticks each active modifier, and patches elsewhere call Has to decide whether a
 * modifier is in effect.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace RoundModifiers
{
    // Rolls and runs the round's modifiers. Everything is applied in Update and always undone before
    // the next roll, which keeps the patches free of round state and makes it impossible for a failed
    // roll to leave a modifier running from the wrong round.
    internal class Director : MonoBehaviour
    {
        public static readonly List<Modifier> Current = new List<Modifier>();
        /// <summary>
        /// Fight state from the previous Update, used to detect when a fight starts and ends.
        /// </summary>
        private static bool wasFighting;

        public static bool Has(Modifier m)
        {
            return Current.Contains(m);
        }

        private static bool Allowed
        {
            get
            {
                if (MatchmakingHandler.IsNetworkMatch || GameManager.stillInMenu)
                {
                    return false;
                }
                return Plugin.InNormal.Value;
            }
        }

        private void Update()
        {
            // Counts as fighting only outside the menu, so opening the menu mid-fight is treated
            // as the fight ending.
            bool fighting = GameManager.inFight && !GameManager.stillInMenu;
            if (fighting && !wasFighting)
            {
                Begin();
            }
            if (!fighting && wasFighting)
            {
                End();
            }
            wasFighting = fighting;

            // Network matches and the menu end any running modifiers.
            if (Current.Count > 0 && (MatchmakingHandler.IsNetworkMatch || GameManager.stillInMenu))
            {
                // Runs only while something is active, so End and Hud.Hide are not repeated every
                // frame.
                End();
            }
            for (int i = 0; i < Current.Count; i++)
            {
                Current[i].Tick();
            }
            Sizes.Linger();
        }

        private void FixedUpdate()
        {
            for (int i = 0; i < Current.Count; i++)
            {
                Current[i].FixedTick();
            }
            Sizes.Linger();
        }

        private static void Begin()
        {
            End();
            if (!Allowed)
            {
                return;
            }
            List<Modifier> rolled = Roll();
            if (rolled.Count == 0)
            {
                return;
            }
            foreach (Modifier m in rolled)
            {
                try
                {
                    // Apply comes before Add, so a modifier that throws is logged and left out,
                    // while the rest of the roll still applies.
                    m.Apply();
                    Current.Add(m);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning(m.Id + " failed: " + e);
                }
            }
            if (Current.Count == 0)
            {
                return;
            }
            Plugin.Log.LogInfo("Round modifier: " + string.Join(" + ", Current.ConvertAll(x => x.Id).ToArray()));
            Hud.Show(Current);
        }

        public static void End()
        {
            // Reverts in reverse order of application, and a failing Revert is logged without
            // stopping the others; the list is cleared either way.
            for (int i = Current.Count - 1; i >= 0; i--)
            {
                try
                {
                    Current[i].Revert();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning(Current[i].Id + " revert failed: " + e);
                }
            }
            Current.Clear();
            Hud.Hide();
        }

        // Always-on modifiers are certain; the rest fight for a chance roll, one per exclusive group.
        private static List<Modifier> Roll()
        {
            List<Modifier> result = new List<Modifier>();
            bool rounds = SFQoL.Compat.RoundsMatch;
            List<Modifier> pool = new List<Modifier>();

            // Modes other than Always and Random drop the modifier. Among Always entries that
            // share a group, the first in Modifier.All order wins, and the others are dropped
            // outright rather than pooled.
            foreach (Modifier m in Modifier.All)
            {
                if (rounds && !m.InRounds)
                {
                    continue;
                }
                if (!m.Usable())
                {
                    continue;
                }
                Mode mode = Plugin.Modes[m.Id].Value;
                if (mode == Mode.Always && !result.Exists(x => x.Group == m.Group))
                {
                    result.Add(m);
                }
                else if (mode == Mode.Random)
                {
                    pool.Add(m);
                }
            }

            // Random entries that lost or tied against an Always of the same group stand aside.
            pool.RemoveAll(m => result.Exists(x => x.Group == m.Group));
            // Range(0, 100) yields 0 to 99, so Chance works as a percentage: with 30, rolls 0 to
            // 29 add a random modifier; 0 never does and 100 always does.
            if (pool.Count == 0 || UnityEngine.Random.Range(0, 100) >= Plugin.Chance.Value)
            {
                return result;
            }
            Modifier first = Pick(pool);
            result.Add(first);
            if (UnityEngine.Random.Range(0, 100) < Plugin.DoubleChance.Value)
            {
                // A second roll of the same group could only tie or revert the first.
                pool.RemoveAll(m => m.Group == first.Group);
                if (pool.Count > 0)
                {
                    result.Add(Pick(pool));
                }
            }
            return result;
        }

        /// <summary>
        /// Weighted pick: with weights 1, 2, 1 the total is 4. A value of 0.6 gives a roll of 2.4,
        /// which drops to 1.4 after the first entry and to -0.6 after the second, so the second is
        /// chosen. If every weight is 0, the roll is 0 and the first entry wins.
        /// </summary>
        private static Modifier Pick(List<Modifier> pool)
        {
            float total = 0f;
            foreach (Modifier m in pool)
            {
                total += m.Weight;
            }
            float roll = UnityEngine.Random.value * total;
            foreach (Modifier m in pool)
            {
                roll -= m.Weight;
                if (roll <= 0f)
                {
                    return m;
                }
            }
            // Covers a roll still above zero after the last subtraction, such as from float
            // rounding.
            return pool[pool.Count - 1];
        }
    }
}
