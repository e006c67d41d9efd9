/*
 * Shared UI helpers: a palette, the game's font and "box" sprite found once and cached, and
 * canvases on the MENU layer attached to the pause camera. It also makes RectTransforms, Images
 * and TMP text, and looks up player colours and rich-text colour tags. The menu camera is searched
 * for at most once per unscaled second. A canvas falls back to overlay mode when that camera is
 * missing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SFQoL
{
    internal static class Ui
    {
        public static readonly Color Panel = new Color(0.176f, 0.176f, 0.176f);
        public static readonly Color Strip = new Color(0.147f, 0.147f, 0.147f);
        public static readonly Color Item = new Color(0.265f, 0.265f, 0.265f);
        public static readonly Color Grey = new Color(0.6f, 0.6f, 0.6f);

        private static TMP_FontAsset font;

        public static TMP_FontAsset Font
        {
            get
            {
                if (font == null)
                {
                    // Anton, the game's own.
                    GameManager gm = GameManager.Instance;
                    // Prefers the win text's font. Otherwise it takes the first loaded font asset
                    // whose name starts with "Anton". Null results are searched for again on the
                    // next access.
                    if (gm != null && gm.winText != null)
                    {
                        font = gm.winText.font;
                    }
                    if (font == null)
                    {
                        foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                        {
                            if (f.name.StartsWith("Anton"))
                            {
                                font = f;
                                break;
                            }
                        }
                    }
                }
                return font;
            }
        }

        private static Sprite box;
        /// <summary>
        /// Set on the first access even if nothing is found, so all sprites are scanned only once.
        /// </summary>
        private static bool boxSearched;

        public static Sprite BoxSprite
        {
            get
            {
                if (box == null && !boxSearched)
                {
                    boxSearched = true;
                    foreach (Sprite s in Resources.FindObjectsOfTypeAll<Sprite>())
                    {
                        if (s.name == "box")
                        {
                            box = s;
                            break;
                        }
                    }
                }
                return box;
            }
        }

        public static int MenuLayer
        {
            get
            {
                int layer = LayerMask.NameToLayer("MENU");
                // Falls back to 31 when no layer is named MENU.
                return layer >= 0 ? layer : 31;
            }
        }

        private static Camera menuCam;
        private static float menuCamSearchAt;

        // The menu UI lives on the MENU layer, which the main camera does not render.
        public static void Attach(Canvas c)
        {
            if (c == null)
            {
                return;
            }
            // A missing or disabled camera triggers a new search, throttled to once per unscaled
            // second. It only accepts Camera_Pause if that camera renders the menu layer.
            if (menuCam == null || !menuCam.isActiveAndEnabled)
            {
                if (Time.unscaledTime >= menuCamSearchAt)
                {
                    menuCamSearchAt = Time.unscaledTime + 1f;
                    menuCam = null;
                    foreach (Camera cam in Camera.allCameras)
                    {
                        if (cam.name == "Camera_Pause" && (cam.cullingMask & (1 << MenuLayer)) != 0)
                        {
                            menuCam = cam;
                            break;
                        }
                    }
                }
            }
            if (menuCam != null && menuCam.isActiveAndEnabled)
            {
                // Reassigned only on change. The plane distance is 1, so the canvas sits just in
                // front of the camera.
                if (c.renderMode != RenderMode.ScreenSpaceCamera || c.worldCamera != menuCam)
                {
                    c.renderMode = RenderMode.ScreenSpaceCamera;
                    c.worldCamera = menuCam;
                    c.planeDistance = 1f;
                }
            }
            else if (c.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                c.renderMode = RenderMode.ScreenSpaceOverlay;
            }
        }

        // Screen space, 1920x1080 reference.
        public static Canvas MakeCanvas(string name, int order)
        {
            // The canvas survives scene loads. It starts as an overlay, and Attach may move it to
            // the menu camera.
            GameObject go = new GameObject(name);
            go.layer = MenuLayer;
            Object.DontDestroyOnLoad(go);
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            Attach(canvas);
            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // 0.5 weights width and height equally when scaling.
            scaler.matchWidthOrHeight = 0.5f;
            return canvas;
        }

        /// <summary>
        /// Takes the parent's layer so it renders with the same camera. Anchors and pivot are
        /// centred, so the position is relative to the parent's centre.
        /// </summary>
        public static RectTransform Rect(Transform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            return rt;
        }

        public static Image Box(Transform parent, string name, Color color, Vector2 pos, Vector2 size, bool rounded = false)
        {
            RectTransform rt = Rect(parent, name);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            Image img = rt.gameObject.AddComponent<Image>();
            img.color = color;
            // Does not block clicks.
            img.raycastTarget = false;
            // Falls back to a plain rectangle when the box sprite was not found.
            if (rounded && BoxSprite != null)
            {
                img.sprite = BoxSprite;
                // A sprite with corner borders needs sliced type to look right.
                if (BoxSprite.border.sqrMagnitude > 0f)
                {
                    img.type = Image.Type.Sliced;
                }
            }
            return img;
        }

        // Stretch the rect to fill its parent with a little padding.
        public static void Fill(RectTransform rt, float inset)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }

        public static TextMeshProUGUI Text(Transform parent, string name, string text, float size, Color color, TextAlignmentOptions align)
        {
            RectTransform rt = Rect(parent, name);
            TextMeshProUGUI t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            if (Font != null)
            {
                t.font = Font;
            }
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            // Rich text is on so tags from Colored render.
            t.enableWordWrapping = false;
            t.richText = true;
            t.raycastTarget = false;
            t.text = text;
            return t;
        }

        /// <summary>
        /// First uses SetColorWhenDamaged on the first SpriteRenderer, then any such child,
        /// inactive ones included. Its startColor is used when its alpha is above 0, with alpha set
        /// to 1. Next comes the slot colour for playerID, with its own alpha, and last white.
        /// </summary>
        public static Color PlayerColor(Controller c)
        {
            if (c != null)
            {
                SpriteRenderer sr = c.GetComponentInChildren<SpriteRenderer>();
                SetColorWhenDamaged hue = sr != null ? sr.GetComponent<SetColorWhenDamaged>() : null;
                if (hue == null)
                {
                    hue = c.GetComponentInChildren<SetColorWhenDamaged>(true);
                }
                if (hue != null && hue.startColor.a > 0f)
                {
                    Color live = hue.startColor;
                    live.a = 1f;
                    return live;
                }
                ControllerHandler ch = ControllerHandler.Instance;
                if (ch != null && ch.colors != null && c.playerID >= 0
                    && c.playerID < ch.colors.Length && ch.colors[c.playerID] != null)
                {
                    return ch.colors[c.playerID].color;
                }
            }
            return Color.white;
        }

        // Slot order on the select screen.
        public static Color SlotColor(int id)
        {
            // Falls back to white for an out-of-range id. Alpha is forced to 1.
            ControllerHandler ch = ControllerHandler.Instance;
            if (ch != null && ch.colors != null && id >= 0 && id < ch.colors.Length && ch.colors[id] != null)
            {
                Color c = ch.colors[id].color;
                c.a = 1f;
                return c;
            }
            return Color.white;
        }

        public static string Hex(Color c)
        {
            // Channels are truncated and alpha is dropped. For example, (1, 0.5, 0) gives 255,
            // 127, 0, which is "#FF7F00".
            int r = (int)(Mathf.Clamp01(c.r) * 255f);
            int g = (int)(Mathf.Clamp01(c.g) * 255f);
            int b = (int)(Mathf.Clamp01(c.b) * 255f);
            return "#" + r.ToString("X2") + g.ToString("X2") + b.ToString("X2");
        }

        public static string Colored(string text, Color c)
        {
            return "<color=" + Hex(c) + ">" + text + "</color>";
        }

        public static Color WithAlpha(Color c, float a)
        {
            c.a = a;
            return c;
        }
    }
}
