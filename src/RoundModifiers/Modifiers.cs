using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RoundModifiers
{
    // Scales the world's gravity, remembering the original so it can be put back.
    static class Grav
    {
        /// <summary>
        /// The gravity from before the first Set; repeated Sets scale that original rather than
        /// piling up.
        /// </summary>
        static Vector3? saved;
        public static void Set(float f)
        {
            if (saved == null) saved = Physics.gravity;
            Physics.gravity = saved.Value * f;
        }
        public static void Reset()
        {
            if (saved != null) Physics.gravity = saved.Value;
            saved = null;
        }
    }

    static class Clock
    {
        public static void Hold(float t)
        {
            // Only written during an unpaused fight, so menus and pauses keep their own time
            // scale.
            if (GameManager.inFight && !PauseManager.isPaused) TimeHandler.managerTime = t;
        }
    }

    // Shifts the pitch of the round's sounds along with its speed, leaving the music alone.
    static class Pitch
    {
        static readonly Dictionary<AudioSource, float> applied = new Dictionary<AudioSource, float>();
        static readonly Dictionary<AudioSource, float> basePitch = new Dictionary<AudioSource, float>();
        static AudioSource[] all;
        static float foundAt = -1;

        // Only while a fight with more than one player left is running and not paused; otherwise
        // everything is put back. The list of sources is refreshed every quarter second.
        public static void Hold(float factor)
        {
            GameManager game = GameManager.Instance;
            // With one or no player left the round is ending, so the normal pitch comes back.
            if (!GameManager.inFight || PauseManager.isPaused || game == null || game.playersAlive.Count <= 1)
                { Reset(); return; }
            // Finding every AudioSource is costly, so the search is repeated at most every quarter
            // second of real time.
            if (all == null || Time.unscaledTime > foundAt + 0.25f)
                { all = Object.FindObjectsOfType<AudioSource>(); foundAt = Time.unscaledTime; }

            MusicHandler music = MusicHandler.Instance;
            foreach (AudioSource source in all)
            {
                if (source == null) continue;
                // The music keeps its own pitch
                if (music != null &&
                    (source == music.specialAu || source == music.specialAu2 || source.transform.IsChildOf(music.transform)))
                    continue;
                // Sources that keep playing through a pause belong to menus and UI, not the round.
                if (source.ignoreListenerPause) continue;
                float appliedPitch;
                // Already shifted and untouched since: nothing to do. Otherwise take its pitch as the base and shift from there.
                if (!applied.TryGetValue(source, out appliedPitch) || Mathf.Abs(source.pitch - appliedPitch) >= 0.0001f)
                {
                    basePitch[source] = source.pitch;
                    source.pitch *= factor;
                    applied[source] = source.pitch;
                }
            }
        }

        // Restores every pitch Hold set that nothing else has changed since, and forgets them all.
        public static void Reset()
        {
            foreach (var pair in applied)
            {
                AudioSource source = pair.Key;
                float recorded;
                // A source whose pitch changed after the shift is left as it is.
                if (source != null && Mathf.Abs(source.pitch - pair.Value) < 0.0001f && basePitch.TryGetValue(source, out recorded))
                    source.pitch = recorded;
            }
            applied.Clear();
            basePitch.Clear();
            all = null;
        }
    }

    // Scales the run force (on the movement and on each of its rigs) and the jump force,
    // remembering the factors so Reset can divide them back out.
    static class Move
    {
        static readonly Dictionary<Movement, float[]> saved = new Dictionary<Movement, float[]>();
        public static void Set(float run, float jump)
        {
            // Puts back any earlier scaling first, so two Sets in a row never multiply together.
            Reset();
            foreach (Movement m in Object.FindObjectsOfType<Movement>())
            {
                int rigs = m.rigsToMove == null ? 0 : m.rigsToMove.Length;
                var s = new float[2 + rigs];
                s[0] = run; s[1] = jump;
                m.forceMultiplier *= run; m.jumpForceMultiplier *= jump;
                for (int i = 2; i < s.Length; i++)
                {
                    s[i] = run;
                    m.rigsToMove[i - 2].forceMultiplier *= run;
                }
                saved[m] = s;
            }
        }
        public static void Reset()
        {
            foreach (var pair in saved)
            {
                Movement m = pair.Key;
                if (m == null) continue;
                m.forceMultiplier /= pair.Value[0]; m.jumpForceMultiplier /= pair.Value[1];
                // Stops at whichever is shorter, the saved list or the current rigs, in case the
                // rig array has shrunk.
                for (int i = 2; i < pair.Value.Length && i - 2 < m.rigsToMove.Length; i++)
                    m.rigsToMove[i - 2].forceMultiplier /= pair.Value[i];
            }
            saved.Clear();
        }
    }

    // Tops the private bulletsLeft back up to the weapon's full load.
    static class Ammo
    {
        /// <summary>
        /// bulletsLeft is private, so it is reached through a Harmony field reference.
        /// </summary>
        static readonly AccessTools.FieldRef<Fighting, int> left = AccessTools.FieldRefAccess<Fighting, int>("bulletsLeft");

        public static void Refill()
        {
            ControllerHandler controllers = ControllerHandler.Instance;
            if (controllers == null) return;
            foreach (Controller c in controllers.players)
            {
                Fighting fighting = c != null ? c.GetComponent<Fighting>() : null;
                if (fighting != null && fighting.weapon != null && left(fighting) < fighting.weapon.startBullets)
                    left(fighting) = fighting.weapon.startBullets;
            }
        }
    }

    // A steady push to one side, picked at random each round, on every free rigidbody of every player.
    static class Gale
    {
        static float dir = 1f;

        public static void Start()
        {
            dir = Random.value < 0.5f ? -1f : 1f;
            Hud.Wind(dir);
            WindFx.Begin(dir);
        }

        public static void Stop()
        {
            WindFx.End();
        }

        public static void Blow()
        {
            if (!GameManager.inFight) return;
            ControllerHandler controllers = ControllerHandler.Instance;
            if (controllers == null) return;
            foreach (Controller c in controllers.players)
            {
                if (c == null) continue;
                foreach (Rigidbody rb in c.GetComponentsInChildren<Rigidbody>())
                {
                    // Acceleration mode gives every part the same 30 units/s² whatever its mass;
                    // kinematic bodies are skipped.
                    if (!rb.isKinematic) rb.AddForce(Vector3.forward * dir * 30f, ForceMode.Acceleration);
                }
            }
        }
    }
}
