using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RoundModifiers
{
    /// <summary>
    /// Rising lava for one round: a warning pulse under the floor, then a surface that climbs ever
    /// faster and kills players whose torso it covers. Start, Tick and Stop are driven by the
    /// LavaRising modifier.
    /// </summary>
    static class Lava
    {
        /// <summary>
        /// Seconds of warning before the surface starts to rise; elapsed only counts while a fight
        /// runs unpaused.
        /// </summary>
        const float Warn = 3.2f;
        const float StartSpeed = 0.35f;   // metres a second the warning gets over
        /// <summary>
        /// Added to the rising speed for every second since the warning ended: StartSpeed 0.35
        /// reaches MaxSpeed 2.4 after about 59 seconds.
        /// </summary>
        const float Gain = 0.035f;
        const float MaxSpeed = 2.4f;      // if you haven't won by now you won't
        const float X = -2.6f;            // the plane it is drawn on

        /// <summary>
        /// Columns across the width; the mesh has Cols + 1 columns of five vertices each.
        /// </summary>
        const int Cols = 72;
        static bool on;
        static float elapsed;
        static float level;               // where the surface is right now
        static float bottom;              // somewhere out of sight under the floor
        static GameObject root;
        static Mesh mesh;
        static Vector3[] verts;           // five rows: glow, surface, damage line, flicker, colour ring
        static Color[] cols;
        static ParticleSystem embers;
        static AudioSource bubbleSrc;
        static AudioSource fxSrc;
        static AudioClip bubbleClip, rumbleClip, sizzleClip;

        /// <summary>
        /// Resets the clock and places the surface 1.2 below the bottom of the view, so the rise
        /// starts out of sight.
        /// </summary>
        public static void Start()
        {
            on = true;
            elapsed = 0;
            Fx.View(out var center, out var half, out _);
            bottom = center.y - half;
            // Starts out of sight below the bottom of the view
            level = bottom - 1.2f;
            Build();
            if (fxSrc != null && rumbleClip != null) fxSrc.PlayOneShot(rumbleClip, 0.8f);
        }

        /// <summary>
        /// Destroys the objects and drops the references, so a later Tick or Start builds
        /// everything again.
        /// </summary>
        public static void Stop()
        {
            on = false;
            if (root != null) UnityEngine.Object.Destroy(root);
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
            root = null; mesh = null; embers = null; bubbleSrc = null; fxSrc = null;
        }

        public static void Tick()
        {
            if (!on) return;
            // Rebuilt whenever something else destroyed it mid-round
            if (root == null) Build();
            Fx.View(out var center, out var half, out var halfWidth);
            // A frozen clock during pauses or outside a fight also stops the rise, the particles
            // and the kills, which all test dt.
            var dt = GameManager.inFight && !PauseManager.isPaused ? Time.deltaTime : 0f;
            elapsed += dt;

            var t = elapsed - Warn;
            // Once the warning is over it gets faster, a little every second, up to a speed
            // that just about can't be run from.
            if (t > 0) level += Mathf.Min(MaxSpeed, StartSpeed + Gain * t) * dt;
            // Never further than a little above the top of the view
            level = Mathf.Min(level, center.y + half + 2);

            // Pulsing just under the floor in the warning, then a steady flicker on the risen surface.
            var warning = t < 0;
            // In the warning the glow breathes between 0 and 1 at 9 radians a second; after it the
            // pulse stays at 1.
            var pulse = warning ? 0.5f + 0.5f * Mathf.Sin(elapsed * 9) : 1f;
            var glowH = warning ? 1.2f + 2.2f * pulse : 1.7f;
            // A warning alpha from 0.25 to 0.6, then a flicker.
            var glowA = warning ? 0.25f + 0.35f * pulse : 0.32f + 0.07f * Mathf.Sin(Time.time * 2.4f);
            // During the warning the surface is drawn 0.25 under the bottom of the view rather
            // than at level, which is still hidden lower.
            var surf = warning ? bottom - 0.25f : level;
            Draw(center, halfWidth, surf, glowH, glowA);

            // About 14 embers a second on average, since the chance per frame is 14 × dt.
            if (embers != null && dt > 0 && UnityEngine.Random.value < 14 * dt)
            {
                embers.Emit(new ParticleSystem.EmitParams
                {
                    position = new Vector3(X - 0.1f, surf + 0.1f, center.z + UnityEngine.Random.Range(-halfWidth, halfWidth)),
                    velocity = new Vector3(0, UnityEngine.Random.Range(1f, 3f), UnityEngine.Random.Range(-0.4f, 0.4f)),
                    startColor = Color.Lerp(new Color(1, 0.85f, 0.3f), new Color(1, 0.35f, 0.05f), UnityEngine.Random.value),
                    startSize = UnityEngine.Random.Range(0.09f, 0.2f),
                    startLifetime = UnityEngine.Random.Range(0.8f, 1.6f),
                    applyShapeToPosition = false
                }, 1);
            }

            // Once it is rising, now and then a burst of droplets arcs up off the wavy surface.
            if (embers != null && dt > 0 && t > 0 && UnityEngine.Random.value < 2.5f * dt)
            {
                var bz = center.z + UnityEngine.Random.Range(-halfWidth, halfWidth);
                var baseY = surf + Wave(bz, Time.time);
                // Five to seven droplets per burst, with launch angles spread from about 0.35 to
                // 2.8 radians so they fan across both sides.
                for (int i = UnityEngine.Random.Range(5, 8), k = 0; k < i; k++)
                {
                    var angle = Mathf.Lerp(0.35f, 2.8f, (k + UnityEngine.Random.value * 0.5f) / i);
                    var u = UnityEngine.Random.Range(1.8f, 3.2f);
                    embers.Emit(new ParticleSystem.EmitParams
                    {
                        position = new Vector3(X - 0.12f, baseY + 0.05f, bz),
                        velocity = new Vector3(0, Mathf.Sin(angle) * u, Mathf.Cos(angle) * u),
                        startColor = Color.Lerp(new Color(1, 0.85f, 0.35f), new Color(1, 0.55f, 0.1f), UnityEngine.Random.value),
                        startSize = UnityEngine.Random.Range(0.14f, 0.24f),
                        startLifetime = UnityEngine.Random.Range(0.3f, 0.5f),
                        applyShapeToPosition = false
                    }, 1);
                }
            }

            if (bubbleSrc != null)
            {
                // Quiet in the warning, louder the higher the surface has come.
                var target = warning ? 0.25f * Mathf.Clamp01(elapsed / Warn) : 0.35f + 0.15f * Mathf.Clamp01((level - bottom) / (2 * half));
                bubbleSrc.volume = PauseManager.isPaused ? target * 0.3f : target;
            }

            // Kills are only decided here outside network matches
            if (t <= 0 || dt <= 0 || MatchmakingHandler.IsNetworkMatch) return;
            // A player dies once the torso is within 0.25 of the surface or below it, measured
            // against the flat level without the wave.
            foreach (var player in Players.Alive())
            {
                var torso = Players.Torso(player);
                if (torso == null || torso.position.y > level - 0.25f) continue;
                Players.Kill(player, torso.position);
                if (fxSrc != null && sizzleClip != null) fxSrc.PlayOneShot(sizzleClip, 0.8f);
            }
        }

        // Two long rollers plus a finer ripple, so it reads as liquid rather than a striped flag
        static float Wave(float z, float t) => 0.14f * Mathf.Sin(z * 0.85f + t * 2.1f) + 0.07f * Mathf.Sin(z * 2.3f - t * 3.3f);

        /// <summary>
        /// Rewrites every vertex and colour in place each frame; the triangle list made in Build
        /// stays valid because the counts never change.
        /// </summary>
        static void Draw(Vector3 c, float w, float surf, float glowH, float glowA)
        {
            if (mesh == null) return;
            var t = Time.time;
            // Spans 2 past each side of the view, so the edges never come into sight.
            var w1 = c.z + w + 2;
            var w0 = c.z - w - 2;
            var bottomOfBank = c.y - 40;
            var glowLo = new Color(1, 0.45f, 0.08f, glowA);
            var glowHi = new Color(1, 0.45f, 0.08f, 0);
            var hot = new Color(1, 0.78f, 0.22f);
            var warm = new Color(0.95f, 0.32f, 0.04f);
            var deep = new Color(0.45f, 0.06f, 0.02f);
            for (int i = 0; i <= Cols; i++)
            {
                var z = Mathf.Lerp(w1, w0, i / (float)Cols);
                var top = surf + Wave(z, t);
                // Five rows per column: glow top, glow base, surface, 0.45 below it, and a floor
                // 40 under the view centre.
                var k = i * 5;
                verts[k] = new Vector3(X + 0.02f, top + glowH, z); cols[k] = glowHi;
                verts[k + 1] = new Vector3(X + 0.02f, top, z); cols[k + 1] = glowLo;
                verts[k + 2] = new Vector3(X, top, z); cols[k + 2] = hot;
                verts[k + 3] = new Vector3(X, top - 0.45f, z); cols[k + 3] = warm;
                verts[k + 4] = new Vector3(X, bottomOfBank, z); cols[k + 4] = deep;
            }
            mesh.vertices = verts;
            mesh.colors = cols;
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Builds the mesh, the ember particles and the two sound sources under one root, so Stop
        /// can remove them all at once.
        /// </summary>
        static void Build()
        {
            root = new GameObject("RoundModifiersLava");
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
            mesh = new Mesh { name = "Lava" };
            mesh.MarkDynamic();
            verts = new Vector3[(Cols + 1) * 5];
            cols = new Color[verts.Length];
            var tris = new List<int>();
            for (int i = 0; i < Cols; i++)
            {
                // Rows 1 to 2 are left without a quad: the glow base and the surface sit at the
                // same height, 0.02 apart in depth.
                int a = i * 5, b = a + 5;
                // The glow band, the surface strip, and the bank below, each a quad between two rows
                foreach (var k in new[] { 0, 2, 3 }) { tris.Add(a + k); tris.Add(b + k); tris.Add(a + k + 1); tris.Add(b + k); tris.Add(b + k + 1); tris.Add(a + k + 1); }
            }
            mesh.vertices = verts;
            mesh.colors = cols;
            mesh.SetTriangles(tris, 0);
            root.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = root.AddComponent<MeshRenderer>();
            // Not lit: it's light itself.
            r.material = Fx.Mat(Color.white);
            // Drawn after the default transparent queue of 3000, so the glow lays over other
            // transparent objects.
            r.material.renderQueue = 3100;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            var go = new GameObject("Embers");
            go.transform.SetParent(root.transform, false);
            embers = go.AddComponent<ParticleSystem>();
            // Emission is driven only by Emit in Tick; the rate is zero and the start speed comes
            // from the emit parameters.
            embers.Stop();
            var m = embers.main;
            m.startSpeed = 0f;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.maxParticles = 200;
            // Negative gravity lets embers drift slowly upward.
            m.gravityModifier = -0.05f;
            var e = embers.emission;
            e.rateOverTime = 0f;
            var d = embers.sizeOverLifetime;
            d.enabled = true;
            d.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 0)));
            go.GetComponent<ParticleSystemRenderer>().material = Fx.Mat(Color.white);
            embers.Play();

            // The clips are made once and kept across rounds, since Stop leaves them.
            if (bubbleClip == null) MakeSounds();

            bubbleSrc = Fx.Source(root);
            bubbleSrc.clip = bubbleClip;
            bubbleSrc.loop = true;
            bubbleSrc.volume = 0f;
            bubbleSrc.Play();

            fxSrc = Fx.Source(root);
        }

        /// <summary>
        /// Synthesises the loop, rumble and sizzle from a fixed seed, so each run gives the same
        /// sounds.
        /// </summary>
        static void MakeSounds()
        {
            const int loopLen = 88200; // exactly 4s at 22.05k, so the wrap is sample-exact
            // A quarter second of extra lead-in handed to Fx.Loop with the loop.
            const int pre = 11025;
            var data = new float[loopLen + pre];
            var rng = new System.Random(55);
            float roar = 0, hum = 0;
            int blip = 0;
            float hz = 0, at = 0;
            for (int i = 0; i < data.Length; i++)
            {
                var white = (float)rng.NextDouble() * 2 - 1;
                roar += (white - roar) * 0.03f;
                hum += (roar - hum) * 0.05f; // two passes, for the magma's low mutter
                if (blip <= 0 && rng.NextDouble() < 0.0009)
                {
                    // A blip lasts 40 to 90 ms, so 882 to 1984 samples at 22050 Hz.
                    blip = (int)(Fx.Rate * (0.04 + rng.NextDouble() * 0.05));
                    hz = 90 + (float)rng.NextDouble() * 160;
                }
                var tone = 0f;
                if (blip > 0)
                {
                    hz *= 1.00012f; at += 2 * Mathf.PI * hz / Fx.Rate;
                    // The tone fades over its last 300 samples, so it ends without a click.
                    tone = Mathf.Sin(at) * Mathf.Min(1, blip / 300f) * 0.5f;
                    blip--;
                }
                data[i] = hum * 6 + tone;
            }
            bubbleClip = Fx.Loop("LavaBubbles", data, pre);

            rumbleClip = Fx.Boom("LavaRumble", 3, 2.4f, 0.01f);

            // one little hiss of steam
            const int n = 15435;
            var hiss = new float[n];
            float si = 0;
            for (int i = 0; i < n; i++)
            {
                var t = (float)i / Fx.Rate;
                var white = (float)rng.NextDouble() * 2 - 1;
                si += (white - si) * 0.2f;
                // White noise minus its smoothed copy keeps only the highs; the tone rises over
                // the first 1/60 s and then decays.
                hiss[i] = (white - si) * 0.7f * Mathf.Exp(-t * 4) * Mathf.Clamp01(t * 60);
            }
            sizzleClip = Fx.Clip("LavaSizzle", hiss);
        }
    }
}
