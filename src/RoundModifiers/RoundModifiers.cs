/*
 * Simulates wind while it is on. Begin stores a direction factor and spawns a looping streak
 * particle system upwind. Tick does nothing until Begin has run; after that it rescans the scene
 * at most every half second of unscaled time and adds a world-space z force to each particle
 * system not yet changed, saving its old force settings first. End restores those settings,
 * skipping destroyed systems, and destroys the streaks.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace RoundModifiers;

static class WindFx
{
    const float StreakSpeed = 32, ParticlePush = 14;
    static ParticleSystem streaks;
    /// <summary>
    /// Holds each changed system's original force settings, so End can restore them and Tick can
    /// skip systems already changed.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<ParticleSystem, Saved> touched = new();
    struct Saved { public bool enabled; public ParticleSystem.MinMaxCurve x, y, z; public ParticleSystemSimulationSpace space; }
    static float dir;
    static float nextScan;
    static bool on;

    public static void Begin(float d)
    {
        // dir scales every z speed and force, so its sign sets the wind direction.
        dir = d;
        on = true;
        // Zero makes the first Tick scan at once.
        nextScan = 0;
        MakeStreaks();
    }

    public static void End()
    {
        on = false;
        foreach (var kv in touched)
        {
            // Unity's overloaded null check skips systems destroyed since they were changed.
            if (kv.Key == null) continue;
            var f = kv.Key.forceOverLifetime;
            f.x = kv.Value.x; f.y = kv.Value.y; f.z = kv.Value.z;
            f.space = kv.Value.space; f.enabled = kv.Value.enabled;
        }
        touched.Clear();
        if (streaks != null) Object.Destroy(streaks.gameObject);
        streaks = null;
    }

    public static void Tick()
    {
        if (!on) return;
        if (streaks == null) MakeStreaks();
        if (Time.unscaledTime < nextScan) return;
        nextScan = Time.unscaledTime + 0.5f;
        // Every particle system in the scene gets nudged along
        foreach (var ps in Object.FindObjectsOfType<ParticleSystem>())
        {
            // Skipping touched systems stops the push from stacking on each scan and keeps the
            // saved originals from being overwritten.
            if (ps == streaks || touched.ContainsKey(ps)) continue;
            var f = ps.forceOverLifetime;
            touched[ps] = new Saved { enabled = f.enabled, x = f.x, y = f.y, z = f.z, space = f.space };
            // Only the z curve's constant is kept. With dir 1 and an enabled z of 2, the new z is
            // 2 + 14 = 16.
            float baseZ = f.enabled ? f.z.constant : 0;
            if (!f.enabled) { f.x = new ParticleSystem.MinMaxCurve(0); f.y = new ParticleSystem.MinMaxCurve(0); }
            f.space = ParticleSystemSimulationSpace.World;
            f.z = new ParticleSystem.MinMaxCurve(baseZ + dir * ParticlePush);
            f.enabled = true;
        }
    }

    static void MakeStreaks()
    {
        var go = new GameObject("RoundModifiersWind");
        // Places the emitter 26 units upwind so that streaks moving along dir cross the scene.
        go.transform.position = new Vector3(2f, 0, -dir * 26f);
        streaks = go.AddComponent<ParticleSystem>();
        // Unity rejects setting duration while a system plays, so playback is stopped before
        // setup.
        streaks.Stop();
        var m = streaks.main;
        m.loop = true;
        m.duration = 5;
        m.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.2f);
        m.startSpeed = 0;
        m.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.09f);
        m.startColor = new ParticleSystem.MinMaxGradient(new Color(1, 1, 1, 0.1f), new Color(1, 1, 1, 0.22f));
        m.simulationSpace = ParticleSystemSimulationSpace.World;
        m.maxParticles = 300;
        m.prewarm = true;
        var em = streaks.emission;
        em.rateOverTime = 45;
        var sh = streaks.shape;
        sh.shapeType = ParticleSystemShapeType.Box;
        sh.box = new Vector3(1f, 26f, 4f);
        var v = streaks.velocityOverLifetime;
        v.enabled = true;
        v.space = ParticleSystemSimulationSpace.World;
        v.x = new ParticleSystem.MinMaxCurve(0);
        v.y = new ParticleSystem.MinMaxCurve(-1.5f, 1.5f);
        // Gives ±20% spread, so with dir 1 speeds range from 25.6 to 38.4.
        v.z = new ParticleSystem.MinMaxCurve(dir * StreakSpeed * 0.8f, dir * StreakSpeed * 1.2f);
        var col = streaks.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        g.SetKeys(
            new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
            new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, 0.2f), new GradientAlphaKey(1, 0.75f), new GradientAlphaKey(0, 1) });
        col.color = new ParticleSystem.MinMaxGradient(g);
        var r = go.GetComponent<ParticleSystemRenderer>();
        // Stretch mode lengthens each particle by velocityScale times speed, about 2.6 units at
        // 32.
        r.renderMode = ParticleSystemRenderMode.Stretch;
        r.velocityScale = 0.08f;
        r.lengthScale = 1;
        r.material = new Material(Shader.Find("Sprites/Default"));
        streaks.Play();
    }
}
