/*
 * Runs a storm effect as static state: Start seeds a random wind and the lightning timers and
 * builds the scene and overlay objects, and Stop removes them. Blow samples a position-dependent
 * wind field and pushes fighter bodies and other loose rigidbodies with it. Tick slants the rain,
 * fades the screen flash and edge glow, and moves lightning through its stages: Warn queues a
 * marked strike in the strikes list, and Tick fires Hit once it is due. The on flag gates Blow,
 * Tick and delayed thunder. Sounds are generated once and may later be swapped for ogg files
 * loaded by a coroutine.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace RoundModifiers
{
    // "Hurricane": while it's on, a wind pushes fighters and props sideways, and every
    // few seconds it turns and blows the other way. Lightning strikes now and then,
    // with a warning marker on the spot before it hits.
    //
    // The wind is one field, computed from the position: a steady wind (direction +
    // strength, both drifting, with a sign that flips) plus a vortex - a smooth rotating
    // push. Everything is sampled from Perlin noise, so gusts build and ease instead of
    // jumping.
    //
    // It pushes the fighters' non-kinematic bodies, and every other non-kinematic
    // rigidbody a little less.
    static class Storm
    {
        /// <summary>
        /// Gates Blow, Tick and any pending Rumble, so nothing keeps running after Stop.
        /// </summary>
        static bool on;
        /// <summary>
        /// Per-round offset into the Perlin noise, 0 to 100, so each round gets a different wind
        /// pattern.
        /// </summary>
        static float seed;
        /// <summary>
        /// Unscaled time at which Tick places the next warning marker.
        /// </summary>
        static float nextStrike;
        /// <summary>
        /// Unscaled time of the next ambient brightening with delayed thunder.
        /// </summary>
        static float nextFlash;
        /// <summary>
        /// Alpha of the full-screen white flash; Tick lowers it toward 0 at 2.2 per second.
        /// </summary>
        static float flashLevel;
        /// <summary>
        /// Wind sampled at the camera in Tick; it sets the rain slant and the splash drift.
        /// </summary>
        static Vector2 wind;

        static GameObject root;
        static ParticleSystem rain;
        static Canvas canvas;
        static Image tint, flash;
        static AudioSource rainSrc, thunderSrc;
        static LineRenderer bolt, boltGlow;
        static ParticleSystem splash;
        static Texture2D edgeTex;
        /// <summary>
        /// Gradient strips on the overlay, indexed left, right, bottom, top; DrawBolt lights all
        /// four together.
        /// </summary>
        static readonly RawImage[] edges = new RawImage[4];
        /// <summary>
        /// 0 to 1. DrawBolt sets it to 1, and Tick fades it and uses its square for alpha.
        /// </summary>
        static float edgeLevel;
        /// <summary>
        /// Unscaled time of the next rescan of the props cache.
        /// </summary>
        static float propsAt;
        // Sounds: rain*.ogg and thunder*.ogg from the "Hurricane" config folder, with the
        // generated ones used when there are none.
        const float StrikeWarn = 1.1f, StrikeRadius = 3.2f, StrikeDamage = 30f, StrikeKick = 13f, MaxPush = 75f;
        /// <summary>
        /// reverseAt runs on Time.time. sign is always ±1 and multiplies both the steady wind and
        /// the vortex, so flipping it reverses the whole field.
        /// </summary>
        static float reverseAt, sign = 1f;
        /// <summary>
        /// Starts at -1 so the bolt and glow visibility tests in Tick come out false before the
        /// first strike.
        /// </summary>
        static float boltUntil = -1f;
        static AudioClip rainClip;
        /// <summary>
        /// Play picks one clip at random; an empty list plays nothing.
        /// </summary>
        static readonly List<AudioClip> thunderClips = new List<AudioClip>();
        /// <summary>
        /// Cache of non-kinematic rigidbodies that are not under a Controller root. Blow rebuilds
        /// it every half second.
        /// </summary>
        static readonly List<Rigidbody> props = new List<Rigidbody>();

        // ---- sounds ----
        static bool soundsLoaded;
        /// <summary>
        /// Runs once per session. If Plugin.Instance is missing it returns before setting
        /// soundsLoaded, so a later call tries again. The generated clips are in place at once, and
        /// the coroutine may swap them out later. The rain source takes rainClip only when Build
        /// creates it, so an override is heard from the next Build that creates root.
        /// </summary>
        public static void LoadSounds()
        {
            if (soundsLoaded || Plugin.Instance == null) return;
            soundsLoaded = true;
            rainClip = MakeRain();
            thunderClips.Add(MakeThunder(1));
            thunderClips.Add(MakeThunder(2));
            Plugin.Instance.StartCoroutine(LoadOverrides());
        }

        // Files in the config folder replace the generated sounds: a rain* file the rain,
        // the thunder* files all of the thunder.
        static IEnumerator LoadOverrides()
        {
            // Looks in ConfigPath/RoundModifiers/Hurricane. If that folder is missing, the
            // generated sounds stay.
            string dir = System.IO.Path.Combine(System.IO.Path.Combine(Paths.ConfigPath, "RoundModifiers"), "Hurricane");
            if (!System.IO.Directory.Exists(dir)) yield break;
            // Thunder files are collected here first, so the generated pair is replaced only if at
            // least one file loads.
            var thunder = new List<AudioClip>();
            foreach (string file in System.IO.Directory.GetFiles(dir, "*.ogg"))
            {
                // Builds a file URL with forward slashes and loads it through WWW, one file at a
                // time.
                using (WWW www = new WWW("file:///" + file.Replace('\\', '/')))
                {
                    yield return www;
                    // A file that fails to load is skipped and the rest continue.
                    if (!string.IsNullOrEmpty(www.error)) continue;
                    AudioClip clip = www.GetAudioClip(false, false, AudioType.OGGVORBIS);
                    while (clip.loadState == AudioDataLoadState.Loading) yield return null;
                    // A clip that fails to decode is skipped as well.
                    if (clip.loadState != AudioDataLoadState.Loaded) continue;
                    // The prefix match ignores case. With several rain files, the last one in
                    // GetFiles order wins. Files matching neither prefix are ignored.
                    string name = System.IO.Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
                    if (name.StartsWith("rain")) rainClip = clip;
                    else if (name.StartsWith("thunder")) thunder.Add(clip);
                }
            }
            // Replaces the whole thunder list, not one clip at a time.
            if (thunder.Count > 0) { thunderClips.Clear(); thunderClips.AddRange(thunder); }
            Plugin.Log.LogInfo("Hurricane: sounds from " + dir + ".");
        }

        /// <summary>
        /// LoadSounds runs before Build so that rainClip exists when the rain source is created.
        /// The wind starts in a random direction and first flips 4 to 9 seconds in. The first flash
        /// comes after 1.5 to 3 seconds and the first strike after 3.5 to 5, both in unscaled time.
        /// </summary>
        public static void Start()
        {
            LoadSounds();
            on = true;
            seed = Random.Range(0f, 100f);
            sign = Random.value < 0.5f ? -1f : 1f;
            reverseAt = Time.time + Random.Range(4f, 9f);
            nextStrike = Time.unscaledTime + Random.Range(3.5f, 5f);
            nextFlash = Time.unscaledTime + Random.Range(1.5f, 3f);
            Build();
        }

        /// <summary>
        /// Markers go through Unmark so their materials are freed too. Destroying root also removes
        /// the rain, bolt, splash, audio sources and any marker objects. The canvas is a separate
        /// object and is destroyed on its own. edgeTex is kept for the next Build.
        /// </summary>
        public static void Stop()
        {
            on = false;
            for (int i = 0; i < strikes.Count; i++) if (strikes[i].Glow != null) Unmark(strikes[i].Glow);
            strikes.Clear();
            props.Clear();
            if (root != null) Object.Destroy(root);
            if (canvas != null) Object.Destroy(canvas.gameObject);
            root = null; canvas = null; rain = null; bolt = null; boltGlow = null; splash = null; edgeLevel = 0f;
        }

        // The wind at (y=height up, z=depth): a drifting steady component and a vortex
        // around a moving spot.
        static Vector2 WindAt(float y, float z, float t)
        {
            // Perlin output near 0 to 1 is scaled to an angle of 0 to 4π, so the steady wind can
            // turn through two full circles as it drifts.
            float a = Mathf.PerlinNoise(t * 0.13f, seed) * Mathf.PI * 4f;
            // Strength ranges from 14 to 48.
            float strength = 14f + 34f * Mathf.PerlinNoise(t * 0.4f, seed + 7f);
            // The returned x is world height and y is world depth; the vertical part is scaled by
            // 0.45. For example, a = 0 gives (0, strength·sign), a purely sideways wind.
            Vector2 steady = new Vector2(Mathf.Sin(a) * 0.45f, Mathf.Cos(a)) * strength * sign;
            // A vortex, walking up and down and across the stage.
            Vector2 centre = new Vector2(-2f + 5f * Mathf.Sin(t * 0.23f + seed), 13f * Mathf.Sin(t * 0.17f + seed * 0.5f));
            // Offset from the vortex centre, which swings about 5 units in height around -2 and 13
            // units in depth.
            Vector2 r = new Vector2(y, z) - centre;
            float d = r.magnitude;
            // Vortex strength is 4 to 40 and falls with distance: at d = 9 it is halved, and at d
            // = 27 it is a quarter.
            float vortex = (22f + 18f * Mathf.Sin(t * 0.5f + seed)) * sign / (1f + d / 9f);
            // (-r.y, r.x)/d is the unit tangent around the centre. Within 0.01 of the centre the
            // spin is dropped to avoid dividing by nearly zero.
            Vector2 spin = d > 0.01f ? new Vector2(-r.y, r.x) / d * vortex : Vector2.zero;
            Vector2 v = steady + spin;
            // Vertical push is held to -22 to 30 before the overall cap. For example, (40, 50)
            // becomes (30, 50), magnitude about 58.3, which is under 75 and kept.
            v.x = Mathf.Clamp(v.x, -22f, 30f);
            return Vector2.ClampMagnitude(v, MaxPush);
        }

        /// <summary>
        /// Uses scaled Time.time for both the reversal timer and the wind sample, unlike the
        /// lightning.
        /// </summary>
        public static void Blow()
        {
            if (!on || !GameManager.inFight) return;
            float now = Time.time;
            if (now >= reverseAt)
            {
                sign = -sign;
                reverseAt = now + Random.Range(4f, 9f);
            }

            // Each fighter body samples the wind at its own position. ForceMode.Acceleration
            // ignores mass, so light and heavy limbs drift alike. World x is never pushed.
            ControllerHandler ch = ControllerHandler.Instance;
            if (ch != null)
            {
                for (int i = 0; i < ch.players.Length; i++)
                {
                    Controller con = ch.players[i];
                    if (con == null) continue;
                    Rigidbody[] bodies = con.GetComponentsInChildren<Rigidbody>();
                    for (int b = 0; b < bodies.Length; b++)
                    {
                        Rigidbody rb = bodies[b];
                        if (rb.isKinematic) continue;
                        Vector3 p = rb.position;
                        Vector2 w = WindAt(p.y, p.z, now);
                        rb.AddForce(new Vector3(0f, w.x, w.y), ForceMode.Acceleration);
                    }
                }
            }

            // Finding every rigidbody in the scene is limited to twice a second of real time, and
            // the cached list is reused between scans.
            if (Time.unscaledTime > propsAt)
            {
                propsAt = Time.unscaledTime + 0.5f;
                props.Clear();
                Rigidbody[] all = Object.FindObjectsOfType<Rigidbody>();
                for (int i = 0; i < all.Length; i++)
                {
                    Rigidbody rb = all[i];
                    if (rb == null || rb.isKinematic) continue;
                    // Bodies under a Controller root were already pushed at full strength above,
                    // so they are left out here.
                    if (rb.transform.root.GetComponent<Controller>() != null) continue;
                    props.Add(rb);
                }
            }
            for (int i = 0; i < props.Count; i++)
            {
                Rigidbody rb = props[i];
                // Checked again because cached bodies may be destroyed or made kinematic between
                // rescans.
                if (rb == null || rb.isKinematic) continue;
                Vector3 p = rb.worldCenterOfMass;
                // Props get 60% of the wind, sampled at their centre of mass.
                Vector2 w = WindAt(p.y, p.z, now) * 0.6f;
                rb.AddForce(new Vector3(0f, w.x, w.y), ForceMode.Acceleration);
            }
        }

        /// <summary>
        /// Uses Time.deltaTime for the splash chance, so it is expected to run once per frame.
        /// </summary>
        public static void Tick()
        {
            if (!on) return;
            // Rebuilds the scene objects or overlay if either has been destroyed while the storm
            // is on.
            if (root == null || canvas == null) Build();

            Camera cam = Camera.main;
            float now = Time.time;
            Vector3 cp = cam != null ? cam.transform.position : Vector3.zero;
            wind = WindAt(cp.y, cp.z, now);

            // half is the view's half-height: the orthographic size, or 12 without an orthographic
            // camera. The aspect falls back to 1.78.
            float half = cam != null && cam.orthographic ? cam.orthographicSize : 12f;
            float halfWide = half * (cam != null ? cam.aspect : 1.78f);

            // Rain that slants with the wind.
            if (rain != null)
            {
                // The emitter sits 3 units above the top of the view and is shifted 0.4·wind.y
                // upwind, so slanted drops still cover the screen.
                rain.transform.position = new Vector3(-1.5f, cp.y + half + 3f, cp.z - wind.y * 0.4f);
                ParticleSystem.ShapeModule shape = rain.shape;
                // The box spans 2.6 times the half-width, so it is wider than the view.
                shape.box = new Vector3(0.5f, 1f, halfWide * 2.6f);
                ParticleSystem.VelocityOverLifetimeModule v = rain.velocityOverLifetime;
                // Downward wind speeds the fall by 30% of itself, and upward wind is ignored. For
                // example, wind.x = -20 gives -36.
                v.y = new ParticleSystem.MinMaxCurve(-30f + Mathf.Min(0f, wind.x) * 0.3f);
                v.z = new ParticleSystem.MinMaxCurve(wind.y * 0.55f);
                ParticleSystem.EmissionModule em = rain.emission;
                // Rain density follows view width, clamped to 120 to 260. For example, half 12 at
                // aspect 1.78 gives about 21.4·9 ≈ 192 drops per second.
                em.rateOverTime = Mathf.Clamp(halfWide * 9f, 120f, 260f);
            }

            // Lightning only while fighting and not paused.
            bool show = GameManager.inFight && !PauseManager.isPaused;
            // Lightning timers run on unscaled time, so they are not slowed by the time scale.
            float real = Time.unscaledTime;

            // A brightening: the scene flashes, and thunder rumbles a moment later.
            if (show && real >= nextFlash)
            {
                // Max keeps a brightening from dimming a flash that is already running. The
                // thunder follows 0.4 to 1.4 seconds later.
                nextFlash = real + Random.Range(4f, 9f);
                flashLevel = Mathf.Max(flashLevel, Random.Range(0.18f, 0.32f));
                Plugin.Instance.StartCoroutine(Rumble(Random.Range(0.4f, 1.4f), Random.Range(0.35f, 0.6f), Random.Range(0.75f, 0.95f)));
            }
            // A strike needs a camera, because PickSpot and the marker size come from the view.
            if (show && real >= nextStrike && cam != null)
            {
                nextStrike = real + Random.Range(3.5f, 6.5f);
                Warn(PickSpot(cp, half, halfWide));
            }
            // Runs backwards because due strikes are removed while iterating.
            for (int i = strikes.Count - 1; i >= 0; i--)
            {
                Strike s = strikes[i];
                if (s.Glow != null)
                {
                    // The warning marker pulses faster as the bolt comes.
                    float warned = 1f - (s.When - real) / StrikeWarn;
                    float pulse = 0.5f + 0.5f * Mathf.Abs(Mathf.Sin(real * (8f + 14f * warned)));
                    Renderer[] rs = s.Glow.GetComponentsInChildren<Renderer>();
                    // The first renderer is held at 30% and the others at 90%. Reading .material
                    // gives each quad its own instance, and Unmark later destroys it.
                    for (int r = 0; r < rs.Length; r++) rs[r].material.color = new Color(0.8f, 0.92f, 1f, pulse * (0.45f + 0.55f * warned) * (r == 0 ? 0.3f : 0.9f));
                }
                // Strikes not yet due keep pulsing. Due ones hit, lose their marker and are
                // removed.
                if (real < s.When) continue;
                Hit(s.At, cp, half);
                if (s.Glow != null) Unmark(s.Glow);
                strikes.RemoveAt(i);
            }

            // At 2.2 per second, the 0.6 flash from Hit is gone in about 0.27 seconds.
            flashLevel = Mathf.MoveTowards(flashLevel, 0f, Time.unscaledDeltaTime * 2.2f);
            if (flash != null) flash.color = new Color(0.92f, 0.95f, 1f, flashLevel);
            // The bolt lasts 0.24 seconds: it shows for 0.12, hides for 0.06, then shows for the
            // last 0.06, which makes it flicker.
            if (bolt != null) bolt.enabled = real < boltUntil && (real > boltUntil - 0.06f || real < boltUntil - 0.12f);
            if (boltGlow != null)
            {
                // The glow starts at full strength when the bolt is drawn and fades out over 0.3
                // seconds, ending 0.06 after the bolt.
                float gl = Mathf.Clamp01((boltUntil + 0.06f - real) / 0.3f);
                boltGlow.enabled = gl > 0f;
                if (gl > 0f) { Color gc = new Color(0.55f, 0.75f, 1f, 0.35f * gl); boltGlow.startColor = gc; boltGlow.endColor = gc; }
            }
            edgeLevel = Mathf.MoveTowards(edgeLevel, 0f, Time.unscaledDeltaTime * 3.5f);
            // Alpha uses the square of edgeLevel, so the edges dim faster than they would
            // linearly.
            for (int e = 0; e < 4; e++) if (edges[e] != null) edges[e].color = new Color(0.85f, 0.92f, 1f, 0.55f * edgeLevel * edgeLevel);

            // Rain hits the ground: a few tiny flashes where it lands.
            if (splash != null && show && cam != null && Random.value < 25f * Time.deltaTime)
            {
                float z = cp.z + Random.Range(-halfWide, halfWide);
                RaycastHit hit;
                if (Physics.Raycast(new Vector3(0f, cp.y + half + 1f, z), Vector3.down, out hit, half * 2.5f, -3841, QueryTriggerInteraction.Ignore))
                {
                    // The upper bound is exclusive, so each burst has 2 or 3 drops.
                    int n = Random.Range(2, 4);
                    for (int i = 0; i < n; i++)
                    {
                        ParticleSystem.EmitParams ep = new ParticleSystem.EmitParams();
                        // Placed just above the hit point and in front in x, with the system's
                        // shape ignored.
                        ep.position = new Vector3(-1.4f, hit.point.y + 0.05f, z);
                        ep.velocity = new Vector3(0f, Random.Range(2f, 4.5f), Random.Range(-2.5f, 2.5f) + wind.y * 0.1f);
                        ep.startColor = new Color(0.82f, 0.9f, 1f, 0.6f);
                        ep.startSize = Random.Range(0.06f, 0.11f);
                        ep.startLifetime = Random.Range(0.25f, 0.4f);
                        ep.applyShapeToPosition = false;
                        splash.Emit(ep, 1);
                    }
                }
            }

            // The rain is quieter while paused.
            if (rainSrc != null) rainSrc.volume = PauseManager.isPaused ? 0.12f : 0.35f;
        }

        // ---- lightning ----
        sealed class Strike { public Vector3 At; public float When; public GameObject Glow; }
        static readonly List<Strike> strikes = new List<Strike>();

        // Somewhere across the stage, not too close to the edge; sometimes near a
        // living fighter.
        static Vector3 PickSpot(Vector3 cp, float half, float halfWide)
        {
            // The default spot stays within 85% of the half-width of the camera.
            float z = cp.z + Random.Range(-halfWide * 0.85f, halfWide * 0.85f);
            ControllerHandler ch = ControllerHandler.Instance;
            // With a 60% chance, the spot moves to within 4 units of a randomly chosen living
            // fighter's torso.
            if (ch != null && Random.value < 0.6f)
            {
                List<Controller> live = new List<Controller>();
                foreach (Controller c in ch.players) if (c != null && !Dead(c)) live.Add(c);
                if (live.Count > 0)
                {
                    Torso t = live[Random.Range(0, live.Count)].GetComponentInChildren<Torso>();
                    if (t != null) z = t.transform.position.z + Random.Range(-4f, 4f);
                }
            }
            // Falls back to the bottom of the view if the ray finds no ground. x is always 0.
            float ground = cp.y - half;
            RaycastHit hit;
            if (Physics.Raycast(new Vector3(0f, cp.y + half + 2f, z), Vector3.down, out hit, half * 2.5f, -3841, QueryTriggerInteraction.Ignore)) ground = hit.point.y;
            return new Vector3(0f, ground, z);
        }

        static bool Dead(Controller c)
        {
            CharacterInformation info = c.GetComponent<CharacterInformation>();
            // A fighter without CharacterInformation counts as alive.
            return info != null && info.isDead;
        }

        // A flashing shaft of light on the spot, so everybody sees when and where.
        static void Warn(Vector3 at)
        {
            // The marker is parented under root, so it needs Build to have run, which Tick ensures
            // before it calls Warn.
            GameObject g = new GameObject("HurricaneWarning");
            g.transform.SetParent(root.transform, false);
            Camera cam = Camera.main;
            // The shaft reaches from the ground to 2 units above the view top, or 20 units up
            // without a camera.
            float top = cam != null ? cam.transform.position.y + cam.orthographicSize + 2f : at.y + 20f;
            // Three quads make up the marker: a wide faint shaft, a narrow core slightly nearer in
            // x, and a 6.4-wide bar at the ground.
            Quad(g, new Vector3(-0.6f, (top + at.y) * 0.5f, at.z), new Vector3(1.8f, top - at.y, 1f));
            Quad(g, new Vector3(-0.65f, (top + at.y) * 0.5f, at.z), new Vector3(0.55f, top - at.y, 1f));
            Quad(g, new Vector3(-0.65f, at.y + 0.2f, at.z), new Vector3(6.4f, 0.4f, 1f));
            strikes.Add(new Strike { At = at, When = Time.unscaledTime + StrikeWarn, Glow = g });
        }

        // A marker goes with the materials its quads were given.
        static void Unmark(GameObject glow)
        {
            // Materials made in Quad are not freed with their objects, so they are destroyed here
            // first.
            foreach (Renderer mr in glow.GetComponentsInChildren<Renderer>()) Object.Destroy(mr.sharedMaterial);
            Object.Destroy(glow);
        }

        static void Quad(GameObject parent, Vector3 pos, Vector3 scale)
        {
            GameObject q = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // Removing the collider keeps markers out of physics and out of the ground raycasts.
            Object.Destroy(q.GetComponent<Collider>());
            q.transform.SetParent(parent.transform, false);
            q.transform.position = pos;
            // The 90° turn about y lays the quad in the y–z plane the wind and strikes work in.
            q.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            q.transform.localScale = scale;
            MeshRenderer mr = q.GetComponent<MeshRenderer>();
            mr.material = new Material(Shader.Find("Sprites/Default")) { color = new Color(0.75f, 0.85f, 1f, 0.2f) };
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        static void Hit(Vector3 at, Vector3 cp, float half)
        {
            // Hit sets the flash and plays the thunder, and then checks the network state. This
            // means network matches still see and hear the strike.
            flashLevel = 0.6f;
            Play(thunderSrc, 1f, Random.Range(0.95f, 1.1f));
            DrawBolt(at, cp.y + half + 2f);
            ControllerHandler ch = ControllerHandler.Instance;
            if (ch == null || MatchmakingHandler.IsNetworkMatch) return; // no knockback or damage in network matches
            foreach (Controller c in ch.players)
            {
                if (c == null || Dead(c)) continue;
                Torso t = c.GetComponentInChildren<Torso>();
                if (t == null) continue;
                // Range is measured in height and depth only, because x is zeroed.
                Vector3 d = t.transform.position - at;
                d.x = 0f;
                if (d.magnitude > StrikeRadius) continue;
                // The kick points up and away from the strike. A fighter exactly on the strike's z
                // goes toward +z. Normalised, this is about (0, 0.51, 0.86).
                Vector3 dir = new Vector3(0f, 0.6f, Mathf.Sign(d.z == 0f ? 1f : d.z)).normalized;
                Rigidbody[] bodies = c.GetComponentsInChildren<Rigidbody>();
                // Impulse mode means lighter bodies are thrown harder by the same 13.
                for (int b = 0; b < bodies.Length; b++) if (!bodies[b].isKinematic) bodies[b].AddForce(dir * StrikeKick, ForceMode.Impulse);
                HealthHandler hh = c.GetComponent<HealthHandler>();
                if (hh != null) hh.TakeDamage(StrikeDamage, null, DamageType.Generic, false, Vector3.zero, Vector3.zero);
            }
        }

        // A jagged downward bolt from the sky.
        static void DrawBolt(Vector3 at, float top)
        {
            if (bolt == null) return;
            // The top and bottom points sit on at.z. Each inner point walks ±1.1 in z, and Lerp by
            // u² pulls it back toward at.z, more so near the ground.
            const int N = 14;
            bolt.positionCount = N;
            float z = at.z;
            for (int i = 0; i < N; i++)
            {
                float u = i / (float)(N - 1);
                if (i > 0 && i < N - 1) z += Random.Range(-1.1f, 1.1f);
                bolt.SetPosition(i, new Vector3(-0.8f, Mathf.Lerp(top, at.y, u), i == N - 1 ? at.z : Mathf.Lerp(z, at.z, u * u)));
            }
            // Starts the 0.24-second visibility window that Tick reads.
            boltUntil = Time.unscaledTime + 0.24f;
            if (boltGlow != null)
            {
                boltGlow.positionCount = N;
                // The glow copies the bolt's path, set at a slightly different x.
                for (int i = 0; i < N; i++) { Vector3 p = bolt.GetPosition(i); p.x = -0.75f; boltGlow.SetPosition(i, p); }
            }
            edgeLevel = 1f;
        }

        static IEnumerator Rumble(float delay, float volume, float pitch)
        {
            // Waits in unscaled time and skips the sound if the storm stopped during the delay.
            float until = Time.unscaledTime + delay;
            while (Time.unscaledTime < until) yield return null;
            if (on) Play(thunderSrc, volume, pitch);
        }

        static void Play(AudioSource s, float volume, float pitch)
        {
            if (s == null || thunderClips.Count == 0) return;
            // Pitch is set on the shared source, so it applies to this one-shot.
            s.pitch = pitch;
            s.PlayOneShot(thunderClips[Random.Range(0, thunderClips.Count)], volume);
        }

        static void Build()
        {
            // Each half is built only when it is missing, so Tick can call this to rebuild
            // whichever part is gone.
            if (root == null)
            {
                root = new GameObject("RoundModifiersHurricane");

                rain = MakeRain(root.transform);

                GameObject boltGo = new GameObject("Bolt"); boltGo.transform.SetParent(root.transform, false);
                bolt = boltGo.AddComponent<LineRenderer>();
                bolt.useWorldSpace = true;
                bolt.material = new Material(Shader.Find("Sprites/Default"));
                bolt.startColor = Color.white; bolt.endColor = new Color(0.8f, 0.9f, 1f);
                bolt.startWidth = 0.45f; bolt.endWidth = 0.15f;
                bolt.enabled = false;

                GameObject glowGo = new GameObject("BoltGlow"); glowGo.transform.SetParent(root.transform, false);
                boltGlow = glowGo.AddComponent<LineRenderer>();
                boltGlow.useWorldSpace = true;
                boltGlow.material = new Material(Shader.Find("Sprites/Default"));
                boltGlow.startWidth = 1.3f; boltGlow.endWidth = 0.6f;
                boltGlow.enabled = false;

                GameObject splashGo = new GameObject("Splashes"); splashGo.transform.SetParent(root.transform, false);
                splash = splashGo.AddComponent<ParticleSystem>();
                // The splash system never emits on its own, because its rate is 0; Tick feeds it
                // through Emit.
                splash.Stop();
                ParticleSystem.MainModule sm = splash.main;
                sm.startSpeed = 0f;
                sm.simulationSpace = ParticleSystemSimulationSpace.World;
                sm.maxParticles = 120;
                sm.gravityModifier = 0.9f;
                ParticleSystem.EmissionModule se = splash.emission;
                se.rateOverTime = 0f;
                ParticleSystem.SizeOverLifetimeModule sz = splash.sizeOverLifetime;
                sz.enabled = true;
                sz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.2f)));
                splashGo.GetComponent<ParticleSystemRenderer>().material = new Material(Shader.Find("Sprites/Default"));
                splash.Play();

                AudioSource template = SfxTemplate();
                rainSrc = root.AddComponent<AudioSource>();
                thunderSrc = root.AddComponent<AudioSource>();
                AudioSource[] srcs = { rainSrc, thunderSrc };
                for (int i = 0; i < srcs.Length; i++)
                {
                    srcs[i].playOnAwake = false;
                    srcs[i].spatialBlend = 0f;                                 // flat, not 3D
                    // The sources use the GameManager's mixer group when one exists.
                    if (template != null) srcs[i].outputAudioMixerGroup = template.outputAudioMixerGroup;
                }
                rainSrc.clip = rainClip; rainSrc.loop = true; rainSrc.volume = 0.35f;
                // Without a rain clip, the looping source stays silent.
                if (rainClip != null) rainSrc.Play();
            }

            if (canvas == null)
            {
                GameObject go = new GameObject("RoundModifiersHurricaneTint");
                canvas = go.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // The low sorting order places this overlay under other overlay canvases.
                canvas.sortingOrder = -100;
                tint = Layer(go, new Color(0.05f, 0.07f, 0.12f, 0.3f));
                flash = Layer(go, new Color(1f, 1f, 1f, 0f));
                if (edgeTex == null)
                {
                    edgeTex = new Texture2D(32, 1, TextureFormat.ARGB32, false);
                    edgeTex.wrapMode = TextureWrapMode.Clamp;
                    // 32 pixels fade from opaque at u = 0 to clear, with alpha (1 - i/31)².
                    for (int i = 0; i < 32; i++) { float a = 1f - i / 31f; edgeTex.SetPixel(i, 0, new Color(1f, 1f, 1f, a * a)); }
                    edgeTex.Apply();
                }
                for (int e = 0; e < 4; e++)
                {
                    GameObject lg = new GameObject("Edge", typeof(RectTransform));
                    lg.transform.SetParent(go.transform, false);
                    RectTransform lr = (RectTransform)lg.transform;
                    lr.anchorMin = Vector2.zero; lr.anchorMax = Vector2.one; lr.offsetMin = lr.offsetMax = Vector2.zero;
                    edges[e] = lg.AddComponent<RawImage>();
                    edges[e].raycastTarget = false;
                    edges[e].texture = edgeTex;
                    edges[e].color = new Color(0.85f, 0.92f, 1f, 0f);
                    // The left strip is 160 px wide. The right strip flips u so its opaque side
                    // faces the screen edge.
                    if (e == 0) { lr.anchorMax = new Vector2(0f, 1f); lr.offsetMax = new Vector2(160f, 0f); }                                      // left
                    else if (e == 1) { lr.anchorMin = new Vector2(1f, 0f); lr.offsetMin = new Vector2(-160f, 0f); edges[e].uvRect = new Rect(1f, 0f, -1f, 1f); } // right
                    else
                    {
                        // The bottom and top strips are 120 px deep. With the pivot on their left
                        // middle and a ±90° turn, the opaque end sits on the screen edge and fades
                        // inward.
                        lr.anchorMin = lr.anchorMax = new Vector2(0.5f, e == 2 ? 0f : 1f);  // bottom / top
                        lr.sizeDelta = new Vector2(120f, 4000f);
                        lr.localEulerAngles = new Vector3(0f, 0f, e == 2 ? 90f : -90f);
                        lr.anchoredPosition = Vector2.zero;
                        lr.pivot = new Vector2(0f, 0.5f);
                    }
                }
            }
        }

        static Image Layer(GameObject parent, Color c)
        {
            GameObject g = new GameObject("Layer", typeof(RectTransform));
            g.transform.SetParent(parent.transform, false);
            RectTransform r = (RectTransform)g.transform;
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero;
            Image im = g.AddComponent<Image>();
            // Overlay layers ignore raycasts so they don't block UI input.
            im.raycastTarget = false;
            im.color = c;
            return im;
        }

        static AudioSource SfxTemplate()
        {
            GameManager gm = GameManager.Instance;
            // Returns null without a GameManager, and then the sources keep the default mixer
            // output.
            return gm != null ? gm.GetComponent<AudioSource>() : null;
        }

        static ParticleSystem MakeRain(Transform parent)
        {
            GameObject g = new GameObject("Rain");
            if (parent != null) g.transform.SetParent(parent, false);
            ParticleSystem ps = g.AddComponent<ParticleSystem>();
            // Stopped while it is configured, because Unity won't change some main settings on a
            // playing system.
            ps.Stop();
            ParticleSystem.MainModule m = ps.main;
            m.loop = true;
            m.duration = 5f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 1.5f);
            // With zero start speed, the velocity module alone moves the drops. The stretch
            // renderer draws them as streaks along that velocity.
            m.startSpeed = 0f;
            m.startSize = new ParticleSystem.MinMaxCurve(0.035f, 0.06f);
            m.startColor = new ParticleSystem.MinMaxGradient(new Color(0.75f, 0.82f, 0.95f, 0.25f), new Color(0.85f, 0.9f, 1f, 0.45f));
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.maxParticles = 420;
            // Prewarm lets the rain appear already falling.
            m.prewarm = true;
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 180f;
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Box;
            sh.box = new Vector3(0.5f, 1f, 60f);
            ParticleSystem.VelocityOverLifetimeModule v = ps.velocityOverLifetime;
            v.enabled = true;
            v.space = ParticleSystemSimulationSpace.World;
            v.x = new ParticleSystem.MinMaxCurve(0f);
            v.y = new ParticleSystem.MinMaxCurve(-30f);
            v.z = new ParticleSystem.MinMaxCurve(0f);
            ParticleSystemRenderer r = g.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.035f;
            r.lengthScale = 1f;
            r.material = new Material(Shader.Find("Sprites/Default"));
            ps.Play();
            return ps;
        }

        // ---- generated sounds (replaced by files in the Hurricane config folder) ----
        static AudioClip MakeRain()
        {
            // Near-white hiss, low-passed, with the odd drop - a loop, crossfaded at the seam.
            const int rate = 22050, n = rate * 4, fade = 11025;
            // Noise is made for the loop plus half a second extra, from a fixed seed, so the clip
            // is the same on every run.
            const int total = n + fade;
            float[] d = new float[total];
            System.Random r = new System.Random(7);
            float lp1 = 0f, lp2 = 0f;
            for (int i = 0; i < total; i++)
            {
                float w = (float)r.NextDouble() * 2f - 1f;
                // Two one-pole low-passes, one brighter at 0.35 and one darker at 0.04, are mixed
                // together.
                lp1 += (w - lp1) * 0.35f;
                lp2 += (w - lp2) * 0.04f;
                // About one sample in 400 adds a louder drip that scales the raw noise.
                float drip = r.NextDouble() < 0.0025 ? (float)r.NextDouble() * 0.6f : 0f;
                d[i] = lp1 * 0.22f + lp2 * 0.5f + drip * w;
            }
            float[] s = new float[n];
            for (int i = 0; i < n; i++) s[i] = d[i];
            for (int i = 0; i < fade; i++)
            {
                float f = i / (float)fade;
                // The first half second crossfades from the tail into the head. s[0] = d[n], which
                // continues straight on from s[n-1] = d[n-1], so the loop has no click.
                s[i] = d[i] * f + d[n + i] * (1f - f);
            }
            AudioClip clip = AudioClip.Create("HurricaneRain", n, 1, rate, false);
            clip.SetData(s, 0);
            return clip;
        }

        static AudioClip MakeThunder(int variant)
        {
            // A crack (a short burst of noise) followed by a long rumble that fades out.
            const int rate = 22050;
            // 3.2 seconds gives 70,560 samples, and the seed differs for each variant.
            int n = (int)(rate * 3.2f);
            float[] s = new float[n];
            System.Random r = new System.Random(100 + variant);
            float lp1 = 0f, lp2 = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                float w = (float)r.NextDouble() * 2f - 1f;
                lp1 += (w - lp1) * 0.02f;
                // Two cascaded low-passes leave only deep noise for the rumble.
                lp2 += (lp1 - lp2) * 0.08f;
                // The crack lasts 0.12 seconds; by its end, exp(-4.2) has brought it down to about
                // 1.5%.
                float crack = t < 0.12f ? w * Mathf.Exp(-t * 35f) * 0.9f : 0f;
                float rolling = 0.65f + 0.35f * Mathf.Sin(t * (5f + variant) + variant);
                // The rumble rises over the first 1/12 second, decays by exp(-1.1t), and swells
                // between 0.3 and 1.0 at a rate set by the variant. The sum is clamped to ±1.
                float rumble = lp2 * 9f * Mathf.Exp(-t * 1.1f) * rolling * Mathf.Clamp01(t * 12f);
                s[i] = Mathf.Clamp(crack + rumble, -1f, 1f);
            }
            AudioClip clip = AudioClip.Create("HurricaneThunder" + variant, n, 1, rate, false);
            clip.SetData(s, 0);
            return clip;
        }
    }
}
