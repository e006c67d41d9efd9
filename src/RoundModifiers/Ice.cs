/*
 * Turns the current map into an ice rink for a round and undoes it afterwards. Start cuts each
 * player's movement force, then Freeze swaps every enabled non-trigger map collider to a
 * near-frictionless material, tints mesh renderers and sprites blue, and records lava colliders
 * and flat tops. Build then adds wash quads, a frost ribbon, a sparkle particle system and a
 * looping scrape sound under one root object, and Relist caches each player's rigidbodies. While
 * on, FixedTick cancels most drag on z velocity and Tick drives the effects and sound. Stop
 * restores every saved original from the dictionaries and clears the shared state, so a later
 * Start begins empty.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoundModifiers
{
    internal static class Ice
    {
        /// <summary>
        /// Share of the normal per-step drag loss kept on z velocity in FixedTick; Build also uses
        /// it as the alpha of the wash quads.
        /// </summary>
        private const float DragKeep = 0.22f;
        /// <summary>
        /// Movement force is multiplied by this on Start; the factor is stored in slowed so Stop
        /// divides by exactly the same value.
        /// </summary>
        private const float ForceKeep = 0.4f;

        // True while the round is on, so the lava patch can bail out with one bool test.
        private static bool on;
        /// <summary>
        /// Ice for colliders with no material of their own; built once and kept across rounds,
        /// since Stop does not clear it.
        /// </summary>
        private static PhysicMaterial plainIce;
        /// <summary>
        /// Movement to the factor applied to it; Start skips entries already here, so calling Start
        /// twice does not scale a player twice.
        /// </summary>
        private static readonly Dictionary<Movement, float> slowed = new Dictionary<Movement, float>();
        // Each frozen collider's original material, restored on Stop.
        private static readonly Dictionary<Collider, PhysicMaterial> mats = new Dictionary<Collider, PhysicMaterial>();
        // One frozen material per source material, so each keeps its own bounce.
        private static readonly Dictionary<PhysicMaterial, PhysicMaterial> iced = new Dictionary<PhysicMaterial, PhysicMaterial>();
        /// <summary>
        /// Each changed renderer's original sharedMaterials array. Only renderers with at least one
        /// tinted slot are stored.
        /// </summary>
        private static readonly Dictionary<Renderer, Material[]> looks = new Dictionary<Renderer, Material[]>();
        /// <summary>
        /// Every Material created here (tints, wash quads, frost, glint), destroyed on Stop.
        /// </summary>
        private static readonly List<Material> made = new List<Material>();
        // One tint per source material, shared by every renderer that uses it.
        private static readonly Dictionary<Material, Material> tinted = new Dictionary<Material, Material>();

        // Flat tops of static colliders with their heights, for the wash quads: x = near face,
        // y = top height, z and w = depth span.
        private static readonly List<Vector4> tops = new List<Vector4>();
        /// <summary>
        /// Wash quad height for the matching entry in tops, capped at 8.
        /// </summary>
        private static readonly List<float> heights = new List<float>();
        // Enabled colliders with no rigidbody, along which the frost runs.
        private static readonly List<Collider> statics = new List<Collider>();
        /// <summary>
        /// Sample points on the frost ribbon, filled by Strip and used by Tick as sparkle
        /// positions.
        /// </summary>
        private static readonly List<Vector3> spots = new List<Vector3>();
        // Lava colliders, whose tag is hidden from the ground check while frozen.
        private static readonly HashSet<Collider> lava = new HashSet<Collider>();
        // Each sprite's own color, restored on Stop.
        private static readonly Dictionary<SpriteRenderer, Color> spriteColors = new Dictionary<SpriteRenderer, Color>();
        // The frost ribbon mesh.
        private static Mesh frostMesh;
        /// <summary>
        /// Total depth span of all tops, summed in Build.
        /// </summary>
        private static float topsLength;
        /// <summary>
        /// Parallel to bodies: bodies[i] holds the rigidbodies under players[i], refreshed together
        /// by Relist.
        /// </summary>
        private static readonly List<Controller> players = new List<Controller>();
        private static readonly List<Rigidbody[]> bodies = new List<Rigidbody[]>();
        /// <summary>
        /// Parent of all generated objects, so destroying it on Stop removes the quads, frost,
        /// sparkles and scrape source; Tick calls Build again if it is gone.
        /// </summary>
        private static GameObject root;
        private static ParticleSystem sparkle;
        private static AudioSource scrape;
        private static AudioClip scrapeClip;
        private static float volume;
        /// <summary>
        /// Unscaled time of the last Relist, for Tick's half-second refresh.
        /// </summary>
        private static float listedAt;

        /// <summary>
        /// Order matters: Freeze fills tops and statics, which Build reads, and Build creates root
        /// before Frost parents the ribbon to it.
        /// </summary>
        public static void Start()
        {
            on = true;
            foreach (var p in Players.List())
            {
                var m = p.GetComponent<Movement>();
                if (m == null || slowed.ContainsKey(m)) continue;
                // For example a multiplier of 10 becomes 4 here and returns to 10 when Stop
                // divides by the stored 0.4.
                m.forceMultiplier *= ForceKeep;
                if (m.rigsToMove != null)
                    foreach (var r in m.rigsToMove) r.forceMultiplier *= ForceKeep;
                slowed[m] = ForceKeep;
            }
            Freeze();
            Build();
            Relist();
        }

        /// <summary>
        /// Each restore loop skips keys that compare equal to null, which for Unity objects
        /// includes ones destroyed since Start.
        /// </summary>
        public static void Stop()
        {
            on = false;
            foreach (var kv in slowed)
            {
                var m = kv.Key;
                if (m == null) continue;
                m.forceMultiplier /= kv.Value;
                if (m.rigsToMove != null)
                    foreach (var r in m.rigsToMove) r.forceMultiplier /= kv.Value;
            }
            slowed.Clear();
            foreach (var kv in mats)
                if (kv.Key != null) kv.Key.sharedMaterial = kv.Value;
            mats.Clear();
            foreach (var kv in looks)
                if (kv.Key != null) kv.Key.sharedMaterials = kv.Value;
            looks.Clear();
            foreach (var m in made)
                if (m != null) Object.Destroy(m);
            made.Clear();
            tinted.Clear();
            tops.Clear();
            heights.Clear();
            statics.Clear();
            spots.Clear();
            foreach (var kv in spriteColors)
                if (kv.Key != null) kv.Key.color = kv.Value;
            spriteColors.Clear();
            if (frostMesh != null) Object.Destroy(frostMesh);
            frostMesh = null;
            players.Clear();
            bodies.Clear();
            lava.Clear();
            if (root != null) Object.Destroy(root);
            root = null;
            sparkle = null;
            scrape = null;
        }

        // Lava is tagged Lava, or tagged Kill and wearing a material named for lava.
        private static bool LavaLook(Material m) =>
            m != null && m.name.ToLowerInvariant().Contains("lava");

        /// <summary>
        /// The extra kr != null catches a destroyed renderer, which the is-pattern alone lets
        /// through.
        /// </summary>
        private static bool IsLava(Collider c) =>
            c.CompareTag("Lava") ||
            (c.CompareTag("Kill") && c.GetComponent<Renderer>() is Renderer kr && kr != null && LavaLook(kr.sharedMaterial));

        /// <summary>
        /// Called by the ground-collision prefix on every collision, so the cheap tests run before
        /// the set lookup; it is false for any collider in a network match.
        /// </summary>
        public static bool Frozen(Collider c) =>
            on && c != null && lava.Count > 0 && !MatchmakingHandler.IsNetworkMatch && lava.Contains(c);

        /// <summary>
        /// Returns before any change in network matches or with no map, while Start still slows
        /// players and builds the effects.
        /// </summary>
        private static void Freeze()
        {
            var gm = GameManager.Instance;
            var info = gm != null ? gm.currentMapInfo : null;
            if (info == null || MatchmakingHandler.IsNetworkMatch) return;
            if (plainIce == null) plainIce = NewIce(null);
            // This pass includes inactive colliders, so lava that is switched on later is still
            // recognised; the material pass below only sees active ones.
            foreach (var c in info.GetComponentsInChildren<Collider>(true))
                if (IsLava(c)) lava.Add(c);
            if (lava.Count > 0) Plugin.Log.LogInfo("Ice Rink: " + lava.Count + " lava collider(s) frozen.");
            foreach (var x in info.GetComponentsInChildren<Collider>())
            {
                // Skipping colliders already in mats keeps the first original material, so a
                // second Freeze never records ice as the original.
                if (x.isTrigger || mats.ContainsKey(x)) continue;
                var src = x.sharedMaterial;
                mats[x] = src;
                PhysicMaterial ice;
                if (src == null) ice = plainIce;
                else if (!iced.TryGetValue(src, out ice) || ice == null) iced[src] = ice = NewIce(src);
                x.sharedMaterial = ice;
                if (x.attachedRigidbody == null && x.enabled) statics.Add(x);
                // Level tops at least 0.8 deep and 0.15 high, up to 160 of them.
                if (x.attachedRigidbody == null && tops.Count < 160)
                {
                    var b = x.bounds;
                    // Needs a nearly upright collider (up.y above 0.97) at least 0.8 deep and 0.15
                    // tall. A box from (-1,0,-5) to (1,2,5) gives the top (-1,2,-5,5) with height
                    // 2.
                    if (x.transform.up.y > 0.97f && b.size.z >= 0.8f && b.size.y >= 0.15f && b.size.z < 400f)
                    {
                        tops.Add(new Vector4(b.min.x, b.max.y, b.min.z, b.max.z));
                        heights.Add(Mathf.Min(b.size.y, 8f));
                    }
                }
            }
            foreach (var r in info.GetComponentsInChildren<Renderer>())
            {
                if (!(r is MeshRenderer) && !(r is SpriteRenderer)) continue;
                // Sprites are tinted through their color rather than their material.
                if (r is SpriteRenderer sr)
                {
                    var tint = sr.color;
                    spriteColors[sr] = tint;
                    // Keep the sprite's own shade and alpha under the ice tint.
                    var c = Color.Lerp(tint, IceBlue * Mathf.Max(0.55f, tint.grayscale * 1.25f), 0.35f);
                    c.a = tint.a;
                    sr.color = c;
                    continue;
                }
                var shared = r.sharedMaterials;
                var worn = new Material[shared.Length];
                bool any = false;
                for (int i = 0; i < shared.Length; i++)
                {
                    worn[i] = shared[i];
                    // Slots without a _Color property keep their own material, since there is no
                    // colour to tint.
                    if (shared[i] == null || !shared[i].HasProperty("_Color")) continue;
                    if (tinted.TryGetValue(shared[i], out var tm) && tm != null) { worn[i] = tm; any = true; continue; }
                    // A copy is tinted so the shared source asset is untouched and Stop only needs
                    // to swap the array back.
                    tm = new Material(shared[i]);
                    tinted[shared[i]] = tm;
                    var col = tm.color;
                    var alpha = col.a;
                    // Lava materials are pushed 85% toward pale blue and lose their emission, so
                    // they no longer glow.
                    if (LavaLook(shared[i]))
                    {
                        col = Color.Lerp(col, new Color(0.62f, 0.86f, 1f), 0.85f);
                        if (tm.HasProperty("_EmissionColor")) tm.SetColor("_EmissionColor", Color.black);
                        tm.DisableKeyword("_EMISSION");
                    }
                    else col = Color.Lerp(col, IceBlue * Mathf.Max(0.55f, col.grayscale * 1.25f), 0.35f);
                    col.a = alpha;
                    tm.color = col;
                    worn[i] = tm;
                    made.Add(tm);
                    any = true;
                }
                // Renderers with no tintable slot are left alone and never enter looks.
                if (!any) continue;
                looks[r] = shared;
                r.sharedMaterials = worn;
            }
        }

        // Runs a frost ribbon along the top of each static collider near the play plane, sampled every
        // 0.25 along its depth and cut wherever the surface drops away or steps by more than 0.4.
        private static void Frost()
        {
            var verts = new List<Vector3>();
            var cols = new List<Color>();
            var tris = new List<int>();
            var hot = new Color(1f, 1f, 1f, 0.95f);
            var cold = new Color(0.82f, 0.95f, 1f, 0.85f);
            var soft = new Color(0.62f, 0.86f, 1f, 0.38f);
            var none = new Color(0.62f, 0.86f, 1f, 0f);
            // Six vertices per sample, from 0.04 above the surface down to 1 below, in three bands
            // (white, then cold blue, then fading to clear). Entries 1 and 2, and 3 and 4, share a
            // height so the bands meet.
            float[] dy = { 0.04f, -0.02f, -0.02f, -0.2f, -0.2f, -1f };
            Color[] dc = { hot, hot, cold, cold, soft, none };
            var run = new List<Vector3>();
            spots.Clear();
            foreach (var c in statics)
            {
                if (c == null) continue;
                // Checked once per collider, so the last collider can take the total somewhat past
                // 50000.
                if (verts.Count > 50000) break;
                var b = c.bounds;
                // Skip huge colliders and those off the play plane.
                if (b.size.z > 400f || b.size.y > 400f || b.min.x > 0.5f || b.max.x < -0.5f) continue;
                // The ribbon sits just in front of the near face, but never further out than -3.
                float x = Mathf.Max(b.min.x - 0.03f, -3f);
                run.Clear();
                // The 0.001 slack keeps the last sample despite float error. A collider 1 deep is
                // sampled at min.z plus 0.05, 0.30, 0.55 and 0.80.
                for (float z = b.min.z + 0.05f; z <= b.max.z - 0.05f + 0.001f; z += 0.25f)
                {
                    // Only upward-facing surfaces carry frost.
                    if (c.Raycast(new Ray(new Vector3(0f, b.max.y + 0.5f, z), Vector3.down), out var hit, b.size.y + 1f) &&
                        hit.normal.y > 0.55f)
                    {
                        // A height jump over 0.4 between neighbouring hits closes the ribbon so it
                        // does not stretch down a step.
                        if (run.Count > 0 && Mathf.Abs(hit.point.y - run[run.Count - 1].y) > 0.4f)
                        {
                            Strip(run, verts, cols, tris, dy, dc);
                            run.Clear();
                        }
                        run.Add(new Vector3(x, hit.point.y, z));
                    }
                    else if (run.Count > 0) { Strip(run, verts, cols, tris, dy, dc); run.Clear(); }
                }
                // Flushes the run still open at the end of the collider.
                Strip(run, verts, cols, tris, dy, dc);
            }
            // Without any sample a mesh would be empty, so none is made.
            if (verts.Count == 0) return;
            if (frostMesh != null) Object.Destroy(frostMesh);
            frostMesh = new Mesh { name = "IceFrost" };
            frostMesh.SetVertices(verts);
            frostMesh.SetColors(cols);
            frostMesh.SetTriangles(tris, 0);
            // Bounds must cover the whole ribbon so it is not culled.
            frostMesh.RecalculateBounds();
            var go = new GameObject("Frost");
            // Needs root, which Build creates before calling Frost.
            go.transform.SetParent(root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = frostMesh;
            var mr = go.AddComponent<MeshRenderer>();
            var mat = Fx.Mat(Color.white);
            made.Add(mat);
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
        }

        /// <summary>
        /// Turns one run of surface samples into ribbon geometry. Sample s owns the k vertices
        /// starting at first + s*k, and each band between neighbouring samples gets two triangles.
        /// Three samples give 18 vertices and 2 segments times 3 bands times 2, that is 12
        /// triangles.
        /// </summary>
        private static void Strip(List<Vector3> run, List<Vector3> verts, List<Color> cols, List<int> tris, float[] dy, Color[] dc)
        {
            // A single sample cannot span a segment, so it yields neither geometry nor sparkle
            // spots.
            if (run.Count < 2) return;
            int first = verts.Count;
            int k = dy.Length;
            foreach (var p in run)
            {
                spots.Add(p);
                for (int i = 0; i < k; i++) { verts.Add(new Vector3(p.x, p.y + dy[i], p.z)); cols.Add(dc[i]); }
            }
            for (int s = 0; s < run.Count - 1; s++)
            {
                int a = first + s * k, b = a + k;
                for (int i = 0; i < k; i += 2)
                {
                    tris.Add(a + i); tris.Add(b + i); tris.Add(a + i + 1);
                    tris.Add(b + i); tris.Add(b + i + 1); tris.Add(a + i + 1);
                }
            }
        }

        /// <summary>
        /// Target tint colour, scaled by each colour's brightness before blending.
        /// </summary>
        private static readonly Color IceBlue = new Color(0.72f, 0.9f, 1f);

        // Near-frictionless, keeping the source material's bounce.
        private static PhysicMaterial NewIce(PhysicMaterial like) => new PhysicMaterial("RoundModifiersIce")
        {
            dynamicFriction = 0.02f,
            staticFriction = 0.02f,
            frictionCombine = PhysicMaterialCombine.Minimum,
            bounciness = like != null ? like.bounciness : 0f,
            bounceCombine = like != null ? like.bounceCombine : PhysicMaterialCombine.Average
        };

        /// <summary>
        /// Each wash quad sits 0.01 in front of its top's near face, centred half its height below
        /// the top and across its depth: the top (-1,2,-5,5) with height 2 gives a 10 by 2 quad at
        /// (-1.01, 1, 0).
        /// </summary>
        private static void Build()
        {
            root = new GameObject("RoundModifiersIce");
            topsLength = 0f;
            for (int i = 0; i < tops.Count; i++)
            {
                var t = tops[i];
                float w = t.w - t.z, mid = (t.z + t.w) * 0.5f, h = heights[i];
                topsLength += w;
                // An upright tinted quad on the side of each top.
                made.Add(Fx.Quad(root.transform, "Wash", new Vector3(t.x - 0.01f, t.y - h * 0.5f, mid),
                    new Vector2(w, h), new Color(0.45f, 0.78f, 1f, DragKeep)).GetComponent<Renderer>().sharedMaterial);
            }
            Frost();
            var go = new GameObject("Sparkle");
            go.transform.SetParent(root.transform, false);
            sparkle = go.AddComponent<ParticleSystem>();
            // Stopped while configured. The rate of zero means particles come only from Emit calls
            // in Tick.
            sparkle.Stop();
            var main = sparkle.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.8f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.24f);
            main.startRotation = 0.785f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 300;
            var emission = sparkle.emission;
            emission.rateOverTime = 0f;
            var sol = sparkle.sizeOverLifetime;
            sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0f)));
            var glint = Fx.Mat(Color.white);
            made.Add(glint);
            go.GetComponent<ParticleSystemRenderer>().material = glint;
            sparkle.Play();
            // The clip is generated once and reused across rounds. The source starts silent and
            // looping, and Tick sets its volume and pitch.
            if (scrapeClip == null) scrapeClip = MakeScrape();
            scrape = Fx.Source(root);
            scrape.clip = scrapeClip;
            scrape.loop = true;
            scrape.volume = 0f;
            scrape.Play();
            volume = 0f;
        }

        /// <summary>
        /// Rebuilds both parallel lists together so their indices stay matched.
        /// </summary>
        private static void Relist()
        {
            players.Clear();
            bodies.Clear();
            foreach (var p in Players.List())
            {
                players.Add(p);
                bodies.Add(p.GetComponentsInChildren<Rigidbody>());
            }
            listedAt = Time.unscaledTime;
        }

        /// <summary>
        /// With k = drag * dt, the added z change assumes drag scales velocity by (1 - k) each
        /// step: (v + add)(1 - k) = v(1 - DragKeep*k), so only 22% of the drag loss on z remains.
        /// For k = 0.1 and v = 10, add is about 0.87 and v ends near 9.78 instead of 9.0. k near 1
        /// would blow up the division, and tiny k changes nothing, so both are skipped. Dividing by
        /// dt turns the velocity change into an acceleration.
        /// </summary>
        public static void FixedTick()
        {
            if (!on || !GameManager.inFight) return;
            float dt = Time.fixedDeltaTime;
            for (int i = 0; i < bodies.Count; i++)
            {
                var list = bodies[i];
                if (players[i] == null) continue;
                foreach (var r in list)
                {
                    if (r == null || r.isKinematic) continue;
                    float k = r.drag * dt;
                    if (k <= 0.001f || k >= 0.9f) continue;
                    float add = r.velocity.z * ((1f - DragKeep * k) / (1f - k) - 1f);
                    r.AddForce(new Vector3(0f, 0f, add / dt), ForceMode.Acceleration);
                }
            }
        }

        public static void Tick()
        {
            if (!on) return;
            // Rebuilds the effects from the tops and statics already collected if root has been
            // destroyed.
            if (root == null) Build();
            if (Time.unscaledTime > listedAt + 0.5f) Relist();
            float dt = Time.deltaTime;

            if (sparkle != null && spots.Count > 0 && !PauseManager.isPaused &&
                Random.value < Mathf.Clamp(spots.Count * 0.06f, 4f, 40f) * dt)
            {
                var p = spots[Random.Range(0, spots.Count)];
                // Placed 0.07 in front of the ribbon and up to 0.12 below the surface.
                var at = new Vector3(p.x - 0.07f, p.y - Random.Range(0f, 0.12f), p.z);
                // Mostly small sparkles; about one in seven is a larger blue glint with a white core.
                if (Random.value < 0.14f)
                {
                    Emit(at, Vector3.zero, new Color(0.75f, 0.9f, 1f, 0.45f), Random.Range(0.5f, 0.7f), 0.55f);
                    Emit(at + new Vector3(-0.01f, 0f, 0f), Vector3.zero, Color.white, Random.Range(0.26f, 0.34f), 0.55f);
                }
                else
                {
                    Emit(at, Vector3.zero, Color.white, Random.Range(0.1f, 0.24f), Random.Range(0.35f, 0.8f));
                }
            }

            float speed = 0f;
            for (int i = 0; i < players.Count; i++)
            {
                var ctrl = players[i];
                if (!Players.IsAlive(ctrl)) continue;
                var info = ctrl.GetComponent<CharacterInformation>();
                // Only players grounded within the last 0.15 seconds spray or count toward the
                // scrape speed.
                if (info == null || info.sinceGrounded > 0.15f) continue;
                // Spray from the lowest rig, at the main rig's sliding speed when there is one.
                Rigidbody low = null;
                float run = 0f;
                foreach (var r in bodies[i])
                {
                    if (r == null) continue;
                    if (low == null || r.position.y < low.position.y) low = r;
                    run = Mathf.Max(run, Mathf.Abs(r.velocity.z));
                }
                if (info.mainRig != null) run = Mathf.Abs(info.mainRig.velocity.z);
                speed = Mathf.Max(speed, run);
                // Speeds up to 3.5 still count toward the scrape sound but make no spray.
                if (low == null || run <= 3.5f || PauseManager.isPaused) continue;
                // Spray grows with speed and flies back against the slide.
                if (Random.value < run * 3f * dt)
                {
                    // Without a main rig the spray goes toward negative z.
                    float side = -Mathf.Sign(info.mainRig != null ? info.mainRig.velocity.z : 1f);
                    Emit(new Vector3(-0.3f, low.position.y - 0.1f, low.position.z),
                        new Vector3(0f, Random.Range(1.5f, 4f), side * Random.Range(1f, 3f)),
                        new Color(0.85f, 0.95f, 1f, 0.9f), Random.Range(0.08f, 0.16f), 0.35f);
                }
            }

            // Volume rises from zero at speed 2.5 to 0.45 at 13.5; speed 8 gives 0.225. It moves
            // 2.5 per unscaled second, so it still fades while paused.
            float target = !PauseManager.isPaused && GameManager.inFight
                ? Mathf.Clamp01((speed - 2.5f) / 11f) * 0.45f : 0f;
            volume = Mathf.MoveTowards(volume, target, Time.unscaledDeltaTime * 2.5f);
            if (scrape != null)
            {
                scrape.volume = volume;
                // Pitch goes from 0.85 at rest to 1.2 at speed 20 and above.
                scrape.pitch = 0.85f + Mathf.Clamp01(speed / 20f) * 0.35f;
            }
        }

        // Emits a single particle with the given look.
        private static void Emit(Vector3 at, Vector3 vel, Color c, float size, float life)
        {
            // Shape is not applied, so the particle starts exactly at the given position.
            var ep = new ParticleSystem.EmitParams { position = at, velocity = vel, startColor = c, startSize = size, startLifetime = life, applyShapeToPosition = false };
            sparkle.Emit(ep, 1);
        }

        // A looping scrape of filtered noise with a gentle swell and occasional grains.
        private static AudioClip MakeScrape()
        {
            // The fixed seed makes the clip the same every time. The buffer holds n samples plus
            // attack more, and attack is passed on to Fx.Loop.
            int n = 44100, attack = 5512, i = 0;
            var audio = new float[n + attack];
            var rng = new System.Random(31);
            float warm = 0f, edge = 0f, air = 0f;
            for (; i < audio.Length; i++)
            {
                float t = (float)i / Fx.Rate;
                float raw = (float)rng.NextDouble() * 2 - 1;
                // warm is a slow low-pass of the noise, so crisp keeps the high part, and edge
                // smooths that again.
                warm += (raw - warm) * 0.08f;
                float crisp = raw - warm;
                edge += (crisp - edge) * 0.5f;
                // The swell follows |sin| at 1.5 cycles per second, staying between 0.55 and 1.
                float swell = 0.55f + 0.45f * Mathf.Pow(Mathf.Abs(Mathf.Sin(Mathf.PI * t * 1.5f)), 0.7f);
                // About 0.4% of samples get a random grain on top.
                float shard = rng.NextDouble() < 0.004 ? (float)rng.NextDouble() : 0f;
                float s = edge * 0.5f * swell + shard * raw * 0.5f;
                // Blends 20% of the previous output with the new sample as a one-pole smoothing.
                audio[i] = air * 0.2f + s * 0.8f;
                air = audio[i];
            }
            return Fx.Loop("IceScrape", audio, attack);
        }
    }
}
