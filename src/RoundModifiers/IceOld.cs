/*
 * Between Start and Stop the map is turned to ice, and Stop puts the map and players back as they
 * were. Start slows each character's steering once. Freeze then swaps physics materials and tints
 * renderers, saving every original in the static tables. Build hangs wash quads, a frost ribbon, a
 * sparkle particle system and a looping scrape sound under one root object, and Relist snapshots
 * the characters and their rigidbodies. Tick and FixedTick do nothing while on is false and
 * otherwise work only from those snapshots and tables; Stop restores each change from the tables
 * and clears them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoundModifiers
{
    // Ice round. Every map collider gets a low-friction material. Lit meshes and sprites get a blue tint, using one shared
    // material copy per original. Wash quads and a frost ribbon mark the floors. Characters steer with less force and keep
    // only part of their linear drag along z.
    internal static class Ice
    {
        private static readonly Color IceBlue = new Color(0.72f, 0.9f, 1f);
        /// <summary>
        /// Maps each Movement to the factor its forces were multiplied by, so Stop can divide by
        /// the same factor. Start skips a Movement already listed, so a second Start can't slow it
        /// twice. For example, a forceMultiplier of 10 becomes 4 on ice and goes back to 10 after
        /// Stop.
        /// </summary>
        private static readonly Dictionary<Movement, float> slowed = new Dictionary<Movement, float>();
        /// <summary>
        /// Maps each collider to its original sharedMaterial, which may be null; Freeze skips
        /// colliders already listed, so a repeat call never records the ice copy as the original.
        /// </summary>
        private static readonly Dictionary<Collider, PhysicMaterial> mats = new Dictionary<Collider, PhysicMaterial>();
        /// <summary>
        /// Maps each original physics material to its ice copy. Stop does not clear this table, so
        /// a later round reuses the same copy, and Freeze remakes any copy that has been destroyed.
        /// </summary>
        private static readonly Dictionary<PhysicMaterial, PhysicMaterial> iced = new Dictionary<PhysicMaterial, PhysicMaterial>();
        private static readonly Dictionary<Renderer, Material[]> looks = new Dictionary<Renderer, Material[]>();
        /// <summary>
        /// Every Material created here: tinted copies, wash, frost and glint materials. Stop
        /// destroys them all.
        /// </summary>
        private static readonly List<Material> made = new List<Material>();
        /// <summary>
        /// Maps each original material to its tinted copy, so renderers that share a material also
        /// share one copy.
        /// </summary>
        private static readonly Dictionary<Material, Material> tinted = new Dictionary<Material, Material>();
        /// <summary>
        /// Holds one entry per flat static top: x is min x, y is top y, z is min z and w is max z
        /// of the bounds. heights holds the matching depth at the same index.
        /// </summary>
        private static readonly List<Vector4> tops = new List<Vector4>();
        private static readonly List<float> heights = new List<float>();
        private static readonly List<Collider> statics = new List<Collider>(); // one round's static colliders, frosted
        /// <summary>
        /// Sample points along the drawn frost ribbon, filled by Strip; Tick picks gleam positions
        /// from them.
        /// </summary>
        private static readonly List<Vector3> spots = new List<Vector3>();
        private static readonly Dictionary<SpriteRenderer, Color> spriteColors = new Dictionary<SpriteRenderer, Color>();
        /// <summary>
        /// Parallel to bodies: bodies[p] holds the rigidbodies under players[p], both taken in the
        /// same Relist.
        /// </summary>
        private static readonly List<Controller> players = new List<Controller>();
        private static readonly List<Rigidbody[]> bodies = new List<Rigidbody[]>();
        private const float DragKeep = 0.22f;   // share of the normal linear drag along z that a body keeps on ice
        private const float ForceKeep = 0.40f;  // share of the normal steering force kept on ice
        private static bool on;
        private static PhysicMaterial plainIce;
        private static Mesh frostMesh;
        private static float topsLength;
        private static GameObject root;
        private static ParticleSystem sparkle;
        private static AudioSource scrape;
        private static AudioClip scrapeClip;
        private static float volume;
        private static float listedAt;

        /// <summary>
        /// Freeze must run before Build, because Build reads the tops, heights and statics that
        /// Freeze fills. Relist comes last, so Tick starts with a current snapshot.
        /// </summary>
        public static void Start()
        {
            on = true;
            foreach (Controller controller in Players.List())
            {
                Movement movement = controller.GetComponent<Movement>();
                if (movement == null || slowed.ContainsKey(movement)) continue;
                movement.forceMultiplier *= ForceKeep;
                if (movement.rigsToMove != null)
                    foreach (RigidbodyMovement rig in movement.rigsToMove) rig.forceMultiplier *= ForceKeep;
                slowed[movement] = ForceKeep;
            }
            Freeze();
            Build();
            Relist();
        }

        /// <summary>
        /// Entries whose object has been destroyed since Start compare equal to null and are
        /// skipped. plainIce, the iced table and scrapeClip are kept for the next round.
        /// </summary>
        public static void Stop()
        {
            on = false;
            foreach (KeyValuePair<Movement, float> kept in slowed)
            {
                Movement movement = kept.Key;
                if (movement == null) continue;
                movement.forceMultiplier /= kept.Value;
                if (movement.rigsToMove != null)
                    foreach (RigidbodyMovement rig in movement.rigsToMove) rig.forceMultiplier /= kept.Value;
            }
            slowed.Clear();
            foreach (KeyValuePair<Collider, PhysicMaterial> kept in mats)
                if (kept.Key != null) kept.Key.sharedMaterial = kept.Value;
            mats.Clear();
            foreach (KeyValuePair<Renderer, Material[]> kept in looks)
                if (kept.Key != null) kept.Key.sharedMaterials = kept.Value;
            looks.Clear();
            foreach (Material material in made)
                if (material != null) UnityEngine.Object.Destroy(material);
            made.Clear();
            tinted.Clear();
            tops.Clear();
            heights.Clear();
            statics.Clear();
            spots.Clear();
            foreach (KeyValuePair<SpriteRenderer, Color> kept in spriteColors)
                if (kept.Key != null) kept.Key.color = kept.Value;
            spriteColors.Clear();
            if (frostMesh != null) UnityEngine.Object.Destroy(frostMesh);
            frostMesh = null;
            players.Clear();
            bodies.Clear();
            if (root != null) UnityEngine.Object.Destroy(root);
            root = null;
            sparkle = null;
            scrape = null;
        }

        // Swaps the current map's physics materials and colours, remembering the originals for Stop. Skipped in network matches.
        private static void Freeze()
        {
            GameManager instance = GameManager.Instance;
            MapInfo map = instance != null ? instance.currentMapInfo : null;
            // With no map, or in a network match, the map stays unchanged and tops and statics
            // stay empty, so Build makes no wash quads or ribbon; the steering change from Start
            // still applies.
            if (map == null || MatchmakingHandler.IsNetworkMatch) return;
            if (plainIce == null) plainIce = NewIce(null);
            foreach (Collider collider in map.GetComponentsInChildren<Collider>())
            {
                if (collider.isTrigger || mats.ContainsKey(collider)) continue;
                PhysicMaterial kept = collider.sharedMaterial;
                mats[collider] = kept;
                PhysicMaterial replacement;
                // A null original gets the shared plainIce; any other original gets its own ice
                // copy, which keeps its bounce settings.
                if (kept == null) replacement = plainIce;
                else if (!iced.TryGetValue(kept, out replacement) || replacement == null)
                    iced[kept] = replacement = NewIce(kept);
                collider.sharedMaterial = replacement;
                if (collider.attachedRigidbody == null && collider.enabled) statics.Add(collider);
                // At most 160 tops are kept, which caps the number of wash quads Build makes.
                if (collider.attachedRigidbody == null && tops.Count < 160)
                {
                    Bounds b = collider.bounds;
                    // A collider counts as a top when it stands within about 14 degrees of
                    // upright, is at least 0.8 long along z and 0.15 thick, and is under 400 long.
                    // In the example arena the floor, platforms, walls and lava all pass; the
                    // floor gives (-2, -1, -20, 20) with depth 1.
                    if (collider.transform.up.y > 0.97f && b.size.z >= 0.8f && b.size.y >= 0.15f && b.size.z < 400f)
                    {
                        tops.Add(new Vector4(b.min.x, b.max.y, b.min.z, b.max.z));
                        heights.Add(Mathf.Min(b.size.y, 8f));
                    }
                }
            }
            foreach (Renderer renderer in map.GetComponentsInChildren<Renderer>())
            {
                if (!(renderer is MeshRenderer) && !(renderer is SpriteRenderer)) continue; // particles and trails are left alone
                SpriteRenderer sprite = renderer as SpriteRenderer;
                if (sprite != null)
                {
                    Color lit = sprite.color;
                    spriteColors[sprite] = lit;
                    // Moves the colour 35% of the way toward IceBlue scaled by brightness, with a
                    // scale of at least 0.55. For example, grey (0.5, 0.5, 0.5) has grayscale 0.5
                    // and scale 0.625, so the target is (0.45, 0.56, 0.63) and the result is about
                    // (0.48, 0.52, 0.54).
                    Color light = Color.Lerp(lit, IceBlue * Mathf.Max(0.55f, lit.grayscale * 1.25f), 0.35f);
                    // Multiplying IceBlue by the scale also scales its alpha, so the original
                    // alpha is put back.
                    light.a = lit.a;
                    sprite.color = light;
                    continue;
                }
                Material[] drawn = renderer.sharedMaterials;
                Material[] wash = new Material[drawn.Length];
                bool changed = false;
                for (int i = 0; i < drawn.Length; i++)
                {
                    wash[i] = drawn[i];
                    if (drawn[i] == null || !drawn[i].HasProperty("_Color")) continue;
                    Material light;
                    if (tinted.TryGetValue(drawn[i], out light) && light != null) { wash[i] = light; changed = true; continue; }
                    // The tint goes on a new copy, so the original, and every other object using
                    // it, is left unchanged.
                    light = new Material(drawn[i]);
                    tinted[drawn[i]] = light;
                    Color lit = light.color;
                    float alpha = lit.a;
                    lit = Color.Lerp(lit, IceBlue * Mathf.Max(0.55f, lit.grayscale * 1.25f), 0.35f);
                    lit.a = alpha;
                    light.color = lit;
                    wash[i] = light;
                    made.Add(light);
                    changed = true;
                }
                // A renderer with nothing tinted is not recorded, so Stop leaves it alone.
                if (!changed) continue;
                looks[renderer] = drawn;
                renderer.sharedMaterials = wash;
            }
        }

        // Builds one ribbon for each run of walkable surface along z on the static colliders that cross x = 0.
        // The ribbon has a bright gloss at the surface that fades out below it.
        private static void Frost()
        {
            List<Vector3> verts = new List<Vector3>();
            List<Color> colors = new List<Color>();
            List<int> tris = new List<int>();
            Color sheen = new Color(1f, 1f, 1f, 0.95f);
            Color bright = new Color(0.82f, 0.95f, 1f, 0.85f);
            Color hair = new Color(0.62f, 0.86f, 1f, 0.38f);
            Color clear = new Color(0.62f, 0.86f, 1f, 0f);
            float[] dy = { 0.04f, -0.02f, -0.02f, -0.20f, -0.20f, -1f }; // vertical offsets of the ribbon's edges from the surface
            // Strip pairs the edges as (0,1), (2,3) and (4,5), which gives three bands: white from
            // 0.04 above the surface to 0.02 below, pale blue down to 0.20 below, then a band
            // fading to clear at 1 below.
            Color[] col = { sheen, sheen, bright, bright, hair, clear };
            const float step = 0.25f; // sampling distance along z
            const float laps = 0.03f; // how far the ribbon sits past the collider's near x side
            List<Vector3> run = new List<Vector3>();
            spots.Clear();
            foreach (Collider collider in statics)
            {
                if (collider == null) continue; // destroyed since the round began
                if (verts.Count > 50000) break;
                Bounds b = collider.bounds;
                if (b.size.z > 400f || b.size.y > 400f || b.min.x > 0.5f || b.max.x < -0.5f) continue; // huge colliders and those off the play plane
                // For example, the arena floor's min x of -2 gives a ribbon at x = -2.03.
                float owedX = Mathf.Max(b.min.x - laps, -3f);
                run.Clear();
                // Samples every 0.25, starting 0.05 inside each z end; the 0.001 allows for float
                // drift. The arena floor, from z -20 to 20, gives 160 samples.
                for (float z = b.min.z + 0.05f; z <= b.max.z - 0.05f + 0.001f; z += step)
                {
                    RaycastHit hit;
                    // Collider.Raycast tests only this collider. The ray starts 0.5 above the top
                    // and reaches 0.5 past the bottom. A face steeper than about 57 degrees does
                    // not count and ends the run.
                    bool caught = collider.Raycast(new Ray(new Vector3(0f, b.max.y + 0.5f, z), Vector3.down), out hit, b.size.y + 1f)
                        && hit.normal.y > 0.55f;
                    if (caught && run.Count > 0 && Mathf.Abs(hit.point.y - run[run.Count - 1].y) > 0.4f) // split the ribbon at a step in height
                    { Strip(run, verts, colors, tris, dy, col); run.Clear(); }
                    if (caught) run.Add(new Vector3(owedX, hit.point.y, z));
                    else if (run.Count > 0)
                    { Strip(run, verts, colors, tris, dy, col); run.Clear(); }
                }
                // Flushes the run still open at the collider's far end; Strip ignores runs of
                // fewer than two samples.
                Strip(run, verts, colors, tris, dy, col);
            }
            if (verts.Count == 0) return;
            // Frost runs again whenever Tick rebuilds the visuals, so the previous mesh is
            // destroyed first.
            if (frostMesh != null) UnityEngine.Object.Destroy(frostMesh);
            Mesh mesh = new Mesh();
            mesh.name = "IceFrost";
            frostMesh = mesh;
            frostMesh.SetVertices(verts);
            frostMesh.SetColors(colors);
            frostMesh.SetTriangles(tris, 0);
            frostMesh.RecalculateBounds();
            GameObject part = new GameObject("Frost");
            part.transform.SetParent(root.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = frostMesh;
            MeshRenderer shown = part.AddComponent<MeshRenderer>();
            Material additive = Fx.Mat(Color.white);
            made.Add(additive);
            shown.sharedMaterial = additive;
            shown.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; // a thin strip on the floor casts no shadow
        }

        /// <summary>
        /// Adds one vertex per dy entry for each sample, so sample c's vertices start at i0 + 6c,
        /// and a and b are the same edge on neighbouring samples. Each band between two neighbours
        /// gets two triangles. For example, a run of 3 samples gives 18 vertices and 2 × 3 × 2 = 12
        /// triangles. Samples from runs too short to draw never reach spots.
        /// </summary>
        private static void Strip(List<Vector3> run, List<Vector3> verts, List<Color> cols, List<int> tris, float[] dy, Color[] dc)
        {
            if (run.Count < 2) return;
            int i0 = verts.Count;
            int n = dy.Length;
            foreach (Vector3 at in run)
            {
                spots.Add(at);
                for (int k = 0; k < n; k++)
                {
                    verts.Add(new Vector3(at.x, at.y + dy[k], at.z));
                    cols.Add(dc[k]);
                }
            }
            for (int c = 0; c < run.Count - 1; c++)
            {
                int a = i0 + c * n;
                int b = a + n;
                for (int k = 0; k < n; k += 2)
                {
                    tris.Add(a + k); tris.Add(b + k); tris.Add(a + k + 1);
                    tris.Add(b + k); tris.Add(b + k + 1); tris.Add(a + k + 1);
                }
            }
        }

        /// <summary>
        /// Friction 0.02 with Multiply gives 0.02 times the other surface's friction, e.g. 0.012
        /// against 0.6. Unity uses the higher-priority combine mode of the two materials, so
        /// Maximum on the other side wins. Bounce settings are copied from the original, or 0 and
        /// Average if there is none.
        /// </summary>
        private static PhysicMaterial NewIce(PhysicMaterial like)
        {
            PhysicMaterial ice = new PhysicMaterial("RoundModifiersIce");
            ice.dynamicFriction = 0.02f;
            ice.staticFriction = 0.02f;
            ice.frictionCombine = PhysicMaterialCombine.Multiply;
            ice.bounciness = like != null ? like.bounciness : 0f;
            ice.bounceCombine = like != null ? like.bounceCombine : PhysicMaterialCombine.Average;
            return ice;
        }

        private static void Build()
        {
            root = new GameObject("RoundModifiersIce");
            topsLength = 0f; // summed over the wash quads below
            for (int i = 0; i < tops.Count; i++)
            {
                Vector4 top = tops[i];
                // For example, the floor top (-2, -1, -20, 20) with depth 1 gives a 40 by 1 quad
                // centred at (-2.01, -1.5, 0), with its upper edge on the surface.
                float along = top.w - top.z;
                float across = (top.z + top.w) * 0.5f;
                float depth = heights[i];
                topsLength += along;
                // Each quad's material goes into made so Stop destroys it; the quad's alpha is
                // DragKeep, 0.22.
                made.Add(Fx.Quad(root.transform, "Wash", new Vector3(top.x - 0.01f, top.y - depth * 0.5f, across), new Vector2(along, depth), new Color(0.45f, 0.78f, 1f, DragKeep)).GetComponent<Renderer>().sharedMaterial);
            }
            Frost();

            GameObject start = new GameObject("Sparkle"); // short-lived gleams that form on the frosted floor
            start.transform.SetParent(root.transform, false);
            sparkle = start.AddComponent<ParticleSystem>();
            sparkle.Stop(); // particles are only spawned through Emit
            ParticleSystem.MainModule main = sparkle.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.8f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.24f);
            // 0.785 radians is about 45 degrees.
            main.startRotation = 0.785f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 300;
            ParticleSystem.EmissionModule emission = sparkle.emission;
            emission.rateOverTime = 0f;
            ParticleSystem.SizeOverLifetimeModule lifetime = sparkle.sizeOverLifetime;
            lifetime.enabled = true;
            // Each particle grows from nothing to full size over the first 30% of its life, then
            // shrinks back to nothing.
            lifetime.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0f)));
            Material glint = Fx.Mat(Color.white);
            made.Add(glint);
            start.GetComponent<ParticleSystemRenderer>().material = glint;
            sparkle.Play();

            // The clip is generated once and kept across rounds, because Stop leaves scrapeClip
            // set.
            if (scrapeClip == null) scrapeClip = MakeScrape();
            scrape = Fx.Source(root);
            scrape.clip = scrapeClip;
            scrape.loop = true;
            scrape.volume = 0f;
            scrape.Play();
            volume = 0f;
        }

        // Snapshot of the characters and all their rigidbodies; refreshed every half second from Tick.
        private static void Relist()
        {
            players.Clear();
            bodies.Clear();
            foreach (Controller controller in Players.List())
            {
                players.Add(controller);
                bodies.Add(controller.GetComponentsInChildren<Rigidbody>());
            }
            listedAt = Time.unscaledTime;
        }

        // Gives back along z the part of a tick's linear drag above DragKeep, so bodies slide further on ice.
        public static void FixedTick()
        {
            if (!on || !GameManager.inFight) return;
            float dt = Time.fixedDeltaTime;
            for (int p = 0; p < bodies.Count; p++)
            {
                Rigidbody[] parts = bodies[p];
                if (players[p] == null) continue; // the character was removed since the last snapshot
                for (int r = 0; r < parts.Length; r++)
                {
                    Rigidbody part = parts[r];
                    if (part == null || part.isKinematic) continue;
                    float kept = part.drag * dt; // fraction of velocity the drag removes this tick
                    if (kept <= 0.001f || kept >= 0.9f) continue; // no drag, or so much that the correction would blow up
                    // Assumes that drag scales velocity by (1 - kept) each step; the added change
                    // makes the z velocity scale by (1 - DragKeep × kept) instead. For example,
                    // drag 2 with a 0.02 step gives kept 0.04 and a ratio of 0.9912 / 0.96 ≈
                    // 1.0325, so a z speed of 10 gets 0.325 back (an acceleration of 16.25 for one
                    // step). x and y keep their full drag.
                    float extra = part.velocity.z * ((1f - DragKeep * kept) / (1f - kept) - 1f);
                    part.AddForce(new Vector3(0f, 0f, extra / dt), ForceMode.Acceleration);
                }
            }
        }

        public static void Tick()
        {
            if (!on) return;
            if (root == null) Build(); // the visuals were destroyed; rebuild them
            // Uses unscaled time, so the half-second refresh keeps going while the game is paused
            // or slowed.
            if (Time.unscaledTime > listedAt + 0.5f) Relist();
            float dt = Time.deltaTime;
            // At most one gleam per frame, with a chance of rate × dt, where rate is 0.06 per spot
            // held between 4 and 40. For example, 160 spots give 9.6 a second, a chance of about
            // 0.16 per frame at 60 frames per second.
            if (sparkle != null && spots.Count > 0 && !PauseManager.isPaused && UnityEngine.Random.value < Mathf.Clamp(spots.Count * 0.06f, 4f, 40f) * dt)
            {
                Vector3 at = spots[UnityEngine.Random.Range(0, spots.Count)];
                Vector3 glint = new Vector3(at.x - 0.07f, at.y - UnityEngine.Random.Range(0f, 0.12f), at.z); // just below the surface
                // About one gleam in seven is a double: a wide pale-blue halo plus a smaller white
                // core 0.01 further along -x.
                if (UnityEngine.Random.value < 0.14f)
                {
                    Emit(glint, Vector3.zero, new Color(0.75f, 0.9f, 1f, 0.45f), UnityEngine.Random.Range(0.5f, 0.7f), 0.55f);
                    Emit(glint + new Vector3(-0.01f, 0f, 0f), Vector3.zero, Color.white, UnityEngine.Random.Range(0.26f, 0.34f), 0.55f);
                }
                else Emit(glint, Vector3.zero, Color.white, UnityEngine.Random.Range(0.1f, 0.24f), UnityEngine.Random.Range(0.35f, 0.8f));
            }
            float fastest = 0f;
            for (int p = 0; p < players.Count; p++)
            {
                Controller controller = players[p];
                if (!Players.IsAlive(controller)) continue;
                CharacterInformation info = controller.GetComponent<CharacterInformation>();
                if (info == null || info.sinceGrounded > 0.15f) continue; // an airborne character is not scraping anything
                Rigidbody low = null;
                float speed = 0f;
                Rigidbody[] parts = bodies[p];
                for (int i = 0; i < parts.Length; i++)
                {
                    Rigidbody part = parts[i];
                    if (part == null) continue;
                    if (low == null || part.position.y < low.position.y) low = part;
                    speed = Mathf.Max(speed, Mathf.Abs(part.velocity.z));
                }
                if (info.mainRig != null) speed = Mathf.Abs(info.mainRig.velocity.z); // the main body's speed wins when there is one
                fastest = Mathf.Max(fastest, speed); // the fastest grounded character drives the scrape sound
                // Sparks need a speed above 3.5 and come with a chance of speed × 3 × dt per
                // frame, e.g. 0.25 at speed 5 and 60 frames per second. They fly up and against
                // the main body's z direction, or toward -z when there is no main body.
                if (low != null && speed > 3.5f && !PauseManager.isPaused && UnityEngine.Random.value < speed * 3f * dt)
                    Emit(new Vector3(-0.3f, low.position.y - 0.1f, low.position.z), new Vector3(0f, UnityEngine.Random.Range(1.5f, 4f), -Mathf.Sign(info.mainRig != null ? info.mainRig.velocity.z : 1f) * UnityEngine.Random.Range(1f, 3f)), new Color(0.85f, 0.95f, 1f, 0.9f), UnityEngine.Random.Range(0.08f, 0.16f), 0.35f);
            }
            // Silent while paused or outside a fight.
            float target = PauseManager.isPaused || !GameManager.inFight ? 0f : Mathf.Clamp01((fastest - 2.5f) / 11f) * 0.45f;
            // The target rises from 0 at speed 2.5 to its 0.45 cap at 13.5; speed 8 gives 0.225.
            // Volume moves toward it at 2.5 per unscaled second, so silence to full takes 0.18 s.
            volume = Mathf.MoveTowards(volume, target, Time.unscaledDeltaTime * 2.5f);
            // Pitch runs from 0.85 at rest to 1.2 at speed 20 and above.
            if (scrape != null) { scrape.volume = volume; scrape.pitch = 0.85f + Mathf.Clamp01(fastest / 20f) * 0.35f; }
        }

        /// <summary>
        /// Each particle gets exactly the values passed; applyShapeToPosition false keeps the
        /// position as given.
        /// </summary>
        private static void Emit(Vector3 at, Vector3 vel, Color c, float size, float life)
        {
            ParticleSystem.EmitParams ep = new ParticleSystem.EmitParams();
            ep.position = at;
            ep.velocity = vel;
            ep.startColor = c;
            ep.startSize = size;
            ep.startLifetime = life;
            ep.applyShapeToPosition = false;
            sparkle.Emit(ep, 1);
        }

        private static AudioClip MakeScrape()
        {
            // One second at 44100 samples plus an eighth-second tail of 5512 (integer division),
            // 49612 samples in all. The fixed seed makes the same clip on every run.
            int rate = 44100, tail = 44100 / 8;
            float[] d = new float[rate + tail];
            System.Random rng = new System.Random(31);
            float b = 0f, fast = 0f, follow = 0f;
            for (int i = 0; i < d.Length; i++)
            {
                // tm counts half-seconds. |sin(1.5π·tm)| repeats every third of a second, so the
                // gust swings between 0.55 and 1 three times a second.
                float tm = i / (float)(rate / 2);
                float white = (float)rng.NextDouble() * 2f - 1f;
                b += (white - b) * 0.08f; // low-passed noise; white minus it keeps the high part
                float high = white - b;
                fast += (high - fast) * 0.5f; // a lighter smoothing of the high part
                float gust = 0.55f + 0.45f * Mathf.Pow(Mathf.Abs(Mathf.Sin(Mathf.PI * tm * 1.5f)), 0.7f); // slow swell in loudness
                // Rare crackles on top of the hiss.
                float sparse = rng.NextDouble() < 0.004 ? (float)rng.NextDouble() : 0f;
                // A crackle lands on about 0.4% of samples, some 176 a second, each a random 0 to
                // 1 times the noise, then halved.
                float scrape = fast * 0.5f * gust + sparse * white * 0.5f;
                d[i] = follow * 0.2f + scrape * 0.8f; // light smoothing of the output
                follow = d[i];
            }
            return Fx.Loop("IceScrape", d, tail);
        }
    }
}
