/*
 * Makes a snow-tinted copy of a material's main texture for a given mesh and keeps it in a cache
 * keyed by the mesh and texture instance IDs. The source texture is blitted into a 512² render
 * target and read back. Each triangle is then rasterised in UV space, and every covered texel gets
 * a snow coverage from the interpolated normal's y and a noise patch. Tint blends texels toward a
 * light grey by that coverage, keeping the original alpha.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HaldorWagonMod
{
    internal static class NomadSnowFur
    {
        static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();

        internal static void Release()
        {
            foreach (Texture2D texture in cache.Values)
            {
                if (texture != null) Object.Destroy(texture);
            }
            cache.Clear();
        }

        /// <summary>
        /// For example, up = 0.68 gives InverseLerp 0.5 and SmoothStep 0.5. With patch = 0.5 the
        /// factor is 0.74, so the coverage is 0.37. Up at or below 0.45 gives 0.
        /// </summary>
        internal static float Coverage(float up, float patch)
        {
            float height = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 0.91f, up));
            return height * Mathf.Lerp(0.56f, 0.92f, patch);
        }

        internal static Color Tint(Color fur, float amount, float grain)
        {
            // The luma weights are 0.3, 0.59 and 0.11. The snow grey runs from 0.76 to 0.98, with
            // red a little lower than green and blue. An amount of 0 returns the fur colour
            // unchanged.
            float luma = Mathf.Clamp01(fur.r * 0.3f + fur.g * 0.59f + fur.b * 0.11f);
            float value = 0.76f + 0.18f * luma + 0.04f * grain;
            Color result = Color.Lerp(fur, new Color(value * 0.98f, value, value, fur.a), amount);
            result.a = fur.a;
            return result;
        }

        internal static Texture2D Texture(Material source, Mesh mesh)
        {
            Texture sourceTexture = source.mainTexture;
            if (sourceTexture == null) return null;
            string key = mesh.GetInstanceID() + ":" + sourceTexture.GetInstanceID();
            Texture2D cached;
            // Entries whose texture was destroyed are rebuilt instead of reused.
            if (cache.TryGetValue(key, out cached) && cached != null) return cached;

            const int size = 512;
            RenderTexture previous = RenderTexture.active;
            // The blit through an sRGB render target lets the source be read even when it isn't
            // CPU-readable. RenderTexture.active is restored in finally.
            RenderTexture source512 = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, true, false);
            texture.name = "Nomad_SnowOnPelt";
            texture.wrapMode = sourceTexture.wrapMode;
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 4;
            try
            {
                Graphics.Blit(sourceTexture, source512);
                RenderTexture.active = source512;
                texture.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                Color[] pixels = texture.GetPixels();
                float[] coverage = new float[pixels.Length];
                float[] grain = new float[pixels.Length];
                // These reads need a CPU-readable mesh. Positions and normals are in the mesh's
                // own space.
                Vector2[] uvs = mesh.uv;
                Vector3[] vertices = mesh.vertices;
                Vector3[] normals = mesh.normals;
                int[] triangles = mesh.triangles;
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                    // UVs are scaled and offset like the material, so the texels painted line up
                    // with where the texture is sampled.
                    Vector2 a2 = Vector2.Scale(uvs[a], source.mainTextureScale) + source.mainTextureOffset;
                    Vector2 b2 = Vector2.Scale(uvs[b], source.mainTextureScale) + source.mainTextureOffset;
                    Vector2 c2 = Vector2.Scale(uvs[c], source.mainTextureScale) + source.mainTextureOffset;
                    // Twice the signed UV area. It is the denominator of the barycentric weights,
                    // so near-zero triangles are skipped.
                    float area = (b2.y - c2.y) * (a2.x - c2.x) + (c2.x - b2.x) * (a2.y - c2.y);
                    if (Mathf.Abs(area) < 1e-8f) continue;
                    // Pixel bounds are clamped to the texture, so UVs outside 0..1 are not wrapped
                    // around.
                    int minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a2.x, Mathf.Min(b2.x, c2.x)) * size), 0, size - 1);
                    int maxX = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a2.x, Mathf.Max(b2.x, c2.x)) * size), 0, size - 1);
                    int minY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a2.y, Mathf.Min(b2.y, c2.y)) * size), 0, size - 1);
                    int maxY = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a2.y, Mathf.Max(b2.y, c2.y)) * size), 0, size - 1);
                    for (int y = minY; y <= maxY; y++)
                    {
                        for (int x = minX; x <= maxX; x++)
                        {
                            float u = (x + 0.5f) / size;
                            float v = (y + 0.5f) / size;
                            float w0 = ((b2.y - c2.y) * (u - c2.x) + (c2.x - b2.x) * (v - c2.y)) / area;
                            float w1 = ((c2.y - a2.y) * (u - c2.x) + (a2.x - c2.x) * (v - c2.y)) / area;
                            float w2 = 1f - w0 - w1;
                            // A small negative tolerance lets texel centres on shared edges count
                            // for both triangles.
                            if (w0 < -0.001f || w1 < -0.001f || w2 < -0.001f) continue;
                            Vector3 position = vertices[a] * w0 + vertices[b] * w1 + vertices[c] * w2;
                            float up = (normals[a] * w0 + normals[b] * w1 + normals[c] * w2).normalized.y;
                            float patch = Mathf.PerlinNoise(position.x * 2.3f + 31f, position.z * 2.3f + 19f);
                            int index = y * size + x;
                            // Where triangles overlap in UV space, the highest coverage wins.
                            // Texels no triangle touches keep coverage 0 and their colour.
                            coverage[index] = Mathf.Max(coverage[index], Coverage(up, patch));
                            grain[index] = Mathf.PerlinNoise(position.x * 16f + 7f, position.z * 16f + 43f);
                        }
                    }
                }
                for (int i = 0; i < pixels.Length; i++) pixels[i] = Tint(pixels[i], coverage[i], grain[i]);
                texture.SetPixels(pixels);
                // Builds mipmaps to suit the trilinear filtering, then frees the CPU copy.
                texture.Apply(true, true);
                cache[key] = texture;
                return texture;
            }
            catch
            {
                // On failure the partly built texture is destroyed, nothing is cached, and the
                // exception is passed on.
                Object.Destroy(texture);
                throw;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(source512);
            }
        }
    }
}
