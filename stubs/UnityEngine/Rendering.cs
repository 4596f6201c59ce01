// Stand-in for Unity's rendering holders: meshes, materials, shaders, textures (PNG/JPEG decoded
// with StbImageSharp), sprites, renderers and cameras. Values are kept; nothing is drawn.
using System;
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine
{
    /// <summary>
    /// Keeps mesh, material, texture, sprite and renderer values for the code that sets them.
    /// Texture2D decodes image bytes into a Color32 array. Camera finds the main camera by tag and
    /// hands each enabled camera to onPreCull when PreCull is called.
    /// </summary>
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Trilinear = 2 }
    public enum SpriteMeshType { FullRect = 0 }
    public enum SkinQuality { Auto = 0, Bone2 = 2, Bone4 = 4 }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0 }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        static Mesh sphere;
        Vector3[] verts = new Vector3[0];

        public Vector3[] vertices { get { return verts; } set { verts = value ?? new Vector3[0]; } }
        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; } = new int[0];
        public BoneWeight[] boneWeights { get; set; }
        public Matrix4x4[] bindposes { get; set; }
        public Vector4[] tangents { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount { get { return verts.Length; } }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }

        // One tangent a vertex, across its normal, with handedness 1.
        public void RecalculateTangents()
        {
            // Unity derives tangents from the triangles and UVs; this stub ignores uv and
            // triangles and builds each tangent from the vertex normal alone.
            var t = new Vector4[verts.Length];
            for (int i = 0; i < t.Length; i++)
            {
                Vector3 n = normals != null && i < normals.Length ? normals[i] : Vector3.up;
                Vector3 a = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                t[i] = new Vector4(a.x, a.y, a.z, 1f);
            }
            tangents = t;
        }

        // The built-in sphere of CreatePrimitive: diameter 1, as an octahedron.
        internal static Mesh Sphere
        {
            get
            {
                if (sphere) return sphere;
                sphere = new Mesh { name = "Sphere" };
                sphere.vertices = new[] { Vector3.right * 0.5f, Vector3.left * 0.5f, Vector3.up * 0.5f, Vector3.down * 0.5f, Vector3.forward * 0.5f, Vector3.back * 0.5f };
                sphere.triangles = new[] { 0, 2, 4, 4, 2, 1, 1, 2, 5, 5, 2, 0, 0, 4, 3, 4, 1, 3, 1, 5, 3, 5, 0, 3 };
                sphere.RecalculateBounds();
                return sphere;
            }
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        // The stand-in knows the two shaders the plug-ins ask for.
        public static Shader Find(string name)
        {
            Shader s;
            if (known.TryGetValue(name, out s) && s) return s;
            if (name != "Standard" && name != "Sprites/Default") return null;
            return known[name] = new Shader { name = name };
        }

        public static int PropertyToID(string name)
        {
            int id;
            if (!ids.TryGetValue(name, out id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();

        public void SetColor(string name, Color c) { SetColor(Shader.PropertyToID(name), c); }
        public void SetColor(int id, Color c) { colors[id] = c; }
        public Color GetColor(string name) { Color c; colors.TryGetValue(Shader.PropertyToID(name), out c); return c; }
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; color = Color.white; }

        public Shader shader { get; private set; }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        public void SetFloat(string name, float v) { floats[name] = v; }
        public void SetColor(string name, Color c) { colors[name] = c; }
        public Color GetColor(string name) { Color c; colors.TryGetValue(name, out c); return c; }
        public void SetTexture(string name, Texture t) { textures[name] = t; }
        public Texture GetTexture(string name) { Texture t; textures.TryGetValue(name, out t); return t; }
        public void EnableKeyword(string k) { keywords.Add(k); }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        internal Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            // The format, mipChain and linear arguments are ignored here, while Unity uses them to
            // choose the texture's storage and mip levels.
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        /// <summary>
        /// Arrays of any length are accepted and copied without a size check, unlike Unity, which
        /// rejects an array shorter than width times height.
        /// </summary>
        public void SetPixels32(Color32[] colors) { pixels = (Color32[])colors.Clone(); }
        /// <summary>
        /// Empty in this stub: both flags are ignored and nothing is uploaded, whereas Unity's
        /// Apply sends the pixel data to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        internal bool Decode(byte[] data)
        {
            try
            {
                ImageResult img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                width = img.Width;
                height = img.Height;
                pixels = new Color32[width * height];
                for (int i = 0; i < pixels.Length; i++)
                    pixels[i] = new Color32(img.Data[i * 4], img.Data[i * 4 + 1], img.Data[i * 4 + 2], img.Data[i * 4 + 3]);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public static class ImageConversion
    {
        // Decodes PNG or JPEG bytes and resizes the texture to the image; false on bad bytes.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // markNonReadable is ignored, so the pixels stay in the texture either way.
            return data != null && data.Length > 0 && tex.Decode(data);
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            Sprite s = Create(texture, rect, pivot, pixelsPerUnit);
            s.border = border;
            return s;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        // The renderer keeps a copy of the block; null clears it.
        public void SetPropertyBlock(MaterialPropertyBlock p)
        {
            block.colors.Clear();
            if (p != null) foreach (var kv in p.colors) block.colors[kv.Key] = kv.Value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock into)
        {
            into.colors.Clear();
            foreach (var kv in block.colors) into.colors[kv.Key] = kv.Value;
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Bounds localBounds { get; set; }
        public SkinQuality quality { get; set; }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2];

        public int positionCount { get { return points.Length; } set { Array.Resize(ref points, value); } }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }

        public void SetPosition(int index, Vector3 p) { points[index] = p; }
        public Vector3 GetPosition(int index) { return points[index]; }
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;

        public static Camera main
        {
            get
            {
                foreach (GameObject g in StandIn.objects)
                    if (g && g.tag == "MainCamera" && g.activeInHierarchy)
                    {
                        var c = g.GetComponent<Camera>();
                        if (c && c.enabled) return c;
                    }
                return null;
            }
        }

        // Each enabled camera on an active object is about to be culled.
        internal static void PreCull()
        {
            foreach (Camera c in Object.FindObjectsOfType<Camera>())
                if (c.enabled) onPreCull?.Invoke(c);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
}
