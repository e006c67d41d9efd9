/*
 * Runs an earthquake round modifier. Start schedules the first quake 2.5 to 4 seconds ahead and
 * builds the audio. Each frame, Tick opens quake windows during local, unpaused fights, drives
 * rumble volume and camera shake from the half-sine envelope in Strength, and moves cracked
 * platforms from a warning wobble to a physics fall to deactivation. FixedTick uses the same
 * envelope to kick loose props and jolt living players. Stop removes everything it added and puts
 * each cracked platform back at its saved position, rotation and active state.
 */
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace RoundModifiers
{
    internal static class Quake
    {
        /// <summary>
        /// One cracked platform. It keeps the transform and active state that Stop restores, the
        /// time it drops, the Rigidbody added when it drops, its crack-line object, and whether it
        /// has fallen yet.
        /// </summary>
        private sealed class Piece
        {
            public GameObject Go;
            public Vector3 Pos;
            public Quaternion Rot;
            public bool WasActive;
            public float FallAt;
            public Rigidbody Added;
            public GameObject Cracks;
            public bool Fallen;
        }

        /// <summary>
        /// props is a cache of loose non-player bodies that FixedTick rebuilds at most every 0.5
        /// unscaled seconds. pieces holds every platform cracked this round, fallen ones included,
        /// until Stop clears it.
        /// </summary>
        private static readonly List<Rigidbody> props = new List<Rigidbody>();
        private static readonly List<Piece> pieces = new List<Piece>();

        /// <summary>
        /// Seconds between a crack appearing and its piece dropping. Tick also divides by this to
        /// ramp up the wobble.
        /// </summary>
        private const float CrackWarn = 1.6f;
        /// <summary>
        /// Fallen pieces stay in the list, so this caps the cracks for the whole round, not just
        /// those in flight.
        /// </summary>
        private const int MaxFalls = 3;

        private static bool on;
        private static float nextQuake;
        private static float quakeStart;
        private static float quakeEnd;
        private static float nextJolt;
        private static float nextShake;
        private static GameObject root;
        private static AudioSource rumbleSrc, fxSrc;
        /// <summary>
        /// Both clips are built once and survive Stop. Only the sources, which live on root, are
        /// discarded.
        /// </summary>
        private static AudioClip rumbleClip, crackClip;
        private static float propsAt;

        public static void Start()
        {
            on = true;
            nextQuake = Time.time + Random.Range(2.5f, 4f);
            // A negative end makes Strength return 0 until the first quake, because Time.time is
            // always greater than -1.
            quakeEnd = -1f;
            Build();
        }

        public static void Stop()
        {
            on = false;
            foreach (var p in pieces)
            {
                if (p.Added != null) Object.Destroy(p.Added);
                if (p.Cracks != null) Object.Destroy(p.Cracks);
                if (p.Go != null)
                {
                    p.Go.transform.position = p.Pos;
                    p.Go.transform.rotation = p.Rot;
                    p.Go.SetActive(p.WasActive);
                }
            }
            pieces.Clear();
            props.Clear();
            if (root != null) Object.Destroy(root);
            root = null;
            rumbleSrc = fxSrc = null;
        }

        /// <summary>
        /// Gives 0 at the start of the window, 1 at its midpoint and 0 again at quakeEnd, and stays
        /// 0 afterwards. For a 3 s quake, 0.75 s in gives sin(0.25π) ≈ 0.71.
        /// </summary>
        private static float Strength()
        {
            if (Time.time > quakeEnd) return 0f;
            return Mathf.Sin(Mathf.Clamp01((Time.time - quakeStart) / (quakeEnd - quakeStart)) * Mathf.PI);
        }

        public static void Tick()
        {
            if (!on) return;
            // The audio root is rebuilt whenever it is null.
            if (root == null) Build();
            // Quakes start, shake the camera and drop pieces only in local, unpaused fights.
            // Outside a fight, crack wobble and the rumble fade still run.
            bool fight = GameManager.inFight && !PauseManager.isPaused && !MatchmakingHandler.IsNetworkMatch;
            float t = Time.time;
            if (fight && t >= nextQuake)
            {
                quakeStart = t;
                quakeEnd = t + Random.Range(2.2f, 3.2f);
                // The next quake is timed from this quake's end, leaving a 4 to 7 s quiet gap.
                nextQuake = quakeEnd + Random.Range(4f, 7f);
                // A 75% chance per quake while fewer than MaxFalls pieces exist. Crack can still
                // find no candidate and add nothing.
                if (pieces.Count < MaxFalls && Random.value < 0.75f) Crack();
            }
            float s = Strength();
            if (rumbleSrc != null)
                rumbleSrc.volume = Mathf.MoveTowards(rumbleSrc.volume, PauseManager.isPaused ? 0f : s * 0.8f, Time.unscaledDeltaTime * 3f);
            if (fight && s > 0.05f && t >= nextShake)
            {
                // Shakes are limited to one every 0.09 s. Each points in a random Y-Z direction
                // and has length 0.45·s.
                nextShake = t + 0.09f;
                Fx.Shake(new Vector3(0f, Random.Range(-1f, 1f), Random.Range(-1f, 1f)).normalized * 0.45f * s);
            }
            foreach (var p in pieces)
            {
                if (p.Go == null) continue;
                if (!p.Fallen)
                {
                    if (t < p.FallAt)
                    {
                        // The wobble grows linearly from 0 at the crack to 0.05 at FallAt. At 0.8
                        // s before the fall: 0.05·(1 − 0.8/1.6) = 0.025.
                        float a = 0.05f * (1f - (p.FallAt - t) / CrackWarn);
                        p.Go.transform.position = p.Pos + new Vector3(0f, Random.Range(-a, a), Random.Range(-a, a));
                    }
                    else if (fight)
                    {
                        // If FallAt passes outside a fight, the piece waits until a fight resumes.
                        // Snapping back to Pos first makes it drop from its original spot and not
                        // from the last wobble offset.
                        p.Fallen = true;
                        p.Go.transform.position = p.Pos;
                        p.Added = p.Go.AddComponent<Rigidbody>();
                        p.Added.mass = 300f;
                        p.Added.interpolation = RigidbodyInterpolation.None;
                        p.Added.velocity = Vector3.down * 1.5f;
                        p.Added.angularVelocity = new Vector3(Random.Range(-0.6f, 0.6f), 0f, 0f);
                        // X position and Y/Z rotation are frozen, so the piece falls and tips only
                        // in the Y-Z plane, matching the X-axis spin set above.
                        p.Added.constraints = RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezeRotationY | RigidbodyConstraints.FreezeRotationZ;
                        if (fxSrc != null && crackClip != null) fxSrc.PlayOneShot(crackClip, 0.9f);
                        Fx.Shake(Vector3.up * 1.2f);
                    }
                }
                else if (p.Go.activeSelf && p.Go.transform.position.y < p.Pos.y - 60f)
                {
                    // The piece is hidden once it is 60 units below its start. Stop reactivates it
                    // according to WasActive.
                    p.Go.SetActive(false);
                }
            }
        }

        public static void FixedTick()
        {
            if (!on || !GameManager.inFight || MatchmakingHandler.IsNetworkMatch) return;
            float s = Strength();
            if (s <= 0.05f) return;
            // The cache refresh runs on unscaled time. It skips kinematic bodies and anything
            // whose root has a Controller, so players are left to the jolt below.
            if (Time.unscaledTime > propsAt)
            {
                propsAt = Time.unscaledTime + 0.5f;
                props.Clear();
                foreach (var rb in Object.FindObjectsOfType<Rigidbody>())
                    if (rb != null && !rb.isKinematic && rb.transform.root.GetComponent<Controller>() == null)
                        props.Add(rb);
            }
            float t = Time.time;
            // This is the chance per physics step. At s = 1 with a 0.02 s step it is 0.07, about
            // 3.5 kicks per second per prop.
            float chance = 3.5f * s * Time.fixedDeltaTime;
            foreach (var rb in props)
            {
                if (rb == null || rb.isKinematic || Random.value > chance) continue;
                // The body added to a falling piece is left out so that its fall is not disturbed.
                if (pieces.Exists(p => p.Added == rb)) continue;
                rb.AddForce(new Vector3(0f, Random.Range(3f, 7f) * s, Random.Range(-1.5f, 1.5f) * s), ForceMode.VelocityChange);
                rb.AddTorque(new Vector3(Random.Range(-4f, 4f), 0f, 0f), ForceMode.VelocityChange);
            }
            if (t >= nextJolt)
            {
                // Every 0.25 to 0.45 s each living player gets one random force. The same force
                // goes to all of that player's non-kinematic bodies, so the ragdoll moves as a
                // whole.
                nextJolt = t + Random.Range(0.25f, 0.45f);
                foreach (var c in Players.Alive())
                {
                    var f = new Vector3(0f, Random.Range(2f, 4.5f), Random.Range(-2f, 2f)) * s;
                    foreach (var r in c.GetComponentsInChildren<Rigidbody>())
                        if (!r.isKinematic) r.AddForce(f, ForceMode.VelocityChange);
                }
            }
        }

        private static void Crack()
        {
            var gm = GameManager.Instance;
            var map = gm != null ? gm.currentMapInfo : null;
            if (map == null) return;
            var cols = new List<BoxCollider>();
            float width = 0f;
            // width ends up as the Z size of the widest solid, static, enabled box on the map,
            // which the candidate filter uses as a reference.
            foreach (var b in map.GetComponentsInChildren<BoxCollider>())
                if (!b.isTrigger && b.attachedRigidbody == null && b.enabled)
                {
                    width = Mathf.Max(width, b.bounds.size.z);
                    cols.Add(b);
                }
            // Fx.View gives the view centre and half extents, which limit the candidates to what
            // is on screen.
            Fx.View(out var pos, out var halfHeight, out var halfWidth);
            var pick = new List<BoxCollider>();
            foreach (var b in cols)
            {
                var bb = b.bounds;
                if (bb.size.z < 1.2f) continue;
                // Rejects boxes under 1.2 wide, boxes at least 95% as wide as the widest one,
                // boxes wider than the half view, boxes taller than 5, boxes centred outside the
                // view, the map root, boxes with no renderer, objects with more than one collider,
                // destructibles, and boxes already cracked.
                if (bb.size.z >= width * 0.95f) continue;
                if (bb.size.z > halfWidth) continue;
                if (bb.size.y > 5f) continue;
                if (Mathf.Abs(bb.center.z - pos.z) > halfWidth) continue;
                if (Mathf.Abs(bb.center.y - pos.y) > halfHeight) continue;
                var go = b.gameObject;
                if (go == map.gameObject) continue;
                if (go.GetComponent<Renderer>() == null) continue;
                if (go.GetComponentsInChildren<Collider>().Length != 1) continue;
                if (go.GetComponent<DestructiblePiece>() != null) continue;
                if (pieces.Exists(p => p.Go == go)) continue;
                pick.Add(b);
            }
            if (pick.Count == 0) return;
            var box = pick[Random.Range(0, pick.Count)];
            var piece = new Piece
            {
                Go = box.gameObject,
                Pos = box.transform.position,
                Rot = box.transform.rotation,
                WasActive = box.gameObject.activeSelf,
                FallAt = Time.time + CrackWarn,
            };
            piece.Cracks = Cracks(box.bounds);
            // The world position is kept while parenting, so the crack lines stay in place and
            // then fall with the piece.
            piece.Cracks.transform.SetParent(box.transform, true);
            pieces.Add(piece);
        }

        private static GameObject Cracks(Bounds b)
        {
            // One line per 1.5 units of width, clamped to 2–5. A 4-wide box gives (int)2.67 = 2,
            // and a 9-wide box gives 6, clamped to 5.
            int n = Mathf.Clamp((int)(b.size.z / 1.5f), 2, 5);
            var w = new GameObject("QuakeCracks");
            // The container sits 0.05 in front of the box's minimum-X face, centred on the box in
            // Y and Z.
            w.transform.position = new Vector3(b.min.x - 0.05f, b.center.y, b.center.z);
            for (int i = 0; i < n; i++)
            {
                var line = new GameObject("Crack").AddComponent<LineRenderer>();
                line.transform.SetParent(w.transform, false);
                line.useWorldSpace = false;
                line.material = Fx.Mat(new Color(0.08f, 0.06f, 0.05f, 0.9f));
                line.startWidth = 0.12f;
                line.endWidth = 0.03f;
                line.positionCount = 6;
                float z = Random.Range(-0.4f, 0.4f) * b.size.z;
                float h = b.size.y * 0.5f;
                for (int j = 0; j < 6; j++)
                {
                    // Each line runs from the top edge down to a random depth of 20–100% of the
                    // half height below the centre, while z takes a random walk that is clamped
                    // inside the box's width.
                    float y = Mathf.Lerp(h, -h * Random.Range(0.2f, 1f), j / 5f);
                    z += Random.Range(-0.35f, 0.35f);
                    line.SetPosition(j, new Vector3(0f, y, Mathf.Clamp(z, -b.size.z * 0.5f, b.size.z * 0.5f)));
                }
            }
            return w;
        }

        private static void Build()
        {
            root = new GameObject("RoundModifiersQuake");
            // The rumble is generated once from a fixed seed, so the waveform is the same every
            // run. White noise is smoothed twice, amplified 14×, shaped by a swell sw ranging from
            // 0.2 to 1.0, given a 38 Hz sine component, and clamped to ±1.
            if (rumbleClip == null)
            {
                const int span = Fx.Rate * 3;
                const int offset = Fx.Rate / 2;
                // The buffer is 3.5 s long: the 3 s span plus a half-second offset that is passed
                // to Fx.Loop.
                var d = new float[span + offset];
                var rnd = new System.Random(77);
                float v = 0f, slow = 0f;
                for (int i = 0; i < d.Length; i++)
                {
                    float ti = (float)i / Fx.Rate;
                    float w = (float)rnd.NextDouble() * 2f - 1f;
                    v += (w - v) * 0.012f;
                    slow += (v - slow) * 0.05f;
                    float sw = 0.6f + 0.4f * Mathf.Sin(ti * 7.3f) * Mathf.Sin(ti * 2.1f);
                    d[i] = Mathf.Clamp(slow * 14f * sw + Mathf.Sin(2f * Mathf.PI * 38f * ti) * 0.15f * sw, -1f, 1f);
                }
                rumbleClip = Fx.Loop("QuakeRumble", d, offset);
                crackClip = Fx.Boom("QuakeCrack", 21, 1.2f, 0.25f);
            }
            rumbleSrc = Fx.Source(root);
            rumbleSrc.clip = rumbleClip;
            rumbleSrc.loop = true;
            // The rumble starts silent, and Tick raises it with Strength.
            rumbleSrc.volume = 0f;
            rumbleSrc.Play();
            fxSrc = Fx.Source(root);
        }
    }
}
