/*
 * Gives bullets up to three ricochets in local matches. Arm either raises the bounce count on an
 * existing ProjectileBounce, or adds a new ProjectileBounce and uses Harmony field references to
 * connect it to the bullet's RayCastForward and ProjectileCollision. Each bounce calls Ping, which
 * counts it and plays a short synthesized chirp. Stop logs the round's counts and resets them.
 */
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace RoundModifiers
{
    internal static class Ricochet
    {
        /// <summary>
        /// Writable references to the private rayCaster and collision fields, which a
        /// ProjectileBounce added at runtime has no value for until Arm sets them.
        /// </summary>
        private static readonly AccessTools.FieldRef<ProjectileBounce, RayCastForward> ray =
            AccessTools.FieldRefAccess<ProjectileBounce, RayCastForward>("rayCaster");

        private static readonly AccessTools.FieldRef<ProjectileBounce, ProjectileCollision> coll =
            AccessTools.FieldRefAccess<ProjectileBounce, ProjectileCollision>("collision");

        private static AudioSource src;
        private static AudioClip ping;
        private static float lastPing;
        private static int armed, bounced, calls;

        private const int Bounces = 3;

        public static void Stop()
        {
            if (calls > 0)
                Plugin.Log.LogInfo("Ricochet: " + calls + " bullets, " + armed + " armed, " + bounced + " bounces.");
            calls = bounced = armed = 0;
        }

        public static void Arm(ProjectileCollision pc)
        {
            if (MatchmakingHandler.IsNetworkMatch || pc == null) return;
            calls++;
            var pb = pc.GetComponent<ProjectileBounce>();
            if (pb != null)
            {
                // A bullet that already has three or more bounces is left alone: it gets no
                // listener and is not counted as armed.
                if (pb.bounces < Bounces)
                {
                    pb.bounces = Bounces;
                    if (pb.bounceEvent == null) pb.bounceEvent = new UnityEngine.Events.UnityEvent();
                    pb.bounceEvent.AddListener(Ping);
                    armed++;
                }
                return;
            }
            var cast = pc.GetComponent<RayCastForward>();
            // A bullet with neither a bounce component nor a forward ray caster gets no bounces.
            if (cast == null) return;
            pb = pc.gameObject.AddComponent<ProjectileBounce>();
            pb.bounces = Bounces;
            pb.loseTeamOnBounce = true;
            ray(pb) = cast;
            coll(pb) = pc;
            if (pb.bounceEvent == null) pb.bounceEvent = new UnityEngine.Events.UnityEvent();
            pb.bounceEvent.AddListener(Ping);
            armed++;
        }

        private static void Ping()
        {
            bounced++;
            // Every bounce is counted, but sound is limited to one chirp per 0.04 unscaled
            // seconds.
            if (Time.unscaledTime - lastPing < 0.04f) return;
            lastPing = Time.unscaledTime;
            if (ping == null)
            {
                // A 0.14 s chirp. Phase is accumulated sample by sample, so the pitch slides
                // smoothly from 3400 Hz to about 2140 Hz. Amplitude 0.35 decays by exp(−28t),
                // ending near 2% of its start.
                var count = (int)(Fx.Rate * 0.14f);
                var d = new float[count];
                float p = 0f;
                for (int i = 0; i < count; i++)
                {
                    float t = (float)i / Fx.Rate;
                    p += 2f * Mathf.PI * (3400f - 9000f * t) / Fx.Rate;
                    d[i] = Mathf.Sin(p) * 0.35f * Mathf.Exp(-t * 28f);
                }
                ping = Fx.Clip("RicochetPing", d);
            }
            if (src == null)
            {
                var root = new GameObject("RoundModifiersRicochet");
                // The source is created on first use, survives scene loads, and is reused from
                // then on.
                Object.DontDestroyOnLoad(root);
                src = Fx.Source(root);
            }
            src.pitch = Random.Range(0.85f, 1.2f);
            src.PlayOneShot(ping, 0.5f);
        }
    }
}
