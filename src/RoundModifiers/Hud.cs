/*
 * Runs the round-modifier effects tied to the Director and Darkness state, and the banner that
 * names the round's modifiers. An explosion patch adds a light flash in darkness rounds. Flight
 * records each player's fly settings, forces flight on, and restores them, while a collision patch
 * turns flight off around body-part collision handling. Flight.Start must run before Tick or
 * Flying can see any player, because both only look at the saved dictionary that Start fills and
 * Stop empties. The Hud builds its canvas lazily, Show sets the text and start time, and
 * LateUpdate moves the banner each frame from the centre to a dock spot using elapsed unscaled
 * time.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using TMPro;

namespace RoundModifiers
{
    /// Explosions flash through the dark in darkness rounds.
    [HarmonyPatch(typeof(Explosion), "Explode")]
    static class ExplosionPatch
    {
        static void Postfix(Explosion __instance)
        {
            // The flash radius is at least 7, else 2.5 times the explosion radius, so radius 2
            // gives 7 and radius 4 gives 10.
            if (Darkness.On && __instance != null)
                Darkness.Flash(__instance.transform.position, Mathf.Max(7f, __instance.radius * 2.5f), 0.55f);
        }
    }

    static class Flight
    {
        sealed class Saved { public bool CanFly; public float Speed; }
        /// <summary>
        /// Holds each player's values from before flight was forced on, and being a key here is
        /// what Flying tests.
        /// </summary>
        static readonly Dictionary<Controller, Saved> saved = new Dictionary<Controller, Saved>();

        public static void Start()
        {
            // Restoring first keeps a repeated Start from saving the already forced true and 1
            // values as the originals, which would leave Stop nothing real to restore.
            Stop();
            var handler = ControllerHandler.Instance;
            if (handler == null) return;
            foreach (var p in handler.players)
            {
                if (p == null) continue;
                saved[p] = new Saved { CanFly = p.canFly, Speed = p.flySpeed };
                p.canFly = true;
                p.flySpeed = 1f;
            }
        }

        public static void Stop()
        {
            // Entries whose key compares null are skipped, so only still-present players get their
            // old canFly and flySpeed back.
            foreach (var kv in saved)
                if (kv.Key != null) { kv.Key.canFly = kv.Value.CanFly; kv.Key.flySpeed = kv.Value.Speed; }
            saved.Clear();
        }

        /// Throw input, so throwing still works while flying.
        public static void Tick()
        {
            foreach (var kv in saved)
            {
                var p = kv.Key;
                // Skips players whose flight is switched off at the moment (for example by the
                // collision patch), who lack control, or who have no action set.
                if (p == null || !p.canFly || !p.HasControl || p.PlayerActions == null) continue;
                if (p.PlayerActions.Throw.WasPressed) p.Throw();
            }
        }

        public static bool Flying(Controller c) { return c != null && saved.ContainsKey(c); }
    }

    /// Flight is suspended while a flying player's body part handles a collision.
    [HarmonyPatch(typeof(BodyPart), "OnCollisionEnter")]
    static class FlightPickupPatch
    {
        /// <summary>
        /// The Prefix hands the controller it changed to Postfix through __state, and null means
        /// nothing was changed and nothing needs restoring.
        /// </summary>
        static void Prefix(BodyPart __instance, out Controller __state)
        {
            __state = null;
            if (!Director.Has(Modifier.Flight)) return;
            // The Controller is looked up on the body part's root object, so one flying player's
            // limbs all map to the same entry.
            var c = __instance.transform.root.GetComponent<Controller>();
            if (Flight.Flying(c) && c.canFly) { c.canFly = false; __state = c; }
        }
        /// <summary>
        /// Sets canFly back to true rather than to the saved value, because Flight.Start forced it
        /// true for every flying player.
        /// </summary>
        static void Postfix(Controller __state) { if (__state != null) __state.canFly = true; }
    }

    /// Top-centre banner naming the round's modifiers, docking under the scoreboard.
    class Hud : MonoBehaviour
    {
        const float Hold = 1.4f;   // appears centred, then
        const float Fly = 0.55f;   // slides up to its dormant spot under the scoreboard
        const float DockScale = 0.32f;
        const float Gap = 4f;      // px beside/under the bar

        /// <summary>
        /// The single instance, set in Awake, and Show, Hide and Wind do nothing until it exists.
        /// </summary>
        static Hud inst;
        Canvas canvas;
        RectTransform root;
        CanvasGroup group;
        TextMeshProUGUI title, sub;
        UnityEngine.UI.Image flash, underline;
        /// <summary>
        /// Negative means hidden, and LateUpdate then fades the group out instead of animating.
        /// </summary>
        float shownAt = -1f;
        string baseTitle = "";
        /// <summary>
        /// The sign of windDir picks the arrow that LateUpdate appends to the Wind title.
        /// </summary>
        float windUntil, windDir;
        readonly Vector3[] corners = new Vector3[4];

        void Awake() { inst = this; }

        public static void Show(List<Modifier> mods)
        {
            if (inst == null) return;
            // Builds here as well as in LateUpdate, because Show can be called before the first
            // frame has built the canvas.
            if (inst.canvas == null) inst.Build();
            var names = new List<string>();
            var subs = new List<string>();
            foreach (var m in mods) { names.Add(m.Title); subs.Add(m.Sub); }
            // Titles "A" and "B" give "A  +  B", and this base text is kept so the wind arrows can
            // be re-applied to it each frame.
            inst.baseTitle = string.Join("  +  ", names.ToArray());
            inst.title.text = inst.baseTitle;
            inst.sub.text = string.Join("   ", subs.ToArray());
            // Unscaled time keeps the animation running at the same pace whatever the game's time
            // scale is.
            inst.shownAt = Time.unscaledTime;
        }

        public static void Hide() { if (inst != null) inst.shownAt = -1f; }

        public static void Wind(float dir) { if (inst != null) { inst.windDir = dir; inst.windUntil = float.MaxValue; } }

        void LateUpdate()
        {
            if (canvas == null) Build();
            SFQoL.Ui.Attach(canvas);
            // When hidden or paused, alpha drops at 6 per second, so a full fade takes about a
            // sixth of a second, and layout is skipped.
            if (shownAt < 0f || PauseManager.isPaused)
            {
                group.alpha = Mathf.MoveTowards(group.alpha, 0f, Time.unscaledDeltaTime * 6f);
                return;
            }
            if (Director.Has(Modifier.Wind))
            {
                // A positive windDir appends " <<<" to the Wind title and any other value appends
                // " >>>", and the text is assigned only when it changes.
                var wt = baseTitle.Replace(Modifier.Wind.Title, Modifier.Wind.Title + (windDir > 0f ? " <<<" : " >>>"));
                if (title.text != wt) title.text = wt;
            }

            var a = Time.unscaledTime - shownAt;
            // The pop runs over 0.32 s through BackOut, which overshoots past 1 before settling.
            var pop = BackOut(Mathf.Clamp01(a / 0.32f));
            // Flying starts after the Hold time and lasts Fly seconds, then smoothstep eases it,
            // so a = 1.675 gives 0.5 raw and 0.5 eased.
            var fly = Mathf.Clamp01((a - Hold) / Fly);
            fly = fly * fly * (3f - 2f * fly);

            var w = title.preferredWidth;
            // The scale goes from 1.35 to 1 during the pop and then toward DockScale while flying.
            var scale = Mathf.Lerp(Mathf.LerpUnclamped(1.35f, 1f, pop), DockScale, fly);
            // The banner's pivot is on its left, so shifting left by half the scaled width centres
            // the title, and the pop slides it in from 260 px further left.
            var centred = new Vector2(-w * scale * 0.5f + Mathf.LerpUnclamped(-260f, 0f, pop), 40f);
            var docked = DockPos(w * DockScale);
            root.anchoredPosition = Vector2.Lerp(centred, docked, fly);
            root.localScale = new Vector3(scale, scale, 1f);

            // The subtitle is gone by the time fly reaches 0.5.
            sub.alpha = 1f - Mathf.Clamp01(fly * 2f);
            // Half the title width centres the centre-aligned subtitle under the left-pivoted
            // title.
            sub.rectTransform.anchoredPosition = new Vector2(w * 0.5f, -92f);

            // Fades in over the first 0.1 s.
            group.alpha = Mathf.Min(1f, a / 0.1f);

            // snap flash + expanding underline, once, as it lands
            var t = Mathf.Clamp01(1f - (a - 0.08f) / 0.3f);
            // t stays 1 until a = 0.08 and reaches 0 at a = 0.38, so the flash peaks at alpha 0.45
            // and fades quadratically.
            flash.color = new Color(1f, 1f, 1f, 0.45f * t * t);
            flash.rectTransform.sizeDelta = new Vector2(w + 80f, 140f + 40f * t);
            var u = Mathf.Clamp01((a - 0.22f) / 0.3f);
            // Eases out from a = 0.22 to 0.52, so a = 0.37 gives u = 0.5, eased to 0.75 of the
            // title width.
            u = 1f - (1f - u) * (1f - u);
            underline.rectTransform.sizeDelta = new Vector2(w * u, 6f);
            // The underline disappears once fly passes one third.
            underline.color = new Color(1f, 1f, 1f, 0.9f * (1f - Mathf.Clamp01(fly * 3f)));
        }

        /// <summary>
        /// Returns 0 at x = 0 and 1 at x = 1 and rises above 1 in between, for example about 1.05
        /// at x = 0.8.
        /// </summary>
        static float BackOut(float x) { var c = x - 1f; return 1f + 2.9f * c * c * c + 1.9f * c * c; }

        /// Dock beside the match target bar's area - sibling object of its Canvas, so convert world->screen->local rather than parenting. Falls back to under the rounds scoreboard, then to a fixed spot near the top.
        Vector2 DockPos(float width)
        {
            // The last fallback height, 60 units below half the canvas height.
            var top = ((RectTransform)canvas.transform).rect.height * 0.5f - 60f;
            var bar = GameObject.Find("MatchTargetBar");
            if (bar != null)
            {
                var area = bar.transform.Find("Bar/Area");
                var cg = bar.GetComponentInChildren<CanvasGroup>();
                // Docks beside the bar only while its group is visibly faded in, above alpha 0.05.
                if (area != null && cg != null && cg.alpha > 0.05f)
                {
                    ((RectTransform)area).GetWorldCorners(corners);
                    // middle of the area's right edge
                    var right = (corners[2] + corners[3]) * 0.5f;
                    if (TryToLocal(bar.GetComponent<Canvas>(), right, out var p))
                        return new Vector2(p.x + Gap, p.y);
                }
            }
            var board = GameObject.Find("RoundsScoreboard");
            var back = board != null && board.activeInHierarchy ? board.transform.Find("Bar/Back") : null;
            if (back != null && back.gameObject.activeInHierarchy)
            {
                ((RectTransform)back).GetWorldCorners(corners);
                // middle of the bar's bottom edge
                var bottom = (corners[0] + corners[3]) * 0.5f;
                if (TryToLocal(board.GetComponent<Canvas>(), bottom, out var s))
                    return new Vector2(-width * 0.5f, s.y - Gap - 20.8f);
            }
            return new Vector2(-width * 0.5f, top);
        }

        bool TryToLocal(Canvas from, Vector3 worldPoint, out Vector2 local)
        {
            // Overlay canvases, and a missing canvas, use a null camera, as RectTransformUtility
            // expects for screen-space overlay.
            var screen = RectTransformUtility.WorldToScreenPoint(from == null || from.renderMode == RenderMode.ScreenSpaceOverlay ? null : from.worldCamera, worldPoint);
            var cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            // A false result makes DockPos fall through to the next placement.
            return RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)canvas.transform, screen, cam, out local);
        }

        void Build()
        {
            canvas = SFQoL.Ui.MakeCanvas("RoundModifiersHud", 6);
            root = SFQoL.Ui.Rect(canvas.transform, "Banner");
            // The left pivot makes anchoredPosition the title's left edge, which the centring
            // maths in LateUpdate relies on.
            root.pivot = new Vector2(0f, 0.5f);
            root.sizeDelta = new Vector2(10f, 10f);
            group = root.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            // The banner starts invisible and never blocks pointer raycasts.
            group.blocksRaycasts = false;

            // The flash starts 40 px left of the title, and LateUpdate sets its width to w + 80,
            // so it reaches 40 px past both ends.
            flash = SFQoL.Ui.Box(root, "Flash", new Color(1, 1, 1, 0), new Vector2(-40f, 0f), new Vector2(10f, 140f), false);
            flash.rectTransform.anchorMax = flash.rectTransform.anchorMin = new Vector2(0f, 0.5f);
            flash.rectTransform.pivot = new Vector2(0f, 0.5f);

            underline = SFQoL.Ui.Box(root, "Underline", new Color(1, 1, 1, 0), new Vector2(0f, -56f), new Vector2(0f, 6f), false);
            underline.rectTransform.anchorMax = underline.rectTransform.anchorMin = new Vector2(0f, 0.5f);
            underline.rectTransform.pivot = new Vector2(0f, 0.5f);

            title = SFQoL.Ui.Text(root, "Title", "", 110f, Color.white, TextAlignmentOptions.Left);
            var tr = title.rectTransform;
            tr.anchorMax = tr.anchorMin = new Vector2(0f, 0.5f);
            tr.pivot = new Vector2(0f, 0.5f);
            // The 3000-wide rect keeps long titles on one line, and the banner's layout uses
            // preferredWidth rather than this width.
            tr.sizeDelta = new Vector2(3000f, 130f);
            tr.anchoredPosition = Vector2.zero;

            sub = SFQoL.Ui.Text(root, "Sub", "", 36f, SFQoL.Ui.Grey, TextAlignmentOptions.Center);
            var br = sub.rectTransform;
            br.anchorMax = br.anchorMin = new Vector2(0f, 0.5f);   // moved to track the title each frame
            br.sizeDelta = new Vector2(3000f, 50f);
        }
    }
}
