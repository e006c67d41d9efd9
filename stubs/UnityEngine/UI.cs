// Stand-in for the Unity engine's cameras, canvases, UI and TextMeshPro (nothing is drawn): an orthographic
// camera's projection, RectTransform layout inside a canvas as big as the screen, and UI settings kept as data;
// only the members this project calls.
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>
    /// Camera.aspect is fixed at 1920 by 1080 in this stub and ignores the camera's rect, unlike
    /// Unity, where the aspect follows the camera's pixel size.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public class Camera : Behaviour
    {
        public const int ScreenWidth = 1920, ScreenHeight = 1080;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public float aspect => (float)ScreenWidth / ScreenHeight;

        public static Camera main
        {
            get
            {
                foreach (Camera c in allCameras) if (c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public static Camera[] allCameras
        {
            get { return System.Array.FindAll(FindObjectsOfType<Camera>(), c => c.enabled); }
        }

        // Orthographic projection from the camera's transform: x right, y up, z the distance ahead.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            return new Vector3(local.x / (2f * orthographicSize * aspect) + 0.5f, local.y / (2f * orthographicSize) + 0.5f, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * ScreenWidth, v.y * ScreenHeight, v.z);
        }
    }

    public class Canvas : Behaviour, RectTransformUser
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public int sortingOrder { get; set; }

        // A root canvas covers the screen, in screen pixels.
        internal override void Added()
        {
            if (transform.parent != null) return;
            var rt = (RectTransform)transform;
            rt.sizeDelta = new Vector2(Camera.ScreenWidth, Camera.ScreenHeight);
            rt.position = new Vector3(Camera.ScreenWidth * 0.5f, Camera.ScreenHeight * 0.5f, 0f);
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
        private float z;

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 max = offsetMax; sizeDelta = max - value; anchoredPosition = value + Vector2.Scale(sizeDelta, pivot); }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Vector2.Scale(sizeDelta, pivot); }
        }

        private RectTransform ParentRect => parent as RectTransform;

        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                if (ParentRect != null) size += Vector2.Scale(ParentRect.rect.size, anchorMax - anchorMin);
                return new Rect(-Vector2.Scale(pivot, size), size);
            }
        }

        // Inside a RectTransform the position follows the anchors: the anchored position is the pivot's
        // offset from the anchor point that the pivot picks between anchorMin and anchorMax.
        private Vector2 AnchorPoint
        {
            get
            {
                Rect p = ParentRect.rect;
                return p.min + Vector2.Scale(p.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (ParentRect == null) return base.localPosition;
                Vector2 p = AnchorPoint + anchoredPosition;
                return new Vector3(p.x, p.y, z);
            }
            set
            {
                if (ParentRect == null) { base.localPosition = value; return; }
                anchoredPosition = (Vector2)value - AnchorPoint;
                z = value.z;
            }
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public static class RectTransformUtility
    {
        // Canvases here are laid out in screen pixels, so a missing camera maps world to screen one to one.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            return cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
        }

        /// <summary>
        /// This stub ignores cam and always returns true, unlike Unity, which projects through the
        /// camera for non-overlay canvases and returns false when the screen ray misses the
        /// rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour, RectTransformUser
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple = 0, Sliced = 1 }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1 }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left = 513, Center = 514, Right = 516 }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float alpha { get => color.a; set { UnityEngine.Color c = color; c.a = value; color = c; } }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public float outlineWidth { get; set; }
        public UnityEngine.Color32 outlineColor { get; set; }

        // Grows with the visible text and the font size (about half an em a character).
        public float preferredWidth
        {
            get
            {
                string visible = richText ? Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "";
                return visible.Length * fontSize * 0.55f;
            }
        }
    }
}
