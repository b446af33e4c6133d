// Stand-in for Unity's meshes, renderers and pictures (UnityEngine): Mesh, SkinnedMeshRenderer
// (BakeMesh skins the shared mesh on the CPU), Material, Shader, Texture2D with real pixels
// (EncodeToPNG through StbImageWriteSharp), RenderTexture, Graphics.Blit and Sprite. Nothing is
// drawn: there is no screen.
using System;
using System.Collections.Generic;
using System.IO;
using StbImageWriteSharp;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public bool isReadable { get; set; } = true;
        public int vertexCount => vertices.Length;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones;
        public Transform rootBone;

        /// <summary>The shared mesh posed by its bones, in the renderer's own space.</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            Check();
            // useScale is never read here; in Unity it decides whether the renderer's scale is
            // baked into the result.
            var src = sharedMesh;
            var v = (Vector3[])src.vertices.Clone();
            var w = src.boneWeights;
            if (bones != null && w.Length == v.Length && src.bindposes.Length == bones.Length)
            {
                var toLocal = transform.worldToLocalMatrix;
                var skin = new Matrix4x4[bones.Length];
                for (int b = 0; b < bones.Length; b++)
                    skin[b] = bones[b] != null ? toLocal * bones[b].localToWorldMatrix * src.bindposes[b] : Matrix4x4.identity;
                for (int i = 0; i < v.Length; i++)
                {
                    var bw = w[i];
                    Vector3 p = src.vertices[i];
                    v[i] = skin[bw.boneIndex0].MultiplyPoint3x4(p) * bw.weight0 + skin[bw.boneIndex1].MultiplyPoint3x4(p) * bw.weight1
                         + skin[bw.boneIndex2].MultiplyPoint3x4(p) * bw.weight2 + skin[bw.boneIndex3].MultiplyPoint3x4(p) * bw.weight3;
                }
            }
            mesh.name = src.name;
            mesh.vertices = v;
            mesh.uv = (Vector2[])src.uv.Clone();
            mesh.triangles = (int[])src.triangles.Clone();
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        /// <summary>
        /// Any name gives a shader, made and cached on first request; Unity's Shader.Find returns
        /// null for a name it cannot find.
        /// </summary>
        public static Shader Find(string name) => Loaded.TryGetValue(name, out var s) ? s : Loaded[name] = new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader;
        public Texture mainTexture;
        public Color color = Color.white;

        // Every stand-in shader has a main texture and a colour.
        public bool HasProperty(string property) => property == "_MainTex" || property == "_Color";
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    /// <summary>Pixels row by row from the bottom, as Unity keeps them.</summary>
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        internal Color[] Pixels;

        protected void Size(int w, int h) { width = w; height = h; Pixels = new Color[w * h]; }
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// format and mipChain are ignored, and every texture keeps floating-point Color pixels
        /// with no mipmaps; Unity allocates storage in the given format, with mipmaps when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Size(width, height); }

        static Color Clamp(Color c) => new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), Mathf.Clamp01(c.a));

        public Color[] GetPixels() => (Color[])Pixels.Clone();
        public void SetPixels(Color[] colors) { for (int i = 0; i < Pixels.Length; i++) Pixels[i] = Clamp(colors[i]); }
        /// <summary>
        /// Empty here: Unity uploads the pixels set by SetPixels to the GPU, while this class keeps
        /// only the CPU copy that every reader uses.
        /// </summary>
        public void Apply() { }

        /// <summary>Copies a rectangle of RenderTexture.active to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels: no active render texture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= rt.width || sy >= rt.height || dx >= width || dy >= height) continue;
                    Pixels[dy * width + dx] = Clamp(rt.Pixels[sy * rt.width + sx]);
                }
        }

        public byte[] EncodeToPNG()
        {
            var data = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var c = Pixels[(height - 1 - y) * width + x];
                    int i = (y * width + x) * 4;
                    data[i] = (byte)(c.r * 255 + 0.5f); data[i + 1] = (byte)(c.g * 255 + 0.5f);
                    data[i + 2] = (byte)(c.b * 255 + 0.5f); data[i + 3] = (byte)(c.a * 255 + 0.5f);
                }
            using var ms = new MemoryStream();
            new ImageWriter().WritePng(data, width, height, ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        RenderTexture(int w, int h) { Size(w, h); }

        public static RenderTexture GetTemporary(int width, int height) => new RenderTexture(width, height);
        /// <summary>
        /// depth, format and readWrite are ignored, and each call makes a new texture; Unity's
        /// GetTemporary honours them and reuses pooled textures.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height);
        public static void ReleaseTemporary(RenderTexture rt) => Destroy(rt);
    }

    public static class Graphics
    {
        /// <summary>A copy of the source's pixels scaled to the target's size (nearest pixel).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.Pixels[y * dest.width + x] = source.Pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        /// <summary>
        /// pivot is dropped here; Unity's Sprite keeps it and exposes it as pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, textureRect = rect };
    }
}
