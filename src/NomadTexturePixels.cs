namespace HaldorWagonMod;
using System;
using System.Linq;
using UnityEngine;

internal sealed class NomadTexturePixels
{
    internal const int Size = 256;
    readonly Color[] pixels;
    internal NomadTexturePixels(Texture source)
    {
        var previous = RenderTexture.active;
        // Blitting into a fixed 256x256 target lets a source of any size be sampled; the previous
        // active target is restored afterwards.
        var read = RenderTexture.GetTemporary(Size, Size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        Texture2D copy = null;
        try
        {
            Graphics.Blit(source, read);
            RenderTexture.active = read;
            copy = new Texture2D(Size, Size, TextureFormat.RGBA32, false, false);
            copy.ReadPixels(new Rect(0f, 0f, Size, Size), 0, 0);
            copy.Apply();
            pixels = copy.GetPixels();
        }
        finally
        {
            if (copy != null) UnityEngine.Object.DestroyImmediate(copy);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(read);
        }
    }
    /// <summary>
    /// Rounds UV to the nearest of 256 texels and clamps outside 0 to 1; (0.5, 0.5) reads index
    /// 128*256+128.
    /// </summary>
    internal Color At(Vector2 uv) => pixels[Mathf.Clamp(Mathf.RoundToInt(uv.y * 255f), 0, 255) * Size + Mathf.Clamp(Mathf.RoundToInt(uv.x * 255f), 0, 255)];
    internal Vector2 Rim(Vector2 direction, float cutoff)
    {
        direction.Normalize();
        // Project from the atlas centre to the first square border. A radial
        // search must instead travel further in the corners than along an edge,
        // or North/East/West locate distant corner foliage rather than the
        // circular lid's own silhouette and can slice its top surface.
        float maximum = 0.49f / Mathf.Max(Mathf.Abs(direction.x), Mathf.Abs(direction.y));
        // Marches from the border inward, so the first hit is the outermost opaque texel, then
        // pulled 0.009 back toward the centre.
        for (int step = 0; step < 128; step++)
        {
            float distance = maximum * (1f - step / 128f);
            var coordinate = Vector2.one * 0.5f + direction * distance;
            if (At(coordinate).a >= cutoff) return Vector2.one * 0.5f + direction * Mathf.Max(0f, distance - 0.009f);
        }
        // No opaque lid pixel means that this face is not occupied at all.
        // Do not project fleece spokes to the opaque border, because a later
        // full-UV intact keg is allowed to draw over this same atlas.
        return Vector2.one * 0.5f + direction * maximum * 0.9f;
    }
    internal void MapHide(Mesh mesh, bool roll, float cutoff)
    {
        var uv = mesh.uv;
        for (int index = 0; index < uv.Length; index++) uv[index] = MapUV(uv[index], roll, cutoff);
        mesh.uv = uv;
        mesh.RecalculateTangents();
    }
    internal Vector2 MapUV(Vector2 input, bool roll, float cutoff)
    {
        if (roll)
        {
            // Keep the lid away from the outer wool rows. Opaque and thin sample
            // positions both blend to braid, preventing wisp antialiasing from
            // becoming a stray band of original blanket on the square panel.
            float row = 0.2f + Mathf.Clamp01(input.y) * 0.6f;
            float lower = 0.02f, upper = 0.98f;
            for (int step = 0; step < 128; step++)
            {
                // Scans from 0.01 toward the centre in 1/256 steps; the right scan mirrors from
                // 0.99. Edges not found stay at 0.02 and 0.98.
                float x = 0.01f + step / 256f;
                if (At(new Vector2(x, row)).a >= cutoff) { lower = x + 0.008f; break; }
            }
            for (int step = 0; step < 128; step++)
            {
                float x = 0.99f - step / 256f;
                if (At(new Vector2(x, row)).a >= cutoff) { upper = x - 0.008f; break; }
            }
            return new Vector2(Mathf.Lerp(lower, upper, Mathf.Clamp01(input.x)), row);
        }
        var local = input - Vector2.one * 0.5f;
        // Doubling the distance maps the inscribed circle onto the rim and clamps corners to it;
        // the zero check avoids normalizing a zero vector.
        float radial = Mathf.Clamp01(local.magnitude * 2f);
        return radial < 0.00001f ? Vector2.one * 0.5f : Vector2.Lerp(Vector2.one * 0.5f, Rim(local, cutoff), radial);
    }
}
