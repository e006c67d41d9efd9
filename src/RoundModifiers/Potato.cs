/*
 * Runs the Hot Potato round from static state, and Tick does nothing until Start has switched it
 * on. Start sets the first delay and fuse, then builds the bomb, ring, blast sphere, audio and
 * fuse label. Tick hands the bomb to a random living player and passes it on contact. It burns the
 * fuse only during live, unpaused local fights and calls Explode when the fuse runs out; Show then
 * positions the visuals. Explode kills the holder, knocks nearby players away and restarts the
 * fuse for the next holder. Stop destroys the built objects and clears their references so they
 * are built again.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using SFQoL;
using UnityEngine;

namespace RoundModifiers
{
    // Hot Potato: a bomb passes between touching players and blows up whoever holds it when the fuse runs out.
    internal static class Potato
    {
        /// <summary>
        /// Distances are measured with x dropped, in the side-on plane.
        /// </summary>
        private const float Touch = 0.85f;
        /// <summary>
        /// Seconds after a hand-over during which the bomb cannot pass again, so two touching
        /// players do not trade it back every frame.
        /// </summary>
        private const float PassCooldown = 0.7f;
        private const float BlastRadius = 3.6f;

        private static bool on;
        private static Controller holder;
        private static float fuse;
        /// <summary>
        /// Time.time at which a new holder may be chosen once nobody holds the bomb.
        /// </summary>
        private static float giveAt;
        private static float cooldownUntil;
        private static float nextTick;
        private static float boomFlashUntil;
        private static Vector3 boomAt;
        private static GameObject root;
        private static GameObject bomb;
        private static GameObject spark;
        private static GameObject ring;
        private static GameObject blast;
        private static Canvas canvas;
        private static TMPro.TextMeshProUGUI label;
        private static AudioSource src;
        private static AudioClip tickClip;
        private static AudioClip passClip;
        private static AudioClip boomClip;

        public static void Start()
        {
            on = true;
            holder = null;
            giveAt = Time.time + 1.6f;
            fuse = UnityEngine.Random.Range(8f, 11f);
            Build();
        }

        public static void Stop()
        {
            on = false;
            holder = null;
            // Destroying root also removes the bomb, the blast and their children. The generated
            // clips stay, so MakeSounds runs only once.
            if (root != null)
            {
                UnityEngine.Object.Destroy(root);
            }
            if (canvas != null)
            {
                UnityEngine.Object.Destroy(canvas.gameObject);
            }
            root = null;
            canvas = null;
            bomb = null;
            label = null;
            src = null;
        }

        public static void Tick()
        {
            if (!on)
            {
                return;
            }
            // Unity's null check also catches destroyed objects, so if either one is gone, Build
            // recreates just that part.
            if (root == null || canvas == null)
            {
                Build();
            }
            SFQoL.Ui.Attach(canvas);
            bool inPlay = GameManager.inFight && !PauseManager.isPaused && !MatchmakingHandler.IsNetworkMatch;
            List<Controller> alive = Players.Alive();
            // A holder who died drops the bomb. The fuse is raised to at least 5 s (1.2 becomes 5,
            // 8 stays 8), and a new holder is picked 0.6 s later.
            if (holder != null && !Players.IsAlive(holder))
            {
                holder = null;
                fuse = Mathf.Max(fuse, 5f);
                giveAt = Time.time + 0.6f;
            }
            // A hand-out needs two living players and live play. The new holder starts under the
            // pass cooldown, so it cannot pass the bomb on at once.
            if (holder == null && inPlay && alive.Count >= 2 && Time.time >= giveAt)
            {
                holder = alive[UnityEngine.Random.Range(0, alive.Count)];
                cooldownUntil = Time.time + PassCooldown;
                Play(passClip, 0.7f, 1f);
            }
            if (holder != null && alive.Count < 2)
            {
                holder = null;
            }
            if (holder != null && inPlay)
            {
                fuse -= Time.deltaTime;
                if (Time.time >= cooldownUntil)
                {
                    TryPass(alive);
                }
                if (Time.time >= nextTick)
                {
                    // Ticks speed up as the fuse burns: 8 s left gives 0.8, clamped to 0.5; 3 s
                    // gives 0.3; 0.5 s gives 0.05, clamped to 0.09. Below 3 s the pitch also
                    // rises.
                    nextTick = Time.time + Mathf.Clamp(fuse * 0.1f, 0.09f, 0.5f);
                    Play(tickClip, 0.55f, fuse < 3f ? 1.35f : 1f);
                }
                if (fuse <= 0f)
                {
                    Explode();
                }
            }
            Show();
        }

        private static void TryPass(List<Controller> alive)
        {
            // Checks every pair of rigidbodies between the holder and each other living player.
            // The first pair close enough hands the bomb over and returns, so at most one pass
            // happens per call, and earlier players in the alive list win ties.
            Rigidbody[] mine = holder.GetComponentsInChildren<Rigidbody>();
            foreach (Controller c in alive)
            {
                if (c == holder)
                {
                    continue;
                }
                foreach (Rigidbody rb in c.GetComponentsInChildren<Rigidbody>())
                {
                    foreach (Rigidbody own in mine)
                    {
                        Vector3 d = rb.position - own.position;
                        d.x = 0f;
                        if (d.sqrMagnitude <= Touch * Touch)
                        {
                            holder = c;
                            cooldownUntil = Time.time + PassCooldown;
                            Play(passClip, 0.8f, 1.15f);
                            return;
                        }
                    }
                }
            }
        }

        private static void Explode()
        {
            Transform torso = Players.Torso(holder);
            // Falls back to the bomb's last placed position when the holder has no torso.
            Vector3 p = torso != null ? torso.position : bomb.transform.position;
            Controller victim = holder;
            holder = null;
            foreach (Controller c in Players.Alive())
            {
                if (c == victim)
                {
                    continue;
                }
                Transform t = Players.Torso(c);
                if (t == null)
                {
                    continue;
                }
                Vector3 d = t.position - p;
                d.x = 0f;
                if (d.magnitude <= BlastRadius)
                {
                    // Pushes up and away along z. The direction normalises to about 0.45 up and
                    // 0.89 sideways, and a player level with the blast on z is pushed toward
                    // positive z.
                    Vector3 up = new Vector3(0f, 0.5f, Mathf.Sign(d.z == 0f ? 1f : d.z)).normalized;
                    // The force falls off with distance: 16.8 at the centre, 9.8 at 1.8 and 2.8 at
                    // the 3.6 edge.
                    Players.Launch(c, up * 14f * (1.2f - d.magnitude / BlastRadius));
                }
            }
            Players.Launch(victim, UnityEngine.Vector3.up * 10f);
            Players.Kill(victim, p);
            Play(boomClip, 1f, 1f);
            Fx.Shake(UnityEngine.Vector3.up * 3f);
            Darkness.Flash(p, 12f, 0.6f);
            boomAt = p;
            boomFlashUntil = Time.unscaledTime + 0.4f;
            // The next round of the bomb starts with a 7 to 10 s fuse and a new holder 2.2 s
            // later.
            fuse = UnityEngine.Random.Range(7f, 10f);
            giveAt = Time.time + 2.2f;
            Plugin.Log.LogInfo("Hot Potato: P" + (victim.playerID + 1) + " blew up.");
        }

        private static void Show()
        {
            bool holding = holder != null;
            Vector3 head = Vector3.zero;
            if (holding)
            {
                // Falls back to the torso when there is no head; with neither, the bomb and label
                // are hidden for this frame.
                Transform t = Players.Head(holder) ?? Players.Torso(holder);
                if (t == null)
                {
                    holding = false;
                }
                else
                {
                    head = t.position;
                }
            }
            if (bomb != null)
            {
                bomb.SetActive(holding);
            }
            if (label != null)
            {
                label.gameObject.SetActive(holding);
            }

            if (holding)
            {
                Color col = SFQoL.Ui.PlayerColor(holder);
                // x is fixed at -1.2 rather than following the head; y bobs by 0.08 around a point
                // 1.25 above the head.
                Vector3 o = new Vector3(-1.2f, head.y + 1.25f + 0.08f * Mathf.Sin(Time.time * 6f), head.z);
                bomb.transform.position = o;
                // Urgency is 0 with 4 s or more left, 0.5 at 2 s and 1 at 0. It speeds the blink
                // from 10 to 30 radians per second, deepens the red and grows the label from 64 to
                // 86.
                float urgency = Mathf.Clamp01(1f - fuse / 4f);
                float blink = urgency > 0f ? 0.5f + 0.5f * Mathf.Sin(Time.time * (10f + 20f * urgency)) : 0f;
                Fx.SetColor(bomb, Color.Lerp(new Color(0.13f, 0.13f, 0.15f), new Color(0.9f, 0.1f, 0.05f), blink * urgency));
                spark.transform.localScale = Vector3.one * UnityEngine.Random.Range(0.16f, 0.3f);
                Fx.SetColor(ring, SFQoL.Ui.WithAlpha(col, 0.55f));

                // Shows whole seconds rounded up: 2.3 s left reads 3, and a negative fuse reads 0.
                label.text = Mathf.CeilToInt(Mathf.Max(0f, fuse)).ToString();
                label.color = col;
                label.fontSize = 64f + 22f * urgency;
                Place(label.rectTransform, o + Vector3.up * 1.15f);
            }

            if (blast != null)
            {
                float left = boomFlashUntil - Time.unscaledTime;
                blast.SetActive(left > 0f);
                if (left > 0f)
                {
                    // Runs from 0 at the explosion to 1 when the 0.4 s flash ends.
                    float initial = 1f - left / 0.4f;
                    blast.transform.position = new Vector3(-1.5f, boomAt.y, boomAt.z);
                    // The square root makes the sphere grow fast at first, from scale 1 toward
                    // 8.64, while alpha fades from 0.85 to 0 and green drops from 0.9 to 0.4.
                    blast.transform.localScale = UnityEngine.Vector3.one * Mathf.Lerp(1f, BlastRadius * 2.4f, Mathf.Sqrt(initial));
                    Fx.SetColor(blast, new Color(1f, Mathf.Lerp(0.9f, 0.4f, initial), 0.15f, 0.85f * (1f - initial)));
                }
            }
        }

        private static void Place(RectTransform rt, Vector3 world)
        {
            Camera cam = Camera.main;
            if (cam == null)
            {
                return;
            }
            Vector2 screen = cam.WorldToScreenPoint(world);
            // An overlay canvas needs a null camera for the conversion; other render modes use the
            // canvas camera.
            Camera cam2 = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            Vector2 local;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)canvas.transform, screen, cam2, out local))
            {
                rt.anchoredPosition = local;
            }
        }

        private static void Play(AudioClip c, float v, float pitch)
        {
            if (src == null || c == null)
            {
                return;
            }
            src.pitch = pitch;
            src.PlayOneShot(c, v);
        }

        private static void Build()
        {
            // Each half is built only when missing, so Tick can call this to restore just the
            // canvas or just the world objects.
            if (root == null)
            {
                root = new GameObject("RoundModifiersPotato");

                bomb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                bomb.name = "Bomb";
                UnityEngine.Object.Destroy(bomb.GetComponent<Collider>());
                bomb.transform.SetParent(root.transform, false);
                bomb.transform.localScale = Vector3.one * 0.8f;
                bomb.GetComponent<Renderer>().material = Fx.Mat(new Color(0.13f, 0.13f, 0.15f));
                ring = Fx.Quad(bomb.transform, "Ring", Vector3.zero, new Vector2(1.45f, 1.45f), Color.white);
                ring.transform.localPosition = new Vector3(0.3f, 0f, 0f);
                ring.transform.localScale = new Vector3(1.45f, 1.45f, 1f);
                ring.transform.localRotation = Quaternion.Euler(0f, 90f, 45f);
                GameObject fuseCap = Fx.Quad(bomb.transform, "Fuse", Vector3.zero, new Vector2(0.12f, 0.45f), new Color(0.75f, 0.65f, 0.45f));
                fuseCap.transform.localPosition = new Vector3(-0.3f, 0.62f, -0.1f);
                fuseCap.transform.localScale = new Vector3(0.14f, 0.45f, 1f);
                fuseCap.transform.localRotation = Quaternion.Euler(0f, 90f, 20f);
                spark = Fx.Quad(bomb.transform, "Spark", Vector3.zero, new Vector2(0.25f, 0.25f), new Color(1f, 0.85f, 0.3f));
                spark.transform.localPosition = new Vector3(-0.4f, 0.88f, -0.2f);
                spark.transform.localRotation = Quaternion.Euler(0f, 90f, 45f);

                blast = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                blast.name = "Blast";
                UnityEngine.Object.Destroy(blast.GetComponent<Collider>());
                blast.transform.SetParent(root.transform, false);
                blast.GetComponent<Renderer>().material = Fx.Mat(new Color(1f, 0.8f, 0.2f, 0.8f));
                blast.SetActive(false);

                if (tickClip == null)
                {
                    MakeSounds();
                }
                src = Fx.Source(root);
            }
            if (canvas == null)
            {
                canvas = SFQoL.Ui.MakeCanvas("RoundModifiersPotato", 5);
                label = SFQoL.Ui.Text(canvas.transform, "Fuse", "", 64f, Color.white, TMPro.TextAlignmentOptions.Center);
                label.rectTransform.sizeDelta = new Vector2(300f, 100f);
                label.outlineWidth = 0.25f;
                label.outlineColor = new Color32(20, 20, 20, 255);
                label.gameObject.SetActive(false);
            }
        }

        private static void MakeSounds()
        {
            const int sampleRate = 22050;
            // 0.05 s at 22050 Hz is 1102 samples. The exp(-110 t) decay brings the 1900 and 3100
            // Hz mix down to about 0.4 percent by the end.
            int n = (int)(sampleRate * 0.05f);
            float[] a = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)sampleRate;
                a[i] = (Mathf.Sin(2f * Mathf.PI * 1900f * t) * 0.6f
                    + Mathf.Sin(2f * Mathf.PI * 3100f * t) * 0.25f) * Mathf.Exp(-t * 110f);
            }
            tickClip = Fx.Clip("PotatoTick", a);

            n = (int)(sampleRate * 0.16f);
            float[] b = new float[n];
            float phase = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)sampleRate;
                // Phase is accumulated because the frequency changes every sample, sweeping from
                // 500 Hz to about 1140 Hz over 0.16 s (3528 samples). The half-sine envelope
                // starts and ends at zero.
                phase += 2f * Mathf.PI * (500f + 4000f * t) / sampleRate;
                b[i] = Mathf.Sin(phase) * 0.45f * Mathf.Sin(Mathf.PI * t / 0.16f);
            }
            passClip = Fx.Clip("PotatoPass", b);
            boomClip = Fx.Boom("PotatoBoom", 9, 1.6f, 0.05f);
        }
    }
}
