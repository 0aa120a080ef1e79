/*
 * Generates a 64×64 brown spiral cross-section texture. Pixel computes one color from normalized
 * coordinates. Create samples Pixel at every texel centre, builds mipmaps, and leaves the texture
 * non-readable afterwards.
 */
using System;
using UnityEngine;

namespace HaldorWagonMod
{
    internal static class NomadRollEndsTexture
    {
        internal static Color Pixel(float u, float v)
        {
            // Snaps u and v to texel centres on a 64 grid, so u 0.1 becomes 6.5/64.
            u = (float)(Math.Floor(u * 64d) + .5d) / 64f; v = (float)(Math.Floor(v * 64d) + .5d) / 64f;
            double x = (u - .5d) * 2d, y = (v - .5d) * 2d, radius = Math.Sqrt(x * x + y * y);
            double angle = Math.Atan2(y, x);
            // turns grows 4.3 per unit of radius and drops by one per full angle revolution.
            // Constant fractions of turns therefore trace a spiral, and the sine terms add wobble.
            double turns = radius * 4.3d - angle / (2d * Math.PI) + .04d * Math.Sin(angle * 7d + radius * 5d) + .018d * Math.Sin(angle * 11d);
            double f = turns - Math.Floor(turns);
            double turnShadow = Math.Exp(-Math.Pow(Math.Min(f, 1d - f) / .085d, 2d));
            double turnGloss = Math.Exp(-Math.Pow((f - .15d) / .1d, 2d));
            double grain = Math.Sin(Math.Floor(u * 24f) * 13.13d + Math.Floor(v * 24f) * 7.71d) * .012d;
            // The last term darkens a small disc at the centre.
            double lip = .84d - .23d * turnShadow + .055d * turnGloss + grain - .21d * Math.Exp(-radius * radius / .003d);
            return new Color((float)(.62d * lip), (float)(.52d * lip), (float)(.39d * lip), 1f);
        }

        internal static Texture2D Create()
        {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGB24, true, false)
            { name = "Nomad_RolledHideCrossSection", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Point, anisoLevel = 2 };
            Color[] pixels = new Color[64 * 64];
            // Samples each texel centre in row-major order.
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) pixels[y * 64 + x] = Pixel((x + .5f) / 64f, (y + .5f) / 64f);
            texture.SetPixels(pixels); texture.Apply(true, true);
            return texture;
        }
    }
}
