/*
 * Provides player helpers, procedural effects and a darkness overlay for round modifiers. Players
 * gathers the non-null controllers and filters out dead ones. Fx builds colliderless quads,
 * materials and generated audio clips, and reads the camera's view extents. Darkness holds static
 * state between Start and Stop: each Tick moves a quad over the camera view and adds up light from
 * living players, pickups, registered bullets and timed flares into a 192x108 buffer. It then
 * writes that buffer as alpha-darkened texels to a texture. Two Harmony patches feed it: new
 * projectiles are registered as bullets, and each shot adds a short muzzle flare.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using InControl;
using Object = UnityEngine.Object;

namespace RoundModifiers
{
    internal static class Players
    {
        /// <summary>
        /// Builds a new list on each call, so callers may change it freely. The list is empty when
        /// no ControllerHandler instance exists.
        /// </summary>
        public static List<Controller> List()
        {
            List<Controller> all = new List<Controller>();
            ControllerHandler h = ControllerHandler.Instance;
            if (h != null)
            {
                foreach (Controller c in h.players)
                {
                    if (c != null)
                    {
                        all.Add(c);
                    }
                }
            }
            return all;
        }

        public static List<Controller> Alive()
        {
            List<Controller> all = List();
            all.RemoveAll(delegate (Controller c) { return !IsAlive(c); });
            return all;
        }

        /// <summary>
        /// A null controller counts as dead, but a controller with no CharacterInformation counts
        /// as alive.
        /// </summary>
        public static bool IsAlive(Controller c)
        {
            if (c == null)
            {
                return false;
            }
            CharacterInformation info = c.GetComponent<CharacterInformation>();
            return info == null || !info.isDead;
        }

        public static Transform Torso(Controller c)
        {
            Torso t = c != null ? c.GetComponentInChildren<Torso>() : null;
            return t != null ? t.transform : null;
        }

        public static Transform Head(Controller c)
        {
            Head h = c != null ? c.GetComponentInChildren<Head>() : null;
            return h != null ? h.transform : null;
        }

        /// <summary>
        /// Does nothing in network matches or on players who are already dead. Otherwise it deals
        /// 1000 punch damage at the given point, with an upward direction.
        /// </summary>
        public static void Kill(Controller c, Vector3 at)
        {
            if (MatchmakingHandler.IsNetworkMatch || !IsAlive(c))
            {
                return;
            }
            HealthHandler h = c.GetComponent<HealthHandler>();
            if (h != null)
            {
                h.TakeDamage(1000f, null, DamageType.Punch, false, at, Vector3.up);
            }
        }

        /// <summary>
        /// VelocityChange ignores mass, so every non-kinematic limb gets the same change in speed
        /// and the ragdoll moves as one piece.
        /// </summary>
        public static void Launch(Controller c, Vector3 velocityChange)
        {
            if (c == null)
            {
                return;
            }
            Rigidbody[] bodies = c.GetComponentsInChildren<Rigidbody>();
            foreach (Rigidbody rb in bodies)
            {
                if (!rb.isKinematic)
                {
                    rb.AddForce(velocityChange, ForceMode.VelocityChange);
                    DragHandler drag = rb.GetComponent<DragHandler>();
                    if (drag != null)
                    {
                        drag.setDragNow(0.5f);
                    }
                }
            }
        }
    }

    internal static class Fx
    {
        /// <summary>
        /// Looked up once and cached. Every material made afterwards reuses it.
        /// </summary>
        private static Shader sprite;

        /// <summary>
        /// Each call makes a new Material, so the caller owns it and must destroy it.
        /// </summary>
        public static Material Mat(Color c)
        {
            if (sprite == null)
            {
                sprite = Shader.Find("Sprites/Default");
            }
            return new Material(sprite) { color = c };
        }

        /// <summary>
        /// The collider is removed so the quad never takes part in physics. Its position is set in
        /// world space after parenting, with shadows off.
        /// </summary>
        public static GameObject Quad(Transform parent, string name, Vector3 pos, Vector2 size, Color c)
        {
            GameObject q = GameObject.CreatePrimitive(PrimitiveType.Quad);
            q.name = name;
            UnityEngine.Object.Destroy(q.GetComponent<Collider>());
            q.transform.SetParent(parent, false);
            q.transform.position = pos;
            q.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            q.transform.localScale = new Vector3(size.x, size.y, 1f);
            MeshRenderer mr = q.GetComponent<MeshRenderer>();
            mr.material = Mat(c);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return q;
        }

        public static void SetColor(GameObject q, Color c)
        {
            if (q != null)
            {
                // Reading .material gives this renderer its own copy, so other quads keep their
                // colour.
                q.GetComponent<Renderer>().material.color = c;
            }
        }

        /// <summary>
        /// Sample rate shared by every generated clip. All clips are mono.
        /// </summary>
        public const int Rate = 22050;

        /// <summary>
        /// The source is 2D. When the GameManager has an AudioSource, the new source uses the same
        /// mixer group.
        /// </summary>
        public static AudioSource Source(GameObject host)
        {
            AudioSource s = host.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 0f;
            GameManager gm = GameManager.Instance;
            AudioSource shared = gm != null ? gm.GetComponent<AudioSource>() : null;
            if (shared != null)
            {
                s.outputAudioMixerGroup = shared.outputAudioMixerGroup;
            }
            return s;
        }

        /// <summary>
        /// The clip length in samples equals the length of the data array. The clip has one channel
        /// and is not streamed.
        /// </summary>
        public static AudioClip Clip(string name, float[] data)
        {
            AudioClip clip = AudioClip.Create(name, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        // Crossfades the tail into the head so the loop has no seam.
        public static AudioClip Loop(string name, float[] d, int fade)
        {
            // The output is fade samples shorter than the input. For example, with 1000 samples
            // and fade 100, n is 900 and o[0] = d[900] at t = 0. The output then ends on d[899],
            // which runs straight into d[900], so the loop point is continuous. The fade must not
            // exceed half of d.Length, or the crossfade loop indexes o past n.
            int n = d.Length - fade;
            float[] o = new float[n];
            for (int i = 0; i < n; i++)
            {
                o[i] = d[i];
            }
            for (int i = 0; i < fade; i++)
            {
                float t = (float)i / fade;
                o[i] = d[i] * t + d[n + i] * (1f - t);
            }
            return Clip(name, o);
        }

        public static AudioClip Boom(string name, int seed, float length, float low)
        {
            // For example, a length of 1.5 gives 33075 samples. The fixed seed makes the same
            // noise, and so the same clip, on every run.
            int n = (int)(Rate * length);
            float[] d = new float[n];
            System.Random rnd = new System.Random(seed);
            float lp = 0f;
            float lp2 = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / Rate;
                float noise = (float)rnd.NextDouble() * 2f - 1f;
                // Two one-pole low-pass filters in series. The first uses the caller's low
                // coefficient and the second uses a fixed 0.15, which leaves only the rumble.
                lp += (noise - lp) * low;
                lp2 += (lp - lp2) * 0.15f;
                // A sine whose frequency term falls from 55 as t grows, decaying as e^(-6t).
                float thump = Mathf.Sin(2f * Mathf.PI * (55f - 25f * t) * t) * Mathf.Exp(-t * 6f);
                // Raw noise for the first 0.08 seconds only, decaying fast, as the attack.
                float crack = t < 0.08f ? noise * Mathf.Exp(-t * 40f) : 0f;
                d[i] = Mathf.Clamp(thump * 0.7f + lp2 * 5f * Mathf.Exp(-t * 3f) + crack * 0.6f, -1f, 1f);
            }
            return Clip(name, d);
        }

        /// <summary>
        /// Without a camera, falls back to the origin with halfH 12 and aspect 1.78. A perspective
        /// camera also gets halfH 12. The return value tells whether a camera was found.
        /// </summary>
        public static bool View(out Vector3 centre, out float halfH, out float halfW)
        {
            Camera cam = Camera.main;
            centre = cam != null ? cam.transform.position : Vector3.zero;
            halfH = cam != null && cam.orthographic ? cam.orthographicSize : 12f;
            halfW = halfH * (cam != null ? cam.aspect : 1.78f);
            return cam != null;
        }

        public static void Shake(Vector3 dir)
        {
            ScreenshakeHandler s = ScreenshakeHandler.Instance;
            if (s != null)
            {
                s.AddShake(dir);
            }
        }
    }

    internal static class Darkness
    {
        /// <summary>
        /// Until is the absolute Time.time at which the flare ends. Length is its full duration,
        /// used to work out the fraction left.
        /// </summary>
        private sealed class Flare
        {
            public Vector3 At;
            public float Radius;
            public float Until;
            public float Length;
            public Transform Follow;
        }
        /// <summary>
        /// Holds at most 41 entries, because Flash drops the oldest once the count passes 40 and
        /// then adds.
        /// </summary>
        private static readonly List<Flare> flares = new List<Flare>();
        /// <summary>
        /// Capped at 120 by Bullet. Destroyed or inactive entries are pruned in Tick.
        /// </summary>
        private static readonly List<Transform> bullets = new List<Transform>();
        private static WeaponPickUp[] pickups = new WeaponPickUp[0];
        /// <summary>
        /// The buffer resolution is 192x108, the same 16:9 ratio as the 1.78 fallback aspect.
        /// </summary>
        private const int W = 192;
        private const int H = 108;
        /// <summary>
        /// The quad is drawn 10% larger than the view so its edges never show. Add divides viewport
        /// offsets by this value to match.
        /// </summary>
        private const float Margin = 1.1f;
        /// <summary>
        /// Maximum alpha of a fully unlit texel.
        /// </summary>
        private const float Dark = 0.93f;

        private static bool on;
        private static GameObject quad;
        private static Texture2D tex;
        /// <summary>
        /// The output texels, the summed light and the colour-weighted sums per channel. Each holds
        /// W*H entries, allocated once in Build.
        /// </summary>
        private static Color32[] px;
        private static float[] light;
        private static float[] tr;
        private static float[] tg;
        private static float[] tb;
        /// <summary>
        /// Unscaled time after which the pickup list is scanned again.
        /// </summary>
        private static float pickupsAt;

        public static bool On { get { return on; } }

        /// <summary>
        /// Clears leftover lights from any earlier run before building the quad.
        /// </summary>
        public static void Start()
        {
            on = true;
            flares.Clear();
            bullets.Clear();
            pickupsAt = 0f;
            Build();
        }

        /// <summary>
        /// Destroys the material instance and the quad. The texture and buffers are kept and reused
        /// by the next Start.
        /// </summary>
        public static void Stop()
        {
            on = false;
            flares.Clear();
            bullets.Clear();
            pickups = new WeaponPickUp[0];
            if (quad != null)
            {
                Object.Destroy(quad.GetComponent<Renderer>().sharedMaterial);
                Object.Destroy(quad);
            }
            quad = null;
        }

        /// <summary>
        /// Ignored while the overlay is off.
        /// </summary>
        public static void Flash(Vector3 at, float radius, float seconds)
        {
            if (!on)
            {
                return;
            }
            if (flares.Count > 40)
            {
                flares.RemoveAt(0);
            }
            float now = Time.time;
            flares.Add(new Flare { At = at, Radius = radius, Until = now + seconds, Length = seconds });
        }

        public static void Bullet(Transform t)
        {
            if (on && t != null && bullets.Count < 120)
            {
                bullets.Add(t);
            }
        }

        public static void Tick()
        {
            if (!on)
            {
                return;
            }
            // Rebuilds the quad if it has been destroyed while the overlay is on.
            if (quad == null)
            {
                Build();
            }
            Camera cam = Camera.main;
            if (cam == null)
            {
                return;
            }
            Vector3 centre;
            float halfH;
            float halfW;
            Fx.View(out centre, out halfH, out halfW);
            // The quad sits 3 units along +x from the camera and is scaled to the view times
            // Margin.
            quad.transform.position = new Vector3(centre.x + 3f, centre.y, centre.z);
            quad.transform.localScale = new Vector3(halfW * 2f * Margin, halfH * 2f * Margin, 1f);

            // The buffers are summed from zero every frame, so nothing carries over between
            // frames.
            Array.Clear(light, 0, light.Length);
            Array.Clear(tr, 0, tr.Length);
            Array.Clear(tg, 0, tg.Length);
            Array.Clear(tb, 0, tb.Length);
            // Texels per world unit, used for both axes. With halfW 21.36 (12 x 1.78), 192 / 46.99
            // gives about 4.09.
            float unit = W / (halfW * 2f * Margin);

            List<Controller> alive = Players.Alive();
            foreach (Controller c in alive)
            {
                Transform torso = Players.Torso(c);
                // The player ID offsets the phase, so players pulse out of step. Radius swings 4.2
                // ±6% and strength 0.92 ±0.08.
                float wob = Mathf.Sin(Time.unscaledTime * 2.2f + c.playerID * 1.7f);
                if (torso != null)
                {
                    Add(cam, torso.position + Vector3.up * 0.3f, 4.2f * (1f + 0.06f * wob), 0.92f + 0.08f * wob, SFQoL.Ui.PlayerColor(c), unit);
                }
            }
            // FindObjectsOfType scans the whole scene, so the cached array is refreshed only every
            // half second.
            if (Time.unscaledTime > pickupsAt)
            {
                pickupsAt = Time.unscaledTime + 0.5f;
                pickups = Object.FindObjectsOfType<WeaponPickUp>();
            }
            foreach (WeaponPickUp p in pickups)
            {
                if (p != null && p.gameObject.activeInHierarchy)
                {
                    Add(cam, p.transform.position, 1.6f, 0.6f, new Color(1f, 0.9f, 0.6f), unit);
                }
            }
            // Runs backwards so RemoveAt never skips an entry.
            for (int i = bullets.Count - 1; i >= 0; i--)
            {
                Transform b = bullets[i];
                if (b == null || !b.gameObject.activeInHierarchy)
                {
                    bullets.RemoveAt(i);
                    continue;
                }
                Add(cam, b.position, 1.5f, 0.85f, new Color(1f, 0.85f, 0.5f), unit);
            }
            float now = Time.time;
            for (int i = flares.Count - 1; i >= 0; i--)
            {
                Flare f = flares[i];
                // left falls from 1 to 0. The radius shrinks to 60%, and strength stays capped at
                // 1.2 until left drops below 0.75. For example, halfway through a 0.14 s flash,
                // left is 0.5, giving 0.8 x radius and strength 0.8.
                float left = (f.Until - now) / f.Length;
                if (left <= 0f)
                {
                    flares.RemoveAt(i);
                    continue;
                }
                Add(cam, f.At, f.Radius * (0.6f + 0.4f * left), Mathf.Min(1.2f, left * 1.6f), new Color(1f, 0.8f, 0.45f), unit);
            }

            for (int i = 0; i < px.Length; i++)
            {
                // Light at or above 1 gives alpha 0, so the spot is fully clear. Zero light gives
                // alpha 0.93.
                float l = Mathf.Clamp01(light[i]);
                float dark = Dark * (1f - l);
                // Half-lit spots carry the light's colour.
                float gain = l * (1f - l) * 1.6f;
                float blackish = 0.02f;
                float r = Mathf.Clamp01(blackish + tr[i] * gain);
                float g = Mathf.Clamp01(blackish + tg[i] * gain);
                float b = Mathf.Clamp01(0.05f + tb[i] * gain);
                px[i] = new Color32((byte)(r * 255f), (byte)(g * 255f), (byte)(b * 255f), (byte)(dark * 255f));
            }
            // Uploaded without mipmaps, since the texture has none.
            tex.SetPixels32(px);
            tex.Apply(false);
        }

        /// <summary>
        /// Converts a world point to texel coordinates, removing the Margin scale. Viewport x 0.5
        /// maps to texel 96, and viewport 0 maps to about 8.7. Circles wholly outside the buffer
        /// are skipped.
        /// </summary>
        private static void Add(Camera cam, Vector3 world, float radius, float strength, Color col, float unit)
        {
            Vector3 v = cam.WorldToViewportPoint(world);
            float fx = ((v.x - 0.5f) / Margin + 0.5f) * W;
            float fy = ((v.y - 0.5f) / Margin + 0.5f) * H;
            float rr = radius * unit;
            if (fx < -rr || fy < -rr || fx > W + rr || fy > H + rr)
            {
                return;
            }
            // Limits the loop to the circle's bounding box, clamped to the buffer.
            int x0 = Mathf.Max(0, (int)(fx - rr));
            int x1 = Mathf.Min(W - 1, (int)(fx + rr) + 1);
            int y0 = Mathf.Max(0, (int)(fy - rr));
            int y1 = Mathf.Min(H - 1, (int)(fy + rr) + 1);
            float inv = 1f / (rr * rr);
            for (int y = y0; y <= y1; y++)
            {
                // Measures from the texel centre, hence the +0.5.
                float dy = y + 0.5f - fy;
                int row = y * W;
                for (int x = x0; x <= x1; x++)
                {
                    float dx = x + 0.5f - fx;
                    // q is the squared distance divided by the squared radius. Falloff is (1-q)^2
                    // x strength, so half the radius (q = 0.25) gives 0.5625 x strength.
                    float q = (dx * dx + dy * dy) * inv;
                    if (q >= 1f)
                    {
                        continue;
                    }
                    float falloff = 1f - q;
                    falloff = falloff * falloff * strength;
                    int i = row + x;
                    light[i] += falloff;
                    tr[i] += col.r * falloff;
                    tg[i] += col.g * falloff;
                    tb[i] += col.b * falloff;
                }
            }
        }

        /// <summary>
        /// The texture and buffers are made only once. A new quad is made on every call.
        /// </summary>
        private static void Build()
        {
            if (tex == null)
            {
                tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                tex.name = "RoundModifiersDark";
                px = new Color32[W * H];
                light = new float[W * H];
                tr = new float[W * H];
                tg = new float[W * H];
                tb = new float[W * H];
            }
            quad = Fx.Quad(null, "RoundModifiersDarkness", Vector3.zero, Vector2.one, Color.white);
            // Reading .material creates an instance, which Stop later destroys through
            // sharedMaterial. Queue 3500 draws after the default transparent queue at 3000.
            Material m = quad.GetComponent<Renderer>().material;
            m.mainTexture = tex;
            m.renderQueue = 3500;
        }
    }

    /// <summary>
    /// Does nothing when Director.Current is empty. Otherwise it registers the projectile for
    /// darkness and arms ricochet when that modifier is active.
    /// </summary>
    [HarmonyPatch(typeof(ProjectileCollision), "Start")]
    internal static class BulletStartPatch
    {
        private static void Prefix(ProjectileCollision __instance)
        {
            if (Director.Current.Count == 0)
            {
                return;
            }
            if (Darkness.On)
            {
                Darkness.Bullet(__instance.transform);
            }
            if (Director.Has(Modifier.Ricochet))
            {
                Ricochet.Arm(__instance);
            }
        }
    }

    /// <summary>
    /// Each shot adds a flare of radius 6 lasting 0.14 seconds at the weapon.
    /// </summary>
    [HarmonyPatch(typeof(Weapon), "ActuallyShoot")]
    internal static class MuzzlePatch
    {
        private static void Postfix(Weapon __instance)
        {
            if (Darkness.On && __instance != null)
            {
                Darkness.Flash(__instance.transform.position, 6f, 0.14f);
            }
        }
    }
}
