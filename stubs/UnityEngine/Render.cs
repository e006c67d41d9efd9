// Stand-in for the Unity engine's rendering and particles (nothing is drawn): settings kept as data that can be read back; only the members this project calls.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();

        private Shader() { }

        // Every name is found; the same name gives the same shader.
        public static Shader Find(string name)
        {
            // Unity returns null for a name it has no shader for, but here such a name still gives
            // a shader.
            if (!known.TryGetValue(name, out Shader s) || s == null) known[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public Material(Shader shader)
        {
            this.shader = shader;
            colors["_Color"] = Color.white;
            colors["_EmissionColor"] = Color.black;
        }

        // A copy of everything the source holds, its name too, as the engine's copy does.
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            mainTexture = source.mainTexture;
            foreach (KeyValuePair<string, Color> kv in source.colors) colors[kv.Key] = kv.Value;
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public int renderQueue { get; set; }

        /// <summary>
        /// Both names count as present whatever the shader, where Unity's answer depends on the
        /// shader's properties.
        /// </summary>
        public bool HasProperty(string name) => name == "_Color" || name == "_EmissionColor" || colors.ContainsKey(name);
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : default;

        /// <summary>
        /// Keywords are not recorded, so disabling one changes nothing that can be read back.
        /// </summary>
        public void DisableKeyword(string keyword) { }
    }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1 }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private readonly Color[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            // The format and mipChain arguments are not kept. Only the pixel array of width times
            // height colors is made.
            pixels = new Color[width * height];
        }

        // Outside the texture nothing is set.
        public void SetPixel(int x, int y, Color color)
        {
            // Unity clamps or repeats such coordinates by the texture's wrapMode instead of
            // ignoring them.
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < pixels.Length)
                throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 c = colors[i];
                pixels[i] = new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
            }
        }

        public Color32[] GetPixels32()
        {
            var result = new Color32[pixels.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                Color c = pixels[i];
                result[i] = new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
            }
            return result;
        }

        private static byte ToByte(float v) => (byte)MathF.Round(Math.Clamp(v, 0f, 1f) * 255f);

        // Pixels are kept as set; there is nothing to upload.
        public void Apply(bool updateMipmaps = true) { }
    }

    // Nothing is drawn, so the geometry handed in is not kept.
    public sealed class Mesh : Object
    {
        public Vector3[] vertices { set { } }
        public Color[] colors { set { } }

        public void SetVertices(List<Vector3> inVertices) { }
        public void SetColors(List<Color> inColors) { }
        public void SetTriangles(List<int> inTriangles, int submesh) { }
        public void MarkDynamic() { }
        public void RecalculateBounds() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] slots = new Material[0];
        // Whether the first slot holds this renderer's own material: made by reading material, or given through it.
        private bool ownFirst;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => slots.Length > 0 ? slots[0] : null;
            set => SetFirst(value, false);
        }

        public Material[] sharedMaterials
        {
            get => (Material[])slots.Clone();
            set { slots = value == null ? new Material[0] : (Material[])value.Clone(); ownFirst = false; }
        }

        // The first read gives this renderer a copy of the shared material; later reads return that copy.
        public Material material
        {
            get
            {
                if (slots.Length == 0) return null;
                if (!ownFirst && slots[0] != null) slots[0] = new Material(slots[0]) { name = slots[0].name + " (Instance)" };
                ownFirst = true;
                return slots[0];
            }
            set => SetFirst(value, true);
        }

        private void SetFirst(Material m, bool owned)
        {
            if (slots.Length == 0) slots = new Material[1];
            slots[0] = m;
            ownFirst = owned;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
        public Sprite sprite { get; set; }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        // Growing keeps the points already set; new ones start at zero.
        public int positionCount
        {
            get => points.Length;
            set => Array.Resize(ref points, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
    }

    public class Sprite : Object
    {
        /// <summary>
        /// Border is never set, so it is always zero, where Unity gives the border set on the
        /// sprite.
        /// </summary>
        public Vector4 border { get; }
    }

    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Box = 5 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoConstants = 3 }

    // Nothing is simulated: the modules keep their settings, and Emit counts what was emitted.
    public class ParticleSystem : Component, RequiresComponents
    {
        Type[] RequiresComponents.Needs => new[] { typeof(ParticleSystemRenderer) };

        // The settings behind the module structs, with the engine's defaults.
        internal bool loop = true, prewarm;
        internal float duration = 5f;
        internal int maxParticles = 1000;
        internal MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
        internal MinMaxGradient startColor = Color.white;
        internal ParticleSystemSimulationSpace simulationSpace;
        internal bool emissionEnabled = true;
        internal MinMaxCurve rateOverTime = 10f;
        internal ParticleSystemShapeType shapeType;
        internal Vector3 box = Vector3.one;
        internal readonly OverLifetime velocity = new OverLifetime(), force = new OverLifetime();
        internal bool colorEnabled, sizeEnabled;
        internal MinMaxGradient colorOverTime = Color.white;
        internal MinMaxCurve sizeOverTime = 1f;

        internal sealed class OverLifetime
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x, y, z;
        }

        public int emittedCount { get; private set; }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        /// <summary>
        /// Play and Stop change nothing. No playing state is kept, and nothing is emitted over
        /// time.
        /// </summary>
        public void Play() { }
        public void Stop() { }

        public void Emit(EmitParams emitParams, int count)
        {
            // The EmitParams are ignored, and a negative count adds nothing. emittedCount is this
            // stub's own member, not one Unity has.
            emittedCount += Math.Max(0, count);
        }

        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }

            public bool loop { get => s.loop; set => s.loop = value; }
            public bool prewarm { get => s.prewarm; set => s.prewarm = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }

            public float duration { get => s.duration; set => s.duration = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }

            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }

            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public Vector3 box { get => s.box; set => s.box = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }

            public bool enabled { get => s.velocity.enabled; set => s.velocity.enabled = value; }
            public ParticleSystemSimulationSpace space { get => s.velocity.space; set => s.velocity.space = value; }
            public MinMaxCurve x { get => s.velocity.x; set => s.velocity.x = value; }
            public MinMaxCurve y { get => s.velocity.y; set => s.velocity.y = value; }
            public MinMaxCurve z { get => s.velocity.z; set => s.velocity.z = value; }
        }

        public struct ForceOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal ForceOverLifetimeModule(ParticleSystem s) { this.s = s; }

            public bool enabled { get => s.force.enabled; set => s.force.enabled = value; }
            public ParticleSystemSimulationSpace space { get => s.force.space; set => s.force.space = value; }
            public MinMaxCurve x { get => s.force.x; set => s.force.x = value; }
            public MinMaxCurve y { get => s.force.y; set => s.force.y = value; }
            public MinMaxCurve z { get => s.force.z; set => s.force.z = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }

            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.colorOverTime; set => s.colorOverTime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }

            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public MinMaxCurve size { get => s.sizeOverTime; set => s.sizeOverTime = value; }
        }

        // One number, a random pick between two, or a curve scaled by a multiplier.
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }

            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            // The single constant shares its storage with constantMax.
            public float constant { get => constantMax; set => constantMax = value; }
            public AnimationCurve curve { get; set; }
            public float curveMultiplier { get; set; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        // One color, a random pick between two, or a gradient.
        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this() { colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; }

            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            // The single color shares its storage with colorMax.
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get; set; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Color32 startColor { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public bool applyShapeToPosition { get; set; }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }
}
